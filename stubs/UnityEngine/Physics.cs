// Stands in for Unity's physics: static BoxColliders (axis-aligned; rotation ignored), raycasts,
// capsule checks and a CharacterController that resolves its moves against the boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Gathers enabled boxes from active objects whose layer bit is set in the mask and answers ray
	/// and capsule queries by testing each box's world bounds. CharacterController.Move splits a
	/// move into steps no longer than half the radius, moves along x, then z, then y, and pushes
	/// itself back out of each overlapping box. It reports contacts through OnControllerColliderHit
	/// and the returned flags.
	/// </summary>
	public enum QueryTriggerInteraction { UseGlobal, Ignore }
	[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
	public enum ForceMode { Impulse = 1, VelocityChange = 2, Acceleration = 5 }

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform => collider is null ? null : collider.transform;
	}

	public class ControllerColliderHit
	{
		public CharacterController controller;
		public Collider collider;
		public Vector3 point, normal;
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
	}

	public class BoxCollider : Collider
	{
		public Vector3 center, size = Vector3.one;
		public override Bounds bounds
		{
			get
			{
				Vector3 s = transform.lossyScale, e = Vector3.Scale(size, s);
				return new Bounds(transform.position + Vector3.Scale(center, s), new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z)));
			}
		}
	}

	public class Rigidbody : Component
	{
		public bool isKinematic;
		public float mass = 1f;
		public Vector3 velocity;
		/// <summary>
		/// Only velocity changes and the position is ignored, so no spin results, whereas Unity
		/// also adds torque when the point lies off the center of mass.
		/// </summary>
		public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) =>
			velocity += mode switch
			{
				ForceMode.VelocityChange => force,
				ForceMode.Impulse => force / mass,
				ForceMode.Acceleration => force * Time.deltaTime,
				_ => force / mass * Time.deltaTime
			};
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);
		public static bool queriesHitBackfaces;

		internal static IEnumerable<BoxCollider> Boxes(int mask) =>
			Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled && ((1 << b.gameObject.layer) & mask) != 0);

		// Slab test; a ray starting inside a box hits its far side only with queriesHitBackfaces.
		static bool Hit(Bounds b, Ray r, out float t, out Vector3 n)
		{
			float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
			int a0 = 0, a1 = 0;
			t = 0; n = default;
			for (int i = 0; i < 3; i++)
			{
				float o = r.origin[i], d = r.direction[i];
				if (Mathf.Abs(d) < 1e-12f) { if (o < b.min[i] || o > b.max[i]) return false; continue; }
				float ta = (b.min[i] - o) / d, tb = (b.max[i] - o) / d;
				if (ta > tb) (ta, tb) = (tb, ta);
				if (ta > t0) { t0 = ta; a0 = i; }
				if (tb < t1) { t1 = tb; a1 = i; }
			}
			if (t0 > t1 || t1 < 0) return false;
			bool inside = t0 < 0;
			if (inside && !queriesHitBackfaces) return false;
			int ax = inside ? a1 : a0;
			t = inside ? t1 : t0;
			n[ax] = (r.direction[ax] > 0) == inside ? 1 : -1;
			return true;
		}

		static List<RaycastHit> Cast(Ray ray, float max, int mask)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			foreach (BoxCollider b in Boxes(mask))
				if (Hit(b.bounds, ray, out float t, out Vector3 n) && t <= max)
					hits.Add(new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = b });
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			// Hits come back nearest first and the trigger argument is ignored, whereas Unity
			// leaves the order of the results undefined.
			List<RaycastHit> hits = Cast(ray, maxDistance, layerMask);
			int n = Math.Min(hits.Count, results.Length);
			hits.CopyTo(0, results, 0, n);
			return n;
		}

		// The squared distance from a segment to a box is convex along the segment: ternary search.
		public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			foreach (BoxCollider c in Boxes(layerMask))
			{
				Bounds b = c.bounds;
				float lo = 0, hi = 1;
				for (int i = 0; i < 40; i++)
				{
					float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
					if (b.SqrDistance(Vector3.Lerp(start, end, m1)) < b.SqrDistance(Vector3.Lerp(start, end, m2))) hi = m2; else lo = m1;
				}
				if (b.SqrDistance(Vector3.Lerp(start, end, lo)) < (radius - 1e-3f) * (radius - 1e-3f)) return true; // touching is not overlapping
			}
			return false;
		}
	}

	// Moves its transform; the capsule is treated as its bounding box and pushed out of boxes axis by axis.
	public class CharacterController : Collider
	{
		public float height = 2f, radius = 0.5f;
		public Vector3 center;
		public bool detectCollisions = true;
		public bool isGrounded { get; private set; }
		public Vector3 velocity { get; private set; }
		public override Bounds bounds => new Bounds(transform.position + center, new Vector3(2 * radius, Mathf.Max(height, 2 * radius), 2 * radius));

		public CollisionFlags Move(Vector3 motion)
		{
			if (!enabled) return CollisionFlags.None;
			Vector3 start = transform.position;
			CollisionFlags flags = CollisionFlags.None;
			if (!detectCollisions) transform.position += motion;
			else
			{
				BoxCollider[] boxes = Physics.Boxes(~0).Where(b => b.gameObject != gameObject).ToArray();
				int steps = Math.Max(1, Mathf.CeilToInt(motion.magnitude / (radius * 0.5f)));
				for (int s = 0; s < steps; s++)
					foreach (int axis in new[] { 0, 2, 1 })
					{
						float d = motion[axis] / steps;
						Vector3 step = default;
						step[axis] = d;
						transform.position += step;
						foreach (BoxCollider box in boxes) flags |= Resolve(box, axis, d);
					}
			}
			isGrounded = (flags & CollisionFlags.Below) != 0;
			velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
			return flags;
		}

		// Back to contact against the motion along this axis; without motion on it, the smallest push sideways or up.
		CollisionFlags Resolve(BoxCollider box, int axis, float d)
		{
			Bounds me = bounds, o = box.bounds;
			for (int i = 0; i < 3; i++)
				if (Mathf.Min(me.max[i], o.max[i]) - Mathf.Max(me.min[i], o.min[i]) <= 1e-4f) return CollisionFlags.None;
			Vector3 push = default;
			if (d != 0) push[axis] = d > 0 ? o.min[axis] - me.max[axis] : o.max[axis] - me.min[axis];
			else
			{
				push.y = o.max.y - me.min.y;
				foreach (int i in new[] { 0, 2 })
					foreach (float p in new[] { o.max[i] - me.min[i], o.min[i] - me.max[i] })
						if (Mathf.Abs(p) < push.magnitude) { push = default; push[i] = p; }
			}
			transform.position += push;
			var hit = new ControllerColliderHit { controller = this, collider = box, point = o.ClosestPoint(transform.position + center), normal = push.normalized };
			foreach (MonoBehaviour m in GetComponents<MonoBehaviour>()) UnityHost.Send(m, "OnControllerColliderHit", hit);
			return push.y > 0 ? CollisionFlags.Below : push.y < 0 ? CollisionFlags.Above : CollisionFlags.Sides;
		}
	}
}
