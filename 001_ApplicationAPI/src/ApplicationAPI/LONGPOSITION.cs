using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// A position in degrees x 100000: lX the longitude, lY the latitude.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct LONGPOSITION
	{
		public int lX;
		public int lY;
	}
}
