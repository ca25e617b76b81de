using UnityEngine;
using System;
[System.Serializable]
public class VertexData
{
	/// <summary>
	/// Rest-pose vertices captured at Start. Dent depth and bounce-back are both measured against
	/// these.
	/// </summary>
	public Vector3[] permaVerts;
}
[System.Serializable]
public class CarDamage : MonoBehaviour
{
	public float minForce = 1f;
	public float multiplier = 0.1f;
	public float deformRadius = 1f;
	public float deformNoise = 0.1f;
	public float deformNodeRadius = 0.5f;
	public float maxDeform = 0.5f;
	public float maxNodeRotationStep = 10;
	public float maxNodeRotation = 14;
	public float bounceBackSpeed = 2f;
	public float bounceBackSleepCap = 0.002f;
	public bool autoBounce = false;
	public MeshFilter[] DeformMeshes;
	public Transform[] DeformNodes;
	public MeshCollider[] DeformColliders;
	private VertexData[] m_meshData;
	private VertexData[] m_colliderData;
	private Mesh[] m_colliderMeshes;
	private Vector3[] m_permaNodes;
	private Vector3[] m_permaNodeAngles;
	private bool[] m_nodeModified;
	private bool m_sleep = true;
	private bool m_doBounce;
	
	public virtual void Start ()
	{
		m_meshData = new VertexData[DeformMeshes.Length];
		
		for(int i=0;i<DeformMeshes.Length;i++)
		{
			m_meshData[i] = new VertexData();
			// MeshFilter.mesh gives this renderer its own mesh instance, so denting does not alter
			// the shared asset.
			m_meshData[i].permaVerts = DeformMeshes[i].mesh.vertices;
		}
		
		m_colliderData = new VertexData[DeformColliders.Length];
		m_colliderMeshes = new Mesh[DeformColliders.Length];
		
		for(int i=0;i<DeformColliders.Length;i++)
		{
			m_colliderData[i] = new VertexData();
			m_colliderData[i].permaVerts = DeformColliders[i].sharedMesh.vertices;
			m_colliderMeshes[i] = DeformColliders[i].sharedMesh;
		}
		
		m_permaNodes = new Vector3[DeformNodes.Length];
		m_permaNodeAngles = new Vector3[DeformNodes.Length];
		m_nodeModified = new bool[DeformNodes.Length];
		
		for(int i=0;i<DeformNodes.Length;i++)
		{
			m_permaNodes[i] = DeformNodes[i].localPosition;
			// Stored in -180..180 form so clamping and interpolation never jump across the 0/360
			// wrap.
			m_permaNodeAngles[i] = AnglesToVector(DeformNodes[i].localEulerAngles);
		}
	}
	
	private void  DeformMesh (Mesh mesh, Vector3[] originalMesh, Transform localTransform, ContactPoint[] contactPoints, Vector3 contactForce)
	{
	    // gets the vertexes of the mesh
		Vector3[] vertices = mesh.vertices;
			
	    // calculate the distance of that point to the contact point
		foreach (ContactPoint contact in contactPoints) 
		{
			// Contacts on wheel colliders are skipped so wheel hits never dent the body.
			if(contact.thisCollider.GetType() == typeof(WheelCollider))
				continue;
			// Vertices are in mesh-local space, so the contact point is converted to match.
			Vector3 relative_point = localTransform.InverseTransformPoint(contact.point);
			for(int i = 0;i<vertices.Length;i++)
			{
				float distance = (relative_point - vertices[i]).magnitude;
			    // if the distance is smaller than the deform radius, the vertex should be deformed
				if(distance < deformRadius)
				{
				    // deform the vertex including some random noise for a lumpier deformation effect.
				    // The closer to the contact point the more a vertex gets deformed
	    			vertices[i] += contactForce * (deformRadius - distance) / deformRadius + UnityEngine.Random.onUnitSphere * deformNoise;
						
					// The clamp is measured from the rest pose, so repeated hits never push a
					// vertex past maxDeform. For example, with maxDeform 0.5 a vertex pushed 0.8
					// away is pulled back to 0.5 along the same direction.
					Vector3 depth = vertices[i] - originalMesh[i];
					if(depth.magnitude > maxDeform)
					{
					    // if a deformed vertex reaches the maximum deform factor clamp it
						vertices[i] = originalMesh[i] + depth.normalized * maxDeform;
					}
				}	
			}
		}
			
	    // assign the modified vertices back into the mesh and update it
		mesh.vertices = vertices;
		// Normals and bounds are recalculated so lighting and culling follow the dent.
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
	}
	
