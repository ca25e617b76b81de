using UnityEngine;

/// <summary>
/// A smooth curve class. It implements the <c>Evaluate</c> function to smoothly interpolate between keys set on the given <c>SmoothCurve</c> instance.
/// </summary>
[System.Serializable]
public class SmoothCurve {
	/// <summary>
	/// The keys collection.
	/// </summary>
	private KeyPoint[] m_Keys;

	/// <summary>
	/// The type of the curve. <seealso cref="SmoothCurveType"/>
	/// </summary>
	private SmoothCurveType m_Type;

	/// <summary>
	/// The cached bell curve values.
	/// </summary>
	private float[] m_Values;

	/// <summary>
	/// The cached curve inverse values.
	/// </summary>
	private float[] m_invValues;

	/// <summary>
	/// The X step size used for caching the bell values.
	/// </summary>
	private float m_stepSize;

	/// <summary>
	/// The cached minimum X coordinate.
	/// </summary>
	private float m_xMin;

	/// <summary>
	/// The cached maximum X coordinate.
	/// </summary>
	private float m_xMax;

	/// <summary>
	/// The maximum value cached.
	/// </summary>
	private Vector2 m_MaxValue;

	/// <summary>
	/// The maximum Y value that falls within a 45º angle.
	/// </summary>
	private Vector2 m_MaxLinear;

	/// <summary>
	/// A rect that includes all keys stored inside the bell curve.
	/// </summary>
	private Rect m_Range;

	/// <summary>
	/// The curve's first key.
	/// </summary>
	private Vector2 m_First;

	/// <summary>
	/// The curve's last key.
	/// </summary>
	private Vector2 m_Last;

	/// <summary>
	/// Constructs a new <c>SmoothCurve</c> instance of the specified <c>SmoothCurveType</c> with the given keys. <seealso cref="SmoothCurveType"/>
	/// </summary>
	/// <param name="Keys">
	/// The key keys.
	/// </param>
	/// <param name="Type">
	/// Type. <seealso cref="SmoothCurveType"/>
	/// </param>
	public SmoothCurve(KeyPoint[] Keys, SmoothCurveType Type) {
		// Keys are sorted and deduplicated before tangents are computed, because each tangent
		// reads its neighbours by index. The cache is built last because it samples those
		// tangents. At least one key must remain after deduplication, since Precalculate reads the
		// first and last key.
		m_Keys = Keys;
		m_Type = Type;
		ReorganizeKeys();
		if (Type == SmoothCurveType.EngineTorque && m_Keys.Length >= 2)
			CalculateTangents(0, m_Keys.Length - 1, 0.5f); // Auto-smooth the engine curve from the start
		Precalculate();
	}

	/// <summary>
	/// Constructs a new tire friction curve with the given keys.
	/// </summary>
	/// <param name="Keys">
	/// The keys.
	/// </param>
	public SmoothCurve(KeyPoint[] Keys) {
		// Tire curves keep whatever tangents the keys already carry. SetupInverseFunction must
		// follow Precalculate because it reads the cached samples, the peak and the step size.
		m_Keys = Keys;
		m_Type = SmoothCurveType.TireFriction;
		ReorganizeKeys();
		Precalculate();
		SetupInverseFunction();
	}

	/// <summary>
	/// Reorganizes the key collection, sorting it by X coordinate and removing duplicates
	/// </summary>
	void ReorganizeKeys() {
		// Sort keys by X coordinate
		System.Array.Sort(m_Keys,
		                 delegate(KeyPoint k1, KeyPoint k2) {
							return KeyPoint.Compare(k1, k2);
						 });

		
		// Now remove duplicate points
		int numKeys = m_Keys.Length;
		// Array.Sort above has already reordered the caller's array in place. When two
		// neighbouring keys have approximately equal x, shifting left overwrites the earlier one,
		// so the later key survives. Decrementing i re-checks the same slot, so a run of three
		// such keys also ends as one.
		for (int i = 1; i < numKeys; ++i) {
			if (Mathf.Approximately(m_Keys[i-1].P.x, m_Keys[i].P.x)) {
				for (int j = i; j < numKeys; ++j) {
					m_Keys[j-1] = m_Keys[j];
				}
				--numKeys;
				--i;
			}
		}
		
		System.Array.Resize(ref m_Keys, numKeys);
	}

