using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ApplicationAPI;
using Xunit;

// The wrapper is static and its native side holds one state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationAPI.Tests
{
	/// <summary>
	/// Each test starts the application with InitApi, as a caller does, and records the events that
	/// reach the handler.
	/// </summary>
	public abstract class RunningApplication : IDisposable
	{
		protected readonly List<(int Id, string Text)> Events = new List<(int Id, string Text)>();

		protected RunningApplication()
		{
			Assert.Equal(1, CApplicationAPI.InitApi("application", Record));
		}

		protected void Record(int nEventID, IntPtr strData)
		{
			lock (Events)
			{
				Events.Add((nEventID, Marshal.PtrToStringUni(strData)));
			}
		}

		protected string WaitFor(ApplicationEvents id)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < 5000)
			{
				lock (Events)
				{
					foreach ((int Id, string Text) e in Events)
					{
						if (e.Id == (int)id)
						{
							return e.Text;
						}
					}
				}
				Thread.Sleep(20);
			}
			throw new Xunit.Sdk.XunitException($"no event {id}; got [{string.Join(", ", Events)}]");
		}

		public void Dispose()
		{
			CApplicationAPI.CloseApi();
		}
	}
}
