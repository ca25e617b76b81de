/*
 * Records per-wheel tire and torque telemetry from a NinjaController into a GUIDataTool graph
 * window, and draws small real-time slip and friction-curve canvases for the same wheel. One of
 * four programs, chosen by m_program, decides which channels SetupData_PRGn declares and which
 * RecordData_PRGn samples on each FixedUpdate while recording is on. SetupProgram, StartRecording,
 * SwitchProgram and FixedUpdate share m_program, m_lastProg, m_timeStart and the recording flag,
 * so a program must be set up before it records. Update reads the keyboard to open the window,
 * cycle programs, start or stop recording, toggle graphs and pan or zoom the data tool's
 * displayRect. The real-time canvases are rebuilt whenever the controller's friction curves stop
 * matching the cached ones, then overlaid each physics step and drawn in OnGUI.
 */
using UnityEngine;
using System;

[ Serializable]
[RequireComponent(typeof(NinjaController))]
[RequireComponent(typeof(GUIDataTool))]
public class NinjaTelemetry : MonoBehaviour
{
  /// <summary>
  /// FixedUpdate redraws only when m_redrawCount % redrawInterval == 0, so 10 means every tenth
  /// physics step; it must be positive because it is used as a modulo divisor.
  /// </summary>
  public int            redrawInterval=10;
  /// <summary>
  /// Passed to GetWheelData by every setup, record and real-time method, so all graphs describe
  /// this one wheel.
  /// </summary>
  public int            wheelIndex=1;
  /// <summary>
  /// Used only by SetupProgram, and only when the program actually changes; StartRecording on the
  /// same program keeps the user's pan and zoom.
  /// </summary>
  public bool           resetGraphScaleOnStart=true;
  /// <summary>
  /// Width of the initial time window; values of 0.1 or less leave the x range untouched.
  /// </summary>
  public float          startGraphWidth=10;
  /// <summary>
  /// Total initial vertical range, centred on zero: 15 gives -7.5 to 7.5; values of 0.1 or less
  /// leave the y range untouched.
  /// </summary>
  public float          startGraphHeight=15;

  NinjaController       m_Controller;
  GUIDataTool           m_DataTool;
  /// <summary>
  /// Zero-based index into the four programs; program 0 runs SetupData_PRG1 and RecordData_PRG1,
  /// and the caption shows it as PRG 1.
  /// </summary>
  int                   m_program  = 0;
  bool                  m_bRecording = false;
  /// <summary>
  /// Set from Time.fixedTime in StartRecording; the record methods subtract it from Time.time so
  /// the first sample of a recording lands near t = 0.
  /// </summary>
  float                 m_timeStart  = 0;
  /// <summary>
  /// Counts physics steps for the redraw interval; it keeps counting while not recording and is
  /// reset to 0 when a recording starts.
  /// </summary>
  int                   m_redrawCount= 0;
  /// <summary>
  /// Starts true, so the first SwitchWindowMode that opens the window flips it to false and uses
  /// the small layout.
  /// </summary>
  bool                  m_bShowFullScreenGraph=true;
  /// <summary>
  /// -1 matches no program, so the next SetupProgram call always deletes and rebuilds the graphs.
  /// </summary>
  int                   m_lastProg = -1;

  /// <summary>
  /// Gates both the per-step canvas updates in FixedUpdate and their drawing in OnGUI; the
  /// full-screen layout turns it off.
  /// </summary>
  bool                  m_showRealTimeGraphs = true;
  /// <summary>
  /// Null until InitTelemetry runs from the first UpdateTelemetryGraphs, which is why OnGUI checks
  /// them.
  /// </summary>
  GUICanvasJS           m_graphSlip, m_graphForwardCurve, m_graphSidewaysCurve;
  /// <summary>
  /// Lower bound on the slip range of the two curve canvases.
  /// </summary>
  const float           GRAPHCURVESLIP  = 2.0f;
  /// <summary>
  /// Also used as the height of the square slip canvas, plus one pixel.
  /// </summary>
  const int             GRAPHSWIDTH  = 250;
  const int             GRAPHSHEIGHT = 100;

  [NonSerialized]
  static int            s_programCount = 4;
  /// <summary>
  /// Holds the two-argument Evaluate of the curve being drawn, because GraphCurveHelper must offer
  /// the canvas a one-argument function.
  /// </summary>
  Func<float, float, float> m_func;
  /// <summary>
  /// Instances built from the controller's curves at the last rebuild; UpdateTelemetryGraphs
  /// compares against them to detect edits.
  /// </summary>
  FrictionCurve         m_ForwardCurve = null, m_SidewaysCurve = null;

  /////////////////////////////////////////////////////////////////////////////
  float GraphCurveHelper (float x)
  {
    // Evaluates whichever curve SetupTelemetryCurve assigned last, with the first argument fixed
    // at 1, the same value InitTelemetry uses for U, M and P.
    return m_func (1,x);
  }

  /////////////////////////////////////////////////////////////////////////////

