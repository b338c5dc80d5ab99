using System;
using AIBridge.Api;
using KSP.UI.Screens;
using UnityEngine;

namespace AIBridge.Pilot
{
	/// <summary>
	/// Plans and executes a maneuver node. The engine, mass and thrust all come from the vessel itself, so
	/// an under-thrusting ship produces a burn that finishes late instead of one that is wrong: the node
	/// logic simply keeps burning until the velocity change is gone, whatever the engines give.
	/// </summary>
	public sealed class NodeProgram : Program
	{
		/// <summary>
		/// Align turns and holds at zero throttle, Wait coasts (with optional warp) until half the
		/// burn time before the node, Burn fires until the Δv is gone.
		/// </summary>
		private enum State { Align, Wait, Burn }

		private State state;
		private Vector3d burnDirection;
		private bool warpRequested;
		private bool directionFrozen;
		private bool stagerWasOn;

		public bool UseWarp = true;
		public bool AutoStage = true;
		// Remaining Δv, in m/s, at which the burn counts as done.
		public double Tolerance = 0.02;

		/// <summary>
		/// Negative until the first tick, which records the node's full Δv. The freeze and
		/// overshoot tests scale with that figure.
		/// </summary>
		private double totalDv = -1d;
		private double alignSince = -1d;
		private double minRemaining = double.MaxValue;
		private double noThrustSince = -1d;

		public override string Name { get { return "execute maneuver node"; } }

		private ManeuverNode Node(Vessel v)
		{
			PatchedConicSolver solver = v.patchedConicSolver;
			return solver != null && solver.maneuverNodes.Count > 0 ? solver.maneuverNodes[0] : null;
		}

		public override void Tick(Autopilot ap, Vessel v)
		{
			double now = Planetarium.GetUniversalTime();
			ManeuverNode node = Node(v);
			if (node == null) { Fail("the maneuver node disappeared"); return; }
			if (!v.IsControllable) { Fail("lost control of the vessel"); return; }

			Vector3d burn = node.GetBurnVector(v.orbit);
			double remaining = burn.magnitude;

			if (totalDv < 0d)
			{
				totalDv = remaining;
				alignSince = now;
				// Saved so OnEnd can put the stager back as the player had it.
				stagerWasOn = ap.Stager.Enabled;
				if (AutoStage) ap.Stager.Enabled = true;

				if (totalDv < Tolerance)
				{
					RemoveNode(node);
					Finish("node needed no burn");
					return;
				}
			}

			double burnTime = Guidance.BurnTime(v, remaining);
			if (double.IsNaN(burnTime))
			{
				// No working engine. Staging may bring one: ignite, and if there is nothing left to stage,
				// give up after a few seconds rather than spin forever.
				if (noThrustSince < 0d) noThrustSince = now;
				Phase = "no active engine, waiting for staging";
				// After each firing noThrustSince restarts, so stages go at most one a second.
				// Once the burn has begun, nothing is staged from here.
				if (AutoStage && now - noThrustSince > 1d && StageManager.CanSeparate && v.currentStage > 0 && state != State.Burn)
				{
					ap.Stager.Fire(ap, "ignite for maneuver");
					noThrustSince = now;
				}
				// The 8 s grace only runs out when nothing is left to stage or autostaging is off.
				// Otherwise staging keeps being tried.
				if (now - noThrustSince > 8d && (v.currentStage <= 0 || !AutoStage))
				{
					Fail("no working engine with fuel; " + Math.Round(remaining, 1) + " m/s of the burn remain");
					return;
				}
				if (state != State.Burn) { ap.SetAttitude(AttitudeMode.Maneuver); ap.SetThrottle(0); return; }
				// During the burn, zero burn time makes startUT the node time itself.
				burnTime = 0d;
			}
			else noThrustSince = -1d;

			// The burn is centred on the node: it starts half a burn early and ends half a burn late.
			double startUT = node.UT - burnTime / 2d;

			switch (state)
			{
				case State.Align:
				{
					Phase = "turning to the burn direction (" + Round(ap.AngleError) + "° off)";
					ap.SetAttitude(AttitudeMode.Maneuver);
					ap.SetThrottle(0);

					// The 90 s cap and the one-second margin before startUT stop a slow or failed
					// turn from delaying the burn.
					if (ap.AngleError < 1.5 || now - alignSince > 90d || now >= startUT - 1d)
						state = State.Wait;
					break;
				}
				case State.Wait:
				{
					double wait = startUT - now;
					Phase = "waiting for burn start, " + Math.Round(wait) + " s";
					ap.SetAttitude(AttitudeMode.Maneuver);
					ap.SetThrottle(0);

					if (wait <= 0d)
					{
						CancelWarp();
						state = State.Burn;
						// Taken now so the overshoot test has a reference direction even before
						// the direction freezes.
						burnDirection = burn.normalized;
						break;
					}
					// Warp is requested once only, to 12 s before the start. If the player stops
					// it, it is not asked for again.
					if (UseWarp && !warpRequested && wait > 30d)
					{
						TimeWarp.fetch.WarpTo(startUT - 12d, 8d, 2.5d);
						warpRequested = true;
					}
					else if (wait < 10d && TimeWarp.CurrentRateIndex != 0) CancelWarp();
					break;
				}
				case State.Burn:
				{
					Phase = "burning, " + Math.Round(remaining, 1) + " m/s to go";

					// Freeze the direction once the remaining burn is a small fraction of the whole (or below
					// 1.5 m/s), so corrections do not fight the tail of a long burn.
					if (!directionFrozen && remaining < Math.Max(1.5, totalDv * 0.01))
					{
						directionFrozen = true;
						burnDirection = burn.normalized;
					}
					if (directionFrozen) { ap.FixedDirection = burnDirection; ap.SetAttitude(AttitudeMode.Fixed); }
					else ap.SetAttitude(AttitudeMode.Maneuver);

					double thrust, currentThrust, isp;
					int n;
					int flamedOut;
					Guidance.EngineStats(v, out thrust, out currentThrust, out isp, out n, out flamedOut);
					double accNow = thrust / Math.Max(1e-6, v.totalMass);
					bool alignedEnough = double.IsNaN(ap.AngleError) || ap.AngleError < (remaining > 20d ? 20d : 45d);
					// Floor of 0.25 m/s² worth of throttle, kept within 0.002 to 0.02. At 25 m/s²
					// that is 0.01, and weak engines get 0.02.
					double minThrottle = OrbitMath.Clamp(0.25 / Math.Max(0.1, accNow), 0.002, 0.02);
					// Throttle that would clear the rest in about 1.1 s. With 2 m/s left and 20
					// m/s², that is 2 / 18 ≈ 0.11.
					ap.SetThrottle(alignedEnough ? OrbitMath.Clamp(remaining / Math.Max(0.05, accNow * 0.9), minThrottle, 1d) : 0d);

					minRemaining = Math.Min(minRemaining, remaining);

					// The node is done when what is left stops shrinking, or has flipped sign.
					bool overshot = Vector3d.Dot(burn, burnDirection) < 0d || remaining > minRemaining + Math.Max(0.5, totalDv * 0.02);
					// The overshoot test only ends the burn once the direction is frozen. Before
					// that, a large remainder is still being steered.
					if (remaining <= Tolerance || (directionFrozen && overshot))
					{
						ap.SetThrottle(0);
						// Read before the node is removed, for the summary.
						Orbit result = v.orbit;
						RemoveNode(node);
						Finish("burn complete (" + Math.Round(totalDv, 1) + " m/s, " + Math.Round(remaining, 2) + " m/s residual). " + Describe(result));
						break;
					}

					if ((n == 0) && noThrustSince < 0d) noThrustSince = now;
					if (n == 0 && now - noThrustSince > 6d)
					{
						ap.SetThrottle(0);
						Fail("ran out of propellant with " + Math.Round(remaining, 1) + " m/s of the burn remaining. " + Describe(v.orbit));
					}
					break;
				}
			}
		}

