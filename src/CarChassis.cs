/*
 * Empty component: its Update runs every frame and does nothing.
 */
using UnityEngine;
[System.Serializable]
public class CarChassis : MonoBehaviour
{

	public virtual void  Update ()
	{
	}

}
