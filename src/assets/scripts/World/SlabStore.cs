using System.Collections.Generic;

// Slots of T (first field a SlabHeader); a freed slot is reused with a new generation.
public unsafe class SlabStore<T> where T : unmanaged
{
    public readonly Slabs<T> slabs = new Slabs<T>();
    readonly Stack<int> freeSlots = new Stack<int>();

    public T* allocate(int playerIndex)
    {
        int i = freeSlots.Count > 0 ? freeSlots.Pop() : slabs.add();
        T* item = slabs.get(i);
        uint generation = ((SlabHeader*)item)->generation % 0xFFFFFF + 1;
        *item = default;
        *(SlabHeader*)item = new SlabHeader { index = i, generation = generation, playerIndex = (byte)playerIndex, allocated = true };
        return item;
    }

    public void free(T* item)
    {
        SlabHeader* header = (SlabHeader*)item;
        SUtil.ReleaseAssert(header->allocated, "double free");
        header->allocated = false;
        freeSlots.Push(header->index);
    }

    // null when out of range, free, or reused
    public T* tryGet(SlabRef r)
    {
        if ((uint)r.v >= (uint)slabs.size) return null;
        T* item = slabs.get(r.v);
        SlabHeader* header = (SlabHeader*)item;
        return header->allocated && header->self == r ? item : null;
    }
}
