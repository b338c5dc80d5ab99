/*
 * Lands a vessel from orbit through a state machine that Tick advances once per autopilot tick. An
 * optional Prelude program runs to completion first. The machine then moves from Coast
 * (retrograde, rails warp to shortly before the atmosphere, optional staging) to Entry
 * (surface-retrograde, chute deployment, physics warp). When the engine must help, it moves to
 * Powered or BrakeForChutes, and it ends in Settled once the vessel has rested on ground or water
 * for over 3 seconds. Powered flight is delegated to a LandProgram that Tick creates and forwards
 * each tick; if that program fails, engines are disallowed and the chute descent resumes. The
 * autostager is switched off on the first tick and restored in OnEnd, which also ends any child
 * program and stops any warp.
 */
using System;
using System.Collections.Generic;

namespace AIBridge.Pilot
{
    // Atmospheric re-entry and landing. Coast to the atmosphere (warp), hold retrograde,
    // deploy chutes, soft-land on chutes or on the engine.
    public sealed class ReentryProgram : Program
    {
        public override string Name { get { return "atmospheric landing"; } }

        /// <summary>
        /// When false, DeployChutes returns 0 without touching any chute, ChutesWaitingForSpeed
        /// reports false, and Entry treats the vessel as having no chutes to count on.
        /// </summary>
        public bool UseChutes = true;
        public bool UseWarp = true;
        public bool AllowEngines = true;
        /// <summary>
        /// Touchdown speed in m/s. It is passed to LandProgram clamped to 0.5..6. In Entry, a fully
        /// opened chute descent below 1500 m sinking faster than the larger of 6 and 2.5 times this
        /// value goes to the engine; with 2.0 that threshold is 6 m/s.
        /// </summary>
        public double TouchdownSpeed = 2.0;

        // Aim control: the engine can cancel down-range speed during the final descent.
        public bool HasTarget;
        /// <summary>
        /// Compared with the vessel's own latitude and longitude, both for the hand-over to
        /// LandProgram and for the distance reported at touchdown.
        /// </summary>
        public double TargetLat, TargetLon;
        public string TargetLabel = "the target";
        public double PredictedMiss = double.NaN;
        /// <summary>
        /// Passed only to the aimed LandProgram created when PoweredAim triggers.
        /// </summary>
        public double ArriveHeight = 2500;
        /// <summary>
        /// With engines allowed, Entry hands over to LandProgram at the braking point for the
        /// target. DeployChutes then keeps chutes stowed until that program reports OverTheSpot or
        /// no usable engine remains.
        /// </summary>
        public bool PoweredAim;

        // Whether to stage away what the chutes would otherwise land on top of before entry;
        // when unset, vessels with chutes and no legs or wheels stage.
        public bool? StageBeforeEntry;
        // The departure's opening burn running as its own program first. The runner sets
        // it; this program does not continue until it reports done.
        public Program Prelude;

        bool started;
        bool staged;
        /// <summary>
        /// Autostager setting captured on the first tick so that OnEnd can restore it.
        /// </summary>
        bool stagerWasOn;
        /// <summary>
        /// A value of -1 means the turn to orbit-normal for pre-entry staging has not begun.
        /// lastStageUT starts 100 s in the past, so the 1.5 s and 3 s spacing checks after a
        /// staging pass from the first tick.
        /// </summary>
        double stageTurnSince = -1, lastStageUT = -100;
        /// <summary>
        /// touchdownSpeed stays NaN until landing, when it takes lastSpeed. peakG is the largest
        /// g-force seen during the whole program.
        /// </summary>
        double settledSince = -1, peakG, touchdownSpeed = double.NaN, lastSpeed;
        double startUT;
        int chuteCount;
        /// <summary>
        /// Part count on the first tick; the shortfall at the end is reported as parts jettisoned
        /// or lost.
        /// </summary>
        int partsAtStart;
        /// <summary>
        /// Set once a rails warp to the atmosphere is requested and never cleared, so Coast
        /// requests it at most once.
        /// </summary>
        bool railsWarping;
        /// <summary>
        /// True only while this program has set physics warp, so SetPhysicsWarp(false) leaves a
        /// warp the player chose alone.
        /// </summary>
        bool physicsWarping;
        bool entryLogged, chutesLogged;
        /// <summary>
        /// The LandProgram running in the Powered state, or null. It is cleared on failure, on
        /// touchdown and in OnEnd.
        /// </summary>
        LandProgram powered;
        // Turned for a stage separation: the coast leaves the attitude alone meanwhile.
        bool stagingAttitude;

