/*
 * Each frame, finds the nearest allocated access server prop and sends its sector name to the HUD
 * only when it differs from the last name shown. Setup must run first, because Update does nothing
 * while the controller is null.
 */
using UnityEngine;

// The player's location is the sector of the nearest access server; the HUD shows it when it changes.
public class LocationChangeTracker : MonoBehaviour
{
	private FirstPersonController controller;
	private string shownLocation;

	public void Setup()
	{
		controller = GetComponent<FirstPersonController>();
		// Starting from null makes the first Update always push a name, even an empty one.
		shownLocation = null;
	}

	public void ForceShowCurrentLocation()
	{
		shownLocation = GetCurrentLocationName();
		PiperMain.p.game.hud.SetLocationName(shownLocation);
	}

	private void Update()
	{
		if (controller == null)
		{
			return;
		}
		string location = GetCurrentLocationName();
		if (location != shownLocation)
		{
			shownLocation = location;
			PiperMain.p.game.hud.SetLocationName(location);
		}
	}

	private unsafe string GetCurrentLocationName()
	{
		World world = PiperMain.p.game.world;
		// ForceShowCurrentLocation can run before Setup, so it falls back to this object's
		// transform.
		Vector3 position = controller != null ? controller.realPosition : transform.position;
		float nearest = float.MaxValue;
		// With no allocated access server, the name stays empty.
		string name = "";
		for (int i = 0; i < world.props.slabs.size; i++)
		{
			Prop* prop = world.props.slabs.get(i);
			if (!prop->slabHeader.allocated || prop->prototypeId != PropPrototypeId.AccessServer)
			{
				continue;
			}
			// Squared distance orders the servers the same way as true distance.
			float distance = (prop->position - position).sqrMagnitude;
			if (distance < nearest)
			{
				nearest = distance;
				name = Constants.sectorNames[(int)prop->data.accessServer.sector];
			}
		}
		return name;
	}
}
