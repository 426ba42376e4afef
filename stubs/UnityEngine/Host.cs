// Stands in for Unity's player loop and input. UnityHost is stand-in only: the example and tests call
// UnityHost.Frame once a frame; Input answers from the state set with Hold/Press/Click/SetAxis.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace UnityEngine
{
	/// <summary>
	/// Runs one simulated frame per Frame call: advances Time, sends Start once to each newly
	/// active MonoBehaviour, then Update and LateUpdate, finding handlers by reflection and caching
	/// them per type and message, and finally renders and drops the one-frame input.
	/// </summary>
	public static class UnityHost
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

		internal static void Send(Component c, string message, params object[] args)
		{
			if (c is not MonoBehaviour) return;
			Type type = c.GetType();
			if (!methods.TryGetValue((type, message), out MethodInfo mi))
			{
				for (Type t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
					mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
				methods[(type, message)] = mi;
			}
			mi?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		internal static void Wake(Component c)
		{
			c.awoken = true;
			Send(c, "Awake");
			if (c is Behaviour b && b.enabled && !c.destroyed) Send(c, "OnEnable");
		}

		internal static void Activate(GameObject g, bool on)
		{
			foreach (Component c in g.components.ToArray())
			{
				if (on && !c.awoken) Wake(c);
				else if (c is Behaviour b && b.enabled && c.awoken) Send(c, on ? "OnEnable" : "OnDisable");
			}
			foreach (Transform t in g.transform.children.ToArray())
				if (t.gameObject.activeSelf) Activate(t.gameObject, on);
		}

		public static void Frame(float deltaTime = 1f / 60f)
		{
			Time.deltaTime = deltaTime;
			Time.timeAsDouble += deltaTime;
			Time.frameCount++;
			MonoBehaviour[] all = objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour b in all)
				if (!b.destroyed && b.isActiveAndEnabled && !b.started) { b.started = true; Send(b, "Start"); }
			foreach (string m in new[] { "Update", "LateUpdate" })
				foreach (MonoBehaviour b in all)
					if (!b.destroyed && b.isActiveAndEnabled && b.started) Send(b, m);
			GPU.Render();
			VisualElement.Repaint();
			Input.EndFrame();
		}

		public static void Reset()
		{
			objects.Clear();
			Time.deltaTime = 0; Time.timeAsDouble = 0; Time.frameCount = 0;
			Input.Clear();
			Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
			Physics.gravity = new Vector3(0, -9.81f, 0); Physics.queriesHitBackfaces = false;
			RenderPipelineManager.Clear();
			GPU.Clear();
			Shader.globals.Clear();
			Resources.cache.Clear();
			VisualElement.dirty.Clear();
			Random.InitState(1);
		}
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
		static readonly HashSet<int> clicks = new HashSet<int>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

		public static void Hold(KeyCode key, bool isHeld = true) { if (isHeld) held.Add(key); else held.Remove(key); }
		public static void Press(KeyCode key) => pressed.Add(key);
		public static void Click(int button) => clicks.Add(button);
		public static void SetAxis(string axis, float value) => axes[axis] = value;
		internal static void EndFrame() { pressed.Clear(); clicks.Clear(); axes.Clear(); }
		internal static void Clear() { EndFrame(); held.Clear(); }

		public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);
		public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
		public static bool GetMouseButtonDown(int button) => clicks.Contains(button);
		/// <summary>
		/// An axis not set since the last frame ends reads 0 here, whereas Unity throws for an axis
		/// name its input settings do not define.
		/// </summary>
		public static float GetAxisRaw(string axis) => axes.TryGetValue(axis, out float v) ? v : 0f;
	}

	public enum KeyCode
	{
		Space = 32,
		Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, D = 100, E = 101, S = 115, W = 119,
		F8 = 289, F9,
		RightShift = 303, LeftShift, LeftControl = 306
	}
}
