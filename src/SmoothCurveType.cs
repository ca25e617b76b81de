/// <summary>
/// What a <c>SmoothCurve</c> holds: a tire friction curve or an engine torque curve.
/// </summary>
public enum SmoothCurveType {
	TireFriction,
	EngineTorque
}
