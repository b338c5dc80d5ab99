using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>A runway: where it is, which way it points, and its size.</summary>
    public sealed class Runway
    {
        public double Lat;
        public double Lon;
        public double Heading;
        public double Altitude;
        public string Name = "runway";
        public double Length = 2500;
        public double Width = 40;
    }

    /// <summary>
    /// Runway steering through the steerable wheels and the rudder.
    /// </summary>
    public sealed class GroundSteering
    {
        /// <summary>How far the aircraft is from the heading it is being steered to, in degrees.</summary>
        public double Error { get; private set; }

        /// <summary>The filtered rate the nose is turning at, deg/s.</summary>
        public double HeadingRate => headingRate;

        // Flipped when the wheels turn the aircraft the wrong way (see below).
        double wheelSign = -1;
        /// <summary>
        /// checkUT is -1 while no wrong-way check is running.
        /// </summary>
        double checkUT = -1, errorAtCheck;      // when the current check began, and the error then
        double headingRate;                     // filtered, deg/s

        public void Apply(Autopilot ap, Vessel v, double targetHeading)
        {
            double now = Planetarium.GetUniversalTime();
            // The 0.005 s floor keeps the rate division finite.
            double dt = Math.Max(0.005, TimeWarp.fixedDeltaTime);
            double heading = Aero.NoseHeading(v);
            if (!double.IsNaN(lastHeading))
                headingRate += (Aero.Wrap(heading - lastHeading) / dt - headingRate) * Math.Min(1, dt / 0.15);
            lastHeading = heading;
            double error = Aero.Wrap(targetHeading - heading);
            Error = error;
            // The yaw rate wanted, limited to what the tyres can hold at this speed (2.5 m/s² sideways,
            // at most 20°/s), and closed through the measured heading rate.
            double demand = error * 1.0;
            double v_ = Math.Max(2, v.srfSpeed);
            // Sideways acceleration is v·ω, so ω = 2.5 / v. At 50 m/s that is about 2.9°/s. Below
            // about 7 m/s the 20°/s cap applies.
            double yawLimit = Math.Min(20, 2.5 / v_ * Aero.Rad2Deg);       // deg/s
            double yawCommand = OrbitMath.Clamp(demand, -yawLimit, yawLimit);
            double turn = yawCommand + 0.5 * (yawCommand - headingRate);
            SteeringGeometry(v, out double wheelbase, out double steerLimit);
            // Bicycle model, δ = atan(ω·L / v). At 2°/s with a 5 m wheelbase at 20 m/s, that is
            // about 0.5°.
            double wheelAngle = Math.Atan(turn * Aero.Deg2Rad * wheelbase / v_) * Aero.Rad2Deg;
            ap.WheelSteer = (float)(wheelSign * OrbitMath.Clamp(wheelAngle / steerLimit, -1, 1));
            // A 10° error asks for 1.0 yaw before the 0.6 clamp, damped by the turn rate.
            double demandYaw = error / 10 - headingRate / 15;
            ap.YawOverride = (float)OrbitMath.Clamp(demandYaw, -0.6, 0.6);

            // If the heading error has grown by more than 2° over 1.5 s of steering, the wheels are
            // turning the aircraft the wrong way: flip them.
            bool steerable = v.srfSpeed > 3 && v.srfSpeed < 25 && Math.Abs(error) > 1.5;
            if (steerable)
            {
                if (checkUT < 0) { checkUT = now; errorAtCheck = Math.Abs(error); }
                else if (now - checkUT > 1.5)
                {
                    if (Math.Abs(error) > errorAtCheck + 2) wheelSign = -wheelSign;
                    checkUT = -1;
                }
            }
            else checkUT = -1;
        }

        /// <summary>
        /// The steerable wheel farthest from the centre of mass along the nose axis, ahead or
        /// behind, sets the wheelbase and the steering range.
        /// </summary>
        static void SteeringGeometry(Vessel v, out double wheelbase, out double range)
        {
            wheelbase = 0; range = 0;
            Vector3 nose = v.ReferenceTransform.up;
            foreach (Part p in v.parts)
            {
                var w = p.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
                if (w == null || !w.steeringEnabled) continue;
                double ahead = Math.Abs(Vector3.Dot(p.transform.position - v.CurrentCoM, nose));
                if (ahead > wheelbase) { wheelbase = ahead; range = w.steeringRange; }
            }
            if (wheelbase < 0.3) wheelbase = 3;          // a swivel that reports nothing: still steer, conservatively
            // A steering range under 1° is taken as 30°.
            if (range < 1) range = 30;
        }

        /// <summary>Stop steering: hand wheel steering and yaw back.</summary>
        public static void Release(Autopilot ap)
        {
            ap.YawOverride = null;
            ap.WheelSteer = null;
        }

        /// <summary>
        /// NaN until the first Apply, so no rate is computed from a missing heading.
        /// </summary>
        double lastHeading = double.NaN;
    }

    /// <summary>
    /// Getting a conventional aircraft off the runway: roll on the runway heading, rotate to a climb
    /// attitude at the speed the aircraft is actually flying at, and hand over to the aircraft hold
    /// at lift-off.
    /// </summary>
    public sealed class TakeoffProgram : Program
    {
        public double TargetAltitude;
        public double? HeadingAfter;
        /// <summary>The level flight speed after the climb out; null for <see cref="DefaultCruise"/>.</summary>
        public double? CruiseSpeed;
        public double RotatePitch = 10;
        /// <summary>The speed at which to pull back; null for this class's own rule.</summary>
        public double? RotateSpeed;

        enum State { Roll, Rotate, Climb }
        State state = State.Roll;
        bool started, gearUp;
        double runwayHeading, startAltitude, liftSpeed, rotateAt;
        /// <summary>When the wheels first read clear of the ground during the rotation, or -1 while they do not.</summary>
        double airborneUT = -1;
        /// <summary>When the take-off began.</summary>
        double startUT;
        readonly GroundSteering steering = new GroundSteering();

        /// <summary>The cruise speed a climb out defaults to: 2.5 times the speed at which this aircraft's wings carry its weight, kept between 80 and 250 m/s; 120 m/s without wings.
        /// </summary>
        public static double DefaultCruise(Vessel v)
        {
            // A lift speed of 50 m/s gives 125 m/s.
            double liftSpeed = Aero.LiftSpeed(v, 10);
            return double.IsNaN(liftSpeed) ? 120 : OrbitMath.Clamp(2.5 * liftSpeed, 80, 250);
        }

        public override string Name => "take-off";

        public override void Tick(Autopilot ap, Vessel v)
        {
            double now = Planetarium.GetUniversalTime();
            if (!started)
            {
                started = true;
                startUT = now;
                // The runway heading is taken from where the nose points at the start.
                runwayHeading = Aero.NoseHeading(v);
                startAltitude = v.altitude;
                liftSpeed = Aero.LiftSpeed(v, 10);
                // Rotates at 0.8 × the lift speed, or 45 m/s if that is unknown.
                rotateAt = RotateSpeed ?? (double.IsNaN(liftSpeed) ? 45 : 0.8 * liftSpeed);
                ap.Plane.Disengage();
                ap.SetAttitude(AttitudeMode.Off);
                ap.UseTrim = true;

                // SAS and brakes off, then light the engines if none is running.
                v.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
                v.ActionGroups.SetGroup(KSPActionGroup.Brakes, false);
                Guidance.EngineStats(v, out _, out _, out _, out int running, out _);
                // Stages only when no engine is running.
                if (running == 0) KSP.UI.Screens.StageManager.ActivateNextStage();
            }
            if (!v.IsControllable) { Fail("lost control of the aircraft"); return; }
            double speed = Aero.Airspeed(v);
            switch (state)
            {
                case State.Roll:
                    Phase = "rolling, " + Math.Round(speed).ToString() + " m/s airspeed (rotating at " + Math.Round(rotateAt).ToString() + ")";
                    ap.SetThrottle(1);
                    steering.Apply(ap, v, runwayHeading);
                    // Fails after 25 s still under 5 m/s, or after 150 s without reaching the
                    // rotation speed.
                    if (speed >= rotateAt) state = State.Rotate;
                    else if (now - startUT > 25 && v.srfSpeed < 5)
                        Fail("the aircraft is not moving at full throttle (no thrust, or the brakes or gear are stuck)");
                    else if (now - startUT > 150) Fail("still on the ground after 150 s at " + Math.Round(speed).ToString() + " m/s airspeed");
                    break;

                case State.Rotate:
                    // Nose up to the rotation pitch on the runway heading, wings level.
                    Phase = "rotating, " + Math.Round(speed).ToString() + " m/s airspeed";
                    ap.SetThrottle(1);
                    ap.RollTarget = 0;
                    ap.SetPitchHeading(RotatePitch, runwayHeading);
                    if (v.Landed)
                    {
                        steering.Apply(ap, v, runwayHeading);
                        // Touching again resets the timer, so the 0.6 s off the ground must be
                        // continuous.
                        airborneUT = -1;
                    }
                    else
                    {
                        GroundSteering.Release(ap);
                        if (airborneUT < 0) airborneUT = now;
                        // Off the ground for 0.6 s and 2.5 m above the start before the hold takes over.
                        if (now - airborneUT > 0.6 && v.altitude - startAltitude > 2.5)
                        {
                            state = State.Climb;
                            var plane = ap.Plane;
                            plane.Engage(v);
                            plane.Heading = runwayHeading;
                            plane.Altitude = TargetAltitude;
                            plane.VerticalSpeed = null;
                            plane.Speed = CruiseSpeed ?? DefaultCruise(v);
                            plane.ThrottleSetting = 1;
                            // The speed floor is 10% above the lift speed, or none without an
                            // estimate.
                            plane.MinSpeed = double.IsNaN(liftSpeed) ? 0 : 1.1 * liftSpeed;
                            ap.Log.Add("airborne at " + Math.Round(speed).ToString() + " m/s airspeed after " + Math.Round(now - startUT).ToString() + " s");
                        }
                    }
                    // 180 s from the start of the roll, counting the roll itself.
                    if (now - startUT > 180) Fail("could not lift off: " + Math.Round(speed).ToString()
                        + " m/s airspeed and still on the ground (not enough wing, or the elevators cannot raise the nose)");
                    break;

                case State.Climb:
                    double climbed = v.altitude - startAltitude;
                    Phase = "climbing through " + Math.Round(v.altitude).ToString() + " m at " + Math.Round(v.verticalSpeed, 1).ToString()
                        + " m/s";
                    // Gear comes up only after 25 m gained and while still climbing.
                    if (!gearUp && climbed > 25 && v.verticalSpeed > 0) { Gear.Set(v, false); gearUp = true; }
                    if (climbed > 120 && HeadingAfter.HasValue) ap.Plane.Heading = HeadingAfter.Value;
                    // Settling back only counts after 3 s airborne.
                    if (v.LandedOrSplashed && now - airborneUT > 3)
                        Fail("settled back onto the ground after lifting off");
                    else if (v.altitude >= TargetAltitude - 25
                        || (Math.Abs(TargetAltitude - v.altitude) < 60 && Math.Abs(v.verticalSpeed) < 3))
                    {
                        if (HeadingAfter.HasValue) ap.Plane.Heading = HeadingAfter.Value;
                        Finish("airborne and level at " + Math.Round(v.altitude).ToString() + " m; " + ap.Plane.Describe());
                    }
                    break;
            }
        }

        public override JObj Detail()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // With no active vessel, there is no detail.
            if (v == null) return null;
            JObj o = new JObj();
            o.Add("speed", Math.Round(Aero.Airspeed(v), 1));
            o.Add("ground_speed", Math.Round(v.srfSpeed, 1));
            o.Add("altitude_m", Math.Round(v.altitude));
            o.Add("vertical_speed", Math.Round(v.verticalSpeed, 1));
            return o;
        }

        public override void OnEnd(Autopilot ap)
        {
            GroundSteering.Release(ap);
            Vessel v = FlightGlobals.ActiveVessel;
            // A failed take-off still on the ground: cut the throttle and set the brakes.
            if (Failed && v != null && v.Landed && !ap.HandingOver)
            {
                ap.SetThrottle(0);
                ap.Throttle = null;
                ap.SetAttitude(AttitudeMode.Off);
                v.ActionGroups.SetGroup(KSPActionGroup.Brakes, true);
            }
        }
    }
}
