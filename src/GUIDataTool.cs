using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Records graphs of (x, y) samples and plots them over displayRect: time from x to x + width,
/// values from yMin to yMax.
/// </summary>
[Serializable]
public class GUIDataTool : MonoBehaviour
{
	public Rect displayRect = new Rect(0, -7.5f, 10, 15);
	public string caption = "";
	public int GuiPosX = 300;
	public int GuiPosY = 8;
	public int GuiWidth = 512;
	public int GuiHeight = 256;
	public float GuiAlpha = 0.7f;
	public bool showDotGrid;
	public bool showDotValues;

	private class GraphInfo
	{
		public int id;
		public string name;
		public Color color;
		public bool mirrored;
		public int dashOn;
		public int dashOff;
		/// <summary>
		/// Flipped by ToggleGraphVisibleByOrdinal; a hidden graph is neither drawn nor listed by
		/// OnGUI.
		/// </summary>
		public bool visible = true;
		public List<Vector2> values = new List<Vector2>();
	}

	// In the order first defined; a graph's index here is its ordinal.
	private List<GraphInfo> m_graphs = new List<GraphInfo>();
	private GUICanvasJS m_canvas;

	public virtual void SetGraphInfo(int id, string name, Color color)
	{
		SetGraphInfo(id, name, color, false, 0, 0);
	}

	public virtual void SetGraphInfo(int id, string name, Color color, bool mirrored)
	{
		SetGraphInfo(id, name, color, mirrored, 0, 0);
	}

	public virtual void SetGraphInfo(int id, string name, Color color, int dashOn, int dashOff)
	{
		SetGraphInfo(id, name, color, false, dashOn, dashOff);
	}

	/// <summary>
	/// A mirrored graph is drawn at +value and at -value. dashOn and dashOff are a pattern in
	/// pixels, drawn then left out; 0 and 0 draw a solid line.
	/// </summary>
	public virtual void SetGraphInfo(int id, string name, Color color, bool mirrored, int dashOn, int dashOff)
	{
		// Defining an id again changes its style but keeps its samples and its ordinal.
		GraphInfo graph = FindGraph(id);
		if (graph == null)
		{
			graph = new GraphInfo();
			graph.id = id;
			m_graphs.Add(graph);
		}
		graph.name = name;
		graph.color = color;
		graph.mirrored = mirrored;
		graph.dashOn = dashOn;
		graph.dashOff = dashOff;
	}

	public virtual void AddValue(int id, float x, float y)
	{
		GraphInfo graph = FindGraph(id);
		if (graph != null)
			graph.values.Add(new Vector2(x, y));
	}

	public virtual void ToggleGraphVisibleByOrdinal(int ordinal)
	{
		if (ordinal >= 0 && ordinal < m_graphs.Count)
			m_graphs[ordinal].visible = !m_graphs[ordinal].visible;
	}

	public virtual void DeleteAllGraphs()
	{
		// Samples go too and ordinals start again from 0, but the canvas keeps the old picture
		// until the next Redraw.
		m_graphs.Clear();
	}

	public virtual void ClearAllGraphData()
	{
		foreach (GraphInfo graph in m_graphs)
			graph.values.Clear();
	}

	public virtual void Redraw()
	{
		m_canvas = new GUICanvasJS(GuiWidth, GuiHeight, displayRect.x, displayRect.y, displayRect.width, displayRect.height);
		m_canvas.SetAlpha(GuiAlpha);
		m_canvas.Clear(Color.black);

		// Between 2 and 20 grid steps across each axis, each a power of ten.
		float stepX = Mathf.Pow(10, Mathf.Floor(Mathf.Log10(displayRect.width * 0.5f)));
		float stepY = Mathf.Pow(10, Mathf.Floor(Mathf.Log10(displayRect.height * 0.5f)));
		// The multiply also scales alpha, but the canvas replaces alpha with GuiAlpha, so only the
		// colour is darkened.
		Color gridColor = Color.green * 0.25f;
		if (showDotGrid)
		{
			for (float x = Mathf.Ceil(displayRect.xMin / stepX) * stepX; x <= displayRect.xMax; x += stepX)
				for (float y = Mathf.Ceil(displayRect.yMin / stepY) * stepY; y <= displayRect.yMax; y += stepY)
					m_canvas.Dot(x, y, gridColor);
		}
		else
			m_canvas.Grid(stepX, stepY, gridColor);
		// The zero line goes after the grid and before the graphs, which draw over it.
		m_canvas.LineH(0, Color.gray);

		foreach (GraphInfo graph in m_graphs)
		{
			if (!graph.visible)
				continue;
			DrawGraph(graph, 1);
			if (graph.mirrored)
				DrawGraph(graph, -1);
		}
	}

	private void DrawGraph(GraphInfo graph, float sign)
	{
		// The phase carries from segment to segment so the dash pattern runs on along the whole
		// graph; each sign pass starts again at 0. Samples are joined in the order they were
		// added, not sorted by x.
		int phase = 0;
		for (int i = 0; i < graph.values.Count; i++)
		{
			Vector2 v = graph.values[i];
			if (i > 0)
			{
				Vector2 last = graph.values[i - 1];
				phase = m_canvas.DashedLine(last.x, last.y * sign, v.x, v.y * sign, graph.dashOn, graph.dashOff, graph.color, phase);
			}
			if (showDotValues)
				m_canvas.Dot(v.x, v.y * sign, graph.color);
		}
	}

	private GraphInfo FindGraph(int id)
	{
		return m_graphs.Find(graph => graph.id == id);
	}

	public virtual void OnGUI()
	{
		if (m_canvas != null)
			m_canvas.GUIDrawDirty(GuiPosX, GuiPosY);
		GUI.Label(new Rect(GuiPosX + 4, GuiPosY + 2, GuiWidth - 8, 20), caption);
		int row = 1;
		foreach (GraphInfo graph in m_graphs)
			if (graph.visible)
				GUI.Label(new Rect(GuiPosX + 4, GuiPosY + 2 + 16 * row++, GuiWidth - 8, 20), graph.name);
	}
}
