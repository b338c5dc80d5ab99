/*
 * Flies a vessel from the surface, or from wherever it already is in flight, to a near-circular
 * orbit at TargetAltitude, driven by a state machine that Tick advances once per call. On the
 * first tick Begin fills in the defaults that depend on the body and picks the launch heading. The
 * states run in this order: ignition with staging until liftoff, a vertical climb, a pitch-over
 * that follows a fixed altitude schedule, a coast out of the atmosphere that tops up apoapsis, a
 * coast to apoapsis that may be time-warped, and a circularisation burn. All steering, throttle
 * and staging go through the Autopilot. Enter and CheckPropulsion share the noThrustSince timer,
 * and OnEnd hands the controls back.
 */
using System;
using AIBridge.Api;
using UnityEngine;

namespace AIBridge.Pilot
{
    public sealed class AscentProgram : Program
    {
        public double TargetAltitude = 80000;
        public double Inclination;
        public double TurnStartSpeed = 60;
        public double TurnEndAltitude = double.NaN;
        /// <summary>
        /// Worked number: at half of the turn (fraction 0.5) an exponent of 0.45 gives 0.5^0.45 ≈
        /// 0.73, so the pitch is 90 × 0.27 ≈ 24°. A larger exponent makes the power smaller, which
        /// keeps the pitch higher at that same fraction.
        /// </summary>
        public double TurnShape = 0.45;       // exponent of (altitude fraction): larger = flatter pitch, a longer way up before dropping
        public double MaxAoA = 5;
        public double MaxQ = 45;
        public bool UseWarp = true;

        private enum State { Prelaunch, Vertical, Turn, CoastInAtmosphere, CoastToApoapsis, Circularize }
        private State state = State.Prelaunch;
        /// <summary>
        /// Altitude at which the pitch schedule starts. It is set at liftoff, replaced when the
        /// vertical climb ends, and set to 0 when the program starts in flight.
        /// </summary>
        private double turnStartAltitude;
        private double heading = 90;
        /// <summary>
        /// Stays negative until Begin runs, so the first Tick can tell that initialisation is still
        /// pending.
        /// </summary>
        private double startedAt = -1;
        private double stateSince;
        /// <summary>
        /// The apoapsis is sampled at most every 0.25 s and turned into a smoothed rate of rise in
        /// m/s, which the turn uses to set its throttle.
        /// </summary>
        private double lastAp, lastApUT, apRate;
        /// <summary>
        /// Time at which CheckPropulsion first saw no active engine, or -1. Enter clears it so that
        /// a stall timer never carries over from one state into the next.
        /// </summary>
        private double noThrustSince = -1;
        private double startMass;
        /// <summary>
        /// Number of staging attempts made while waiting to lift off. Each attempt lengthens the
        /// next wait by 3 s.
        /// </summary>
        private int liftoffStagings;
        /// <summary>
        /// Set once a WarpTo has been issued, so that the coast does not request a warp again on
        /// every tick.
        /// </summary>
        private bool warping;

        public override string Name { get { return "ascent to " + System.Math.Round(TargetAltitude / 1000) + " km orbit"; } }

