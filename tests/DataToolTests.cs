/*
 * Checks GUIDataTool's plotting by redrawing it and counting coloured pixels along a row of its
 * private canvas, which is reached by reflection. The tests cover sample placement, mirrored,
 * dashed and hidden graphs, clearing data versus deleting graphs, undefined ids, the grid, dotted
 * modes, and the text OnGUI prints through the GUI stub.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class GUIDataToolTests
{
	// 100 x 100 pixels over 10 s and values from -5 to 5: value v lands on row (v + 5) * 10.
	static GUIDataTool Tool()
	{
		GUIDataTool tool = new GameObject("Graphs").AddComponent<GUIDataTool>();
		tool.GuiWidth = 100;
		tool.GuiHeight = 100;
		tool.displayRect = new Rect(0, -5, 10, 10);
		return tool;
	}

	/// <summary>
	/// Redraws first, since the tests look for samples added since the last draw; then counts the
	/// columns in the row whose colour is near col.
	/// </summary>
	static int Row(GUIDataTool tool, int row, Color col)
	{
		tool.Redraw();
		GUICanvasJS canvas = Scene.Field<GUICanvasJS>(tool, "m_canvas");
		int n = 0;
		for (int x = 0; x < 100; x++)
			if (Scene.Near(Scene.Pixel(canvas, x, row), col))
				n++;
		return n;
	}

	/// <summary>
	/// Three samples at the same value across the whole 10 s span draw one full-width horizontal
	/// line.
	/// </summary>
	static GUIDataTool Flat(int id, float value, Color col)
	{
		GUIDataTool tool = Tool();
		tool.SetGraphInfo(id, "flat", col);
		tool.AddValue(id, 0, value);
		tool.AddValue(id, 5, value);
		tool.AddValue(id, 10, value);
		return tool;
	}

	[Fact]
	public void SamplesReachTheirPixelsAfterRedraw()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		// 2.05 lands at (2.05 + 5) × 10 = 70.5, which is row 70; row 30 would be the mirror of
		// 2.05, which this graph does not draw.
		Assert.Equal(100, Row(tool, 70, Color.red));
		Assert.Equal(0, Row(tool, 30, Color.red));
		tool.AddValue(3, 9.95f, -4);
		tool.Redraw();
		// A value of -4 at 9.95 s maps to row 10 and column 99.5, so the new segment reaches pixel
		// (99, 10).
		Assert.True(Scene.Near(Scene.Pixel(Scene.Field<GUICanvasJS>(tool, "m_canvas"), 99, 10), Color.red));
	}

	[Fact]
	public void AMirroredGraphShowsAtMinusTheValueToo()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		tool.SetGraphInfo(3, "limit", Color.red, true);
		Assert.Equal(100, Row(tool, 70, Color.red));
		// -2.05 maps to row 29.5, so the mirror line falls on row 29.
		Assert.Equal(100, Row(tool, 29, Color.red));
	}

	[Fact]
	public void ADashedGraphLeavesGapsAlongItsSamples()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		tool.SetGraphInfo(3, "dashed", Color.red, 2, 3);
		// 40 of the 100 columns is the share 2 / (2 + 3).
		Assert.Equal(40, Row(tool, 70, Color.red));
	}

	[Fact]
	public void AHiddenOrdinalDrawsNothingAndTogglesBack()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		tool.ToggleGraphVisibleByOrdinal(0);
		Assert.Equal(0, Row(tool, 70, Color.red));
		// Only ordinal 0 exists, so ordinals 1 and -1 change nothing, and the second toggle of 0
		// shows the graph again.
		tool.ToggleGraphVisibleByOrdinal(1);
		tool.ToggleGraphVisibleByOrdinal(-1);
		tool.ToggleGraphVisibleByOrdinal(0);
		Assert.Equal(100, Row(tool, 70, Color.red));
	}

	[Fact]
	public void ClearingTheDataKeepsTheGraphsAndDeletingDoesNot()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		// ClearAllGraphData keeps the graph definition, so new samples for id 3 draw again.
		tool.ClearAllGraphData();
		Assert.Equal(0, Row(tool, 70, Color.red));
		tool.AddValue(3, 0, 2.05f);
		tool.AddValue(3, 10, 2.05f);
		Assert.Equal(100, Row(tool, 70, Color.red));
		tool.DeleteAllGraphs();
		tool.AddValue(3, 0, 2.05f);
		tool.AddValue(3, 10, 2.05f);
		// After DeleteAllGraphs, id 3 is undefined, so its samples are dropped.
		Assert.Equal(0, Row(tool, 70, Color.red));
	}

	[Fact]
	public void AnUndefinedIdIsIgnored()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		tool.AddValue(4, 5, -2.05f);
		Assert.Equal(100, Row(tool, 70, Color.red));
		// A graph for id 4 would have drawn -2.05 on row 29.
		Assert.Equal(0, Row(tool, 29, Color.red));
	}

	[Fact]
	public void TheGridTurnsToDotsAndSamplesGetMarksWhenAsked()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		// Multiplying also scales alpha, but Scene.Near compares only red, green and blue, so this
		// matches a grid colour of (0, 0.25, 0).
		Color grid = Color.green * 0.25f;
		// Row 10 is value -4 and row 50 is value 0; both start as full-width lines.
		Assert.Equal(100, Row(tool, 10, grid));
		Assert.Equal(100, Row(tool, 50, Color.gray));
		Assert.Equal(0, Row(tool, 71, Color.red));
		tool.showDotGrid = true;
		tool.showDotValues = true;
		Assert.Equal(30, Row(tool, 10, grid));
		// Row 71 lies just above the sample line and only has red once the sample marks are on.
		Assert.Equal(6, Row(tool, 71, Color.red));
	}

	[Fact]
	public void OnGUIWritesTheCaptionAndTheNamesOfTheVisibleGraphs()
	{
		GUIDataTool tool = Flat(3, 2.05f, Color.red);
		tool.SetGraphInfo(4, "second", Color.blue);
		tool.caption = "PRG 9";
		tool.ToggleGraphVisibleByOrdinal(0);
		TextWriter output = Console.Out;
		StringWriter text = new StringWriter();
		Console.SetOut(text);
		tool.OnGUI();
		Console.SetOut(output);
		// Graph 3 is hidden, so only the caption and the name of graph 4 are printed, one per
		// line; "\r" is removed so the text compares the same whatever line ending Console writes.
		Assert.Equal("PRG 9\nsecond\n", text.ToString().Replace("\r", ""));
	}
}
