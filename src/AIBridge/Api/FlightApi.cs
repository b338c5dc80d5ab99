/*
 * Exposes flight-scene commands to a remote caller: read-only telemetry, direct control inputs,
 * attitude holds, auto-staging, event polling, and revert, save, load and recover. Register binds
 * each command name to a handler through Rpc, using Sync handlers that return a result at once and
 * Async coroutines that yield across scene changes before setting Call.Result. Almost every
 * handler first calls Active(), which throws unless a flight vessel is ready. Most controls go
 * through the shared Pilot.Autopilot.I singleton rather than the vessel directly. Commands that
 * change scene release the autopilot first, wait for the target scene, and then report a fresh
 * VesselSummary or game status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    public static class FlightApi
    {
        /// <summary>
        /// Set by Register and used by the handlers to post a short Note of what they did, so
        /// Register must run before any command arrives.
        /// </summary>
        private static BridgeHost host;

        /// <summary>
        /// Registers every flight command; the read-only ones (trace, vessel, events, pilot_status)
        /// carry AlwaysAllowed = true, while the commands that act on the vessel or the game do
        /// not.
        /// </summary>
        public static void Register(BridgeHost h)
        {
            host = h;

            // ---------------- read-only ----------------
            Rpc.Sync("trace", "Flight recorder: recent samples of attitude and control outputs while the autopilot was engaged. params: {last, every, clear}", a =>
            {
                // Reads the autopilot's trace buffer; 'last' is clamped to 1..6000 samples and
                // 'every' to at least 1.
                var ap = Pilot.Autopilot.I;
                int last = Math.Max(1, Math.Min(6000, a.Int("last", 150)));
                int every = Math.Max(1, a.Int("every", 1));
                var samples = new List<object>();
                // Starts 'last' samples from the end and strides by 'every'; e.g. with 1000
                // samples, last=150 and every=10, it reads indices 850, 860 ... 990, giving 15
                // rows.
                for (int i = Math.Max(0, ap.Trace.Count - last); i < ap.Trace.Count; i += every)
                    samples.Add(ap.Trace[i]);
                // Clearing happens after sampling, so this response still carries the rows that
                // the clear removes from the buffer.
                if (a.Bool("clear", false))
                    ap.Trace.Clear();
                // The columns string names the fields of each row in order, so callers can read
                // rows positionally.
                return new JObj().Add("columns", "t,state,speed,alt,vs,pitch,bank,heading,track,aoa,c_pitch,c_roll,c_yaw,c_wheel,throttle,phase")
                                 .Add("rows", samples);
            }).AlwaysAllowed = true;

            // 'full' adds crew names, biome, comms, gravity, pressure and turn authority to the
            // summary.
            Rpc.Sync("vessel", "Telemetry for the active vessel. params: {full}", a =>
                VesselSummary(Active(), a.Bool("full", false))).AlwaysAllowed = true;

            // ---------------- direct controls ----------------
            Rpc.Sync("control", "Direct controls. params: {throttle, stage, sas, sas_mode, rcs, gear, lights, brakes, abort, action_group, pitch, yaw, roll, x, y, z, wheel_steer, wheel_throttle, seconds}", a => Control(a));

            // The 'attitude' command drives the bridge's own hold, not the stock SAS modes that
            // 'control' sets.
            Rpc.Sync("attitude", "Point the vessel and hold. params: {mode, pitch, heading, roll, max_turn_rate}", a => Attitude(a));

            Rpc.Sync("autostage", "Automatic staging when engines burn out. params: {on, stop_at_stage}", a => AutoStage(a));

            Rpc.Sync("events", "Flight events since an id (staging, explosions, SOI changes...). params: {since}", a => Events(a)).AlwaysAllowed = true;

            Rpc.Sync("pilot_status", "What the autopilot is doing right now.", a => Pilot.Autopilot.I.Status()).AlwaysAllowed = true;

            Rpc.Sync("release", "Release every autopilot hold and hand the controls back. params: {cut_throttle}", a => Release(a));

            // Async handlers are coroutines taking a Call and set Call.Result once the scene
            // change they start has finished.
            Rpc.Async("revert", "Undo the current flight. params: {to: launch|editor}", Revert);

            Rpc.Async("quicksave", "Save the flight under a name so it can be restored. params: {name}", QuickSave);
            Rpc.Async("quickload", "Restore a flight saved with quicksave. params: {name}", QuickLoad);

            Rpc.Async("recover", "Recover the landed or splashed-down vessel on the home planet and return to the Space Center.", Recover);
        }

        // ------------------------------------------------------------------
        //  helpers shared with other modules
        // ------------------------------------------------------------------

        public static Vessel Active()
        {
            // Throws with the current scene name when outside flight, so every command that needs
            // a vessel fails with a readable message instead of a null.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT)
                throw new ApiException("Not in flight (current scene: " + GameApi.SceneName(HighLogic.LoadedScene) + "). Launch a craft or switch to a vessel first.");
            // Even in the flight scene the active vessel can be null while loading; this case gets
            // its own retry message.
            if (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null)
                throw new ApiException("The flight scene is still loading; try again in a moment.");
            return FlightGlobals.ActiveVessel;
        }

        /// <summary>
        /// Waits, up to 'seconds' of real time, until the active vessel is unpacked and its delta-v
        /// figures are computed, so a summary taken afterwards is not empty.
        /// </summary>
        public static IEnumerator Settle(float seconds = 4f)
        {
            // The deadline is fixed before the 0.8 s wait, so that wait counts toward the total;
            // with the default 4 s, polling lasts about 3.2 s at most.
            float deadline = Time.realtimeSinceStartup + seconds;
            yield return new WaitSec(0.8f);
            while (Time.realtimeSinceStartup < deadline)
            {
                var v = FlightGlobals.ActiveVessel;
                if (v == null) yield break;
                var dv = v.VesselDeltaV;
                // A vessel with no delta-v object counts as settled once unpacked; otherwise the
                // simulation must be ready, idle and report a positive vacuum total.
                if (!v.packed && (dv == null || (dv.IsReady && !dv.SimulationRunning && dv.TotalDeltaVVac > 0))) yield break;
                yield return null;
            }
        }

        // ------------------------------------------------------------------
        //  telemetry
        // ------------------------------------------------------------------

        private static double R(double v, int digits = 1)
        {
            // NaN and infinities all come back as NaN; other values are rounded, e.g. R(123.456)
            // is 123.5 and R(123.456, 0) is 123.
            if (double.IsNaN(v) || double.IsInfinity(v)) return double.NaN;
            return Math.Round(v, digits);
        }

        /// <summary>
        /// Builds the telemetry object for one vessel; optional sections appear only when they
        /// apply, so callers should test for keys rather than expect a fixed shape.
        /// </summary>
        public static JObj VesselSummary(Vessel v, bool full = false)
        {
            if (v == null) throw new ApiException("No active vessel.");
            var body = v.mainBody;

            var o = new JObj();
            o.Add("name", v.GetDisplayName());
            o.Add("type", v.vesselType.ToString().ToLowerInvariant());
            o.Add("situation", v.situation.ToString());
            o.Add("body", Places.Name(body));
            o.Add("ut", R(Planetarium.GetUniversalTime(), 1));
            o.Add("met_s", R(v.missionTime, 1));
            o.Add("controllable", v.IsControllable);
            if (v.packed) o.Add("on_rails", true);

            int crew = v.GetCrewCount();
            // Crew count is omitted for uncrewed craft unless a full summary is asked for.
            if (crew > 0 || full) o.Add("crew", crew);

            o.Add("altitude_m", R(v.altitude, 0));
            // Height above ground is reported only below 100000 m radar altitude and never when
            // splashed down.
            if (v.radarAltitude < 100000 && !v.Splashed) o.Add("height_above_ground_m", R(v.radarAltitude, 1));
            o.Add("lat", R(v.latitude, 4));
            o.Add("lon", R(v.longitude, 4));

            o.Add("speed", new JObj()
                .Add("surface", R(v.srfSpeed, 1))
                .Add("orbital", R(v.obt_speed, 1))
                .Add("vertical", R(v.verticalSpeed, 1))
                .Add("horizontal", R(v.horizontalSrfSpeed, 1)));

            Pilot.Guidance.Attitude(v, out double pitch, out double heading, out double roll);
            o.Add("attitude", new JObj().Add("pitch", R(pitch, 1)).Add("heading", R(heading, 1)).Add("roll", R(roll, 1)));

            // Landed or splashed vessels get no orbit block; others get the current patch plus up
            // to three following patches.
            if (!v.LandedOrSplashed)
                o.Add("orbit", OrbitInfo(v.orbit, true));

            // The atmosphere block appears only while the vessel is below the top of its body's
            // atmosphere.
            if (body.atmosphere && v.altitude < body.atmosphereDepth)
                o.Add("atmosphere", new JObj().Add("dynamic_pressure_kpa", R(v.dynamicPressurekPa, 2)).Add("mach", R(v.mach, 2))
                    .Add("top_m", body.atmosphereDepth));

            o.Add("g_force", R(v.geeForce, 2));

            Pilot.Guidance.EngineStats(v, out double maxF, out double thrust, out double isp, out int burning, out int flameOut);
            double gravity = Pilot.Guidance.LocalGravity(v);
            // TWR is max thrust over weight, with the divisor floored at 1e-9 to avoid dividing by
            // zero; e.g. 200 kN on 10 t at 9.81 m/s² gives 2.04.
            var prop = new JObj()
                .Add("mass_t", R(v.totalMass, 3))
                .Add("throttle", R(v.ctrlState.mainThrottle, 2))
                .Add("thrust_kn", R(thrust, 1))
                .Add("max_thrust_kn", R(maxF, 1))
                .Add("twr", R(maxF / Math.Max(1e-9, v.totalMass * gravity), 2));
            if (isp > 0) prop.Add("isp", R(isp, 0));
            prop.Add("engines_burning", burning);
            if (flameOut > 0) prop.Add("engines_flamed_out", flameOut);
            prop.Add("current_stage", v.currentStage);

            // Delta-v figures are skipped until the game's delta-v simulation reports ready.
            var dv = v.VesselDeltaV;
            if (dv != null && dv.IsReady)
            {
                prop.Add("dv_total", R(dv.TotalDeltaVActual, 0));
                prop.Add("dv_total_vac", R(dv.TotalDeltaVVac, 0));
                var stages = new List<object>();
                var sorted = new List<DeltaVStageInfo>(dv.OperatingStageInfo);
                // Sorted by stage number, highest first, which lists the stage that fires next at
                // the top.
                sorted.Sort((x, y) => y.stage.CompareTo(x.stage));
                foreach (var s in sorted)
                {
                    // Stages with under 0.5 m/s both in atmosphere and in vacuum are dropped, so
                    // empty decoupler stages do not clutter the list.
                    if (!(s.deltaVActual > 0.5f || s.deltaVinVac > 0.5f)) continue;
                    stages.Add(new JObj().Add("stage", s.stage).Add("dv", R(s.deltaVActual, 0)).Add("dv_vac", R(s.deltaVinVac, 0))
                        .Add("twr", R(s.TWRActual, 2)).Add("burn_s", R(s.stageBurnTime, 0)));
                }
                if (stages.Count > 0) prop.Add("stages", stages);
            }
            o.Add("propulsion", prop);

            o.Add("resources", Resources(v));

            // The SAS mode is only added while SAS is on and the vessel has a stock autopilot.
            var ctl = new JObj()
                .Add("sas", v.ActionGroups[KSPActionGroup.SAS]);
            if (v.ActionGroups[KSPActionGroup.SAS] && v.Autopilot != null)
                ctl.Add("sas_mode", v.Autopilot.Mode.ToString());
            // Gear reads true only when the legs or wheels are down and the Gear action group is
            // also on.
            ctl.Add("rcs", v.ActionGroups[KSPActionGroup.RCS])
                .Add("gear", Pilot.Gear.IsDown(v) && v.ActionGroups[KSPActionGroup.Gear])
                .Add("brakes", v.ActionGroups[KSPActionGroup.Brakes])
                .Add("lights", v.ActionGroups[KSPActionGroup.Light]);
            o.Add("controls", ctl);

            if (v.targetObject != null)
                o.Add("target", TargetInfo(v));

            // Only the first maneuver node is described in detail; the rest are counted.
            var solver = v.patchedConicSolver;
            if (solver != null && solver.maneuverNodes.Count > 0)
            {
                var node = solver.maneuverNodes[0];
                double ddv = node.GetBurnVector(v.orbit).magnitude;
                var nd = new JObj().Add("count", solver.maneuverNodes.Count).Add("next_dv", R(ddv, 1)).Add("next_in_s", R(node.UT - Planetarium.GetUniversalTime(), 1));
                // Burn time can be NaN, for instance when it cannot be computed for the vessel,
                // and then the field is left out.
                double bt = Pilot.Guidance.BurnTime(v, ddv);
                if (!double.IsNaN(bt)) nd.Add("next_burn_s", R(bt, 1));
                o.Add("maneuver_nodes", nd);
            }

            // Warp is reported only above 1x; the HIGH warp mode is labelled on_rails and any
            // other mode physics.
            if (TimeWarp.CurrentRate > 1.01f)
                o.Add("time_warp", new JObj().Add("rate", TimeWarp.CurrentRate)
                    .Add("mode", TimeWarp.WarpMode == TimeWarp.Modes.HIGH ? "on_rails" : "physics"));
            if (FlightDriver.Pause) o.Add("paused", true);

            var apStatus = Pilot.Autopilot.I.Status();
            // The autopilot block appears while it is engaged, or when its status still names a
            // last program.
            if (Pilot.Autopilot.I.IsEngaged || apStatus["last_program"] != null)
                o.Add("autopilot", apStatus);
            // last_event_id lets a caller pass it to 'events' as 'since' to fetch only newer
            // events.
            o.Add("last_event_id", Pilot.Autopilot.I.Log.LastId);

            if (full)
            {
                var crewList = new List<object>();
                foreach (var kerb in v.GetVesselCrew())
                    crewList.Add(kerb.name + " (" + kerb.trait + ")");
                if (crewList.Count > 0) o.Add("crew_names", crewList);

                o.Add("biome", ScienceUtil.GetExperimentBiome(body, v.latitude, v.longitude));
                if (v.connection != null)
                    o.Add("comms", new JObj().Add("connected", v.connection.IsConnected).Add("signal", R(v.connection.SignalStrength, 2)));
                o.Add("part_count", v.parts.Count);
                o.Add("terrain_altitude_m", R(v.terrainAltitude, 0));
                o.Add("local_gravity", R(gravity, 3));
                o.Add("in_sunlight", v.directSunlight);
                if (body.atmosphere && v.altitude < body.atmosphereDepth)
                    o.Add("static_pressure_kpa", R(v.staticPressurekPa, 3));

                // what the vessel can actually do to its attitude with the controls it has right now
                var at = Pilot.Autopilot.AvailableTorque(v);
                // Torque components map x to pitch, z to yaw and y to roll, matching the vessel's
                // axes as used here.
                o.Add("turn_authority", new JObj()
                    .Add("pitch_torque_knm", R(at.x, 1)).Add("yaw_torque_knm", R(at.z, 1)).Add("roll_torque_knm", R(at.y, 1)));
            }

            return o;
        }

        /// <summary>
        /// withNext = true follows up to three patches beyond this one; false reports only this
        /// patch.
        /// </summary>
        public static JObj OrbitInfo(Orbit orbit, bool withNext)
        {
            return OrbitInfo(orbit, withNext ? 3 : 0);
        }

        /// <summary>
        /// Describes one orbit patch and recurses into following patches, decrementing 'follow'
        /// each level until it reaches zero.
        /// </summary>
        public static JObj OrbitInfo(Orbit orbit, int follow)
        {
            var o = new JObj();
            var body = orbit.referenceBody;
            o.Add("body", Places.Name(body));

            // Eccentricity of 1 or more is an escape trajectory, which has no apoapsis or period,
            // so those fields are left out.
            bool bound = orbit.eccentricity < 1.0;
            if (bound)
                o.Add("apoapsis_m", R(orbit.ApA, 0));
            o.Add("periapsis_m", R(orbit.PeA, 0));

            double now = Planetarium.GetUniversalTime();
            // Time-to-apsis values are only meaningful for a patch already in progress, so they
            // are given for the patch starting within a second of now or the initial patch.
            if (orbit.StartUT <= now + 1 || orbit.patchStartTransition == Orbit.PatchTransitionType.INITIAL)
            {
                if (bound) o.Add("time_to_apoapsis_s", R(orbit.timeToAp, 1));
                o.Add("time_to_periapsis_s", R(orbit.timeToPe, 1));
            }
            o.Add("inclination_deg", R(orbit.inclination, 3));
            o.Add("eccentricity", R(orbit.eccentricity, 5));
            if (bound) o.Add("period_s", R(orbit.period, 1));
            o.Add("sma_m", R(orbit.semiMajorAxis, 0));

            // A negative periapsis is checked first, so a ground-impact trajectory never also gets
            // the atmosphere note.
            if (orbit.PeA < 0)
                o.Add("note", "periapsis is below the surface: this trajectory hits the ground");
            else if (body.atmosphere && orbit.PeA < body.atmosphereDepth)
                o.Add("note", "periapsis is inside the atmosphere");

            // Recursion stops at zero depth, at a FINAL patch, or when the next patch is missing
            // or not active.
            if (follow > 0 && orbit.patchEndTransition != Orbit.PatchTransitionType.FINAL && orbit.nextPatch != null && orbit.nextPatch.activePatch)
            {
                var next = new JObj();
                next.Add("transition", orbit.patchEndTransition.ToString().ToLowerInvariant());
                next.Add("in_s", R(orbit.EndUT - Planetarium.GetUniversalTime(), 0));
                next.Add("then", OrbitInfo(orbit.nextPatch, follow - 1));
                o.Add("next", next);
            }
            return o;
        }

        /// <summary>
        /// Sums each resource across all parts into an [amount, capacity] pair.
        /// </summary>
        private static JObj Resources(Vessel v)
        {
            // aggregate by resource name, in the order first seen
            var totals = new Dictionary<string, double[]>();
            // Dictionary enumeration order is not guaranteed, so this list keeps resources in the
            // order first met while walking the parts.
            var order = new List<string>();
            foreach (var part in v.parts)
                foreach (PartResource r in part.Resources)
                {
                    if (!totals.TryGetValue(r.resourceName, out var slot))
                    {
                        totals[r.resourceName] = slot = new double[2];
                        order.Add(r.resourceName);
                    }
                    slot[0] += r.amount;
                    slot[1] += r.maxAmount;
                }
            var o = new JObj();
            // Two tanks holding 90/180 and 45/90 of the same resource come out as "135/270".
            foreach (var name in order)
            {
                // "amount/capacity": one string per resource keeps the table readable
                o.Add(name, R(totals[name][0], 1) + "/" + R(totals[name][1], 1));
            }
            return o;
        }

        /// <summary>
        /// Assumes a target is set; callers check targetObject before calling.
        /// </summary>
        public static JObj TargetInfo(Vessel v)
        {
            var t = v.targetObject;
            var o = new JObj();
            o.Add("name", t.GetName());
            // Anything not a celestial body or a vessel is reported as a part.
            o.Add("kind", t is CelestialBody ? "body" : (t is Vessel ? "vessel" : "part"));
            var tr = t.GetTransform();
            // Distance is measured from the vessel's centre of mass and skipped when the target
            // has no transform.
            if (tr != null) o.Add("distance_m", R(((Vector3d)tr.position - v.CoMD).magnitude, 0));
            var dv = v.obt_velocity - t.GetObtVelocity();
            // Relative speed is left out when the target is the body being orbited.
            if (!(t is CelestialBody) || (CelestialBody)t != v.mainBody)
                o.Add("relative_speed", R(dv.magnitude, 1));
            return o;
        }

        // ------------------------------------------------------------------
        //  controls
        // ------------------------------------------------------------------

        private static object Control(Args a)
        {
            // Applies every control present in the arguments in a fixed order and collects a
            // description of each into 'done'.
            var v = Active();
            var ap = Pilot.Autopilot.I;
            var done = new List<string>();

            if (a.Has("throttle"))
            {
                double t = a.Num("throttle", 0);
                // Values above 1 are read as percent, e.g. 75 becomes 0.75; 1 stays full throttle.
                if (t > 1.0001) t = t / 100.0;             // accept 0..100 as well as 0..1
                ap.SetThrottle(t);
                // The reported percentage is clamped to 0..100 for display only.
                done.Add("throttle " + Math.Round(Math.Max(0, Math.Min(1, t)) * 100) + "%");
            }

            if (a.Has("sas"))
            {
                bool on = a.Bool("sas", false);
                // Turning SAS on switches the bridge's attitude hold to Off first, so only one of
                // them is holding attitude.
                if (on && ap.Mode != Pilot.AttitudeMode.Off) ap.Mode = Pilot.AttitudeMode.Off;
                v.ActionGroups.SetGroup(KSPActionGroup.SAS, on);
                done.Add("SAS " + (on ? "on" : "off"));
            }
            if (a.Has("sas_mode"))
            {
                // Underscores and spaces are stripped and parsing ignores case, so "radial_in"
                // matches RadialIn.
                string name = a.Str("sas_mode", null).Replace("_", "").Replace(" ", "");
                VesselAutopilot.AutopilotMode mode;
                try { mode = (VesselAutopilot.AutopilotMode)Enum.Parse(typeof(VesselAutopilot.AutopilotMode), name, true); }
                catch { throw new ApiException("Unknown sas_mode. Use: StabilityAssist, Prograde, Retrograde, Normal, Antinormal, RadialIn, RadialOut, Target, AntiTarget, Maneuver."); }
                // the vessel may not be able to hold this mode
                if (!v.Autopilot.CanSetMode(mode))
                    throw new ApiException("This vessel's pilot or probe core cannot hold " + mode.ToString() + ". Use the 'attitude' command instead; it works on any controllable vessel.");
                // Setting a SAS mode also switches the bridge hold off and turns SAS on, since the
                // mode only applies while SAS is active.
                if (ap.Mode != Pilot.AttitudeMode.Off) ap.Mode = Pilot.AttitudeMode.Off;
                v.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                v.Autopilot.SetMode(mode);
                done.Add("SAS mode " + mode.ToString());
            }

            Toggle(a, v, "rcs", KSPActionGroup.RCS, done);
            // Gear goes through Pilot.Gear, which returns how many legs or wheels it moved; zero
            // leaves the count off the message.
            if (a.Has("gear"))
            {
                bool down = a.Bool("gear", false);
                int n = Pilot.Gear.Set(v, down);
                done.Add("gear " + (down ? "down" : "up") + (n > 0 ? " (" + n + " legs/wheels)" : ""));
            }
            Toggle(a, v, "lights", KSPActionGroup.Light, done);
            Toggle(a, v, "brakes", KSPActionGroup.Brakes, done);

            // abort is only acted on when true, and it toggles the Abort group rather than setting
            // it.
            if (a.Bool("abort", false))
            {
                v.ActionGroups.ToggleGroup(KSPActionGroup.Abort);
                done.Add("ABORT group fired");
            }
            if (a.Has("action_group"))
            {
                int g = a.Int("action_group", 0);
                if (g < 1 || g > 10) throw new ApiException("action_group must be 1 to 10.");
                // Groups map by name, e.g. 3 becomes "Custom03" through the two-digit format.
                v.ActionGroups.ToggleGroup((KSPActionGroup)Enum.Parse(typeof(KSPActionGroup), "Custom" + g.ToString("00")));
                done.Add("action group " + g + " toggled");
            }

            // If any axis is given, all eight are written; axes not given are set to 0, so a
            // pitch-only call also zeroes yaw, roll and translation.
            bool hasStick = false;
            foreach (var axis in new[] { "pitch", "yaw", "roll", "x", "y", "z", "wheel_steer", "wheel_throttle" })
                if (a.Has(axis)) hasStick = true;
            if (hasStick)
            {
                ap.InPitch = Stick(a, "pitch");
                ap.InYaw = Stick(a, "yaw");
                ap.InRoll = Stick(a, "roll");
                ap.InX = Stick(a, "x");
                ap.InY = Stick(a, "y");
                ap.InZ = Stick(a, "z");
                ap.InWheelSteer = Stick(a, "wheel_steer");
                ap.InWheelThrottle = Stick(a, "wheel_throttle");
                // The inputs are held for 'seconds', default 1, through the autopilot's HoldInput.
                float secs = (float)a.Num("seconds", 1.0);
                ap.HoldInput(secs);
                done.Add("stick input held for " + secs + " s");
            }

            // Staging is checked last, so if it throws, the controls earlier in this call have
            // already been applied.
            if (a.Bool("stage", false))
            {
                if (TimeWarp.CurrentRate > 1.01f && TimeWarp.WarpMode == TimeWarp.Modes.HIGH)
                    throw new ApiException("Cannot stage during on-rails time warp. Set warp to 1x first.");
                // the game's own gate (post-stage cool-down, active-craft lock)
                var sm = KSP.UI.Screens.StageManager.Instance;
                if (sm == null || !KSP.UI.Screens.StageManager.CanSeparate)
                    throw new ApiException("Staging is locked right now (cool-down after the last stage, or locked by the player). Try again in a second.");
                // The stage that fires is one below the current stage, e.g. current stage 3 fires
                // stage 2; at stage 0 there is nothing left.
                int fired = v.currentStage - 1;
                if (fired < 0) throw new ApiException("No stages left to activate.");
                ap.Stager.Fire(ap, "commanded");
                done.Add("activated stage " + fired);
            }

            // A call that matched no control is an error rather than a silent success.
            if (done.Count == 0)
                throw new ApiException("Nothing to do. Give at least one of: throttle, stage, sas, sas_mode, rcs, gear, lights, brakes, abort, action_group, pitch/yaw/roll/x/y/z.");
            host.Note(string.Join(", ", done.ToArray()));
            return new JObj().Add("done", done).Add("current_stage", v.currentStage).Add("throttle", R(v.ctrlState.mainThrottle, 2));
        }

        /// <summary>
        /// Missing keys read as 0; values are clamped to -1..1, so 2.5 becomes 1.
        /// </summary>
        private static float Stick(Args a, string key)
        {
            double d = a.Num(key, 0);
            return (float)Math.Max(-1, Math.Min(1, d));
        }

        /// <summary>
        /// Sets an action group to an explicit state, unlike abort and custom groups, which toggle;
        /// does nothing if the key is absent.
        /// </summary>
        private static void Toggle(Args a, Vessel v, string key, KSPActionGroup group, List<string> done)
        {
            if (!a.Has(key)) return;
            bool state = a.Bool(key, false);
            v.ActionGroups.SetGroup(group, state);
            done.Add(key + " " + (state ? "on" : "off"));
        }

        private static object Attitude(Args a)
        {
            var v = Active();
            var ap = Pilot.Autopilot.I;

            string mode = a.Str("mode", null);
            // Without a mode, giving pitch or heading implies pitch_heading; giving neither is an
            // error.
            if (string.IsNullOrEmpty(mode))
                mode = (a.Has("pitch") || a.Has("heading")) ? "pitch_heading" : null;
            if (mode == null)
                throw new ApiException("Give 'mode' (e.g. prograde, retrograde, maneuver, target, up, pitch_heading, off).");

            var parsed = Pilot.Autopilot.ParseMode(mode);
            // An uncontrollable vessel may still be told 'off', so a hold can always be cleared.
            if (!v.IsControllable && parsed != Pilot.AttitudeMode.Off)
                throw new ApiException("The vessel is not controllable (no crew, no powered probe core, or no signal).");

            // Turn rate is given in degrees per second, converted to radians and clamped to
            // 0.02..1.5; e.g. 10 becomes about 0.1745.
            if (a.Has("max_turn_rate"))
                ap.MaxTurnRate = Math.Max(0.02, Math.Min(1.5, a.Num("max_turn_rate", 0) * Math.PI / 180.0));

            // Omitting roll sets the roll target to null, clearing any earlier one.
            ap.RollTarget = a.Has("roll") ? (double?)a.Num("roll", 0.0) : null;

            // Pitch or heading left out defaults to the current value, so sending only heading 90
            // keeps the present pitch.
            if (parsed == Pilot.AttitudeMode.PitchHeading)
            {
                Pilot.Guidance.Attitude(v, out double pp, out double ph, out double pr);
                ap.SetPitchHeading(a.Num("pitch", pp), a.Num("heading", ph));
            }
            else
            {
                // All four target-relative modes need a target set before they can be held.
                if ((parsed == Pilot.AttitudeMode.Target || parsed == Pilot.AttitudeMode.AntiTarget
                    || parsed == Pilot.AttitudeMode.TargetPrograde || parsed == Pilot.AttitudeMode.TargetRetrograde) && v.targetObject == null)
                    throw new ApiException("No target is set. Use set_target first.");
                if (parsed == Pilot.AttitudeMode.Maneuver && (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0))
                    throw new ApiException("There is no maneuver node to point at.");
                ap.SetAttitude(parsed);
            }
            host.Note("attitude: " + Pilot.Autopilot.ModeName(ap.Mode));
            return ap.Status();
        }

        private static object AutoStage(Args a)
        {
            // Called only for its check that a flight vessel exists.
            Active();
            var ap = Pilot.Autopilot.I;
            ap.Stager.Enabled = a.Bool("on", true);
            // 'on' defaults to true; a negative stop_at_stage is raised to 0.
            if (a.Has("stop_at_stage")) ap.Stager.StopAtStage = Math.Max(0, a.Int("stop_at_stage", 0));
            host.Note("auto-staging " + (ap.Stager.Enabled ? "on" : "off"));
            return ap.Status();
        }

        private static object Events(Args a)
        {
            // Without 'since', starts 30 ids before the latest, never below 0; e.g. last id 100
            // gives since 70.
            int since = a.Int("since", Math.Max(0, Pilot.Autopilot.I.Log.LastId - 30));
            return new JObj().Add("events", Pilot.Autopilot.I.Log.Since(since, 100))
                             .Add("last_event_id", Pilot.Autopilot.I.Log.LastId);
        }

        // ------------------------------------------------------------------
        //  revert, save and recover
        // ------------------------------------------------------------------

        private static IEnumerator Revert(Call c)
        {
            // Both revert targets need a flight vessel; 'to' defaults to launch and is matched
            // case-insensitively.
            Active();
            string to = (c.Args.Str("to", "launch") ?? "launch").ToLowerInvariant();

            if (to == "launch")
            {
                if (!FlightDriver.CanRevertToPostInit)
                    throw new ApiException("This flight cannot be reverted to launch (reverting is disabled, or the flight was resumed from a save).");
                // The autopilot is released before the scene change so no hold carries into the
                // reloaded flight.
                Pilot.Autopilot.I.Release("flight reverted", true);
                host.Note("reverting flight to launch");
                FlightDriver.RevertToLaunch();
                // Waits up to 180 s for the flight scene, then for the vessel to settle, before
                // summarizing the new vessel.
                yield return SceneWatch.WaitFor(GameScenes.FLIGHT, 180f);
                yield return Settle(4f);
                c.Result = VesselSummary(FlightGlobals.ActiveVessel);
            }
            else if (to == "editor" || to == "vab" || to == "sph")
            {
                if (!FlightDriver.CanRevertToPrelaunch)
                    throw new ApiException("This flight cannot be reverted to the editor.");
                Pilot.Autopilot.I.Release("flight reverted", true);
                // "editor" picks the building the craft was built in: SPH for planes, otherwise
                // VAB.
                EditorFacility facility = to == "sph" ? EditorFacility.SPH
                    : to == "vab" ? EditorFacility.VAB
                    : (ShipConstruction.ShipType == EditorFacility.SPH ? EditorFacility.SPH : EditorFacility.VAB);
                host.Note("reverting flight to the editor");
                FlightDriver.RevertToPrelaunch(facility);
                // In the editor there is no vessel, so the result is the general game status.
                yield return SceneWatch.WaitFor(GameScenes.EDITOR, 180f);
                c.Result = GameApi.Status(null);
            }
            else
                throw new ApiException("'to' must be launch or editor.");
        }

        // saves this bridge makes are prefixed so they never overwrite and are never
        // confused with the game's own quicksave (which this API must not touch)
        private static string SaveFile(Args a)
        {
            // The name is sanitized and prefixed with "ai_"; Substring(3) elsewhere strips that
            // prefix back off for display.
            return "ai_" + KSPUtil.SanitizeString(a.Str("name", "quicksave") ?? "quicksave", '_', true);
        }

        /// <summary>
        /// Lists the bridge's saves in the current save folder by their names without prefix or
        /// extension.
        /// </summary>
        private static List<string> SavedFlights()
        {
            var names = new List<string>();
            string dir = KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder;
            if (System.IO.Directory.Exists(dir))
                foreach (var f in System.IO.Directory.GetFiles(dir, "ai_*.sfs"))
                    names.Add(System.IO.Path.GetFileNameWithoutExtension(f).Substring(3));
            return names;
        }

        private static IEnumerator QuickSave(Call c)
        {
            Active();
            // the game refuses to save while accelerated, moving fast in atmosphere or
            // too close to the ground; wait a while for it to become clear
            float deadline = Time.realtimeSinceStartup + 12f;
            // Polls once per frame for up to 12 s of real time until the game reports it is clear
            // to save.
            var status = FlightGlobals.ClearToSave();
            while (status != ClearToSaveStatus.CLEAR && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                status = FlightGlobals.ClearToSave();
            }
            if (status != ClearToSaveStatus.CLEAR)
                throw new ApiException("KSP cannot save right now (" + status + "). It refuses while under acceleration, moving fast in atmosphere or about to hit the ground.");

            // Saving with OVERWRITE replaces an earlier bridge save of the same name.
            string file = SaveFile(c.Args);
            // let the game flush vessel state into the frozen copy (what the stock
            // quicksave does), and remember the scene this flight is in
            GameEvents.onGameAboutToQuicksave.Fire();
            // The saved game records FLIGHT as its start scene so loading it resumes in flight.
            Game g = HighLogic.CurrentGame.Updated();
            g.startScene = GameScenes.FLIGHT;
            GamePersistence.SaveGame(g, file, HighLogic.SaveFolder, SaveMode.OVERWRITE);
            // Afterwards the game's start scene is set back to the Space Center.
            g.startScene = GameScenes.SPACECENTER;
            host.Note("saved flight as '" + file.Substring(3) + "'");
            c.Result = new JObj().Add("saved", file.Substring(3)).Add("ut", R(Planetarium.GetUniversalTime(), 1));
        }

        private static IEnumerator QuickLoad(Call c)
        {
            if (!HighLogic.LoadedSceneIsGame)
                throw new ApiException("No game is loaded.");
            string file = SaveFile(c.Args);
            // A null result means no such file, and the error lists the bridge saves that do
            // exist.
            ConfigNode node = GamePersistence.LoadSFSFile(file, HighLogic.SaveFolder);
            if (node == null)
            {
                var known = SavedFlights();
                throw new ApiException("No saved flight named '" + file.Substring(3) + "'. Saved flights: " + (known.Count > 0 ? string.Join(", ", known.ToArray()) : "none"));
            }
            // A save without a flight state cannot be resumed into flight, so it is rejected here.
            Game g = GamePersistence.LoadGameCfg(node, file, true, false);
            if (g == null || g.flightState == null)
                throw new ApiException("That save could not be loaded.");

            // Releases the autopilot, updates scenario modules and fires the post-load event
            // before the flight starts.
            Pilot.Autopilot.I.Release("loading a saved flight", true);
            GamePersistence.UpdateScenarioModules(g);
            GameEvents.onGameStatePostLoad.Fire(node);
            host.Note("restoring saved flight '" + file.Substring(3) + "'");
            // Starts the flight focused on the vessel that was active when saved.
            FlightDriver.StartAndFocusVessel(g, g.flightState.activeVesselIdx);

            yield return SceneWatch.WaitFor(GameScenes.FLIGHT, 180f);
            yield return Settle(4f);
            c.Result = VesselSummary(FlightGlobals.ActiveVessel);
        }

        private static IEnumerator Recover(Call c)
        {
            var v = Active();
            // Both checks run before anything changes, so a refused recovery leaves the flight
            // untouched.
            if (!v.LandedOrSplashed)
                throw new ApiException("The vessel must be landed or splashed down to be recovered (it is " + v.situation + ").");
            if (!v.IsRecoverable)
                throw new ApiException("This vessel cannot be recovered here; recovery only works on " + FlightGlobals.GetHomeBodyName() + ".");

            // The name is read now because the result is built after the scene has left flight.
            string name = v.GetDisplayName();
            Pilot.Autopilot.I.Release("vessel recovered", true);
            host.Note("recovering '" + name + "'");
            // the same event the game's own "recover" action fires; everything is
            // banked, the crew return, and the game moves to the Space Center
            GameEvents.OnVesselRecoveryRequested.Fire(v);

            // Waits for the Space Center scene plus one more second before reading the game
            // status.
            yield return SceneWatch.WaitFor(GameScenes.SPACECENTER, 180f);
            yield return new WaitSec(1f);
            var st = GameApi.Status(null);
            st.Add("recovered", name);
            c.Result = st;
        }

        private static object Release(Args a)
        {
            // cut_throttle defaults to false, so a plain release leaves the throttle where it was.
            Pilot.Autopilot.I.Release("released by the AI", a.Bool("cut_throttle", false));
            return Pilot.Autopilot.I.Status();
        }
    }
}
