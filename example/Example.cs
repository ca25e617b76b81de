// Does the engine's part for the scripts in src/: builds the scene in code, as a scene file would
// hold it, runs Unity's message loop on it and reads the input from standard input, one line for a
// group of frames:
//   <frames> [Axis=value ...] [KeyCode or button name ...] [!Message[:argument] ...]
// After each line it runs one OnGUI pass and prints a line of what the screen would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class Example
{
	/// <summary>
	/// Each frame adds FixedStep * timeScale of game time, and FixedUpdate runs once per FixedStep
	/// of game time: at timeScale 1 that is one step per frame, at 0.5 one step every other frame,
	/// and at 2 two steps per frame.
	/// </summary>
	public const float FixedStep = 0.02f;

	public GameObject car;
	public Mesh bodyMesh;
	/// <summary>
	/// The body vertices as built, before any damage; ScreenLine measures the deepest dent against
	/// them.
	/// </summary>
	private Vector3[] m_bodyRest;
	private MeshCollider m_bodyCollider;
	private readonly bool m_controller1;
	/// <summary>
	/// Only objects made by Root are listed here; children are reached through them, and a level
	/// reload destroys these.
	/// </summary>
	private readonly List<GameObject> m_roots = new List<GameObject>();
	/// <summary>
	/// Behaviours added through Add, in the order added, which is also the order every message
	/// reaches them; components added directly with AddComponent get no messages.
	/// </summary>
	private readonly List<MonoBehaviour> m_behaviours = new List<MonoBehaviour>();
	private bool m_started;
	/// <summary>
	/// Game time is summed in double, and fixed time is derived from the step count, so neither
	/// drifts by adding up floats.
	/// </summary>
	private double m_time;
	private int m_fixedSteps;

	/// <summary>
	/// Time, Application and Input are static and so outlive any one Example; they are reset here
	/// before the scene is built, and a requestedLevel of -1 means that no reload is pending.
	/// </summary>
	public Example(bool controller1)
	{
		m_controller1 = controller1;
		Time.timeScale = 1;
		Application.requestedLevel = -1;
		Input.SetFrame(new Dictionary<string, float>(), new string[0]);
		Build();
	}

	public static void Main(string[] args)
	{
		// The argument "NinjaController1" may stand anywhere in args. Blank input lines are
		// skipped, and every other line prints exactly one screen line.
		Example example = new Example(Array.IndexOf(args, "NinjaController1") >= 0);
		string line;
		while ((line = Console.ReadLine()) != null)
			if (line.Trim().Length > 0)
				Console.WriteLine(example.Line(line));
	}

	/// <summary>
	/// The order of the Add calls here sets the order in which behaviours get their messages. The
	/// scene is either NinjaController1 alone or NinjaController with GUIDataTool, NinjaTelemetry
	/// and NinjaExternalControl.
	/// </summary>
	private void Build()
	{
		car = Root("Car", Vector3.zero);
		car.AddComponent<Rigidbody>().mass = 1200;
		NinjaExternalControl external = null;
		if (m_controller1)
			Add<NinjaController1>(car);
		else
		{
			Add<NinjaController>(car);
			Add<GUIDataTool>(car);
			Add<NinjaTelemetry>(car);
			external = Add<NinjaExternalControl>(car);
		}
		CarCameras cameras = Add<CarCameras>(car);
		CarDamage damage = Add<CarDamage>(car);
		Add<CarEngine>(car).TorqueCurveValues = new Vector2[] { new Vector2(1000, 150), new Vector2(3000, 220), new Vector2(5000, 200), new Vector2(6000, 170) };
		Add<CarChassis>(car);

		foreach (string name in new string[] { "WheelFL", "WheelFR", "WheelRL", "WheelRR" })
		{
			// Side and end are read from the name: "WheelRL" has 'R' at index 5 and 'L' at index
			// 6, which gives the local position (-0.75, 0.45, -1.3).
			GameObject wheel = Child(car, name, new Vector3(name[6] == 'L' ? -0.75f : 0.75f, 0.45f, name[5] == 'F' ? 1.3f : -1.3f));
			WheelCollider collider = wheel.AddComponent<WheelCollider>();
			collider.radius = 0.35f;
			collider.mass = 20;
			collider.suspensionDistance = 0.2f;
			Child(wheel, name + "Mesh", Vector3.zero);
		}

		// The body's art is a blank placeholder box, one copy for the renderer and one for the collider.
		GameObject body = Child(car, "Body", Vector3.zero);
		bodyMesh = BoxMesh();
		// Taken before the scene starts, so it holds the undamaged shape.
		m_bodyRest = bodyMesh.vertices;
		body.AddComponent<MeshFilter>().mesh = bodyMesh;
		m_bodyCollider = body.AddComponent<MeshCollider>();
		// A second BoxMesh call, so the collider's mesh is a separate object from the one the
		// renderer draws.
		m_bodyCollider.sharedMesh = BoxMesh();
		damage.DeformMeshes = new MeshFilter[] { body.GetComponent(typeof(MeshFilter)) as MeshFilter };
		damage.DeformColliders = new MeshCollider[] { m_bodyCollider };
		damage.DeformNodes = new Transform[] { Child(body, "Bumper", new Vector3(0, 0.5f, 2)).transform };
		damage.multiplier = 1;
		damage.deformNoise = 0.02f;

		cameras.showFixedCams = true;
		cameras.FixedCameras = new Camera[] { Root("CamFixed0", new Vector3(8, 3, 20)).AddComponent<Camera>(), Root("CamFixed1", new Vector3(-8, 3, 60)).AddComponent<Camera>() };
		cameras.MirrorRear = Child(car, "MirrorRear", new Vector3(0, 1.2f, -0.2f)).AddComponent<Camera>();
		GameObject driver = Child(car, "DriverFront", new Vector3(-0.35f, 1.1f, 0.2f));
		Add<CamFreeViewJS>(driver);
		cameras.DriverFront = driver.transform;

		if (external != null)
		{
			// Only the first of the three cameras is left enabled.
			external.Cameras = new MonoBehaviour[] { Add<CamFreeViewJS>(Root("CamChase", new Vector3(0, 3, -8))), Add<CamFreeViewJS>(Root("CamOrbit", new Vector3(6, 2, 0))), Add<CamFreeViewJS>(Root("CamTop", new Vector3(0, 20, 0))) };
			external.Cameras[1].enabled = false;
			external.Cameras[2].enabled = false;
		}

		Add<CurveTest>(Root("CurveTest", Vector3.zero));
		// Build leaves the scene unstarted: Frame starts it right after a reload, and the
		// constructor's scene is started on the first Line.
		m_started = false;
	}

	private GameObject Root(string name, Vector3 position)
	{
		GameObject go = new GameObject(name);
		go.transform.position = position;
		m_roots.Add(go);
		return go;
	}

	private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
	{
		GameObject go = new GameObject(name);
		// The parent is set first so that the position that follows is relative to it.
		go.transform.parent = parent.transform;
		go.transform.localPosition = localPosition;
		return go;
	}

	private T Add<T>(GameObject go) where T : MonoBehaviour, new()
	{
		T behaviour = go.AddComponent<T>();
		m_behaviours.Add(behaviour);
		return behaviour;
	}

	// A box 1.6 wide, 0.8 high and 4 long, resting 0.3 above the car's origin.
	private static Mesh BoxMesh()
	{
		Vector3[] vertices = new Vector3[8];
		for (int i = 0; i < 8; i++)
			vertices[i] = new Vector3((i & 1) == 0 ? -0.8f : 0.8f, (i & 2) == 0 ? 0.3f : 1.1f, (i & 4) == 0 ? -2 : 2);
		Mesh mesh = new Mesh();
		mesh.vertices = vertices;
		// Twelve triangles, two for each of the six faces.
		mesh.triangles = new int[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
		return mesh;
	}

	private void StartScene()
	{
		// Every behaviour gets Awake and then, if enabled, OnEnable before any behaviour gets
		// Start, and Start goes only to enabled ones. The loop runs over a copy, so a change to
		// the list during a message does not break it.
		foreach (MonoBehaviour behaviour in m_behaviours.ToArray())
		{
			Send(behaviour, "Awake", null);
			if (behaviour.enabled)
				Send(behaviour, "OnEnable", null);
		}
		Call("Start");
		m_started = true;
	}

	private void Call(string message)
	{
		foreach (MonoBehaviour behaviour in m_behaviours.ToArray())
			if (behaviour.enabled)
				Send(behaviour, message, null);
	}

	// Messages are called by name, whatever their access, as Unity does.
	private void Send(MonoBehaviour behaviour, string message, string argument)
	{
		MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		// A behaviour without the method is skipped; if it has two methods of that name, GetMethod
		// throws.
		if (method == null)
			return;
		ParameterInfo[] parameters = method.GetParameters();
		// Only the first parameter is filled, from the text after the message's first ':'.
		method.Invoke(behaviour, parameters.Length == 0 ? null : new object[] { Argument(parameters[0].ParameterType, argument) });
	}

	// "Collide:point:velocity" becomes one contact at that world point on the body's collider.
	private object Argument(Type type, string text)
	{
		// The parameter's type decides how the text is read; a message given without ':' passes
		// null, which only the GameObject case accepts.
		if (type == typeof(Collision))
			return Collide(text.Split(':'));
		if (type == typeof(GameObject))
			return new GameObject(text ?? "");
		if (type == typeof(bool))
			return bool.Parse(text);
		return float.Parse(text, CultureInfo.InvariantCulture);
	}

	private Collision Collide(string[] vectors)
	{
		ContactPoint contact = new ContactPoint();
		contact.point = ParseVector(vectors[0]);
		contact.thisCollider = m_bodyCollider;
		// The obstacle object is not listed in m_roots, so ScreenLine never sees it and a reload
		// does not destroy it.
		contact.otherCollider = new GameObject("Obstacle").AddComponent<Collider>();
		Collision collision = new Collision();
		collision.relativeVelocity = ParseVector(vectors[1]);
		// "!Collide:0,0.5,2:0,0,-10" gives the point (0, 0.5, 2), the relative velocity (0, 0,
		// -10) and the normal (0, 0, 1).
		contact.normal = -collision.relativeVelocity.normalized;
		collision.contacts = new ContactPoint[] { contact };
		return collision;
	}

	private static Vector3 ParseVector(string text)
	{
		string[] v = text.Split(',');
		// Exactly three comma-separated numbers are expected, with '.' as the decimal point.
		return new Vector3(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Runs one input line and returns what the screen would show after it.
	/// </summary>
	public string Line(string line)
	{
		// A message's argument may hold spaces ("Button Prog"), so messages are split off first.
		string[] parts = line.Split(new string[] { " !" }, StringSplitOptions.None);
		// The first word is the frame count. A later word with '=' after its first character sets
		// an axis, and any other word is a held key or button: "30 Vertical=1 Space" runs 30
		// frames with Vertical at 1 and Space held.
		string[] words = parts[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		Dictionary<string, float> axes = new Dictionary<string, float>();
		List<string> held = new List<string>();
		for (int i = 1; i < words.Length; i++)
		{
			int eq = words[i].IndexOf('=');
			if (eq > 0)
				axes[words[i].Substring(0, eq)] = float.Parse(words[i].Substring(eq + 1), CultureInfo.InvariantCulture);
			else
				held.Add(words[i]);
		}

		// Started before the messages, so Awake and Start come before the first message.
		if (!m_started)
			StartScene();
		// Each message is sent once, before the frames run, and only to behaviours on the car
		// itself.
		for (int i = 1; i < parts.Length; i++)
		{
			string[] message = parts[i].Split(new char[] { ':' }, 2);
			foreach (MonoBehaviour behaviour in m_behaviours.ToArray())
				if (behaviour.gameObject == car)
					Send(behaviour, message[0] == "Collide" ? "OnCollisionEnter" : message[0], message.Length > 1 ? message[1] : null);
		}

		// A count of zero or less runs no frames, but OnGUI still runs and a screen line is still
		// returned.
		for (int frame = int.Parse(words[0]); frame > 0; frame--)
		{
			Input.SetFrame(axes, held);
			Frame();
		}
		Call("OnGUI");
		return ScreenLine();
	}

	private void Frame()
	{
		// Game time runs at timeScale; a fixed step of game time runs FixedUpdate and the physics.
		double dt = FixedStep * Time.timeScale;
		m_time += dt;
		// Trace at timeScale 0.5: dt is 0.01, the first frame reaches 0.01 and runs no step, and
		// the second reaches 0.02 and runs step 1. The 1e-9 slack keeps a sum that lands just
		// under a step boundary from delaying that step by a frame. At timeScale 0 no step runs,
		// but Update still runs.
		while ((m_fixedSteps + 1) * (double)FixedStep <= m_time + 1e-9)
		{
			m_fixedSteps++;
			Time.time = Time.fixedTime = m_fixedSteps * FixedStep;
			Time.deltaTime = FixedStep;
			Call("FixedUpdate");
			Physics.Simulate(FixedStep);
		}
		// After the fixed steps, time and deltaTime go back to frame values for Update.
		Time.time = (float)m_time;
		Time.deltaTime = (float)dt;
		Call("Update");

		// A reload asked for during this frame takes effect at its end: the scene is torn down,
		// rebuilt and started at once, while timeScale, game time and the fixed step count carry
		// on.
		if (Application.requestedLevel >= 0)
		{
			Application.requestedLevel = -1;
			foreach (GameObject root in m_roots)
				UnityEngine.Object.Destroy(root);
			m_roots.Clear();
			m_behaviours.Clear();
			Build();
			StartScene();
		}
	}

	public string ScreenLine()
	{
		List<string> views = new List<string>();
		// Names of the enabled Camera and CamFreeViewJS components under each root, in root order.
		foreach (GameObject root in m_roots)
			foreach (Component c in root.transform.GetComponentsInChildren(typeof(Behaviour)))
				if ((c is Camera || c is CamFreeViewJS) && ((Behaviour)c).enabled)
					views.Add(c.name);
		Vector3[] vertices = bodyMesh.vertices;
		float dent = 0;
		// The dent is the furthest any body vertex has moved from its rest position.
		for (int i = 0; i < vertices.Length; i++)
			dent = Mathf.Max(dent, (vertices[i] - m_bodyRest[i]).magnitude);
		Vector3 p = car.transform.position;
		return String.Format(CultureInfo.InvariantCulture, "Screen: car at ({0:0.00}, {1:0.00}, {2:0.00})  timeScale {3}  views {4}  deepest dent {5:0.000}",
			p.x, p.y, p.z, Time.timeScale, String.Join(", ", views), dent);
	}
}
