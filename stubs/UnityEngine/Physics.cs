// Stand-in for the Unity engine (UnityEngine), which is not on these machines: plain physics. Box
// colliders are world-aligned boxes; rigidbodies fall with gravity and stop against colliders that
// have no rigidbody; wheels drive a body along its forward axis and turn it by the sides' difference;
// contacts begin and end collision and trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Collider : Component
	{
		public bool isTrigger;

		public Rigidbody attachedRigidbody
		{
			get
			{
				for (var t = transform; t != null; t = t.parent)
					if (t.rigidbody != null) return t.rigidbody;
				return null;
			}
		}

		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = new Vector3(1, 1, 1);

		/// <summary>
		/// The box keeps its size whatever the rotation or scale, and only its center is rotated.
		/// Unity's bounds are the world-aligned box that encloses the rotated, scaled collider.
		/// </summary>
		public override Bounds bounds { get { return new Bounds(transform.position + transform.rotation * center, size); } }
	}

	public class WheelCollider : Collider
	{
		public float radius = 0.5f;
		public float motorTorque, brakeTorque;
		public float rpm { get; internal set; }
		public bool isGrounded { get; internal set; }
	}

	public class Rigidbody : Component
	{
		public float mass = 1;
		internal Vector3 linear, angular;
		internal bool sleeping;

		public Vector3 velocity { get { return linear; } set { linear = value; sleeping = false; } }
		public Vector3 angularVelocity { get { return angular; } set { angular = value; sleeping = false; } }
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

		public void Sleep()
		{
			sleeping = true;
			linear = angular = Vector3.zero;
		}

		public void WakeUp() { sleeping = false; }

		public void AddForceAtPosition(Vector3 force, Vector3 position)
		{
			float dt = Time.deltaTime;
			linear += force / mass * dt;
			// The torque is divided by mass instead of going through an inertia tensor, and the
			// force is applied as one deltaTime's worth of velocity change. Unity's
			// ForceMode.Force uses the inertia tensor for the angular part.
			angular += Vector3.Cross(position - this.position, force) / mass * dt;
			sleeping = false;
		}
	}

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform { get { return collider == null ? null : collider.transform; } }
	}

	public struct ContactPoint
	{
		public Vector3 point, normal;
	}

	public class Collision
	{
		public Collider collider;
		public Transform transform;
		public ContactPoint[] contacts;
	}

	public static class Physics
	{
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
		{
			var hits = RaycastAll(origin, direction, float.PositiveInfinity);
			hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
			return hits.Length > 0;
		}

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance)
		{
			// Passing -1 as the layer mask includes the Ignore Raycast layer, which Unity's
			// default mask for this overload excludes.
			return RaycastAll(origin, direction, distance, -1);
		}

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance, int layerMask)
		{
			// Only box colliders can be hit, so wheel colliders and plain colliders never show up
			// in results, unlike Unity.
			return World.Cast(Engine.Current.world.Boxes(Engine.Current), origin, direction, distance)
				.Where(h => (layerMask & 1 << h.collider.gameObject.layer) != 0).ToArray();
		}

		public static void IgnoreCollision(Collider collider1, Collider collider2)
		{
			Engine.Current.world.ignored.Add(World.Pair(collider1, collider2));
		}
	}

	internal class World
	{
		static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);
		const float Touch = 0.02f, Rolling = 2f, TurnGrip = 0.25f;
		internal readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
		HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

		internal static (Collider, Collider) Pair(Collider a, Collider b)
		{
			return a.GetHashCode() < b.GetHashCode() ? (a, b) : (b, a);
		}

		internal List<BoxCollider> Boxes(Engine engine)
		{
			return engine.objects.Where(o => o.active && !o.destroyed).SelectMany(o => o.components.OfType<BoxCollider>()).ToList();
		}

		public void Step(Engine engine)
		{
			float dt = engine.FixedStep;
			var boxes = Boxes(engine);
			var bodyOf = boxes.ToDictionary(b => b, b => b.attachedRigidbody);
			var statics = boxes.Where(b => bodyOf[b] == null && !b.isTrigger).ToList();
			foreach (var body in engine.objects.Where(o => o.active && !o.destroyed).Select(o => o.rigidbody).Where(r => r != null).ToList())
			{
				var wheels = body.GetComponentsInChildren<WheelCollider>();
				if (body.sleeping && wheels.All(w => w.motorTorque == 0)) continue;
				body.sleeping = false;
				var own = boxes.Where(b => bodyOf[b] == body && !b.isTrigger).ToList();
				body.linear += gravity * dt;
				bool grounded = Move(body, own, statics, dt);
				if (wheels.Length > 0) Drive(body, wheels, boxes.Where(b => bodyOf[b] != body && !b.isTrigger).ToList(), dt);
				if (grounded) body.angular = new Vector3(0, body.angular.y, 0);
				if (body.angular != Vector3.zero)
					body.rotation = (Quaternion.AngleAxis(body.angular.magnitude * dt * Mathf.Rad2Deg, body.angular) * body.rotation).Normalized();
			}
			Contacts(engine, boxes, bodyOf);
		}

		/// <summary>Each side's grounded wheels push it along the body for the next step; the two sides' speeds give speed and turn.</summary>
		static void Drive(Rigidbody body, WheelCollider[] wheels, List<BoxCollider> ground, float dt)
		{
			Vector3 forward = body.transform.forward, right = body.transform.right;
			var side = wheels.ToLookup(w => Vector3.Dot(w.transform.position - body.position, right) < 0);
			float half = Mathf.Max(0.5f, wheels.Average(w => Math.Abs(Vector3.Dot(w.transform.position - body.position, right))));
			float along = Vector3.Dot(body.linear, forward), turn = body.angular.y * half / TurnGrip;
			var speed = new Dictionary<bool, float> { { true, along + turn }, { false, along - turn } };
			bool anyGrounded = false;
			foreach (bool left in new[] { true, false })
			{
				float push = 0, brake = 0, v = speed[left];
				foreach (var w in side[left])
				{
					var down = Cast(ground, w.transform.position, -body.transform.up, w.radius + 0.01f);
					w.isGrounded = down.Any();
					if (!w.isGrounded) continue;
					anyGrounded = true;
					push += w.motorTorque / w.radius;
					brake += Math.Max(0, w.brakeTorque) / w.radius;
				}
				if (!side[left].Any(w => w.isGrounded)) continue;
				v += push / (body.mass / 2) * dt;
				float slow = (brake / (body.mass / 2) + Rolling) * dt;
				v = Math.Abs(v) <= slow ? 0 : v - Math.Sign(v) * slow;
				speed[left] = v;
				foreach (var w in side[left]) w.rpm = v / (2 * Mathf.PI * w.radius) * 60;
			}
			if (!anyGrounded) return;
			body.linear = forward * ((speed[true] + speed[false]) / 2) + new Vector3(0, body.linear.y, 0);
			body.angular = new Vector3(0, (speed[true] - speed[false]) / 2 / half * TurnGrip, 0);
		}

		/// <summary>Moves the body an axis at a time, stopping at the first static box in the way; true when it stands on one.</summary>
		static bool Move(Rigidbody body, List<BoxCollider> own, List<BoxCollider> statics, float dt)
		{
			var delta = body.linear * dt;
			if (own.Count == 0)
			{
				body.position += delta;
				return false;
			}
			Vector3 min = own.Select(b => b.bounds.min).Aggregate(Vector3.Min), max = own.Select(b => b.bounds.max).Aggregate(Vector3.Max);
			bool grounded = false;
			foreach (int axis in new[] { 1, 0, 2 })
			{
				float d = delta[axis];
				if (d == 0) continue;
				BoxCollider hit = null;
				foreach (var s in statics)
				{
					if (own.Any(o => Engine.Current.world.ignored.Contains(Pair(o, s)))) continue;
					var b = s.bounds;
					if (Overlap(min, max, b.min, b.max, 0)) continue;
					bool across = true;
					for (int other = 0; other < 3; other++)
						if (other != axis && (min[other] >= b.max[other] || max[other] <= b.min[other])) across = false;
					if (!across) continue;
					float room = d > 0 ? b.min[axis] - max[axis] : b.max[axis] - min[axis];
					if (d > 0 ? room >= 0 && room < d : room <= 0 && room > d)
					{
						d = room;
						hit = s;
					}
				}
				min[axis] += d;
				max[axis] += d;
				var p = body.position;
				p[axis] += d;
				body.position = p;
				if (hit == null) continue;
				if (axis == 1 && delta.y < 0) grounded = true;
				var v = body.linear;
				v[axis] = 0;
				body.linear = v;
			}
			return grounded;
		}

		static bool Overlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax, float margin)
		{
			for (int i = 0; i < 3; i++)
				if (amin[i] - margin >= bmax[i] || amax[i] + margin <= bmin[i]) return false;
			return true;
		}

		/// <summary>Hits of a ray on boxes, unsorted; a ray starting inside a box does not hit it.</summary>
		internal static RaycastHit[] Cast(IEnumerable<BoxCollider> boxes, Vector3 origin, Vector3 direction, float distance)
		{
			var dir = direction.normalized;
			var hits = new List<RaycastHit>();
			foreach (var box in boxes)
			{
				var b = box.bounds;
				if (Overlap(origin, origin, b.min, b.max, 0)) continue;
				float enter = 0, exit = float.PositiveInfinity;
				int face = -1;
				for (int i = 0; i < 3 && enter <= exit; i++)
				{
					if (Math.Abs(dir[i]) < 1e-8f)
					{
						if (origin[i] < b.min[i] || origin[i] > b.max[i]) exit = -1;
						continue;
					}
					float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
					if (t1 > t2) (t1, t2) = (t2, t1);
					if (t1 > enter) { enter = t1; face = i; }
					exit = Math.Min(exit, t2);
				}
				if (face < 0 || enter > exit || enter > distance) continue;
				var normal = Vector3.zero;
				normal[face] = -Math.Sign(dir[face]);
				hits.Add(new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = box });
			}
			return hits.ToArray();
		}

		/// <summary>Pairs that touch now and did not before get Enter messages; pairs that no longer touch, Exit.</summary>
		void Contacts(Engine engine, List<BoxCollider> boxes, Dictionary<BoxCollider, Rigidbody> bodyOf)
		{
			var now = new HashSet<(Collider, Collider)>();
			foreach (var a in boxes.Where(b => bodyOf[b] != null))
			{
				var ab = a.bounds;
				foreach (var b in boxes)
				{
					if (bodyOf[b] == bodyOf[a] || a.isTrigger && b.isTrigger) continue;
					if (bodyOf[b] != null && bodyOf[b].GetHashCode() < bodyOf[a].GetHashCode()) continue;
					var pair = Pair(a, b);
					var bb = b.bounds;
					if (!ignored.Contains(pair) && Overlap(ab.min, ab.max, bb.min, bb.max, Touch)) now.Add(pair);
				}
			}
			foreach (var pair in now.Where(p => !touching.Contains(p)).ToList()) Message(engine, pair, "Enter");
			foreach (var pair in touching.Where(p => !now.Contains(p)).ToList()) Message(engine, pair, "Exit");
			touching = now;
		}

		static void Message(Engine engine, (Collider a, Collider b) pair, string phase)
		{
			bool trigger = pair.a.isTrigger || pair.b.isTrigger;
			foreach (var (self, other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
			{
				object arg = other;
				if (!trigger)
				{
					Bounds s = self.bounds, o = other.bounds;
					int axis = 0;
					float least = float.PositiveInfinity;
					for (int i = 0; i < 3; i++)
					{
						float depth = Math.Min(s.max[i], o.max[i]) - Math.Max(s.min[i], o.min[i]);
						if (depth < least) { least = depth; axis = i; }
					}
					var normal = Vector3.zero;
					normal[axis] = s.center[axis] >= o.center[axis] ? 1 : -1;
					var point = Vector3.Min(Vector3.Max(s.center, o.min), o.max);
					arg = new Collision { collider = other, transform = other.transform, contacts = new[] { new ContactPoint { point = point, normal = normal } } };
				}
				var body = self.attachedRigidbody;
				foreach (var go in new[] { self.gameObject, body == null ? null : body.gameObject }.Where(g => g != null && !g.destroyed).Distinct())
					engine.Send(go, (trigger ? "OnTrigger" : "OnCollision") + phase, arg, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
}
