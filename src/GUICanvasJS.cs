using System;
using UnityEngine;

/// <summary>
/// A drawing canvas over a texture: canvas units from (canvasX, canvasY) to (canvasX + canvasWidth,
/// canvasY + canvasHeight), y up, with texture row 0 at the bottom. What falls outside is clipped.
/// </summary>
public class GUICanvasJS {
	private Texture2D m_texture;
	private Color[] m_pixels;
	private Color[] m_saved;
	private int m_pixelsWidth;
	private int m_pixelsHeight;
	private float m_canvasX;
	private float m_canvasY;
	private float m_canvasWidth;
	private float m_canvasHeight;
	private float m_alpha = 1f;
	private bool m_dirty;

	public GUICanvasJS(int pixelsWidth, int pixelsHeight, float canvasWidth, float canvasHeight)
		: this(pixelsWidth, pixelsHeight, 0, 0, canvasWidth, canvasHeight) {
	}

	public GUICanvasJS(int pixelsWidth, int pixelsHeight, float canvasX, float canvasY, float canvasWidth, float canvasHeight) {
		m_pixelsWidth = pixelsWidth;
		m_pixelsHeight = pixelsHeight;
		m_canvasX = canvasX;
		m_canvasY = canvasY;
		m_canvasWidth = canvasWidth;
		m_canvasHeight = canvasHeight;
		m_texture = new Texture2D(pixelsWidth, pixelsHeight);
		m_pixels = new Color[pixelsWidth * pixelsHeight];
	}

	public virtual void SetAlpha(float alpha) {
		m_alpha = alpha;
	}

	public virtual float Pixels2CanvasX(float pixels) {
		return pixels * m_canvasWidth / m_pixelsWidth;
	}

	public virtual float Pixels2CanvasY(float pixels) {
		return pixels * m_canvasHeight / m_pixelsHeight;
	}

	public virtual float CanvasWidth() {
		return m_canvasWidth;
	}

	public virtual float CanvasHeight() {
		return m_canvasHeight;
	}

	public virtual int PixelsHeight() {
		return m_pixelsHeight;
	}

	public virtual void Clear(Color col) {
		for (int i = 0; i < m_pixels.Length; i++)
			m_pixels[i] = WithAlpha(col);
		m_dirty = true;
	}

	public virtual void Grid(float stepX, float stepY, Color col) {
		// A step too small for a pixel would only fill the canvas, so it draws nothing.
		if (stepX >= Pixels2CanvasX(1))
			for (float x = Mathf.Ceil(m_canvasX / stepX) * stepX; x <= m_canvasX + m_canvasWidth; x += stepX)
				LineV(x, col);
		if (stepY >= Pixels2CanvasY(1))
			for (float y = Mathf.Ceil(m_canvasY / stepY) * stepY; y <= m_canvasY + m_canvasHeight; y += stepY)
				LineH(y, col);
	}

	public virtual void Line(Vector2 p0, Vector2 p1, Color col) {
		Line(p0.x, p0.y, p1.x, p1.y, col);
	}

	public virtual void Line(float x0, float y0, float x1, float y1, Color col) {
		DashedLine(x0, y0, x1, y1, 1, 0, col, 0);
	}

	public virtual void LineH(float y, Color col) {
		Line(m_canvasX, y, m_canvasX + m_canvasWidth, y, col);
	}

	public virtual void LineV(float x, Color col) {
		Line(x, m_canvasY, x, m_canvasY + m_canvasHeight, col);
	}

	public virtual void DashedLine(float x0, float y0, float x1, float y1, float dashPixels, Color col) {
		DashedLine(x0, y0, x1, y1, (int)dashPixels, (int)dashPixels, col, 0);
	}

	/// <summary>
	/// Draws dashOn pixels, leaves dashOff out, and so on, starting phase pixels into the pattern.
	/// Returns the phase at the end, so that a polyline carries its pattern on.
	/// </summary>
	public virtual int DashedLine(float x0, float y0, float x1, float y1, int dashOn, int dashOff, Color col, int phase) {
		float px0 = CanvasToPixelX(x0), py0 = CanvasToPixelY(y0);
		float dx = CanvasToPixelX(x1) - px0, dy = CanvasToPixelY(y1) - py0;
		float steps = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
		// NaN or a far-off end draws nothing.
		if (!(steps < 1e7f) || float.IsNaN(px0) || float.IsNaN(py0))
			return phase;
		int n = Mathf.Max(Mathf.CeilToInt(steps), 1);
		// Only the steps inside the texture are walked.
		float t0 = 0, t1 = 1;
		if (!Clip(px0, dx, m_pixelsWidth, ref t0, ref t1) || !Clip(py0, dy, m_pixelsHeight, ref t0, ref t1))
			return phase + n;
		int period = dashOn + dashOff;
		for (int i = Mathf.FloorToInt(t0 * n); i <= Mathf.CeilToInt(t1 * n); i++) {
			if (period > 0 && (phase + i) % period >= dashOn)
				continue;
			SetPixel(Mathf.FloorToInt(px0 + dx * i / n), Mathf.FloorToInt(py0 + dy * i / n), col);
		}
		return phase + n;
	}

