// Stands in for Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Models objects that compare equal to null once destroyed, a parent-child hierarchy whose
	/// active state passes down to children, and components whose lifecycle messages go out through
	/// UnityHost as objects are created, activated, enabled and destroyed.
	/// </summary>
	public enum FindObjectsInactive { Exclude, Include }
	public enum FindObjectsSortMode { None }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) => m_Type0 = t; }

	public class Object
	{
		public string name = "";
		internal bool destroyed;
		static bool Alive(Object o) => o is not null && !o.destroyed;
		public static bool operator ==(Object a, Object b) => a is null || b is null ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => base.Equals(o);
		public override int GetHashCode() => base.GetHashCode();

		/// <summary>
		/// The object, its children and its components are removed at once, so a lookup later in
		/// the same frame no longer finds them, whereas Unity waits until after the current Update
		/// loop to destroy them.
		/// </summary>
		public static void Destroy(Object o)
		{
			if (!Alive(o)) return;
			if (o is GameObject g)
			{
				foreach (Transform c in g.transform.children.ToArray()) Destroy(c.gameObject);
				g.transform.SetParent(null);
				foreach (Component c in g.components.ToArray()) Destroy(c);
				UnityHost.objects.Remove(g);
			}
			else if (o is Component c)
			{
				if (c is Behaviour b && b.enabled && b.gameObject.activeInHierarchy) UnityHost.Send(b, "OnDisable");
				if (c.awoken) UnityHost.Send(c, "OnDestroy");
				c.gameObject.components.Remove(c);
			}
			o.destroyed = true;
		}

		static IEnumerable<T> All<T>(bool inactive) => UnityHost.objects.ToArray()
			.Where(g => inactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>();
		public static T FindFirstObjectByType<T>(FindObjectsInactive i = FindObjectsInactive.Exclude) where T : Object => All<T>(i == FindObjectsInactive.Include).FirstOrDefault();
		public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
		public static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object => All<T>(false).ToArray();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }
		public int layer;
		public bool activeSelf { get; private set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public GameObject(string name, params Type[] types)
		{
			this.name = name;
			transform = new Transform();
			Attach(transform);
			UnityHost.objects.Add(this);
			foreach (Type t in types) AddComponent(t);
		}

		void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

		public Component AddComponent(Type t)
		{
			foreach (RequireComponent r in t.GetCustomAttributes<RequireComponent>(true))
				if (!components.Any(r.m_Type0.IsInstanceOfType)) AddComponent(r.m_Type0);
			Component c = (Component)Activator.CreateInstance(t);
			Attach(c);
			if (activeInHierarchy) UnityHost.Wake(c);
			return c;
		}
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public T GetComponent<T>() => transform.GetComponent<T>();

		public void SetActive(bool value)
		{
			if (value == activeSelf) return;
			bool was = activeInHierarchy;
			activeSelf = value;
			if (was != activeInHierarchy) UnityHost.Activate(this, value);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		internal bool awoken, started;
		public Transform transform => gameObject.transform;
		public T GetComponent<T>()
		{
			foreach (Component c in gameObject.components) if (c is T t) return t;
			return default;
		}
		public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			if (!includeInactive && !gameObject.activeInHierarchy) return default;
			T t = GetComponent<T>();
			if (t != null) return t;
			foreach (Transform c in transform.children)
				if ((t = c.GetComponentInChildren<T>(includeInactive)) != null) return t;
			return default;
		}
	}

	public class Behaviour : Component
	{
		bool _enabled = true;
		public bool enabled
		{
			get => _enabled;
			set
			{
				if (value == _enabled) return;
				_enabled = value;
				if (awoken && gameObject.activeInHierarchy) UnityHost.Send(this, value ? "OnEnable" : "OnDisable");
			}
		}
		public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour { }

	public class Transform : Component
	{
		Transform _parent;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition, localScale = Vector3.one;
		public Quaternion localRotation = Quaternion.identity;

		public Transform parent { get => _parent; }
		public void SetParent(Transform p, bool worldPositionStays = true)
		{
			Vector3 pos = position; Quaternion rot = rotation;
			_parent?.children.Remove(this);
			_parent = p;
			p?.children.Add(this);
			// Only position and rotation are kept here, whereas Unity also adjusts localScale so
			// that the world scale stays the same.
			if (worldPositionStays) { position = pos; rotation = rot; }
		}

		public Vector3 position
		{
			get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
			set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
		}
		public Quaternion rotation
		{
			get => _parent == null ? localRotation : _parent.rotation * localRotation;
			set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; }
		public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return _parent == null ? m : _parent.localToWorldMatrix * m;
			}
		}
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
	}

	public static class Debug
	{
		public static void Log(object m) => Console.WriteLine(m);
		public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
		public static void LogError(object m) => Console.WriteLine("Error: " + m);
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time => (float)timeAsDouble;
		public static double timeAsDouble { get; internal set; }
		public static float unscaledTime => time;
		/// <summary>
		/// This follows the simulated clock that UnityHost.Frame advances, whereas Unity's value
		/// comes from real elapsed time.
		/// </summary>
		public static double realtimeSinceStartupAsDouble => timeAsDouble;
		public static int frameCount { get; internal set; }
	}

	public enum CursorLockMode { None, Locked }
	public static class Cursor
	{
		public static CursorLockMode lockState;
		public static bool visible = true;
	}
}
