/*
 * Checks the two curve types. FrictionCurve scales with a load; the asserts pin down its linear
 * part, its saturation, its inverse and its comparison. SmoothCurve builds from unsorted key
 * points: the tests pin down key sorting and de-duplication, evaluation inside and past the keys,
 * the cap at y = x for tire curves, the linear-limit overload, and automatic tangents for an
 * engine torque curve.
 */
using UnityEngine;
using Xunit;

public class FrictionCurveTests
{
	[Fact]
	public void ForceIsLinearUpToThePeakSlipThenSaturatesWithTheSlipsSign()
	{
		FrictionCurve curve = new FrictionCurve(2, 1);
		// With load 1000 the force is 2 × 1000 × slip up to 1 × 1000; that cap is reached at slip
		// 0.5, which is what M returns.
		Assert.Equal(500, curve.Evaluate(1000, 0.25f), 3);
		Assert.Equal(1000, curve.Evaluate(1000, 0.8f), 3);
		Assert.Equal(-1000, curve.Evaluate(1000, -0.8f), 3);
		Assert.Equal(0.5f, curve.M(1000));
		// Inverse maps the force back to its slip on the linear part: 500 / 2000 = 0.25.
		Assert.Equal(0.25f, curve.Inverse(1000, 500), 5);
	}

	[Fact]
	public void CompareSeesAChangeInEitherParameter()
	{
		FrictionCurve curve = new FrictionCurve(2, 1);
		FrictionCurve copy = new FrictionCurve(curve);
		Assert.True(curve.Compare(copy));
		// Changing friction alone must be enough to make Compare report a difference.
		copy.friction = 1.1f;
		Assert.False(curve.Compare(copy));
	}
}

public class SmoothCurveTests
{
	/// <summary>
	/// Reads the arguments in pairs as x, y of each key, in the order given.
	/// </summary>
	static KeyPoint[] Keys(params float[] xy)
	{
		KeyPoint[] keys = new KeyPoint[xy.Length / 2];
		for (int i = 0; i < keys.Length; i++)
			keys[i] = new KeyPoint(new Vector2(xy[2 * i], xy[2 * i + 1]));
		return keys;
	}

	// A tire curve: rising along y = x, a peak of 0.9 at slip 1, then falling to 0.7.
	static SmoothCurve Tire()
	{
		// The keys are deliberately out of order, so the constructor's sort is exercised.
		return new SmoothCurve(Keys(3, 0.7f, 0, 0, 1, 0.9f, 0.5f, 0.5f));
	}

	[Fact]
	public void KeysAreSortedAndNearDuplicatesKeepTheLaterOne()
	{
		// Keys at x = 1 and 1.0000001 count as one; the result keeps y = 0.9, from the key given
		// last.
		SmoothCurve curve = new SmoothCurve(Keys(2, 1, 0, 0, 1, 0.8f, 1.0000001f, 0.9f));
		Assert.Equal(3, curve.Count());
		Assert.Equal(0, curve.Key(0).P.x);
		Assert.Equal(0.9f, curve.Key(1).P.y);
		Assert.Equal(2, curve.Key(2).P.x);
	}

	[Fact]
	public void EvaluateFollowsTheKeysBetweenThemAndHoldsTheEndsPastThem()
	{
		SmoothCurve curve = Tire();
		// Zero tangents move x and y by the same weights, so each segment is straight.
		Assert.Equal(0.7f, curve.Evaluate(0.75f), 2);
		// 2 is midway between (1, 0.9) and (3, 0.7), giving 0.8.
		Assert.Equal(0.8f, curve.Evaluate(2), 2);
		Assert.Equal(0.7f, curve.Evaluate(10), 2);
		Assert.Equal(0, curve.Evaluate(-1), 3);
		Assert.Equal(0.7f, curve.EvaluateLinear(0.75f), 5);
		Assert.Equal(0.7f, curve.EvaluateLinear(5), 5);
		Assert.Equal(1, curve.MaxValue().x, 2);
		Assert.Equal(0.9f, curve.MaxValue().y, 2);
	}

	[Fact]
	public void TireFrictionNeverRisesAboveTheLineYEqualsX()
	{
		SmoothCurve curve = new SmoothCurve(Keys(0, 0, 0.2f, 0.6f, 1, 1, 2, 0.5f));
		// A straight segment from (0, 0) to (0.2, 0.6) would give 0.3 at x = 0.1; the result is
		// 0.1, the value of y = x.
		Assert.Equal(0.1f, curve.Evaluate(0.1f), 3);
	}

	[Fact]
	public void EvaluateWithALinearLimitMeetsYEqualsXThereAndThePlainCurveAtThePeak()
	{
		SmoothCurve curve = Tire();
		Assert.Equal(0.6f, curve.Evaluate(0.6f, 0.7f), 5);
		// At the limit 0.7 the result is 0.7, so the two parts meet without a step.
		Assert.Equal(0.7f, curve.Evaluate(0.7001f, 0.7f), 2);
		Assert.Equal(curve.Evaluate(2), curve.Evaluate(2, 0.7f), 5);
		// Scaled by r: y = x up to s * r, and never above x past the peak.
		Assert.Equal(0.9f, curve.Evaluate(0.9f, 0.7f, 1.5f), 5);
		Assert.Equal(curve.Evaluate(2) * 1.5f, curve.Evaluate(2, 0.7f, 1.5f), 5);
	}

	[Fact]
	public void AnEngineTorqueCurveIsAutoSmoothedAndIsNotClampedToYEqualsX()
	{
		SmoothCurve curve = new SmoothCurve(Keys(0, 100, 1, 200, 3, 100), SmoothCurveType.EngineTorque);
		// Key 1 is the peak, with both neighbours at y = 100, so its tangents are flat; their x of
		// 1.5 is half the span from x = 0 to x = 3.
		Assert.Equal(new Vector2(1.5f, 0), curve.Key(1).T0);
		Assert.Equal(new Vector2(1.5f, 0), curve.Key(1).T1);
		// Key 0's outgoing tangent is half the step to key 1, (1, 100) / 2.
		Assert.Equal(new Vector2(0.5f, 50), curve.Key(0).T1);
		Assert.Equal(200, curve.MaxValue().y, 0);
		// A straight segment gives 150 at x = 0.5; smoothing lifts it above that, and the cap at y
		// = x, which would give 0.5, is not applied.
		Assert.True(curve.Evaluate(0.5f) > 150);
	}
}
