// The first field of every struct kept in a SlabStore.
public struct SlabHeader
{
    public int index;
    public uint generation;
    public byte playerIndex;
    public bool allocated;

    public SlabRef self => new SlabRef { v = index, _playerIndexAndGeneration = generation << 8 | playerIndex };
}
