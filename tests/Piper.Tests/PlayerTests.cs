/*
 * Exercises the first-person controller in the loaded scene. Input.Press, Hold and SetAxis drive
 * the controller, and Scene.frames or UnityHost.Frame advance time. The tests then check position,
 * view, HUD text, eye-close intensity, crouch state and the cursor. awake() loads the scene and
 * waits out the E wake-up so that input moves the player. box adds a unit box collider on layer 6,
 * and pipeVision unlocks the research and enters the mode. Several tests rely on the order of
 * those steps.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class PlayerTests
{
	static FirstPersonController p => Scene.player;
	static Vector3 at => Scene.player.transform.position;
	static string hud => Scene.text(Scene.hud);
	static float eyes => PiperMain.p.game.screenEffects.eyeCloseIntensity;

	static void awake()
	{
		Scene.load();
		UnityHost.Frame();
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
	}

	/// <summary>
	/// Positions are compared within 0.1 m, since walking and falling stop between frames.
	/// </summary>
	static void near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.1f, $"{actual} is not {expected}");

	static void box(Vector3 position)
	{
		GameObject o = new GameObject("Box");
		// Layer 6 is the layer the scanner's terrain strip uses too.
		o.layer = 6;
		o.transform.position = position;
		o.AddComponent<BoxCollider>();
	}

	static void pipeVision()
	{
		Scene.world.data.researchData.setUnlocked(ResearchId.PipeVision, true);
		Input.Press(KeyCode.Alpha2);
		Scene.frames(1);
		Assert.True(Scene.pipeVision.enabled);
	}

	[Fact]
	public void StartWakesUpAtTheRespawnTransformWithTheSettingsOnlyAfterEAndAPause()
	{
		Scene.load();
		Transform spawn = Object.FindFirstObjectByType<RespawnTransform>().transform;
		spawn.position = new Vector3(5, 0, 5);
		spawn.rotation = Quaternion.Euler(0, 90, 0);
		// Settings changed before the wake-up are already applied while the prompt shows, as the
		// field-of-view check proves.
		PiperMain.p.settings.moveSpeed = 4;
		PiperMain.p.settings.fieldOfView = 90;
		// W is held from the start, so the checks show the player stays put through the prompt and
		// the pause after E.
		Input.Hold(KeyCode.W);
		Scene.frames(2);
		Assert.Equal("Press E to wake up", hud);
		Assert.Equal(90, p.characterCamera.fieldOfView);
		near(new Vector3(5, 0, 5), at);
		Input.Press(KeyCode.E);
		Scene.frames(1.05f);
		Assert.Equal("Hub", hud);
		near(new Vector3(5, 0, 5), at);
		// The spawn's yaw of 90 makes forward +x. One second at move speed 4 puts x between 7 and
		// 9, while z stays at 5.
		Scene.frames(1);
		Assert.InRange(at.x, 7, 9);
		Assert.InRange(at.z, 4.95f, 5.05f);
	}

	[Fact]
	public void MouseTurnsTheViewAndWalkingFollowsItWithFootstepsThenJumpAndGravity()
	{
		awake();
		AudioSource sound = PiperMain.p.GetComponent<AudioSource>();
		int heard = sound.played.Count;
		Input.SetAxis("Mouse X", 45);
		UnityHost.Frame();
		Input.SetAxis("Mouse Y", 50);
		UnityHost.Frame();
		Assert.Equal(10, p.currentEulerAngle.y);
		Input.SetAxis("Mouse Y", -40);
		UnityHost.Frame();
		Input.Hold(KeyCode.W);
		Scene.frames(1);
		Input.Hold(KeyCode.W, false);
		// The turned view sends W along +x, with z held near 0.
		Assert.InRange(at.x, 8.5f, 9.5f);
		Assert.InRange(at.z, -0.05f, 0.05f);
		// Two to four footsteps are expected in a second of walking, and every clip played must
		// have loaded.
		Assert.InRange(sound.played.Count - heard, 2, 4);
		Assert.DoesNotContain(null, sound.played);
		Input.Press(KeyCode.Space);
		Scene.frames(0.3f);
		// A jump is 2–3 m up at 0.3 s, and grounded again at floor height after another second.
		Assert.InRange(at.y, 2, 3);
		Scene.frames(1);
		Assert.True(p.isGrounded);
		Assert.InRange(at.y, 0, 0.1f);
	}

	[Fact]
	public void CrouchHoldsOrTogglesButStandsUpOnlyWhereThereIsRoom()
	{
		awake();
		Input.Hold(KeyCode.LeftControl);
		Scene.frames(0.5f);
		// Held crouch lowers the camera from 1.7 to 0.8.
		Assert.Equal(0.8f, p.characterCamera.transform.localPosition.y, 2);
		// Per the test's name, this position has no room to stand, so releasing Control there
		// leaves the crouch engaged.
		p.setPosition(new Vector3(-20, 0, 0));
		Input.Hold(KeyCode.LeftControl, false);
		Scene.frames(0.5f);
		Assert.True(p.isCrouchEngaged);
		p.setPosition(Vector3.zero);
		Scene.frames(0.5f);
		Assert.Equal(1.7f, p.characterCamera.transform.localPosition.y, 2);

		// In toggle mode each press flips the crouch. The stand-up press is still refused where
		// there is no room, and accepted at the origin.
		p.ApplySettings(new Settings { crouchToggleMode = true });
		Input.Press(KeyCode.LeftControl);
		Scene.frames(0.5f);
		Assert.True(p.isCrouchEngaged);
		p.setPosition(new Vector3(-20, 0, 0));
		Input.Press(KeyCode.LeftControl);
		UnityHost.Frame();
		Assert.True(p.isCrouchEngaged);
		p.setPosition(Vector3.zero);
		Input.Press(KeyCode.LeftControl);
		UnityHost.Frame();
		Assert.False(p.isCrouchEngaged);
	}

	[Fact]
	public void NoclipFliesUpWithSpaceAndDownThroughTheFloorWithControl()
	{
		awake();
		p.noclip = true;
		Input.Hold(KeyCode.Space);
		Scene.frames(1);
		// Noclip flies at about 9 m/s, so a second of Space gives about 9 m up. Two seconds of
		// Control give about 18 m down, through the floor to about −9.
		Assert.InRange(at.y, 8.5f, 9.5f);
		Input.Hold(KeyCode.Space, false);
		Input.Hold(KeyCode.LeftControl);
		Scene.frames(2);
		Assert.InRange(at.y, -9.5f, -8.5f);
	}

	[Fact]
	public void FallingBelowTheWorldWakesUpAtTheSpawnPointAndRecordsIt()
	{
		awake();
		pipeVision();
		Scene.world.data.players.get(0).spawnPoint = Scene.cryopod;
		p.setPosition(new Vector3(0, -250, 0));
		// Frames run until the respawn lifts the player above −1, with a limit of 60.
		for (int i = 0; i < 60 && at.y < -1; i++) UnityHost.Frame();
		// After the respawn the eyes stay fully closed for at least 60 frames.
		for (int i = 0; i < 60; i++, UnityHost.Frame()) Assert.Equal(1f, eyes);
		Assert.False(Scene.pipeVision.enabled);
		Assert.Equal("Press E to wake up", hud);
		// The cryopod's spawn place is checked both on the transform and in the player's world
		// record.
		near(new Vector3(11.5f, 0, 40), at);
		near(new Vector3(11.5f, 0, 40), Scene.world.data.players.get(0).position);
	}

	[Fact]
	public void WithoutALiveSpawnPointTheFallEndsAtTheRespawnTransform()
	{
		awake();
		Object.FindFirstObjectByType<RespawnTransform>().transform.position = new Vector3(7, 0, 7);
		Scene.world.data.players.get(0).spawnPoint = Scene.pad;
		// Destroying the pad leaves the spawn point dead, so the fall ends at the RespawnTransform
		// instead.
		Scene.world.destroyProp(Scene.pad);
		p.teleport(new Vector3(0, -250, 0));
		Scene.frames(1);
		near(new Vector3(7, 0, 7), at);
	}

	[Fact]
	public void PadTeleportLocksInputAndMovesThePlayerWhenTheEyesAreClosed()
	{
		awake();
		Input.Hold(KeyCode.W);
		p.teleportViaPad(new Vector3(0, 0, 30));
		Scene.frames(0.2f);
		// Input is locked straight away, so held W does not move the player before the jump.
		near(Vector3.zero, at);
		for (int i = 0; i < 10 && at.z < 1; i++) UnityHost.Frame();
		// The move happens while the eyes are fully closed. Input then returns, and held W carries
		// z past 31.
		Assert.Equal(1f, eyes);
		near(new Vector3(0, 0, 30), at);
		Scene.frames(0.5f);
		Assert.True(at.z > 31);
	}

	[Fact]
	public void TeleportLeavesPipeVisionAndTurnsTheViewWhileSetPositionKeepsTheMode()
	{
		awake();
		pipeVision();
		// setPosition turns the view to yaw 90, so forward is +x, and pipe vision stays on.
		p.setPosition(new Vector3(3, 0, 3), new Vector3(0, 90, 0));
		Assert.True(Scene.pipeVision.enabled);
		near(Vector3.right, p.characterCamera.transform.forward);
		// teleport leaves pipe vision as well as moving and turning the player.
		p.teleport(new Vector3(6, 0, 6), new Vector3(0, 180, 0));
		Assert.False(Scene.pipeVision.enabled);
		near(new Vector3(6, 0, 6), at);
		near(new Vector3(0, 0, -1), p.characterCamera.transform.forward);
	}

	[Fact]
	public void MenusAreCountedSoTwoOpensNeedTwoCloses()
	{
		awake();
		// Two opens followed by one close still count as open: the cursor stays free and W does
		// not move the player. Only the second close locks the cursor and restores movement.
		p.SetMenuState(true);
		p.SetMenuState(true);
		p.SetMenuState(false);
		Assert.True(Cursor.visible);
		Assert.Equal(CursorLockMode.None, Cursor.lockState);
		Input.Hold(KeyCode.W);
		Scene.frames(0.2f);
		near(Vector3.zero, at);
		p.SetMenuState(false);
		Assert.False(Cursor.visible);
		Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
		Scene.frames(0.2f);
		Assert.True(at.z > 1);
	}

	[Fact]
	public void EndSequenceInAReadyClientLocksInputHidesTheHudAndHoldsTheEyesClosed()
	{
		awake();
		pipeVision();
		Scene.world.data.goalData.endSequenceStarted = true;
		// Being a client alone keeps the mode on. The end sequence takes hold only once the client
		// is ready as well.
		PiperMain.p.game.networkManager.isClient = true;
		UnityHost.Frame();
		Assert.True(Scene.pipeVision.enabled);
		PiperMain.p.game.networkManager.isReady = true;
		Input.Hold(KeyCode.W);
		Scene.frames(1.2f);
		Assert.False(Scene.pipeVision.enabled);
		Assert.Equal("", hud);
		near(Vector3.zero, at);
		Assert.Equal(1f, PiperMain.p.game.screenEffects.eyeCloseIntensity);
	}

	[Fact]
	public void RaycastListsHitsAlongTheViewNearestFirstWithoutThePlayersOwnColliderBeyond64()
	{
		awake();
		// The player's own collider is put on layer 9 and placed in the view's path, yet it is
		// left out of the hits.
		p.gameObject.layer = 9;
		p.gameObject.AddComponent<BoxCollider>().center = new Vector3(0, 1.7f, 1);
		box(new Vector3(0, 1.7f, 10));
		box(new Vector3(0, 1.7f, 5));
		UnityHost.Frame();
		Assert.Equal(2, p.raycastHitsCount);
		// Unit boxes at z 5 and 10 are hit on their near faces, at 4.5 and 9.5. The hits come
		// nearest first.
		Assert.Equal(4.5f, p.raycastHits[0].distance, 3);
		Assert.Equal(9.5f, p.raycastHits[1].distance, 3);
		for (int i = 0; i < 70; i++) box(new Vector3(0, 1.7f, 12 + i * 1.2f));
		UnityHost.Frame();
		// Seventy more boxes make 72 hits, so the hit list is not capped at 64.
		Assert.Equal(72, p.raycastHitsCount);
	}

	[Fact]
	public void APadTeleportAskedForDuringTheWakeUpIsRefusedWithoutLockingInput()
	{
		Scene.load();
		UnityHost.Frame();
		// Asked for before E, the pad teleport is dropped. After the wake-up, held W moves 2–5 m
		// in half a second.
		p.teleportViaPad(new Vector3(0, 0, 30));
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
		Input.Hold(KeyCode.W);
		Scene.frames(0.5f);
		Assert.InRange(at.z, 2, 5);
	}

	[Fact]
	public void ARespawnDuringTheWakeUpPauseKeepsInputLockedUntilItsOwnConfirmationOnly()
	{
		Scene.load();
		UnityHost.Frame();
		Input.Press(KeyCode.E);
		Scene.frames(1.05f);
		// A respawn during the pause after E brings the prompt back. The earlier E does not count,
		// so input stays locked until E is pressed again.
		p.Respawn();
		Input.Hold(KeyCode.W);
		Scene.frames(1);
		Assert.Equal("Press E to wake up", hud);
		near(Vector3.zero, at);
		Input.Press(KeyCode.E);
		Scene.frames(1);
		Assert.True(at.z > 2);
	}

	[Fact]
	public unsafe void LocationShowsTheNearestAccessServersSectorAndFollowsThePlayer()
	{
		awake();
		// The far server is given the Archive sector. The player shows Hub at the origin and
		// Archive at z 50, where the far server is the nearer one.
		PropHandle far = Scene.world.createProp(PropPrototypeId.AccessServer, new Vector3(0, 0, 60), Vector3.zero);
		Scene.world.tryGet(far)->data.accessServer.sector = SectorId.Archive;
		Label location = Scene.hud.Q<Label>("location");
		UnityHost.Frame();
		Assert.Equal("Hub", location.text);
		p.teleport(new Vector3(0, 0, 50));
		UnityHost.Frame();
		Assert.Equal("Archive", location.text);
	}
}