        public override void Tick(Autopilot ap, Vessel v)
        {
            CelestialBody body = v.mainBody;
            double ut = Planetarium.GetUniversalTime();

            if (startedAt < 0) Begin(ap, v, ut);

            Orbit orbit = v.orbit;
            double altitude = v.altitude;
            bool inAir = body.atmosphere && altitude < body.atmosphereDepth;

            // Worked example: apoapsis rises from 50 000 to 50 100 m over 0.5 s, a raw rate of 200
            // m/s. With a previous apRate of 100 the new value is 150, because each sample gets
            // half the weight.
            if (ut - lastApUT > 0.25)
            {
                double rate = (orbit.ApA - lastAp) / (ut - lastApUT);
                apRate = apRate * 0.5 + rate * 0.5;
                lastAp = orbit.ApA;
                lastApUT = ut;
            }

            // The 10 s grace period after the start keeps the program from failing while a
            // launcher is still on its clamps or settling.
            if (state != State.Prelaunch && (v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.SPLASHED)
                && ut - startedAt > 10)
            {
                Fail("the vessel is back on the surface");
                return;
            }
            if (!v.IsControllable && state != State.Prelaunch)
            {
                Fail("lost control of the vessel (no crew, power or signal)");
                return;
            }

            switch (state)
            {
            case State.Prelaunch:
                Phase = "ignition";
                ap.SetPitchHeading(90, heading);
                ap.SetThrottle(1);
                // Liftoff counts once the vessel moves faster than 1 m/s and climbs faster than
                // 0.5 m/s. Otherwise the waits grow: 1 s before the first staging, then 4 s, then
                // 7 s, and so on.
                if (v.srfSpeed > 1 && v.verticalSpeed > 0.5)
                {
                    Enter(State.Vertical, ut);
                }
                else if (ut - stateSince > 1 + liftoffStagings * 3)
                {
                    // Waiting for thrust: stage until the launcher lifts off, at most four times.
                    if (liftoffStagings >= 4 || v.currentStage <= 0)
                    { double maxThrust, currentThrust, isp; int e, f; Guidance.EngineStats(v, out maxThrust, out currentThrust, out isp, out e, out f);
                      // The reported TWR is the maximum thrust in kN over mass in tonnes times
                      // local gravity.
                      Fail("could not lift off (thrust " + System.Math.Round(maxThrust) + " kN for " + System.Math.Round(v.totalMass, 1) + " t; TWR "
                           + System.Math.Round(maxThrust / (v.totalMass * Guidance.LocalGravity(v)), 2) + ")"); }
                    else if (KSP.UI.Screens.StageManager.CanSeparate)
                    {
                        ap.Stager.Fire(ap, "ignition");
                        liftoffStagings++;
                    }
                }
                break;

            case State.Vertical:
                Phase = "vertical climb";
                ap.SetPitchHeading(90, heading);
                ap.SetThrottle(ThrottleFor(v, orbit, 1));
                // On a body with no air, speed alone may never build up during a short hop, so a
                // 50 m climb also ends the vertical phase.
                if (v.srfSpeed >= TurnStartSpeed || (!body.atmosphere && altitude - turnStartAltitude > 50))
                {
                    turnStartAltitude = altitude;
                    Enter(State.Turn, ut);
                }
                break;

            case State.Turn:
            {
                // Pitch follows a fixed schedule over altitude.
                double fraction = OrbitMath.Clamp((altitude - turnStartAltitude) / System.Math.Max(1, TurnEndAltitude - turnStartAltitude), 0, 1);
                double pitch = 90 * (1 - System.Math.Pow(fraction, TurnShape));
                Phase = "gravity turn, pitch " + System.Math.Round(pitch) + "°";

                Vector3d dir = Guidance.FromPitchHeading(v, pitch, heading);

                // Hold near prograde in the air, so the vehicle does not tumble and shed stages.
                if (inAir && v.srfSpeed > 40 && v.dynamicPressurekPa > 0.5)
                {
                    // Prograde here is the velocity relative to the moving air, so that the angle
                    // of attack is measured against the actual airflow.
                    Vector3d progradeP = (v.srf_velocity - WeatherApi.WindOn(v)).normalized;
                    // The allowed angle widens as dynamic pressure falls. At 30 kPa, 15/30 clamps
                    // up to 1, which allows 5°. At 1.5 kPa the ratio is 10, which clamps to 9 and
                    // allows 45°. The direction is then moved from prograde toward the scheduled
                    // direction by the fraction allowed/angle.
                    double allowed = MaxAoA * OrbitMath.Clamp(15 / v.dynamicPressurekPa, 1, 9);
                    double angle = Vector3d.Angle(dir, progradeP);
                    if (angle > allowed) dir = OrbitMath.Slerp(progradeP, dir, allowed / angle);
                }

                // Around a staging in thick air, point along the airflow and leave the throttle off the pressure limit.
                bool keyhole = inAir && v.dynamicPressurekPa > 3 && v.srfSpeed > 40
                    && (ap.Stager.Pending || ap.Stager.SecondsSinceStaging < 1.5 || AIBridge.Pilot.AutoStager.TimeToBurnout(v) < 1.5);
                // During keyhole the direction follows the airflow exactly, with no angle of
                // attack.
                if (keyhole) dir = (v.srf_velocity - WeatherApi.WindOn(v)).normalized;

                ap.FixedDirection = dir;
                ap.SetAttitude(AttitudeMode.Fixed);

                // Whether the vessel is still inside the atmosphere decides which coast comes
                // next, so an airless body goes straight to the coast to apoapsis.
                if (orbit.ApA >= TargetAltitude)
                {
                    ap.SetThrottle(0);
                    Enter(inAir ? State.CoastInAtmosphere : State.CoastToApoapsis, ut);
                }
                else
                {
                    // The throttle is the remaining apoapsis gain in seconds at the current rate,
                    // divided by 2.5. Being 10 km short while gaining 1000 m/s gives 4, which
                    // clamps to 1. Being 500 m short gives 0.2. The lower bound of 1 on apRate
                    // prevents dividing by a rate that is zero or negative.
                    double throttle = OrbitMath.Clamp((TargetAltitude - orbit.ApA) / System.Math.Max(apRate, 1) / 2.5, 0.05, 1);
                    // Under keyhole the pressure limit from ThrottleFor is skipped.
                    ap.SetThrottle(keyhole ? throttle : ThrottleFor(v, orbit, throttle));
                    CheckPropulsion(ap, v, ut, "during the gravity turn");
                }
                break;
            }

            case State.CoastInAtmosphere:
                Phase = "coasting out of the atmosphere";
                // Below 60% of the atmosphere's depth the vessel holds surface prograde, and above
                // it holds orbital prograde.
                ap.SetAttitude(altitude > body.atmosphereDepth * 0.6 ? AttitudeMode.Prograde : AttitudeMode.SurfacePrograde);
                // This is a hysteresis band. The burn starts when apoapsis drops 300 m below the
                // target and is cut only above the target plus 100 m. Inside the band the last
                // throttle setting is kept. The burn is held at 0 until the attitude error is
                // under 10°.
                if (orbit.ApA < TargetAltitude - 300)
                {
                    ap.SetAttitude(AttitudeMode.Prograde);
                    ap.SetThrottle(ap.AngleError < 10 ? OrbitMath.Clamp((TargetAltitude - orbit.ApA) / 4000, 0.05, 0.5) : 0);
                    CheckPropulsion(ap, v, ut, "while holding the apoapsis");
                }
                else if (orbit.ApA > TargetAltitude + 100)
                    ap.SetThrottle(0);

                // Physics warp is only wanted high up, with engines off and more than 25 s to
                // apoapsis. ap.Throttle is nullable, and a null value counts as 0.
                SetPhysicsWarp(altitude > body.atmosphereDepth * 0.55 && ap.Throttle.GetValueOrDefault(0) == 0 && orbit.timeToAp > 25);

                if (altitude >= body.atmosphereDepth)
                {
                    SetPhysicsWarp(false);
                    ap.SetThrottle(0);
                    Enter(State.CoastToApoapsis, ut);
                }
                else if (v.verticalSpeed < 0 && orbit.ApA < body.atmosphereDepth)
                    Fail("fell back before reaching space (apoapsis " + System.Math.Round(orbit.ApA / 1000, 1) + " km)");
                break;

            case State.CoastToApoapsis:
            {
                double dv;
                // The burn time is NaN when Guidance.BurnTime returns NaN for this dv. That case
                // is handled as a lack of usable thrust.
                double burn = CircularizeBurnTime(v, orbit, out dv);
                Phase = "coasting to apoapsis, " + System.Math.Round(orbit.timeToAp) + " s (burn " + System.Math.Round(dv) + " m/s)";
                ap.FixedDirection = HorizontalPrograde(v);
                ap.SetAttitude(AttitudeMode.Fixed);
                ap.SetThrottle(0);

                if (double.IsNaN(burn))
                {
                    CheckPropulsion(ap, v, ut, "before the circularisation burn");
                    // A second stage whose engines were never lit: light it now.
                    if (!Done && noThrustSince >= 0 && ut - noThrustSince > 1.5 && KSP.UI.Screens.StageManager.CanSeparate && v.currentStage > 0)
                    {
                        ap.Stager.Fire(ap, "ignite upper stage");
                        break;
                    }
                }
                else
                {
                    noThrustSince = -1;
                    // The burn is centred on apoapsis. A 60 s burn starts 31 s before apoapsis,
                    // with 1 s added for margin.
                    double lead = burn / 2 + 1;
                    // If the vessel is descending while apoapsis is more than half an orbit away,
                    // apoapsis has already been passed, so the burn starts at once.
                    bool past = v.verticalSpeed < 0 && orbit.timeToAp > orbit.period / 2;

                    if (orbit.timeToAp <= lead || past)
                    {
                        StopWarp();
                        Enter(State.Circularize, ut);
                    }
                    else
                    {
                        double wait = orbit.timeToAp - lead;
                        if (UseWarp && !warping && wait > 40 && ap.AngleError < 5)
                        {
                            // Warp aims to arrive 12 s before the burn, leaving time to settle. It
                            // is only used for waits over 40 s, and only once the vessel points
                            // within 5° of its direction.
                            TimeWarp.fetch.WarpTo(ut + wait - 12, 8, 2.5);
                            warping = true;
                        }
                    }
                }
                break;
            }

            case State.Circularize:
            {
                double r = (v.CoMD - body.position).magnitude;
                Vector3d up = Guidance.Up(v);
                Vector3d progradeH = HorizontalPrograde(v);
                double along = Vector3d.Dot(v.obt_velocity, progradeH);
                // The burn fills the gap between circular speed at the current radius and the
                // horizontal part of the orbital velocity, measured live rather than from the
                // planned dv.
                double need = OrbitMath.CircularSpeed(body, r) - along;
                Phase = "circularising, " + System.Math.Round(System.Math.Max(0, need)) + " m/s to go";

                // Vertical speed is bent out of the orbit by tilting the thrust. A sink of 6 m/s
                // tilts it 0.1 of the way up, and the tilt is capped at ±0.3.
                double correct = OrbitMath.Clamp(-v.verticalSpeed / 60, -0.3, 0.3);
                ap.FixedDirection = (progradeH + up * correct).normalized;
                ap.SetAttitude(AttitudeMode.Fixed);

                double thrust, isp; double currentThrust; int burning, flamedOut;
                Guidance.EngineStats(v, out thrust, out currentThrust, out isp, out burning, out flamedOut);
                double accel = thrust / System.Math.Max(1e-6, v.totalMass);
                bool aligned = double.IsNaN(ap.AngleError) || ap.AngleError < 12;
                // The throttle is about the fraction needed to finish in 1.2 s. Needing 12 m/s
                // with 10 m/s² of acceleration gives 1, and needing 3 m/s gives 0.25, with a floor
                // of 0.03. A NaN attitude error counts as aligned. An error of 12° or more cuts
                // the engines.
                ap.SetThrottle(aligned ? OrbitMath.Clamp(need / System.Math.Max(0.1, accel * 1.2), 0.03, 1) : 0);

                // The burn is done once the speed gap is under 0.3 m/s, or once the orbit is
                // within 1500 m of the target periapsis and nearly circular.
                if (need <= 0.3 || (orbit.PeA > TargetAltitude - 1500 && orbit.eccentricity < 0.002))
                {
                    ap.SetThrottle(0);
                    Finish("in orbit around " + Places.Name(body) + ": apoapsis " + System.Math.Round(orbit.ApA / 1000, 1)
                           + " km, periapsis " + System.Math.Round(orbit.PeA / 1000, 1) + " km, inclination " + System.Math.Round(orbit.inclination, 2) + "°");
                }
                else CheckPropulsion(ap, v, ut, "during circularisation (periapsis " + System.Math.Round(orbit.PeA / 1000, 1) + " km)");
                break;
            }
            }
        }

