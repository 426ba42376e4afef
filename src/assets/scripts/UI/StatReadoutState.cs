/// <summary>
/// States for StatReadoutElement.SetState; only Warning changes styling.
/// </summary>
public enum StatReadoutState
{
    Normal,
    Warning,
}
