// Stand-in for the Unity engine (UnityEngine), which is not on these machines: the host's side of
// it. One Engine holds one player's whole state (objects, time, input, screen, network), and the
// static API reads Engine.Current, so that two players can run in one process. The host (example/)
// registers levels and prefabs in code, calls Step for each frame and plays keyboard and screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SysRandom = System.Random;

namespace UnityEngine
{
	public class Engine
	{
		public static Engine Current;

		public float FixedStep = 0.02f;
		public readonly Dictionary<int, Action> Levels = new Dictionary<int, Action>();
		public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
		/// <summary>Where PlayerPrefs and the master server's host list are kept, and the address a host registers.</summary>
		public string PrefsPath = "prefs.txt", MasterServerPath = "masterserver.txt", Address = "127.0.0.1";
		public Action<string> Output = Console.WriteLine;
		public bool QuitRequested;
		/// <summary>What the last GUI pass drew, a line a control: labels as they are, [fields] and &lt;buttons&gt;.</summary>
		public List<string> Screen = new List<string>();

		internal float time;
		internal bool lockCursor;
		internal SysRandom random = new SysRandom();
		internal readonly List<GameObject> objects = new List<GameObject>();
		internal int loadedLevel;
		internal readonly Net net;
		internal readonly World world = new World();
		internal readonly Dictionary<string, string> prefs = new Dictionary<string, string>();
		internal List<HostData> hostList = new List<HostData>();
		int? pendingLevel;
		bool pendingAdditive;
		int hold, prefabDepth;
		List<Component> fresh = new List<Component>();
		List<MonoBehaviour> starting = new List<MonoBehaviour>();
		readonly List<(float at, MonoBehaviour target, string method)> invokes = new List<(float, MonoBehaviour, string)>();
		readonly List<(float at, Object target)> doomed = new List<(float, Object)>();

		// keyboard and screen
		internal readonly HashSet<string> held = new HashSet<string>();
		internal HashSet<string> pressedNow = new HashSet<string>();
		HashSet<string> pressedNext = new HashSet<string>(), releaseNext = new HashSet<string>(), releaseNow = new HashSet<string>();
		internal readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		internal List<(bool click, string target, string text)> events = new List<(bool, string, string)>();
		List<(bool click, string target, string text)> nextEvents = new List<(bool, string, string)>();
		internal string lastLabel, nextControlName;

		public Engine()
		{
			Current = this;
			net = new Net(this);
		}

		public float Time { get { return time; } }

		/// <summary>Builds a prefab: objects made inside build stay out of the scene and never wake.</summary>
		public GameObject Prefab(string name, Action<GameObject> build)
		{
			Current = this;
			hold++;
			prefabDepth++;
			var root = new GameObject(name);
			build(root);
			prefabDepth--;
			hold--;
			fresh.Clear();
			return Prefabs[name] = root;
		}

		/// <summary>Loads level 0, the first scene.</summary>
		public void Start()
		{
			Current = this;
			LoadNow(0, false, false);
		}

		public void Step()
		{
			Current = this;
			time += FixedStep;
			pressedNow = pressedNext;
			pressedNext = new HashSet<string>();
			releaseNow = releaseNext;
			releaseNext = new HashSet<string>();
			events = nextEvents;
			nextEvents = new List<(bool, string, string)>();

			RunStarts();
			net.Receive();
			RunStarts();
			Broadcast("FixedUpdate");
			// Each Step runs FixedUpdate and the physics step exactly once; Unity may run them
			// zero or several times per frame to keep pace with fixed time.
			world.Step(this);
			RunStarts();
			Broadcast("Update");
			foreach (var due in invokes.Where(i => i.at <= time).ToList())
			{
				invokes.Remove(due);
				if (due.target != null) Call(due.target, Method(due.target.GetType(), due.method), null);
			}
			DrawScreen();
			net.SendStates();

			foreach (var d in doomed.Where(d => d.at <= time).ToList())
			{
				doomed.Remove(d);
				DestroyNow(d.target);
			}
			if (pendingLevel is int level)
			{
				pendingLevel = null;
				LoadNow(level, pendingAdditive, !pendingAdditive);
			}
			held.ExceptWith(releaseNow);
		}

		/// <summary>Ends this player's network session.</summary>
		public void Stop()
		{
			Current = this;
			net.Disconnect();
		}

		// keyboard and screen: each takes effect in the next frame
		public void Click(string button) { nextEvents.Add((true, button, null)); }
		public void Type(string field, string text) { nextEvents.Add((false, field, text)); }
		public void Down(string name) { held.Add(name); pressedNext.Add(name); }
		public void Up(string name) { held.Remove(name); }
		public void Press(string name) { Down(name); releaseNext.Add(name); }
		public void Axis(string name, float value) { axes[name] = value; }

