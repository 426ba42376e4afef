using UnityEngine;

public class TeleportPadBehavior : MonoBehaviour {
	// the player stands on the pad's plate, centred
	static readonly Vector3 standOffset = new Vector3(0f, 0.25f, 0f);

	public static unsafe Vector3 getTargetPoint(Prop* prop) {
		return prop->position + Quaternion.Euler(prop->eulerRotation) * standOffset;
	}
}
