/*
 * Simulates tire forces for a Unity rigidbody vehicle in place of the built-in WheelCollider
 * friction. Each physics step zeroes every collider's friction stiffness and motor and brake
 * torque. It then computes each wheel's slip, friction-curve force, axle torque and spin, and
 * applies the resulting tire forces at the contact points in a second pass. Update turns keyboard
 * axes plus the external offsets into steer, drive, brake and handbrake values, which FixedUpdate
 * reads through GetCurrentWheelState and CalculateAxleTorque. Per-wheel state lives in WheelData,
 * where each step's outAngularVelocity becomes the next step's inAngularVelocity. FindWheels, run
 * from OnEnable, must build m_Wheels before Update, FixedUpdate or OnGUI touch it.
 */
using System;
using UnityEngine;

[System.Serializable]
public class NinjaController : MonoBehaviour
{
    /// <summary>
    /// ForwardFrictionCurve is evaluated against the longitudinal (y) slip and
    /// SidewaysFrictionCurve against the lateral (x) slip, both at the wheel's current down force,
    /// in CalculateTireForce and ApplyExternalForces.
    /// </summary>
    public FrictionCurve ForwardFrictionCurve = new FrictionCurve(3.0f, 0.9f);
    public FrictionCurve SidewaysFrictionCurve = new FrictionCurve(1.6f, 1.1f);
    
    public float forwardTireFriction = 1.2f;
    public float sidewaysTireFriction = 1.5f;
    
    
    public float forwardTireStiffness = 3.0f;
    public float sidewaysTireStiffness = 1.6f;
    
    /// <summary>
    /// When enabled, ApplyTireForce blends from last step's force toward the new one by
    /// tireRelaxationRate * deltaTime; with 8 and a 0.02 s step that is 0.16 of the gap per step.
    /// </summary>
    public bool tireRelaxation = false;
    public float tireRelaxationRate = 8.0f;
    
    /// <summary>
    /// Degrees, because it feeds WheelCollider.steerAngle; the torques are scaled by the clamped
    /// inputs in Update.
    /// </summary>
    public float maxSteerAngle = 35;
    public float maxDriveTorque = 3600;
    public float maxBrakeTorque = 4800;
    public float maxHandbrakeTorque = 8000;
    
    public bool disableCombineForces;
    /// <summary>
    /// Limit on wheel spin in rad/s, applied in CalculateWheelSpin; 60 rad/s is about 573 RPM. It
    /// is separate from the body limit set in OnEnable.
    /// </summary>
    public float maxAngularVelocity = 60.0f;
    
    public bool showTelemetry = true;
    public bool debugLocalFrame = true;
    public bool debugSlip = true;
    public bool debugDownForce = true;
    public bool debugSurfaceForce = true;
    public bool debugProjectedForce = true;
    public bool debugTireForce = true;
    public float debugLineUnit = 0.5f;
    public float debugForceLineUnit = 0.1f;
    public GUIStyle TextStyle = new GUIStyle();
    
    public bool slowTime;
    public Transform centerOfMass;
    /// <summary>
    /// The *Input values are added to the player axes before clamping to [-1, 1]; the *Torque and
    /// *Angle values are added after scaling, so they are not clamped.
    /// </summary>
    public float externalDriveTorque = 0f;
    public float externalBrakeTorque = 0f;
    public float externalSteerAngle = 0f;
    public float externalDriveInput = 0f;
    public float externalBrakeInput = 0f;
    public float externalSteerInput = 0f;
    
    /// <summary>
    /// Conversion factors between rad/s and RPM, i.e. 60 / (2π) and its inverse.
    /// </summary>
    [System.NonSerialized]
    public static float Rad2Rpm = 9.549296f;
    [System.NonSerialized]
    public static float Rpm2Rad = 0.10471976f;
    
    /// <summary>
    /// One entry per child WheelCollider, in the order GetComponentsInChildren returns them;
    /// indices for GetWheelData follow that order.
    /// </summary>
    private WheelData[] m_Wheels;
    
    private bool m_handbrake;
    /// <summary>
    /// Toggled by Jump while reverse is held; while set, Update forces full brake and handbrake
    /// torque every frame.
    /// </summary>
    private bool m_handbrakeLock;
    private float m_steerAngle;
    private float m_driveTorque;
    private float m_brakeTorque;
    private float m_handbrakeTorque;
    
    /// <summary>
    /// Velocity from the previous fixed step, differenced in FixedUpdateDebug to produce
    /// m_acceleration for the telemetry g readings.
    /// </summary>
    private Vector3 m_lastVelocity;
    
    private Vector3 m_acceleration;
    
    public virtual WheelData GetWheelData(int wheel)
    {
        return m_Wheels[wheel];
    }
    
    public virtual int GetWheelCount()
    {
        return m_Wheels.Length;
    }
    
    public virtual void Awake()
    {
        
    }
    
    public virtual void OnEnable()
    {
        rigidbody.maxAngularVelocity = 10.0f;
        rigidbody.useConeFriction = false;
        // The local position is scaled by transform.localScale; DrawDebugLines divides that scale
        // back out when marking the point.
        if (centerOfMass) rigidbody.centerOfMass = Vector3.Scale(centerOfMass.localPosition, transform.localScale);
        // m_Wheels is rebuilt on every enable, so per-wheel spin and last tire force start again
        // from fresh WheelData objects.
        FindWheels();
    }
    
