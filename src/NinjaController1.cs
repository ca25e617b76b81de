/*
 * Runs a vehicle on a Rigidbody with its own tire model on top of Unity WheelColliders. Each
 * physics step it zeroes every collider's built-in friction and torque, then works out each
 * wheel's load, contact velocity, axle torque, slip, tire force and spin, and applies the tire
 * forces at the contact points. Update turns keyboard and axis input into steer, drive, brake and
 * handbrake values that the next FixedUpdate reads; it also moves and spins the wheel meshes and
 * draws debug rays, and OnGUI prints telemetry. Per-wheel state lives in WheelData1 objects built
 * in OnEnable and kept from step to step, above all angularVelocity.
 */
using UnityEngine;
using System;

[Serializable]
public class NinjaController1 : MonoBehaviour
{
    /// <summary>
    /// Every slip and force conversion in the physics methods goes through these two curves:
    /// forward along Hit.forwardDir, sideways along Hit.sidewaysDir.
    /// </summary>
    public FrictionCurve ForwardFrictionCurve;
    public FrictionCurve SidewaysFrictionCurve;
    public float forwardTireFriction;
    public float sidewaysTireFriction;
    public float forwardTireStiffness;
    public float sidewaysTireStiffness;
    /// <summary>
    /// Input in Update scales these limits; steer is in degrees and the torques are the full values
    /// at full input.
    /// </summary>
    public float maxSteerAngle;
    public float maxDriveTorque;
    public float maxBrakeTorque;
    public float maxHandbrakeTorque;
    public bool disableCombineForces;
    /// <summary>
    /// CalculateWheelSpin and CalculateWheelSpin_1 clamp wheel spin to plus or minus this value, in
    /// rad/s.
    /// </summary>
    public float maxAngularVelocity;
    /// <summary>
    /// showTelemetry turns the OnGUI panel on or off; each debug flag turns on one group of rays in
    /// DrawDebugInfo.
    /// </summary>
    public bool showTelemetry;
    public bool debugLocalFrame;
    public bool debugVelocity;
    public bool debugSlip;
    public bool debugDownForce;
    public bool debugSurfaceForce;
    public bool debugProjectedForce;
    public bool debugTireForce;
    /// <summary>
    /// Every debug ray is scaled by debugLineUnit after log compression; force rays are also
    /// multiplied by debugForceLineUnit.
    /// </summary>
    public float debugLineUnit;
    public float debugForceLineUnit;
    public GUIStyle TextStyle;
    /// <summary>
    /// T toggles this flag, and Update turns it into a time scale of 0.2 or 1.
    /// </summary>
    public bool slowTime;
    /// <summary>
    /// Each Update adds these values on top of the input-derived drive, brake and steer. They are
    /// public, so code outside this class can set them.
    /// </summary>
    public float externalDriveTorque;
    public float externalBrakeTorque;
    public float externalSteer;
    /// <summary>
    /// FindWheels fills this array with one entry per WheelCollider found under this object; a
    /// wheel's entry keeps its state between steps.
    /// </summary>
    private WheelData1[] m_Wheels;
    private bool m_handbrake;
    /// <summary>
    /// A latched handbrake that stays on with no key held; Update toggles it when Jump is pressed
    /// while Control is held.
    /// </summary>
    private bool m_handbrakeLock;
    /// <summary>
    /// Update writes these from input each frame, and SetupWheelCollider and CalculateAxleTorque
    /// read them in the next FixedUpdate.
    /// </summary>
    private float m_steerAngle;
    private float m_driveTorque;
    private float m_brakeTorque;
    private float m_handbrakeTorque;
    /// <summary>
    /// FixedUpdateDebug takes the velocity difference between physics steps to get the acceleration
    /// that OnGUI shows in g.
    /// </summary>
    private Vector3 m_lastVelocity;
    private Vector3 m_acceleration;
    /// <summary>
    /// Converts rad/s to RPM by 60 / (2π); for example 10 rad/s gives about 95.5 RPM.
    /// </summary>
    [NonSerialized]
    public static float Rad2Rpm = 9.549296f;
    /// <summary>
    /// The inverse factor, 2π / 60, from RPM to rad/s.
    /// </summary>
    [NonSerialized]
    public static float Rpm2Rad = 0.10471976f;

    /// <summary>
    /// Defaults for a newly added component; serialized values from the Inspector replace them on
    /// load.
    /// </summary>
    public NinjaController1()
    {
        ForwardFrictionCurve = new FrictionCurve(3f, 0.9f);
        SidewaysFrictionCurve = new FrictionCurve(1.6f, 1.1f);
        forwardTireFriction = 1.2f;
        sidewaysTireFriction = 1.5f;
        forwardTireStiffness = 3f;
        sidewaysTireStiffness = 1.6f;
        maxSteerAngle = 35f;
        maxDriveTorque = 3600f;
        maxBrakeTorque = 4800f;
        maxHandbrakeTorque = 8000f;
        maxAngularVelocity = 60f;
        showTelemetry = true;
        debugLocalFrame = true;
        debugSlip = true;
        debugDownForce = true;
        debugSurfaceForce = true;
        debugProjectedForce = true;
        debugTireForce = true;
        debugLineUnit = 0.5f;
        debugForceLineUnit = 0.1f;
        TextStyle = new GUIStyle();
    }

    /// <summary>
    /// The index follows the order of GetComponentsInChildren. It throws if the index is out of
    /// range, or if called before OnEnable has built the array.
    /// </summary>
    public virtual WheelData1 GetWheelData(int wheel)
    {
        return m_Wheels[wheel];
    }

    public virtual void Awake()
    {
        rigidbody.centerOfMass = rigidbody.centerOfMass - transform.up * 0.15f;
    }

    public virtual void OnEnable()
    {
        // Each enable builds new WheelData1 objects, so spin and any other per-wheel state start
        // over.
        FindWheels();
    }