	/// <summary>
	/// Calculates the tangents.
	/// </summary>
	/// <param name='first'>
	/// First.
	/// </param>
	/// <param name='last'>
	/// Last.
	/// </param>
	/// <param name='bias'>
	/// Bias.
	/// </param>
	void CalculateTangents(int first, int last, float bias) {
		if (first < 0)
			first = 0;
		if (last > m_Keys.Length-1)
			last = m_Keys.Length-1;
		
		int PrevKeyIndex, NextKeyIndex;
		for (int CurrKeyIndex = first; CurrKeyIndex <= last; CurrKeyIndex ++) {
			// End keys use themselves as the missing neighbour, which gives a one-sided tangent.
			// With bias 0.5, keys at x = 0, 1, 3 give the middle key an x tangent of 0.5 * (3 - 0)
			// = 1.5. T0 and T1 are set equal so the curve has no corner at a key.
			PrevKeyIndex = CurrKeyIndex <= 0 ? CurrKeyIndex : CurrKeyIndex-1;
			NextKeyIndex = CurrKeyIndex >= m_Keys.Length-1 ? CurrKeyIndex : CurrKeyIndex+1;

			m_Keys[CurrKeyIndex].T0 = m_Keys[CurrKeyIndex].T1 = bias * (m_Keys[NextKeyIndex].P - m_Keys[PrevKeyIndex].P);
		}
	}


	/// <summary>
	/// Evaluates the spline interpolating between 2 keys.
	/// </summary>
	/// <returns>
	/// The spline value at x.
	/// </returns>
	/// <param name="s">
	/// The percentile [0,1].
	/// </param>
	/// <param name="K0">
	/// The preceding keyframe.
	/// </param>
	/// <param name="K1">
	/// The following keyframe.
	/// </param>
	Vector2 EvaluateSpLine(float s, KeyPoint K0, KeyPoint K1) {
		// These are the cubic Hermite weights: s = 0 returns K0.P and s = 1 returns K1.P. Both
		// coordinates are interpolated, so x does not grow linearly with s. That is why
		// Precalculate resamples at fixed x steps.
		float sqr = s*s;
		float cube = sqr*s;
		float h00 =  2*cube - 3*sqr + 1;
		float h10 = -2*cube + 3*sqr;
		float h20 =     cube - 2*sqr + s;
		float h30 =     cube -   sqr;
		
		return h00 * K0.P + h10 * K1.P + h20 * K0.T1 + h30 * K1.T0;
	}