  public virtual string SetupData_PRG1 ()
  {
    // Each SetupGraphInfo id must match an AddValue id in RecordData_PRG1, or those samples have
    // no declared graph; force values are scaled by 0.001 and share the axis with slips and
    // speeds.
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.SetGraphInfo (11, "Downforce * 0.001", Color.blue);
    m_DataTool.SetGraphInfo (12, "Orig. force limit * 0.001", Color.red*0.4f, true , 1,6);
    m_DataTool.SetGraphInfo (13, "Force limit * 0.001", Color.red*0.4f, true);
    m_DataTool.SetGraphInfo (20, "Normalized 1", Color.gray*0.5f, 2, 5);
    m_DataTool.SetGraphInfo (21, "Normalized Slip", Color.gray);
    m_DataTool.SetGraphInfo ( 0, "Ground speed", Color.yellow);
    m_DataTool.SetGraphInfo ( 1, "Angular velocity (out) * r", Color.Lerp (Color.blue, Color.white, 0.5f));
    m_DataTool.SetGraphInfo ( 2, "Slip", Color.cyan);
    m_DataTool.SetGraphInfo (15, "forceI * 0.001", Color.Lerp (Color.red, Color.white, 0.5f), 1,6);
    m_DataTool.SetGraphInfo (16, "FY0 * 0.001", Color.Lerp (Color.red, Color.white, 0.5f), 2,5);
    m_DataTool.SetGraphInfo (10, "Slip based force * 0.001", Color.green*0.5f*0.8f, 1,6);
    m_DataTool.SetGraphInfo ( 4, "Axle Force * 0.001", Color.green*0.5f);
    m_DataTool.SetGraphInfo ( 3, "Tire Force * 0.001", Color.green);

    // The returned text becomes the caption after the program number.
    return W.WheelCol.gameObject.name + ": Forward tire data";
  }

  public virtual float RecordData_PRG1 ()
  {
    // Also returned, so FixedUpdate can scroll the view to keep the newest sample visible.
    float t = Time.time-m_timeStart;
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.AddValue (11, t, W.downForce * 0.001f);
    m_DataTool.AddValue (12, t, W.Internals.origForceLimit * 0.001f);
    m_DataTool.AddValue (13, t, W.Internals.FYlimit * 0.001f);
    // A constant reference line at 1 against which the normalized slip on channel 21 is read.
    m_DataTool.AddValue (20, t, 1);
    m_DataTool.AddValue (21, t, W.slipRatioN);
    // Ground speed is the wheel velocity projected on the hit's forward direction; velocity
    // (3,0,4) with forward (0,0,1) gives 4.
    m_DataTool.AddValue ( 0, t, Vector3.Dot (W.Hit.forwardDir, W.wheelVelocity));
    // Angular velocity times radius gives surface speed comparable to ground speed, e.g. 20 × 0.35
    // = 7; this program uses the out value while the others use the in value.
    m_DataTool.AddValue ( 1, t, W.outAngularVelocity * W.radius);
    m_DataTool.AddValue ( 2, t, W.tireSlip.y);
    m_DataTool.AddValue (15, t, W.Internals.forceI * 0.001f);
    m_DataTool.AddValue (16, t, W.Internals.FY0    * 0.001f);
    m_DataTool.AddValue (10, t, W.Internals.origTireForce*0.001f);
    m_DataTool.AddValue ( 4, t, W.axleForce*0.001f);
    m_DataTool.AddValue ( 3, t, W.tireForce.y*0.001f);
    return t;
  }

  public virtual string SetupData_PRG2 ()
  {
    // Reuses ids that PRG1 gives other meanings, for example 10 and 11; this is safe because
    // SetupProgram deletes all graphs whenever the program changes.
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.SetGraphInfo( 0, "Ground speed", Color.yellow);
    m_DataTool.SetGraphInfo( 1, "Angular velocity (in) * r", Color.Lerp (Color.blue, Color.white, 0.5f));
    m_DataTool.SetGraphInfo( 4, "Cone force limit * 0.001", Color.red*0.4f,      true);
    m_DataTool.SetGraphInfo( 3, "Cone force limit (orig)", Color.red*0.4f,       true, 1, 6);
    m_DataTool.SetGraphInfo(10, "Axle force * 0.001", Color.green*0.5f);
    m_DataTool.SetGraphInfo( 5, "Slip Y", Color.cyan, 2, 5);
    m_DataTool.SetGraphInfo(15, "forceI * 0.001", Color.Lerp (Color.red, Color.white, 0.5f), 1, 6);
    m_DataTool.SetGraphInfo(11, "FY0 (axle + inertia) * 0.001", Color.Lerp (Color.red, Color.white, 0.5f), 2, 5);
    m_DataTool.SetGraphInfo(12, "Original force Y * 0.001", Color.green*0.5f*0.8f, 1, 6);
    m_DataTool.SetGraphInfo(13, "Tire force Y * 0.001", Color.green);

    return W.WheelCol.gameObject.name + ": Longitudinal slip and force analysis";
  }