    /// <summary>
    /// Works in two passes: the first updates every wheel's state in a fixed order, and the second
    /// applies the tire forces of grounded wheels to the body.
    /// </summary>
    public virtual void FixedUpdate()
    {
        // The order matters. SetupWheelCollider sets the steer angle that decides the contact
        // axes. CalculateSuspension sets grounded and downForce, which all later steps read. The
        // local frame gives wheelVelocity for the brake direction and the slip. Slip then gives
        // force, and force gives spin.
        foreach (WheelData1 Wheel in m_Wheels)
        {
            SetupWheelCollider(Wheel);
            CalculateSuspension(Wheel);
            if (Wheel.grounded)
            {
                CalculateLocalFrame(Wheel);
                // Runs after CalculateLocalFrame because the brake direction reads wheelVelocity
                // when the wheel has no spin.
                CalculateAxleTorque(Wheel);
                CalculateTireSlip_4(Wheel);
                CalculateTireForce(Wheel);
            }
            else
            {
                // In the air the frame, slip and force are zeroed first. The axle torque then sees
                // zero ground velocity, and CalculateWheelSpin gets no feedback from the ground,
                // so only drive and brake change the spin.
                SetNullLocalFrame(Wheel);
                SetNullTireSlip(Wheel);
                SetNullTireForce(Wheel);
                CalculateAxleTorque(Wheel);
            }
            CalculateWheelSpin(Wheel);
        }
        foreach (WheelData1 Wheel in m_Wheels)
        {
            if (Wheel.grounded)
                ApplyTireForce(Wheel, m_Wheels.Length);
        }
        FixedUpdateDebug();
    }

    /// <summary>
    /// Visuals and input run once per rendered frame; the torque and steer values stored here wait
    /// for the next FixedUpdate.
    /// </summary>
    public virtual void Update()
    {
        foreach (WheelData1 Wheel in m_Wheels)
            UpdateVisualElements(Wheel);
        DrawDebugLines();
        // With Control held, Vertical backwards gives negative drive torque and the service brake
        // is off. For example, Vertical -0.5 gives -1800 drive with Control held, and 0 drive with
        // 2400 brake without it.
        bool reverse = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        m_steerAngle = Input.GetAxis("Horizontal") * maxSteerAngle;
        m_steerAngle += externalSteer;
        if (!reverse)
        {
            m_driveTorque = Mathf.Clamp01(Input.GetAxis("Vertical")) * maxDriveTorque;
            m_brakeTorque = Mathf.Clamp01(-Input.GetAxis("Vertical")) * maxBrakeTorque;
        }
        else
        {
            m_driveTorque = -Mathf.Clamp01(-Input.GetAxis("Vertical")) * maxDriveTorque;
            m_brakeTorque = 0f;
        }
        m_driveTorque += externalDriveTorque;
        m_brakeTorque += externalBrakeTorque;
        // Pressing Jump while Control is held latches the handbrake on or off.
        if (reverse && Input.GetButtonDown("Jump"))
            m_handbrakeLock = !m_handbrakeLock;
        // Each frame the handbrake torque closes 10·deltaTime of the gap to its maximum; at 60 fps
        // the first frame from zero reaches about 1333.
        if (Input.GetButton("Jump") || m_handbrakeLock)
            m_handbrakeTorque = Mathf.Lerp(m_handbrakeTorque, maxHandbrakeTorque, 10f * Time.deltaTime);
        else
            m_handbrakeTorque = 0f;
        // While latched, full brake and full handbrake torque replace whatever the input gave.
        if (m_handbrakeLock)
        {
            m_brakeTorque = maxBrakeTorque;
            m_handbrakeTorque = maxHandbrakeTorque;
        }
        // Return stops the body, clears pitch and roll while keeping heading, and lifts it 1.6
        // units.
        if (Input.GetKeyDown(KeyCode.Return))
        {
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            Vector3 localEulerAngles1 = transform.localEulerAngles;
            localEulerAngles1.x = 0f;
            transform.localEulerAngles = localEulerAngles1;
            Vector3 localEulerAngles2 = transform.localEulerAngles;
            localEulerAngles2.z = 0f;
            transform.localEulerAngles = localEulerAngles2;
            transform.position = transform.position + new Vector3(0.0f, 1.6f, 0.0f);
        }
        if (Input.GetKeyDown(KeyCode.T))
            slowTime = !slowTime;
        // Written every frame, so this overrides any time scale set elsewhere.
        Time.timeScale = !slowTime ? 1f : 0.2f;
        // Reloads the first scene in the build list.
        if (Input.GetKeyDown(KeyCode.R))
            Application.LoadLevel(0);
        if (Input.GetKeyDown(KeyCode.P))
            Debug.Break();
    }

    /// <summary>
    /// Sets wheel roles by substring of the object name. Names containing FL or FR steer, names
    /// containing RL or RR drive and take the handbrake, and every wheel brakes. A name that
    /// matches neither pattern gets braking only from this method.
    /// </summary>
    public virtual void FindWheels()
    {
        Component[] componentsInChildren = GetComponentsInChildren(typeof(WheelCollider));
        m_Wheels = new WheelData1[componentsInChildren.Length];
        for (int index = 0; index < componentsInChildren.Length; ++index)
        {
            m_Wheels[index] = new WheelData1();
            m_Wheels[index].WheelCol = componentsInChildren[index] as WheelCollider;
            string name = componentsInChildren[index].name;
            if (name.Contains("FL") || name.Contains("FR"))
                m_Wheels[index].steerInfluence = 1f;
            if (name.Contains("RL") || name.Contains("RR"))
            {
                m_Wheels[index].driveInfluence = 1f;
                m_Wheels[index].handbrakeInfluence = 1f;
            }
            m_Wheels[index].brakeInfluence = 1f;
            float radius = m_Wheels[index].WheelCol.radius;
            // The contact radius includes the collider's vertical world scale. Inertia is ½·m·r²
            // with the collider's own radius; for example mass 20 and radius 0.4 give 1.6.
            m_Wheels[index].radius = radius * m_Wheels[index].WheelCol.transform.lossyScale.y;
            m_Wheels[index].inertia = m_Wheels[index].WheelCol.mass * radius * radius * 0.5f;
            DetectVisualElements(m_Wheels[index]);
        }
    }

    /// <summary>
    /// The first child transform becomes the mesh, and its starting x angle becomes the start of
    /// its visual spin. With no children the mesh stays null, and UpdateVisualElements then does
    /// nothing for that wheel.
    /// </summary>
    public virtual void DetectVisualElements(WheelData1 Wheel)
    {
        Wheel.Visuals.WheelMesh = null;
        foreach (Transform transform in Wheel.WheelCol.transform)
        {
            if (Wheel.WheelCol.transform.childCount > 1)
                Debug.LogWarning(Wheel.WheelCol.gameObject.name + ": more than 1 children, wheel mesh may be wrongly detected");
            Wheel.Visuals.WheelMesh = transform;
            Wheel.Visuals.rotation = transform.localEulerAngles.x;
            break;
        }
    }