	private bool DeformNode (Transform T, Vector3 originalLocalPos, Vector3 originalLocalRot, Vector3 contactPoint, Vector3 contactVector)
	{
		bool somethingChanged = false;
		
		// The node is compared in this car's local space; OnCollisionEnter passes contactPoint in
		// that same space.
		Vector3 relative_point = transform.InverseTransformPoint(T.position);
		float distance = (contactPoint - relative_point).magnitude;
		float factor = 0f;
		
		if(distance < deformRadius)
		{
			// the factor to deform the node
			factor = (deformRadius - distance) / deformRadius;
			
			// apply the deform to the node
			T.localPosition += contactVector * factor + UnityEngine.Random.onUnitSphere * deformNoise;
			
			// calculate the depth of the deform
			Vector3 depth = T.localPosition - originalLocalPos;
			
			// if too much clamp it to the maximum deform
			if(depth.magnitude > maxDeform)
				T.localPosition = originalLocalPos + depth.normalized * maxDeform;
			
			somethingChanged = true;
		}
		
		// if the node is close enough rotate it randomly as a second deform
		if(distance < deformNodeRadius)
		{
			// calculate a restore vector (in Euler angles)
			Vector3 restoreVector = AnglesToVector(T.localEulerAngles);
			
			// calculate a max vector (in Euler angles)
			Vector3 maxAngles = new Vector3(maxNodeRotation, maxNodeRotation, maxNodeRotation);
			// The rotation limit is ±maxNodeRotation around the rest angles, so repeated hits
			// never add up past it.
			Vector3 positiveAngles = originalLocalRot + maxAngles;
			Vector3 negativeAngles = originalLocalRot - maxAngles;
			
			// rotate the node randomly
			restoreVector += factor * UnityEngine.Random.onUnitSphere * maxNodeRotationStep;
			restoreVector = new Vector3(Mathf.Clamp(restoreVector.x, negativeAngles.x, positiveAngles.x), Mathf.Clamp(restoreVector.y, negativeAngles.y, positiveAngles.y), Mathf.Clamp(restoreVector.z, negativeAngles.z, positiveAngles.z));
			
			// and apply that change to the node
			T.localEulerAngles = restoreVector;
			
			// remember something changed for wheels
			somethingChanged = true;
		}
		
		return somethingChanged;
	}
	
	/// <summary>
	/// Each vertex moves bounceDelta of its remaining gap, an exponential approach. This returns
	/// true only if every gap before the step was under bounceBackSleepCap.
	/// </summary>
	private bool BounceMesh (Mesh mesh, Vector3[] originalMesh, float bounceDelta)
	{
		bool sleep = true;
		
		Vector3[] vertices = mesh.vertices;
		
		for(int i = 0; i < vertices.Length; i++)
		{
			Vector3 diff = originalMesh[i] - vertices[i];
			
			vertices[i] += diff * bounceDelta;
			
			if(diff.magnitude >= bounceBackSleepCap)
				sleep = false;
		}
		
		mesh.vertices = vertices;
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		
		return sleep;
	}
	
	private bool BounceNode (Transform T, Vector3 originalLocalPos, Vector3 originalLocalAngles, float bounceDelta)
	{
		// animate the original position (in local space)
		Vector3 diff = originalLocalPos - T.localPosition;
		
		T.localPosition += diff * bounceDelta;
			
		// animate the original rotation (in euler angles)
		Vector3 prevAngles = AnglesToVector(T.localEulerAngles);
		Vector3 diff2 = originalLocalAngles - prevAngles;
		
		prevAngles += diff2 * bounceDelta;
		T.localEulerAngles = prevAngles;
		
		// check if the body parts are almost in the right spot
		
		bool sleep = diff.magnitude < bounceBackSleepCap;
		
		// The angle tolerance, in degrees, is twice the position cap.
		if(sleep)
			sleep = diff2.magnitude < bounceBackSleepCap * 2;
		
		return sleep;
	}
	
	private void RestoreNode (Transform T, Vector3 originalLocalPos, Vector3 originalLocalAngles)
	{
		// restore the body part to it's original position
		T.localPosition = originalLocalPos;
		T.localEulerAngles = originalLocalAngles;
	}
	
	/// <summary>
	/// Unity reports Euler angles as 0..360. Values above 180 become negative (350 gives -10), so
	/// subtracting rest and current angles gives the short way round.
	/// </summary>
	private Vector3 AnglesToVector (Vector3 Angles)
	{
		if(Angles.x > 180)
			Angles.x = -360 + Angles.x;
		
		if(Angles.y > 180)
			Angles.y = -360 + Angles.y;
		
		if(Angles.z > 180)
			Angles.z = -360 + Angles.z;
		
		return Angles;
	}
	
	private void RestoreColliders ()
	{
		if(DeformColliders.Length > 0)
		{
			// The centre of mass is saved and set back, so swapping collider meshes does not move
			// it.
			Vector3 pos = rigidbody.centerOfMass;
			
			for(int i=0;i<DeformColliders.Length;i++)
			{
				// make a new mesh, can't change the shared mesh
				Mesh newMesh = new Mesh();
				
				// restore the confix verts
				newMesh.vertices = m_colliderData[i].permaVerts;
				// Rest vertices are paired with the current triangles.
				newMesh.triangles = DeformColliders[i].sharedMesh.triangles;
				newMesh.RecalculateNormals();
				newMesh.RecalculateBounds();
			
				// swap out, destroying the mesh made here before; the collider's first mesh isn't ours
				if(DeformColliders[i].sharedMesh != m_colliderMeshes[i])
					Destroy(DeformColliders[i].sharedMesh);
				DeformColliders[i].sharedMesh = newMesh;
			}
			
			rigidbody.centerOfMass = pos;
		}
	}
	
