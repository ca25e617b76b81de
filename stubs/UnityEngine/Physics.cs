// Stand-in for Unity's physics: one static ground plane at y = 0, wheels that ray cast to it, and
// bodies that move by the summed forces. No rotation and no collision detection: the host program
// delivers collisions itself.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Collider : Component
	{
		// The body of this object or of the nearest parent that has one.
		public Rigidbody attachedRigidbody
		{
			get
			{
				for (Transform t = transform; t != null; t = t.parent)
					if (t.rigidbody)
						return t.rigidbody;
				return null;
			}
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;
	}

	public struct WheelFrictionCurve
	{
		public float stiffness;
	}

	public struct WheelHit
	{
		public Vector3 point;
		public Vector3 normal;
		public Vector3 forwardDir;
		public Vector3 sidewaysDir;
		public float force;
		public Collider collider;
	}

	public class WheelCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
		public float mass = 1f;
		public float suspensionDistance = 0.1f;
		public float steerAngle;
		public float motorTorque;
		public float brakeTorque;
		public WheelFrictionCurve forwardFriction;
		public WheelFrictionCurve sidewaysFriction;

		private bool Touches(out RaycastHit hit)
		{
			return Physics.Raycast(transform.TransformPoint(center), -transform.up, out hit, (suspensionDistance + radius) * transform.lossyScale.y);
		}

		public bool GetGroundHit(out WheelHit hit)
		{
			hit = new WheelHit();
			RaycastHit ray;
			if (!Touches(out ray))
				return false;
			Quaternion steer = transform.rotation * Quaternion.Euler(0, steerAngle, 0);
			hit.point = ray.point;
			hit.normal = ray.normal;
			hit.forwardDir = steer * Vector3.forward;
			hit.sidewaysDir = steer * Vector3.right;
			hit.collider = ray.collider;
			// The body's weight, shared evenly among its wheels that touch.
			Rigidbody body = attachedRigidbody;
			if (body)
				hit.force = body.mass * -Physics.gravity.y / Physics.TouchingWheels(body);
			return true;
		}

		internal bool Touches()
		{
			RaycastHit hit;
			return Touches(out hit);
		}
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public Vector3 normal;
		public float distance;
		public Collider collider;
	}

	public struct ContactPoint
	{
		public Vector3 point;
		public Vector3 normal;
		public Collider thisCollider;
		public Collider otherCollider;
	}

	public class Collision
	{
		public Vector3 relativeVelocity;
		public ContactPoint[] contacts;
	}

	public class Rigidbody : Component
	{
		public float mass = 1f;
		public Vector3 velocity;
		public Vector3 angularVelocity;
		public Vector3 centerOfMass;
		public float maxAngularVelocity = 7f;
		public bool useConeFriction;
		public bool isKinematic;
		internal Vector3 m_force;

		public Vector3 worldCenterOfMass { get { return transform.position + transform.rotation * centerOfMass; } }

		public void AddForce(Vector3 force) { m_force += force; }

		// With no rotation, the point only matters for the torque, which is not simulated.
		public void AddForceAtPosition(Vector3 force, Vector3 position) { m_force += force; }

		public Vector3 GetPointVelocity(Vector3 point)
		{
			return velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
		}
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);
		internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
		private static readonly Collider s_ground = new GameObject("Ground").AddComponent<Collider>();

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit();
			direction = direction.normalized;
			if (origin.y < 0 || direction.y >= 0)
				return false;
			float distance = origin.y / -direction.y;
			if (distance > maxDistance)
				return false;
			hit.point = origin + direction * distance;
			hit.normal = Vector3.up;
			hit.distance = distance;
			hit.collider = s_ground;
			return true;
		}

		internal static int TouchingWheels(Rigidbody body)
		{
			int n = 0;
			foreach (WheelCollider wheel in body.GetComponentsInChildren(typeof(WheelCollider)))
				if (wheel.Touches())
					n++;
			return n;
		}

		// One fixed step for every body; the host calls it after FixedUpdate.
		public static void Simulate(float step)
		{
			foreach (Rigidbody body in s_bodies)
			{
				if (!body.isKinematic)
				{
					body.velocity += body.m_force / body.mass * step;
					// While a wheel touches, the ground holds the body up; otherwise it falls.
					if (TouchingWheels(body) > 0)
						body.velocity.y = 0;
					else
						body.velocity += gravity * step;
					body.transform.position += body.velocity * step;
				}
				body.m_force = Vector3.zero;
			}
		}
	}
}