    /// <summary>
    /// Per wheel, the order matters. CalculateTireForce sets Mx, My and forceI, which
    /// ApplyExternalForces needs. CalculateAxleTorque sets axleForce, which ApplyExternalForces may
    /// cap. CalculateWheelSpin then uses the clamped tireForce.y. Airborne wheels still get axle
    /// torque so they can spin freely.
    /// </summary>
    public virtual void FixedUpdate()
    {
        foreach (WheelData Wheel in m_Wheels)
        {
            GetCurrentWheelState(Wheel);

            CalculateSuspension(Wheel);
            
            if (Wheel.grounded)
            {
                CalculateLocalFrame(Wheel);
                
                CalculateTireForce(Wheel);
                
                CalculateAxleTorque(Wheel);
                
                ApplyExternalForces(Wheel);
            }
            else
            {
                SetNullLocalFrame(Wheel);
                
                SetNullTireForce(Wheel);
                
                CalculateAxleTorque(Wheel);
            }
            
            CalculateWheelSpin(Wheel);
        }

        // Forces are pushed to the rigidbody only after every wheel has been evaluated, in a
        // separate pass.
        foreach (WheelData Wheel in m_Wheels)
            if (Wheel.grounded)
                ApplyTireForce(Wheel, m_Wheels.Length);
        
        FixedUpdateDebug();
    }
    
    public virtual float GetSteerAngle()
    {
        return m_steerAngle;
    }
    
    public virtual float GetDriveTorque()
    {
        return m_driveTorque;
    }
    
    public virtual float GetBrakeTorque()
    {
        return m_brakeTorque;
    }
    
    public virtual float GetHandbrakeTorque()
    {
        return m_handbrakeTorque;
    }
    
    public virtual void Update()
    {
        foreach (WheelData Wheel in m_Wheels)
        {
            UpdateVisualElements(Wheel);
        }
        
        DrawDebugLines();
        
        // Holding either Ctrl key switches the vertical axis to reverse driving and disables the
        // foot brake.
        bool reverse = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        
        // Example: axis 0.5 plus externalSteerInput 0.8 gives 1.3, clamped to 1, so 35°;
        // externalSteerAngle is then added without clamping.
        m_steerAngle = Mathf.Clamp(Input.GetAxis("Horizontal") + externalSteerInput, -1.0f, 1.0f) * maxSteerAngle;
        m_steerAngle += externalSteerAngle;
        
        if (!reverse)
        {
            // Only the positive part of the vertical axis drives and only the negative part
            // brakes. For example, Vertical -0.6 gives brake 0.6 * 4800 = 2880 while the drive
            // torque comes from external input alone.
            m_driveTorque = Mathf.Clamp(Mathf.Clamp01(Input.GetAxis("Vertical")) + externalDriveInput, -1.0f, 1.0f) * maxDriveTorque;
            m_brakeTorque = Mathf.Clamp01(-Input.GetAxis("Vertical") + externalBrakeInput) * maxBrakeTorque;
        }
        else
        {
            // In reverse, pulling back (Vertical -1) gives -3600 and pushing forward gives +3600;
            // a positive externalDriveInput adds to the backward torque, e.g. 0.5 alone yields
            // -1800.
            m_driveTorque = -Mathf.Clamp(-Input.GetAxis("Vertical") + externalDriveInput, -1.0f, 1.0f) * maxDriveTorque;
            m_brakeTorque = 0.0f;
        }
        
        m_driveTorque += externalDriveTorque;
        m_brakeTorque += externalBrakeTorque;
        
        if (reverse && Input.GetButtonDown("Jump")) m_handbrakeLock = !m_handbrakeLock;
        
        // Lerp with 10 * deltaTime approaches the maximum exponentially at a frame-rate-dependent
        // pace (about 0.17 of the gap per frame at 60 fps); releasing drops it to zero at once.
        if (Input.GetButton("Jump") || m_handbrakeLock)
            m_handbrakeTorque = Mathf.Lerp(m_handbrakeTorque, maxHandbrakeTorque, 10.0f * Time.deltaTime);
        else
            m_handbrakeTorque = 0.0f;
        
        if (m_handbrakeLock)
        {
            m_brakeTorque = maxBrakeTorque;
            m_handbrakeTorque = maxHandbrakeTorque;
        }
        
        // Reset: clears both velocities, keeps only the yaw angle and lifts the car 1.6 units.
        if (Input.GetKeyDown(KeyCode.Return))
        {
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            transform.localEulerAngles = new Vector3(0.0f, transform.localEulerAngles.y, 0.0f);
            transform.position = transform.position + new Vector3(0, 1.6f, 0);
        }
        
        if (Input.GetKeyDown(KeyCode.T)) slowTime = !slowTime;
        
        // Time.timeScale is written every frame, so this toggle decides it while the component
        // runs.
        Time.timeScale = slowTime ? 0.2f : 1.0f;
        
        // R reloads scene index 0; P pauses the editor through Debug.Break.
        if (Input.GetKeyDown(KeyCode.R)) Application.LoadLevel(0);
        if (Input.GetKeyDown(KeyCode.P)) Debug.Break();
    }

    /// <summary>
    /// A NinjaControllerWheelSetup on the collider supplies all four influences. Otherwise names
    /// containing FL/FR steer, names containing RL/RR drive and take the handbrake, and every wheel
    /// brakes. A name matching none of these only brakes.
    /// </summary>
    public virtual void FindWheels()
    {
        // GetComponentsInChildren also includes a WheelCollider on this object itself.
        Component[] WheelCols = GetComponentsInChildren(typeof(WheelCollider));
        
        m_Wheels = new WheelData[WheelCols.Length];
        
        for (int i = 0; i < WheelCols.Length; i++)
        {
            m_Wheels[i] = new WheelData();
            
            m_Wheels[i].WheelCol = WheelCols[i] as WheelCollider;
            
            String name = WheelCols[i].name;
    
            NinjaControllerWheelSetup wheelSetup = (NinjaControllerWheelSetup)m_Wheels[i].WheelCol.GetComponent(typeof(NinjaControllerWheelSetup));
            
            if (wheelSetup)
            {
                m_Wheels[i].steerInfluence = wheelSetup.steerInfluence;
                m_Wheels[i].driveInfluence = wheelSetup.driveInfluence;
                m_Wheels[i].brakeInfluence = wheelSetup.brakeInfluence;
                m_Wheels[i].handbrakeInfluence = wheelSetup.handbrakeInfluence;
            }
            else
            {
                if (name.Contains("FL") || name.Contains("FR")) m_Wheels[i].steerInfluence = 1.0f;
                if (name.Contains("RL") || name.Contains("RR")) { m_Wheels[i].driveInfluence = 1.0f; m_Wheels[i].handbrakeInfluence = 1.0f; }
                m_Wheels[i].brakeInfluence = 1.0f;
            }

            float radius = m_Wheels[i].WheelCol.radius;
            // The stored radius is world-scaled by the collider's vertical lossy scale. Example
            // for inertia: mass 20 and radius 0.4 give 20 * 0.16 * 0.5 = 1.6.
            m_Wheels[i].radius = radius * m_Wheels[i].WheelCol.transform.lossyScale.y;
            // moment of inertia of cylinder: (m * r^2) / 2
            m_Wheels[i].inertia = m_Wheels[i].WheelCol.mass * radius * radius * 0.5f;
            
            DetectVisualElements(m_Wheels[i]);
        }
    }
    