	public virtual void OnCollisionEnter (Collision collision)
	{
		
		// only deform if script is enabled
		if(!enabled)
			return;
		
		// don't deform if the impact force was too small
		if(collision.relativeVelocity.magnitude < minForce)
		    return;
		// Wakes the bounce-back in Update.
		m_sleep = false;
			
	    // get the contact force in the local space of the car
		Vector3 contactForce = transform.InverseTransformDirection(collision.relativeVelocity) * multiplier * 0.1f;
		
		for(int i=0;i<DeformMeshes.Length;i++)
			DeformMesh (DeformMeshes[i].mesh, m_meshData[i].permaVerts, DeformMeshes[i].transform, collision.contacts, contactForce);
		
		if(DeformColliders.Length > 0)
		{
			Vector3 pos = rigidbody.centerOfMass;
			
			for(int i=0;i<DeformColliders.Length;i++)
			{
				// make a new mesh, can't change the shared mesh
				Mesh newMesh = new Mesh();
				
				// copy the current verts
				newMesh.vertices = DeformColliders[i].sharedMesh.vertices;
				// Starting from the current collider vertices lets dents accumulate across
				// impacts.
				newMesh.triangles = DeformColliders[i].sharedMesh.triangles;
				
				// deform
				DeformMesh (newMesh, m_colliderData[i].permaVerts, DeformColliders[i].transform, collision.contacts, contactForce);
			
				// swap out, destroying the mesh made here before; the collider's first mesh isn't ours
				if(DeformColliders[i].sharedMesh != m_colliderMeshes[i])
					Destroy(DeformColliders[i].sharedMesh);
				DeformColliders[i].sharedMesh = newMesh;
			}
			
			rigidbody.centerOfMass = pos;
		}
		
	    // reset marker array
		for(int i=0;i<DeformNodes.Length;i++)
			m_nodeModified[i] = false;
		
		// loop thru contact points to DeformNodes
		for (int k=0;k<collision.contacts.Length;k++) 
		{
			if(collision.contacts[k].thisCollider.GetType() == typeof(WheelCollider))
				continue;
			
			// convert the contact point into the local space of this transform (to compare later with transform)
			Vector3 contactPoint = transform.InverseTransformPoint(collision.contacts[k].point);
			
			// loop thru the deform nodes
			for(int i=0;i<DeformNodes.Length;i++)
			{
				// only consider each node once as a deform can be changed by several vertices
				if(!m_nodeModified[i])
				{
					// remember if something changed in the node
					m_nodeModified[i] = DeformNode (DeformNodes[i], m_permaNodes[i], m_permaNodeAngles[i], contactPoint, contactForce);
				}
			}
		}
	
		
	}
	
	/// <summary>
	/// Lets bounce-back run when autoBounce is off. The request clears once every part settles.
	/// </summary>
	public virtual void DoBounce()
	{
		m_doBounce = true;
		m_sleep = false;
	}
	
	
	public virtual void Update ()
	{
		
		// don't bounce if this component is sleeping
		if(m_sleep)
			return;
		
		// only auto bounce if specified (otherwise use DoBounce message)
		if(!autoBounce && !m_doBounce)
		    return;
		
	    // don't do anything if the bounceback speed is zero
		if(bounceBackSpeed <= 0)
			return;
		
		// The fraction of the remaining gap closed this frame, e.g. 0.016 s * 2 = 0.032.
		float multiplier = Time.deltaTime * bounceBackSpeed;
		// Assumed asleep until a part reports it is still moving. Each part steps first, so all
		// of them bounce back together.
		m_sleep = true;
		
		for(int i=0;i<DeformMeshes.Length;i++)
			m_sleep = BounceMesh(DeformMeshes[i].mesh, m_meshData[i].permaVerts, multiplier) && m_sleep;
			
		for(int i=0;i<DeformNodes.Length;i++)
			m_sleep = BounceNode(DeformNodes[i], m_permaNodes[i], m_permaNodeAngles[i], multiplier) && m_sleep;
		
		// Once settled, nodes snap exactly to rest and colliders are rebuilt from rest vertices.
		// Render meshes stay at their near-rest positions.
		if(m_sleep)
		{
			m_doBounce = false;
			
			for(int i=0;i<DeformNodes.Length;i++)
			    RestoreNode(DeformNodes[i], m_permaNodes[i], m_permaNodeAngles[i]);
			
			RestoreColliders();
		}
		
	}

}
