// Slot index v, and generation << 8 | playerIndex of the slot when taken.
public record struct SlabRef
{
    public int v;
    public uint _playerIndexAndGeneration;

    public int playerIndex => (int)(_playerIndexAndGeneration & 0xFF);
}
