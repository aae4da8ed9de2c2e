using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 304 bytes: Location @0, nAltitude @8 (m), nSpeed @12 (km/h), nCourse @16 (degrees),
	/// nSatellites @20; the rest is reserved.
	/// </summary>
	public class SGpsPosition
	{
		public LONGPOSITION Location = new LONGPOSITION();
		public int nAltitude = 0;
		public int nSpeed = 0;
		public int nCourse = 0;
		public int nSatellites = 0;

		public void ReadUnmanaged(IntPtr ptr)
		{
			Location = Marshal.PtrToStructure<LONGPOSITION>(ptr);
			nAltitude = Marshal.ReadInt32(ptr, 8);
			nSpeed = Marshal.ReadInt32(ptr, 12);
			nCourse = Marshal.ReadInt32(ptr, 16);
			nSatellites = Marshal.ReadInt32(ptr, 20);
		}
	}
}
