using System;
using System.Runtime.InteropServices;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters
{
    public class DataToStructure
    {
        /// <summary>
        /// Copies struct <typeparamref name="T"/> from <paramref name="bytes"/> at
        /// <paramref name="offset"/> and advances <paramref name="offset"/> past it.
        /// </summary>
        public static T ByteArrayToStructure<T>(byte[] bytes, ref int offset) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Marshal.Copy throws when fewer than size bytes remain after offset, and offset
                // is then left unchanged.
                Marshal.Copy(bytes, offset, buffer, size);
                T result = Marshal.PtrToStructure<T>(buffer);
                // Offset advances only after a successful unmarshal, so callers can read
                // consecutive structs back to back.
                offset += size;
                return result;
            }
            finally
            {
                // The unmanaged buffer is freed even when the copy or unmarshal throws.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
