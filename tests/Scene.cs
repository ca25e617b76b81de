using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

// The stand-in engine and the scene loop are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the example's scene and loop as the start command does, keeping what they print.
/// </summary>
static class Scene
{
	public static string Run(Example example, params string[] lines)
	{
		TextWriter output = Console.Out;
		TextWriter error = Console.Error;
		StringWriter text = new StringWriter();
		Console.SetOut(text);
		Console.SetError(text);
		try
		{
			foreach (string line in lines)
				text.WriteLine(example.Line(line));
		}
		finally
		{
			Console.SetOut(output);
			Console.SetError(error);
		}
		return text.ToString();
	}

	public static T Get<T>(this Example example) where T : Component
	{
		return (T)example.car.GetComponent(typeof(T));
	}

	public static GameObject Find(this Example example, string name)
	{
		foreach (Transform t in example.car.transform.GetComponentsInChildren(typeof(Transform)))
			if (t.name == name)
				return t.gameObject;
		return null;
	}

	public static T Field<T>(object o, string name)
	{
		return (T)o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
	}

	/// <summary>
	/// How many pixels of the canvas's texture come near the colour, as the screen would show it.
	/// </summary>
	public static int Count(GUICanvasJS canvas, Color col)
	{
		canvas.ApplyChanges();
		Texture2D texture = Field<Texture2D>(canvas, "m_texture");
		int n = 0;
		for (int x = 0; x < texture.width; x++)
			for (int y = 0; y < texture.height; y++)
				if (Near(texture.GetPixel(x, y), col))
					n++;
		return n;
	}

	public static bool Near(Color a, Color b)
	{
		return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;
	}

	public static Color Pixel(GUICanvasJS canvas, int x, int y)
	{
		canvas.ApplyChanges();
		return Field<Texture2D>(canvas, "m_texture").GetPixel(x, y);
	}
}
