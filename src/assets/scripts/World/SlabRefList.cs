// Up to MAX slab references kept in place: a prop's nodes, a node's connection points.
public unsafe struct SlabRefList
{
    public const int MAX = 8;

    public int count;
    fixed int slots[MAX];
    fixed uint keys[MAX];

    public SlabRef get(int i)
    {
        SUtil.ReleaseAssert((uint)i < (uint)count, "index out of range");
        return new SlabRef { v = slots[i], _playerIndexAndGeneration = keys[i] };
    }

    public void add(SlabRef r)
    {
        SUtil.ReleaseAssert(count < MAX, "list full");
        slots[count] = r.v;
        keys[count] = r._playerIndexAndGeneration;
        count++;
    }
}
