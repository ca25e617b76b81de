/*
 * Checks GUICanvasJS drawing by reading back its texture's pixels, with Scene.Near comparing only
 * red, green and blue. The tests cover lines in a plain and an offset coordinate range, the alpha
 * that drawing takes, Save and Restore, dashes, plotted functions, and clipping of input that
 * falls off the canvas or is not finite.
 */
using UnityEngine;
using Xunit;

public class GUICanvasJSTests
{
	/// <summary>
	/// True when the pixel is white to within 0.01 in each colour channel; alpha is not compared.
	/// </summary>
	static bool Set(GUICanvasJS canvas, int x, int y)
	{
		return Scene.Near(Scene.Pixel(canvas, x, y), Color.white);
	}

	[Fact]
	public void ALineLandsOnItsPixelsWithYUpInAPlainAndAnOffsetCanvas()
	{
		// Both canvases are 10 by 10 pixels over a range 20 units wide and 10 high, so each pixel
		// is 2 by 1 units; x = 1 and y = 0.5 fall in pixel (0, 0).
		GUICanvasJS plain = new GUICanvasJS(10, 10, 20, 10);
		plain.Line(1, 0.5f, 19, 9.5f, Color.white);
		GUICanvasJS offset = new GUICanvasJS(10, 10, -10, -5, 20, 10);
		offset.Line(new Vector2(-9, -4.5f), new Vector2(9, 4.5f), Color.white);
		foreach (GUICanvasJS canvas in new GUICanvasJS[] { plain, offset })
		{
			for (int i = 0; i < 10; i++)
				Assert.True(Set(canvas, i, i));
			Assert.Equal(10, Scene.Count(canvas, Color.white));
		}
		offset.LineH(0, Color.red);
		offset.LineV(0, Color.red);
		// The horizontal and vertical lines are 10 pixels each but share their crossing pixel,
		// giving 19.
		Assert.Equal(19, Scene.Count(offset, Color.red));
		// In the offset canvas, y = 0 is 5 units above the bottom edge at -5, so it lands on row
		// 5; x = 0 likewise lands on column 5.
		Assert.True(Scene.Near(Scene.Pixel(offset, 0, 5), Color.red));
		Assert.True(Scene.Near(Scene.Pixel(offset, 5, 0), Color.red));
	}

	[Fact]
	public void DrawingTakesTheAlphaSetBeforeIt()
	{
		GUICanvasJS canvas = new GUICanvasJS(4, 4, 4, 4);
		canvas.SetAlpha(0.5f);
		canvas.Clear(Color.black);
		canvas.SetAlpha(0.75f);
		canvas.Dot(2, 2, Color.green * 0.5f);
		// Clear ran at alpha 0.5, and the later SetAlpha does not change pixels already drawn.
		Assert.Equal(0.5f, Scene.Pixel(canvas, 0, 0).a);
		// The colour argument's own alpha of 0.5 is replaced by the 0.75 set before the Dot call.
		Assert.Equal(new Color(0, 0.5f, 0, 0.75f), Scene.Pixel(canvas, 2, 2));
	}

	[Fact]
	public void RestoreBringsBackTheSavedLayer()
	{
		GUICanvasJS canvas = new GUICanvasJS(20, 20, 4, 4);
		canvas.Grid(1, 1, Color.green);
		canvas.Save();
		int grid = Scene.Count(canvas, Color.green);
		canvas.Line(0, 0.1f, 4, 0.1f, Color.white);
		canvas.Restore();
		Assert.Equal(0, Scene.Count(canvas, Color.white));
		Assert.Equal(grid, Scene.Count(canvas, Color.green));
		// Lines at 0, 1, 2 and 3 on each axis; 4 lies on the far edge.
		Assert.Equal(4 * 20 + 4 * 20 - 16, grid);
	}

	[Fact]
	public void ADashedLineLeavesGaps()
	{
		// One unit per pixel, so a dash length of 2 lights pixels 0 and 1, skips 2 and 3, lights 4
		// and 5, and so on, giving 10 of 20.
		GUICanvasJS canvas = new GUICanvasJS(20, 4, 20, 4);
		canvas.DashedLine(0.5f, 1.5f, 19.5f, 1.5f, 2, Color.white);
		Assert.Equal(10, Scene.Count(canvas, Color.white));
		Assert.True(Set(canvas, 1, 1));
		Assert.False(Set(canvas, 2, 1));
		Assert.True(Set(canvas, 4, 1));
	}

	[Fact]
	public void FunctionFollowsItsCurveOneColumnAtATime()
	{
		// 10 pixels per unit on both axes, so column i sits near x = i / 10 and its value x / 2
		// falls on row i / 2.
		GUICanvasJS canvas = new GUICanvasJS(40, 20, 4, 2);
		canvas.Function(x => x * 0.5f, Color.white);
		for (int i = 0; i < 40; i++)
			Assert.True(Set(canvas, i, i / 2));
	}

	[Fact]
	public void WhatFallsOutsideIsClippedAndNeverThrows()
	{
		GUICanvasJS canvas = new GUICanvasJS(10, 10, 10, 10);
		canvas.Line(-1000, -1000, 1000, 1000, Color.white);
		// The far-reaching diagonal keeps only the 10 pixels inside the canvas.
		Assert.Equal(10, Scene.Count(canvas, Color.white));
		canvas.Line(-5, 20, 5, 30, Color.red);
		canvas.Line(float.NaN, 0, 1e30f, float.PositiveInfinity, Color.red);
		canvas.Dot(-3, 20, Color.red);
		canvas.Circumference(9, 5, 3, Color.red);
		Assert.True(Scene.Near(Scene.Pixel(canvas, 6, 5), Color.red));
		// The curve has a pole at x = 5 and must not throw when it is drawn.
		new GUICanvasJS(10, 10, 10, 10).Function(x => 1 / (x - 5), Color.red);
	}
}
