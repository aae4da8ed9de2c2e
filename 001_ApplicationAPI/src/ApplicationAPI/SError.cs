/*
 * Holds the code and description a call fills on failure, read back from native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 244 bytes: nCode @0 (0: no error), strDescription @4 [120].
	/// </summary>
	public class SError
	{
		public int nCode = 0;
		public string strDescription = "";

		public void ReadUnmanaged(IntPtr ptr)
		{
			nCode = Marshal.ReadInt32(ptr, 0);
			strDescription = UnmanagedString.Read(ptr, 4, 120);
		}
	}
}