		private static string Round(double v) { return double.IsNaN(v) ? "?" : Math.Round(v, 1).ToString(); }

		private static string Describe(Orbit o)
		{
			string text = "Orbit around " + Places.Name(o.referenceBody) + ": ";
			if (o.eccentricity < 1d) text += "apoapsis " + Math.Round(o.ApA / 1000d, 1) + " km, ";
			text += "periapsis " + Math.Round(o.PeA / 1000d, 1) + " km, inclination " + Math.Round(o.inclination, 2) + "°";
			return text;
		}

		private static void RemoveNode(ManeuverNode node)
		{
			// A node the player or another autopilot already deleted must not crash the programme.
			try { node.RemoveSelf(); } catch (Exception) { }
		}

		private void CancelWarp()
		{
			if (TimeWarp.CurrentRateIndex != 0) { TimeWarp.fetch.CancelAutoWarp(-1, false); TimeWarp.SetRate(0, true, false); }
		}

		public override JObj Detail()
		{
			Vessel v = FlightGlobals.ActiveVessel;
			ManeuverNode node = v != null ? Node(v) : null;
			if (node == null) return null;
			return new JObj()
				.Add("remaining_dv", Math.Round(node.GetBurnVector(v.orbit).magnitude, 1))
				.Add("total_dv", Math.Round(totalDv, 1))
				.Add("node_in_s", Math.Round(node.UT - Planetarium.GetUniversalTime(), 1));
		}

		public override void OnEnd(Autopilot ap)
		{
			CancelWarp();
			// During a hand-over the next program owns the throttle, so it is not zeroed here.
			if (!ap.HandingOver) ap.SetThrottle(0d);
			ap.Throttle = null;
			ap.Stager.Enabled = stagerWasOn;
			ap.SetAttitude(AttitudeMode.Off);
		}
	}
}