    /// <summary>
    /// Casts down from the collider over suspension plus radius, in world scale, to place the mesh
    /// 0.02 above the hit. For example, a hit at 0.6 with radius 0.4 puts the mesh at local y
    /// -0.22. With no hit the mesh hangs at full suspension travel.
    /// </summary>
    public virtual void UpdateVisualElements(WheelData1 Wheel)
    {
        RaycastHit hitInfo;
        WheelCollider wheelCol = Wheel.WheelCol;
        Transform wheelMesh = Wheel.Visuals.WheelMesh;
        if (!wheelMesh)
            return;
        if (Physics.Raycast(wheelCol.transform.position, -wheelCol.transform.up, out hitInfo, (wheelCol.suspensionDistance + wheelCol.radius) * wheelCol.transform.lossyScale.y))
        {
            float offset = -(hitInfo.distance - wheelCol.radius + 0.02f);
            Vector3 localPosition = wheelMesh.localPosition;
            localPosition.y = offset;
            wheelMesh.localPosition = localPosition;
        }
        else
        {
            float offset = -(wheelCol.suspensionDistance + 0.02f);
            Vector3 localPosition = wheelMesh.localPosition;
            localPosition.y = offset;
            wheelMesh.localPosition = localPosition;
        }
        // rad/s is converted to degrees and wrapped to [0,360). Example: 20 rad/s
        // over 0.02 s adds 22.9°.
        Wheel.Visuals.rotation = Mathf.Repeat(Wheel.Visuals.rotation + Wheel.angularVelocity * Time.deltaTime * Mathf.Rad2Deg, 360f);
        // Spin goes on the x axis and the collider's steer angle on the y axis.
        wheelMesh.localRotation = Quaternion.Euler(Wheel.Visuals.rotation, wheelCol.steerAngle, 0.0f);
    }

    /// <summary>
    /// Zero friction stiffness and zero motor and brake torque leave the collider to give only
    /// suspension and contact data, so the tire forces come only from ApplyTireForce. The steer
    /// angle is set here so that the hit's forward and sideways directions follow the steered
    /// wheel.
    /// </summary>
    public virtual void SetupWheelCollider(WheelData1 Wheel)
    {
        WheelFrictionCurve sidewaysFriction = Wheel.WheelCol.sidewaysFriction;
        sidewaysFriction.stiffness = 0.0f;
        Wheel.WheelCol.sidewaysFriction = sidewaysFriction;
        WheelFrictionCurve forwardFriction = Wheel.WheelCol.forwardFriction;
        forwardFriction.stiffness = 0.0f;
        Wheel.WheelCol.forwardFriction = forwardFriction;
        Wheel.WheelCol.motorTorque = 0.0f;
        Wheel.WheelCol.brakeTorque = 0.0f;
        Wheel.WheelCol.steerAngle = Wheel.steerInfluence * m_steerAngle;
    }

    public virtual void CalculateSuspension(WheelData1 Wheel)
    {
        // A wheel counts as grounded only with a contact that carries positive force.
        Wheel.grounded = Wheel.WheelCol.GetGroundHit(out Wheel.Hit) && Wheel.Hit.force > 0.0f;
        if (Wheel.grounded)
        {
            // Measures how far the contact lies below the collider origin, past the radius, as a
            // fraction of suspensionDistance. For example, a contact at local y -0.55 with radius
            // 0.4 and distance 0.3 gives 0.5. In the air the value is 1.
            Wheel.suspensionTravel = (-Wheel.WheelCol.transform.InverseTransformPoint(Wheel.Hit.point).y - Wheel.WheelCol.radius) / Wheel.WheelCol.suspensionDistance;
            // Keeps the load between 0.1 and the weight of the whole vehicle; for example mass
            // 1000 caps it near 9810 under normal gravity.
            Wheel.downForce = Mathf.Clamp(Wheel.Hit.force, 0.1f, rigidbody.mass * -Physics.gravity.y);
        }
        else
        {
            Wheel.suspensionTravel = 1f;
            Wheel.downForce = 0.0f;
        }
    }

    public virtual void CalculateLocalFrame(WheelData1 Wheel)
    {
        // Subtracting the other body's point velocity makes the velocity relative to a moving
        // surface; removing the normal part leaves motion in the contact plane.
        Vector3 pointVelocity = rigidbody.GetPointVelocity(Wheel.Hit.point);
        if (Wheel.Hit.collider.attachedRigidbody)
            pointVelocity -= Wheel.Hit.collider.attachedRigidbody.GetPointVelocity(Wheel.Hit.point);
        Wheel.wheelVelocity = pointVelocity - Vector3.Project(pointVelocity, Wheel.Hit.normal);
        float upDot = Vector3.Dot(Vector3.up, Wheel.Hit.normal);
        // The vertical force whose normal part equals Hit.force, minus that normal part, leaves
        // the pull along the slope. For example, force 1000 on a 30° slope gives a vertical 1154.7
        // and a tangent part of about 577. Normals with almost no upward part get a fixed large
        // value instead.
        if (upDot > 1e-06f)
        {
            Vector3 verticalForce = Vector3.up * Wheel.Hit.force / upDot;
            Wheel.surfaceForce = verticalForce - Vector3.Project(verticalForce, Wheel.Hit.normal);
        }
        else
            Wheel.surfaceForce = new Vector3(0.0f, 100000f, 0.0f);
        // Zeroed here, so slip methods that read localSurfaceForce see no surface force from it.
        Wheel.localSurfaceForce = Vector2.zero;
    }

    public virtual void SetNullLocalFrame(WheelData1 Wheel)
    {
        Wheel.wheelVelocity = Vector3.zero;
        Wheel.surfaceForce = Vector3.zero;
        Wheel.localSurfaceForce = Vector2.zero;
    }

