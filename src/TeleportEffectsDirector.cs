using System;
using System.Collections.Generic;
using UnityEngine;

// Plays timed eye-close sequences through ScreenEffects, one at a time, advanced in Update.
// The wake-up prompt is confirmed with the E key.
public class TeleportEffectsDirector : MonoBehaviour
{
	public const KeyCode confirmKey = KeyCode.E;
	public const float teleportFadeSeconds = 0.25f;
	public const float respawnCloseSeconds = 0.5f;
	public const float openSeconds = 1f;
	public const float endCloseSeconds = 1f;

	enum Step { Close, Open, Call, Confirm, Hold }
	/// <summary>
	/// Each entry is one step; elapsed counts the time spent in the timed step at the head of the
	/// queue.
	/// </summary>
	readonly Queue<(Step step, float seconds, Action call)> steps = new Queue<(Step, float, Action)>();
	float elapsed;

	/// <summary>
	/// A Hold step is never dequeued, so after PlayEndHold this stays true and every later Play
	/// returns false.
	/// </summary>
	public bool isPlaying => steps.Count > 0;

	// teleport pad: close -> onFadeComplete -> open -> onSequenceComplete
	public bool PlayTeleportSequence(Action onFadeComplete, Action onSequenceComplete)
	{
		// Both halves take 0.25 s, so the eyes are fully closed at 0.25 s, when onFadeComplete
		// runs, and fully open again at about 0.5 s.
		return Play(0f, (Step.Close, teleportFadeSeconds, null), (Step.Call, 0f, onFadeComplete),
			(Step.Open, teleportFadeSeconds, null), (Step.Call, 0f, onSequenceComplete));
	}

	// fall or pad respawn: close -> onFadeComplete -> prompt waits for the key -> onConfirmationPrompt -> open -> onSequenceComplete
	public bool PlayRespawnSequence(Action onFadeComplete, Action onConfirmationPrompt, Action onSequenceComplete)
	{
		return Play(0f, (Step.Close, respawnCloseSeconds, null), (Step.Call, 0f, onFadeComplete),
			(Step.Confirm, 0f, null), (Step.Call, 0f, onConfirmationPrompt),
			(Step.Open, openSeconds, null), (Step.Call, 0f, onSequenceComplete));
	}

	// game start, eyes already closed: onConfirmationPrompt -> prompt waits for the key -> open -> onFullyOpen -> onSequenceComplete
	public bool PlayRespawnSequenceFromOpen(Action onConfirmationPrompt, Action onFullyOpen, Action onSequenceComplete)
	{
		// Starts at 1 because the eyes are already closed, so nothing is seen before the prompt.
		return Play(1f, (Step.Call, 0f, onConfirmationPrompt), (Step.Confirm, 0f, null),
			(Step.Open, openSeconds, null), (Step.Call, 0f, onFullyOpen), (Step.Call, 0f, onSequenceComplete));
	}

	// the end: whatever plays is dropped, the eyes close and stay closed
	public void PlayEndHold()
	{
		// Clearing first lets Play pass its isPlaying check, and it drops the callbacks of
		// whatever was playing.
		steps.Clear();
		// Starting at the current intensity keeps the close from jumping open first; the Max in
		// Update keeps it from going back.
		Play(PiperMain.p.game.screenEffects.eyeCloseIntensity, (Step.Close, endCloseSeconds, null), (Step.Hold, 0f, null));
	}

	bool Play(float startIntensity, params (Step, float, Action)[] sequence)
	{
		// Only one sequence runs at a time; a request made during another one is refused, not
		// queued.
		if (isPlaying)
		{
			return false;
		}
		foreach (var step in sequence)
		{
			steps.Enqueue(step);
		}
		elapsed = 0f;
		PiperMain.p.game.screenEffects.SetEyeCloseIntensity(startIntensity);
		return true;
	}

	void Update()
	{
		ScreenEffects effects = PiperMain.p.game.screenEffects;
		bool timedStepRan = false;
		while (steps.Count > 0)
		{
			var (step, seconds, call) = steps.Peek();
			if (step == Step.Hold)
			{
				effects.SetEyeCloseIntensity(1f);
				return;
			}
			if (step == Step.Confirm && !Input.GetKeyDown(confirmKey))
			{
				// the eyes stay closed while the prompt waits, whatever a callback set
				effects.SetEyeCloseIntensity(1f);
				return;
			}
			if (step == Step.Close || step == Step.Open)
			{
				// one timed step a frame: the frame that ends a close reads 1, the open starts on the next
				if (timedStepRan)
				{
					return;
				}
				timedStepRan = true;
				elapsed += Time.deltaTime;
				// For example, a 0.5 s close after 0.2 s reads 0.4, and any overshoot past the end
				// is clamped to 1.
				float t = Mathf.Clamp01(elapsed / seconds);
				// A close never lowers an intensity that is already higher: starting from 0.6, a t
				// of 0.2 still shows 0.6.
				effects.SetEyeCloseIntensity(step == Step.Close ? Mathf.Max(t, effects.eyeCloseIntensity) : 1f - t);
				if (t < 1f)
				{
					return;
				}
				// Any leftover time is dropped, so the next timed step always starts from 0.
				elapsed = 0f;
			}
			// dequeue first, so a sequence asked for from the last callback can start
			steps.Dequeue();
			call?.Invoke();
		}
	}
}
