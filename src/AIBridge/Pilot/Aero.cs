using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>
    /// Things to know about how an aeroplane is actually flying.
    /// </summary>
    public static class Aero
    {
        public const double Rad2Deg = 180.0 / Math.PI;
        public const double Deg2Rad = Math.PI / 180.0;

        /// <summary>
        /// The lifting power of the vessel's wings and control surfaces, as
        /// <c>sum(deflectionLiftCoeff * |dot(lift axis, -forward)|)</c>, and the lift curve of the
        /// first wing (or, lacking one, of any lifting surface).
        /// </summary>
        public static double WingRating(Vessel v, out FloatCurve liftCurve)
        {
            liftCurve = null;
            bool wing = false;
            double rating = 0;
            // Surfaces are weighted by how square their lift axis lies to the reference
            // transform's forward axis. With the axis 60° off it, cos 60° gives half of
            // deflectionLiftCoeff. Abs counts surfaces mounted either way round.
            Vector3 drag = -v.ReferenceTransform.forward;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var s = m as ModuleLiftingSurface;
                    if (s == null || s.deflectionLiftCoeff <= 0) continue;
                    // The surface's own lift axis.
                    Transform t = p.transform;
                    // Y maps to up, Z to forward, and anything else to right.
                    Vector3 n = s.transformDir == ModuleLiftingSurface.TransformDir.Y ? t.up
                        : s.transformDir == ModuleLiftingSurface.TransformDir.Z ? t.forward
                        : t.right;
                    rating += s.deflectionLiftCoeff * Math.Abs(Vector3.Dot(n, drag));
                    // The first non-control surface with a curve is kept for good. Until one is
                    // found, the first surface seen stands in.
                    if (!wing && s.liftCurve != null && !(s is ModuleControlSurface))
                    {
                        liftCurve = s.liftCurve;   // the wing's own curve rather than an elevon's
                        wing = true;
                    }
                    else if (liftCurve == null) liftCurve = s.liftCurve;
                }
            return rating;
        }

        /// <summary>
        /// The airspeed at which an aircraft's wings carry its weight at the given angle of attack,
        /// in the air density here (or at sea level when there is hardly any air) — or NaN if it has
        /// no wings.
        /// </summary>
        public static double LiftSpeed(Vessel v, double aoaDeg)
        {
            double rating = WingRating(v, out FloatCurve liftCurve);
            // A rating under 0.05 counts as having no wings.
            if (rating < 0.05 || liftCurve == null) return double.NaN;
            // The curve is indexed by the sine of the angle of attack, not by degrees: 5° looks up
            // 0.087.
            double cl = liftCurve.Evaluate((float)Math.Sin(aoaDeg * Deg2Rad));
            // A near-zero lift coefficient would send the required pressure toward infinity.
            if (cl <= 0.01) return double.NaN;
            // Lift q·LiftMultiplier·cl·rating equals weight m·g, solved for the dynamic pressure
            // q.
            double dynamicPressure = v.totalMass * Guidance.LocalGravity(v) / (PhysicsGlobals.LiftMultiplier * cl * rating);
            double density = v.atmDensity > 0.01 ? v.atmDensity
                : (v.mainBody.atmosphere ? v.mainBody.GetDensity(v.mainBody.GetPressure(0), v.mainBody.GetTemperature(0)) : 0);
            if (density <= 0.001) return double.NaN;
            // q = ½ρV², so V = sqrt(2q/ρ); q 600 at ρ 1.2 gives sqrt(1000), about 31.6.
            return Math.Sqrt(2 * dynamicPressure / density);
        }

        /// <summary>
        /// The velocity of the vessel through the air mass, in the world frame — srf_velocity minus
        /// the wind.
        /// </summary>
        public static Vector3d AirVelocity(Vessel v)
        {
            return v.srf_velocity - Api.WeatherApi.WindOn(v);
        }

        /// <summary>Airspeed.</summary>
        public static double Airspeed(Vessel v)
        {
            return AirVelocity(v).magnitude;
        }

        /// <summary>
        /// The angle of attack in the vessel's lift plane: positive with the nose above the airflow.
        /// Below 12 m/s of airflow it is reported as zero.
        /// </summary>
        public static double AngleOfAttack(Vessel v)
        {
            Vector3d air = AirVelocity(v);
            // Below 12 m/s the airflow direction is too unsteady to read an angle from.
            if (air.magnitude < 12) return 0;
            UnityEngine.Transform t = v.ReferenceTransform;
            // Measured in the plane of the transform's up and forward axes; equal components give
            // 45°.
            return Math.Atan2(Vector3d.Dot(air, t.forward), Vector3d.Dot(air, t.up)) * Rad2Deg;
        }

        /// <summary>
        /// Which way the wings are banked, in degrees. NaN when the nose is pitched near vertical —
        /// there is no horizon left to tell which wing is up.
        /// </summary>
        public static double Bank(Vessel v)
        {
            UnityEngine.Transform t = v.ReferenceTransform;
            Vector3d up = Guidance.Up(v);
            Vector3d nose = t.up;
            Vector3d horiz = Vector3d.Cross(up, nose);
            // The cross product's length is the sine of the nose's angle from vertical. A squared
            // length under 0.03 means a sine under about 0.173, so the nose is within roughly 10°
            // of straight up or down.
            if (horiz.sqrMagnitude < 0.03) return double.NaN;
            horiz = horiz.normalized;
            Vector3d wingAxis = Vector3d.Cross(nose, horiz).normalized;
            // With the right wing along the horizontal axis this is 0.
            return Math.Atan2(-Vector3d.Dot(t.right, wingAxis), Vector3d.Dot(t.right, horiz)) * Rad2Deg;
        }

        /// <summary>The compass bearing of <paramref name="horizontal"/> at the vessel, degrees clockwise from north.</summary>
        public static double HeadingOf(Vessel v, Vector3d horizontal)
        {
            double a = Math.Atan2(Vector3d.Dot(horizontal, Guidance.East(v)), Vector3d.Dot(horizontal, Guidance.North(v))) * Rad2Deg;
            // Atan2 gives -180..180, and this maps it to 0..360: -90 becomes 270.
            return (a + 360) % 360;
        }

        /// <summary>Where the nose points, as a compass bearing.</summary>
        public static double NoseHeading(Vessel v)
        {
            // With the nose near vertical the horizontal part is tiny, and the bearing follows
            // small errors.
            return HeadingOf(v, Vector3d.Exclude(Guidance.Up(v), (Vector3d)v.ReferenceTransform.up));
        }

        /// <summary>
        /// Where the aircraft is actually going over the ground, as a compass bearing — srf_velocity,
        /// which includes the wind. NOT the velocity the lift acts along; see <see cref="AirTrack"/>.
        /// </summary>
        public static double Track(Vessel v)
        {
            Vector3d h = Vector3d.Exclude(Guidance.Up(v), v.srf_velocity);
            // Under 8 m/s of horizontal motion the track has no useful direction, so the nose
            // heading stands in.
            return h.magnitude > 8 ? HeadingOf(v, h) : NoseHeading(v);
        }

        /// <summary>
        /// Where the aircraft is going through the air, as a compass bearing — srf_velocity minus
        /// the wind.
        /// </summary>
        public static double AirTrack(Vessel v)
        {
            Vector3d h = Vector3d.Exclude(Guidance.Up(v), AirVelocity(v));
            return h.magnitude > 8 ? HeadingOf(v, h) : NoseHeading(v);
        }

        /// <summary>Where the nose points above the horizon, degrees.</summary>
        public static double Pitch(Vessel v)
        {
            // +90 is straight up, -90 straight down.
            return 90 - Vector3d.Angle((Vector3d)v.ReferenceTransform.up, Guidance.Up(v));
        }

        /// <summary>Wrap an angle to –180..180, so a course correction turns the short way round.</summary>
        public static double Wrap(double deg)
        {
            while (deg > 180) deg -= 360;
            while (deg < -180) deg += 360;
            return deg;
        }

        /// <summary>
        /// The height above the terrain: heightFromTerrain, or the radar altitude when that is unknown.
        /// </summary>
        public static double HeightAboveSurface(Vessel v)
        {
            // A negative heightFromTerrain is taken as unknown.
            return v.heightFromTerrain >= 0 ? (double)v.heightFromTerrain : v.radarAltitude;
        }
    }

    /// <summary>
    /// The aircraft flight computer: holds a heading, an altitude or a vertical speed, and a speed or
    /// a throttle setting, climbing over high ground ahead.
    /// </summary>
    public sealed class AircraftHold
    {
        public bool Enabled { get; private set; }
        public double Heading;
        /// <summary>
        /// When set, this replaces the altitude hold, and the terrain look-ahead is skipped.
        /// </summary>
        public double? VerticalSpeed;
        public double Altitude;
        /// <summary>
        /// Used only while Speed is null.
        /// </summary>
        public double ThrottleSetting = 1;
        /// <summary>Below this airspeed the demanded pitch is lowered to win speed back. Zero: off.</summary>
        public double MinSpeed;
        public double? Speed;
        public bool WingsLevel;                 // hold bank at zero and point along Heading
        /// <summary>The limit on how far the computer will roll to turn.</summary>
        public double BankLimit = 30;
        /// <summary>The highest nose attitude the computer will demand, degrees.</summary>
        public double MaxPitch = 20;
        /// <summary>The lowest nose attitude the computer will demand, degrees.</summary>
        public double MinPitch = -15;
        /// <summary>How far above the flight path the nose may be demanded, degrees.</summary>
        public double MaxAoA = 13;
        /// <summary>The fastest climb the altitude hold asks for, m/s.</summary>
        public double MaxClimb = 30;
        /// <summary>The fastest descent the altitude hold asks for, m/s.</summary>
        public double MaxSink = 25;
        /// <summary>A floor on the demanded pitch: the aircraft will not nose down below it no matter what the turn or the vertical speed are asking.</summary>
        public double? PitchFloor;

        /// <summary>How high above the terrain ahead the aircraft is kept. Zero: off.</summary>
        public double TerrainClearance = 300;
        double terrainClimbRate;
        bool terrainLogged;
        /// <summary>The altitude the terrain ahead forces the aircraft up to, above its set altitude, or 0.</summary>
        public double TerrainFloor { get; private set; }

        double lastSpeed = double.NaN;
        double terrainCheckUT = -1;

        /// <summary>
        /// Where the aircraft is being asked to fly right now and where it actually is.
        /// </summary>
        public JObj Status(Vessel v)
        {
            JObj o = new JObj();
            o.Add("heading", Math.Round(Heading, 1));
            if (VerticalSpeed.HasValue) o.Add("vertical_speed", Math.Round(VerticalSpeed.Value, 1));
            else o.Add("altitude_m", Math.Round(Altitude));
            if (Speed.HasValue) o.Add("speed", Math.Round(Speed.Value, 1)); else o.Add("throttle", Math.Round(ThrottleSetting, 2));
            if (TerrainFloor > 0 && !VerticalSpeed.HasValue) o.Add("terrain_floor_m", Math.Round(TerrainFloor));
            // Reported only under 20 km of radar altitude.
            if (v.radarAltitude < 20000) o.Add("height_above_ground_m", Math.Round(v.radarAltitude));
            JObj now = new JObj();
            // Track, Bank and Aoa are the last Tick's readings, not fresh ones.
            now.Add("track", Math.Round(Track, 1));
            now.Add("altitude_m", Math.Round(v.altitude));
            now.Add("speed", Math.Round(Aero.Airspeed(v), 1));
            now.Add("ground_speed", Math.Round(v.srfSpeed, 1));
            now.Add("vertical_speed", Math.Round(v.verticalSpeed, 1));
            now.Add("bank", Math.Round(Bank, 1));
            now.Add("pitch", Math.Round(Aero.Pitch(v), 1));
            now.Add("angle_of_attack", Math.Round(Aoa, 1));
            o.Add("now", now);
            return o;
        }

        /// <summary>The angle of attack the last <see cref="Tick"/> read.</summary>
        public double Aoa;
        public double Bank;
        /// <summary>The ground track the last <see cref="Tick"/> read, as a compass bearing.</summary>
        public double Track;
        /// <summary>The nose angle the last <see cref="Tick"/> demanded, above the horizon.</summary>
        public double PitchCommand;
        /// <summary>The bank the last <see cref="Tick"/> asked for.</summary>
        public double BankCommand;

        public void Engage(Vessel v)
        {
            // Filters are seeded only when going from off to on. The throttle integral starts at
            // the current throttle, so the speed hold takes over without a jump (0.5 with no
            // control state).
            if (!Enabled)
            {
                aoaFiltered = Aero.AngleOfAttack(v);
                throttleIntegral = v.ctrlState != null ? v.ctrlState.mainThrottle : 0.5;
                lastSpeed = double.NaN;
                accelFiltered = 0;
            }
            Enabled = true;
            Autopilot.I.UseTrim = true;
        }

        public void Disengage()
        {
            // Resets only these settings. MinPitch, MaxAoA, MaxClimb, MaxSink, TerrainClearance,
            // Heading and Altitude carry over to the next engagement.
            Enabled = false;
            VerticalSpeed = null;
            PitchFloor = null;
            WingsLevel = false;
            Speed = null;
            ThrottleSetting = 1;
            MinSpeed = 0;
            BankLimit = 30;
            MaxPitch = 20;
            TerrainFloor = 0;
            terrainLogged = false;
            steepLogged = false;
        }

        double accelFiltered;
        bool steepLogged;

        /// <summary>
        /// Sounds the terrain ahead along the track, its two flanks and the set heading, and sets
        /// <see cref="TerrainFloor"/> and the climb rate needed to stay <see cref="TerrainClearance"/>
        /// above it.
        /// </summary>
        void LookAtTerrain(Autopilot ap, Vessel v)
        {
            if (TerrainClearance <= 0) { TerrainFloor = 0; terrainClimbRate = 0; return; }
            double now = Planetarium.GetUniversalTime();
            // Sounds at most every 0.5 s of game time, and the last results stand in between.
            // terrainCheckUT starts at -1, so the first call always sounds.
            if (now - terrainCheckUT < 0.5) return;
            terrainCheckUT = now;
            CelestialBody b = v.mainBody;
            // The 30 m/s floor keeps the look-ahead long when slow: the farthest sample, 170 s
            // out, is then 5100 m away.
            double groundSpeed = Math.Max(30, v.horizontalSrfSpeed);
            double highest = 0, needed = 0;
            // The track, two flanks 6° either side, and the set heading, to see what a pending
            // turn leads into. Tick updates Track before calling here.
            foreach (double dir in new[] { Track, Track - 6, Track + 6, Heading })
                foreach (double s in new double[] { 4, 9, 15, 23, 33, 45, 60, 80, 105, 135, 170 })
                {
                    Api.SurfaceApi.Spot o = Api.SurfaceApi.Offset(b, v.latitude, v.longitude, dir, groundSpeed * s);
                    // Terrain below sea level counts as 0.
                    double t = Math.Max(0, b.TerrainAltitude(o.Lat, o.Lon, true)) + TerrainClearance;
                    if (t > highest) highest = t;
                    // The climb rate that reaches this point's height by the time the aircraft is
                    // over it: 600 m short at 15 s ahead needs 40 m/s.
                    if (t > v.altitude) needed = Math.Max(needed, (t - v.altitude) / s);
                }
            terrainClimbRate = needed;
            // Ground needing less than 5 m above the set altitude does not raise the floor.
            if (highest > Altitude + 5)
            {
                TerrainFloor = highest;
                if (!terrainLogged) { terrainLogged = true;
                    ap.Log.Add("high ground ahead: climbing to " + Math.Round(highest).ToString() + " m to stay " + Math.Round(TerrainClearance).ToString() + " m above it (set altitude " + Math.Round(Altitude).ToString() + " m)"); }
                // Warn once when the ground ahead rises faster than the aircraft can climb.
                double climbLimit = Math.Min(MaxClimb, 0.2 * Aero.Airspeed(v));
                // Warns only past a 1.5× margin, and once per stretch of high ground.
                if (needed > climbLimit * 1.5 && !steepLogged) { steepLogged = true;
                    ap.Log.Add("warning: the ground ahead rises faster than this aircraft climbs (" + Math.Round(needed).ToString() + " m/s needed); turn away or slow down"); }
            }
            else if (terrainLogged)
            { ap.Log.Add("clear of the high ground: back to " + Math.Round(Altitude).ToString() + " m"); terrainLogged = false; steepLogged = false; TerrainFloor = 0; }
            else { terrainLogged = steepLogged = false; TerrainFloor = 0; }
        }

        public string Describe()
        {
            return "aircraft hold: heading " + Math.Round(Heading).ToString() + ", "
                + (VerticalSpeed.HasValue ? "vertical speed " + Math.Round(VerticalSpeed.Value, 1).ToString() + " m/s" : "altitude " + Math.Round(Altitude).ToString() + " m")
                + (Speed.HasValue ? ", speed " + Math.Round(Speed.Value).ToString() + " m/s" : ", throttle " + Math.Round(ThrottleSetting * 100).ToString() + "%");
        }

        /// <summary>
        /// One pass of the flight computer: pitch, bank and throttle for this physics frame.
        /// </summary>
        public void Tick(Autopilot ap, Vessel v)
        {
            // The floor keeps the rate divisions below bounded.
            double dt = Math.Max(0.005, TimeWarp.fixedDeltaTime);
            Vector3d air = Aero.AirVelocity(v);
            double speed = air.magnitude;
            // The wind's vertical part: the vertical speed less the upward part of the air
            // velocity.
            double updraft = v.verticalSpeed - Vector3d.Dot(air, Guidance.Up(v));

            // The flight-path angle through the air.
            double gamma = speed > 5 ? Math.Asin(OrbitMath.Clamp((v.verticalSpeed - updraft) / speed, -1, 1)) * Rad2Deg : 0;
            Aoa = Aero.AngleOfAttack(v);
            // A low-pass filter with a 1.5 s time constant; at dt 0.02 it moves 1.3% of the gap
            // per tick.
            aoaFiltered += (Aoa - aoaFiltered) * Math.Min(1, dt / 1.5);

            Track = Aero.Track(v);
            double bank = Aero.Bank(v);
            Bank = double.IsNaN(bank) ? 0 : bank;

            // The demanded vertical speed: from the altitude error where the hold is one, and from
            // the commanded climb or sink as given otherwise.
            double demandedClimb;
            // Climb is capped at a fifth of airspeed: at 100 m/s that is 20 m/s, under the default
            // 30.
            double maxClimb = Math.Min(MaxClimb, 0.2 * speed);
            if (VerticalSpeed.HasValue)
            {
                demandedClimb = VerticalSpeed.Value;
                TerrainFloor = 0;
            }
            else
            {
                double cruiseSink = Math.Min(MaxSink, 0.2 * speed);
                LookAtTerrain(ap, v);
                double target = Math.Max(Altitude, TerrainFloor);
                // A gain of 0.1 per second: 500 m below the target asks for 50 m/s, then the
                // limits apply.
                demandedClimb = OrbitMath.Clamp(0.1 * (target - v.altitude), -cruiseSink, maxClimb);
                // Climb early enough to clear the rising ground ahead.
                if (terrainClimbRate > 0) demandedClimb = Math.Max(demandedClimb, Math.Min(maxClimb, terrainClimbRate * 1.3));
            }

            // The flight-path angle through the air that delivers the demanded climb.
            double gammaAir = Math.Asin(OrbitMath.Clamp((demandedClimb - updraft) / Math.Max(speed, 25), -0.5, 0.5)) * Rad2Deg;
            // The path angle wanted, plus the angle of attack needed to fly it, plus a unit-gain
            // correction for the path-angle error.
            double pitchDemand = gammaAir + aoaFiltered + /* ki */ 1.0 * (gammaAir - gamma);
            // Ceiling: never ask the nose above the flight path by more than MaxAoA.
            pitchDemand = Math.Min(pitchDemand, gamma + MaxAoA);
            // Below the minimum speed, lower the nose to win speed back.
            if (MinSpeed > 0 && speed < MinSpeed)
                pitchDemand = Math.Min(pitchDemand, gamma + aoaFiltered - (MinSpeed - speed) * 0.6);
            pitchDemand = OrbitMath.Clamp(pitchDemand, MinPitch, MaxPitch);
            // Applied after the clamp, so a PitchFloor above MaxPitch wins.
            if (PitchFloor.HasValue) pitchDemand = Math.Max(pitchDemand, PitchFloor.Value);
            PitchCommand = pitchDemand;

            double turnError = Aero.Wrap(Heading - Track);
            // 1.5° of bank per degree of heading error: 20° off reaches the default 30° limit.
            BankCommand = WingsLevel ? 0 : OrbitMath.Clamp(turnError * 1.5, -BankLimit, BankLimit);
            // Aim along the track through the air, so the aircraft is not fed sideslip.
            double course = WingsLevel ? Heading : Aero.AirTrack(v);
            ap.FixedDirection = Guidance.FromPitchHeading(v, pitchDemand, course);
            ap.RollTarget = BankCommand;
            ap.SetAttitude(AttitudeMode.Fixed);

            if (Speed.HasValue)
            {
                // Acceleration is low-passed over 0.6 s. The first tick after engaging only
                // records the speed.
                if (!double.IsNaN(lastSpeed)) accelFiltered += ((speed - lastSpeed) / dt - accelFiltered) * Math.Min(1, dt / 0.6);
                lastSpeed = speed;
                double error = Speed.Value - speed;
                // The integral is held to 0..1 so it cannot wind up; it grows 0.006 per m/s of
                // error per second.
                throttleIntegral = OrbitMath.Clamp(throttleIntegral + error * 0.006 * dt, 0, 1);
                // Proportional 0.08 per m/s, damped by 0.12 per m/s²: 5 m/s slow with an integral
                // of 0.5 and no acceleration gives 0.9.
                ap.SetThrottle(OrbitMath.Clamp(0.08 * error + throttleIntegral - 0.12 * accelFiltered, 0, 1));
            }
            else ap.SetThrottle(ThrottleSetting);
        }
        double aoaFiltered;
        double throttleIntegral;

        const double Rad2Deg = Aero.Rad2Deg;
    }
}
