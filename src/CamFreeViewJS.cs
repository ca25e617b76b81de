using UnityEngine;

/// <summary>
/// The free view camera behaviour. CarCameras only switches it off, so it holds nothing more.
/// </summary>
[System.Serializable]
public class CamFreeViewJS : MonoBehaviour
{
}
