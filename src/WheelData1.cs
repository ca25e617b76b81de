using UnityEngine;

/// <summary>
/// Serializable lets Unity show and save these fields in the Inspector; renaming a field drops its
/// saved values on existing vehicles.
/// </summary>
[System.Serializable]
public class WheelData1 {
	public WheelCollider WheelCol;	// Collider for torque needs and tire orientation
	public float steerInfluence = 0f; // how much steering force affects this wheel
	public float driveInfluence = 0f; // how much drive force affects this wheel
	public float brakeInfluence = 0f; // how much braking force affects this wheel
	public float handbrakeInfluence = 0f; // how much the handbrake affects this wheel
	public float radius; //tire radius
	public float inertia;	// resistance to angular velocity
	public bool grounded = false;	// wheel touches the ground if true
	/// <summary>
	/// WheelHit is a struct, so Hit holds a copy of the contact info rather than a live link to the
	/// collider.
	/// </summary>
	public WheelHit Hit; // collider collision info
	public float suspensionTravel = 1f;		// suspension length
	public float downForce = 0f; // maximum normal load of tire under high downforce
	public float angularVelocity = 0f;	// angular velocity
	public float axleTorque = 0f;	// effective torque coming from powertrain
	public float axleForce = 0f;	// inverse force from ground
	public bool isBraking = false;	// determines if wheel is applying brakes
	public Vector3 wheelVelocity;	// velocity in world space
	public Vector3 surfaceForce;	// in world space
	public Vector2 localSurfaceForce;	// in local space
	public Vector2 tireSlip;	// placeholder variable, what it says
	public Vector2 tireSlipN;	// normalized tire slip
	public float slipRatioN;	// percentage of slip used by engine
	public Vector2 tireForce;	// in local space
	public float effectiveTorque;	// torque that will affect wheel rotation
	public float feedbackTorque;	// torque that travels back to engine

	/* placeholder types in separate structures for the sake of convenience */
	public WheelMeshData1 Visuals;
	public WheelInternalData1 Internals;
}

/// <summary>
/// Held by value: copying Visuals or Internals into a local and editing it leaves the wheel
/// unchanged, so write through the field itself.
/// </summary>
[System.Serializable]
public struct WheelMeshData1 {
	public Transform WheelMesh;
	public float rotation;
}

[System.Serializable]
public struct WheelInternalData1 {
	public float deltaV;
	public float deltaW;
	public float forceI;
	public float axleSlip;
	public Vector2 tireSlip;
	public bool isAdherent;
	public float torqueI;
	public float resultTorque;
	public float debug1;
	public float debug2;
}