    public virtual void CalculateAxleTorque(WheelData1 Wheel)
    {
        // Rear wheels get drive and handbrake, and every wheel gets brake. For example, a front
        // wheel spinning forward with 2400 brake gets an axle torque of -2400, and isBraking
        // becomes true.
        float driveTorque = Wheel.driveInfluence * m_driveTorque;
        float brakeTorque = Wheel.brakeInfluence * m_brakeTorque + Wheel.handbrakeInfluence * m_handbrakeTorque;
        // Brake torque always opposes rotation. At exactly zero spin it opposes the ground
        // velocity instead. A wheel at full rest has no direction, so the brake alone puts no
        // torque on it (Unity's Mathf.Sign would give 1 for 0).
        float groundVelocity = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        float direction = Wheel.angularVelocity != 0.0f ? Mathf.Sign(Wheel.angularVelocity) : groundVelocity != 0.0f ? Mathf.Sign(groundVelocity) : 0.0f;
        float signedBrakeTorque = brakeTorque * direction;
        Wheel.axleTorque = driveTorque - signedBrakeTorque;
        // effectiveTorque starts equal to the axle torque; the braking branches of the force-based
        // slip methods may lower it.
        Wheel.axleForce = Wheel.axleTorque / Wheel.radius;
        Wheel.isBraking = Mathf.Abs(signedBrakeTorque) > Mathf.Abs(driveTorque);
        Wheel.effectiveTorque = Wheel.axleTorque;
    }