    /// <summary>
    /// Takes the first child of the collider as the wheel mesh and logs a warning if there are
    /// several. Its starting x Euler angle seeds the accumulated roll angle.
    /// </summary>
    public virtual void DetectVisualElements(WheelData Wheel)
    {
        Wheel.Visuals.WheelMesh = null;
        
        foreach (Transform child in Wheel.WheelCol.transform)
        {
            if (Wheel.WheelCol.transform.childCount > 1) Debug.LogWarning(Wheel.WheelCol.gameObject.name + ": more than 1 children, wheel mesh may be wrongly detected");
            Wheel.Visuals.WheelMesh = child;

            Wheel.Visuals.rotation = child.localEulerAngles.x;
            break;
        }
    }
    
    /// <summary>
    /// Casts down from the collider center over suspension plus radius (scaled) to place the mesh.
    /// On a hit, local y is -(distance - radius + 0.02); on a miss, the wheel hangs at full
    /// suspension travel. Returns early in effect when no mesh was found.
    /// </summary>
    public virtual void UpdateVisualElements(WheelData Wheel)
    {
        RaycastHit Hit;
        
        WheelCollider col = Wheel.WheelCol;
        Transform wheel = Wheel.Visuals.WheelMesh;
        
        if (wheel)
        {   
            Vector3 wheelPosition = col.transform.TransformPoint(col.center);
                 
            if (Physics.Raycast(wheelPosition, -col.transform.up, out Hit, (col.suspensionDistance + col.radius) * col.transform.lossyScale.y))
            {
                float res = -(Hit.distance - col.radius + 0.02f);
                
                Vector3 localPosition = wheel.localPosition;
                localPosition.y = res;
                wheel.localPosition = localPosition;
            }
            else
            {
                float res2 = -(col.suspensionDistance + 0.02f);
                
                Vector3 localPosition = wheel.localPosition;
                localPosition.y = res2;
                wheel.localPosition = localPosition;
            }
            
            // Roll integrates the simulated spin, not the collider's, wrapped to [0, 360).
            // Example: 30 rad/s over 0.02 s adds about 34.4°.
            Wheel.Visuals.rotation =
                Mathf.Repeat(Wheel.Visuals.rotation +
                Wheel.outAngularVelocity * Time.deltaTime * Mathf.Rad2Deg, 360);
            
            wheel.localRotation = Quaternion.Euler(Wheel.Visuals.rotation, col.steerAngle, 0);
        }
    }
    
    /// <summary>
    /// Zeroing stiffness and torques each step leaves the WheelCollider only as suspension and
    /// contact sensor, so all traction comes from this script's forces.
    /// </summary>
    public virtual void GetCurrentWheelState(WheelData Wheel)
    {
        // need to do this to reset friction values, otherwise counter forces won't work...
        WheelFrictionCurve sidewaysFriction = Wheel.WheelCol.sidewaysFriction;
        sidewaysFriction.stiffness = 0.0f;
        Wheel.WheelCol.sidewaysFriction = sidewaysFriction;
        
        WheelFrictionCurve forwardFriction = Wheel.WheelCol.forwardFriction;
        forwardFriction.stiffness = 0.0f;
        Wheel.WheelCol.forwardFriction = forwardFriction;
        
        Wheel.WheelCol.motorTorque = 0.0f;
        Wheel.WheelCol.brakeTorque = 0.0f;
        
        Wheel.WheelCol.steerAngle = Wheel.steerInfluence * m_steerAngle;
 
        // A wheel counts as grounded only if there is a contact and it reports positive force;
        // Wheel.Hit is read by every later stage.
        Wheel.grounded = Wheel.WheelCol.GetGroundHit(out Wheel.Hit) && Wheel.Hit.force > 0;
        
        // unfiltered angular velocity from the wheel(during rigidbody contact)
        Wheel.inAngularVelocity = Wheel.outAngularVelocity;
    }
    
    /// <summary>
    /// suspensionTravel is the hit's depth below the collider origin minus the radius, as a
    /// fraction of suspensionDistance, and 1 when airborne. Example: hit 0.6 below, radius 0.4,
    /// distance 0.3 gives 0.667.
    /// </summary>
    public virtual void CalculateSuspension(WheelData Wheel)
    {
        if (Wheel.grounded)
        {
            Wheel.suspensionTravel = (-Wheel.WheelCol.transform.InverseTransformPoint(Wheel.Hit.point).y - Wheel.WheelCol.radius) / Wheel.WheelCol.suspensionDistance;
            
            // The lower bound keeps the friction curves away from zero load; the upper bound is
            // the whole vehicle weight, e.g. 1200 kg gives 11772 N.
            Wheel.downForce = Mathf.Clamp(Wheel.Hit.force, 0.1f, rigidbody.mass * -Physics.gravity.y);
        }
        else
        {
            Wheel.suspensionTravel = 1.0f;
            Wheel.downForce = 0;
        }
    }
    
