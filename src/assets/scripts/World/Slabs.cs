using System;
using System.Collections.Generic;

// Slots in unmanaged chunks that never move, so pointers stay valid.
public unsafe class Slabs<T> where T : unmanaged
{
    const int SHIFT = 8, CHUNK = 1 << SHIFT;
    readonly List<IntPtr> chunks = new List<IntPtr>();

    // every slot ever made, freed ones included
    public int size { get; private set; }

    public T* get(int i)
    {
        SUtil.ReleaseAssert((uint)i < (uint)size, "slab index out of range");
        return (T*)chunks[i >> SHIFT] + (i & (CHUNK - 1));
    }

    // a new zeroed slot after the last one
    public int add()
    {
        if (size == chunks.Count * CHUNK)
        {
            long bytes = (long)CHUNK * sizeof(T);
            IntPtr chunk = NativeFuncs.malloc(bytes);
            NativeFuncs.memset(chunk, 0, (UIntPtr)bytes);
            chunks.Add(chunk);
        }
        return size++;
    }

    ~Slabs()
    {
        foreach (IntPtr chunk in chunks) NativeFuncs.free(chunk);
    }
}
