/// <summary>
/// Pipe sizes; prototype points default to Normal.
/// </summary>
public enum PipeType : byte
{
    Small,
    Normal,
    Big,
}
