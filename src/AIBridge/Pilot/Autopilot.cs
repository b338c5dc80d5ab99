/*
 * Runs one shared flight computer for the active vessel and defines the Program base class it
 * drives. The static FixedTick calls Tick, which tracks the flight scene, binds the OnFlyByWire
 * callback to whichever vessel is active, and advances the running Program, the aircraft hold, the
 * stager and the throttle hold. Commands such as SetAttitude, SetThrottle and HoldInput only set
 * fields; OnFlyByWire later writes those fields into the control state and samples them into
 * Trace. Release clears every hold and gives attitude back to stock SAS. A Program runs until
 * Finish, Fail or Abort sets Done, and EndProgram then turns its Result into LastProgramSummary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>
    /// The bridge's own flight computer. It provides an attitude hold and a
    /// throttle hold, wheel and translation overrides, held console input, and
    /// a running program. All of these are written into the control state from
    /// the vessel's fly-by-wire callback.
    ///
    /// The attitude hold turns at the rate that the available torque can still
    /// brake. This lets it come to rest on the target. The available torque is
    /// read from the control surfaces and torque providers, not assumed.
    /// </summary>
    public sealed class Autopilot
    {
        /// <summary>
        /// The single shared instance; every static member below forwards to it.
        /// </summary>
        public static Autopilot I { get; } = new Autopilot();
        public static bool Engaged { get { return I.IsEngaged; } }
        public static void FixedTick() { I.Tick(); }
        public static string Describe() { return I.DescribeState(); }

        /// <summary>
        /// Releases without zeroing the throttle, so the vessel keeps its current main throttle.
        /// </summary>
        public static void Disengage(string reason) { I.Release(reason, false); }

        /// <summary>KSP exiting, or the assembly telling us to let go of everything.</summary>
        public static void Shutdown()
        {
            // Release runs before Unbind because HandBackToSas does nothing once Vessel is null.
            // The true argument zeroes a held throttle.
            I.Release("AI Bridge unloaded", true);
            EvaControl.ReleaseAll();
            AIBridge.Api.VoiceApi.Shutdown();
            I.Unbind();
            I.Log.Unhook();
        }

        /// <summary>
        /// Stager is ticked from Tick every frame and returns early by itself when it is not
        /// enabled.
        /// </summary>
        public readonly FlightLog Log = new FlightLog();
        public readonly AutoStager Stager = new AutoStager();
        public readonly Narrator Narrator = new Narrator();
        public readonly AircraftHold Plane = new AircraftHold();

        // Column order of each Trace row. Record must write its values in this order.
        public const string TraceColumns =
            "t,state,speed,alt,vs,pitch,bank,heading,track,aoa,c_pitch,c_roll,c_yaw,c_wheel,throttle,phase";
        /// <summary>
        /// One comma-joined row per sample. Record keeps only the newest 6000 rows.
        /// </summary>
        public readonly List<string> Trace = new List<string>();
        /// <summary>
        /// Starts at -1 so that the first engaged physics step is always sampled.
        /// </summary>
        private double lastTraceUT = -1;

        // Set by commands and programs, and applied in the fly-by-wire callback.
        public AttitudeMode Mode;
        public double Pitch;
        public double Heading;
        public Vector3d FixedDirection;
        /// <summary>
        /// DriveAttitude uses this only when the RollFrom and RollToward pair is not fully set,
        /// because the pair takes precedence.
        /// </summary>
        public double? RollTarget;            // degrees of bank
        public Vector3d? RollFrom;            // rolled about the nose onto RollToward
        public Vector3d? RollToward;
        /// <summary>
        /// Null means no throttle hold. SetThrottle clamps the value to 0..1.
        /// </summary>
        public double? Throttle;
        public double MaxTurnRate = 0.3;      // rad/s, upper limit on the commanded turn rate
        public float? WheelThrottle;
        public float? WheelSteer;
        public float? YawOverride;
        /// <summary>
        /// A world-space direction. OnFlyByWire converts it into the vessel's translation axes.
        /// </summary>
        public Vector3d? Translation;

        // Input held from the console. It is laid over the control state after
        // the pilot's own writes while the hold lasts.
        public float InPitch, InYaw, InRoll, InX, InY, InZ, InWheelSteer, InWheelThrottle;
        /// <summary>
        /// A realtime deadline. A value of -1 means no hold is active.
        /// </summary>
        private float inputUntil = -1f;

        public bool UseTrim;                  // integrate a standing offset into the attitude commands
        /// <summary>
        /// The time constant of the trim integrator, in seconds.
        /// </summary>
        private const float TrimTime = 1f; private Vector3 trim = Vector3.zero;

        public Vessel Vessel { get; private set; }
        public bool HandingOver { get; private set; }
        public Program Program { get; private set; }
        public bool LastProgramFailed { get; private set; }
        public int ProgramsFinished { get; private set; }
        /// <summary>
        /// The pointing error in degrees. It is NaN until DriveAttitude computes one, and after a
        /// mode change or when there is no target direction.
        /// </summary>
        public double AngleError { get; private set; } = double.NaN;
        public string LastProgramSummary;

        public bool IsEngaged
        {
            // Every active hold counts as engaged. The console input hold counts only until its
            // deadline passes.
            get { return Mode != AttitudeMode.Off || Throttle != null || Program != null || Stager.Enabled || Plane.Enabled || Translation != null || Time.realtimeSinceStartup < inputUntil; }
        }

        /// <summary>
        /// Bind does not detach an earlier hook, so callers must call Unbind first. Tick does so,
        /// and RequireVessel binds only when nothing is bound.
        /// </summary>
        private void Bind(Vessel v)
        {
            Vessel = v;
            if (v == null) return;
            hook = OnFlyByWire;
            v.OnFlyByWire += hook;
            // A value above ten forces AvailableTorque to be read on the first DriveAttitude call
            // after binding.
            torqueAge = 1000;
            Log.Hook();
        }

        private void Unbind()
        {
            // A failure while detaching is ignored so that the fields below are still cleared.
            if (Vessel != null && hook != null) { try { Vessel.OnFlyByWire -= hook; } catch { } }
            Vessel = null; hook = null;
        }

        /// <summary>
        /// Handles everything outside the fly-by-wire callback. This covers
        /// spotting flight beginning and ending, the running program, the
        /// aircraft hold, auto-staging and the throttle hold. The attitude
        /// itself is executed in the flight callback.
        /// </summary>
        private void Tick()
        {
            // Outside flight, an engaged pilot is released and the hook is dropped. Once both are
            // cleared, later ticks return at once.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT || !FlightGlobals.ready || FlightGlobals.ActiveVessel == null)
            {
                if (Vessel != null || IsEngaged)
                {
                    if (IsEngaged) Release("left the flight scene", false);
                    Unbind();
                }
                return;
            }

            Vessel active = FlightGlobals.ActiveVessel;
            // The active vessel changed. The new vessel is bound, and an engaged pilot is kept
            // only if the program accepts the new vessel or the stager fired less than 3 s ago;
            // otherwise everything is released.
            if (active != Vessel)
            {
                bool had = Vessel != null;
                Unbind(); Bind(active);
                if (had && IsEngaged)
                {
                    if (Program != null && Program.SurvivesVesselChange(active)) Log.Add("active vessel is now '" + active.GetDisplayName() + "'");
                    else if (Stager.SecondsSinceStaging < 3) Log.Add("active vessel is now '" + active.GetDisplayName() + "' after staging");
                    else Release("active vessel changed to '" + active.GetDisplayName() + "'", false);
                }
            }
            // While the vessel is packed, the program, hold, stager and throttle are not advanced.
            if (Vessel.packed) return;

            if (Program != null)
            {
                // An exception from the program is turned into a failure. Fail sets Done, so
                // EndProgram runs in this same tick.
                try { Program.Tick(this, Vessel); }
                catch (Exception e) { BridgeHost.LogWarn("program " + Program.Name + " failed: " + e); Program.Fail("internal error: " + e.Message); }
                if (Program != null && Program.Done) EndProgram();
            }
            if (Plane.Enabled)
            {
                try { Plane.Tick(this, Vessel); }
                catch (Exception e) { BridgeHost.LogWarn("aircraft hold failed: " + e); Plane.Disengage(); }
            }

            Stager.Tick(this, Vessel);
            // The held throttle is also written to the shared input state each tick, besides the
            // fly-by-wire write.
            if (Throttle != null && FlightInputHandler.state != null) FlightInputHandler.state.mainThrottle = (float)Throttle.Value;
        }

        // --- commands ----------------------------------------------------------

        public void SetAttitude(AttitudeMode mode)
        {
            RequireVessel();
            // Engaging from Off switches stock SAS off. Returning to Off hands it back. Both run
            // before the early return below.
            if (mode != AttitudeMode.Off && Mode == AttitudeMode.Off) Vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            if (mode == AttitudeMode.Off && Mode != AttitudeMode.Off) HandBackToSas();
            if (mode == Mode) return;
            // Trim is reset only on engaging or disengaging, so switching between two active modes
            // keeps the learned trim.
            if (mode == AttitudeMode.Off || Mode == AttitudeMode.Off) trim = Vector3.zero;
            Mode = mode;
            AngleError = double.NaN;
            // Clears the smoothing history so that the new mode does not blend with the old
            // command.
            lastCmd = Vector3.zero;
        }

        public void SetPitchHeading(double pitch, double heading)
        {
            // Pitch is clamped to ±90, and heading is wrapped into 0..360. For example, -30
            // becomes ((-30)+360)%360 = 330, and 725 becomes 5.
            Pitch = Math.Max(-90, Math.Min(90, pitch));
            Heading = ((heading % 360) + 360) % 360;
            SetAttitude(AttitudeMode.PitchHeading);
        }

        public void SetThrottle(double? value)
        {
            RequireVessel();
            // Null ends the hold but leaves the main throttle at its last value.
            Throttle = value == null ? (double?)null : Math.Max(0, Math.Min(1, value.Value));
            // Written immediately so the change takes effect before the next tick.
            if (value != null && FlightInputHandler.state != null) FlightInputHandler.state.mainThrottle = (float)Throttle.Value;
        }

        /// <summary>
        /// Keeps the console input fields applied for the given number of
        /// seconds. Each message renews the hold.
        /// </summary>
        public void HoldInput(float seconds)
        {
            RequireVessel();
            // The duration is clamped to 0.05–120 s and counted from now, replacing any earlier
            // deadline.
            inputUntil = Time.realtimeSinceStartup + Mathf.Clamp(seconds, 0.05f, 120f);
        }

        public void ClearInput() { InPitch = InYaw = InRoll = InX = InY = InZ = InWheelSteer = InWheelThrottle = 0; inputUntil = -1; }

        /// <summary>Writes the pilot's commands into the control state each physics step.</summary>
        private void OnFlyByWire(FlightCtrlState s)
        {
            // Order matters. YawOverride comes after DriveAttitude, so it replaces the attitude
            // yaw.
            if (Vessel == null) return;
            if (Throttle != null) s.mainThrottle = (float)Throttle.Value;
            if (Mode != AttitudeMode.Off) DriveAttitude(s);
            if (WheelThrottle != null) s.wheelThrottle = WheelThrottle.Value;
            if (WheelSteer != null) s.wheelSteer = WheelSteer.Value;
            if (YawOverride != null) s.yaw = YawOverride.Value;
            if (Translation != null)
            {
                // The direction is negated and taken into the reference transform's frame. Local
                // y, the nose axis, feeds Z, and local z feeds Y. A translation along the nose
                // gives body (0,-1,0), so Z = -1.
                Vector3 body = Vessel.ReferenceTransform.InverseTransformDirection(-(Vector3)Translation.Value);
                s.X = Mathf.Clamp(body.x, -1, 1); s.Z = Mathf.Clamp(body.y, -1, 1); s.Y = Mathf.Clamp(body.z, -1, 1);
            }
            // The held input goes last so that it overrides what was written above.
            if (Time.realtimeSinceStartup < inputUntil)
            {
                // Zero means the axis is not held, so a held input cannot force an axis to exactly
                // zero.
                if (InPitch != 0) s.pitch = InPitch;
                if (InYaw != 0) s.yaw = InYaw;
                if (InRoll != 0) s.roll = InRoll;
                if (InX != 0) s.X = InX;
                if (InY != 0) s.Y = InY;
                if (InZ != 0) s.Z = InZ;
                if (InWheelSteer != 0) s.wheelSteer = InWheelSteer;
                if (InWheelThrottle != 0) s.wheelThrottle = InWheelThrottle;
            }
            if (IsEngaged) Record(s);
        }

        /// <summary>
        /// Records the flight state and what the pilot commanded. It is sampled
        /// every 0.2 s of game time while the pilot is engaged.
        /// </summary>
        private void Record(FlightCtrlState s)
        {
            double ut = Planetarium.GetUniversalTime();
            // Samples at most every 0.2 s of game time. If game time has gone backwards, a sample
            // is taken at once.
            if (ut - lastTraceUT < 0.2 && ut >= lastTraceUT) return;
            lastTraceUT = ut;
            Vessel v = Vessel; double bank = Aero.Bank(v);
            // Values follow TraceColumns order. The state column is L, S or F, bank is left blank
            // when NaN, and commas in the phase become semicolons so that the column count stays
            // fixed.
            Trace.Add(string.Join(",", new[] { Math.Round(v.missionTime, 1).ToString(), v.Landed ? "L" : (v.Splashed ? "S" : "F"),
                Math.Round(v.srfSpeed, 1).ToString(), Math.Round(v.altitude, 1).ToString(), Math.Round(v.verticalSpeed, 1).ToString(),
                Math.Round(Aero.Pitch(v), 1).ToString(), double.IsNaN(bank) ? "" : Math.Round(bank, 1).ToString(), Math.Round(Aero.NoseHeading(v), 1).ToString(),
                Math.Round(Aero.Track(v), 1).ToString(), Math.Round(Aero.AngleOfAttack(v), 1).ToString(),
                Math.Round(s.pitch, 2).ToString(), Math.Round(s.roll, 2).ToString(), Math.Round(s.yaw, 2).ToString(), Math.Round(s.wheelSteer, 2).ToString(), Math.Round(s.mainThrottle, 2).ToString(),
                Program != null ? Program.Phase.Replace(',', ';') : (Plane.Enabled ? "hold" : "") }));
            // At one row per 0.2 s, 6000 rows keep about 1200 s of game time.
            if (Trace.Count > 6000) Trace.RemoveRange(0, Trace.Count - 6000);
        }

        /// <summary>
        /// Points the nose along the guidance direction and rolls towards the
        /// roll target. Each axis is commanded on its own. When enabled, a trim
        /// term takes up a standing offset, and the result is smoothed against
        /// the previous command.
        /// </summary>
        private void DriveAttitude(FlightCtrlState s)
        {
            Vector3d target = Guidance.Direction(Vessel, this);
            // The method returns before writing pitch, roll or yaw, so those keep whatever the
            // control state already held.
            if (target.sqrMagnitude < 1e-12) { AngleError = double.NaN; return; }   // no direction to point at
            Transform rt = Vessel.ReferenceTransform;
            Vector3 nose = rt.up;
            Vector3 want = ((Vector3)target).normalized;
            float angle = Vector3.Angle(nose, want) * Mathf.Deg2Rad;
            AngleError = angle * Mathf.Rad2Deg;
            Vector3 axis = Vector3.Cross(nose, want);
            // When nose and target are parallel, the cross product vanishes. Above 1 rad of error
            // the nose points away, so it turns about the right axis; otherwise it is on target
            // and there is no axis.
            if (axis.sqrMagnitude < 1e-10f) axis = angle > 1f ? rt.right : Vector3.zero;   // pointing straight away: turn about any side
            else axis.Normalize();
            // A rotation vector in the vessel's frame whose length is the error angle. Only x
            // (pitch) and z (yaw) are used; roll comes from the roll targets.
            Vector3 err = rt.InverseTransformDirection(axis) * angle;

            // The torque is read again on the eleventh call after the last read.
            if (++torqueAge > 10) { torque = AvailableTorque(Vessel); torqueAge = 0; }
            Vector3 moi = Vessel.MOI;
            Vector3 omega = Vessel.angularVelocity;
            // dt is floored at 0.02 s, which sets the trim rate and the settle time.
            float dt = Mathf.Max(TimeWarp.fixedDeltaTime, 0.02f);

            float rollErr = 0f;
            if (RollFrom != null && RollToward != null)
            {
                Vector3 from = Vector3.ProjectOnPlane((Vector3)RollFrom.Value, nose);
                Vector3 to = Vector3.ProjectOnPlane((Vector3)RollToward.Value, nose);
                // The signed angle about the nose between the two vectors projected across it. It
                // is skipped when either vector lies nearly along the nose.
                if (from.sqrMagnitude > 0.01f && to.sqrMagnitude > 0.01f) rollErr = Vector3.SignedAngle(from, to, nose) * Mathf.Deg2Rad;
            }
            else if (RollTarget != null)
            {
                double bank = Aero.Bank(Vessel);
                // The bank difference goes through Aero.Wrap, is converted to radians and negated.
                // For a target of 30 and a bank of 10, this gives about -0.349 rad. With no roll
                // target, the roll error stays 0, so roll is only damped.
                if (!double.IsNaN(bank)) rollErr = -(float)(Aero.Wrap(RollTarget.Value - bank) * (Math.PI / 180));
            }

            Vector3 cmd = new Vector3(
                AxisCommand(err.x, omega.x, torque.x, moi.x, dt),
                AxisCommand(rollErr, omega.y, torque.y, moi.y, dt),
                AxisCommand(err.z, omega.z, torque.z, moi.z, dt));
            if (UseTrim)
            {
                for (int i = 0; i < 3; i++)
                {
                    float total = cmd[i] + trim[i];
                    // This is the anti-windup rule. Trim grows only while the total is within ±1
                    // or the command opposes it. With cmd 0.5 and dt 0.02, trim grows by 0.01 per
                    // step.
                    if (Mathf.Abs(total) < 1f || Mathf.Sign(cmd[i]) != Mathf.Sign(total))   // no winding up against the stop
                        trim[i] = Mathf.Clamp(trim[i] + cmd[i] * dt / TrimTime, -1f, 1f);
                    cmd[i] = Mathf.Clamp(cmd[i] + trim[i], -1f, 1f);
                }
            }
            else trim = Vector3.zero;
            // Blends 60% new with 40% old. A jump from 0 to 1 gives 0.6, then 0.84.
            cmd = Vector3.Lerp(lastCmd, cmd, 0.6f);
            lastCmd = cmd;
            s.pitch = cmd.x; s.roll = cmd.y; s.yaw = cmd.z;
        }

        /// <summary>
        /// Commands one axis. The turn rate is limited to what can still be
        /// braked to a stop at the target, and the control moves towards that
        /// rate.
        /// </summary>
        private float AxisCommand(float error, float rate, float torqueAvail, float inertia, float dt)
        {
            // The angular acceleration the torque allows, with inertia and the result both floored
            // to avoid division by zero.
            float accel = Mathf.Max(torqueAvail / Mathf.Max(inertia, 0.001f), 0.001f);
            float size = Mathf.Abs(error);
            // Three limits apply: 1.5 times the error; 0.7 times √(2·a·|e|), the speed that
            // acceleration a can still brake to rest within the error; and MaxTurnRate. For a =
            // 0.5 and e = 0.2, these give 0.3, 0.313 and 0.3, so the rate is 0.3 rad/s.
            float wantRate = Mathf.Min(Mathf.Min(size * 1.5f, 0.7f * Mathf.Sqrt(2f * accel * size)), (float)MaxTurnRate) * Mathf.Sign(error);
            float settle = Mathf.Max(0.25f, 2.5f * dt);
            // The rate shortfall is divided by a settle time of at least 0.25 s and by the
            // acceleration, then clamped and negated. From rest, in the example above,
            // 0.3/0.25/0.5 = 2.4, which clamps to 1 and outputs -1.
            return -Mathf.Clamp((wantRate - rate) / settle / accel, -1f, 1f);
        }

        private Vector3 lastCmd;

        /// <summary>
        /// The delegate is kept so that the exact instance can be removed in Unbind.
        /// </summary>
        private FlightInputCallback hook;

        // Available torque, re-read every ten physics steps as parts burn out,
        // stage away or enter the airstream.
        private Vector3 torque = Vector3.one; private int torqueAge = 1000;
        /// <summary>
        /// Sums a per-axis torque magnitude in the vessel's frame. A control surface counts the
        /// larger of its two potential lift torques, r × lift. A torque provider counts the mean of
        /// its negative and positive magnitudes. A module that throws is skipped.
        /// </summary>
        public static Vector3 AvailableTorque(Vessel v)
        {
            Vector3 total = Vector3.zero;
            foreach (Part part in v.parts)
                foreach (PartModule m in part.Modules)
                {
                    ModuleControlSurface cs = m as ModuleControlSurface;
                    if (cs != null)
                    {
                        // A part without a rigidbody, or one shielded from the airstream, gives no control torque.
                        try
                        {
                            if (part.Rigidbody == null || part.ShieldedFromAirstream) continue;
                            Vector3 r = part.Rigidbody.worldCenterOfMass - v.CurrentCoM;
                            Vector3 full = v.ReferenceTransform.InverseTransformDirection(Vector3.Cross(r, cs.GetPotentialLift(true)));
                            Vector3 none = v.ReferenceTransform.InverseTransformDirection(Vector3.Cross(r, cs.GetPotentialLift(false)));
                            if (!cs.ignorePitch) total.x += Mathf.Max(Mathf.Abs(full.x), Mathf.Abs(none.x));
                            if (!cs.ignoreRoll) total.y += Mathf.Max(Mathf.Abs(full.y), Mathf.Abs(none.y));
                            if (!cs.ignoreYaw) total.z += Mathf.Max(Mathf.Abs(full.z), Mathf.Abs(none.z));
                        }
                        catch { }
                        // A control surface is never also counted as a torque provider.
                        continue;
                    }
                    ITorqueProvider tp = m as ITorqueProvider;
                    if (tp != null)
                    {
                        try
                        {
                            Vector3 neg, pos; tp.GetPotentialTorque(out neg, out pos);
                            total.x += (Mathf.Abs(neg.x) + Mathf.Abs(pos.x)) * 0.5f;
                            total.y += (Mathf.Abs(neg.y) + Mathf.Abs(pos.y)) * 0.5f;
                            total.z += (Mathf.Abs(neg.z) + Mathf.Abs(pos.z)) * 0.5f;
                        }
                        catch { }
                    }
                }
            return total;
        }

        /// <summary>
        /// The first matching hold wins. The result is null when nothing is active.
        /// </summary>
        private string DescribeState()
        {
            if (Program != null) return Program.Name + ": " + Program.Phase;
            if (Plane.Enabled) return Plane.Describe();
            if (Mode != AttitudeMode.Off) return "holding " + ModeName(Mode) + (Throttle != null ? ", throttle " + Math.Round(Throttle.Value * 100) + "%" : "");
            if (Throttle != null) return "throttle " + Math.Round(Throttle.Value * 100) + "%";
            if (Stager.Enabled) return "auto-staging";
            return null;
        }

        public JObj Status()
        {
            JObj o = new JObj();
            o.Add("engaged", IsEngaged);
            if (Program != null)
            {
                o.Add("program", Program.Name);
                o.Add("phase", Program.Phase);
                // The elapsed game time since Start, to 0.1 s.
                o.Add("running_s", Math.Round(Planetarium.GetUniversalTime() - Program.StartedUT, 1));
                JObj d = Program.Detail();
                if (d != null && d.Count > 0) o.Add("detail", d);
            }
            else if (LastProgramSummary != null) o.Add("last_program", LastProgramSummary);
            o.Add("attitude", ModeName(Mode) + (Mode == AttitudeMode.PitchHeading ? " (pitch " + Math.Round(Pitch, 1) + ", heading " + Math.Round(Heading, 1) + ")" : ""));
            if (Mode != AttitudeMode.Off && !double.IsNaN(AngleError)) o.Add("pointing_error_deg", Math.Round(AngleError, 1));
            if (Throttle != null) o.Add("throttle_hold", Math.Round(Throttle.Value, 3));
            if (Stager.Enabled) o.Add("autostage", "on, stops before stage " + Stager.StopAtStage);
            if (Plane.Enabled && Vessel != null) o.Add("aircraft_hold", Plane.Status(Vessel));
            return o;
        }

        /// <summary>
        /// Gives explicit snake-case names. Any other member falls back to its lowercased enum
        /// name.
        /// </summary>
        public static string ModeName(AttitudeMode m)
        {
            switch (m)
            {
                case AttitudeMode.Off: return "off";
                case AttitudeMode.AntiNormal: return "anti_normal";
                case AttitudeMode.RadialOut: return "radial_out";
                case AttitudeMode.RadialIn: return "radial_in";
                case AttitudeMode.SurfacePrograde: return "surface_prograde";
                case AttitudeMode.SurfaceRetrograde: return "surface_retrograde";
                case AttitudeMode.AntiTarget: return "anti_target";
                case AttitudeMode.TargetPrograde: return "target_prograde";
                case AttitudeMode.TargetRetrograde: return "target_retrograde";
                case AttitudeMode.PitchHeading: return "pitch_heading";
                default: return m.ToString().ToLowerInvariant();
            }
        }

        public static AttitudeMode ParseMode(string name)
        {
            // Lowercases the name and turns hyphens and spaces into underscores, so "Anti-Normal"
            // matches "anti_normal". Null is treated as an empty string.
            string n = (name ?? "").ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            foreach (AttitudeMode m in Enum.GetValues(typeof(AttitudeMode)))
                if (ModeName(m) == n) return m;
            // Aliases that are checked after the canonical names.
            switch (n)
            {
                case "antinormal": return AttitudeMode.AntiNormal;
                case "radial": case "radial_plus": return AttitudeMode.RadialOut;
                case "anti_radial": case "radial_minus": return AttitudeMode.RadialIn;
                case "node": case "maneuver_node": return AttitudeMode.Maneuver;
                case "srf_prograde": return AttitudeMode.SurfacePrograde;
                case "srf_retrograde": return AttitudeMode.SurfaceRetrograde;
                case "none": case "release": return AttitudeMode.Off;
            }
            throw new ApiException("Unknown attitude mode '" + name + "'. Use one of: off, prograde, retrograde, normal, anti_normal, radial_out, radial_in, surface_prograde, surface_retrograde, up, target, anti_target, target_prograde, target_retrograde, maneuver, pitch_heading.");
        }

        public void Start(Program program)
        {
            RequireVessel();
            // The old program ends through EndProgram with the result "aborted (replaced by ...)",
            // which EndProgram reports as "stopped".
            if (Program != null) { Program.Abort("replaced by " + program.Name); EndProgram(); }
            Program = program;
            program.StartedUT = Planetarium.GetUniversalTime();
            Log.Add("program started: " + program.Name);
            Narrator.OnProgramStart(program);
            BridgeHost.Instance?.Note("autopilot: " + program.Name);
            Announce("AI autopilot: " + program.Name);
        }

        public void AbortProgram(string reason)
        {
            if (Program == null) return;
            Program.Abort(reason);
            EndProgram();
        }

        private void EndProgram()
        {
            Program p = Program;
            // Program is cleared before OnEnd runs, and an exception from OnEnd is logged but not
            // passed on.
            Program = null;
            if (p == null) return;
            try { p.OnEnd(this); } catch (Exception e) { BridgeHost.LogWarn("program cleanup failed: " + e.Message); }
            bool handed = p.Failed && p.Result.StartsWith("aborted (replaced by ", StringComparison.Ordinal);
            // For "aborted (replaced by X)", Substring(9) drops "aborted (" and TrimEnd drops the
            // ")", giving "Name stopped: replaced by X".
            LastProgramSummary = handed ? p.Name + " stopped: " + p.Result.Substring(9).TrimEnd(')') : p.Name + (p.Failed ? " FAILED: " : " finished: ") + p.Result;
            LastProgramFailed = p.Failed; ProgramsFinished++;
            Log.Add("program " + LastProgramSummary);
            Narrator.OnProgramEnd(p);
            BridgeHost.Instance?.Note("autopilot: " + LastProgramSummary);
            Announce("AI autopilot: " + (p.Failed ? "<color=#ff8060>" + p.Name + " failed</color>" : p.Name + " complete"));
        }

        public void Release(string reason, bool cutThrottle = false)
        {
            bool wasEngaged = IsEngaged;
            if (Program != null)
            {
                // HandingOver is true only while the program is being aborted, and only when the
                // throttle is not cut.
                HandingOver = !cutThrottle;
                Program.Abort(reason);
                EndProgram(); HandingOver = false;
            }
            Stager.Enabled = false;
            Plane.Disengage();
            UseTrim = false;
            RollTarget = null; RollToward = RollFrom = null;
            YawOverride = null; WheelSteer = WheelThrottle = null; Translation = null;
            ClearInput();
            if (Throttle != null)
            {
                // The throttle is zeroed only when a throttle hold existed and cutThrottle is set.
                if (cutThrottle && FlightInputHandler.state != null) FlightInputHandler.state.mainThrottle = 0;
                Throttle = null;
            }
            if (Mode != AttitudeMode.Off) { Mode = AttitudeMode.Off; HandBackToSas(); }
            // Logs only when something was actually engaged.
            if (wasEngaged) Log.Add("autopilot released: " + reason);
        }

        /// <summary>
        /// An error while posting the screen message is ignored.
        /// </summary>
        private static void Announce(string text) { try { ScreenMessages.PostScreenMessage(text, 5f, ScreenMessageStyle.UPPER_LEFT); } catch { } }

        /// <summary>
        /// Hands attitude control back to stock SAS in stability assist mode,
        /// where the vessel allows that mode.
        /// </summary>
        private void HandBackToSas()
        {
            if (Vessel == null) return;
            try
            {
                // SAS is turned on only if the vessel's autopilot can enter stability assist.
                if (Vessel.Autopilot != null && Vessel.Autopilot.CanSetMode(VesselAutopilot.AutopilotMode.StabilityAssist))
                {
                    Vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                    Vessel.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
                }
            }
            catch { }
        }

        private void RequireVessel()
        {
            // Throws ApiException outside flight or without an active vessel.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT || FlightGlobals.ActiveVessel == null)
                throw new ApiException("No vessel is being flown. Launch one or switch to one first.");
            // A command can arrive before the tick has bound the active vessel.
            if (Vessel == null) Bind(FlightGlobals.ActiveVessel);
        }
    }

    /// <summary>A piece of work a client starts and then waits on, checking progress from other requests.</summary>
    public abstract class Program
    {
        /// <summary>
        /// Set by Autopilot.Start to the game time of the start.
        /// </summary>
        public double StartedUT;
        public string Phase = "starting";
        public string Result = "";
        public bool Done;
        public bool Failed;

        public abstract string Name { get; }
        /// <summary>
        /// Called each unpacked tick until Done is set. EndProgram then calls OnEnd once.
        /// </summary>
        public abstract void Tick(Autopilot ap, Vessel v);
        public virtual JObj Detail() { return null; }
        public virtual void OnEnd(Autopilot ap) { }
        /// <summary>
        /// By default a program does not survive a vessel switch, so the pilot is released unless
        /// the stager fired less than 3 s earlier.
        /// </summary>
        public virtual bool SurvivesVesselChange(Vessel now) { return false; }

        public void Finish(string message) { Done = true; Result = message; }
        public void Fail(string message) { Done = true; Failed = true; Result = message; }
        /// <summary>
        /// Abort changes nothing once Done is set, so a program that already finished keeps its
        /// result. Finish and Fail always overwrite the result.
        /// </summary>
        public void Abort(string reason) { if (!Done) { Done = true; Failed = true; Result = "aborted (" + reason + ")"; } }
    }
}
