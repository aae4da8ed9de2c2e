using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// A rectangle in degrees x 100000, as LONGPOSITION.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct LONGRECT
	{
		public int lLeft;
		public int lTop;
		public int lRight;
		public int lBottom;
	}
}