    /// <summary>
    /// Works in force terms. The sideways demand is the surface force minus the curve force at the
    /// sideways speed. The forward demand is the axle force plus the force that would bring wheel
    /// spin to ground speed within one step. While braking, that demand can be capped. If the pair
    /// lies outside the ellipse of peak forces, the forward part is cut to fit. The slip then
    /// points against the force, with size force / (direction-weighted K · downForce).
    /// </summary>
    public virtual void CalculateTireSlip(WheelData1 Wheel)
    {
        if (Wheel.WheelCol.name == "WheelFL" && Wheel.axleTorque < -1.0f)
            Debug.Log("break");
        float forwardVelocity = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        float sidewaysVelocity = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.wheelVelocity);
        Vector2 force = new Vector2();
        force.x = Wheel.localSurfaceForce.x - SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, sidewaysVelocity);
        Wheel.Internals.deltaV = forwardVelocity - Wheel.angularVelocity * Wheel.radius;
        Wheel.Internals.deltaW = Wheel.angularVelocity - forwardVelocity / Wheel.radius;
        Wheel.Internals.forceI = Wheel.inertia * Wheel.Internals.deltaW / (Wheel.radius * Time.deltaTime);
        force.y = Wheel.axleForce + Wheel.Internals.forceI;
        if (Wheel.isBraking)
        {
            float brakingForce = Wheel.localSurfaceForce.y + Wheel.Internals.forceI - ForwardFrictionCurve.EvaluatePure(Wheel.downForce, forwardVelocity);
            if (Mathf.Abs(Wheel.axleForce) > Mathf.Abs(brakingForce))
            {
                Wheel.effectiveTorque = brakingForce * Wheel.radius - Wheel.Internals.forceI;
                force.y = brakingForce;
            }
        }
        float maxSidewaysForce = SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, SidewaysFrictionCurve.M(Wheel.downForce));
        float maxForwardForce = ForwardFrictionCurve.EvaluatePure(Wheel.downForce, ForwardFrictionCurve.M(Wheel.downForce));
        // Ellipse limit. For example, peaks of 1000 sideways and 1200 forward with a sideways
        // demand of 600 allow a forward force of 1.2·√(1000² − 600²) = 960.
        if (new Vector2(force.x / maxSidewaysForce, force.y / maxForwardForce).magnitude > 1.0f)
        {
            float forwardLimit = 0.0f;
            if (Mathf.Abs(force.x) < maxSidewaysForce)
                forwardLimit = maxForwardForce / maxSidewaysForce * Mathf.Sqrt(maxSidewaysForce * maxSidewaysForce - force.x * force.x);
            float clampedForce = Mathf.Clamp(force.y, -forwardLimit, forwardLimit);
            float deltaForce = -ForwardFrictionCurve.EvaluatePure(Wheel.downForce, Wheel.Internals.deltaV);
            force.y = Mathf.Abs(deltaForce) >= Mathf.Abs(clampedForce) ? deltaForce : clampedForce;
        }
        Vector2 normalized = force.normalized;
        float forwardK = ForwardFrictionCurve.K(Wheel.downForce) * normalized.y;
        float sidewaysK = SidewaysFrictionCurve.K(Wheel.downForce) * normalized.x;
        float stiffness = Mathf.Sqrt(sidewaysK * sidewaysK + forwardK * forwardK) * Wheel.downForce;
        float slip = stiffness <= 0.0f ? 0.0f : force.magnitude / stiffness;
        Wheel.tireSlip = -slip * normalized;
        Wheel.Internals.tireSlip.y = Wheel.Internals.deltaV;
        Wheel.Internals.tireSlip.x = sidewaysVelocity;
        Wheel.Internals.debug1 = forwardVelocity / Wheel.radius;
    }

    /// <summary>
    /// Works in slip terms, and FixedUpdate uses this version. Sideways slip is the sideways speed
    /// less the slip for localSurfaceForce.x. Forward slip is the axle force's slip minus the slip
    /// of the torque that would match spin to ground speed within one step. It is then limited by
    /// an ellipse built from the two curves' M values.
    /// </summary>
    public virtual void CalculateTireSlip_4(WheelData1 Wheel)
    {
        float forwardVelocity = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        float sidewaysVelocity = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.wheelVelocity);
        Wheel.tireSlip.x = sidewaysVelocity - SidewaysFrictionCurve.Inverse(Wheel.downForce, Wheel.localSurfaceForce.x);
        Wheel.Internals.axleSlip = -ForwardFrictionCurve.Inverse(Wheel.downForce, Wheel.axleTorque / Wheel.radius);
        Wheel.Internals.deltaV = forwardVelocity - Wheel.angularVelocity * Wheel.radius;
        // Here deltaW is (ground speed − rim speed) / radius, the opposite sign to
        // CalculateTireSlip's deltaW; torqueI is the torque that closes it within one step.
        Wheel.Internals.deltaW = Wheel.Internals.deltaV / Wheel.radius;
        Wheel.Internals.torqueI = Wheel.inertia * Wheel.Internals.deltaW / Time.deltaTime;
        float inertiaSlip = -ForwardFrictionCurve.Inverse(Wheel.downForce, Wheel.Internals.torqueI / Wheel.radius);
        float forwardSlip = Wheel.Internals.axleSlip - inertiaSlip;
        float maxSidewaysSlip = SidewaysFrictionCurve.M(Wheel.downForce);
        float maxForwardSlip = ForwardFrictionCurve.M(Wheel.downForce);
        float forwardLimit = 0.0f;
        if (Mathf.Abs(Wheel.tireSlip.x) < maxSidewaysSlip)
            forwardLimit = maxForwardSlip / maxSidewaysSlip * Mathf.Sqrt(maxSidewaysSlip * maxSidewaysSlip - Wheel.tireSlip.x * Wheel.tireSlip.x);
        // Outside the limit, the slip keeps its sign and takes the limit value, but never falls
        // below deltaV in the same direction. For example, limit 1.6, slip 3 and deltaV 2.5 give
        // 2.5.
        if (Mathf.Abs(forwardSlip) < forwardLimit)
            Wheel.tireSlip.y = forwardSlip;
        else if (forwardSlip >= 0.0f)
            Wheel.tireSlip.y = Mathf.Max(forwardLimit * Mathf.Sign(forwardSlip), Wheel.Internals.deltaV);
        else
            Wheel.tireSlip.y = Mathf.Min(forwardLimit * Mathf.Sign(forwardSlip), Wheel.Internals.deltaV);
        // Internals.tireSlip keeps the raw velocities for the debug velocity ray; debug1 is ground
        // speed expressed as wheel rad/s.
        Wheel.Internals.tireSlip.y = Wheel.Internals.deltaV;
        Wheel.Internals.tireSlip.x = sidewaysVelocity;
        Wheel.Internals.debug1 = forwardVelocity / Wheel.radius;
    }

    public virtual void CalculateTireSlip_3(WheelData1 Wheel)
    {
        float forwardVelocity = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        float sidewaysVelocity = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.wheelVelocity);
        // Fades the slope force out with speed: full below 0.5 m/s (squared 0.25) and zero above 1
        // m/s; for example, squared speed 0.625 gives half. Wheel.surfaceForce itself is
        // overwritten, so the debug ray shows the scaled value.
        Wheel.surfaceForce = Wheel.surfaceForce * Mathf.InverseLerp(1f, 0.25f, Wheel.wheelVelocity.sqrMagnitude);
        float forwardSurfaceForce = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.surfaceForce);
        float sidewaysSurfaceForce = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.surfaceForce);
        Vector2 force = new Vector2();
        force.x = sidewaysSurfaceForce - SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, sidewaysVelocity);
        Wheel.Internals.deltaV = forwardVelocity - Wheel.angularVelocity * Wheel.radius;
        Wheel.Internals.deltaW = Wheel.angularVelocity - forwardVelocity / Wheel.radius;
        Wheel.Internals.forceI = Wheel.inertia * Wheel.Internals.deltaW / (Wheel.radius * Time.deltaTime);
        force.y = Wheel.axleForce + Wheel.Internals.forceI;
        if (Wheel.isBraking)
        {
            float brakingForce = forwardSurfaceForce + Wheel.Internals.forceI - ForwardFrictionCurve.EvaluatePure(Wheel.downForce, forwardVelocity);
            if (Mathf.Abs(Wheel.axleForce) > Mathf.Abs(brakingForce))
            {
                Wheel.effectiveTorque = brakingForce * Wheel.radius - Wheel.Internals.forceI;
                force.y = brakingForce;
            }
        }
        float maxSidewaysForce = SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, SidewaysFrictionCurve.M(Wheel.downForce));
        float maxForwardForce = ForwardFrictionCurve.EvaluatePure(Wheel.downForce, ForwardFrictionCurve.M(Wheel.downForce));
        // Peak-normalized force magnitude; here it only feeds debug2 and does not clamp the force.
        Vector2 normalizedForce = new Vector2(force.x / maxSidewaysForce, force.y / maxForwardForce);
        Vector2 normalized = force.normalized;
        float forwardK = ForwardFrictionCurve.K(Wheel.downForce) * normalized.y;
        float sidewaysK = SidewaysFrictionCurve.K(Wheel.downForce) * normalized.x;
        float stiffness = Mathf.Sqrt(sidewaysK * sidewaysK + forwardK * forwardK) * Wheel.downForce;
        float slip = stiffness <= 0.0f ? 0.0f : force.magnitude / stiffness;
        Wheel.tireSlip = -slip * normalized;
        Wheel.Internals.tireSlip.y = Wheel.Internals.deltaV;
        Wheel.Internals.tireSlip.x = sidewaysVelocity;
        Wheel.Internals.debug1 = -ForwardFrictionCurve.EvaluatePure(Wheel.downForce, Wheel.Internals.deltaV);
        Wheel.Internals.debug2 = normalizedForce.magnitude;
    }

    public virtual void CalculateTireSlip_2(WheelData1 Wheel)
    {
        // Same idea as the other version with wider fade bounds: full force up to 1 m/s and none
        // from 2 m/s. The sideways surface force is clamped to the curve's peak before it is used.
        Wheel.surfaceForce = Wheel.surfaceForce * Mathf.InverseLerp(4f, 1f, Wheel.wheelVelocity.sqrMagnitude);
        float forwardSurfaceForce = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.surfaceForce);
        float sidewaysSurfaceForce = Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.surfaceForce);
        float maxSidewaysForce = SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, SidewaysFrictionCurve.M(Wheel.downForce));
        Vector2 force = new Vector2();
        force.x = Mathf.Clamp(sidewaysSurfaceForce, -maxSidewaysForce, maxSidewaysForce) - SidewaysFrictionCurve.EvaluatePure(Wheel.downForce, Vector3.Dot(Wheel.Hit.sidewaysDir, Wheel.wheelVelocity));
        float forwardVelocity = Vector3.Dot(Wheel.Hit.forwardDir, Wheel.wheelVelocity);
        float deltaW = Wheel.angularVelocity - forwardVelocity / Wheel.radius;
        float inertiaForce = Wheel.inertia * deltaW / (Wheel.radius * Time.deltaTime);
        force.y = Wheel.axleForce + inertiaForce;
        if (Wheel.isBraking)
        {
            float brakingForce = forwardSurfaceForce + inertiaForce - ForwardFrictionCurve.EvaluatePure(Wheel.downForce, forwardVelocity);
            if (Mathf.Abs(Wheel.axleForce) > Mathf.Abs(brakingForce))
            {
                Wheel.effectiveTorque = brakingForce * Wheel.radius - inertiaForce;
                force.y = brakingForce;
            }
        }
        Vector2 normalized = force.normalized;
        float forwardK = ForwardFrictionCurve.K(Wheel.downForce) * normalized.y;
        float sidewaysK = SidewaysFrictionCurve.K(Wheel.downForce) * normalized.x;
        float stiffness = Mathf.Sqrt(sidewaysK * sidewaysK + forwardK * forwardK) * Wheel.downForce;
        float slip = stiffness <= 0.0f ? 0.0f : force.magnitude / stiffness;
        Wheel.tireSlip = -slip * normalized;
    }

    public virtual void SetNullTireSlip(WheelData1 Wheel)
    {
        Wheel.tireSlip = Vector2.zero;
    }

    public virtual void CalculateTireForce(WheelData1 Wheel)
    {
        // Scales each slip axis by its curve's M value. Within the unit ellipse each axis is
        // evaluated on its own. Beyond it, each curve is evaluated at its M times the combined
        // ratio and shared out by direction; for example, normalized slip (1.2, 1.6) has ratio 2,
        // and forward gets 0.8 of the curve at 2·M.
        float maxForwardSlip = ForwardFrictionCurve.M(Wheel.downForce);
        float maxSidewaysSlip = SidewaysFrictionCurve.M(Wheel.downForce);
        Wheel.tireSlipN = new Vector2(Wheel.tireSlip.x / maxSidewaysSlip, Wheel.tireSlip.y / maxForwardSlip);
        Wheel.slipRatioN = Wheel.tireSlipN.magnitude;
        float forwardForce;
        float sidewaysForce;
        if (Wheel.slipRatioN <= 1.0f)
        {
            forwardForce = ForwardFrictionCurve.Evaluate(Wheel.downForce, Wheel.tireSlip.y);
            sidewaysForce = SidewaysFrictionCurve.Evaluate(Wheel.downForce, Wheel.tireSlip.x);
        }
        else
        {
            forwardForce = Wheel.tireSlipN.y / Wheel.slipRatioN * ForwardFrictionCurve.Evaluate(Wheel.downForce, maxForwardSlip * Wheel.slipRatioN);
            sidewaysForce = Wheel.tireSlipN.x / Wheel.slipRatioN * SidewaysFrictionCurve.Evaluate(Wheel.downForce, maxSidewaysSlip * Wheel.slipRatioN);
        }
        float totalForce = Mathf.Sqrt(sidewaysForce * sidewaysForce + forwardForce * forwardForce);
        // The two components only set the magnitude; the direction is always against the raw slip
        // vector. Zero slip gives a zero vector and so no force.
        Wheel.tireForce = -totalForce * Wheel.tireSlip.normalized;
    }

    public virtual void SetNullTireForce(WheelData1 Wheel)
    {
        Wheel.tireForce = Vector2.zero;
    }

    /// <summary>
    /// Forward tire force pushes back on the axle as feedbackTorque. The wheel counts as not
    /// adherent when drive and feedback share a sign and the drive is larger. The spin is then
    /// integrated with explicit Euler; for example, a net torque of 320 on inertia 1.6 over 0.02 s
    /// adds 4 rad/s.
    /// </summary>
    public virtual void CalculateWheelSpin(WheelData1 Wheel)
    {
        if (Wheel.WheelCol.name == "WheelFL" && Wheel.axleTorque < -1.0f)
            Debug.Log("break");
        Wheel.feedbackTorque = Wheel.tireForce.y * Wheel.radius;
        Wheel.Internals.resultTorque = Wheel.axleTorque - Wheel.feedbackTorque;
        bool slipping = Mathf.Sign(Wheel.axleTorque) == Mathf.Sign(Wheel.feedbackTorque) && Mathf.Abs(Wheel.axleTorque) > Mathf.Abs(Wheel.feedbackTorque);
        Wheel.Internals.isAdherent = !slipping;
        Wheel.Internals.deltaW = Wheel.Internals.deltaV / Wheel.radius;
        Wheel.Internals.torqueI = Wheel.inertia * Wheel.Internals.deltaW / Time.deltaTime;
        // For a grounded, adherent wheel whose net torque would overshoot the torque that matches
        // ground speed, the spin change is capped at that torque. The forward tire force is
        // rewritten to the matching value, which ApplyTireForce then applies.
        if (Wheel.grounded && Wheel.Internals.isAdherent && Mathf.Sign(Wheel.Internals.resultTorque) == Mathf.Sign(Wheel.Internals.torqueI) && Mathf.Abs(Wheel.Internals.resultTorque) > Mathf.Abs(Wheel.Internals.torqueI))
        {
            Wheel.tireForce.y = (Wheel.axleTorque - Wheel.Internals.torqueI) / Wheel.radius;
            Wheel.Internals.resultTorque = Wheel.Internals.torqueI;
        }
        float angularAcceleration = Wheel.Internals.resultTorque / Wheel.inertia;
        Wheel.angularVelocity = Wheel.angularVelocity + angularAcceleration * Time.deltaTime;
        // A brake that outweighs feedback and would push spin further the same way stops the wheel
        // instead; Mathf.Sign treats zero as positive.
        if (Wheel.isBraking && Mathf.Abs(Wheel.axleTorque) > Mathf.Abs(Wheel.feedbackTorque) && Mathf.Sign(Wheel.angularVelocity) == Mathf.Sign(angularAcceleration))
            Wheel.angularVelocity = 0.0f;
        // Runs after the brake stop, so the clamp holds on every path.
        Wheel.angularVelocity = Mathf.Clamp(Wheel.angularVelocity, -maxAngularVelocity, maxAngularVelocity);
    }

    /// <summary>
    /// Integrates effectiveTorque, which the force-based slip methods may have lowered while
    /// braking. It has no adherence cap, and it stores the net torque for telemetry.
    /// </summary>
    public virtual void CalculateWheelSpin_1(WheelData1 Wheel)
    {
        Wheel.feedbackTorque = Wheel.tireForce.y * Wheel.radius;
        float resultTorque = Wheel.effectiveTorque - Wheel.feedbackTorque;
        float angularAcceleration = resultTorque / Wheel.inertia;
        Wheel.angularVelocity = Wheel.angularVelocity + angularAcceleration * Time.deltaTime;
        if (Wheel.isBraking && Mathf.Abs(Wheel.axleTorque) > Mathf.Abs(Wheel.feedbackTorque) && Mathf.Sign(Wheel.angularVelocity) == Mathf.Sign(angularAcceleration))
            Wheel.angularVelocity = 0.0f;
        Wheel.angularVelocity = Mathf.Clamp(Wheel.angularVelocity, -maxAngularVelocity, maxAngularVelocity);
        Wheel.Internals.resultTorque = resultTorque;
    }

    public virtual void ApplyTireForce(WheelData1 Wheel, int wheelCount)
    {
        // Local x is sideways and y is forward; the opposite force goes to a non-kinematic body
        // under the contact.
        Vector3 tireForce = Wheel.Hit.forwardDir * Wheel.tireForce.y + Wheel.Hit.sidewaysDir * Wheel.tireForce.x;
        rigidbody.AddForceAtPosition(tireForce, Wheel.Hit.point);
        if (Wheel.Hit.collider.attachedRigidbody && !Wheel.Hit.collider.attachedRigidbody.isKinematic)
            Wheel.Hit.collider.attachedRigidbody.AddForceAtPosition(-tireForce, Wheel.Hit.point);
    }

    /// <summary>
    /// The slip at which the linear force slip·load·K reaches load·mu; for example, K 10 and mu 1.2
    /// give 0.12.
    /// </summary>
    public virtual float GetStiffnessLimitK(float K, float mu)
    {
        return mu / K;
    }

    /// <summary>
    /// Linear below that slip and saturated at ±load·mu above it. For example, load 3000 and K 10
    /// give 1500 at slip 0.05, and 3600 (mu 1.2) at slip 0.2.
    /// </summary>
    public virtual float EvaluateForceK(float slip, float load, float K, float mu)
    {
        float absSlip = Mathf.Abs(slip);
        float stiffnessLimitK = GetStiffnessLimitK(K, mu);
        return absSlip >= stiffnessLimitK ? load * mu * Mathf.Sign(slip) : slip * load * K;
    }

    public virtual float CalculateSlipK(float force, float load, float K)
    {
        // The inverse of CalculateForceK; a zero load or K divides by zero and gives an infinite
        // or NaN result.
        return force / (load * K);
    }

    public virtual float CalculateForceK(float slip, float load, float K)
    {
        return slip * load * K;
    }

    /// <summary>
    /// Gives max at zero load and exactly 1 at opLoad, since exp(log(q)) = q makes min + (1 − min).
    /// For example, min 0.8, max 1.4 and opLoad 4000 give about 0.867 at load 8000. The log needs
    /// (1 − min)/(max − min) &gt; 0.
    /// </summary>
    public virtual float LoadSensitivityMu(float min, float max, float load, float opLoad)
    {
        float exponent = Mathf.Log((1f - min) / (max - min));
        return min + (max - min) * Mathf.Exp(exponent * load / opLoad);
    }

    /// <summary>
    /// A vector outside the ellipse with x semi-axis a and y semi-axis b is shortened along its own
    /// direction to the ellipse radius a·b / √(b²cos² + a²sin²). For example, a 2, b 1 and (3,0)
    /// give (2,0). The zero vector never enters the branch.
    /// </summary>
    public virtual Vector2 ClampMagnitudeEllipse(Vector2 v, float a, float b)
    {
        float x = v.x / a;
        float y = v.y / b;
        if (x * x + y * y > 1.0f)
        {
            float magnitude = v.magnitude;
            float scaledX = b * v.x / magnitude;
            float scaledY = a * v.y / magnitude;
            v = Vector2.ClampMagnitude(v, a * b / Mathf.Sqrt(scaledX * scaledX + scaledY * scaledY));
        }
        return v;
    }

    public virtual void FixedUpdateDebug()
    {
        // The first step measures against a zero starting velocity. Holding Keypad8 pushes the
        // body forward with 3000 each physics step.
        m_acceleration = (rigidbody.velocity - m_lastVelocity) / Time.deltaTime;
        m_lastVelocity = rigidbody.velocity;
        if (Input.GetKey(KeyCode.Keypad8))
            rigidbody.AddForce(transform.forward * 3000f);
    }

    public virtual void OnGUI()
    {
        if (!showTelemetry)
            return;
        float speed = rigidbody.velocity.magnitude;
        // 3.6 turns m/s into km/h and 2.237 into mph; accelerations are shown in g using the size
        // of gravity's y.
        string text = string.Format("Speed:{0,6:0.00} m/s {1,5:0.0} km/h {2,5:0.0} mph\n", speed, speed * 3.6f, speed * 2.237f);
        float gravity = -Physics.gravity.y;
        Vector3 localAcceleration = transform.InverseTransformDirection(m_acceleration);
        text += string.Format("Accel long: {0,4:0.00}g\nAccel lat:  {1,4:0.00}g\n\n", Mathf.Abs(localAcceleration.z) / gravity, Mathf.Abs(localAcceleration.x) / gravity);
        foreach (WheelData1 Wheel in m_Wheels)
            text += GetDebugInfoStr(Wheel) + "\n";
        int boxHeight = 150;
        // The box is 150 pixels high, 8 pixels above the bottom of the screen.
        int boxTop = Screen.height - boxHeight - 8;
        GUI.Box(new Rect(8f, boxTop, 600f, boxHeight), "Telemetry");
        GUI.Label(new Rect(16f, boxTop + 20, 600f, 255f), text, TextStyle);
    }

    /// <summary>
    /// Airborne wheels show fewer fields. RPM and the torque on the grounded line are clamped to
    /// ±9999 so the columns keep their width; for example, 10 rad/s shows as 95.
    /// </summary>
    public virtual string GetDebugInfoStr(WheelData1 Wheel)
    {
        string str = null;
        if (Wheel.grounded)
            str = string.Format("{0} RPM:{1,5:0.} S:{2,5:0.00} T:{4,5:0.}{5} Tw:{6,7:0.0} DBG1:{7,7:0.0} DBG2:{8,7:0.0}   FS:{9,6:0.0} SS:{10,6:0.0}", Wheel.WheelCol.gameObject.name, Mathf.Clamp(Wheel.angularVelocity * Rad2Rpm, -9999f, 9999f), Wheel.suspensionTravel, Wheel.downForce, Mathf.Abs(Wheel.axleTorque), Wheel.isBraking ? "b" : " ", Mathf.Clamp(Wheel.Internals.resultTorque, -9999f, 9999f), Wheel.Internals.debug1, Wheel.Internals.debug2, Wheel.tireSlipN.y, Wheel.tireSlipN.x);
        else
            str = string.Format("{0} RPM:{1,5:0.} S:{2,5:0.00} T:{4,5:0.}{5} Tw:{6,7:0.0}", Wheel.WheelCol.gameObject.name, Mathf.Clamp(Wheel.angularVelocity * Rad2Rpm, -9999f, 9999f), Wheel.suspensionTravel, Wheel.downForce, Mathf.Abs(Wheel.axleTorque), Wheel.isBraking ? "b" : " ", Wheel.Internals.resultTorque);
        return str;
    }

    public virtual void DrawDebugLines()
    {
        DrawCrossMark(rigidbody.worldCenterOfMass, transform, Color.white);
        // An even share of mass per wheel makes loadRatio 1 when a wheel carries exactly its
        // share; for example, mass 1000 on 4 wheels with a hit force of 4905 gives 2.
        float massPerWheel = rigidbody.mass / m_Wheels.Length;
        foreach (WheelData1 Wheel in m_Wheels)
            DrawDebugInfo(Wheel, massPerWheel);
    }

    public virtual void DrawCollision(Collision collision)
    {
        // Marks only contacts where neither collider is a WheelCollider, so body hits show apart
        // from wheel contact.
        foreach (ContactPoint contact in collision.contacts)
        {
            if (!(contact.thisCollider is WheelCollider) && !(contact.otherCollider is WheelCollider))
                Debug.DrawRay(contact.point, contact.normal * debugLineUnit, Color.yellow * 0.75f);
        }
    }

    public virtual void DrawDebugInfo(WheelData1 Wheel, float massPerWheel)
    {
        Vector3 contactPoint = Wheel.Hit.point;
        RaycastHit raycastHit;
        // A raycast hit moves the rays' origin to the ground under the collider; otherwise the
        // stored contact point is used.
        if (Physics.Raycast(Wheel.WheelCol.transform.position, -Wheel.WheelCol.transform.up, out raycastHit, (Wheel.WheelCol.suspensionDistance + Wheel.WheelCol.radius) * Wheel.WheelCol.transform.lossyScale.y))
            contactPoint = raycastHit.point;
        if (!Wheel.grounded)
            return;
        if (debugLocalFrame)
        {
            Debug.DrawRay(contactPoint, Wheel.Hit.forwardDir * debugLineUnit, Color.blue);
            Debug.DrawRay(contactPoint, Wheel.Hit.sidewaysDir * debugLineUnit, Color.red);
        }
        if (debugVelocity)
        {
            Debug.DrawRay(contactPoint, Lin2Log(Wheel.Hit.forwardDir * Wheel.Internals.tireSlip.y + Wheel.Hit.sidewaysDir * Wheel.Internals.tireSlip.x) * debugLineUnit, ColorA(Color.magenta, 0.7f));
        }
        if (debugSlip)
            Debug.DrawRay(contactPoint, Lin2Log(Wheel.Hit.forwardDir * Wheel.tireSlip.y + Wheel.Hit.sidewaysDir * Wheel.tireSlip.x) * debugLineUnit, ColorA(Color.cyan, 0.7f));
        if (debugDownForce)
        {
            // The longer of the white load ray and the gray unit ray is drawn first.
            float loadRatio = Wheel.Hit.force / -Physics.gravity.y / massPerWheel;
            if (loadRatio > 1.0f)
            {
                Debug.DrawRay(contactPoint, Wheel.Hit.normal * loadRatio * debugLineUnit, Color.white);
                Debug.DrawRay(contactPoint, Wheel.Hit.normal * debugLineUnit, Color.gray);
            }
            else
            {
                Debug.DrawRay(contactPoint, Wheel.Hit.normal * debugLineUnit, Color.gray);
                Debug.DrawRay(contactPoint, Wheel.Hit.normal * loadRatio * debugLineUnit, Color.white);
            }
        }
        if (debugSurfaceForce)
            Debug.DrawRay(contactPoint, Lin2Log(Wheel.surfaceForce) * debugLineUnit * debugForceLineUnit, Color.Lerp(Color.green, Color.black, 0.6f));
        if (!debugTireForce)
            return;
        // Dimmer green means the combined slip is within the ellipse, and full green means it is
        // beyond.
        Debug.DrawRay(contactPoint, Lin2Log(Wheel.Hit.forwardDir * Wheel.tireForce.y + Wheel.Hit.sidewaysDir * Wheel.tireForce.x) * debugLineUnit * debugForceLineUnit, Wheel.slipRatioN <= 1.0f ? Color.green * 0.7f : Color.green);
    }

    public static void DrawCrossMark(Vector3 pos, Transform T, Color col)
    {
        Vector3 forward = T.forward * 0.05f;
        Vector3 up = T.up * 0.05f;
        Vector3 right = T.right * 0.05f;
        Debug.DrawLine(pos - forward, pos + forward, col);
        Debug.DrawLine(pos - up, pos + up, col);
        Debug.DrawLine(pos - right, pos + right, col);
    }

    public static Color ColorA(Color col, float alpha)
    {
        return new Color(col.r, col.g, col.b, alpha);
    }

    public static float Lin2Log(float value)
    {
        // A log scale that keeps the sign: log(1 + |x|), so 100 maps to about 4.6 and 0 to 0.
        return Mathf.Log(Mathf.Abs(value) + 1f) * Mathf.Sign(value);
    }

    public static Vector3 Lin2Log(Vector3 value)
    {
        // Keeps the direction and compresses only the length; a zero vector stays zero.
        return value.normalized * Lin2Log(value.magnitude);
    }

    public virtual void OnCollisionEnter(Collision collision)
    {
        // Enter and stay both draw, so contact rays show for every physics step of a touch.
        DrawCollision(collision);
    }

    public virtual void OnCollisionStay(Collision collision)
    {
        DrawCollision(collision);
    }
}
