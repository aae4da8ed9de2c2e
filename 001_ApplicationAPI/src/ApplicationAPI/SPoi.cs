/*
 * Converts a POI between its fields and the 612-byte native record. The same layout serves
 * favorites, user POIs and search results.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 612 bytes: Location @0, nCategory @8 (a PoiService value), strCategory @12 [60],
	/// strName @132 [120], strAddress @372 [120].
	/// </summary>
	public class SPoi
	{
		public LONGPOSITION Location = new LONGPOSITION();
		public int nCategory = 0;
		public string strCategory = "";
		public string strName = "";
		public string strAddress = "";

		public void ReadUnmanaged(IntPtr ptr)
		{
			Location = Marshal.PtrToStructure<LONGPOSITION>(ptr);
			nCategory = Marshal.ReadInt32(ptr, 8);
			// A category name longer than 59 chars is cut to fit its 60-char buffer.
			strCategory = UnmanagedString.Read(ptr, 12, 60);
			strName = UnmanagedString.Read(ptr, 132, 120);
			strAddress = UnmanagedString.Read(ptr, 372, 120);
		}

		public void WriteUnmanaged(IntPtr ptr)
		{
			// Location holds only two ints, so there is nothing for StructureToPtr to free, and it
			// is called with false.
			Marshal.StructureToPtr(Location, ptr, false);
			// Written as a plain int, so any PoiService value cast to int passes through
			// unchanged.
			Marshal.WriteInt32(ptr, 8, nCategory);
			UnmanagedString.Write(ptr, 12, 60, strCategory);
			UnmanagedString.Write(ptr, 132, 120, strName);
			UnmanagedString.Write(ptr, 372, 120, strAddress);
		}
	}
}