  public virtual float RecordData_PRG2 ()
  {
    float t = Time.time-m_timeStart;
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.AddValue (0, t, Vector3.Dot (W.Hit.forwardDir, W.wheelVelocity));
    m_DataTool.AddValue (1, t, W.inAngularVelocity * W.radius);
    m_DataTool.AddValue (3, t, W.Internals.origForceLimit * 0.001f);
    m_DataTool.AddValue (4, t, W.Internals.FYlimit * 0.001f);
    m_DataTool.AddValue (5, t, W.tireSlip.y);
    m_DataTool.AddValue (15,t, W.Internals.forceI * 0.001f);
    m_DataTool.AddValue (10,t, W.axleForce    * 0.001f);
    m_DataTool.AddValue (11,t, W.Internals.FY0    * 0.001f);
    m_DataTool.AddValue (12,t, W.Internals.origTireForce  * 0.001f);
    m_DataTool.AddValue (13,t, W.tireForce.y  * 0.001f);
    return t;
  }

  public virtual string SetupData_PRG3 ()
  {
    // Groups ids by decade: 0 to 4 speeds and slips, 10s tire forces, 20s limits, 30s axle and
    // inertia forces, 40 deltaV unscaled.
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.SetGraphInfo( 0, "Downforce * 0.001", Color.blue);
    m_DataTool.SetGraphInfo( 1, "Ground speed", Color.yellow);
    m_DataTool.SetGraphInfo( 2, "Angular velocity (in) * r", Color.Lerp (Color.blue, Color.white, 0.5f));
    m_DataTool.SetGraphInfo( 3, "Slip X", Color.cyan*0.5f);
    m_DataTool.SetGraphInfo( 4, "Slip Y", Color.cyan);

    m_DataTool.SetGraphInfo(20, "Tire force limit (original)", Color.red*0.5f, true, 1, 5);
    m_DataTool.SetGraphInfo(21, "Tire force limit * 0.001", Color.red*0.5f, true);
    m_DataTool.SetGraphInfo(30, "Axle force * 0.001", Color.green*0.5f);
    m_DataTool.SetGraphInfo(31, "Inertia force * 0.001", Color.Lerp (Color.green, Color.red, 0.5f), 2, 5);
    m_DataTool.SetGraphInfo(32, "FY0 (axle + inertia) * 0.001", Color.Lerp (Color.red, Color.white, 0.5f), 2, 5);

    m_DataTool.SetGraphInfo(11, "Force Max X", Color.Lerp (Color.green, Color.red, 0.5f)*0.8f, true, 1, 6);
    m_DataTool.SetGraphInfo(12, "Force Y original", Color.green*0.5f*0.8f, 1, 6);
    m_DataTool.SetGraphInfo(13, "Force X", Color.Lerp (Color.green, Color.red, 0.5f));
    m_DataTool.SetGraphInfo(14, "Force Y", Color.green);

    m_DataTool.SetGraphInfo(40, "DeltaV (pure slip Y)", Color.magenta, false);

    return W.WheelCol.gameObject.name + ": slip & force magnitudes and limits";
  }

  public virtual float RecordData_PRG3 ()
  {
    float t = Time.time-m_timeStart;
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.AddValue ( 0, t, W.downForce * 0.001f);
    m_DataTool.AddValue ( 1, t, Vector3.Dot (W.Hit.forwardDir, W.wheelVelocity));
    m_DataTool.AddValue ( 2, t, W.inAngularVelocity * W.radius);
    // Slip x and force x are the sideways components and y the forward ones, matching how
    // UpdateTelemetryGraphs feeds the sideways and forward curves.
    m_DataTool.AddValue ( 3, t, W.tireSlip.x);
    m_DataTool.AddValue ( 4, t, W.tireSlip.y);

    m_DataTool.AddValue (11, t, W.Internals.FMx      * 0.001f);
    m_DataTool.AddValue (12, t, W.Internals.origTireForce* 0.001f);
    m_DataTool.AddValue (13, t, W.tireForce.x  * 0.001f);
    m_DataTool.AddValue (14, t, W.tireForce.y  * 0.001f);

    m_DataTool.AddValue (20, t, W.Internals.origForceLimit  * 0.001f);
    m_DataTool.AddValue (21, t, W.Internals.FYlimit   * 0.001f);
    m_DataTool.AddValue (30, t, W.axleForce    * 0.001f);
    m_DataTool.AddValue (31, t, W.Internals.forceI     * 0.001f);
    m_DataTool.AddValue (32, t, W.Internals.FY0    * 0.001f);

    m_DataTool.AddValue (40, t, W.Internals.deltaV);
    return t;
  }

  ///////////////////////////////////////////////////////////////////////////
  /// Torque and angular velocities