	/// <summary>
	/// Precalculates the bell values.
	/// </summary>
	void Precalculate() {
		// Samples are 0.01 apart in x, but a span under 0.1 still gets 10 samples. A span of 0.05
		// gives 10 samples 0.005 apart, a span of 0 gives one sample, and a span of 2 gives 200.
		float Resolution = 50.0f; // Per-Segment resolution
		float MaxStepSize = 0.01f; // Max Step size
		
		// Segment count precalculation
		int MinCountPerSegment = 10;

		float MinTotalSize = m_Keys[m_Keys.Length - 1].P.x - m_Keys[0].P.x;		
		int SegCount = Mathf.CeilToInt(MinTotalSize / MaxStepSize);
		if (SegCount < MinCountPerSegment) {
			if (MinTotalSize == 0) SegCount = 1; else {
				SegCount = MinCountPerSegment;
				MaxStepSize = MinTotalSize / SegCount;
			}
		}
		
		
		// Cache initialization
		
		// Estimated value count
		m_Values = new float[SegCount];

		// Tire friction measures its peak from the origin; other curves start from the first key.
		if (m_Type == SmoothCurveType.TireFriction) {
			m_MaxValue = Vector2.zero;
			m_MaxLinear = Vector2.zero;
		} else {
			m_MaxValue = m_Keys[0].P;
			m_MaxLinear = m_Keys[0].P;
		}

		// Until the subtraction at the end, the Rect holds min x, min y, max x and max y.
		m_Range = new Rect(m_MaxValue.x, m_MaxValue.y, m_MaxValue.x, m_MaxValue.y);
		
		bool LinearRangeFlag = false;
		
		
		// Start of the cache process
		int CacheXIdx = 0;
		float CacheX = m_Keys[0].P.x;
		Vector2 P;
		Vector2 R;
		int KeyIndex = 0;

		// Each key segment is walked in 50 spline substeps. Cache cells whose x falls in [P.x,
		// R.x) are filled by straight-line interpolation between the two spline points, and
		// substeps that do not pass the next cache x are skipped.
		for (; KeyIndex < (m_Keys.Length - 1) && CacheXIdx < SegCount; ++KeyIndex) {
			P = EvaluateSpLine(0, m_Keys[KeyIndex], m_Keys[KeyIndex+1]);
			for (int s = 1; s <= Resolution && CacheXIdx < SegCount; ++s) {
				R = EvaluateSpLine(s/Resolution, m_Keys[KeyIndex], m_Keys[KeyIndex+1]);
				if (CacheX >= R.x) {
					P = R;
					continue;
				}
				
				while (CacheX >= P.x && CacheX < R.x && CacheXIdx < SegCount) {
					float SampleValue = P.y + (CacheX - P.x) * (R.y - P.y) / (R.x - P.x);
					
					// Clamping to [0, x] keeps tire friction non-negative and never above the 45º
					// line y = x. The linear range ends at the first sample not exactly equal to
					// its x, and a later return to y = x does not extend it.
					if (m_Type == SmoothCurveType.TireFriction)
						SampleValue = Mathf.Clamp( SampleValue, 0, CacheX );
					
					// Set maximum value inside the first 45º angle if found
					if (!LinearRangeFlag && SampleValue == CacheX)
						m_MaxLinear = new Vector2(CacheX, SampleValue);
					else LinearRangeFlag = true;
					
					// Settle a new maximum value if found
					if (SampleValue > m_MaxValue.y)
						m_MaxValue = new Vector2(CacheX, SampleValue);
					
					// Update range
					if (CacheX < m_Range.x) m_Range.x = CacheX;
					if (CacheX > m_Range.width) m_Range.width = CacheX;
					if (SampleValue < m_Range.y) m_Range.y = SampleValue;
					if (SampleValue > m_Range.height) m_Range.height = SampleValue;
					
					m_Values[CacheXIdx++] = SampleValue;
					// The next x is derived from the index rather than by adding the step
					// repeatedly, so rounding error does not build up over hundreds of samples.
					CacheX = m_Keys[0].P.x + CacheXIdx * MaxStepSize;
				}
				
				P = R;
			}
		}
		
		// Prevent out of range errors With the last key
		while (CacheXIdx < SegCount)
			m_Values[CacheXIdx++] = m_Keys[KeyIndex].P.y;
		
		// This turns the max corner into width and height; x and y stay the minimums.
		m_Range.width -= m_Range.x;
		m_Range.height -= m_Range.y;
		m_First = m_Keys[0].P;
		m_Last = m_Keys[m_Keys.Length-1].P;
		m_xMin = m_Keys[0].P.x;
		// m_xMax lies one step past the last sample: 200 samples from x = 0 at step 0.01 end at
		// 1.99, giving m_xMax = 2.0.
		m_xMax = m_xMin + SegCount * MaxStepSize;
		
		m_stepSize = MaxStepSize;
	}
	
