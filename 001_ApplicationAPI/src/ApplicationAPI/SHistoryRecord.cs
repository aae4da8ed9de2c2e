/*
 * Converts a history entry between its fields and the 492-byte native record, in both directions.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 492 bytes: Location @0, strName @8 [120], strAddress @248 [120]; 4 reserved bytes @488.
	/// </summary>
	public class SHistoryRecord
	{
		public LONGPOSITION Location = new LONGPOSITION();
		public string strName = "";
		public string strAddress = "";

		public void ReadUnmanaged(IntPtr ptr)
		{
			Location = Marshal.PtrToStructure<LONGPOSITION>(ptr);
			strName = UnmanagedString.Read(ptr, 8, 120);
			strAddress = UnmanagedString.Read(ptr, 248, 120);
		}

		public void WriteUnmanaged(IntPtr ptr)
		{
			Marshal.StructureToPtr(Location, ptr, false);
			UnmanagedString.Write(ptr, 8, 120, strName);
			UnmanagedString.Write(ptr, 248, 120, strAddress);
			// Also zeroes the reserved int, so every byte of the record is written.
			Marshal.WriteInt32(ptr, 488, 0);
		}
	}
}
