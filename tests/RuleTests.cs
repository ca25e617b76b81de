/*
 * Checks the rules behind the example car. Each Scene.Run hands its strings to Example.Line in
 * order and returns everything printed, and the example keeps its state between runs, so later
 * runs continue from earlier ones. DriveRuleTests cover how external inputs combine with driver
 * input, braking at standstill, wheels leaving the ground, the keypad view controls and the graph
 * display modes. PartRuleTests cover input bias, which collisions dent the body, camera selection
 * edge cases, the engine drag coefficient and the curve test functions.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules and branches that the jobs rest on.
/// </summary>
public class DriveRuleTests
{
	[Fact]
	public void ExternalInputsAddToTheDriversAndTheExternalSteerAngleGoesPastTheClamp()
	{
		Example example = new Example(false);
		NinjaController controller = example.Get<NinjaController>();
		controller.externalDriveInput = 0.5f;
		controller.externalBrakeInput = 0.25f;
		controller.externalSteerInput = 0.5f;
		controller.externalDriveTorque = 100;
		controller.externalBrakeTorque = 50;
		controller.externalSteerAngle = 3;
		Scene.Run(example, "1 Horizontal=0.8");
		// The expected values take 3600 and 4800 as the full drive and brake torques: the external
		// input scales them, and the external torque is added on top.
		Assert.Equal(0.5f * 3600 + 100, controller.GetDriveTorque(), 2);
		Assert.Equal(0.25f * 4800 + 50, controller.GetBrakeTorque(), 2);
		// 0.8 of driver steer plus 0.5 of external steer exceeds full lock, so the angle stops at
		// 35, and the external angle of 3 is added after that clamp.
		Assert.Equal(35 + 3, controller.GetSteerAngle(), 3);
	}

	[Fact]
	public void ABrakedWheelIsHeldAtZeroInsteadOfSpinningBackwards()
	{
		Example example = new Example(false);
		Scene.Run(example, "50 Vertical=1", "150 Vertical=-1");
		NinjaController controller = example.Get<NinjaController>();
		float z = example.car.transform.position.z;
		Scene.Run(example, "50 Vertical=-1");
		// Once the car has stopped under braking, further braking must not move it back: z stays
		// within 3 decimals.
		Assert.Equal(z, example.car.transform.position.z, 3);
		for (int i = 0; i < 4; i++)
			Assert.Equal(0, controller.GetWheelData(i).outAngularVelocity);
	}

	[Fact]
	public void AnAirborneCarPutsNoTireForceOnTheBodyAndLandsOnItsWheels()
	{
		Example example = new Example(false);
		Scene.Run(example, "20 Vertical=1", "1 Return", "5 Vertical=1");
		WheelData rear = example.Get<NinjaController>().GetWheelData(2);
		Assert.False(rear.grounded);
		// A travel of 1 is taken as full extension, since the wheel has nothing to push against.
		Assert.Equal(1, rear.suspensionTravel);
		Assert.Equal(Vector2.zero, rear.tireForce);
		Assert.Equal(0, example.Get<Rigidbody>().velocity.z, 3);
		Scene.Run(example, "60");
		Assert.True(rear.grounded);
		// The stub ground is the plane y = 0, so a landed car rests within 0.1 of it.
		Assert.InRange(example.car.transform.position.y, -0.1f, 0.1f);
	}

	[Fact]
	public void TheKeypadPansAndWithShiftZoomsTheRecordedView()
	{
		Example example = new Example(false);
		GUIDataTool tool = example.Get<GUIDataTool>();
		Scene.Run(example, "1");
		Assert.Equal(new Rect(0, -7.5f, 10, 15), tool.displayRect);
		// Three frames of KeypadPlus move x from 0 to 1.
		Scene.Run(example, "3 KeypadPlus");
		Assert.Equal(1, tool.displayRect.x, 4);
		Scene.Run(example, "5 KeypadMinus");
		// Five frames of KeypadMinus bring x only back to 0, not to -2/3, so panning stops at the
		// start of the recording.
		Assert.Equal(0, tool.displayRect.x);
		Scene.Run(example, "1 KeypadPlus LeftShift");
		// With shift held the same key zooms: the width shrinks by 0.3 in one frame.
		Assert.Equal(9.7f, tool.displayRect.width, 4);
		Scene.Run(example, "1 KeypadMultiply LeftShift");
		// KeypadMultiply with shift shrinks the height about its centre, taking 0.3 off each end.
		Assert.Equal(7.5f - 0.3f, tool.displayRect.yMax, 4);
		Assert.Equal(-7.5f + 0.3f, tool.displayRect.yMin, 4);
		Scene.Run(example, "1 KeypadDivide");
		// Without shift, KeypadDivide pans down by one sixtieth of the height, now 14.4, so by
		// 0.24.
		Assert.Equal(-7.2f - 14.4f / 60, tool.displayRect.y, 4);
	}

	[Fact]
	public void TheFullScreenGraphHidesTheRealTimeGraphsAndTheCompactOneShowsThem()
	{
		Example example = new Example(false);
		// The plain frames between presses are needed: Input.GetKeyDown reports a key only on a
		// frame after one where it was not held. The first press does not show the "PRG 1" graph.
		Assert.DoesNotContain("PRG 1", Scene.Run(example, "1 Alpha7"));
		// The second press shows the graph and still prints the per-wheel graph names.
		string compact = Scene.Run(example, "1", "1 Alpha7").Replace("\r", "");
		Assert.Contains("PRG 1", compact);
		Assert.Contains("WheelFR\n", compact);
		Scene.Run(example, "1", "1 Alpha7", "1");
		// After a third press whose output is not checked, the fourth shows the graph without the
		// per-wheel names.
		string full = Scene.Run(example, "1 Alpha7").Replace("\r", "");
		Assert.Contains("PRG 1", full);
		Assert.DoesNotContain("WheelFR\n", full);
	}
}

public class PartRuleTests
{
	[Fact]
	public void BiasShapesInputSymmetricallyAndMirrorsAboveOneHalf()
	{
		NinjaExternalControl control = new GameObject("Panel").AddComponent<NinjaExternalControl>();
		// With a bias of 0.25, input 0.5 maps to 0.25; negative input maps to minus the same
		// value.
		Assert.Equal(0.25f, control.Bias(0.5f, 0.25f), 3);
		Assert.Equal(-0.25f, control.Bias(-0.5f, 0.25f), 3);
		// Input 0.5 returns the bias itself, so a bias of 0.75 gives 0.75.
		Assert.Equal(0.75f, control.Bias(0.5f, 0.75f), 3);
		// A bias of 0.5 leaves the input unchanged.
		Assert.Equal(0.3f, control.Bias(0.3f, 0.5f));
		// Input is clamped to 1 before shaping, and a bias of 0 gives 0.
		Assert.Equal(1, control.Bias(2, 0.25f));
		Assert.Equal(0, control.Bias(0.5f, 0));
	}

	[Fact]
	public void ASoftHitAWheelContactOrADisabledDamageDentNothing()
	{
		Example example = new Example(false);
		CarDamage damage = example.Get<CarDamage>();
		// At 0.9 the hit is too soft to dent; the same contact at 9 dents in
		// AutoBounceBringsADentBackWithoutDoBounce.
		Assert.Contains("deepest dent 0.000", Scene.Run(example, "1 !Collide:0,0.6,2.2:0,0,-0.9"));

		Collision wheelHit = new Collision();
		wheelHit.relativeVelocity = new Vector3(0, 0, -9);
		ContactPoint contact = new ContactPoint();
		contact.point = new Vector3(0.75f, 0.45f, 1.6f);
		// The contact belongs to a wheel's collider, so even at speed 9 no dent results.
		contact.thisCollider = (Collider)example.Find("WheelFR").GetComponent(typeof(WheelCollider));
		wheelHit.contacts = new ContactPoint[] { contact };
		damage.OnCollisionEnter(wheelHit);
		Assert.Contains("deepest dent 0.000", Scene.Run(example, "1"));

		damage.enabled = false;
		Assert.Contains("deepest dent 0.000", Scene.Run(example, "1 !Collide:0,0.6,2.2:0,0,-9"));
	}

	[Fact]
	public void AutoBounceBringsADentBackWithoutDoBounce()
	{
		Example example = new Example(false);
		example.Get<CarDamage>().autoBounce = true;
		Assert.DoesNotContain("deepest dent 0.000", Scene.Run(example, "1 !Collide:0,0.6,2.2:0,0,-9"));
		// "0.00" is only a prefix, so any depth below 0.01 passes; the dent recovers without being
		// fully gone.
		Assert.Contains("deepest dent 0.00", Scene.Run(example, "300"));
	}

	[Fact]
	public void AStartCameraPastTheEndMeansNoneAndNextWithNoCamerasDoesNothing()
	{
		Example example = new Example(false);
		CarCameras cameras = example.Get<CarCameras>();
		// 5 is past the end of the fixed cameras, so no fixed camera starts active.
		cameras.startupFixedCam = 5;
		Assert.DoesNotContain("CamFixed", Scene.Run(example, "1"));
		// Next then starts from the first fixed camera.
		Assert.Contains("views CamFixed0,", Scene.Run(example, "1 !Next"));

		example = new Example(false);
		// With the fixed camera array empty, Next must not throw; the printed view names still
		// include the fixed camera objects.
		example.Get<CarCameras>().FixedCameras = new Camera[0];
		Assert.Contains("views CamFixed0, CamFixed1, CamChase ", Scene.Run(example, "1 !Next"));
	}

	[Fact]
	public void EngineDragReadsTheTorqueAtMaxRpmAndNeedsTwoPoints()
	{
		CarEngine engine = new GameObject("Engine").AddComponent<CarEngine>();
		engine.TorqueCurveValues = new Vector2[] { new Vector2(1000, 150), new Vector2(3000, 220), new Vector2(5000, 200), new Vector2(7000, 100) };
		engine.Start();
		SmoothCurve torque = Scene.Field<SmoothCurve>(engine, "m_EngineTorque");
		float atMaxRpm = torque.Evaluate(6000 * CarEngine.Rpm2Rad);
		Assert.InRange(atMaxRpm, 140, 170);
		// The expected drag coefficient is the torque read at 6000 rpm divided by 6000 × 6010.
		Assert.Equal(atMaxRpm / (6000 * 6010), Scene.Field<float>(engine, "m_dragCoef"), 9);

		engine = new GameObject("Engine").AddComponent<CarEngine>();
		engine.TorqueCurveValues = new Vector2[] { new Vector2(1000, 150) };
		engine.Start();
		// With a single point no curve is built, and the drag coefficient stays 0.
		Assert.Null(Scene.Field<SmoothCurve>(engine, "m_EngineTorque"));
		Assert.Equal(0, Scene.Field<float>(engine, "m_dragCoef"));
	}

	[Fact]
	public void CurveTestsFunctionsRiseToTheirPeakAndHoldTheirLimit()
	{
		Vector2 peak = new Vector2(2, 1), limit = new Vector2(4, 0.6f);
		// Below the peak at x = 2 the curve rises, reaches the peak value 1 there, is 0.8 at x =
		// 4, and holds the limit 0.6 beyond it.
		Assert.Equal(0.6875f, CurveTest.EvaluateParametric(1, peak, limit, 0.5f, 0.5f, 0), 4);
		Assert.Equal(1, CurveTest.EvaluateParametric(2, peak, limit, 0.5f, 0.5f, 0), 4);
		Assert.Equal(0.8f, CurveTest.EvaluateParametric(4, peak, limit, 0.5f, 0.5f, 0), 4);
		Assert.Equal(0.6f, CurveTest.EvaluateParametric(9, peak, limit, 0.5f, 0.5f, 0));
		Assert.Equal(0.6f, CurveTest.EvaluatePhysx(9, peak, limit));
		Assert.Equal(0.625f, CurveTest.EvaluatePhysx(1, peak, limit), 4);
		// Checks each helper against one fixed value; at parameter 0 the spline returns its first
		// point.
		Assert.Equal(3, CurveTest.Hermite(1, 1, 5, 3, 7), 4);
		Assert.Equal(2, CurveTest.HermiteSingle(1, 5, 2), 4);
		Assert.Equal(new Vector2(1, 2), CurveTest.EvaluateSpLine(0, new Vector2(1, 2), Vector2.zero, new Vector2(3, 4), Vector2.zero));
		CurveTest test = new GameObject("Curve").AddComponent<CurveTest>();
		// 0.2 is below the last argument, 0.4, and comes back unchanged, while x = 2 still gives
		// the peak value 1.
		Assert.Equal(0.2f, test.EvaluateParametricStatic(0.2f, peak, limit, 0.5f, 0.5f, 0, 0.4f));
		Assert.Equal(1, test.EvaluateParametricStatic(2, peak, limit, 0.5f, 0.5f, 0, 0.4f), 4);
	}
}