	public virtual void Dot(float x, float y, Color col) {
		int px = Mathf.FloorToInt(CanvasToPixelX(x));
		int py = Mathf.FloorToInt(CanvasToPixelY(y));
		for (int i = -1; i <= 1; i++)
			for (int j = -1; j <= 1; j++)
				SetPixel(px + i, py + j, col);
	}

	/// <summary>
	/// A circle that is round in pixels, its radius given in canvas X units.
	/// </summary>
	public virtual void Circumference(float x, float y, float radius, Color col) {
		Ellipse(x, y, radius, Pixels2CanvasY(radius * m_pixelsWidth / m_canvasWidth), col);
	}

	public virtual void Ellipse(float x, float y, float radiusX, float radiusY, Color col) {
		const int segments = 64;
		for (int i = 0; i < segments; i++) {
			float a0 = i * 2 * Mathf.PI / segments;
			float a1 = (i + 1) * 2 * Mathf.PI / segments;
			Line(x + radiusX * Mathf.Cos(a0), y + radiusY * Mathf.Sin(a0), x + radiusX * Mathf.Cos(a1), y + radiusY * Mathf.Sin(a1), col);
		}
	}

	/// <summary>
	/// Draws f across the canvas width, read at the centre of each pixel column, joined by lines.
	/// </summary>
	public virtual void Function(Func<float, float> f, Color col) {
		float step = Pixels2CanvasX(1);
		float lastX = m_canvasX + step * 0.5f;
		float lastY = f(lastX);
		for (int i = 1; i < m_pixelsWidth; i++) {
			float x = lastX + step;
			float y = f(x);
			Line(lastX, lastY, x, y, col);
			lastX = x;
			lastY = y;
		}
	}

	public virtual void Save() {
		m_saved = (Color[])m_pixels.Clone();
	}

	public virtual void Restore() {
		if (m_saved == null)
			return;
		Array.Copy(m_saved, m_pixels, m_pixels.Length);
		m_dirty = true;
	}

	public virtual void ApplyChanges() {
		m_texture.SetPixels(m_pixels);
		m_texture.Apply();
		m_dirty = false;
	}

	public virtual void GUIDraw(int x, int y) {
		ApplyChanges();
		GUI.DrawTexture(new Rect(x, y, m_pixelsWidth, m_pixelsHeight), m_texture);
	}

	public virtual void GUIDrawDirty(int x, int y) {
		if (m_dirty)
			ApplyChanges();
		GUI.DrawTexture(new Rect(x, y, m_pixelsWidth, m_pixelsHeight), m_texture);
	}

	private float CanvasToPixelX(float x) {
		return (x - m_canvasX) * m_pixelsWidth / m_canvasWidth;
	}

	private float CanvasToPixelY(float y) {
		return (y - m_canvasY) * m_pixelsHeight / m_canvasHeight;
	}

	/// <summary>
	/// Narrows [t0, t1] to where p0 + d * t lies in [0, size]; false when nothing is left.
	/// </summary>
	private static bool Clip(float p0, float d, float size, ref float t0, ref float t1) {
		if (d == 0)
			return p0 >= 0 && p0 <= size;
		float a = -p0 / d, b = (size - p0) / d;
		t0 = Mathf.Max(t0, Mathf.Min(a, b));
		t1 = Mathf.Min(t1, Mathf.Max(a, b));
		return t0 <= t1;
	}

	private void SetPixel(int x, int y, Color col) {
		if (x < 0 || y < 0 || x >= m_pixelsWidth || y >= m_pixelsHeight)
			return;
		m_pixels[y * m_pixelsWidth + x] = WithAlpha(col);
		m_dirty = true;
	}

	private Color WithAlpha(Color col) {
		return new Color(col.r, col.g, col.b, m_alpha);
	}
}