        private void Begin(Autopilot ap, Vessel v, double ut)
        {
            startedAt = stateSince = ut;
            startMass = v.totalMass;
            CelestialBody body = v.mainBody;
            lastAp = v.orbit.ApA;
            lastApUT = ut;
            turnStartAltitude = v.altitude;

            // With atmosphere, the turn ends at 72% of its depth: 70 km becomes 50.4 km. Without
            // atmosphere, a 200 km radius body and a 30 km target give max(6000, 8000) = 8000,
            // then min(18000, 8000) = 8000 m.
            if (double.IsNaN(TurnEndAltitude))
                TurnEndAltitude = body.atmosphere ? body.atmosphereDepth * 0.72
                    : System.Math.Min(TargetAltitude * 0.6, System.Math.Max(6000, body.Radius * 0.04));
            if (!body.atmosphere) TurnStartSpeed = System.Math.Min(TurnStartSpeed, 15);

            heading = LaunchHeading(v, Inclination, TargetAltitude);
            ap.Stager.Enabled = true;

            // A vessel already in flight skips liftoff and enters the turn. With turnStartAltitude
            // at 0, the pitch fraction is measured from the datum.
            if (v.situation == Vessel.Situations.PRELAUNCH || v.situation == Vessel.Situations.LANDED
                || v.situation == Vessel.Situations.SPLASHED) state = State.Prelaunch; else { turnStartAltitude = 0; state = State.Turn; }
        }

