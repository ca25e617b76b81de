// Stand-in for Unity's object model: game objects, their components and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		private string m_name = "";
		internal bool m_destroyed;

		public virtual string name { get { return m_name; } set { m_name = value; } }

		// A missing or destroyed object tests false.
		public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }

		// Destroying a game object takes it and its children out of the world.
		public static void Destroy(Object o)
		{
			// Objects are marked destroyed within this call, so they test false at once, whereas
			// Unity's Destroy waits until after the current frame's update.
			GameObject go = o as GameObject;
			if (go == null)
			{
				o.m_destroyed = true;
				return;
			}
			foreach (Component c in go.transform.GetComponentsInChildren(typeof(Component)))
			{
				c.m_destroyed = true;
				c.gameObject.m_destroyed = true;
				Physics.s_bodies.Remove(c as Rigidbody);
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform { get { return (Transform)m_components[0]; } }

		/// <summary>
		/// Unlike Unity, this adds only T: components named by the type's RequireComponent
		/// attributes are not added with it.
		/// </summary>
		public T AddComponent<T>() where T : Component, new()
		{
			T c = new T();
			c.gameObject = this;
			m_components.Add(c);
			if (c is Rigidbody)
				Physics.s_bodies.Add(c as Rigidbody);
			return c;
		}

		public Component GetComponent(Type type)
		{
			return m_components.Find(type.IsInstanceOfType);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public Rigidbody rigidbody { get { return GetComponent(typeof(Rigidbody)) as Rigidbody; } }

		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

		public Component GetComponent(Type type) { return gameObject.GetComponent(type); }

		// This object's and its children's, depth first in hierarchy order.
		public Component[] GetComponentsInChildren(Type type)
		{
			List<Component> found = new List<Component>();
			Collect(transform, type, found);
			return found.ToArray();
		}

		private static void Collect(Transform t, Type type, List<Component> found)
		{
			found.AddRange(t.gameObject.m_components.FindAll(type.IsInstanceOfType));
			foreach (Transform child in t)
				Collect(child, type, found);
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Transform : Component, IEnumerable
	{
		private Transform m_parent;
		private readonly List<Transform> m_children = new List<Transform>();

		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = new Vector3(1, 1, 1);

		// Reparenting keeps the world position and rotation, as in Unity.
		public Transform parent
		{
			get { return m_parent; }
			set
			{
				Vector3 p = position;
				Quaternion r = rotation;
				if (m_parent != null)
					m_parent.m_children.Remove(this);
				m_parent = value;
				if (value != null)
					value.m_children.Add(this);
				position = p;
				rotation = r;
			}
		}

		public int childCount { get { return m_children.Count; } }
		public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

		public Vector3 position
		{
			get { return m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition; }
			set { localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
		}

		public Quaternion rotation
		{
			get { return m_parent != null ? m_parent.rotation * localRotation : localRotation; }
			set { localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
		}

		public Vector3 localEulerAngles
		{
			get { return localRotation.eulerAngles; }
			set { localRotation = Quaternion.Euler(value); }
		}

		public Vector3 lossyScale { get { return m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale; } }

		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
			return m_parent != null ? m_parent.TransformPoint(q) : q;
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 q = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
			q = Quaternion.Inverse(localRotation) * (q - localPosition);
			return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
		}

		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		/// <summary>
		/// The type is dropped, so the attribute does nothing here; in Unity it makes adding the
		/// script add that component too.
		/// </summary>
		public RequireComponent(Type type) { }
	}
}
