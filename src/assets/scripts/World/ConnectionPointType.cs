/// <summary>
/// Point roles; NodeLogic treats both HiddenIntermediate kinds as pass-through.
/// </summary>
public enum ConnectionPointType : byte
{
    Input,
    Output,
    HiddenIntermediateOuter,
    HiddenIntermediateInner,
}