        /// <summary>
        /// Coast goes to Entry on crossing atmosphereDepth. Entry goes to Powered or
        /// BrakeForChutes. BrakeForChutes and a failed Powered return to Entry. Any state goes to
        /// Settled on landing, and Settled returns to Entry if the vessel leaves the ground.
        /// </summary>
        enum State { Coast, Entry, BrakeForChutes, Powered, Settled }
        State state = State.Coast;

        /// <summary>
        /// Rebuilt from the vessel's parts on every call, so chutes that were staged away drop out
        /// of every later check.
        /// </summary>
        static List<ModuleParachute> Chutes(Vessel v)
        {
            var list = new List<ModuleParachute>();
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var c = m as ModuleParachute;
                    if (c != null) list.Add(c);
                }
            return list;
        }

        /// <summary>
        /// A part with any ModuleWheelBase-derived module counts. The result serves only as the
        /// default for StageBeforeEntry.
        /// </summary>
        static bool HasLegsOrWheels(Vessel v)
        {
            foreach (var p in v.parts)
                if (p.FindModuleImplementing<ModuleWheelBase>() != null) return true;
            return false;
        }

        // Engine usable now: enabled, not flamed out, not throttle-locked, with propellant
        // or already burning.
        public static bool HasUsableEngine(Vessel v)
        {
            // An engine counts as dry when any propellant not ignored for Isp has 0.01 units or
            // less available. A dry engine that is already ignited still counts, and the first
            // engine passing every check ends the scan.
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var e = m as ModuleEngines;
                    if (e == null || !e.isEnabled || e.flameout) continue;
                    if (e.throttleLocked || e.maxThrust <= 0) continue;
                    bool dry = false;
                    foreach (var prop in e.propellants)
                        if (prop.totalResourceAvailable <= 0.01 && !prop.ignoreForIsp) { dry = true; break; }
                    if (!dry || e.EngineIgnited) return true;
                }
            return false;
        }

        // Acceleration the engines could give at their thrust limit at the current pressure.
        public static double PotentialThrustAccel(Vessel v) { return PotentialThrustAccel(v, v.staticPressurekPa * PhysicsGlobals.KpaToAtmospheres); }

        // The smaller of the acceleration now and at the pressure of the ground below.
        public static double PotentialThrustAccelLow(Vessel v)
        {
            var body = v.mainBody;
            double now = PotentialThrustAccel(v);
            // Without an atmosphere the current figure already equals the surface figure.
            if (body == null || !body.atmosphere) return now;
            // Ground pressure is taken at the terrain height below, floored at 0 so negative
            // terrain uses sea-level pressure. Entry uses the lower of the two figures so that its
            // burn timing assumes the weaker engine.
            double surface = FlightGlobals.getStaticPressure(Math.Max(0, v.terrainAltitude), body) * PhysicsGlobals.KpaToAtmospheres;
            return Math.Min(now, PotentialThrustAccel(v, surface));
        }

        /// <summary>
        /// Each eligible engine adds maxThrust times its thrust-limit fraction times the ratio of
        /// its Isp curve at this pressure to its vacuum value. For example, 200 at a 50% limit,
        /// with the curve giving 250 here and 300 in vacuum, adds 200·0.5·250/300 ≈ 83.3. The sum
        /// is divided by total mass.
        /// </summary>
        static double PotentialThrustAccel(Vessel v, double pressure)
        {
            double thrust = 0;
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var e = m as ModuleEngines;
                    if (e == null || !e.isEnabled || e.flameout) continue;
                    if (e.throttleLocked || e.maxThrust <= 0) continue;
                    double atVac = e.atmosphereCurve.Evaluate(0);
                    double atNow = e.atmosphereCurve.Evaluate((float)pressure);
                    // Engines whose curve gives no Isp in vacuum or at this pressure add nothing,
                    // which also keeps atVac from being a zero divisor.
                    if (atVac <= 0 || atNow <= 0) continue;
                    thrust += e.maxThrust * (e.thrustPercentage / 100.0) * (atNow / atVac);
                }
            // The 1e-6 floor keeps a zero mass from dividing by zero.
            return thrust / Math.Max(1e-6, v.totalMass);
        }

        // Chutes that could open but are held over because the vessel is still too fast.
        bool ChutesWaitingForSpeed(Vessel v)
        {
            // True when any stowed chute reports a safe state other than SAFE. BrakeForChutes
            // keeps burning while this holds.
            if (!UseChutes) return false;
            foreach (var c in Chutes(v))
                if (c.deploymentState == ModuleParachute.deploymentStates.STOWED
                    && c.deploymentSafeState != ModuleParachute.deploymentSafeStates.SAFE) return true;
            return false;
        }

        /// <summary>
        /// Activates every enabled engine that is not yet ignited, not throttle-locked and has
        /// thrust. The throttle is set separately, by this program or by LandProgram.
        /// </summary>
        static void IgniteEngines(Vessel v)
        {
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var e = m as ModuleEngines;
                    if (e != null && e.isEnabled && !e.EngineIgnited
                        && !e.throttleLocked && e.maxThrust > 0) e.Activate();
                }
        }

        /// <summary>
        /// Called every autopilot tick. Each pass runs the prelude or one state step, after a
        /// landing check that overrides whatever state is current.
        /// </summary>
        public override void Tick(Autopilot ap, Vessel v)
        {
            double ut = Planetarium.GetUniversalTime();
            var body = v.mainBody;

            // First the departure's own opening burn, then the landing.
            if (Prelude != null)
            {
                // While the prelude runs, each tick goes only to it. Once it reports Done, its
                // OnEnd runs before Failed is read, and the landing itself starts on the following
                // tick.
                Prelude.Tick(ap, v);
                Phase = "de-orbit burn: " + Prelude.Phase;
                if (!Prelude.Done) return;
                Prelude.OnEnd(ap);
                if (Prelude.Failed) { Fail("de-orbit burn failed: " + Prelude.Result); return; }
                ap.Log.Add("de-orbit burn done: " + Prelude.Result);
                Prelude = null;
                return;
            }

            if (!started)
            {
                started = true;
                startUT = ut;
                stagerWasOn = ap.Stager.Enabled;
                // Autostaging stays off for the whole landing, so stages fire only through
                // DropWhatStaysBehind.
                ap.Stager.Enabled = false;
                partsAtStart = v.parts.Count;
                chuteCount = Chutes(v).Count;
                // These checks run after the stager state has been captured, so OnEnd can still
                // restore it after a failure here.
                if (!body.atmosphere) { Fail(AIBridge.Api.Places.Name(body) + " has no atmosphere"); return; }
                // The program fails only when both the periapsis and the current altitude are
                // above the atmosphere. A vessel already inside the atmosphere continues.
                if (v.orbit.PeA > body.atmosphereDepth && v.altitude > body.atmosphereDepth)
                {
                    Fail("the periapsis (" + Math.Round(v.orbit.PeA / 1000, 1) + " km) is above the atmosphere ("
                        + Math.Round(body.atmosphereDepth / 1000) + " km); a de-orbit burn is needed first");
                    return;
                }
                // The empty branch skips the warning for an engine-only landing. The warning
                // appears only when there are no chutes and engines are disallowed or unusable.
                if (chuteCount == 0 && AllowEngines && HasUsableEngine(v)) { }
                else if (chuteCount == 0)
                    ap.Log.Add("warning: no parachutes and no usable engine; this will be a hard landing");
                // Thin-atmosphere bodies: let stowed chutes open at 0.01 atm instead of their
                // default pressure.
                double surfacePressure = body.GetPressure(0) * PhysicsGlobals.KpaToAtmospheres;
                // Below 0.25 atm of sea-level pressure the air counts as thin. Only stowed chutes
                // whose opening pressure is above 0.0105 atm are lowered, so ones already near
                // 0.01 are left as they are.
                if (UseChutes && surfacePressure < 0.250)
                {
                    int lowered = 0;
                    foreach (var c in Chutes(v))
                        if (c.deploymentState == ModuleParachute.deploymentStates.STOWED && c.minAirPressureToOpen > 0.0105f)
                        {
                            c.minAirPressureToOpen = 0.010f; lowered++;
                        }
                    if (lowered > 0)
                        ap.Log.Add("thin air on " + AIBridge.Api.Places.Name(body) + ": set " + lowered
                            + " parachute" + (lowered > 1 ? "s" : "") + " to open at 0.01 atm instead of the default");
                }
            }

            double speed = v.srfSpeed;
            if (v.geeForce > peakG) peakG = v.geeForce;
            // Updated only while airborne, so at landing it holds the speed of the last tick
            // before contact.
            if (!v.LandedOrSplashed) lastSpeed = speed;
            bool inAtmo = v.altitude < body.atmosphereDepth;

            // The first landed tick stops warp, ends any running LandProgram and cuts the throttle
            // before Settled runs.
            if (v.LandedOrSplashed && state != State.Settled) { state = State.Settled; settledSince = ut; touchdownSpeed = lastSpeed; StopWarp(); if (powered != null) { powered.OnEnd(ap); powered = null; } ap.SetThrottle(0); }

            switch (state)
            {
                case State.Coast:
                    {
                        // NaN when the periapsis stays above the atmosphere; in that case the
                        // phase text omits the countdown.
                        double inSecs = TimeToAltitude(v, body.atmosphereDepth);
                        Phase = "coasting to the atmosphere"
                            + (double.IsNaN(inSecs) ? "" : ", entry in " + Math.Round(Math.Max(0, inSecs)) + " s");
                        ap.SetThrottle(0);
                        DropWhatStaysBehind(ap, v, ut, inSecs);
                        if (v.IsControllable && !stagingAttitude) ap.SetAttitude(AttitudeMode.Retrograde);
                        // Warp is requested only when entry is over 60 s away, no warp is running,
                        // at least 2 s have passed since the start and at least 3 s since the last
                        // staging. It targets 25 s before entry, so entry in 300 s warps to ut +
                        // 275.
                        if (UseWarp && !railsWarping && !double.IsNaN(inSecs) && inSecs > 60d
                            && TimeWarp.CurrentRateIndex == 0 && ut - startUT > 2.0
                            && ut - lastStageUT > 3.0)
                        {
                            // With a target, warp waits until the staging before entry is done.
                            if (staged || !HasTarget)
                            { TimeWarp.fetch.WarpTo(ut + inSecs - 25d, 8.0, 2.5); railsWarping = true; }
                        }
                        // Crossing the atmosphere ends any warp, and the Entry logic runs from the
                        // next tick.
                        if (inAtmo) { state = State.Entry; StopWarp(); }
                        break;
                    }
                case State.Entry:
                    {
                        if (!entryLogged) { entryLogged = true; ap.Log.Add("entered the atmosphere at " + Math.Round(speed) + " m/s"); }
                        // Passing 0 as the entry time lets any outstanding staging go ahead
                        // without the countdown checks in DropWhatStaysBehind.
                        DropWhatStaysBehind(ap, v, ut, 0);
                        if (v.IsControllable) ap.SetAttitude(AttitudeMode.SurfaceRetrograde);
                        ap.SetThrottle(0);
                        int open = DeployChutes(ap, v);
                        Phase = (open > 0 ? "under " + open + " parachute" + (open > 1 ? "s" : "") : "descending")
                            + ", " + Math.Round(v.altitude) + " m, " + Math.Round(speed) + " m/s";
                        // Physics warp while the air load is light, the ground far below and the
                        // chutes still stowed.
                        bool gentle = v.dynamicPressurekPa < 4.0 && v.geeForce < 2.5
                                      && v.radarAltitude > 3000 && open == 0;
                        SetPhysicsWarp(UseWarp && gentle);
                        double miss;
                        // An aimed descent hands over to LandProgram once the braking point for
                        // the target is near.
                        if (PoweredAim && AllowEngines && powered == null && HasUsableEngine(v)
                            && LandProgram.NearBrakingPoint(v, TargetLat, TargetLon,
                                   PotentialThrustAccel(v), 40, out miss))
                        {
                            SetPhysicsWarp(false);
                            IgniteEngines(v);
                            // The aimed program gets ThinAir and the configured ArriveHeight,
                            // while the unaimed one below gets InAtmosphere. Both run with warp
                            // and autostaging off.
                            powered = new LandProgram {
                                TouchdownSpeed = OrbitMath.Clamp(TouchdownSpeed, 0.5, 6.0),
                                UseWarp = false, AutoStage = false, ThinAir = true,
                                ArriveHeight = ArriveHeight, HasTarget = true, TargetLat = TargetLat, TargetLon = TargetLon, TargetLabel = TargetLabel};
                            state = State.Powered;
                            ap.Log.Add("thin air: the engine will stop the vessel over " + TargetLabel
                                + " (" + Math.Round(miss / 1000, 1) + " km ahead, " + Math.Round(speed) + " m/s)");
                            break;
                        }
                        if (AllowEngines && powered == null && HasUsableEngine(v))
                        {
                            double gl = Guidance.LocalGravity(v);
                            double engineAccel = PotentialThrustAccelLow(v) - gl;
                            double sink = -v.verticalSpeed;                // downward metres per second
                            // A 10 m margin is kept above the radar altitude. sink is positive
                            // while falling.
                            double altToGo = v.radarAltitude - 10;
                            // No parachutes to count on.
                            bool chutesUseless = chuteCount == 0 || !UseChutes;
                            // The chutes are fully out but leave too much sink near the ground:
                            // the engine finishes the touchdown.
                            bool chutesFinish = open > 0 && AllChutesFullyOpen(v)
                                && v.radarAltitude < 1500 && sink > Math.Max(6d, TouchdownSpeed * 2.5);
                            // Without chutes, a real descent goes to the engine.
                            bool engineOnly = chutesUseless && v.verticalSpeed < -1
                                && (speed < 400 || v.radarAltitude < 8000);
                            bool burnNow = false;
                            bool brakeFirst = false;
                            // The timing test needs over 0.5 m/s² of net deceleration from the
                            // engine and a sink above 20 m/s; otherwise burnNow and brakeFirst
                            // stay false.
                            if (engineAccel > 0.5 && sink > 20)
                            {
                                // Seconds to the ground at the current sink, and to stop on the engine.
                                double fallTime = (-sink + Math.Sqrt(sink * sink + 2 * gl * Math.Max(0, altToGo))) / gl;
                                // Total surface speed, not only sink, must be shed; 150 m/s at 10
                                // m/s² takes 15 s.
                                double stopTime = speed / engineAccel;
                                // Chutes held back by the speed: slow down for them first when the
                                // ground would come before they open.
                                bool waitingOpen = open == 0 && ChutesWaitingForSpeed(v);
                                // The engine brakes first when the fall time is shorter than the
                                // time to shed speed above 220 m/s, with 20% margin plus 12 s. At
                                // 400 m/s and 10 m/s² that is 18·1.2 + 12 = 33.6 s.
                                brakeFirst = waitingOpen
                                    && fallTime < Math.Max(0, speed - 220) / engineAccel * 1.2 + 12;
                                // Under open chutes the test uses the straight-line time
                                // altToGo/sink with a 1.5× margin. With none open and none held
                                // back, it uses the fall time with a 1.8× margin. With chutes held
                                // back, burnNow stays false.
                                if (open > 0)
                                    burnNow = altToGo / sink < stopTime * 1.5 + 3;
                                else if (!waitingOpen)
                                    burnNow = fallTime < stopTime * 1.8 + 5;
                            }
                            // && binds tighter than ||, so burnNow counts only when brakeFirst is
                            // false, while chutesFinish and engineOnly go to the engine
                            // regardless.
                            if (chutesFinish || engineOnly || burnNow && !brakeFirst)
                            {
                                SetPhysicsWarp(false);
                                IgniteEngines(v);
                                powered = new LandProgram { TouchdownSpeed = OrbitMath.Clamp(TouchdownSpeed, 0.5, 6.0),
                                    UseWarp = false, AutoStage = false, InAtmosphere = true,
                                    HasTarget = HasTarget, TargetLat = TargetLat, TargetLon = TargetLon, TargetLabel = TargetLabel};
                                state = State.Powered;
                                ap.Log.Add(chutesFinish ? "parachutes leave " + Math.Round(sink, 1)
                                        + " m/s of sink: finishing on the engine" : chutesUseless ? "no parachutes: landing on the engine"
                                        : "too fast and too low for the parachutes (" + Math.Round(speed)
                                          + " m/s at " + Math.Round(v.radarAltitude) + " m): landing on the engine");
                                break;
                            }
                            // BrakeForChutes drives the throttle itself, and powered stays null.
                            if (brakeFirst)
                            {
                                SetPhysicsWarp(false);
                                IgniteEngines(v);
                                state = State.BrakeForChutes;
                                ap.Log.Add("too fast for the parachutes (" + Math.Round(speed) + " m/s at "
                                    + Math.Round(v.radarAltitude) + " m): slowing down with the engine first");
                                break;
                            }
                        }
                        break;
                    }
                case State.BrakeForChutes:
                    {
                        // Chutes only open below their speed cut, so a fast vessel holds them
                        // and slows on the engine first.
                        int open = DeployChutes(ap, v);
                        Phase = "slowing for the parachutes, " + Math.Round(v.altitude) + " m, " + Math.Round(speed) + " m/s";
                        ap.SetAttitude(AttitudeMode.SurfaceRetrograde);
                        // Full throttle only once the angle error is under 20. A NaN error keeps
                        // the engine at zero.
                        bool pointed = !double.IsNaN(ap.AngleError) && ap.AngleError < 20;
                        ap.SetThrottle(pointed ? 1 : 0);
                        // The program returns to Entry when a chute has opened, none is held back
                        // any longer, speed is under 60 m/s or no engine is usable. Entry then
                        // decides afresh whether to burn.
                        if (open > 0 || !ChutesWaitingForSpeed(v) || speed < 60
                            || !HasUsableEngine(v))
                        {
                            ap.SetThrottle(0);
                            state = State.Entry;
                            if (open > 0) ap.Log.Add("engine off at " + Math.Round(speed) + " m/s with the parachutes out");
                        }
                        break;
                    }
                case State.Powered:
                    // With PoweredAim, DeployChutes keeps chutes stowed here until the LandProgram
                    // reports OverTheSpot.
                    DeployChutes(ap, v);
                    powered.Tick(ap, v);
                    Phase = "engine landing: " + powered.Phase;
                    // A LandProgram that finishes without failing keeps being ticked until the
                    // landing check above ends it.
                    if (powered.Done && powered.Failed)
                    {
                        ap.Log.Add("engine landing ended: " + powered.Result);
                        powered.OnEnd(ap); powered = null;
                        // Go back to the chute descent with the engines left out.
                        AllowEngines = false;
                        state = State.Entry;
                    }
                    break;
                case State.Settled:
                    Phase = "touchdown";
                    ap.SetThrottle(0);
                    // If the vessel leaves the ground again it returns to Entry, and the next
                    // landing resets settledSince.
                    if (!v.LandedOrSplashed) { state = State.Entry; break; }
                    // The vessel must stay down for over 3 s, so a brief contact is not reported
                    // as the final landing.
                    if (ut - settledSince > 3)
                    {
                        int dropped = partsAtStart - v.parts.Count;
                        Finish((v.Splashed ? "splashed down on " : "landed on ")
                            + AIBridge.Api.Places.Name(body) + " at latitude " + Math.Round(v.latitude, 3)
                            + ", longitude " + Math.Round(v.longitude, 3)
                            + (HasTarget ? ", " + Describe(AIBridge.Api.SurfaceApi.GroundDistance(body, v.latitude, v.longitude, TargetLat, TargetLon)) + " from " + TargetLabel : "")
                            + (double.IsNaN(touchdownSpeed) ? "" : ", touching down at " + Math.Round(touchdownSpeed, 1) + " m/s")
                            + "; peak " + Math.Round(peakG, 1) + " g"
                            + (dropped > 0 ? "; " + dropped + " part" + (dropped > 1 ? "s" : "") + " jettisoned or lost on the way down" : ""));
                    }
                    break;
            }
        }

        // Stage away what the chutes would otherwise land on top of. Unless told otherwise,
        // only vessels with chutes and no legs or wheels do so.
        void DropWhatStaysBehind(Autopilot ap, Vessel v, double ut, double entryIn)
        {
            // Once staged is set, because staging finished or was not wanted, this method does
            // nothing on later calls.
            if (staged) return;
            // An explicit StageBeforeEntry wins. The default stages only vessels that have chutes
            // but no legs or wheels.
            bool want = StageBeforeEntry ?? (chuteCount > 0 && !HasLegsOrWheels(v));
            if (!want) { staged = true; return; }
            if (HasTarget)
            {
                // Above the atmosphere, turn normal to the orbit and stage once settled, after
                // 45 s at most or when entry is under 40 s away.
                if (v.altitude < v.mainBody.atmosphereDepth) { }
                else
                {
                    ap.SetAttitude(AttitudeMode.Normal);
                    stagingAttitude = true;
                    if (stageTurnSince < 0) stageTurnSince = ut;
                    // The turn counts as settled at an angle error under 4 and an angular-velocity
                    // magnitude under 0.03.
                    bool settled = !double.IsNaN(ap.AngleError) && ap.AngleError < 4
                        && v.angularVelocity.magnitude < 0.03;
                    // The method returns early until the turn settles, for up to 45 s from its
                    // start, unless entry is 40 s or less away.
                    if (!settled && ut - stageTurnSince < 45d
                        && (double.IsNaN(entryIn) || entryIn > 40)) return;
                }
            }
            else if (!double.IsNaN(entryIn) && entryIn > 45) return;
            // Stagings are spaced at least 1.5 s apart and never fired during warp. One stage
            // fires per call, so several stages drop over successive ticks.
            if (ut - lastStageUT < 1.5 || TimeWarp.CurrentRateIndex != 0) return;
            int chuteStage = -1;
            // Staging continues only while the next stage number is above the highest inverseStage
            // among the chutes. With chutes at 1 and currentStage 4, stage 3 fires; at
            // currentStage 2, 1 ≤ 1 ends it. Without chutes it ends at once.
            foreach (var c in Chutes(v)) if (c.part.inverseStage > chuteStage) chuteStage = c.part.inverseStage;
            if (chuteStage < 0 || v.currentStage - 1 <= chuteStage) { staged = true; stagingAttitude = false; return; }
            int before = v.parts.Count;
            KSP.UI.Screens.StageManager.ActivateNextStage();
            lastStageUT = ut;
            ap.Log.Add("staged before entry (stage " + v.currentStage + "), " + before + " parts before");
        }

        // Counts the open parachutes and deploys stowed ones once it is safe to.
        int DeployChutes(Autopilot ap, Vessel v)
        {
            // The count covers chutes already semi- or fully deployed when scanned. Chutes
            // deployed during this call are counted from the next tick.
            int open = 0;
            if (!UseChutes) return 0;
            double pressureAtm = v.staticPressurekPa * PhysicsGlobals.KpaToAtmospheres;
            foreach (var c in Chutes(v))
            {
                if (c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED
                    || c.deploymentState == ModuleParachute.deploymentStates.DEPLOYED) open++;
                else if (c.deploymentState == ModuleParachute.deploymentStates.STOWED)
                {
                    // With a target, stowed chutes wait until the vessel is below 3500 m of radar
                    // altitude.
                    if (HasTarget && v.radarAltitude > 3500) continue;
                    // Under PoweredAim with engines allowed, chutes stay stowed unless the
                    // LandProgram reports OverTheSpot or no usable engine remains.
                    if (PoweredAim && AllowEngines && !(powered != null && powered.OverTheSpot || !HasUsableEngine(v))) continue;
                    if (c.deploymentSafeState != ModuleParachute.deploymentSafeStates.SAFE) continue;
                    // A chute deploys only when the air is at least its minimum opening pressure
                    // and the vessel is descending.
                    if (pressureAtm >= c.minAirPressureToOpen && v.verticalSpeed < 0)
                    {
                        c.Deploy();
                        if (!chutesLogged) { chutesLogged = true; ap.Log.Add("parachutes out at " + Math.Round(v.altitude) + " m and " + Math.Round(v.srfSpeed) + " m/s"); }
                    }
                }
            }
            return open;
        }

        /// <summary>
        /// From 2000 m up the distance is given in km to one decimal (3456 becomes 3.5 km); below
        /// that, in whole metres.
        /// </summary>
        static string Describe(double metres)
        {
            return metres >= 2000 ? Math.Round(metres / 1000.0, 1) + " km" : Math.Round(metres) + " m";
        }

        /// <summary>
        /// Returns false when any chute is stowed, active or semi-deployed, or when no chute is
        /// deployed. Chutes in any other state are ignored.
        /// </summary>
        static bool AllChutesFullyOpen(Vessel v)
        {
            bool any = false;
            foreach (var c in Chutes(v))
            {
                if (c.deploymentState == ModuleParachute.deploymentStates.DEPLOYED) any = true;
                else if (c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED
                    || c.deploymentState == ModuleParachute.deploymentStates.STOWED
                    || c.deploymentState == ModuleParachute.deploymentStates.ACTIVE) return false;
            }
            return any;
        }

        // Seconds until the vessel reaches a given altitude, assuming the engine stays off.
        public static double TimeToAltitude(Vessel v, double altitude)
        {
            var orbit = v.orbit;
            var body = orbit.referenceBody;
            // Already at or below the altitude gives 0.
            if (v.altitude <= altitude) return 0;
            // A periapsis at or above the altitude means it is never reached, which gives NaN.
            if (orbit.PeA >= altitude) return double.NaN;
            double now = Planetarium.GetUniversalTime();
            double tPe = orbit.timeToPe;
            // On a closed orbit, a time to periapsis above half a period while descending is
            // shifted back one period. If that makes it negative, the search window shrinks to 1
            // s.
            if (orbit.eccentricity < 1d && tPe > orbit.period / 2 && v.verticalSpeed < 0) tPe -= orbit.period;
            double lo = now, hi = now + Math.Max(1, tPe);
            // Fifty halvings of the window between now and periapsis find the time at which height
            // above the body's radius crosses the altitude, assuming height falls over that
            // window.
            for (int i = 0; i < 50; i++)
            {
                double mid = (lo + hi) / 2;
                if (orbit.getRelativePositionAtUT(mid).magnitude - body.Radius > altitude) lo = mid; else hi = mid;
            }
            return hi - now;
        }

        // Physics rate, or real time.
        void SetPhysicsWarp(bool on)
        {
            // Acts only in physics (LOW) warp mode, using rate index 2 when on.
            if (TimeWarp.WarpMode != TimeWarp.Modes.LOW) return;   // physics warp only
            int target = on ? 2 : 0;
            if (!on && !physicsWarping) return;                    // warp belongs to the player
            if (TimeWarp.CurrentRateIndex != target) TimeWarp.SetRate(target, true, false);
            physicsWarping = on;
        }

        /// <summary>
        /// Cancels any warp, including a warp-to that this program did not start, and clears
        /// physicsWarping.
        /// </summary>
        void StopWarp()
        {
            if (TimeWarp.CurrentRateIndex != 0) { TimeWarp.fetch.CancelAutoWarp(-1, false); TimeWarp.SetRate(0, true, false); }
            physicsWarping = false;
        }

        /// <summary>
        /// Reads the active vessel rather than the one given to Tick. While the prelude runs, its
        /// detail is shown instead.
        /// </summary>
        public override JObj Detail()
        {
            var v = FlightGlobals.ActiveVessel;
            if (v == null) return null;
            if (Prelude != null) return Prelude.Detail();
            return new JObj().Add("altitude_m", Math.Round(v.altitude)).Add("speed", Math.Round(v.srfSpeed, 1))
                .Add("vertical_speed", Math.Round(v.verticalSpeed, 1)).Add("g", Math.Round(v.geeForce, 1));
        }

        public override void OnEnd(Autopilot ap)
        {
            // Each child's shutdown is wrapped so that an exception in one does not skip the steps
            // after it.
            if (Prelude != null) { try { Prelude.Abort("landing stopped"); Prelude.OnEnd(ap); } catch { } Prelude = null; }
            if (powered != null) { try { powered.OnEnd(ap); } catch { } powered = null; }
            StopWarp();
            // The throttle is zeroed only when no other program is taking over; the Throttle
            // property is set to null either way.
            if (!ap.HandingOver) ap.SetThrottle(0);
            ap.Throttle = null;
            ap.Stager.Enabled = stagerWasOn;
            ap.SetAttitude(AttitudeMode.Off);
        }
    }
}
