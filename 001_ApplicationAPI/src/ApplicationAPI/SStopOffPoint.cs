/*
 * Converts an itinerary point between its fields and the 500-byte native record, in both
 * directions. nPointType marks the point as start, via or finish.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 500 bytes: Location @0, strName @8 [120], strAddress @248 [120], nPointType @488 (0 start,
	/// 1 via, 2 finish); 8 reserved bytes @492.
	/// </summary>
	public class SStopOffPoint
	{
		public LONGPOSITION Location = new LONGPOSITION();
		public string strName = "";
		public string strAddress = "";
		public int nPointType = 0;

		public void ReadUnmanaged(IntPtr ptr)
		{
			Location = Marshal.PtrToStructure<LONGPOSITION>(ptr);
			strName = UnmanagedString.Read(ptr, 8, 120);
			strAddress = UnmanagedString.Read(ptr, 248, 120);
			nPointType = Marshal.ReadInt32(ptr, 488);
		}

		public void WriteUnmanaged(IntPtr ptr)
		{
			Marshal.StructureToPtr(Location, ptr, false);
			UnmanagedString.Write(ptr, 8, 120, strName);
			UnmanagedString.Write(ptr, 248, 120, strAddress);
			Marshal.WriteInt32(ptr, 488, nPointType);
			// One 8-byte write clears the reserved bytes 492 to 499, so the record is filled to
			// its 500-byte end.
			Marshal.WriteInt64(ptr, 492, 0);
		}
	}
}
