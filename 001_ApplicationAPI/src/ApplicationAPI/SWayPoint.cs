/*
 * Converts a route destination or an address-search result between its position and address fields
 * and the 248-byte native record.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 248 bytes: Location @0, strAddress @8 [120].
	/// </summary>
	public class SWayPoint
	{
		public LONGPOSITION Location = new LONGPOSITION();
		public string strAddress = "";

		public void ReadUnmanaged(IntPtr ptr)
		{
			Location = Marshal.PtrToStructure<LONGPOSITION>(ptr);
			strAddress = UnmanagedString.Read(ptr, 8, 120);
		}

		public void WriteUnmanaged(IntPtr ptr)
		{
			Marshal.StructureToPtr(Location, ptr, false);
			UnmanagedString.Write(ptr, 8, 120, strAddress);
		}
	}
}
