using UnityEngine;

// Action: the local player respawned here; wasted: it died (fell out of the world).
public struct RespawnData
{
    public Vector3 respawnPosition;
    /// <summary>
    /// A Vector3, so these are Euler angles, not a quaternion.
    /// </summary>
    public Vector3 respawnRotation;
    public bool wasted;
}