	/// <summary>
	/// Finds the inverse curve crossing value.
	/// </summary>
	/// <param name='Y'>
	/// The values array.
	/// </param>
	/// <param name='y'>
	/// The minimum value to find.
	/// </param>
	/// <param name='idx'>
	/// The starting array index.
	/// </param>
	/// <param name='maxIdx'>
	/// The maximum array index.
	/// </param>
	static int FindCrossValue(float[] Y, float y, int idx, int maxIdx) {
		while (idx <= maxIdx && Y[idx] <= y) idx++;
		// This is the first index from idx whose value exceeds y, or maxIdx + 1 if none does.
		// Callers ask for rising y, so each search resumes where the last stopped.
		return idx;
	}
	
	/// <summary>
	/// Precalculates the inverse curve function of this smooth curve.
	/// </summary>
	void SetupInverseFunction() {
		// The table is indexed by y and reuses the x step as its y step, so a peak of 1.0 at step
		// 0.01 gives 101 entries. Only samples up to the peak are searched. Cache index i is read
		// as x = i * m_stepSize, which matches the samples only when the first key sits at x = 0.
		int StepCount = (int) (m_MaxValue.y / m_stepSize + 1);
		int MaxValueIndex = Mathf.FloorToInt(m_MaxValue.x / m_stepSize);
		int LastCrossedIndex = 0;
		m_invValues = new float[StepCount];
		for (int i = 0; i < StepCount; i++) {
			float FValue = i * m_stepSize;
			LastCrossedIndex = FindCrossValue(m_Values, FValue, LastCrossedIndex, MaxValueIndex);
			float LowX = (LastCrossedIndex-1)*m_stepSize;
			float HighX = LastCrossedIndex*m_stepSize;
			float A = m_Values[LastCrossedIndex-1];
			float B = m_Values[LastCrossedIndex];
			float AF = LowX+(FValue-A)*(HighX-LowX)/(B-A);
			m_invValues[i] = AF;
		}
	}

	/// <summary>
	/// Returns the inverse curve function given an <c>y</c> value.
	/// </summary>
	/// <param name='y'>
	/// The y value.
	/// </param>
	float EvaluateInverse(float y) {
		// Only the rising part can be inverted, so y at or above the peak maps to the peak's x.
		if (y <= 0) return 0;
		if (y >= m_MaxValue.y) return m_MaxValue.x;
		
		// The last entry has no upper neighbour to interpolate with.
		int OutValIndexF = Mathf.FloorToInt(y / m_stepSize);
		if (OutValIndexF >= m_invValues.Length-1)
			return m_MaxValue.x;
		
		float Xa = OutValIndexF * m_stepSize;
		float Xb = (OutValIndexF+1) * m_stepSize;
		float Va = m_invValues[OutValIndexF];
		float Vb = m_invValues[OutValIndexF+1];
		return Va + (y-Xa)*(Vb-Va)/m_stepSize;
	}
	
	
	// Public APIs
	
	/// <summary>
	/// Returns the keypoint at the specified index.
	/// </summary>
	/// <param name='index'>
	/// Index.
	/// </param>
	public virtual KeyPoint Key(int index) {
		return m_Keys[index];
	}
	
	/// <summary>
	/// Count this instance.
	/// </summary>
	public virtual int Count() {
		return m_Keys.Length;
	}
	
	/// <summary>
	/// Returns an array containing all the keypoints.
	/// </summary>
	public virtual KeyPoint[] Keys() {
		return m_Keys;
	}

	/// <summary>
	/// Gets the curve's first key.
	/// </summary>
	public virtual Vector2 First() {
		return this.m_First;
	}
	
	/// <summary>
	/// Gets the curve's last key.
	/// </summary>
	public virtual Vector2 Last() {
		return this.m_Last;
	}
	
