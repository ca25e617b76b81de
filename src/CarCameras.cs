/*
 * Controls a car's fixed cameras and mirror cameras. Start disables every fixed camera and any
 * assigned mirror, disables a CamFreeViewJS on DriverFront if present, and records that
 * transform's local angles for getDriverViewAngles. Next then steps m_currentFixedCam through the
 * array, with -1 meaning no fixed camera. Update enables or disables the selected camera each
 * frame to match showFixedCams, so that flag can change at any time.
 */
using UnityEngine;
[System.Serializable]
public class CarCameras : MonoBehaviour
{
	public bool showFixedCams;
	public int startupFixedCam;
	public Camera[] FixedCameras;
	public Camera MirrorLeft;
	public Camera MirrorRight;
	public Camera MirrorRear;
	public Transform CameraLookAtPoint;
	public Transform DriverFront;
	public float viewDistance = 10f;
	public float viewHeight = 3.5f;
	public float viewDamping = 3f;
	public float viewMinDistance = 3.8f;
	public float viewMinHeight;
	// -- locals ---
	private int m_currentFixedCam;
	private Vector3 m_DriverViewAngles;

	public virtual Vector3 getDriverViewAngles()
	{
		return m_DriverViewAngles;
	}

	public virtual void  Start ()
	{
	    // setup the cams
		m_currentFixedCam = startupFixedCam;
		// A start index at or past the end becomes -1; a negative one also reads as none, since
		// Next and Update test for >= 0.
		if(m_currentFixedCam >= FixedCameras.Length)
            m_currentFixedCam = -1;
			
	    for (int i = 0; i < FixedCameras.Length; i++)
            FixedCameras[i].enabled = false;
		
		if(MirrorLeft)
            MirrorLeft.enabled = false;
		
		if(MirrorRight)
            MirrorRight.enabled = false;
		
		if(MirrorRear)
            MirrorRear.enabled = false;
		
		if(DriverFront)
		{
			
			CamFreeViewJS free_view = DriverFront.GetComponent(typeof(CamFreeViewJS)) as CamFreeViewJS;
			if(free_view)
			    free_view.enabled = false;
			
			m_DriverViewAngles = DriverFront.localEulerAngles;
		}
		
	}
	
	public virtual void Next ()
	{
	    // no cams defined so bail...
		if(FixedCameras.Length == 0)
		    return;
		// if a cam is already in use, turn it off
        if (m_currentFixedCam >= 0)
        {
            // Post-increment disables the current camera then advances; with three cameras the
            // order runs 0, 1, 2, none, 0.
            FixedCameras[m_currentFixedCam++].enabled = false;
            if (m_currentFixedCam < FixedCameras.Length)
                FixedCameras[m_currentFixedCam].enabled = showFixedCams;
            else
                m_currentFixedCam = -1;
        }
        else // no cam in use so fire this sucker up!!!
        {
            m_currentFixedCam = 0;
            FixedCameras[m_currentFixedCam].enabled = showFixedCams;
        }
		
	}
	
	
	public virtual void Update()
	{
		
		if(m_currentFixedCam >= 0)
		{
			if(showFixedCams && !FixedCameras[m_currentFixedCam].enabled)
			    FixedCameras[m_currentFixedCam].enabled = true;
				
			if(!showFixedCams && FixedCameras[m_currentFixedCam].enabled)
			    FixedCameras[m_currentFixedCam].enabled = false;
		}
		
	}

}
