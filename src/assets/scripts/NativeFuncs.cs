/*
 * C-style wrappers over NativeMemory, used for the slab chunks.
 */
using System;
using System.Runtime.InteropServices;

public static unsafe class NativeFuncs
{
    /// <summary>
    /// A size of zero or less still allocates one byte.
    /// </summary>
    public static IntPtr malloc(long size) => (IntPtr)NativeMemory.Alloc((nuint)Math.Max(size, 1));

    public static void free(IntPtr p) => NativeMemory.Free((void*)p);

    public static void memset(IntPtr p, int value, UIntPtr count) => NativeMemory.Fill((void*)p, count, (byte)value);

    /// <summary>
    /// Arguments keep C order; NativeMemory.Copy takes the source first.
    /// </summary>
    public static void memcpy(IntPtr dest, IntPtr src, long count) => NativeMemory.Copy((void*)src, (void*)dest, (nuint)count);
}
