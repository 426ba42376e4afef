using UnityEngine;

public static class InputFixed {
	// Input.GetMouseButtonDown also reports the click that lands on a menu or that grabs the
	// cursor back; only clicks made while the cursor is locked to the game count as game input.
	public static bool GetMouseButtonDown(int button) {
		// The lock is checked first, so an unlocked cursor returns false for every button.
		return Cursor.lockState == CursorLockMode.Locked && Input.GetMouseButtonDown(button);
	}
}
