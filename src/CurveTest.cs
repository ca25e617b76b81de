/*
 * Draws a grip-scaled, two-segment friction-style curve on a GUICanvasJS graph and redraws it
 * every frame. Start paints the background and grid once and saves it. Update restores that image,
 * then draws the y = x diagonal and the curve. The curve comes from EvaluateCurve, which clamps
 * the inspector fields and passes them to EvaluateParametric. Graph is created in Start, so Update
 * and OnGUI depend on Start having run first.
 */
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class CurveTest : MonoBehaviour
{
	public Vector2 Peak = new Vector2(2,1);
	public Vector2 Limit = new Vector2(4,0.6f);
	public float a = 0.5f;
	public float b = 0.5f;
	public float c;

	public float grip = 1f;
	public float staticFriction;
	
	private GUICanvasJS Graph;
	
	public static Vector2 EvaluateSpLine(float s, Vector2 P0, Vector2 T0, Vector2 P1, Vector2 T1)
	{
	    float ss = s * s;
	    float sss = ss * s;
	
	    // These are the four cubic Hermite basis weights. Over s from 0 to 1, h1 and h2 blend the
	    // endpoints and h3 and h4 weight the tangents.
	    float h1 = 2 * sss - 3 * ss + 1;
	    float h2 = -2 * sss + 3 * ss;
	    float h3 = sss - 2 * ss + s;
	    float h4 = sss - ss;
	
	    return (h1 * P0) + (h2 * P1) + (h3 * T0) + (h4 * T1);
	}
	
	public static float Hermite(float s, float P0, float T0, float P1, float T1)
	{
	    float ss = s * s;
	    float sss = ss * s;
	
	    float h1 = 2 * sss - 3 * ss + 1;
	    float h2 = -2 * sss + 3 * ss;
	    float h3 = sss - 2 * ss + s;
	    float h4 = sss - ss;
	
	    return (h1 * P0) + (h2 * P1) + (h3 * T0) + (h4 * T1);
	}
	
	/// <summary>
	/// This is Hermite with P0 and T1 taken as zero, so it starts at 0 and ends at P1 with zero end
	/// slope.
	/// </summary>
	public static float HermiteSingle(float s, float T0, float P1)
	{
	    float ss = s * s;
	    float sss = ss * s;
		
	    float h2 = -2 * sss + 3 * ss;
	    float h3 = sss - 2 * ss + s;
	
	    return (h2 * P1) + (h3 * T0);
	}

	// https://www.wolframalpha.com/input/?i=f(x)+%3D+((2*(x%2Fq)%5E3)+-+(3*(x%2Fq)%5E2)+%2B+1)+*+p+%2B++((-2.0*(x%2Fq)%5E3)+%2B+3*(x%2Fq)%5E2)+*+j+%2B++((x%2Fq)%5E3+-+2.0*(x%2Fq)%5E2+%2B+(x%2Fq))+*+n2+%2B++((x%2Fq)%5E3+-+(x%2Fq)%5E2)+*+n1+;+g(x)+%3D+((2*((x-q)%2Fq)%5E3)+-+(3*((x-q)%2Fq)%5E2)+%2B+1)+*+j+%2B++((-2.0*((x-q)%2Fq)%5E3)+%2B+3*((x-q)%2Fq)%5E2)+*+l+%2B++(((x-q)%2Fq)%5E3+-+2.0*((x-q)%2Fq)%5E2+%2B+((x-q)%2Fq))+*+n1+%2B++(((x-q)%2Fq)%5E3+-+((x-q)%2Fq)%5E2)+*+n2;+j+%3D+0;+p+%3D+1;+q+%3D+1;+l+%3D+1%2B1;+n1+%3D+1.5;+n2+%3D+n1
	public static float EvaluateParametric(float x, Vector2 _P, Vector2 _L, float _a, float _b, float _c)
	{
		float f;
		float n, y, y2, y3;
		// This segment rises from (0,0) to Peak, with start slope n and zero slope at Peak. With
		// Peak (2,1) and a 0.5, n is 1.5, and at x = 1 it gives 0.5 + 1.5 * 0.125 = 0.6875.
		if (x < _P.x)
		{
			n = (_P.y * _a * 3);
			y = x / _P.x;
			y2 = y * y;
			y3 = y * y2;

			f = (_P.y) * (-2 * y3 + 3 * y2) +
				(n) * (y3 - 2 * y2 + y);
		}
		else if (x < (_P.x + _L.x))
		{
			// This segment eases from Peak.y to Limit.y over Limit.x. b splits the drop V between
			// the two tangents and c scales both; at c = 0 it is a plain smoothstep. When Limit.x
			// is 0, x can never fall in this range.
			float _V = (_L.y - _P.y);
			float a_ = _V * (1-_b) * 3 * _c;
			float b_ = _V * _b * 3 * _c;
			y = (x - _P.x) / _L.x;
			y2 = y * y;
			y3 = y * y2;

			f = (_P.y) * (+2.0f * y3 - 3.0f * y2 + 1.0f) +
				(_L.y) * (-2.0f * y3 + 3.0f * y2) +
				(+a_) * (y3 - 2.0f * y2 + y) +
				(+b_) * (y3 - y2);
		}
		else
		{
			f = _L.y;
		}
		return f;
	}
	
	public virtual float EvaluateParametricStatic(float x, Vector2 _P, Vector2 _L, float _a, float _b, float _c, float _s)
	{
		float f;

		float n, y, y2, y3;
		float t;
		// Below _s the result follows the diagonal, and the first segment then starts at height
		// _s.
		if (x < _s)
		{
			f = x;
		}
		else
		{
			if (x < _P.x)
			{
				if (_P.x == _P.y)
				{
					f = x;
				}
				else
				{
					// reparameterize
					float yy = _P.y - _s;
					float xx = _P.x - _s;

					float d = xx / (3 * yy);
					_a = Mathf.Clamp(_a, Mathf.Min(_s, d), d);

					n = (yy * _a * 3);
					y = (x - _s) / xx;
					y2 = y * y;
					y3 = y * y2;
					// The end tangent grows from 0 at d = 0.5 to yy at d = 1/3; InverseLerp clamps
					// it outside that range.
					t = yy * Mathf.InverseLerp(0.5f, 1f/3f, d);
					f = (_s) * (+2 * y3 - 3 * y2 + 1) +
						(_P.y) * (-2 * y3 + 3 * y2) +
						n * (y3 - 2 * y2 + y) +
						t * (y3 - y2);
				}
			}
			else if (x < (_P.x + _L.x))
			{
				float _V = (_L.y - _P.y);
				float a_ = _V * (1-_b) * 3 * _c;
				float b_ = _V * _b * 3 * _c;
				y = (x - _P.x) / _L.x;
				y2 = y * y;
				y3 = y * y2;

				f = (_P.y) * (+2.0f * y3 - 3.0f * y2 + 1.0f) +
					(_L.y) * (-2.0f * y3 + 3.0f * y2) +
					(+a_) * (y3 - 2.0f * y2 + y) +
					(+b_) * (y3 - y2);
			}
			else
			{
				f = _L.y;
			}
		}


		return f;
	}

	
	public static float EvaluatePhysx(float x, Vector2 _P, Vector2 _L)
	{
		float slope;
		if (x < _P.x)
		{
			float v0 = x / _P.x;
			float x2 = v0 * v0;
			float x3 = x2 * v0;
			// At v = 1 this gives P.y, so it meets the second segment.
			slope = _P.y * (-x3 + x2 + v0);
		}
		else if (x < (_P.x + _L.x))
		{
			float v1 = (x - _P.x) / _L.x;
			float v0 = v1 * v1;
			float x3 = v1 * v0;
			float V = (_L.y - _P.y);
			slope = -2f * V * x3 + 3f * V * v0 + _P.y;

		}
		else
		{
			slope = _L.y;
		}
		
		return slope;
	}

	
	public virtual void Start()
	{
		Graph = new GUICanvasJS(512, 256, 9, 3);
		Graph.SetAlpha(0.75f);
		Graph.Clear(Color.black);
		Graph.Grid(1f, 0.5f, Color.green * 0.4f);
		Graph.Save();
	}

	public virtual void Update()
	{
		Graph.Restore();
		Graph.Line(Vector2.zero, new Vector2(5,5), Color.white * 0.3f);
		Graph.Function(EvaluateCurve, Color.green);
		
		float m = Graph.Pixels2CanvasX(1);
		float x = 0f;
		float y = 0f;
		// The walk advances one pixel width from 0, marking points above the diagonal, until the
		// curve first drops below it.
		for (; y >= x; y = EvaluateCurve(x))
		{
			if (y > x)
			{
				Graph.Dot(x, y, Color.magenta);
			}
			x += m;
		}
		// This steps back to the last x where the curve was still on or above the diagonal.
		x -= m;
		Graph.Dot(x, EvaluateCurve(x), Color.yellow);
		
		// second segment
		while (x < Peak.x)
		{
			y = EvaluateCurve(x);
			if (y >  x)
			{
				Graph.Dot(x, y, Color.magenta);
			}
			x += m;
		}
		

		x = GetStaticFriction();
		Graph.Circumference(x, x, Graph.Pixels2CanvasX(5), Color.white);
		
		x = GetPeakSlip();
		Graph.Circumference(x, 0, Graph.Pixels2CanvasX(5), Color.white);
	}

	private float EvaluateCurve(float x)
	{	
		Vector2 _P = Peak;
		// grip scales both heights. Peak.x is raised to at least its height, and Limit.y is kept
		// between 0 and the peak height.
		_P.y *= grip;
		if (_P.y < 0)
			_P.y = 0;
		if (_P.x < _P.y)
			_P.x = _P.y;
		
		Vector2 _L = Limit;
		_L.y *= grip;
		if (_L.x < 0)
			_L.x = 0;
		_L.y = Mathf.Clamp(_L.y, 0, _P.y);
		
		float y = EvaluateParametric(x, _P, _L, Mathf.Clamp01(a), Mathf.Clamp01(b), Mathf.Clamp01(c));
		return y;
	}
	
	private float GetStaticFriction()
	{
		float p_y = Mathf.Clamp(Peak.y, 0, float.PositiveInfinity) * grip;
		// Static friction applies only while the peak lies below the diagonal. Otherwise the peak
		// height itself is returned and is marked on the diagonal.
		if (p_y < Peak.x)
			return Mathf.Clamp(staticFriction * grip, 0, p_y);
		return p_y;
	}
	private float GetPeakSlip()
	{
		float p_y = Mathf.Clamp(Peak.y, 0, float.PositiveInfinity) * grip;
		float s_y = Mathf.Clamp(staticFriction * grip, 0, p_y);
		if (p_y > s_y)
		{
			return Mathf.Max(p_y, Peak.x);
		}
		return s_y;
	}

	public virtual void OnGUI()
	{
		Graph.GUIDraw(10, 10);
	}
}