  public virtual string SetupData_PRG4 ()
  {
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.SetGraphInfo( 0, "Downforce * 0.001", Color.blue);
    m_DataTool.SetGraphInfo( 1, "Ground speed", Color.yellow);
    m_DataTool.SetGraphInfo( 2, "Angular velocity (in) * r", Color.Lerp (Color.blue, Color.white, 0.5f));
    m_DataTool.SetGraphInfo( 4, "Slip Y", Color.cyan);

    m_DataTool.SetGraphInfo(20, "Drive torque * 0.01", Color.Lerp (Color.red, Color.white, 0.5f));
    m_DataTool.SetGraphInfo(21, "Brake torque * 0.01", Color.Lerp (Color.red, Color.white, 0.5f)*0.8f, 1,5);
    m_DataTool.SetGraphInfo(22, "Axle torque * 0.01", Color.green*0.5f);
    m_DataTool.SetGraphInfo(23, "Is Brake Torque", Color.Lerp (Color.green, Color.red, 0.5f), 1,5);
    m_DataTool.SetGraphInfo(30, "Feedback Torque * 0.01", Color.green);
    m_DataTool.SetGraphInfo(31, "Wheel result torque * 0.01", Color.Lerp (Color.green, Color.red, 0.5f));

    m_DataTool.SetGraphInfo(40, "Wheel.angularVelocity != 0.0", Color.white, 2,5);
    m_DataTool.SetGraphInfo(41, "Sign(angularVelocity)", Color.white, 1,3);
    m_DataTool.SetGraphInfo(42, "Sign(Vy)", Color.gray, 1,5);
    m_DataTool.SetGraphInfo(43, "Debug2", Color.magenta*0.4f, 2,3);

    return W.WheelCol.gameObject.name + ": Torque Analysys";
  }

  public virtual float RecordData_PRG4 ()
  {
    float t = Time.time-m_timeStart;
    WheelData W = m_Controller.GetWheelData (wheelIndex);
    m_DataTool.AddValue ( 0, t, W.downForce * 0.001f);
    // Ground speed here comes from localWheelVelocity.y instead of projecting the velocity on the
    // hit's forward direction as the other programs do.
    m_DataTool.AddValue ( 1, t, W.localWheelVelocity.y);
    m_DataTool.AddValue ( 2, t, W.inAngularVelocity * W.radius);
    m_DataTool.AddValue ( 4, t, W.tireSlip.y);

    // Torques are scaled by 0.01 instead of 0.001 so they reach a size comparable to the other
    // channels.
    m_DataTool.AddValue (20, t, W.Internals.driveTorque  * 0.01f);
    m_DataTool.AddValue (21, t, W.Internals.brakeTorque  * 0.01f);
    m_DataTool.AddValue (22, t, W.axleTorque  * 0.01f);
    // The braking flag is plotted as 0 or 1.
    m_DataTool.AddValue (23, t, W.isBraking ? 1:0);
    m_DataTool.AddValue (30, t, W.feedbackTorque  * 0.01f);
    m_DataTool.AddValue (31, t, W.Internals.resultTorque * 0.01f);

    // 1 while the in angular velocity is not approximately zero, so the step shows when the wheel
    // starts or stops turning.
    m_DataTool.AddValue (40, t, !Mathf.Approximately(W.inAngularVelocity,0) ? 1:0);
    // Signs are multiplied by 1.1 and 1.2 so these ±1 steps do not overlap each other or channel
    // 40's 1; Unity's Mathf.Sign returns 1 for zero, so a resting wheel plots 1.1.
    m_DataTool.AddValue (41, t, Mathf.Sign ( W.inAngularVelocity)*1.1f);
    m_DataTool.AddValue (42, t, Mathf.Sign ( W.localWheelVelocity.y)*1.2f);
    m_DataTool.AddValue (43, t, W.Internals.debug2);
    return t;
  }

  /////////////////////////////////////////////////////////////////////////////

  public virtual void OnEnable ()
  {
    // Both components are guaranteed by the RequireComponent attributes on the class.
    m_Controller = GetComponent(typeof(NinjaController)) as NinjaController;
    m_DataTool   = GetComponent(typeof(GUIDataTool)) as GUIDataTool;
    // Resetting this makes every enable rebuild the current program's graphs from scratch.
    m_lastProg   = -1;
    SetupProgram (m_program);  // Setup the very first telemetry program
  }

  public virtual void Update ()
  {
    // Modifier state is read once per frame and selects which meaning the digit keys have.
    bool bCtrl  = Input.GetKey (KeyCode.LeftControl)  || Input.GetKey (KeyCode.RightControl) ;
    bool bShift = Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift) ;
    bool bAlt   = Input.GetKey (KeyCode.LeftAlt)   || Input.GetKey (KeyCode.RightAlt) ;
    bool bAny    = bCtrl || bShift || bAlt;
    // The plain digit commands require no modifier, so Shift+7, Shift+9 or Shift+0 only toggle a
    // graph and never also fire these.
    if (!bAny && Input.GetKeyDown (KeyCode.Alpha7))   SwitchWindowMode ();
    if (!bAny && Input.GetKeyDown (KeyCode.Alpha9))   SwitchProgram ();
    if (!bAny && Input.GetKeyDown (KeyCode.Alpha0))   { if (m_bRecording) StopRecording(); else StartRecording(); }
  
