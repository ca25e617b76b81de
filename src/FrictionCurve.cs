/*
 * Models friction force as linear in slip, load*slip*stiffness, until |slip| reaches
 * friction/stiffness, then holds it at load*friction with the slip's sign. EvaluatePure and
 * Inverse use only the linear part, without the cap.
 */
using UnityEngine;

/// <summary>
/// Represents a friction curve.
/// </summary>
[System.Serializable]
public class FrictionCurve {
	public FrictionCurve(float K, float U) {
		stiffness = K;
		friction = U;
	}

	public FrictionCurve(FrictionCurve curve) {
		stiffness = curve.stiffness;
		friction = curve.friction;
	}

	public virtual float K(float load) { return stiffness; }
	public virtual float U(float load) { return friction; }
	public virtual float M(float load) { return friction / stiffness; }
	public virtual float P(float load) { return friction / stiffness; }
	public virtual float Evaluate(float load, float slip) {
		float SlipAbs = Mathf.Abs(slip);
		float PeakSlip = M(load);
		// With stiffness 2 and friction 1 the peak slip is 0.5, so at load 10 a slip of 0.3 gives
		// 6 and a slip of -0.8 gives -10.
		return SlipAbs >= PeakSlip ? load * U(load) * Mathf.Sign(slip) : load * slip * K(load);
	}

	public virtual float EvaluatePure(float load, float slip) {
		return load * slip * K(load);
	}

	public virtual float Inverse(float load, float force) {
		return force / (load * K(load));
	}

	public virtual bool Compare(FrictionCurve curve) {
		bool eq = stiffness == curve.stiffness;
		if (eq) eq = friction == curve.friction;
		return eq; 
	}

	public float stiffness = 2.0f;
	public float friction = 1.0f;
}