    /// <summary>
    /// Uses the contact velocity relative to any rigidbody underneath, flattened onto the contact
    /// plane; local y is speed along forwardDir and local x along sidewaysDir.
    /// </summary>
    public virtual void CalculateLocalFrame(WheelData Wheel)
    {
        // velocity at the wheels
        Vector3 wheelVelocity = rigidbody.GetPointVelocity(Wheel.Hit.point);
        
        // velocity at ground
        if (Wheel.Hit.collider.attachedRigidbody)
            wheelVelocity -= Wheel.Hit.collider.attachedRigidbody.GetPointVelocity(Wheel.Hit.point);

        // projection
        Wheel.wheelVelocity = wheelVelocity - Vector3.Project(wheelVelocity, Wheel.Hit.normal);

        Wheel.localWheelVelocity.y = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        Wheel.localWheelVelocity.x = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.wheelVelocity);

        // 1 at speeds up to 0.5 m/s, 0 from 1 m/s upward, linear in squared speed between; e.g.
        // 0.75 m/s gives v² 0.5625 and factor 0.583.
        float projectedWheelVelocityInv = Mathf.InverseLerp(1.0f, 0.25f, Wheel.wheelVelocity.sqrMagnitude);
        if (projectedWheelVelocityInv > 0)
        {
            float dotUp = Vector3.Dot(Vector3.up, Wheel.Hit.normal);
            
            if (dotUp > 0.000001f)
            {
                // Dividing by the normal's vertical part gives the vertical force whose normal
                // component equals Hit.force. Its in-plane remainder points up the slope with size
                // force * tanθ; e.g. 3000 N on a 10° slope gives about 529 N.
                Vector3 verticalEquivalentForce = Vector3.up * Wheel.Hit.force / dotUp;
                // projection
                Wheel.surfaceForce = verticalEquivalentForce - Vector3.Project(verticalEquivalentForce, Wheel.Hit.normal);
            }
            else
            {
                // Surfaces with a normal at or beyond vertical take this fixed upward vector
                // instead of dividing by a near-zero value.
                Wheel.surfaceForce = new Vector3(0, 100000f, 0);
            }

            Wheel.localSurfaceForce.y = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.surfaceForce);
            Wheel.localSurfaceForce.x = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.surfaceForce);
            
            // lower slip when the car goes at higher speeds
            Wheel.localSurfaceForce = Wheel.localSurfaceForce * projectedWheelVelocityInv;
        }
        else
        {
            Wheel.surfaceForce = Vector3.zero;
            Wheel.localSurfaceForce = Vector2.zero;
        }
    }
    
    public virtual void SetNullLocalFrame(WheelData Wheel)
    {
        Wheel.wheelVelocity = Vector3.zero;
        Wheel.localWheelVelocity = Vector2.zero;
        Wheel.surfaceForce = Vector3.zero;
        Wheel.localSurfaceForce = Vector2.zero;
    }
    
    /// <summary>
    /// Longitudinal slip deltaV is ground speed minus rim speed ω·r; e.g. 10 m/s with 20 rad/s at r
    /// 0.4 gives 10 - 8 = 2. Lateral slip is the raw sideways speed. Both are normalized by the
    /// curves' M values at the current down force.
    /// </summary>
    public virtual void CalculateTireForce(WheelData Wheel)
    {
        // tire slip:
        Wheel.Internals.deltaV = Wheel.localWheelVelocity.y - Wheel.inAngularVelocity * Wheel.radius;
        
        Wheel.tireSlip.x = Wheel.localWheelVelocity.x;
        Wheel.tireSlip.y = Wheel.Internals.deltaV;
        
        // Ground speed expressed as an equivalent wheel angular rate, kept only for inspection.
        Wheel.Internals.debug1 = Wheel.localWheelVelocity.y / Wheel.radius;
        
        Wheel.Internals.My = ForwardFrictionCurve.M(Wheel.downForce);
        
        Wheel.Internals.Mx = SidewaysFrictionCurve.M(Wheel.downForce);
        
        // the normalized slip is adjusted for the road surface
        Wheel.tireSlipN = new Vector2(Wheel.tireSlip.x / Wheel.Internals.Mx,
                                      Wheel.tireSlip.y / Wheel.Internals.My);
        
        Wheel.slipRatioN = Wheel.tireSlipN.magnitude;
        
        float y = 0.0f;
        float x = 0.0f;
        
        // Inside the normalized slip circle each axis uses its own curve directly. Outside, each
        // axis takes its share of the curve evaluated at the combined slip scaled back to that
        // axis's M, so both axes saturate together.
        if (Wheel.slipRatioN <= 1)
        {
            y = ForwardFrictionCurve.Evaluate(Wheel.downForce, Wheel.tireSlip.y);
            x = SidewaysFrictionCurve.Evaluate(Wheel.downForce, Wheel.tireSlip.x);
        }
        else
        {
            y = (Wheel.tireSlipN.y / Wheel.slipRatioN) * ForwardFrictionCurve.Evaluate(Wheel.downForce, Wheel.Internals.My * Wheel.slipRatioN);
            x = (Wheel.tireSlipN.x / Wheel.slipRatioN) * SidewaysFrictionCurve.Evaluate(Wheel.downForce, Wheel.Internals.Mx * Wheel.slipRatioN);
        }        

        // Only the magnitude is kept; the direction is taken straight from the slip vector below,
        // opposing it. Zero slip gives a zero normalized vector and so no force.
        float force = Mathf.Sqrt(x*x + y*y);
        
        // combine forces: decomposition on local axis (friction circle/ellipse)
        Wheel.tireForce = -force * Wheel.tireSlip.normalized;
        
        // foce i, required to zero the wheel slip after the current update
        Wheel.Internals.deltaW = Wheel.Internals.deltaV / Wheel.radius;
        // Example: inertia 1.6, deltaV 2, radius 0.4, step 0.02 s gives Δω 5 and forceI = -1.6 * 5
        // / 0.008 = -1000 N.
        Wheel.Internals.forceI = -Wheel.inertia * Wheel.Internals.deltaW / (Wheel.radius * Time.deltaTime);        
    }
    
    public virtual void SetNullTireForce(WheelData Wheel)
    {
        Wheel.tireSlip = Vector2.zero;
        
        Wheel.tireSlipN = Vector2.zero;
        
        Wheel.slipRatioN = 0;
        
        Wheel.tireForce = Vector2.zero;
        
        // Clearing the last force makes tire relaxation start from zero after the wheel lands
        // again.
        Wheel.Internals.lastTireForce = Vector2.zero;
        
        Wheel.Internals.deltaV = 0.0f;
    }
    
    /// <summary>
    /// Brake and handbrake are combined into one magnitude. If it exceeds the drive torque, the
    /// wheel brakes against its spin direction, or against its ground speed when spin is about
    /// zero. Mathf.Sign(0) is 1, so a wheel at rest is treated as moving forward.
    /// </summary>
    public virtual void CalculateAxleTorque(WheelData Wheel)
    {
        // torques
        Wheel.Internals.driveTorque = Wheel.driveInfluence * m_driveTorque;
        Wheel.Internals.brakeTorque = Mathf.Abs(Wheel.brakeInfluence * m_brakeTorque + Wheel.handbrakeInfluence * m_handbrakeTorque);

        Wheel.isBraking = Wheel.Internals.brakeTorque > Mathf.Abs(Wheel.Internals.driveTorque);

        float dir = Mathf.Approximately(Wheel.inAngularVelocity, 0.0f) ? Mathf.Sign(Wheel.localWheelVelocity.y) : Mathf.Sign(Wheel.inAngularVelocity);
        
        if (Wheel.isBraking)
            Wheel.axleTorque = -Wheel.Internals.brakeTorque * dir;
        else
        {
            // When drive dominates, the brake torque is signed against the direction of travel and
            // added to the drive torque, so it subtracts when moving forward.
            dir = Mathf.Sign(Wheel.localWheelVelocity.y);
            
            Wheel.Internals.brakeTorque = Wheel.Internals.brakeTorque * -Mathf.Sign(dir);
            
            Wheel.axleTorque = Wheel.Internals.driveTorque + Wheel.Internals.brakeTorque;
            
            // Re-evaluated with the previous step's feedbackTorque. Example: drive 1000 and brake
            // +400 while rolling backward give a 600 surplus; if |feedback| is at least 600 the
            // wheel counts as braking.
            Wheel.isBraking = (Mathf.Sign(Wheel.Internals.driveTorque) == Mathf.Sign(Wheel.Internals.brakeTorque) &&
            !(Mathf.Abs(Wheel.Internals.driveTorque) - Mathf.Abs(Wheel.Internals.brakeTorque) > Mathf.Abs(Wheel.feedbackTorque)));
        }
        
        Wheel.axleForce = Wheel.axleTorque / Wheel.radius;
        
        Wheel.Internals.debug2 = dir;
        
        Wheel.Internals.debug2 = (Wheel.Internals.driveTorque - Wheel.Internals.brakeTorque) * 0.01f;
    }
    
    /// <summary>
    /// Limits the longitudinal tire force to what the friction ellipse allows at the current
    /// sideways slip. Once the axle and inertia forces are clamped, it back-computes the slip they
    /// imply and repeats the process laterally with the downhill surface force.
    /// </summary>
    public virtual void ApplyExternalForces(WheelData Wheel)
    {
        Wheel.Internals.slipMax = Vector2.zero;
        
        Vector2 TireForceLimit = Vector2.zero;
        
        Vector2 slipMax = Vector2.zero;
        float y;
        float x;
        
        if (Mathf.Abs(Wheel.tireSlip.x) < Wheel.Internals.Mx)
        {
            // Largest forward slip on the ellipse with semi-axes Mx and My at the current sideways
            // slip; e.g. Mx 1, My 2, slip x 0.6 gives 2 * sqrt(0.64) = 1.6. At or beyond Mx, the
            // limit stays zero.
            Wheel.Internals.slipMax.y = (Wheel.Internals.My / Wheel.Internals.Mx) * Mathf.Sqrt(Wheel.Internals.Mx * Wheel.Internals.Mx - Wheel.tireSlip.x * Wheel.tireSlip.x);
            
            slipMax = new Vector2(Wheel.tireSlip.x, Wheel.Internals.slipMax.y);
                    
            y = ForwardFrictionCurve.Evaluate(Wheel.downForce, slipMax.y);
            x = SidewaysFrictionCurve.Evaluate(Wheel.downForce, slipMax.x);
            
            TireForceLimit = Mathf.Sqrt(x*x + y*y) * slipMax.normalized;
        }
        
        Wheel.Internals.FYlimit = TireForceLimit.y;
        Wheel.Internals.origTireForce = Wheel.tireForce.y;
        Wheel.Internals.origForceLimit = Wheel.Internals.FYlimit;
        
        if (Wheel.isBraking)
        {
            // While braking, the axle force is capped at the force that would just balance the
            // slope force, the wheel's inertia term and the curve's pure response to ground speed,
            // so braking cannot push past that.
            float tmpForce = Wheel.localSurfaceForce.y - Wheel.Internals.forceI - ForwardFrictionCurve.EvaluatePure(Wheel.downForce, Wheel.localWheelVelocity.y);
            
            if (Mathf.Abs(Wheel.axleForce) > Mathf.Abs(tmpForce))
                Wheel.axleForce = tmpForce;
        }

        // Total longitudinal demand: what the axle pushes plus what is needed to remove slip this
        // step.
        Wheel.Internals.FY0 = Wheel.axleForce + Wheel.Internals.forceI;
        
        float absFY0 = Mathf.Abs(Wheel.Internals.FY0);
        float absAxleForce = Mathf.Abs(Wheel.axleForce);
        float absI = Mathf.Abs(Wheel.Internals.forceI);
        float absFYProjected = Mathf.Abs(Wheel.tireForce.y);
        
        // Within the slip ellipse, the limit may reach the computed force limit; outside, it never
        // exceeds the curve force already found.
        float resMax = (Wheel.slipRatioN <= 1.0f) ? Mathf.Max(TireForceLimit.y, absFYProjected) : absFYProjected;
        float selectedMax = 0.0f;
        
        // Opposite signs of axle force and forceI, or a demand below the limit, let FY0 pass
        // unclamped up to resMax; otherwise the clamp is the largest of the individual magnitudes.
        if (absFY0 < TireForceLimit.y || Mathf.Sign(Wheel.axleForce) != Mathf.Sign(Wheel.Internals.forceI))
            selectedMax = absFY0;
        else
            selectedMax = Mathf.Max(absFYProjected, Mathf.Max(absAxleForce, absI));
        
        Wheel.Internals.FYlimit = Mathf.Min(resMax, selectedMax);
        
        Wheel.tireForce.y = Mathf.Clamp(Wheel.Internals.FY0, -Wheel.Internals.FYlimit, Wheel.Internals.FYlimit);
        
        if (Mathf.Abs(Wheel.tireSlip.x) < Wheel.Internals.Mx)
        {
            // Slip implied by the clamped force, scaled linearly along slipMax.y; it only replaces
            // the measured slip when larger, so static holding registers as slip.
            float tmpSlip = ((slipMax.y * -Wheel.tireForce.y) / TireForceLimit.y);
            
            if (Mathf.Abs(tmpSlip) > Mathf.Abs(Wheel.tireSlip.y)) Wheel.tireSlip.y = tmpSlip;
            
            // Lateral limiting runs only with forward slip inside My and a nonzero low-speed
            // surface force, so on flat ground or above 1 m/s tireForce.x stays the curve value.
            if (Mathf.Abs(Wheel.tireSlip.y) < Wheel.Internals.My && Wheel.localSurfaceForce.x != 0)
            {
                Wheel.Internals.slipMax.x = (Wheel.Internals.Mx / Wheel.Internals.My) * Mathf.Sqrt(Wheel.Internals.My * Wheel.Internals.My - Wheel.tireSlip.y * Wheel.tireSlip.y);
                
                slipMax = new Vector2(Wheel.Internals.slipMax.x, Wheel.tireSlip.y);
                
                y = ForwardFrictionCurve.Evaluate(Wheel.downForce, slipMax.y);
                x = SidewaysFrictionCurve.Evaluate(Wheel.downForce, slipMax.x);
                
                TireForceLimit = Mathf.Sqrt(x*x + y*y) * slipMax.normalized;
                
                Wheel.tireForce.x = Mathf.Clamp(Wheel.tireForce.x + Wheel.localSurfaceForce.x, -TireForceLimit.x, TireForceLimit.x);
                
                tmpSlip = ((slipMax.x * -Wheel.tireForce.x) / TireForceLimit.x);

                if (Mathf.Abs(tmpSlip) > Mathf.Abs(Wheel.tireSlip.x)) Wheel.tireSlip.x = tmpSlip;
            }
            
            // Normalized slip is recomputed so the debug coloring and the next stages see the
            // adjusted values.
            Wheel.tireSlipN = new Vector2(Wheel.tireSlip.x / Wheel.Internals.Mx,
                                          Wheel.tireSlip.y / Wheel.Internals.My);
            
            Wheel.slipRatioN = Wheel.tireSlipN.magnitude;
        }
    }
    
    /// <summary>
    /// Net torque is axle torque minus the tire's reaction torque, integrated over one step.
    /// Example: net 160 N·m on inertia 1.6 gives 100 rad/s², adding 2 rad/s in 0.02 s.
    /// </summary>
    public virtual void CalculateWheelSpin(WheelData Wheel)
    {
        // feedback toque from the tire
        Wheel.feedbackTorque = Wheel.tireForce.y * Wheel.radius;
        
        // get angular velocity
        Wheel.Internals.resultTorque = Wheel.axleTorque - Wheel.feedbackTorque;
        
        float accel = Wheel.Internals.resultTorque / Wheel.inertia;
        
        Wheel.outAngularVelocity = Wheel.inAngularVelocity + accel * Time.deltaTime;
        
        // If a dominating brake would carry the spin through zero to the other side, the wheel is
        // stopped instead of reversed.
        if (Wheel.isBraking && (Mathf.Abs(Wheel.axleTorque) > Mathf.Abs(Wheel.feedbackTorque)) &&
            Mathf.Sign(Wheel.outAngularVelocity) == Mathf.Sign(accel))
            Wheel.outAngularVelocity = 0.0f;
            
        Wheel.outAngularVelocity = Mathf.Clamp(Wheel.outAngularVelocity, -maxAngularVelocity, maxAngularVelocity);
    }
    
    public virtual void ApplyTireForce(WheelData Wheel, int wheelCount)
    {
        if (tireRelaxation)
            Wheel.tireForce = Vector2.Lerp(Wheel.Internals.lastTireForce, Wheel.tireForce, tireRelaxationRate * Time.deltaTime);
        
        Wheel.Internals.lastTireForce = Wheel.tireForce;
        
        // Converts the local (x sideways, y forward) force into world space along the contact's
        // own axes.
        Vector3 tireForce = Wheel.Hit.forwardDir * Wheel.tireForce.y + Wheel.Hit.sidewaysDir * Wheel.tireForce.x;
        
        rigidbody.AddForceAtPosition(tireForce, Wheel.Hit.point);
        
        // Newton's third law: the same force, reversed, pushes any non-kinematic rigidbody the
        // wheel stands on.
        if (Wheel.Hit.collider.attachedRigidbody && !Wheel.Hit.collider.attachedRigidbody.isKinematic)
            Wheel.Hit.collider.attachedRigidbody.AddForceAtPosition(-tireForce, Wheel.Hit.point);
    }
    
    /// <summary>
    /// C is chosen so that mu equals max at zero load and exactly 1 at load equal to opLoad.
    /// Example: min 0.8, max 1.2 gives C ln 0.5 and mu 0.8 + 0.4 * 0.5 = 1.0 at opLoad. Requires
    /// max ≠ min and (1 - min) / (max - min) &gt; 0.
    /// </summary>
    public virtual float LoadSensitivityMu(float min, float max, float load, float opLoad)
    {
        // m = a + (b - a) * e^(C * L/F);
        
        float C = Mathf.Log((1.0f - min) / (max - min));

        float mu = min + (max - min) * Mathf.Exp(C * load / opLoad);
        
        return mu;
    }
    
    /// <summary>
    /// Scales v along its own direction onto the ellipse with semi-axis a on x and b on y when it
    /// lies outside. Example: a 2, b 1, v (3, 0) gives px 1, py 0, new magnitude 2, result (2, 0).
    /// </summary>
    public virtual Vector2 ClampMagnitudeEllipse(Vector2 v, float a, float b)
    {
        float x = v.x / a;
        float y = v.y / b;
        
        if ((x * x + y * y) > 1)
        {
            float previousMagnitude = v.magnitude;

            float px = b * v.x / previousMagnitude;
            float py = a * v.y / previousMagnitude;
            
            float newMagnitude = a*b / Mathf.Sqrt(px * px + py * py);
            
            v = Vector2.ClampMagnitude(v, newMagnitude);
        }
        
        return v;
    }
    
    public virtual void FixedUpdateDebug()
    {
        // Finite difference of rigidbody velocity over one fixed step; it feeds only the
        // telemetry.
        m_acceleration = (rigidbody.velocity - m_lastVelocity) / Time.deltaTime;
        
        m_lastVelocity = rigidbody.velocity;
        
        // Keypad 8 pushes the body forward with a constant 3000 N while held.
        if (Input.GetKey(KeyCode.Keypad8)) rigidbody.AddForce(transform.forward * 3000.0f);
    }
    
    public virtual void OnGUI()
    {
        if (!showTelemetry)
            return;
            
        float carSpeed = rigidbody.velocity.magnitude;
        
        String text = String.Format("Speed:{0,6:0.00} m/s {1,5:0.0} km/h {2,5:0.0} mph\n", carSpeed, carSpeed * 3.6f, carSpeed * 2.237f);

        float gravity = -Physics.gravity.y;
        
        Vector3 localAcceleration = transform.InverseTransformDirection(m_acceleration);
        
        // Accelerations are shown in g along the car's own axes: z is longitudinal and x is
        // lateral.
        text += String.Format("Accel long: {0,4:0.00} g\nAccel lat:  {1,4:0.00} g\n\n", Mathf.Abs(localAcceleration.z) / gravity, Mathf.Abs(localAcceleration.x) / gravity);
        
        foreach (WheelData wheel in m_Wheels)
            text += GetDebugInfoStr(wheel) + "\n";
        
        float height = 124.0f;

        float x = 8.0f;
        // Anchors the 124-pixel box 8 pixels above the bottom-left corner of the screen.
        float y = Screen.height - height - 8;
        
        GUI.Box(new Rect(x, y, 500, height), "Telemetry");
        GUI.Label(new Rect(x + 8, y + 20, 600, 255), text, TextStyle);   
    }
    
    /// <summary>
    /// Fields: S is suspension travel, DF down force, T axle torque (suffix "b" when braking, "-"
    /// when negative), Tw net wheel torque, and FS/SS forward and sideways slip. RPM and net torque
    /// are clamped to ±9999 to keep columns aligned.
    /// </summary>
    public virtual String GetDebugInfoStr(WheelData Wheel)
    {
        String str = null;
        
        if (Wheel.grounded)
            str = String.Format("{0} RPM:{1,5:0.} S:{2,5:0.00} DF:{3,5:0.} T:{4,6:0.0}{5} Tw:{6,7:0.0}  FS:{11,6:0.0} SS:{12,6:0.0}", Wheel.WheelCol.gameObject.name, Mathf.Clamp(Wheel.outAngularVelocity * Rad2Rpm, -9999, 9999),
                Wheel.suspensionTravel,
                Wheel.downForce,
                Mathf.Abs(Wheel.axleTorque),
                !Wheel.isBraking ? (Wheel.axleTorque >= 0 ? " " : "-") : "b",
                Mathf.Clamp(Wheel.Internals.resultTorque, -9999, 9999),
                Wheel.Internals.debug1,
                Wheel.Internals.debug2,
                Wheel.tireSlipN.y,
                Wheel.tireSlipN.x,
                Wheel.tireSlip.y,
                Wheel.tireSlip.x);
        else
            str = String.Format("{0} RPM:{1,5:0.} S:{2,5:0.00} T:{4,5:0.}{5} Tw:{6,7:0.0}",
                Wheel.WheelCol.gameObject.name,
                Mathf.Clamp(Wheel.outAngularVelocity * Rad2Rpm, -9999, 9999),
                Wheel.suspensionTravel,
                Wheel.downForce,
                Mathf.Abs(Wheel.axleTorque),
                !Wheel.isBraking ? " " : "b",
                Wheel.Internals.resultTorque);
        
        return str;
    }
    
    public virtual void DrawDebugLines()
    {       
        // Equal share of the mass per wheel; used to show each wheel's load relative to an even
        // split.
        float massPerWheel = rigidbody.mass / m_Wheels.Length;
        
            // Divides the scale applied in OnEnable back out before converting to world space.
            Vector3 centerOfMass = Vector3.Scale(rigidbody.centerOfMass, new Vector3(1.0f/transform.localScale.x, 1.0f/transform.localScale.y, 1.0f/transform.localScale.z));
            centerOfMass = transform.TransformPoint(centerOfMass);
            
            DrawCrossMark(centerOfMass, transform, Color.white);
            
            foreach (WheelData Wheel in m_Wheels)
                DrawDebugInfo(Wheel, massPerWheel);
    }
    
    /// <summary>
    /// Contacts where either collider is a WheelCollider are skipped, leaving only body contacts
    /// drawn as short yellow normals.
    /// </summary>
    public virtual void DrawCollision(Collision collision)
    {
        foreach (ContactPoint contact in collision.contacts)
            if (contact.thisCollider.GetType() != typeof(WheelCollider) && contact.otherCollider.GetType() != typeof(WheelCollider))
                Debug.DrawRay(contact.point, contact.normal * debugLineUnit, Color.yellow * 0.75f);
    }
    
    public virtual void DrawDebugInfo(WheelData Wheel, float massPerWheel)
    {
        // Rays start from the raycast hit under the wheel center when there is one, else from the
        // contact point.
        Vector3 finalPoint = Wheel.Hit.point;
        RaycastHit Hit;
        Vector3 wheelPosition = Wheel.WheelCol.transform.TransformPoint(Wheel.WheelCol.center);
        
        if (Physics.Raycast(wheelPosition, -Wheel.WheelCol.transform.up, out Hit, (Wheel.WheelCol.suspensionDistance + Wheel.WheelCol.radius) * Wheel.WheelCol.transform.lossyScale.y))
            finalPoint = Hit.point;
        
        if (Wheel.grounded)
        {            
            if (debugLocalFrame)
            {
                Debug.DrawRay(finalPoint, Wheel.Hit.forwardDir * debugLineUnit, Color.blue);
                Debug.DrawRay(finalPoint, Wheel.Hit.sidewaysDir * debugLineUnit, Color.red);
            }

            if (debugSlip)
                Debug.DrawRay(finalPoint,
                    Lin2Log(Wheel.Hit.forwardDir * Wheel.tireSlip.y + Wheel.Hit.sidewaysDir * Wheel.tireSlip.x) * debugLineUnit,
                    ColorA(Color.cyan, 0.7f));

            if (debugDownForce)
            {
                // Load as a multiple of the even share; e.g. 1200 kg on 4 wheels is 300 kg each,
                // and 3531 N gives 3531 / 9.81 / 300 = 1.2, with the gray line marking 1.
                float tmp = Wheel.Hit.force / -Physics.gravity.y / massPerWheel;
                
                if (tmp <= 1)
                {
                    Debug.DrawRay(finalPoint, Wheel.Hit.normal * debugLineUnit, Color.gray);
                    Debug.DrawRay(finalPoint, Wheel.Hit.normal * tmp * debugLineUnit, Color.white);
                }
                else
                {
                    Debug.DrawRay(finalPoint, Wheel.Hit.normal * tmp * debugLineUnit, Color.white);
                    Debug.DrawRay(finalPoint, Wheel.Hit.normal * debugLineUnit, Color.gray);
                }
            }

            if (debugSurfaceForce)
                Debug.DrawRay(finalPoint,
                Lin2Log(Wheel.surfaceForce) * debugLineUnit * debugForceLineUnit,
                    Color.Lerp(Color.green, Color.black, 0.6f));

            // Dimmer green while the normalized slip stays within the friction ellipse, full green
            // once the tire is sliding beyond it.
            if (debugTireForce)
                Debug.DrawRay(finalPoint,
                Lin2Log(Wheel.Hit.forwardDir * Wheel.tireForce.y + Wheel.Hit.sidewaysDir * Wheel.tireForce.x) * debugLineUnit * debugForceLineUnit,
                (Wheel.slipRatioN <= 1.0f ? Color.green * 0.7f : Color.green));
        }
    }
    
    /// <summary>
    /// Draws three short lines, each 0.1 units long, along T's axes centered on pos.
    /// </summary>
    public static void DrawCrossMark(Vector3 pos, Transform T, Color col)
    {
        Vector3 forwardMark = T.forward * 0.05f;
        Vector3 upMark = T.up * 0.05f;
        Vector3 rightMark = T.right * 0.05f;

        Debug.DrawLine(pos - forwardMark, pos + forwardMark, col);
        Debug.DrawLine(pos - upMark, pos + upMark, col);
        Debug.DrawLine(pos - rightMark, pos + rightMark, col);
    }
    
    public static Color ColorA(Color col, float alpha)
    {
        return new Color(col.r, col.g, col.b, alpha);
    }
    
    /// <summary>
    /// Example: 100 maps to ln 101 ≈ 4.62, -100 maps to -4.62, and 0 maps to 0 because ln 1 is 0.
    /// </summary>
    public static float Lin2Log(float value)
    {
        // logariphmic scale, but positive and negative with corresponding sign, and 0 at 0
        
        return Mathf.Log(Mathf.Abs(value) + 1) * Mathf.Sign(value);
    }
    
    public static Vector3 Lin2Log(Vector3 value)
    {
        // Keeps direction and compresses length; a zero vector stays zero because its normalized
        // form is zero.
        return value.normalized * Lin2Log(value.magnitude);
    }
    
    /// <summary>
    /// Both collision callbacks draw contact normals, so they show for every physics step the
    /// contact lasts.
    /// </summary>
    public virtual void OnCollisionEnter(Collision collision)
    {
        DrawCollision(collision);
    }
    
    public virtual void OnCollisionStay(Collision collision)
    {
        DrawCollision(collision);
    }
}