		internal void Log(string line) { Output?.Invoke(line); }

		void DrawScreen()
		{
			Screen = new List<string>();
			lastLabel = nextControlName = null;
			// One OnGUI pass per frame here; Unity calls OnGUI several times a frame, once for
			// each GUI event such as layout and repaint.
			Broadcast("OnGUI");
			foreach (var e in events)
				Log("Nothing on the screen to " + (e.click ? "click: " : "type into: ") + e.target);
			events.Clear();
		}

		internal void Register(GameObject go)
		{
			if (prefabDepth == 0) objects.Add(go);
		}

		internal Component AddComponent(GameObject go, Type type)
		{
			var c = (Component)Activator.CreateInstance(type);
			c.go = go;
			go.components.Add(c);
			if (hold > 0) fresh.Add(c);
			else Awake(c);
			return c;
		}

		internal static Type FindType(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
				.First(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
		}

		void Awake(Component c)
		{
			// Awake runs here whether or not the object is active; Unity holds Awake back until
			// the object is first active.
			if (!(c is MonoBehaviour b)) return;
			Call(b, Method(b.GetType(), "Awake"), null);
			starting.Add(b);
		}

		void RunStarts()
		{
			while (starting.Count > 0)
			{
				var now = starting;
				starting = new List<MonoBehaviour>();
				foreach (var b in now)
					if (b != null) Call(b, Method(b.GetType(), "Start"), null);
			}
		}

		internal void Schedule(MonoBehaviour target, string method, float delay)
		{
			invokes.Add((time + delay, target, method));
		}

		internal IEnumerable<MonoBehaviour> Behaviours()
		{
			return objects.Where(o => o.active && !o.destroyed).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
		}

		/// <summary>Calls the named callback on every behaviour that has it.</summary>
		internal void Broadcast(string method, object arg = null)
		{
			foreach (var b in Behaviours())
				if (!b.destroyed) Call(b, Method(b.GetType(), method), arg);
		}

		internal bool Send(GameObject go, string method, object arg, SendMessageOptions options)
		{
			bool received = false;
			foreach (var c in go.components.ToArray())
			{
				var m = Method(c.GetType(), method);
				if (m == null) continue;
				received = true;
				Call(c, m, arg);
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + method + " has no receiver!");
			return received;
		}

		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

		/// <summary>The script method of that name, of any access, taking at most one argument.</summary>
		internal static MethodInfo Method(Type type, string name)
		{
			if (methods.TryGetValue((type, name), out var found)) return found;
			for (var t = type; found == null && t != null && t.Assembly != typeof(Engine).Assembly; t = t.BaseType)
				found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(m => m.Name == name && m.GetParameters().Length <= 1).OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
			return methods[(type, name)] = found;
		}

		/// <summary>Calls a script method; an exception is logged and the frame goes on.</summary>
		internal void Call(Component target, MethodInfo method, object arg)
		{
			if (method != null) CallWith(target, method, method.GetParameters().Length == 0 ? null : new[] { arg });
		}

		internal void CallWith(Component target, MethodInfo method, object[] args)
		{
			try
			{
				var ps = method.GetParameters();
				if (args != null)
					for (int i = 0; i < args.Length; i++)
						args[i] = Boo.Lang.Runtime.RuntimeServices.Coerce(args[i], ps[i].ParameterType);
				method.Invoke(target, args);
			}
			catch (Exception e)
			{
				var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
				Log(inner.GetType().Name + " in " + method.DeclaringType.Name + "." + method.Name + ": " + inner.Message);
			}
		}

		internal void Doom(Object target, float delay) { doomed.Add((time + delay, target)); }

		internal void DestroyNow(Object target)
		{
			if (target.destroyed) return;
			if (target is GameObject go)
			{
				foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
				go.transform.parent?.children.Remove(go.transform);
				objects.Remove(go);
				foreach (var c in go.components) c.destroyed = true;
				net.Forget(go);
			}
			else if (target is Component c)
				c.go.components.Remove(c);
			target.destroyed = true;
		}

		internal void RequestLevel(int level, bool additive)
		{
			pendingLevel = level;
			pendingAdditive = additive;
		}

		void LoadNow(int level, bool additive, bool announce)
		{
			if (!additive)
				foreach (var go in objects.Where(o => !o.transform.root.gameObject.keep).ToList())
					DestroyNow(go);
			loadedLevel = level;
			hold++;
			Levels[level]();
			hold--;
			var built = TakeFresh();
			foreach (var c in built) Fill(c);
			net.NameSceneViews(built.OfType<NetworkView>(), level);
			foreach (var c in built) Awake(c);
			if (announce) Broadcast("OnLevelWasLoaded", level);
		}

		List<Component> TakeFresh()
		{
			var list = fresh;
			fresh = new List<Component>();
			return list;
		}

		/// <summary>
		/// Clones original's whole object: components made anew, then their serialized fields copied,
		/// references into the original pointed at the clone; all exist before any Awake.
		/// </summary>
		internal Object Clone(Object original, Vector3 position, Quaternion rotation, Action<List<Component>> beforeAwake)
		{
			var source = original as GameObject ?? ((Component)original).gameObject;
			var map = new Dictionary<Object, Object>();
			hold++;
			var root = CopyTree(source, null, map);
			hold--;
			root.transform.position = position;
			root.transform.rotation = rotation;
			var made = TakeFresh();
			foreach (var pair in map)
				if (pair.Key is Component from && !(from is Transform))
					foreach (var f in Fields(from.GetType()))
						f.SetValue(pair.Value, CopyValue(f.GetValue(from), map));
			foreach (var c in made) Fill(c);
			beforeAwake?.Invoke(made);
			foreach (var c in made) Awake(c);
			return map[original];
		}

		GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
		{
			var go = new GameObject(source.name) { tag = source.tag, layer = source.layer, active = source.active };
			map[source] = go;
			map[source.transform] = go.transform;
			go.transform.parent = parent;
			go.transform.localPosition = source.transform.localPosition;
			go.transform.localRotation = source.transform.localRotation;
			foreach (var c in source.components.Where(c => !(c is Transform)))
				map[c] = AddComponent(go, c.GetType());
			foreach (var child in source.transform.children)
				CopyTree(child.gameObject, go.transform, map);
			return go;
		}

		static IEnumerable<FieldInfo> Fields(Type type)
		{
			// Only public fields are copied and filled; Unity also serializes private fields
			// marked SerializeField, which clones made here leave at their defaults.
			return type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly && Serializable(f.FieldType));
		}