        /// <summary>
        /// Every state change goes through here, so stateSince and the no-thrust timer always
        /// restart together.
        /// </summary>
        private void Enter(State next, double ut) { state = next; stateSince = ut; noThrustSince = -1; }

        private static double LaunchHeading(Vessel v, double inclination, double targetAltitude)
        {
            CelestialBody body = v.mainBody;
            double lat = v.latitude * System.Math.PI / 180;
            double inc = System.Math.Abs(inclination) * System.Math.PI / 180;
            // The inertial azimuth comes from sin(az) = cos(inc)/cos(lat). When the inclination is
            // below the site's latitude the ratio reaches 1 and the azimuth is clamped to due
            // east. A negative inclination mirrors the azimuth to a southward course.
            double chi = System.Math.Cos(inc) / System.Math.Max(1e-6, System.Math.Cos(lat));
            double az = System.Math.Abs(chi) >= 1 ? (chi > 0 ? System.Math.PI / 2 : -System.Math.PI / 2) : System.Math.Asin(chi);
            if (inclination < 0) az = System.Math.PI - az;

            double orbitSpeed = OrbitMath.CircularSpeed(body, body.Radius + targetAltitude);
            // Surface speed of the launch site due to the body's rotation. It is 0 for a body that
            // does not rotate or has a zero period.
            double rotation = body.rotates && body.rotationPeriod != 0 ? 2 * System.Math.PI * body.Radius * System.Math.Cos(lat) / body.rotationPeriod : 0;

            // Target velocity in the local north-east frame, less the rotational velocity of the launch site.
            double east = orbitSpeed * System.Math.Sin(az) - rotation;
            double north = orbitSpeed * System.Math.Cos(az);
            // Worked example: at the equator with inc 90°, az is 0. With north = 2246 and east =
            // -175 m/s the heading is atan2(-175, 2246) ≈ -4.5°, which becomes 355.5° after
            // wrapping. With inc 0° the heading is exactly 90.
            return (System.Math.Atan2(east, north) * 180 / System.Math.PI + 360) % 360;
        }

