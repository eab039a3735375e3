using System;
using System.Runtime.InteropServices;

namespace Csbehere.Utils
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Reads a struct from the start of the array by its marshalled layout; bytes past the
        /// struct's size are ignored.
        /// </summary>
        public static T ByteArrayToStructure<T>(this byte[] data) where T : struct
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            int size = Marshal.SizeOf<T>();
            if (data.Length < size)
                throw new ArgumentException($"{typeof(T).Name} needs {size} bytes, got {data.Length}.", nameof(data));
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
