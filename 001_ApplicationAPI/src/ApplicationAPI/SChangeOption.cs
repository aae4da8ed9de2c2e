/*
 * Copies the three avoidance flags and a language name to and from the native options record,
 * storing each bool as an int 0 or 1.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationAPI
{
	/// <summary>
	/// 184 bytes: bAvoidMotorways @0, bAvoidTollRoads @4, bAvoidFerries @8 (each an int 0/1),
	/// strLanguage @12 [86].
	/// </summary>
	public class SChangeOption
	{
		public bool bAvoidMotorways = false;
		public bool bAvoidTollRoads = false;
		public bool bAvoidFerries = false;
		public string strLanguage = "";

		public void ReadUnmanaged(IntPtr ptr)
		{
			// Any nonzero int reads as true.
			bAvoidMotorways = Marshal.ReadInt32(ptr, 0) != 0;
			bAvoidTollRoads = Marshal.ReadInt32(ptr, 4) != 0;
			bAvoidFerries = Marshal.ReadInt32(ptr, 8) != 0;
			// The buffer holds 86 chars including the terminator, so at most 85 chars of language
			// survive.
			strLanguage = UnmanagedString.Read(ptr, 12, 86);
		}

		public void WriteUnmanaged(IntPtr ptr)
		{
			Marshal.WriteInt32(ptr, 0, bAvoidMotorways ? 1 : 0);
			Marshal.WriteInt32(ptr, 4, bAvoidTollRoads ? 1 : 0);
			Marshal.WriteInt32(ptr, 8, bAvoidFerries ? 1 : 0);
			UnmanagedString.Write(ptr, 12, 86, strLanguage);
		}
	}
}