        // Cuts the throttle back while the dynamic pressure is above MaxQ (kPa); 0 or less turns the limit off.
        private double ThrottleFor(Vessel v, Orbit orbit, double wanted)
        {
            if (MaxQ > 0 && v.dynamicPressurekPa > MaxQ)
                wanted = System.Math.Min(wanted, OrbitMath.Clamp(1 - (v.dynamicPressurekPa - MaxQ) / (0.35 * MaxQ), 0.35, 1));
            return wanted;
        }

        private static Vector3d HorizontalPrograde(Vessel v)
        {
            Vector3d horizontal = Vector3d.Exclude(Guidance.Up(v), v.obt_velocity);
            // This falls back to due east when the velocity is almost straight up or zero, since
            // there is no horizontal direction to normalise.
            return horizontal.sqrMagnitude > 1e-6 ? horizontal.normalized : Guidance.East(v);
        }

        private double CircularizeBurnTime(Vessel v, Orbit orbit, out double dv)
        {
            CelestialBody body = v.mainBody;
            double r = orbit.ApR;
            double target = OrbitMath.CircularSpeed(body, r);
            // dv is the speed change at the apoapsis radius, from the speed SpeedAt gives for the
            // current semi-major axis up to circular speed. It is never negative.
            double current = OrbitMath.SpeedAt(body, r, orbit.semiMajorAxis);
            dv = System.Math.Max(0, target - current);
            return Guidance.BurnTime(v, dv);
        }