	/// <summary>
	/// Returns the curve's last key scalating the 'y' value by the specified 'r' value.
	/// </summary>
	/// <param name='r'>
	/// The scalation according to the y value.
	/// </param>
	public virtual Vector2 Last(float r) {
		// Only y is scaled, and x is raised to at least y so the point never sits left of the 45º
		// line. A last key of (2, 1) with r = 3 gives (3, 3).
		float VY = m_Last.y * r;
		return new Vector2(Mathf.Max(m_Last.x, VY), VY);
	}
	
	/// <summary>
	/// Gets curve's maximum 'y' value.
	/// </summary>
	public virtual Vector2 MaxValue() {
		return this.m_MaxValue;
	}

	/// <summary>
	/// Returns the curve's maximum 'y' value scalating the 'y' value by the specified 'r' value.
	/// </summary>
	/// <param name='r'>
	/// The scalation according to the y value.
	/// </param>
	public virtual Vector2 MaxValue(float r) {
		float VY = m_MaxValue.y * r;
		return new Vector2(Mathf.Max(m_MaxValue.x, VY), VY);
	}
	
	/// <summary>
	/// Returns the maximum X value of the curve's linear range.
	/// </summary>
	public virtual float MaxLinearValue() {
		return this.m_MaxLinear.x;
	}
	
	/// <summary>
	/// Returns the maximum X value of the curve's linear range given a limit value and a multiplier.
	/// </summary>
	/// <param name="s">
	/// The limit.
	/// </param>
	/// <param name="r">
	/// Multiplier.
	/// </param>
	public virtual float MaxLinearValue(float s, float r) {
		return Mathf.Max(m_MaxLinear.x, s) * r;
	}
	
	/// <summary>
	/// Gets a rectangle that includes all keys inside the bell curve.
	/// </summary>
	/// <returns>
	/// The rect.
	/// </returns>
	public virtual Rect Range() {
		return m_Range;
	}
	
	/// <summary>
	/// Gets a rectangle that includes all keys inside the bell curve. Scales the height to the given value.
	/// </summary>
	/// <param name='r'>
	/// The height scalation parameter.
	/// </param>
	public virtual Rect Range(float r) {
		// Only the height is scaled; the minimum y is kept.
		Rect R = m_Range;
		R.height = R.height * r;
		return R;
	}
	
	/// <summary>
	/// Automatically calculates the keys' tangents.
	/// </summary>
	public virtual void AutoSmooth() {
		// This rewrites every tangent and rebuilds the sample cache; the inverse table is left as
		// built.
		if (m_Keys.Length >= 2) {
			CalculateTangents(0, m_Keys.Length-1, 0.5f); // Auto-smooth the engine curve
			Precalculate();
		}
	}

	/// <summary>
	/// Returns the value of the curve at the given X coordinate.
	/// </summary>
	/// <param name='x'>
	/// The X coordinate.
	/// </param>
	public virtual float Evaluate(float x) {
		if (x <= m_xMin) return m_Values[0];
		if (x >= m_xMax) return m_Values[m_Values.Length-1];
		
		// With m_xMin = 0 and step 0.01, x = 0.257 gives idx 25 and a value 70% of the way from
		// sample 25 to sample 26.
		int idx = (int)((x-m_xMin)/m_stepSize);
		if (idx >= m_Values.Length-1)
			return m_Values[m_Values.Length-1];
		
		float Va = m_xMin+idx*m_stepSize;
		float Vb = m_xMin+(idx+1)*m_stepSize;
		float A = m_Values[idx];
		float B = m_Values[idx+1];
		return A + (x-Va)*(B-A)/m_stepSize;
	}
	
