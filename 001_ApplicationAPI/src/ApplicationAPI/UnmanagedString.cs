using System;
using System.Runtime.InteropServices;
using StringParser;

namespace ApplicationAPI
{
	/// <summary>
	/// Reads and writes a record's string field: a zero-terminated UTF-16 buffer of nLength chars
	/// at nOffset, so a longer string is cut to nLength - 1 chars.
	/// </summary>
	internal static class UnmanagedString
	{
		public static string Read(IntPtr ptr, int nOffset, int nLength)
		{
			Int16[] arr = new Int16[nLength];

			Marshal.Copy(IntPtr.Add(ptr, nOffset), arr, 0, nLength);

			return CStringParser.CopyInt16ArrToStr(ref arr);
		}

		public static void Write(IntPtr ptr, int nOffset, int nLength, string str)
		{
			Int16[] arr = new Int16[nLength];

			CStringParser.CopyStrToInt16Arr(ref str, ref arr);

			Marshal.Copy(arr, 0, IntPtr.Add(ptr, nOffset), nLength);
		}
	}
}
