using UnityEngine;

public class ScreenEffects : MonoBehaviour
{
	public float eyeCloseIntensity { get; private set; }

	// 0 = eyes open, 1 = fully closed; the post-process reads the shader global
	public void SetEyeCloseIntensity(float intensity)
	{
		eyeCloseIntensity = Mathf.Clamp01(intensity);
		Shader.SetGlobalFloat("_EyeCloseIntensity", eyeCloseIntensity);
	}
}
