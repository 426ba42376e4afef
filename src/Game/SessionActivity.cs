/*
 * Counts jumps and respawns, and keeps the position of the latest jump.
 */
using UnityEngine;

public class SessionActivity
{
	public int jumps;
	public int respawns;
	public Vector3 lastJumpFrom;

	public void OnPlayerJump(Vector3 from)
	{
		jumps++;
		lastJumpFrom = from;
	}

	public void OnRespawn()
	{
		respawns++;
	}
}