		static bool Serializable(Type t)
		{
			if (t == typeof(object)) return false;
			if (t.IsArray) return Serializable(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
			return t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false);
		}

		static bool PlainClass(Type t)
		{
			return t.IsClass && !t.IsArray && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
		}

		static object CopyValue(object value, Dictionary<Object, Object> map)
		{
			switch (value)
			{
				case null: return null;
				case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
				case Array a:
					var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
					return array;
				case System.Collections.IList l:
					var list = (System.Collections.IList)Activator.CreateInstance(l.GetType());
					foreach (var item in l) list.Add(CopyValue(item, map));
					return list;
			}
			if (!PlainClass(value.GetType())) return value;
			var copy = Activator.CreateInstance(value.GetType());
			foreach (var f in Fields(value.GetType())) f.SetValue(copy, CopyValue(f.GetValue(value), map));
			return copy;
		}

		/// <summary>As Unity's serializer does: null strings become empty, null [Serializable] classes new.</summary>
		static void Fill(Component c)
		{
			foreach (var f in Fields(c.GetType()))
			{
				var value = f.GetValue(c);
				if (value == null && f.FieldType == typeof(string)) f.SetValue(c, "");
				else if (value == null && PlainClass(f.FieldType)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
				else if (value is Array a && PlainClass(a.GetType().GetElementType()))
					for (int i = 0; i < a.Length; i++)
						if (a.GetValue(i) == null) a.SetValue(Activator.CreateInstance(a.GetType().GetElementType()), i);
			}
		}
	}

	public static class Debug
	{
		public static void Log(object message) { Engine.Current.Log("" + message); }
		public static void LogError(object message) { Engine.Current.Log("Error: " + message); }
	}

	public static class Time
	{
		public static float time { get { return Engine.Current.time; } }
		/// <summary>
		/// Always the fixed step here; in Unity, deltaTime read in Update is the measured time of
		/// the last frame.
		/// </summary>
		public static float deltaTime { get { return Engine.Current.FixedStep; } }
	}

	public enum RuntimePlatform { OSXPlayer, WindowsPlayer }

	public static class Application
	{
		public static int loadedLevel { get { return Engine.Current.loadedLevel; } }
		/// <summary>The standalone player is the one stood in for.</summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
		public static void LoadLevel(int index) { Engine.Current.RequestLevel(index, false); }
		public static void LoadLevelAdditive(int index) { Engine.Current.RequestLevel(index, true); }
		public static void Quit() { Engine.Current.QuitRequested = true; }
	}
}
