// Stand-in for the Unity engine (UnityEngine), which is not on these machines: objects, components,
// transforms and messages. Engine state lives in Engine.Current (see Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

	[AttributeUsage(AttributeTargets.Method)]
	public class RPC : Attribute { }

	public class RequireComponent : Attribute
	{
		/// <summary>
		/// The type argument is dropped here. Unity keeps it, and AddComponent then also adds the
		/// required component.
		/// </summary>
		public RequireComponent(Type type) { }
	}

	public class Object
	{
		internal bool destroyed;
		string objectName;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		/// <summary>A destroyed object is null, false, and Equals(null), as in Unity.</summary>
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object o) { return o == null ? destroyed : ReferenceEquals(this, o); }
		public override int GetHashCode() { return base.GetHashCode(); }

		public static void Destroy(Object obj) { Destroy(obj, 0); }

		public static void Destroy(Object obj, float t)
		{
			if (obj is Transform)
				Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
			else if (obj != null)
				Engine.Current.Doom(obj, t);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Engine.Current.Clone(original, position, rotation, null);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? ((Component)target).gameObject;
			go.transform.root.gameObject.keep = true;
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool keep;
		public string tag = "Untagged";
		public int layer;
		public bool active = true;
		public readonly Transform transform;

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			transform.go = this;
			components.Add(transform);
			Engine.Current.Register(this);
		}

		public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
		public Collider collider { get { return GetComponent<Collider>(); } }

		public Component AddComponent(Type type) { return Engine.Current.AddComponent(this, type); }
		public Component AddComponent(string className) { return AddComponent(Engine.FindType(className)); }
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c)); }
		public Component GetComponent(string type) { return components.FirstOrDefault(c => c.GetType().Name == type); }
		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

		public static GameObject Find(string name)
		{
			// A name containing '/' is compared as a whole name here, whereas Unity reads it as a
			// path through the hierarchy.
			return Engine.Current.objects.FirstOrDefault(o => o.active && !o.destroyed && o.name == name);
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			// A tag that is not defined gives an empty array in this stub, unlike Unity, which
			// throws.
			return Engine.Current.objects.Where(o => o.active && !o.destroyed && o.tag == tag).ToArray();
		}
	}

	public class Component : Object
	{
		internal GameObject go;

		public GameObject gameObject { get { return go; } }
		public Transform transform { get { return go.transform; } }
		public override string name { get { return go.name; } set { go.name = value; } }
		public bool active { get { return go.active; } set { go.active = value; } }

		public Rigidbody rigidbody { get { return go.GetComponent<Rigidbody>(); } }
		public Collider collider { get { return go.GetComponent<Collider>(); } }
		public AudioSource audio { get { return go.GetComponent<AudioSource>(); } }
		public Renderer renderer { get { return go.GetComponent<Renderer>(); } }
		public NetworkView networkView { get { return go.GetComponent<NetworkView>(); } }

		public Component GetComponent(Type type) { return go.GetComponent(type); }
		public Component GetComponent(string type) { return go.GetComponent(type); }
		public T GetComponent<T>() where T : Component { return go.GetComponent<T>(); }

		public T GetComponentInChildren<T>() where T : Component
		{
			return GetComponentsInChildren<T>().FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			// Each object's own active flag is tested alone, so active children of an inactive
			// parent are still included. Unity leaves out everything beneath an inactive object.
			return transform.Tree().Where(t => t.go.active).SelectMany(t => t.go.components.OfType<T>()).ToArray();
		}

		public void SendMessage(string methodName)
		{
			Engine.Current.Send(go, methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void BroadcastMessage(string methodName, SendMessageOptions options)
		{
			BroadcastMessage(methodName, null, options);
		}

		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool received = false;
			foreach (var t in transform.Tree().Where(t => t.go.active))
				received |= Engine.Current.Send(t.go, methodName, parameter, SendMessageOptions.DontRequireReceiver);
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}
	}

	public class MonoBehaviour : Component
	{
		public void Invoke(string methodName, float time) { Engine.Current.Schedule(this, methodName, time); }

		public static void print(object message) { Debug.Log(message); }
	}

	public class Transform : Component, IEnumerable
	{
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;

		public Vector3 position
		{
			// Scale is ignored because this Transform has none, whereas Unity also applies each
			// parent's scale.
			get { return parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition; }
			set { localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position); }
		}

		public Quaternion rotation
		{
			get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
			set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
		}

		/// <summary>Setting the parent keeps the world pose.</summary>
		public Transform parent
		{
			get { return parentTransform; }
			set
			{
				Vector3 p = position;
				Quaternion r = rotation;
				parentTransform?.children.Remove(this);
				parentTransform = value;
				value?.children.Add(this);
				position = p;
				rotation = r;
			}
		}

		public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

		public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }

		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		/// <summary>
		/// Only direct children are matched, by exact name; Unity also accepts a path such as
		/// "a/b".
		/// </summary>
		public Transform Find(string name) { return children.FirstOrDefault(c => c.name == name); }

		public void Rotate(Vector3 axis, float angle)
		{
			localRotation = (localRotation * Quaternion.AngleAxis(angle, axis)).Normalized();
		}

		public void Rotate(Vector3 eulerAngles)
		{
			localRotation = (localRotation * Quaternion.Euler(eulerAngles)).Normalized();
		}

		public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
		public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

		/// <summary>A null or destroyed target is left alone.</summary>
		public void LookAt(Transform target)
		{
			if (target != null) rotation = Quaternion.LookRotation(target.position - position, Vector3.up);
		}

		public void DetachChildren()
		{
			foreach (var child in children.ToArray()) child.parent = null;
		}

		public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

		internal IEnumerable<Transform> Tree()
		{
			yield return this;
			foreach (var child in children.ToArray())
				foreach (var t in child.Tree()) yield return t;
		}
	}
}
