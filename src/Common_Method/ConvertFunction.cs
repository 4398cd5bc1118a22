/*
 * Copies bytes into a temporary unmanaged buffer and marshals them back as a structure of the
 * given type, such as the packed BinHead.
 */
using System;
using System.Runtime.InteropServices;

namespace Common_Method
{
    public class ConvertFunction
    {
        /// <summary>
        /// Marshals Marshal.SizeOf(type) bytes from array[offset] into a structure of that type.
        /// </summary>
        public static object ByteArrayToStructure(byte[] array, Type type, int offset)
        {
            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Throws if fewer than size bytes follow offset; a 64-byte BinHead at offset 10
                // needs at least 74 bytes.
                Marshal.Copy(array, offset, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                // Runs even when the copy or marshaling throws, so the buffer is freed on every
                // path.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
