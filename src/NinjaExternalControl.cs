/*
 * Connects UI events and the C key to a NinjaController and NinjaTelemetry fetched from the same
 * object in OnEnable, so handlers must not run before then. Slider and checkbox events call
 * UpdateInput, which copies the stored control values into the controller's external inputs.
 * FixedUpdate turns the downforce setting into a rigidbody force. Camera handling cycles through
 * Cameras, and the first press closes any open wheel camera.
 */
using System;
using UnityEngine;

[Serializable]
public class NinjaExternalControl : MonoBehaviour
{
    public Camera CameraFL;
    public Camera CameraFR;
    public Camera CameraRL;
    public Camera CameraRR;
    public MonoBehaviour[] Cameras;

    private NinjaController m_Controller;
    private NinjaTelemetry m_Telemetry;

    private float m_throttle;
    private float m_brake;
    private float m_steering;
    private float m_downforce;

    private bool m_throttleReverse;
    private bool m_throttleCut;
    private bool m_brakeCut;
    private bool m_steeringCut;
    private bool m_downforceUp;
    private bool m_downforceCut;

    private float m_appliedDownforce;
    private Camera m_lastWheelCam;
    private float m_lastExponent;
    private float m_lastBias = -1f;

    private void UpdateInput()
    {
        // Cut wins over reverse: with cut set the input is 0, otherwise reverse flips the sign, so
        // throttle 0.6 gives -0.6.
        m_Controller.externalDriveInput = m_throttleCut ? 0 : m_throttleReverse ? -m_throttle : m_throttle;
        m_Controller.externalBrakeInput = m_brakeCut ? 0 : m_brake;
        m_Controller.externalSteerInput = m_steeringCut ? 0 : m_steering;
    }

    private void UpdateOutput()
    {
    }

    public virtual void OnEnable()
    {
        m_Controller = GetComponent(typeof(NinjaController)) as NinjaController;
        m_Telemetry = GetComponent(typeof(NinjaTelemetry)) as NinjaTelemetry;
    }

    public virtual void FixedUpdate()
    {
        UpdateOutput();
        // Scaled by weight, so downforce 1 on a 1000 kg body under gravity -9.81 gives about 9320
        // N; the up flag flips the sign so the force pushes upward.
        m_appliedDownforce = m_downforceCut ? 0 : m_downforce * rigidbody.mass * -Physics.gravity.y * 0.95f * (m_downforceUp ? -1f : 1f);
        if (!Mathf.Approximately(m_appliedDownforce, 0)) {
            rigidbody.AddForce(Vector3.up * -m_appliedDownforce);
        }
    }

    public virtual void Update()
    {
        if (Input.GetKeyDown(KeyCode.C)) {
            OnNextCameraButton(gameObject);
        }
    }

    public virtual void OnCheckboxActivate(bool value)
    {
        UpdateInput();
    }

    public virtual void OnButtonClick(GameObject value)
    {
        string name = value.name;
        if (name == "Button Prog") {
            m_Telemetry.SwitchProgram();
        }
        else {
            if (name == "Button Zoom") {
                m_Telemetry.SwitchWindowMode();
            }
            else {
                if (name == "Button Reset") {
                    Application.LoadLevel(0);
                }
            }
        }
    }

    public virtual void OnCameraSelect(bool value)
    {
        // Turning the wheel camera off also forgets it, so the next-camera button returns to
        // cycling Cameras.
        if (m_lastWheelCam) {
            m_lastWheelCam.enabled = value;
        }
        if (!value) {
            m_lastWheelCam = null;
        }
    }

    private int FindCurrentCam()
    {
        for (int i = 0; i < Cameras.Length; i++) {
            if (Cameras[i].enabled) {
                return i;
            }
        }
        return -1;
    }

    public virtual void OnNextCameraButton(GameObject value)
    {
        if (m_lastWheelCam) {
            m_lastWheelCam.enabled = false;
            m_lastWheelCam = null;
            return;
        }
        int currentCam = FindCurrentCam();
        if (currentCam == -1) {
            Cameras[0].enabled = true;
        }
        else {
            // Post-increment disables the current camera and steps to the next index, wrapping
            // past the end: with three cameras, index 2 leads to 0.
            Cameras[currentCam++].enabled = false;
            if (currentCam == Cameras.Length) {
                currentCam = 0;
            }
            Cameras[currentCam].enabled = true;
        }
    }

    public virtual void OnWheelSelect(bool value)
    {
    }
  

    public virtual void OnSliderChange(float value) {
        UpdateInput();
    }
          
    private float BiasRaw(float x, float fBias)
    {
        if (!(x > 0))
            return 0;
        if (!(x < 1.0f))
            return 1;
        // The exponent is cached per bias, and the edge-case returns below leave that cache
        // unchanged.
        if (fBias != m_lastBias)
        {
            if (!(fBias > 0.0f))
                return x < 1.0f ? 0 : 1.0f;
            if (!(fBias < 1.0f))
                return x <= 0 ? 0 : 1.0f;
            if (fBias == 0.5f)
                return x;
 
            // Calc new exponent if the bias has changed.
            m_lastExponent = Mathf.Log(fBias) * -1.4427f;

            m_lastBias = fBias;
        }
 
        // 1.4427 is about 1/ln 2, so the exponent is -log2(bias): bias 0.25 gives exponent 2 and x
        // 0.5 maps to 0.25.
        return Mathf.Pow(x, m_lastExponent);
    }
 
    public virtual float Bias(float x, float fBias)
    {
        float val;
 
        // Biases above 0.5 are mirrored through 1 - x and 1 - bias, and the sign of x is restored
        // afterwards.
        if (fBias > 0.5f)
            val = 1.0f - BiasRaw(1.0f - Mathf.Abs(x), 1.0f - fBias);
        else
            val = BiasRaw(Mathf.Abs(x), fBias);
        return x >= 0 ? val : -val;
    }
}
