// Stand-in for the Unity engine (UnityEngine), which is not on these machines: the device. Input is
// what the host pressed and set (Engine.Down, Press, Axis); the screen is what one OnGUI pass a frame
// draws, in order (Engine.Screen), and a click or typing reaches the control drawn with that text or
// label. Sound, cameras, meshes and materials keep plain state.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum KeyCode { Tab }

	public static class Input
	{
		/// <summary>
		/// An axis that was never set gives 0 here; Unity throws an ArgumentException for an axis
		/// not set up in its input manager.
		/// </summary>
		public static float GetAxis(string axisName) { return Engine.Current.axes.TryGetValue(axisName, out var v) ? v : 0; }
		public static bool GetButton(string buttonName) { return Engine.Current.held.Contains(buttonName); }
		/// <summary>True only in the frame after the press.</summary>
		public static bool GetButtonDown(string buttonName) { return Engine.Current.pressedNow.Contains(buttonName); }
		public static bool GetKey(KeyCode key) { return Engine.Current.held.Contains(key.ToString()); }
	}

	public static class Screen
	{
		/// <summary>
		/// Fixed at 1024 by 768 here; Unity reports the actual screen or window size.
		/// </summary>
		public static int width { get { return 1024; } }
		public static int height { get { return 768; } }
		public static bool lockCursor { get { return Engine.Current.lockCursor; } set { Engine.Current.lockCursor = value; } }
	}

	public class GUILayoutOption { }

	public static class GUI
	{
		public static void SetNextControlName(string name) { Engine.Current.nextControlName = name; }
		/// <summary>
		/// Does nothing here; Unity moves keyboard focus to the named control.
		/// </summary>
		public static void FocusControl(string name) { }
	}

	public static class GUILayout
	{
		static Engine e { get { return Engine.Current; } }

		public static void Label(string text, params GUILayoutOption[] options)
		{
			e.Screen.Add(text);
			e.lastLabel = text;
		}

		public static bool Button(string text, params GUILayoutOption[] options)
		{
			e.Screen.Add("<" + text + ">");
			int i = e.events.FindIndex(ev => ev.click && ev.target == text);
			if (i >= 0) e.events.RemoveAt(i);
			return i >= 0;
		}

		public static string TextField(string text, params GUILayoutOption[] options) { return TextField(text, int.MaxValue, options); }

		/// <summary>Typing reaches the field by its control name or the label drawn before it.</summary>
		public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
		{
			string key = e.nextControlName ?? e.lastLabel;
			e.nextControlName = null;
			int i = e.events.FindIndex(ev => !ev.click && ev.target == key);
			if (i >= 0)
			{
				text = e.events[i].text;
				if (text.Length > maxLength) text = text.Substring(0, maxLength);
				e.events.RemoveAt(i);
			}
			e.Screen.Add("[" + text + "]");
			return text;
		}

		public static void BeginArea(Rect screenRect) { }
		public static void BeginArea(Rect screenRect, Texture image) { e.Screen.Add("(" + image.name + " " + screenRect.width + "x" + screenRect.height + ")"); }
		public static void EndArea() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
		public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
	}

	public class AudioClip : Object { }

	public class AudioSource : Component
	{
		public AudioClip clip;
		public float pitch = 1, volume = 1;
		public bool loop;
		public bool isPlaying { get; private set; }
		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
		/// <summary>
		/// Plays nothing here; Unity plays the clip once.
		/// </summary>
		public void PlayOneShot(AudioClip clip) { }
	}

	public class Camera : Component
	{
		public float fieldOfView = 60;
	}

	public class Texture : Object
	{
		public int width = 32, height = 32;
	}

	public class Mesh : Object { }

	public class MeshFilter : Component
	{
		public Mesh mesh;
	}

	public class Material : Object
	{
		readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

		public Material() { }
		public Material(Material source) { name = source.name; offsets = new Dictionary<string, Vector2>(source.offsets); }

		public Vector2 mainTextureOffset
		{
			get { return offsets.TryGetValue("_MainTex", out var v) ? v : new Vector2(0, 0); }
			set { SetTextureOffset("_MainTex", value); }
		}
		public void SetTextureOffset(string propertyName, Vector2 offset) { offsets[propertyName] = offset; }
	}

	public class Renderer : Component
	{
		public Material sharedMaterial;
		Material own;

		/// <summary>This renderer's own copy of the shared material.</summary>
		public Material material { get { return own ?? (own = sharedMaterial == null ? new Material() : new Material(sharedMaterial)); } }
	}

	public class ParticleEmitter : Component
	{
		public Vector3 localVelocity;
	}
}
