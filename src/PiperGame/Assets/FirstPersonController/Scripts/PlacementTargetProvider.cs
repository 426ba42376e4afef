/*
 * Base for components that turn a hit point into a placement position and normal.
 */
using UnityEngine;

public abstract class PlacementTargetProvider : MonoBehaviour
{
	public abstract Vector3 GetPlacementPosition(Vector3 hitPoint);
	public abstract Vector3 GetPlacementNormal(Vector3 hitPoint);
}
