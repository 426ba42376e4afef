/*
 * State of one player slot; a new slot has an Empty id.
 */
using UnityEngine;

public class PlayerData
{
    public NetUid id;
    public string name = "";
    public Vector3 position;
    public Vector3 rotation;
    public PropHandle spawnPoint;

    public string getName() => name;
}
