/// <summary>
/// Four unsigned ints; used as the per-instance id written into instance batches.
/// </summary>
public struct Vec4u
{
    public uint x, y, z, w;
}
