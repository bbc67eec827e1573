/*
 * Converts between structures and their raw marshalled byte layout by pinning a byte array and
 * copying through its address with Marshal.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanvarel.MSTAR
{
    internal static class RawSerialiser
    {
        internal static byte[] RawSerializeEx(object anything, int size)
        {
            var buffer = new byte[size];
            // Pinning stops the garbage collector from moving the array while StructureToPtr
            // writes through the raw pointer.
            GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr bufferPointer = bufferHandle.AddrOfPinnedObject();
            Marshal.StructureToPtr(anything, bufferPointer, false);
            bufferHandle.Free();
            return buffer;
        }

        internal static T RawDeserializeEx<T>(byte[] rawdatas)
        {
            // For a struct T, a null result makes this unboxing cast throw NullReferenceException.
            return (T) RawDeserializeEx(rawdatas, typeof(T));
        }

        internal static object RawDeserializeEx(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            // Bytes beyond the structure's marshalled size are ignored; a shorter array yields
            // null.
            if (rawsize > rawdatas.Length)
            {
                return null;
            }
            GCHandle handle = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();

            object retobj = Marshal.PtrToStructure(buffer, anytype);

            handle.Free();
            return retobj;
        }
    }
}
