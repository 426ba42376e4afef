/// <summary>
/// Records whether the end sequence has started; it is false until something sets it.
/// </summary>
public class GoalData
{
    public bool endSequenceStarted;
}
