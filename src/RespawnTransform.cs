using UnityEngine;

// Marks where the player starts and falls back to.
public class RespawnTransform : MonoBehaviour
{
}
