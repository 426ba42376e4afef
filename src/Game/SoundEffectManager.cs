/*
 * Plays named clips once, loading each from Resources on first use and caching it.
 */
using System.Collections.Generic;
using UnityEngine;

public class SoundEffectManager : MonoBehaviour
{
	readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
	AudioSource ownSource;

	void Awake()
	{
		ownSource = gameObject.AddComponent<AudioSource>();
	}

	// volume 0..255; the clip is loaded from Resources/Sounds/<name> the first time it is asked for
	public void playOnce(string name, AudioSource source, int volume)
	{
		if (!clips.TryGetValue(name, out AudioClip clip))
		{
			clip = Resources.Load<AudioClip>("Sounds/" + name);
			// A failed load is cached as null too, so the load and the warning happen once per
			// name.
			clips[name] = clip;
			if (clip == null)
			{
				Debug.LogWarning("No sound " + name);
			}
		}
		if (clip == null)
		{
			return;
		}
		(source != null ? source : ownSource).PlayOneShot(clip, Mathf.Clamp(volume, 0, 255) / 255f);
	}
}
