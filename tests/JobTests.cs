/*
 * These tests build a fresh Example scene and drive it with Scene.Run. Each Run argument is a
 * frame count followed by the inputs held for those frames. Arguments prefixed with "!" name an
 * action, with parameters after a colon. Run returns the screen text, and consecutive Runs on one
 * example keep its state. Assertions then read components and wheel data, private fields through
 * Scene.Field, and drawn pixels through Scene.Count. Example(false) builds the NinjaController car
 * with telemetry and the data tool, while Example(true) builds the NinjaController1 car without
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Each job through the example's scene and loop, as the start command runs it.
/// </summary>
public class JobTests
{
	[Fact]
	public void ThrottleBrakeReverseAndSteeringReachTheWheelsAndMoveTheCar()
	{
		Example example = new Example(false);
		NinjaController controller = example.Get<NinjaController>();
		// Horizontal=-0.5 scaled by the 35 degree full lock seen in the mesh test gives the -17.5
		// steer angle. Only the front wheel (index 0) steers, and only the rear wheel (index 2)
		// receives the 3600 drive torque.
		Scene.Run(example, "50 Vertical=1 Horizontal=-0.5");
		WheelData front = controller.GetWheelData(0), rear = controller.GetWheelData(2);
		Assert.Equal(-17.5f, front.WheelCol.steerAngle, 3);
		Assert.Equal(0, rear.WheelCol.steerAngle);
		Assert.Equal(3600, rear.Internals.driveTorque);
		Assert.Equal(0, front.Internals.driveTorque);
		Assert.True(rear.grounded && rear.tireForce.y > 0);
		float speed = example.Get<Rigidbody>().velocity.z;
		Assert.True(speed > 3 && example.car.transform.position.z > 1);

		// Vertical=-1 while rolling forward brakes rather than reverses, applying 4800 on the
		// front wheel.
		Scene.Run(example, "10 Vertical=-1");
		Assert.Equal(4800, front.Internals.brakeTorque, 3);
		Assert.True(front.isBraking);
		Assert.True(example.Get<Rigidbody>().velocity.z < speed - 1);

		// Holding LeftControl with Vertical=-1 makes the rear drive torque negative, so the car
		// ends up moving backwards.
		Scene.Run(example, "150 Vertical=-1 LeftControl");
		Assert.True(rear.Internals.driveTorque < 0);
		Assert.True(example.Get<Rigidbody>().velocity.z < -1);
	}

	[Fact]
	public void JumpHoldsTheHandbrakeAndCtrlJumpLocksFullBrakes()
	{
		Example example = new Example(false);
		NinjaController controller = example.Get<NinjaController>();
		// After 5 frames the held Jump handbrake sits strictly between 0 and the 8000 maximum, so
		// it builds up over time rather than jumping straight to 8000. It acts on the rear wheel
		// only, and one frame without Jump releases it.
		Scene.Run(example, "5 Jump");
		Assert.InRange(controller.GetHandbrakeTorque(), 1, 7999);
		Assert.True(controller.GetWheelData(2).Internals.brakeTorque > 0);
		Assert.Equal(0, controller.GetWheelData(0).Internals.brakeTorque);
		Scene.Run(example, "1");
		Assert.Equal(0, controller.GetHandbrakeTorque());

		// Ctrl+Jump locks the full 4800 brake and 8000 handbrake, and the lock outlasts 20 frames
		// of throttle. A second Ctrl+Jump, after a released frame, clears both to 0.
		Scene.Run(example, "1 LeftControl Jump", "20 Vertical=1");
		Assert.Equal(4800, controller.GetBrakeTorque());
		Assert.Equal(8000, controller.GetHandbrakeTorque());
		Scene.Run(example, "1 LeftControl Jump", "1");
		Assert.Equal(0, controller.GetBrakeTorque());
		Assert.Equal(0, controller.GetHandbrakeTorque());
	}

	[Fact]
	public void KeysSetUprightToggleSlowTimeReloadPauseAndPush()
	{
		Example example = new Example(false);
		Scene.Run(example, "30 Vertical=1");
		example.car.transform.localEulerAngles = new Vector3(10, 30, 5);
		// Return lifts the car to height 1.6, zeroes its velocity, and clears pitch and roll while
		// keeping the 30 degree yaw.
		Scene.Run(example, "1 Return");
		Assert.Equal(1.6f, example.car.transform.position.y, 3);
		Assert.Equal(Vector3.zero, example.Get<Rigidbody>().velocity);
		Assert.Equal(0, example.car.transform.localEulerAngles.x, 3);
		Assert.Equal(30, example.car.transform.localEulerAngles.y, 3);
		Assert.Equal(0, example.car.transform.localEulerAngles.z, 3);

		Assert.Contains("timeScale 0.2", Scene.Run(example, "1 T"));
		// The empty frame releases T, so the next press registers as a new toggle back to
		// timeScale 1.
		Assert.Contains("timeScale 1", Scene.Run(example, "1", "1 T"));
		Assert.Contains("Debug.Break", Scene.Run(example, "1 P"));

		GameObject before = example.car;
		Scene.Run(example, "1 R");
		Assert.NotSame(before, example.car);
		// A destroyed Unity object compares as false, so this shows R destroyed the old car as
		// well as replacing it.
		Assert.False(before);
		Assert.Equal(0, example.car.transform.position.z, 3);

		// Keypad8 moves the car forward with zero drive torque, so the push comes from outside the
		// wheel drive.
		Scene.Run(example, "25 Keypad8");
		Assert.Equal(0, example.Get<NinjaController>().GetDriveTorque());
		Assert.True(example.Get<Rigidbody>().velocity.z > 0.1f);
	}

	[Fact]
	public void TheTelemetryTextShowsSpeedAccelerationsAndALinePerWheel()
	{
		string screen = Scene.Run(new Example(false), "25 Vertical=1");
		Assert.Contains("Telemetry", screen);
		// S and DF read the same for every wheel at this point, so one pattern covers all four
		// lines.
		Assert.Matches(@"Speed: +\d+\.\d\d m/s +\d+\.\d km/h", screen);
		Assert.Contains("Accel long:", screen);
		Assert.Contains("Accel lat:", screen);
		foreach (string wheel in new string[] { "WheelFL", "WheelFR", "WheelRL", "WheelRR" })
			Assert.Matches(wheel + @" RPM: +\d+ S: 0\.50 DF: 2943", screen);
	}

	[Fact]
	public void WheelRolesComeFromASetupElseFromTheNameAndMeshesFollowTheWheels()
	{
		Example example = new Example(false);
		// A NinjaControllerWheelSetup on WheelRR overrides its steer and drive influences. Brake
		// stays 1 and handbrake ends 0, whereas WheelRL, which has no setup, gets its roles from
		// its name.
		NinjaControllerWheelSetup setup = example.Find("WheelRR").AddComponent<NinjaControllerWheelSetup>();
		setup.steerInfluence = 0.5f;
		setup.driveInfluence = 0;
		Scene.Run(example, "20 Vertical=1 Horizontal=1");
		NinjaController controller = example.Get<NinjaController>();
		WheelData front = controller.GetWheelData(0), rearLeft = controller.GetWheelData(2), rearRight = controller.GetWheelData(3);
		Assert.Equal(new float[] { 1, 0, 1, 0 }, new float[] { front.steerInfluence, front.driveInfluence, front.brakeInfluence, front.handbrakeInfluence });
		Assert.Equal(new float[] { 0, 1, 1, 1 }, new float[] { rearLeft.steerInfluence, rearLeft.driveInfluence, rearLeft.brakeInfluence, rearLeft.handbrakeInfluence });
		Assert.Equal(new float[] { 0.5f, 0, 1, 0 }, new float[] { rearRight.steerInfluence, rearRight.driveInfluence, rearRight.brakeInfluence, rearRight.handbrakeInfluence });

		Transform mesh = example.Find("WheelFLMesh").transform;
		// Under load the mesh sits at -0.12. After the Return lift and one frame it hangs 0.1
		// lower, at -0.22. Its yaw of 35 is full lock at Horizontal=1.
		Assert.Equal(-0.12f, mesh.localPosition.y, 3);
		Assert.Equal(35, mesh.localEulerAngles.y, 2);
		Assert.NotEqual(0, mesh.localEulerAngles.x);
		Scene.Run(example, "1 Return", "1");
		Assert.Equal(-0.22f, mesh.localPosition.y, 3);
	}

	[Fact]
	public void NinjaController1DrivesTheSameCar()
	{
		Example example = new Example(true);
		Assert.Null(example.Get<NinjaController>());
		Assert.Null(example.Get<GUIDataTool>());
		// The brake held on the car at rest leaves it where it stood.
		Scene.Run(example, "50 Vertical=-1");
		Assert.Equal(Vector3.zero, example.car.transform.position);
		Scene.Run(example, "50 Vertical=1 Horizontal=0.5");
		Assert.Equal(17.5f, ((WheelCollider)example.Find("WheelFR").GetComponent(typeof(WheelCollider))).steerAngle, 3);
		Assert.True(example.Get<Rigidbody>().velocity.z > 2);
		Assert.True(example.car.transform.position.x > 0);
		Assert.Equal(-0.12f, example.Find("WheelRRMesh").transform.localPosition.y, 3);

		NinjaController1 controller = example.Get<NinjaController1>();
		for (int frame = 0; frame < 25; frame++)
		{
			Scene.Run(example, "1 Vertical=-1");
			// The road force that is applied is the one whose torque turned the wheel.
			for (int i = 0; i < 4; i++)
			{
				WheelData1 wheel = controller.GetWheelData(i);
				// Each wheel's resultTorque must equal axleTorque minus tireForce.y × radius
				// within 0.01 on each of the 25 braking frames.
				Assert.Equal(wheel.axleTorque - wheel.tireForce.y * wheel.radius, wheel.Internals.resultTorque, 0.01f);
			}
		}
		// Reversing from the stop, the rear tires hold half the weight at mu 0.9: 4.41 m/s at most after 1 s.
		Scene.Run(example, "1", "50 Vertical=-1 LeftControl");
		// The lower bound of -4.42 leaves 0.01 of margin past the 4.41 m/s limit.
		Assert.InRange(example.Get<Rigidbody>().velocity.z, -4.42f, -3);
	}

	[Fact]
	public void TheRealTimeGraphsDrawTheSlipEllipseAndBothCurvesAndFollowACurveChange()
	{
		Example example = new Example(false);
		Scene.Run(example, "10 Vertical=1 Horizontal=0.3");
		NinjaTelemetry telemetry = example.Get<NinjaTelemetry>();
		GUICanvasJS slip = Scene.Field<GUICanvasJS>(telemetry, "m_graphSlip");
		GUICanvasJS forward = Scene.Field<GUICanvasJS>(telemetry, "m_graphForwardCurve");
		GUICanvasJS sideways = Scene.Field<GUICanvasJS>(telemetry, "m_graphSidewaysCurve");
		// Counts of green and white pixels show that the slip ellipse and both friction curves
		// have been drawn.
		Assert.True(Scene.Count(slip, Color.green) > 200);
		Assert.True(Scene.Count(slip, Color.white) > 5);
		foreach (GUICanvasJS curve in new GUICanvasJS[] { forward, sideways })
		{
			Assert.True(Scene.Count(curve, Color.green) > 200);
			Assert.True(Scene.Count(curve, Color.white) > 50);
		}

		// Raising the forward stiffness makes telemetry replace the forward curve canvas on the
		// next frame instead of reusing it.
		example.Get<NinjaController>().ForwardFrictionCurve.stiffness = 6;
		Scene.Run(example, "1");
		Assert.NotSame(forward, Scene.Field<GUICanvasJS>(telemetry, "m_graphForwardCurve"));
	}

	/// <summary>
	/// Reads the data tool's private graph list; the count depends on the active program.
	/// </summary>
	static IList Graphs(GUIDataTool tool)
	{
		return Scene.Field<IList>(tool, "m_graphs");
	}

	/// <summary>
	/// Reads the recorded samples of one graph object by its "values" field.
	/// </summary>
	static List<Vector2> Samples(object graph)
	{
		return Scene.Field<List<Vector2>>(graph, "values");
	}

	[Fact]
	public void TelemetryRecordsIntoTheDataToolAndItsKeysSwitchProgramsWindowsAndGraphs()
	{
		Example example = new Example(false);
		GUIDataTool tool = example.Get<GUIDataTool>();
		Assert.Contains("PRG 1  WheelFR: Forward tire data", Scene.Run(example, "1"));
		// Alpha0 starts recording, and the 30 frames that follow each add one sample to every one
		// of the 13 graphs.
		Scene.Run(example, "1 Alpha0", "30 Vertical=1");
		Assert.Equal(13, Graphs(tool).Count);
		Assert.Equal(30, Samples(Graphs(tool)[0]).Count);
		Assert.True(Scene.Count(Scene.Field<GUICanvasJS>(tool, "m_canvas"), Color.green) > 20);

		// Pressing Alpha0 again still records one sample on that frame before stopping, giving 31
		// samples, and the following 20 frames add nothing. This fits recording being taken before
		// the key is handled within a frame.
		Scene.Run(example, "1 Alpha0", "20");
		Assert.Equal(31, Samples(Graphs(tool)[0]).Count);
		Assert.Contains("PRG 2  WheelFR: Longitudinal", Scene.Run(example, "1 Alpha9"));
		Assert.Equal(10, Graphs(tool).Count);
		// Alpha9 steps through programs, and the fourth press returns to PRG 1. The empty frames
		// release the key between presses.
		Scene.Run(example, "1", "1 Alpha9", "1", "1 Alpha9", "1", "1 Alpha9");
		Assert.StartsWith("PRG 1", tool.caption);

		// Shift+1 hides graph 0 and Alt+1 hides graph 10, while graph 1 stays visible.
		Scene.Run(example, "1 LeftShift Alpha1", "1", "1 LeftAlt Alpha1");
		Assert.False(Scene.Field<bool>(Graphs(tool)[0], "visible"));
		Assert.False(Scene.Field<bool>(Graphs(tool)[10], "visible"));
		Assert.True(Scene.Field<bool>(Graphs(tool)[1], "visible"));

		// Alpha7 steps through window states. The first press disables the tool, and the fourth
		// restores it at width 1024 with the dot grid shown.
		Scene.Run(example, "1 Alpha7");
		Assert.False(tool.enabled);
		Scene.Run(example, "1", "1 Alpha7", "1", "1 Alpha7", "1", "1 Alpha7");
		Assert.True(tool.enabled);
		Assert.Equal(1024, tool.GuiWidth);
		Assert.True(tool.showDotGrid);
	}

	[Fact]
	public void ExternalControlCyclesCamerasAndAnswersItsButtons()
	{
		Example example = new Example(false);
		MonoBehaviour[] cameras = example.Get<NinjaExternalControl>().Cameras;
		Assert.Contains("views CamFixed0, CamChase ", Scene.Run(example, "1"));
		// C swaps the chase view for the orbit view while the fixed view stays.
		Assert.Contains("views CamFixed0, CamOrbit ", Scene.Run(example, "1 C"));
		Scene.Run(example, "1 !OnNextCameraButton");
		Assert.True(cameras[2].enabled);
		// OnCameraSelect with false leaves only the first camera enabled.
		Scene.Run(example, "1 !OnNextCameraButton", "1 !OnCameraSelect:false");
		Assert.Equal(new bool[] { true, false, false }, new bool[] { cameras[0].enabled, cameras[1].enabled, cameras[2].enabled });

		// The external buttons map onto the same actions as the keys: Prog steps the program, Zoom
		// disables the data tool as the first Alpha7 press does, and Reset rebuilds the car.
		Assert.Contains("PRG 2", Scene.Run(example, "1 !OnButtonClick:Button Prog"));
		Scene.Run(example, "1 !OnButtonClick:Button Zoom");
		Assert.False(example.Get<GUIDataTool>().enabled);
		GameObject before = example.car;
		Scene.Run(example, "1 !OnButtonClick:Button Reset");
		Assert.NotSame(before, example.car);
	}

	[Fact]
	public void AHardHitDentsTheBodyItsColliderAndNearNodesAndDoBounceBringsThemBack()
	{
		Example example = new Example(false);
		CarDamage damage = example.Get<CarDamage>();
		Vector3[] rest = example.bodyMesh.vertices;
		Vector3 node = damage.DeformNodes[0].localPosition;
		// The 9 m/s hit reports a deepest dent of 0.05 to 0.19. It moves collider vertex 7 and the
		// first deform node but not body vertex 0.
		Assert.Matches(@"deepest dent 0\.(0[5-9]|1)", Scene.Run(example, "1 !Collide:0,0.6,2.2:0,0,-9"));
		Mesh dented = damage.DeformColliders[0].sharedMesh;
		Assert.NotEqual(rest[7], damage.DeformColliders[0].sharedMesh.vertices[7]);
		Assert.NotEqual(node, damage.DeformNodes[0].localPosition);
		Assert.Equal(rest[0], example.bodyMesh.vertices[0]);

		// A 900 m/s hit still reports 0.5, so the dent depth stops at that value.
		Assert.Contains("deepest dent 0.5", Scene.Run(example, "1 !Collide:0,0.6,2.2:0,0,-900"));
		// Each collider mesh made for a hit is destroyed when the next hit or the bounce-back replaces it.
		Assert.False(dented);
		dented = damage.DeformColliders[0].sharedMesh;
		// Fifty idle frames leave the dent at 0.5, so only DoBounce undoes it. DoBounce then
		// restores the node and the collider vertex over the following 500 frames.
		Assert.Contains("deepest dent 0.5", Scene.Run(example, "50"));
		Assert.Contains("deepest dent 0.00", Scene.Run(example, "1 !DoBounce", "500"));
		Assert.False(dented);
		Assert.Equal(node, damage.DeformNodes[0].localPosition);
		Assert.Equal(rest[7], damage.DeformColliders[0].sharedMesh.vertices[7]);
	}

	[Fact]
	public void NextCyclesTheFixedCamerasThenNoneAndStartSwitchesMirrorsAndFreeViewOff()
	{
		Example example = new Example(false);
		CarCameras cameras = example.Get<CarCameras>();
		Assert.Contains("views CamFixed0, CamChase ", Scene.Run(example, "1"));
		Assert.False(cameras.MirrorRear.enabled);
		Assert.False(((CamFreeViewJS)cameras.DriverFront.GetComponent(typeof(CamFreeViewJS))).enabled);
		// Next steps through CamFixed0, CamFixed1 and no fixed view, then wraps around, while the
		// chase view stays throughout.
		Assert.Contains("views CamFixed1, CamChase ", Scene.Run(example, "1 !Next"));
		Assert.Contains("views CamChase ", Scene.Run(example, "1 !Next"));
		Assert.Contains("views CamFixed0, CamChase ", Scene.Run(example, "1 !Next"));
		// With showFixedCams off, the next frame drops the fixed view entirely.
		cameras.showFixedCams = false;
		Assert.Contains("views CamChase ", Scene.Run(example, "1"));
	}

	[Fact]
	public void CarEngineStartBuildsTheTorqueCurveInRadiansAndItsDrag()
	{
		Example example = new Example(false);
		Scene.Run(example, "1");
		CarEngine engine = example.Get<CarEngine>();
		SmoothCurve torque = Scene.Field<SmoothCurve>(engine, "m_EngineTorque");
		Assert.Equal(4, torque.Count());
		// The first torque key sits at 1000 rpm converted to radians per second by Rpm2Rad.
		Assert.Equal(1000 * CarEngine.Rpm2Rad, torque.Key(0).P.x, 3);
		Assert.InRange(Scene.Field<Vector2>(engine, "m_MaxTorque").y, 220, 223);
		// The expected drag coefficient is 170 / (6000 × 6010), about 4.714e-6, compared to 9
		// decimals.
		Assert.Equal(170f / (6000 * 6010), Scene.Field<float>(engine, "m_dragCoef"), 9);
	}

	[Fact]
	public void CurveTestDrawsTheTireCurveTheLineYEqualsXAndItsMarks()
	{
		Example example = new Example(false);
		Scene.Run(example, "2");
		CurveTest test = null;
		// The CurveTest is taken from the first example root that carries one.
		foreach (GameObject root in Scene.Field<List<GameObject>>(example, "m_roots"))
			test = test ?? root.GetComponent(typeof(CurveTest)) as CurveTest;
		GUICanvasJS graph = Scene.Field<GUICanvasJS>(test, "Graph");
		// Pixel counts in each color, including the dimmed green and the grey, show that every
		// layer of the tire curve, the y = x line and the marks was drawn.
		Assert.True(Scene.Count(graph, Color.green) > 500);
		Assert.True(Scene.Count(graph, Color.green * 0.4f) > 1000);
		Assert.True(Scene.Count(graph, Color.white * 0.3f) > 200);
		Assert.True(Scene.Count(graph, Color.white) > 10);
		Assert.True(Scene.Count(graph, Color.yellow) > 0);
	}
}