	/// <summary>
	/// Returns the bell value at the specified X coordinate, limiting the linear value (range 0-1 in the most common case)
	/// and the Y scale to the given amount.
	/// </summary>
	/// <param name='x'>
	/// The X coordinate.
	/// </param>
	/// <param name='s'>
	/// The maximum limit in the linear range.
	/// </param>
	public virtual float Evaluate(float x, float s) {
		// Up to s the output equals x. Between s and the peak, x is shifted forward by an amount
		// falling from EvaluateInverse(s) - s to 0. This makes the result meet y = x at s and the
		// plain curve at the peak without a jump.
		s = Mathf.Max(m_MaxLinear.x, s);
		float X = m_MaxValue.x;
		
		// Same 45º angle
		if (x <= s)
			return x;
		
		// Reached normal peak value zone, it will be smoothened and strict-limited to the Limit Point. Never returns more than the MaxValue
		if (x >= X)
			return Evaluate(x);
		
		// Reached smoothened-out peak zone, it will get proportionally limited to a score
		float S = EvaluateInverse(s) - s;
		float I = S * Mathf.InverseLerp(X, s, x);
		
		return Evaluate(x + I);
	}
	
	/// <summary>
	/// Returns the bell value at the specified X coordinate, limiting the linear value (range 0-1 in the most common case)
	/// and the Y scale to the given amount.
	/// </summary>
	/// <param name='x'>
	/// The X coordinate.
	/// </param>
	/// <param name='s'>
	/// The maximum limit in the linear range.
	/// </param>
	/// <param name='r'>
	/// The scale limit factor.
	/// </param>
	public virtual float Evaluate(float x, float s, float r) {
		// This is the same blend with the linear limit scaled to s * r. The scaled value is capped
		// at x, so it never rises above the 45º line.
		s = Mathf.Max(m_MaxLinear.x, s);
		float X = m_MaxValue.x;
		
		float LimitValue = s * r;

		// Same 45º angle
		if (x <= LimitValue)
			return x;
		
		// Reached normal peak value zone, it will be smoothened and strict-limited to the Limit Point. Never returns more than the MaxValue
		if (x >= X)
			return Mathf.Min(Evaluate(x) * r, x);
		
		// Reached smoothened-out peak zone, it will get proportionally limited to a score
		float S = EvaluateInverse(s) - LimitValue;
		float I = S * Mathf.InverseLerp(X, LimitValue, x);
		
		return Mathf.Min(Evaluate(x + I) * r, x);
	}
	
	/// <summary>
	/// Returns the bell value at the specified X coordinate, limiting the linear value (range 0-1 in the most common case)
	/// and the Y scale to the given amount.
	/// </summary>
	/// <param name='x'>
	/// The X coordinate.
	/// </param>
	/// <param name='s'>
	/// The maximum limit in the linear range.
	/// </param>
	/// <param name='r'>
	/// The scale limit factor.
	/// </param>
	public virtual float EvaluateStatic(float x, float s, float r) {
		return Evaluate(x, s, r);
	}

	/// <summary>
	/// Returns the value of the curve at the given X coordinate, assuming it is a linear function between two keys.
	/// </summary>
	/// <param name='x'>
	/// The X coordinate.
	/// </param>
	public virtual float EvaluateLinear(float x) {
		// Uses the raw keys only, ignoring tangents and the cache.
		if (x <= m_Keys[0].P.x)
			return m_Keys[0].P.y;

		if (x >= m_Keys[m_Keys.Length-1].P.x)
			return m_Keys[m_Keys.Length-1].P.y;

		// Break-down search using 2 pointers (little left, middle, right)
		int left  = -1;
		int right = m_Keys.Length;
		int middle;
		// left ends at the last key with x below the target, and right at the first key at or
		// above it. The end checks above keep both inside the array, and deduplication keeps XR -
		// XL nonzero.
		while (right-left > 1) { 
			middle = (left + right) >> 1;
			if (m_Keys[middle].P.x < x) {
				left = middle;
			} else {
				right = middle;
			}
		}
		
		// Values
		float XL = m_Keys[left].P.x;
		float XR = m_Keys[right].P.x;
		float YL = m_Keys[left].P.y;
		float YR = m_Keys[right].P.y;
		
		// Interpolate y
		return YL + ((YR-YL)/(XR-XL))*(x-XL);
	}
}
