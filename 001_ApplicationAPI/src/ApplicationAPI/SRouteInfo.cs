using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 40 bytes: nDistance @0 (m), nTime @4 (s), Start @8, Finish @16; the rest is reserved.
	/// </summary>
	public class SRouteInfo
	{
		public int nDistance = 0;
		public int nTime = 0;
		public LONGPOSITION Start = new LONGPOSITION();
		public LONGPOSITION Finish = new LONGPOSITION();

		public void ReadUnmanaged(IntPtr ptr)
		{
			nDistance = Marshal.ReadInt32(ptr, 0);
			nTime = Marshal.ReadInt32(ptr, 4);
			Start = Marshal.PtrToStructure<LONGPOSITION>(IntPtr.Add(ptr, 8));
			Finish = Marshal.PtrToStructure<LONGPOSITION>(IntPtr.Add(ptr, 16));
		}
	}
}