    // Shift with 1 to 0 toggles graph ordinals 0 to 9; Alt does ordinals 10 to 19; other modifier
    // mixes toggle nothing.
    if (bShift && !bAlt && !bCtrl)
    {
      if( Input.GetKeyDown( KeyCode.Alpha1 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 0 );
      if( Input.GetKeyDown( KeyCode.Alpha2 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 1 );
      if( Input.GetKeyDown( KeyCode.Alpha3 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 2 );
      if( Input.GetKeyDown( KeyCode.Alpha4 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 3 );
      if( Input.GetKeyDown( KeyCode.Alpha5 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 4 );
      if( Input.GetKeyDown( KeyCode.Alpha6 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 5 );
      if( Input.GetKeyDown( KeyCode.Alpha7 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 6 );
      if( Input.GetKeyDown( KeyCode.Alpha8 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 7 );
      if( Input.GetKeyDown( KeyCode.Alpha9 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 8 );
      if( Input.GetKeyDown( KeyCode.Alpha0 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 9 );
    }

    if (bAlt && !bShift && !bCtrl)
    {
      if( Input.GetKeyDown( KeyCode.Alpha1 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 10 );
      if( Input.GetKeyDown( KeyCode.Alpha2 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 11 );
      if( Input.GetKeyDown( KeyCode.Alpha3 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 12 );
      if( Input.GetKeyDown( KeyCode.Alpha4 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 13 );
      if( Input.GetKeyDown( KeyCode.Alpha5 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 14 );
      if( Input.GetKeyDown( KeyCode.Alpha6 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 15 );
      if( Input.GetKeyDown( KeyCode.Alpha7 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 16 );
      if( Input.GetKeyDown( KeyCode.Alpha8 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 17 );
      if( Input.GetKeyDown( KeyCode.Alpha9 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 18 );
      if( Input.GetKeyDown( KeyCode.Alpha0 ) )	    m_DataTool.ToggleGraphVisibleByOrdinal( 19 );
    }
      


    // Held keys act every frame; with Ctrl or Shift the view narrows by 3% per frame down to a
    // width of 0.1, otherwise it pans right by a thirtieth of the width, e.g. 0.33 for width 10.
    if( m_DataTool.enabled && Input.GetKey( KeyCode.KeypadPlus ) )
    {
      if (bCtrl || bShift)
        m_DataTool.displayRect.width  = Mathf.Max (m_DataTool.displayRect.width*0.97f, 0.1f);
      else
        m_DataTool.displayRect.x      += m_DataTool.displayRect.width / 30;
      m_DataTool.Redraw ();
    }   
    // With Ctrl or Shift the view widens by 3% per frame; otherwise it pans left, clamped so x
    // never drops below 0.
    if( m_DataTool.enabled && Input.GetKey( KeyCode.KeypadMinus ) )
    {
      if (bCtrl || bShift)
        m_DataTool.displayRect.width  *= 1.03f;
      else
        m_DataTool.displayRect.x      = Mathf.Max (m_DataTool.displayRect.x - m_DataTool.displayRect.width / 30, 0);
      m_DataTool.Redraw ();
    }   

    if( m_DataTool.enabled && Input.GetKey( KeyCode.KeypadMultiply ) )
    { 
      // Vertical zoom-in shrinks each edge by 2% of the height and stops once the height is 0.2 or
      // less; a plain key scrolls by a sixtieth of the height.
      if (bCtrl || bShift)
      {
        if (m_DataTool.displayRect.height > 0.2f)
        {
          float d             = m_DataTool.displayRect.height * 0.02f;
          m_DataTool.displayRect.yMin      += d;  // This will also make the view a bit lower, since yMax stays ...
          m_DataTool.displayRect.yMax      -= d;  // ...the same for this field, and the zero line get closer to yMin
        }
      }
      else
        m_DataTool.displayRect.y      += m_DataTool.displayRect.height / 60;
      m_DataTool.Redraw ();
    }   
    if( m_DataTool.enabled && Input.GetKey( KeyCode.KeypadDivide ) )
    { 
      // The inverse of the zoom above, growing each edge by 2% with no upper limit.
      if (bCtrl || bShift)
      {
        float d             = m_DataTool.displayRect.height * 0.02f;
        m_DataTool.displayRect.yMin      -= d;
        m_DataTool.displayRect.yMax      += d;
      }
      else
        m_DataTool.displayRect.y      -= m_DataTool.displayRect.height / 60;
      m_DataTool.Redraw ();
    }  

    // Each component of centerOfMass is divided by the matching local scale before TransformPoint,
    // which applies the scale again; scale (2,2,2) and centerOfMass (0,1,0) give (0,0.5,0) first.
    Vector3 CoM = Vector3.Scale (rigidbody.centerOfMass, new Vector3(1/transform.localScale.x, 1/transform.localScale.y, 1/transform.localScale.z));
    CoM = transform.TransformPoint (CoM);
    DebugDrawCrossMark (CoM, transform, Color.white);
  }

  public virtual void FixedUpdate ()
  {
    // Counted on every step, recording or not; StartRecording resets it so the interval is
    // measured from the start.
    m_redrawCount++;    
    if (m_bRecording)
    {
      float t=0;
      // An index outside 0 to 3 records nothing and leaves t at 0.
      switch (m_program)
      {
        case 0: t = RecordData_PRG1 (); break;
        case 1: t = RecordData_PRG2 (); break;
        case 2: t = RecordData_PRG3 (); break;
        case 3: t = RecordData_PRG4 (); break;
      }
      // If the newest time passes 90% of the visible width, the view shifts so it sits at that 90%
      // mark; x 0 and width 10 give a limit of 9, and t 9.5 moves x to 0.5.
      if (m_redrawCount % redrawInterval == 0)
      {
        float xendmax = m_DataTool.displayRect.x + m_DataTool.displayRect.width * 0.9f;
        if (t > xendmax) 
          m_DataTool.displayRect.x = t-m_DataTool.displayRect.width*0.9f;
          
        m_DataTool.Redraw();
      }
    }
    // Runs every physics step whether recording or not, so the canvases always show the current
    // slip.
    if (m_showRealTimeGraphs)
      UpdateTelemetryGraphs ();
  }

  public virtual void SetupProgram (int prg)
  {
    string S=null;
    // Only a change of program rebuilds graphs and may reset the range; the same program just
    // empties the recorded data, keeping graph definitions and the user's view.
    if (m_lastProg!=prg)
    {
      // Program change means we need new graphs and information, but also
      // reset display range
      m_DataTool.DeleteAllGraphs();
      if (resetGraphScaleOnStart)
      {
        // With width 10 the x range becomes 0 to 10 and with height 15 the y range becomes -7.5 to
        // 7.5.
        m_DataTool.displayRect.x = 0;
        if (startGraphWidth > 0.1f)
        {
          m_DataTool.displayRect.xMin = 0;
          m_DataTool.displayRect.xMax = startGraphWidth;
        }
        if (startGraphHeight > 0.1f)
        {
          m_DataTool.displayRect.yMin = -startGraphHeight*0.5f;
          m_DataTool.displayRect.yMax = +startGraphHeight*0.5f;
        }
      }
      // An index outside 0 to 3 leaves S null, and String.Format then prints nothing after the
      // program number.
      switch (prg)
      {
        case 0: S = SetupData_PRG1 ();  break;
        case 1: S = SetupData_PRG2 ();  break;
        case 2: S = SetupData_PRG3 ();  break;
        case 3: S = SetupData_PRG4 ();  break;
      }
    }
    else
    {
      m_DataTool.ClearAllGraphData();
    }
    m_lastProg=prg;
    m_DataTool.caption = String.Format ("PRG {0}  {1}", prg+1,S);
  }


  public virtual void StartRecording()
  {
    // m_program equals m_lastProg here unless something changed it, so this normally just clears
    // old samples and starts each recording empty.
    SetupProgram (m_program);
    m_bRecording  = true;
    // The time origin is set after setup so the first sample's t is measured from this step.
    m_timeStart   = Time.fixedTime;
    m_redrawCount = 0;
  }

  public virtual void StopRecording ()
  {
    // A stop without a recording is ignored, so no extra redraw happens.
    if (!m_bRecording)
      return;
    m_bRecording = false;
    // A final redraw shows samples added since the last interval redraw.
    m_DataTool.Redraw ();
  }

  public virtual void SwitchProgram ()
  {
    // Wraps 3 back to 0; if a recording is running it continues, now filling the new program's
    // channels.
    m_program++;
    if (m_program >= s_programCount)
      m_program = 0;
    SetupProgram( m_program);
  }

  public virtual void SwitchWindowMode ()
  {
    // A layout is chosen only when the window is being opened, alternating full-screen and small
    // on each opening; closing it changes no layout settings.
    if (!m_DataTool.enabled)
    {
      m_bShowFullScreenGraph = ! m_bShowFullScreenGraph;
      if (m_bShowFullScreenGraph)
      {
        m_DataTool.GuiPosX     = 8;
        m_DataTool.GuiPosY     = 8;
        m_DataTool.GuiWidth    = 1024;
        m_DataTool.GuiHeight   = 512;
        m_DataTool.GuiAlpha    = 0.95f;
        m_DataTool.showDotGrid = true;
        m_DataTool.showDotValues = true;
        // The full-screen graph hides the real-time canvases, and they stay hidden after closing
        // until the window is next opened in the small layout.
        m_showRealTimeGraphs = false;
      }
      else
      {
        m_DataTool.GuiPosX     = 300;
        m_DataTool.GuiPosY     = 8;
        m_DataTool.GuiWidth    = 512;
        m_DataTool.GuiHeight   = 256;
        m_DataTool.GuiAlpha    = 0.7f;
        m_DataTool.showDotGrid = false;
        m_DataTool.showDotValues = false;
        m_showRealTimeGraphs = true;
      }

    }
    m_DataTool.enabled = !m_DataTool.enabled;
  }

  ///////////////////////////////////////////////////////////////////////////
  /// Debug help

  public virtual void DebugDrawCrossMark (Vector3 pos, Transform T, Color col)
  {
    // Draws three lines of length 0.1 along the transform's axes, centred on pos, visible in the
    // scene view.
    Vector3 forward = T.forward * 0.05f;
    Vector3 up      = T.up * 0.05f;
    Vector3 right   = T.right * 0.05f;
    Debug.DrawLine (pos - forward, pos + forward, col);
    Debug.DrawLine (pos - up, pos + up, col);
    Debug.DrawLine (pos - right, pos + right, col);
  }

  ///////////////////////////////////////////////////////////////////////////
  /// Tire analysis

  
  public virtual void InitTelemetry ()
  {
    // Reads the M and P values of both curves with argument 1; the largest of the four sets the
    // slip canvas range.
    float MX = m_Controller.SidewaysFrictionCurve.M (1);
    float MY = m_Controller.ForwardFrictionCurve.M (1);
    float UX = m_Controller.SidewaysFrictionCurve.P (1);
    float UY = m_Controller.ForwardFrictionCurve.P (1);

    float max_uu = Mathf.Max (Mathf.Max (MX, MY), Mathf.Max (UX, UY));
    // Dividing by 0.8 leaves a margin, so the largest value sits at 80% of the half-range; a
    // maximum of 1.2 gives a canvas spanning -1.5 to 1.5 on both axes.
    max_uu/=0.8f;
    m_graphSlip               = new GUICanvasJS (GRAPHSWIDTH+1, GRAPHSWIDTH+1, -max_uu, -max_uu, max_uu*2, max_uu*2);
    SetupTelemetryEllipse (m_graphSlip, MX, MY, UX, UY);

    float  U  = m_Controller.SidewaysFrictionCurve.U (1);
    float  UL = m_Controller.ForwardFrictionCurve.U (1);
    float  MX2= m_Controller.SidewaysFrictionCurve.Evaluate (1, UX);
    float  MY2= m_Controller.ForwardFrictionCurve.Evaluate (1, UY);

    // The curve canvases span at least GRAPHCURVESLIP in slip, or twice the larger P; P values of
    // 0.6 and 1.3 give max(2, 2.6) = 2.6.
    float graphMaxSlip  = Mathf.Max (GRAPHCURVESLIP, Mathf.Max (UX*2, UY*2));
    float graphMaxForce = Mathf.Max (MX2, MY2);
    // Dividing by 0.9 leaves room above the higher curve value at P; both curve canvases share
    // these ranges so they can be compared directly.
    graphMaxForce/=0.9f;
    m_graphForwardCurve       = new GUICanvasJS (GRAPHSWIDTH, GRAPHSHEIGHT, graphMaxSlip, graphMaxForce);
    SetupTelemetryCurve (m_graphForwardCurve, m_Controller.ForwardFrictionCurve);

    m_graphSidewaysCurve      = new GUICanvasJS (GRAPHSWIDTH, GRAPHSHEIGHT, graphMaxSlip, graphMaxForce);
    SetupTelemetryCurve (m_graphSidewaysCurve, m_Controller.SidewaysFrictionCurve);
  }


  public virtual void SetupTelemetryEllipse (GUICanvasJS graph, float rx, float ry, float px, float py)
  {
    // Builds the static background once; Save stores it so each step can Restore it before drawing
    // the moving marks.
    graph.SetAlpha (0.5f);
    graph.Clear (Color.black);
    graph.SetAlpha (0.65f);
    graph.Grid (1,1, Color.green*0.25f);
    graph.DashedLine (0,1, 0,-1, 5, Color.green*0.5f);
    graph.DashedLine (-1,0, 1,0, 5, Color.green*0.5f);
    // Radii are enlarged by half a pixel in canvas units on each axis; the P-based ellipse is
    // drawn dimmer than the M-based one.
    graph.Ellipse (0, 0, px+graph.Pixels2CanvasX (1)*0.5f,  py+graph.Pixels2CanvasY (1)*0.5f, Color.green * 0.3f);
    graph.Ellipse (0, 0, rx+graph.Pixels2CanvasX (1)*0.5f,  ry+graph.Pixels2CanvasY (1)*0.5f, Color.green);
    graph.Save ();
  }

  public virtual void SetupTelemetryCurve (GUICanvasJS graph, FrictionCurve fc)
  {
    graph.SetAlpha (0.5f);
    graph.Clear (Color.black);
    graph.SetAlpha (0.65f);
    graph.Grid (1,1, Color.green*0.25f);
    float  U  = fc.U (1);
    float  M  = fc.M (1);
    float  P  = fc.P (1);

    // A horizontal dashed line at height U and a vertical one at M, plus a three-pixel circle at
    // the curve's value at P.
    graph.DashedLine (   0, U, graph.CanvasWidth (), U, 5, Color.green*0.5f);
    graph.DashedLine ( M,0,  M, graph.CanvasHeight (), 5, Color.green*0.5f);
    graph.Circumference (P, fc.Evaluate (1, P), graph.Pixels2CanvasX (3), Color.green*0.5f);
    // m_func must be set before Function samples GraphCurveHelper; after InitTelemetry it still
    // points at the sideways curve, the last one set up.
    m_func = fc.Evaluate;
    graph.Function (GraphCurveHelper, Color.green);
    graph.Save ();
  }

  public virtual void UpdateTelemetryEllipse (GUICanvasJS graph, float vx, float vy, float limx, float limy, Color col)
  {
    float crosssize = 0.08f;

    // Restoring the saved background first erases the previous step's marks.
    graph.Restore ();
    graph.LineH (vy, col*0.5f);
    graph.LineV (vx, col*0.5f);

    // Red-tinted crosses mark the y limits at the current x slip, and magenta-tinted crosses mark
    // the x limits at the current y slip.
    Color C2 = Color.Lerp (col, Color.red, 0.7f);
    DrawCross (graph, vx, +limy, C2);
    DrawCross (graph, vx, -limy, C2);
    C2 = Color.Lerp (col, Color.magenta, 0.7f);
    DrawCross (graph, -limx, vy, C2);
    DrawCross (graph, +limx, vy, C2);

    // The line from the origin to the cross shows the combined slip vector; ApplyChanges runs only
    // after all marks are drawn.
    graph.Line (0,0, vx,vy, col);
    DrawCross (graph, vx, vy, col);
    graph.ApplyChanges ();
  }


  public virtual void UpdateTelemetryCurve (GUICanvasJS graph, float sx, Color col)
  {
    graph.Restore ();
    // The marker is clamped half a pixel inside the canvas and folded to positive; with width 2.6
    // over 250 pixels, a slip of -3 becomes about 2.595.
    float  m = graph.CanvasWidth () - graph.Pixels2CanvasX (1)*0.5f;
    sx       = Mathf.Abs (Mathf.Clamp (sx, -m, m));
    graph.LineV (sx, col);
    graph.ApplyChanges ();
  }

  void DrawCross (GUICanvasJS graph, float px, float py, Color col)
  {
    // The arm length is five pixels measured on the x axis and used for both arms, so the vertical
    // arm differs in pixels when the two axis scales differ.
    float crosssize = graph.Pixels2CanvasX (5);
    graph.Line (px-crosssize, py, px+crosssize, py, col);
    graph.Line (px, py-crosssize, px, py+crosssize, col);
  }

  public virtual void UpdateTelemetryGraphs ()
  {
    WheelData W = m_Controller.GetWheelData (wheelIndex);

    // The canvases are rebuilt on the first call and whenever either controller curve no longer
    // Compares equal to its cached instance, so curve edits at run time update the graphs.
    if (m_ForwardCurve == null || m_SidewaysCurve == null || 
          !m_Controller.ForwardFrictionCurve.Compare (m_ForwardCurve) || !m_Controller.SidewaysFrictionCurve.Compare (m_SidewaysCurve)
       )
    {
      m_ForwardCurve    = new FrictionCurve (m_Controller.ForwardFrictionCurve);
      m_SidewaysCurve   = new FrictionCurve (m_Controller.SidewaysFrictionCurve);
      InitTelemetry ();
    }

    // Slip x goes to the sideways curve and slip y to the forward curve, while slipMax gives the
    // limit crosses on the ellipse.
    UpdateTelemetryEllipse (m_graphSlip, W.tireSlip.x, W.tireSlip.y, W.Internals.slipMax.x, W.Internals.slipMax.y, Color.white);
    UpdateTelemetryCurve (m_graphForwardCurve, W.tireSlip.y, Color.white);
    UpdateTelemetryCurve (m_graphSidewaysCurve, W.tireSlip.x, Color.white);
  }

  /////////////////////////////////////////////////////////////////////////////
  /// GUI

  public virtual void OnGUI()
  {
    // Modeling info
    if (m_showRealTimeGraphs)
    {
      // The three canvases stack at x 12: the slip canvas at the top, the forward curve 30 pixels
      // below it, and the sideways curve 10 pixels below that.
      if (m_graphSlip != null)
        m_graphSlip.GUIDrawDirty (12, 12);
      if (m_graphForwardCurve != null)
        m_graphForwardCurve.GUIDrawDirty (12, (int)(12+m_graphSlip.PixelsHeight()+30));
      if (m_graphSidewaysCurve != null)
        m_graphSidewaysCurve.GUIDrawDirty (12, (int)(12+m_graphSlip.PixelsHeight()+30 + m_graphForwardCurve.PixelsHeight () + 10));

      // The wheel name is drawn over the slip canvas's top-left corner in the controller's text
      // style.
      GUI.Label (new Rect (15, 15, 200, 100), m_Controller.GetWheelData (wheelIndex).WheelCol.gameObject.name, m_Controller.TextStyle);
    }
  }
}