        private void CheckPropulsion(Autopilot ap, Vessel v, double ut, string when)
        {
            int active; double thrust, currentThrust, isp;
            // Failure is reached in three steps: any active engine clears the timer, the first
            // tick without one starts it, and Fail is called only after 6 s in a row without
            // thrust.
            Guidance.EngineStats(v, out thrust, out currentThrust, out isp, out active, out int _);
            if (active > 0) { noThrustSince = -1; return; }
            if (noThrustSince < 0) { noThrustSince = ut; return; }
            if (ut - noThrustSince < 6) return;
            Orbit orbit = v.orbit;
            Fail("out of propellant or engines " + when + ": apoapsis " + System.Math.Round(orbit.ApA / 1000, 1)
                 + " km, periapsis " + System.Math.Round(orbit.PeA / 1000, 1) + " km, stage " + v.currentStage);
        }

        private void SetPhysicsWarp(bool on)
        {
            if (!UseWarp) return;
            int rate = on ? 2 : 0;
            // Only the physics (LOW) warp mode is touched, using rate index 2 or 0. The rate is
            // set only when it differs, so the same value is not reapplied on every tick.
            if (TimeWarp.WarpMode == TimeWarp.Modes.LOW && TimeWarp.CurrentRateIndex != rate)
                TimeWarp.SetRate(rate, true, false);
        }

        private void StopWarp()
        {
            // Both an auto-warp issued by the coast and any warp rate still running are stopped.
            if (warping || TimeWarp.CurrentRateIndex != 0) { TimeWarp.fetch.CancelAutoWarp(-1, false); TimeWarp.SetRate(0, true, false); }
            warping = false;
        }

        public override JObj Detail()
        {
            // This reads the active vessel rather than the one passed to Tick, and gives null when
            // there is none.
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return null;
            return new JObj()
                .Add("target_altitude_m", TargetAltitude)
                .Add("heading", System.Math.Round(heading, 1))
                .Add("apoapsis_m", System.Math.Round(v.orbit.ApA))
                .Add("periapsis_m", System.Math.Round(v.orbit.PeA))
                .Add("altitude_m", System.Math.Round(v.altitude));
        }

        public override void OnEnd(Autopilot ap)
        {
            StopWarp();
            // Don't kill the engines when another program has been handed in to carry on from the coast.
            if (!ap.HandingOver) ap.SetThrottle(0);
            // After zeroing, the throttle is released to null so the autopilot stops driving it.
            ap.Throttle = null;
            ap.Stager.Enabled = false;
            ap.SetAttitude(AttitudeMode.Off);
        }
    }
}
