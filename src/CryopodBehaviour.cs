using UnityEngine;

public class CryopodBehaviour : MonoBehaviour {
	// the player wakes up standing on the floor in front of the pod's door (the prop's +z)
	static readonly Vector3 standOffset = new Vector3(0f, 0f, 1.5f);

	public static unsafe Vector3 getTargetPoint(Prop* prop) {
		return prop->position + Quaternion.Euler(prop->eulerRotation) * standOffset;
	}
}
