// Stand-in for the rest of Unity's runtime that the scripts use: meshes, cameras and textures with
// no renderer behind them, the GUI written out as text, and input and time as the host program sets
// them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Mesh : Object
	{
		private Vector3[] m_vertices = new Vector3[0];
		private int[] m_triangles = new int[0];

		// Both are handed out and taken in as copies, as in Unity.
		public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
		public int[] triangles { get { return (int[])m_triangles.Clone(); } set { m_triangles = (int[])value.Clone(); } }

		// No renderer reads normals or bounds here, so there is nothing to recalculate.
		public void RecalculateNormals() { }
		public void RecalculateBounds() { }
	}

	public class MeshFilter : Component
	{
		public Mesh mesh;
	}

	public class Camera : Behaviour
	{
	}

	public class Texture2D : Object
	{
		private Color[] m_pixels;
		private Color[] m_pending;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			m_pixels = new Color[width * height];
		}

		public int width { get; private set; }
		public int height { get; private set; }

		// Row 0 is the bottom row.
		public Color GetPixel(int x, int y) { return m_pixels[y * width + x]; }
		public void SetPixels(Color[] colors) { m_pending = (Color[])colors.Clone(); }

		public void Apply()
		{
			if (m_pending != null)
				m_pixels = m_pending;
			m_pending = null;
		}
	}

	public class GUIStyle
	{
	}

	public static class GUI
	{
		public static void Box(Rect position, string text) { Console.WriteLine(text); }
		public static void Label(Rect position, string text) { Console.WriteLine(text); }
		public static void Label(Rect position, string text, GUIStyle style) { Console.WriteLine(text); }
		public static void DrawTexture(Rect position, Texture2D image) { }
	}

	public static class Screen
	{
		public static int width { get { return 1280; } }
		public static int height { get { return 720; } }
	}

	public static class Time
	{
		// Kept by the host's frame loop.
		public static float deltaTime { get; set; }
		public static float time { get; set; }
		public static float fixedTime { get; set; }
		public static float timeScale = 1f;
	}

	public static class Input
	{
		private static Dictionary<string, float> s_axes = new Dictionary<string, float>();
		private static HashSet<string> s_held = new HashSet<string>();
		private static HashSet<string> s_heldBefore = new HashSet<string>();

		// The host's setter, once a frame: the axes and the key and button names held in it.
		public static void SetFrame(Dictionary<string, float> axes, IEnumerable<string> held)
		{
			s_axes = new Dictionary<string, float>(axes);
			s_heldBefore = s_held;
			s_held = new HashSet<string>(held);
		}

		public static float GetAxis(string axisName)
		{
			float value;
			return s_axes.TryGetValue(axisName, out value) ? value : 0;
		}

		public static bool GetKey(KeyCode key) { return GetButton(key.ToString()); }
		public static bool GetKeyDown(KeyCode key) { return GetButtonDown(key.ToString()); }
		public static bool GetButton(string buttonName) { return s_held.Contains(buttonName); }
		// True on the first frame it is held.
		public static bool GetButtonDown(string buttonName) { return s_held.Contains(buttonName) && !s_heldBefore.Contains(buttonName); }
	}

	public enum KeyCode
	{
		Return, C, P, R, T,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		Keypad8, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus,
		RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
	}

	public static class Debug
	{
		public static void Log(object message) { Console.Error.WriteLine(message); }
		public static void LogWarning(object message) { Console.Error.WriteLine(message); }
		public static void Break() { Console.Error.WriteLine("Debug.Break: the game would pause here"); }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}

	public static class Application
	{
		// The level asked for by LoadLevel, or -1; the host loads its scene again and clears it.
		public static int requestedLevel = -1;

		public static void LoadLevel(int index) { requestedLevel = index; }
	}
}
