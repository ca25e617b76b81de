/*
 * Builds an engine torque curve from TorqueCurveValues, whose x is rpm, converted to rad/s, and y
 * is torque, then derives a drag coefficient from the curve at maxRpm. Start runs both only with
 * two or more points, power first, since the drag step evaluates that curve.
 */
using UnityEngine;
[System.Serializable]
public class CarEngine : MonoBehaviour
{
	// Engine power and Drag!!
    public Vector2[] TorqueCurveValues;
    public float dragMultipler = 10f;
	public float minRpm = 800f;
	public float maxRpm = 6000f;
	
	private SmoothCurve m_EngineTorque;
	private Vector2 m_MaxTorque;
	private float m_dragCoef;
	
	[System.NonSerialized]
	public static float Rad2Rpm = 9.549296f;
	[System.NonSerialized]
	public static float Rpm2Rad = 0.10471976f;
	
	void  SetupEnginePower ()
	{
		KeyPoint[] keyPt = new KeyPoint[TorqueCurveValues.Length];
		
		for (int i=0; i<TorqueCurveValues.Length; i++) 
		{
		    // convert the rpm value into rad/s automatically
			float rad = (TorqueCurveValues[i].x)*Rpm2Rad;
			float torque = TorqueCurveValues[i].y;
		    // add key
			keyPt[i] = new KeyPoint(new Vector2(rad, torque));
		}
		
		m_EngineTorque = new SmoothCurve (keyPt, SmoothCurveType.EngineTorque);
		m_MaxTorque = m_EngineTorque.MaxValue();
	}
	
	void  SetupEngineDrag ()
	{
		float maxTorque = m_EngineTorque.Evaluate(maxRpm * Rpm2Rad);
		// With 300 torque at maxRpm 6000 and dragMultipler 10 this gives 300 / (6000 * 6010),
		// about 8.3e-6.
		m_dragCoef = maxTorque / (maxRpm * (dragMultipler + maxRpm));
	}
	
	public virtual void Start ()
	{
		if(TorqueCurveValues.Length > 1)
		{
			SetupEnginePower();
			SetupEngineDrag ();
		}
	}
	
	// Update is called once per frame
	public virtual void  Update()
	{
	}

}
