using UnityEngine;

/// <summary>
/// A curve key: the point P with its incoming tangent T0 and outgoing tangent T1.
/// </summary>
[System.Serializable]
public struct KeyPoint {
	public Vector2 P;
	public Vector2 T0;
	public Vector2 T1;

	/// <summary>
	/// A key at P with zero tangents.
	/// </summary>
	public KeyPoint(Vector2 P) {
		this.P = P;
		T0 = Vector2.zero;
		T1 = Vector2.zero;
	}

	/// <summary>
	/// Orders keys by their X coordinate.
	/// </summary>
	public static int Compare(KeyPoint k1, KeyPoint k2) {
		return k1.P.x.CompareTo(k2.P.x);
	}
}
