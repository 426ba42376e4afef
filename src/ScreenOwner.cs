using UnityEngine;

// Put beside a ScreenController: the prop whose in-world screen it is.
public class ScreenOwner : MonoBehaviour
{
    /// <summary>
    /// ScreenController hides its screen while this handle compares equal to null.
    /// </summary>
    public PropHandle propHandle = PropHandle.Null;
}
