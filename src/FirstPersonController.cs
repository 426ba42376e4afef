/*
 * Drives a first-person player on a CharacterController. Each frame it turns the camera from mouse
 * input and moves the player from WASD, with gravity, jumping, noclip, crouching that shrinks the
 * capsule and lowers the camera, and footstep sounds. Setup must run before Update: it caches the
 * controller, camera, stand height and effects director, places the player at the respawn and may
 * start the wake-up sequence. Input is gated by a menu counter and a teleport-lock counter that
 * RecomputeInputLock folds into the look, movement and interaction flags. Teleport and respawn
 * sequences raise the teleport lock and lower it again from their callbacks.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class FirstPersonController : MonoBehaviour
{
	//Editor parameters
	public float moveSpeed = 9f;
	protected float jumpSpeed = 15f;
	protected float gravityStrength = 4f;
	public bool mouselookActive = true;
	public bool movementActive = true;
	public bool crouchToggleMode = false;
	public float crouchTweenSpeed = 4f;
	public float crouchMoveSpeedMultiplier = 0.5f;
	public float crouchJumpSpeedMultiplier = 0.5f;
	public Vector2 mouseSensitivity = new Vector2(2, 2);
	/// <summary>
	/// Used twice: as the downward speed while grounded, and as the pitch margin in degrees in
	/// AddEulerAngle.
	/// </summary>
	protected const float STICK_TO_GROUND_FORCE = 10f;

	//Internal variables
	public Vector2 currentEulerAngle = new Vector2(180, 90);
	protected Vector3 movementVector = Vector3.zero;
	/// <summary>
	/// Captured from the controller in Setup; crouching tweens between this and a fixed 1.1.
	/// </summary>
	private float standHeight = 0f;
	private float standCameraLocalY = 0f;
	private float currentCrouchHeight = 0f;
	/// <summary>
	/// Crouch state chosen from input by updateCrouch, which copies it into crouchEngaged each
	/// frame.
	/// </summary>
	private bool manualCrouchActive = false;
	private bool crouchEngaged = false;
	public bool isCrouchEngaged => crouchEngaged;
	private int environmentLayerMask;
	public float currentRollAngle = 0;
	public bool noclip = false;

	//Components
	private CharacterController characterController;
	public Camera characterCamera;
	[NonSerialized]
	public Vector3 fakePosition = Utils.INVALID_VECTOR3;
	protected CollisionFlags lastCollisionFlags;
	public bool isGrounded => characterController.isGrounded;
	public Vector3 realPosition
	{
		get
		{
			if (fakePosition != Utils.INVALID_VECTOR3)
			{
				return fakePosition;
			}
			else
			{
				return transform.position;
			}
		}
	}

	[NonSerialized]
	public RaycastHit[] raycastHits = new RaycastHit[64];
	private RaycastHit[] raycastHitsTemp = new RaycastHit[64];
	private RaycastHitComparer raycastHitComparer = new RaycastHitComparer();
	/// <summary>
	/// Nesting counter from SetMenuState; input stays locked while this or teleportLockLevel is
	/// above zero.
	/// </summary>
	private int menuLevel = 0;
	private int teleportLockLevel = 0;
	/// <summary>
	/// Cleared when the wake-up prompt is confirmed; Update lowers the wake-up lock 0.2 s after
	/// that time.
	/// </summary>
	private bool wakeUpLockDesired = false;
	private float wakeUpLockDesiredSetTime = 0f;
	private TeleportEffectsDirector teleportEffects;
	[NonSerialized]
	public bool scriptedCamera = false;
	private bool endSequenceEntered = false;
	public bool wakeUpInputLockActive { get; private set; } = false;

	public int raycastHitsCount { get; private set; } = 0;

	public void Setup()
	{
		characterController = GetComponent<CharacterController>();
		characterCamera = GetComponentInChildren<Camera>();
		environmentLayerMask = (1 << 6) | (1 << 8) | (1 << 10);
		standHeight = characterController.height;
		currentCrouchHeight = standHeight;
		standCameraLocalY = characterCamera.transform.localPosition.y;

		SetCameraDirection(currentEulerAngle);

		if (FindFirstObjectByType<RespawnTransform>() == null)
		{
			Debug.LogError("You need to have a RespawnTransform in your scene for the player fall teleport to work");
		}

		teleportEffects = FindFirstObjectByType<TeleportEffectsDirector>();
		// The effects director is needed by every teleport and respawn path below.
		SUtil.ReleaseAssert(teleportEffects != null, "");

		// In main menu mode the camera is placed at the respawn with no wake-up sequence.
		if (PiperMain.p.game.mainMenuMode == true) {
			teleportToRespawnAlignCamera();
		} else {
			teleportToRespawn();
			bool started = teleportEffects.PlayRespawnSequenceFromOpen(
				onConfirmationPrompt: () =>
				{
					PiperMain.p.game.hud.SetGameplayHudVisible(false);
					PiperMain.p.game.hud.ShowWakeUpPrompt();
				},
				onFullyOpen: HandleWakeUpConfirmed,
				onSequenceComplete: HandleWakeUpSequenceComplete
			);
			// The lock is taken only if the sequence started, because only its callbacks lead to
			// the lock being released.
			if (started) {
				wakeUpLockDesired = true;
				wakeUpInputLockActive = true;
				SetTeleportLocked(true);
			}
		}

		// menuLevel drops to -1 here, which locks and hides the cursor and applies the input
		// flags, and is then reset to 0.
		SetMenuState(false);
		menuLevel = 0;

		GetComponent<LocationChangeTracker>().Setup();
		ApplySettings(PiperMain.p.settings);
	}

	public void ApplySettings(Settings s)
	{
		moveSpeed = s.moveSpeed;
		// A single sensitivity value drives both axes.
		mouseSensitivity = new Vector2(s.mouseSensitivity, s.mouseSensitivity);
		if (characterCamera != null)
		{
			characterCamera.fieldOfView = s.fieldOfView;
		}
		crouchToggleMode = s.crouchToggleMode;
	}

	/// <summary>
	/// Wraps by at most one turn: 365 becomes 5 and -10 becomes 350, while 360 itself is left
	/// unchanged.
	/// </summary>
	private static float clampDegrees(float degrees)
	{
		if (degrees > 360f) {
			degrees = degrees - 360f;
		}
		if (degrees < 0f) {
			degrees = 360f + degrees;
		}
		return degrees;
	}

	private void updateMouseLook()
	{
		if (!mouselookActive)
			return;

		// Mouse Y is negated so moving the mouse up lowers the stored pitch, which tilts the
		// camera up.
		Vector2 mouseMotion = new Vector2(Input.GetAxisRaw("Mouse X"), -Input.GetAxisRaw("Mouse Y"));
		mouseMotion = new Vector2(
			mouseMotion.x * mouseSensitivity.x, 
			mouseMotion.y * mouseSensitivity.y
		);
		AddEulerAngle(mouseMotion);
		SetCameraDirection(currentEulerAngle);
	}

	protected virtual void Update()
	{
		// Unscaled time keeps the 0.2 s delay independent of the game's time scale.
		if (wakeUpInputLockActive && !wakeUpLockDesired && (Time.unscaledTime - wakeUpLockDesiredSetTime) >= 0.2f)
		{
			wakeUpInputLockActive = false;
			SetTeleportLocked(false);
		}
		if (PiperMain.p.game.IsClientInMP() && PiperMain.p.game.isNetworkReady()) {
			var data = PiperMain.p.game.world.data;
			// EnterEndSequence returns true only on its first call, so the end hold plays once.
			if (data.goalData.endSequenceStarted && EnterEndSequence())
			{
				teleportEffects.PlayEndHold();
			}
		}
		// Look runs before movement so movement uses this frame's camera direction.
		updateMouseLook();

		updateMovement(Time.deltaTime);
	}

	public void updateRaycast()
	{
		const float distance = 100f;
		Ray ray = new Ray(characterCamera.transform.position, characterCamera.transform.forward);
		// Layers 0, 2 and 12 are excluded from the ray.
		int count = Physics.RaycastNonAlloc(ray, raycastHitsTemp, distance, ~((1 << 0) | (1 << 2) | (1 << 12)));
		// resize until they all fit
		while (count == raycastHitsTemp.Length)
		{
			Array.Resize(ref this.raycastHitsTemp, this.raycastHitsTemp.Length * 2);
			count = Physics.RaycastNonAlloc(ray, raycastHitsTemp, distance, ~((1 << 0) | (1 << 2) | (1 << 12)));
		}
		// Only the first count entries are sorted, so stale slots are left out of the order.
		Array.Sort(raycastHitsTemp, 0, count, raycastHitComparer);

		// Matching lengths guarantee the filtered copy below cannot overrun raycastHits.
		if (raycastHitsTemp.Length != raycastHits.Length)
		{
			Array.Resize(ref this.raycastHits, raycastHitsTemp.Length);
		}
		raycastHitsCount = 0;
		for (int i = 0; i < count; i++)
		{
			// Hits on the player's own transform are dropped.
			if (raycastHitsTemp[i].transform != transform)
			{
				raycastHits[raycastHitsCount] = raycastHitsTemp[i];
				raycastHitsCount++;
			}
		}
	}

	private void AddEulerAngle(Vector2 angle)
	{
		currentEulerAngle += angle;
		currentEulerAngle.x = clampDegrees(currentEulerAngle.x);
		// Pitch ends up in [10, 170], so the camera stops 10 degrees short of straight up or down;
		// for example 175 becomes 170.
		currentEulerAngle.y = clampDegrees(Math.Max(currentEulerAngle.y, 0f));
		currentEulerAngle.y = Math.Min(Math.Max(currentEulerAngle.y, STICK_TO_GROUND_FORCE), 180f - STICK_TO_GROUND_FORCE);
	}

	private void SetCameraDirection(Vector2 direction)
	{
		// Roll is applied last, about the camera's own forward axis.
		characterCamera.transform.rotation = Quaternion.Euler(direction.y - 90f, direction.x, 0) * Quaternion.Euler(0f, 0f, currentRollAngle);
	}
	
	private void updateMovement(float deltaTime)
	{
		if (!movementActive)
			return;

		if (characterController == null || !characterController.enabled)
			return;

		if (transform.position.y < -200) {
			Respawn();
		}

		// Opposite keys cancel; Normalize turns diagonal input (1, 1) into about (0.707, 0.707) so
		// diagonals are not faster.
		Vector2 moveDirectionInput = default;

		if (Input.GetKey(KeyCode.A)) //Left
		{
			moveDirectionInput.x--;
		}
		if (Input.GetKey(KeyCode.D)) //Right
		{
			moveDirectionInput.x++;
		}
		if (Input.GetKey(KeyCode.W)) //Forward
		{
			moveDirectionInput.y++;
		}
		if (Input.GetKey(KeyCode.S)) //Back
		{
			moveDirectionInput.y--;
		}
		moveDirectionInput.Normalize();

		// Forward includes camera pitch, and walking uses only x and z, so looking 45 degrees down
		// gives about 0.707 of full horizontal speed.
		Vector3 moveDirection = characterCamera.transform.forward * moveDirectionInput.y + characterCamera.transform.right * moveDirectionInput.x;

		// Noclip turns off collision, lets Space and LeftControl add vertical motion, and writes
		// the position directly instead of calling Move.
		if (noclip)
		{
			characterController.detectCollisions = false;
			if (Input.GetKey(KeyCode.Space))
			{
				moveDirection += Vector3.up;
			}
			if (Input.GetKey(KeyCode.LeftControl))
			{
				moveDirection += Vector3.down;
			}
			movementVector = moveDirection * moveSpeed;
			walking = false;
			lastCollisionFlags = CollisionFlags.None;
			transform.position += movementVector * deltaTime;
		}
		else
		{
			characterController.detectCollisions = true;
			// Returns the speed factor: 1 when standing, down to crouchMoveSpeedMultiplier when
			// fully crouched.
			float crouchT = updateCrouch(deltaTime);
			float currentMoveSpeed = moveSpeed * crouchT;
			movementVector.x = moveDirection.x * currentMoveSpeed;
			movementVector.z = moveDirection.z * currentMoveSpeed;
			if (characterController.isGrounded)
			{
				// A constant downward speed keeps the capsule pressed into the ground; GetKeyDown
				// lets a jump start only on the press frame, and a crouched jump with defaults is
				// 15 × 0.5 = 7.5.
				movementVector.y = -STICK_TO_GROUND_FORCE;
				if (Input.GetKeyDown(KeyCode.Space))
				{
					movementVector.y = crouchEngaged ? jumpSpeed * crouchJumpSpeedMultiplier : jumpSpeed;
				}
			}
			else
			{
				// Gravity accumulates across frames while airborne; x and z are overwritten each
				// frame, so only y keeps it. With Unity's default gravity of -9.81 and strength 4,
				// that is about -39.2 per second per second.
				movementVector += Physics.gravity * (gravityStrength * deltaTime);
			}

			walking = characterController.isGrounded && new Vector2(movementVector.x, movementVector.z).magnitude > 0.001f;
			// OnControllerColliderHit reads these flags.
			lastCollisionFlags = characterController.Move(movementVector * deltaTime);
		}
		updateFootsteps();
	}

	/// <summary>
	/// The capsule ends are inset by the radius so the shape spans exactly height from
	/// basePosition; triggers are ignored and only the environment mask is tested.
	/// </summary>
	private bool IsSpaceBlocked(Vector3 basePosition, float height)
	{
		float radius = characterController.radius;
		Vector3 bottom = basePosition + Vector3.up * radius;
		Vector3 top = basePosition + Vector3.up * (height - radius);
		return Physics.CheckCapsule(
			start: bottom,
			end: top,
			radius: radius,
			layerMask: environmentLayerMask,
			queryTriggerInteraction: QueryTriggerInteraction.Ignore
		);
	}

	private float updateCrouch(float deltaTime)
	{
		if (crouchToggleMode)
		{
			if (Input.GetKeyDown(KeyCode.LeftControl))
			{
				// prevent crouching again if we're in a space that is blocked
				if (!manualCrouchActive || !IsSpaceBlocked(transform.position, standHeight))
				{
					manualCrouchActive = !manualCrouchActive;
				}
			}
		}
		else
		{
			bool holding = Input.GetKey(KeyCode.LeftControl);
			// In hold mode, releasing the key while the space above is blocked keeps the player
			// crouched until it clears.
			if (!holding && manualCrouchActive && IsSpaceBlocked(transform.position, standHeight))
			{
				// prevent uncrouching if we're in a blocked space
				holding = true;
			}
			manualCrouchActive = holding;
		}
		crouchEngaged = manualCrouchActive;
		float desiredHeight = crouchEngaged ? 1.1f : standHeight;
		// then add some tween
		currentCrouchHeight = Mathf.MoveTowards(currentCrouchHeight, desiredHeight, crouchTweenSpeed * deltaTime);

		Vector3 center = characterController.center;
		// Setting the center to half the height keeps the capsule bottom at the transform origin,
		// so the capsule shrinks from the top.
		center.y = currentCrouchHeight / 2f;
		characterController.height = currentCrouchHeight;
		characterController.center = center;

		// 0 when standing and 1 at 1.1; the camera drops by the same amount as the capsule's top.
		float crouchT = Mathf.InverseLerp(standHeight, 1.1f, currentCrouchHeight);
		// A scripted camera keeps its own position.
		if (!scriptedCamera)
		{
			Vector3 cameraLocal = characterCamera.transform.localPosition;
			cameraLocal.y = Mathf.Lerp(standCameraLocalY, standCameraLocalY - (standHeight - 1.1f), crouchT);
			characterCamera.transform.localPosition = cameraLocal;
		}
		return Mathf.Lerp(1f, crouchMoveSpeedMultiplier, crouchT);
	}

	private double lastFootstepTime = 0;
	private bool walking = false;
	private bool wasGrounded = false;
	public bool IsWalking => walking;

	private void updateFootsteps()
	{
		if (wasGrounded != isGrounded)
		{
			// A sound plays whenever grounded state changes, on both landing and leaving the
			// ground; Range(0, 9) picks clips 0 to 8.
			PiperMain.p.game.soundEffectManager.playOnce("footstep0" + UnityEngine.Random.Range(0, 9), null, 128);
		}
		wasGrounded = isGrounded;

		if (!walking)
			return;

		// While walking, footsteps play at most once every 0.4 s.
		if ((Time.timeAsDouble - lastFootstepTime) < 0.4f)
			return;

		lastFootstepTime = Time.timeAsDouble;
		PiperMain.p.game.soundEffectManager.playOnce("footstep0" + UnityEngine.Random.Range(0, 9), null, 128);
	}

	protected virtual void OnControllerColliderHit(ControllerColliderHit hit)
	{
		Rigidbody rigidbody = hit.collider.attachedRigidbody;

		// Contacts from a move that touched only below are ignored; otherwise a non-kinematic body
		// gets the controller's velocity as an impulse at the contact point.
		if (lastCollisionFlags == CollisionFlags.Below)
		{
			return;
		}

		if (rigidbody == null || rigidbody.isKinematic)
		{
			return;
		}

		rigidbody.AddForceAtPosition(characterController.velocity, hit.point, ForceMode.Impulse);
	}

	public void setPosition(Vector3 position, Vector3 rotationEuler = default(Vector3))
	{
		PiperMain.p.sessionActivity.OnPlayerJump(transform.position);
		characterController.enabled = false; //Disable the collider so we can set the position
		transform.position = position;
		// A zero vector means keep the current view; euler y becomes yaw and x + 90 becomes stored
		// pitch, while roll is left unchanged.
		if (rotationEuler != default(Vector3))
		{
			currentEulerAngle.x = rotationEuler.y;
			currentEulerAngle = new Vector2(rotationEuler.y, rotationEuler.x + 90f);
			SetCameraDirection(currentEulerAngle);
		}
		characterController.enabled = true;
	}

	public void teleport(Vector3 position)
	{
		teleport(position, Utils.INVALID_VECTOR3);
	}

	/// <summary>
	/// The rotationEuler's z is used for roll.
	/// </summary>
	/// <param name="position"></param>
	/// <param name="rotationEuler"></param>
	public void teleport(Vector3 position, Vector3 rotationEuler)
	{
		GetComponent<InteractionModeSelector>().ResetMode();

		PiperMain.p.sessionActivity.OnPlayerJump(transform.position);
		characterController.enabled = false;
		transform.position = position;
		// The sentinel means keep the view; unlike setPosition, z here also sets roll.
		if (rotationEuler != Utils.INVALID_VECTOR3)
		{
			currentEulerAngle.x = rotationEuler.y;
			currentEulerAngle = new Vector2(rotationEuler.y, rotationEuler.x + 90f);
			currentRollAngle = rotationEuler.z;
			SetCameraDirection(currentEulerAngle);
		}
		characterController.enabled = true;
	}

	public void teleportToAlignCamera(Vector3 position, Vector3 rotationEuler)
	{
		// Subtracting the camera's local offset puts the camera, not the feet, at position.
		teleport(position - characterCamera.transform.localPosition, rotationEuler);
	}

	public Vector2 viewAngles
	{
		get => currentEulerAngle;
		set
		{
			currentEulerAngle = value;
			SetCameraDirection(currentEulerAngle);
		}
	}

	public void computeLookDownAtFromBehind(Vector3 playerPosition, float height, float distanceBehind, Vector3 lookTarget, out Vector3 controllerPosition, out Vector2 angles)
	{
		// The eye is placed distanceBehind back along the current yaw; pitch is atan2 of drop over
		// horizontal distance, so a target 1 below and 1 away gives 45 and stored pitch 135.
		Vector3 forward = Quaternion.Euler(0f, currentEulerAngle.x, 0f) * Vector3.forward;

		Vector3 eyePosition = playerPosition + Vector3.up * height - (forward * distanceBehind);
		controllerPosition = eyePosition - characterCamera.transform.localPosition;

		Vector3 toTarget = lookTarget - eyePosition;
		float currentLookDownAngle = Mathf.Atan2(-toTarget.y, new Vector2(toTarget.x, toTarget.z).magnitude) * Mathf.Rad2Deg;

		angles = new Vector2(currentEulerAngle.x, 90 + currentLookDownAngle);
	}

	public void returnToFakePosition()
	{
		// Clearing the fake position afterwards makes realPosition report the transform again.
		if (fakePosition != Utils.INVALID_VECTOR3)
		{
			PiperMain.p.sessionActivity.OnPlayerJump(transform.position);
			characterController.enabled = false;
			transform.position = fakePosition;
			characterController.enabled = true;
			fakePosition = Utils.INVALID_VECTOR3;
		}
	}

	public void teleportToRespawnAlignCamera()
	{
		RespawnTransform respawnTransform = FindFirstObjectByType<RespawnTransform>();
		teleportToAlignCamera(respawnTransform.transform.position, respawnTransform.transform.rotation.eulerAngles);
	}

	public void teleportToRespawn()
	{
		Transform respawnTransform = FindObjectOfType<RespawnTransform>().transform;
		teleport(respawnTransform.transform.position, respawnTransform.transform.rotation.eulerAngles);
	}

	public void SetMenuState(bool state)
	{
		// Each true must be matched by a false; the cursor is unlocked and visible while any menu
		// is open.
		if (state)
		{
			menuLevel++;
		}
		if (!state)
		{
			menuLevel--;
		}

		bool lockCursor = menuLevel > 0;
		Cursor.lockState = lockCursor ? CursorLockMode.None : CursorLockMode.Locked;
		Cursor.visible = lockCursor;
		
		RecomputeInputLock();
	}

	public void SetTeleportLocked(bool locked)
	{
		if (locked)
		{
			teleportLockLevel++;
		}
		else
		{
			teleportLockLevel--;
		}
		RecomputeInputLock();
	}

	private void RecomputeInputLock()
	{
		bool inputLocked = menuLevel > 0 || teleportLockLevel > 0;
		mouselookActive = !inputLocked;
		movementActive = !inputLocked;
		GetComponent<InteractionModeSelector>().interactionActive = !inputLocked;
	}

	public void teleportViaPad(Vector3 position)
	{
		// The player moves when the fade finishes and input unlocks when the sequence completes;
		// the lock is taken only if the sequence started.
		bool started = teleportEffects.PlayTeleportSequence(
			onFadeComplete: () =>
			{
				teleport(position);
			},
			onSequenceComplete: () =>
			{
				SetTeleportLocked(false);
			}
		);
		if (started)
		{
			SetTeleportLocked(true);
		}
	}

	public void respawnWithWakeupEffect(Action onFullyOpen)
	{
		PiperMain.p.sessionActivity.OnRespawn();
		bool started = teleportEffects.PlayRespawnSequence(
			onFadeComplete: () =>
			{
				GetComponent<InteractionModeSelector>().SkipToMode(0);
				onFullyOpen?.Invoke();
				PiperMain.p.game.hud.ShowWakeUpPrompt();
			},
			onConfirmationPrompt: HandleWakeUpConfirmed,
			onSequenceComplete: HandleWakeUpSequenceComplete
		);
		if (started)
		{
			wakeUpLockDesired = true;
			// A wake-up lock already held, for example from Setup, is not counted twice.
			if (!wakeUpInputLockActive)
			{
				wakeUpInputLockActive = true;
				SetTeleportLocked(true);
			}
			PiperMain.p.game.hud.SetGameplayHudVisible(false);
		}
	}

	public bool EnterEndSequence()
	{
		// Only the first call does anything; the teleport lock it takes is not released here.
		if (endSequenceEntered)
		{
			return false;
		}
		endSequenceEntered = true;
		scriptedCamera = true;
		// make sure they aren't able to interact
		SetTeleportLocked(true);
		GetComponent<InteractionModeSelector>().SkipToMode(0);
		PiperMain.p.game.hud.HideWakeUpPrompt();
		PiperMain.p.game.hud.SetGameplayHudVisible(false);
		return true;
	}

	private void HandleWakeUpConfirmed()
	{
		PiperMain.p.game.hud.HideWakeUpPrompt();
		wakeUpLockDesired = false;
		// This timestamp starts the 0.2 s delay checked in Update.
		wakeUpLockDesiredSetTime = Time.unscaledTime;
	}

	private void HandleWakeUpSequenceComplete()
	{
		PiperMain.p.game.hud.SetGameplayHudVisible(true);
		GetComponent<LocationChangeTracker>().ForceShowCurrentLocation();
	}

	public unsafe void Respawn()
	{
		// The RespawnTransform position is used unless the local player's spawn-point prop is
		// found in the world, in which case its teleport target is used; rotation always comes
		// from RespawnTransform.
		Transform spawn = FindObjectOfType<RespawnTransform>().transform;
		Vector3 spawnPosition = spawn.position;
		World world = PiperMain.p.game.world;
		var players = world.data.players;
		int playerIndex = players.indexOf(PiperMain.p.game.playerId);
		if (playerIndex != -1)
		{
			var playerData = players.get(playerIndex);
			Prop* prop = world.tryGet(playerData.spawnPoint);
			if (prop != null)
			{
				spawnPosition = PipeVisionInteractionMode.getTeleportTarget(prop);
			}
		}
		// The respawn action is recorded and the teleport made inside the fade callback, while the
		// screen is covered.
		respawnWithWakeupEffect(onFullyOpen: () =>
		{
			PiperMain.p.game.inputActionManager.add(new RespawnData
			{
				respawnPosition = spawnPosition,
				respawnRotation = spawn.rotation.eulerAngles,
				wasted = true
			});
			teleport(spawnPosition, spawn.rotation.eulerAngles);
		});
	}
}
