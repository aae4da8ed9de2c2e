using System;

namespace StringParser
{
    sealed class CStringParser
    {
        public static string CopyInt16ArrToStr(ref Int16[] arr)
        {
            string temp = "";

            //Read one character at a time
            for (int i = 0; i < arr.GetLength(0) && arr[i] != 0; i++) {
                // Each code is cast back to a 16-bit char, reversing the writer's cast.
                temp = temp + (char)arr[i];
            }

            return temp;
        }

        public static void CopyStrToInt16Arr(ref string str, ref Int16[] arr)
        {
            int i = 0;

            //Read until the end of the string is reached or
            //until the arr buffer will be overflowed
            for (i = 0; i < str.Length && i < arr.GetLength(0) - 1; i++)
            {
                arr[i] = (Int16)str[i];
            }
            // Index i is at most length minus 1, so the zero always fits; an empty arr makes this
            // index out of range.
            arr[i] = 0;
        }
    }
}
