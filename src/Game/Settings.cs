/// <summary>
/// Player options with defaults: speed, mouse sensitivity, view angle, crouchToggleMode.
/// </summary>
public class Settings
{
	public float moveSpeed = 9f;
	public float mouseSensitivity = 2f;
	public float fieldOfView = 75f;
	public bool crouchToggleMode = false;
}
