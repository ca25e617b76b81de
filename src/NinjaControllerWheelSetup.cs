/*
 * Holds four tunable per-wheel floats; drive and brake default to 1, steer and handbrake to 0.
 */
using System;
using UnityEngine;

[Serializable]
public class NinjaControllerWheelSetup : MonoBehaviour
{
	public float steerInfluence;
	public float driveInfluence = 1f;
	public float brakeInfluence = 1f;
	public float handbrakeInfluence;
}
