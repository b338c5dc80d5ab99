/*
 * Lands an aircraft on a given runway through five states. Intercept flies to an approach fix
 * FinalDistance out on the extended centreline, circling down first if the aircraft is too high.
 * Final tracks the glideslope and centreline and lowers the gear. Flare eases the sink with the
 * engines idle. Rollout steers along the runway and brakes to a stop. GoAround climbs back up and
 * returns to Intercept. Each tick, Locate turns the position into along-track x and cross-track y
 * in the runway's frame, which drive every state. The first tick sets the approach and minimum
 * speeds and engages the AircraftHold that flies the airborne states. A go-around forced by
 * lateral offset or height is only taken while attempts < 3.
 */
using System;
using AIBridge.Api;
using UnityEngine;

namespace AIBridge.Pilot
{
    public sealed class RunwayLandProgram : Program
    {
        public Runway Strip;
        // Approach speed; null chooses 1.2 × the stall estimate, kept between 30 and 140 m/s.
        public double? ApproachSpeed;
        public double Glideslope = 4;
        public double FinalDistance = 8000;

        private enum State { Intercept, Final, Flare, Rollout, GoAround }
        private State state;
        private bool started, gearDown;
        private int attempts = 1;
        /// <summary>
        /// Height of the lowest point below the centre of mass, used to give heights at the wheels.
        /// It stays at 1.5 m until the gear is down and the first measurement arrives.
        /// </summary>
        private double gearOffset = 1.5;
        private double gearCheckUT = -1e9, touchdownUT = -1, floatingSince = -1, steadySince = -1;
        private bool circling;              // circling down round the approach fix to lose extra height
        private double approachSpeed, startAltitude, minSpeed;
        // Along the ideal approach path: metres past the threshold (negative = out), and metres to one side.
        private double x, y;
        private double touchdownX;
        private double flareStartUT;
        private readonly GroundSteering steering = new GroundSteering();
        /// <summary>
        /// Touchdown aim, in metres past the threshold, which the glide path passes through.
        /// </summary>
        private const double AimPoint = 150;

        public override string Name { get { return "landing at " + Strip.Name; } }

        private void Locate(Vessel v)
        {
            double d = SurfaceApi.GroundDistance(v.mainBody, Strip.Lat, Strip.Lon, v.latitude, v.longitude);
            // Worked example: an aircraft 5 km out on the extended centreline lies at the runway
            // heading plus 180°, so b is 180°, x = -5000 and y ≈ 0. A positive y means the
            // aircraft is to the right when looking down the runway.
            double b = (SurfaceApi.Bearing(Strip.Lat, Strip.Lon, v.latitude, v.longitude) - Strip.Heading) * (System.Math.PI / 180);
            x = d * System.Math.Cos(b);
            y = d * System.Math.Sin(b);
        }

        public override void Tick(Autopilot ap, Vessel v)
        {
            double now = Planetarium.GetUniversalTime();
            AircraftHold hold = ap.Plane;

            if (!started)
            {
                started = true;
                startAltitude = v.altitude;
                double vs = Aero.LiftSpeed(v, 8);
                // A lift speed of 50 m/s gives 60 m/s for the approach. If no estimate is
                // available, 65 m/s is used.
                approachSpeed = ApproachSpeed ?? (double.IsNaN(vs) ? 65 : OrbitMath.Clamp(1.2 * vs, 30, 140));
                hold.Engage(v);
                // A speed floor a little below the stall estimate.
                hold.MinSpeed = minSpeed = double.IsNaN(vs) ? 0 : 0.85 * vs;
                if (v.LandedOrSplashed) { Fail("the aircraft is already on the ground"); return; }
            }
            if (!v.IsControllable) { Fail("lost control of the aircraft"); return; }
            Locate(v);

            double tan = System.Math.Tan(Glideslope * (System.Math.PI / 180));
            // Gear height is measured again every 2 s, but only while the gear is down.
            if (now - gearCheckUT > 2 && gearDown)
            {
                gearOffset = LandProgram.LowestPointBelowCoM(v);
                gearCheckUT = now;
            }
            // Height of the gear above the runway elevation, and above the ground below.
            double above = v.altitude - Strip.Altitude - gearOffset;
            double agl = Aero.HeightAboveSurface(v) - gearOffset;

            switch (state)
            {
            case State.Intercept:
            {
                // Fly to the approach fix, FinalDistance out along the extended centreline, and turn onto final from there.
                SurfaceApi.Spot fix = SurfaceApi.Offset(v.mainBody, Strip.Lat, Strip.Lon, Strip.Heading + 180, FinalDistance);
                double dist = SurfaceApi.GroundDistance(v.mainBody, v.latitude, v.longitude, fix.Lat, fix.Lon);

                // The path height over the fix, plus a tenth of the distance beyond 3 km.
                double enterAt = Strip.Altitude + (FinalDistance + AimPoint) * tan;
                // At a 4° slope, tan is about 0.07, so the fix sits about (8000 + 150) × 0.07 ≈
                // 570 m above the runway. From 13 km away, 10% of the 10 km beyond 3 km adds 1000
                // m to the height the aircraft aims for.
                double aimAltitude = enterAt + System.Math.Max(0, dist - 3000) * 0.1;
                // Circling starts only within 15 km of the fix and more than 600 m above the aim
                // height. It ends below the fix height plus 300 m, which gives a band in between
                // so the state does not flip back and forth.
                if (!circling && v.altitude - aimAltitude > 600 && dist < 15000)
                {
                    circling = true;
                    ap.Log.Add("too high for the approach: losing " + System.Math.Round(v.altitude - enterAt) + " m in a circle round the approach fix first");
                }
                if (circling && v.altitude < enterAt + 300)
                {
                    circling = false;
                    hold.MaxSink = 25;
                    ap.Log.Add("down to " + System.Math.Round(v.altitude) + " m: to the approach fix");
                }

                if (circling)
                {
                    // Circle the approach fix with a radius for about 25° of bank, sinking in proportion to the height still to lose.
                    double radius = System.Math.Max(2500, v.srfSpeed * v.srfSpeed / (9.81 * System.Math.Tan(25 * System.Math.PI / 180)));
                    double toCircle = OrbitMath.Clamp((dist - radius) / radius, -1, 1);
                    hold.WingsLevel = false;
                    hold.PitchFloor = null;
                    hold.BankLimit = 30;
                    hold.MaxSink = 40;
                    // The heading steers onto the circle. At twice the radius away it is the
                    // bearing to the fix plus 30°, turning in. At the radius it is plus 90°, a
                    // tangent. At the fix itself it is plus 150°, heading outward.
                    hold.Heading = SurfaceApi.Bearing(v.latitude, v.longitude, fix.Lat, fix.Lon) + 90 - 60 * toCircle;
                    // The sink rate is height to lose divided by 25. At 1000 m above the fix
                    // height that gives 40 m/s, and at 300 m above it gives 12 m/s, with a floor
                    // of 8.
                    hold.VerticalSpeed = -OrbitMath.Clamp((v.altitude - enterAt) / 25, 8, 40);
                    hold.Speed = approachSpeed * 1.4;
                    Phase = "losing height round the approach fix, " + System.Math.Round(v.altitude) + " m, down to " + System.Math.Round(enterAt + 300) + " m";
                }
                else
                {
                    // Head for the fix, no lower than the path height and no higher than the starting height.
                    hold.WingsLevel = false;
                    hold.VerticalSpeed = null;
                    hold.PitchFloor = null;
                    hold.Altitude = System.Math.Max(enterAt, System.Math.Min(startAltitude, enterAt + System.Math.Max(0, dist - 3000) * 0.1));
                    hold.Heading = SurfaceApi.Bearing(v.latitude, v.longitude, fix.Lat, fix.Lon);
                    hold.Speed = approachSpeed * 1.4;
                    Phase = "flying to the approach fix, " + System.Math.Round(dist / 1000, 1) + " km away";

                    // The aircraft is already on final when it is 2.5 to 12 km out, within 35% of
                    // that distance from the centreline, and tracking within 50° of the runway
                    // heading. Otherwise it must reach the fix, within 1200 m or ten seconds of
                    // flight.
                    bool onIt = x < -2500 && x > -FinalDistance * 1.5 && System.Math.Abs(y) < 0.35 * System.Math.Abs(x)
                                && System.Math.Abs(Aero.Wrap(hold.Track - Strip.Heading)) < 50;
                    if (dist < System.Math.Max(1200, 10 * v.srfSpeed) || onIt)
                    {
                        state = State.Final;
                        ap.Log.Add("on final for " + Strip.Name + ", " + System.Math.Round(-x / 1000, 1) + " km out at " + System.Math.Round(above) + " m above it");
                    }
                }
                break;
            }
            case State.Final:
            {
                // Get the gear down once on the glideslope, not for the whole run in from the fix
                if (!gearDown && x > -6000) { Gear.Set(v, true); gearDown = true; gearCheckUT = now - 1; v.ActionGroups.SetGroup(KSPActionGroup.Brakes, false); }

                double look = OrbitMath.Clamp(0.35 * System.Math.Abs(x), 350, 2500);
                // The heading aims at a point on the centreline ahead. At 4000 m out the
                // look-ahead is 1400 m, so a 100 m offset to the right turns the nose about 4.1°
                // left.
                hold.Heading = Strip.Heading - System.Math.Atan2(y, look) * (180 / System.Math.PI);
                hold.Speed = approachSpeed;
                hold.WingsLevel = false;
                hold.BankLimit = above < 60 ? 12 : 30;

                double wanted = System.Math.Max(0, AimPoint - x) * tan;
                // The target is the sink rate for the slope at the current groundspeed, plus a
                // quarter of the height error. At 60 m/s that is -4.2. Being 10 m above the path
                // adds another -2.5, for -6.7 m/s. The result is kept between -16 and 4.
                hold.VerticalSpeed = OrbitMath.Clamp(-v.horizontalSrfSpeed * tan + 0.25 * (wanted - above), -16, 4);
                Phase = "final, " + System.Math.Round(-x) + " m to the threshold, " + System.Math.Round(above) + " m up, " + System.Math.Round(y) + " m " + (y >= 0 ? "right" : "left") + " of the centreline";

                // The flare starts higher when the aircraft sinks faster. At 4 m/s of sink it
                // begins below 9 m, and only within 900 m of the threshold. A third attempt lands
                // even if the aircraft is off the centreline.
                if (agl < 7 + 0.5 * System.Math.Max(0, -v.verticalSpeed) && x > -900)
                {
                    if (System.Math.Abs(y) > Strip.Width * 0.5 + 5 && attempts < 3)
                        BeginGoAround(ap, v, "lined up " + System.Math.Round(System.Math.Abs(y)) + " m off the centreline");
                    else
                    {
                        state = State.Flare;
                        flareStartUT = now;
                    }
                }
                else if (x > Strip.Length * 0.5 && above > 15 && attempts < 3)
                    BeginGoAround(ap, v, "too high over the runway");
                else if (x > 400 && above < 3 && agl > 20)
                    Fail("the ground here is far below the runway height given (" + System.Math.Round(Strip.Altitude) + " m)");
                break;
            }
            case State.Flare:
            {
                // Flare: wings level, engines idle, the sink rate eased off with the height left.
                Phase = "flare, " + System.Math.Round(System.Math.Max(0, agl), 1) + " m, sinking " + System.Math.Round(-v.verticalSpeed, 1) + " m/s";
                hold.WingsLevel = true;
                hold.Heading = Strip.Heading - OrbitMath.Clamp(y * 0.15, -4, 4);
                hold.Speed = null;
                hold.ThrottleSetting = 0;           // engines idling
                hold.MinSpeed = 0;
                hold.PitchFloor = 2;
                hold.MaxPitch = 14;
                // The commanded sink is 0.4 of the height. At 5 m that is 2 m/s and at 1 m it is
                // 0.6 m/s, the floor, so the aircraft still comes down.
                hold.VerticalSpeed = -OrbitMath.Clamp(agl * 0.4, 0.6, 5);
                if (v.Landed)
                {
                    state = State.Rollout;
                    touchdownUT = now;
                    touchdownX = x;
                    ap.Log.Add("touchdown at " + System.Math.Round(v.srfSpeed) + " m/s, " + System.Math.Round(x) + " m past the threshold, "
                               + System.Math.Round(System.Math.Abs(y)) + " m from the centreline");
                    // The hold is released on touchdown, and the rollout flies the aircraft
                    // directly from then on.
                    hold.Disengage();
                }
                else if (v.Splashed) Fail("came down in the water");
                else if (now - flareStartUT > 45) BeginGoAround(ap, v, "floated for 45 s without touching down");
                break;
            }
            case State.Rollout:
            {
                // On the ground: engines idle, trim off, wings level, nose held just up, steered along the centreline.
                Phase = "rolling out, " + System.Math.Round(v.srfSpeed) + " m/s";
                ap.SetThrottle(0);
                ap.UseTrim = false;
                ap.RollTarget = 0;
                ap.SetPitchHeading(1.5, Strip.Heading);
                steering.Apply(ap, v, Strip.Heading - OrbitMath.Clamp(y * 0.2, -6, 6));

                // Brakes on once it has settled: tracking the heading, not pitched nose-down, not rolling.
                bool settled = System.Math.Abs(steering.Error) <= 3 && System.Math.Abs(steering.HeadingRate) <= 6
                               && Aero.Pitch(v) >= -3 && (double.IsNaN(Aero.Bank(v)) || System.Math.Abs(Aero.Bank(v)) <= 5);
                // The steady timer restarts whenever any of the settled conditions lapses.
                steadySince = settled ? (steadySince < 0 ? now : steadySince) : -1;
                // Braking starts only 1 s after touchdown and after 0.4 s of being settled, and
                // only while the wheels are down.
                bool wantBrakes = v.Landed && now - touchdownUT > 1.0 && steadySince >= 0 && (now - steadySince) > 0.4;
                if (v.ActionGroups[KSPActionGroup.Brakes] != wantBrakes) v.ActionGroups.SetGroup(KSPActionGroup.Brakes, wantBrakes);

                if (!v.Landed)
                {
                    if (floatingSince < 0) floatingSince = now;
                    // A short hop leaves the rollout in place. Only 2.5 s in the air at over 3 m
                    // re-engages the hold and restarts the flare timer.
                    if (now - floatingSince > 2.5 && agl > 3)      // bounced back off: returned to the flare, the hold resumed
                    {
                        GroundSteering.Release(ap);
                        ap.Plane.Engage(v);
                        state = State.Flare;
                        flareStartUT = now;
                    }
                }
                else floatingSince = -1;

                if (v.Landed && v.srfSpeed < 0.15)
                {
                    v.ActionGroups.SetGroup(KSPActionGroup.Brakes, true);
                    // The rollout distance is the along-track distance travelled since touchdown.
                    Finish("landed at " + Strip.Name + ": touched down " + System.Math.Round(touchdownX) + " m past the threshold and stopped after "
                           + System.Math.Round(x - touchdownX) + " m, " + System.Math.Round(System.Math.Abs(y), 1) + " m from the centreline"
                           + (attempts > 1 ? " (attempt " + attempts + ")" : "") + "; brakes are on");
                }
                break;
            }
            case State.GoAround:
            {
                Phase = "going around, " + System.Math.Round(above) + " m";
                hold.WingsLevel = false;
                hold.PitchFloor = null;
                hold.MaxPitch = 20;
                hold.BankLimit = 30;
                hold.VerticalSpeed = null;
                hold.Altitude = Strip.Altitude + 450;
                hold.Speed = null;
                hold.ThrottleSetting = 1;
                hold.Heading = Strip.Heading;
                if (above > 60 && gearDown) { Gear.Set(v, false); gearDown = false; }
                // Setting startAltitude here limits the next Intercept to the height the go-around
                // reached.
                if (above > 300) { startAltitude = v.altitude; state = State.Intercept; }
                break;
            }
            }
        }

        private void BeginGoAround(Autopilot ap, Vessel v, string why)
        {
            // Attempts are counted before the next approach, which is how the attempts < 3 checks
            // limit the total.
            attempts++;
            state = State.GoAround;
            ap.Plane.Engage(v);
            ap.Plane.MinSpeed = minSpeed;       // the flare's zero floor does not carry into the next approach
            ap.Log.Add("going around: " + why);
        }

        public override JObj Detail()
        {
            return new JObj()
                .Add("along_m", System.Math.Round(x))
                .Add("off_centreline_m", System.Math.Round(y, 1))
                .Add("attempt", attempts);
        }

        public override void OnEnd(Autopilot ap)
        {
            GroundSteering.Release(ap);
            // The circling sink limit of 40 is undone so it does not carry into whatever flies
            // next.
            ap.Plane.MaxSink = 25;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v != null && v.Landed)
            {
                ap.Plane.Disengage();
                // On the ground the hold is fully released. In the air, the branch below leaves it
                // engaged in a full-throttle climb to at least 300 m above the runway.
                if (!ap.HandingOver) ap.SetThrottle(0);
                ap.Throttle = null;
                ap.RollTarget = null;
                ap.SetAttitude(AttitudeMode.Off);
            }
            else if (ap.Plane.Enabled)
            {
                ap.Plane.WingsLevel = false;
                ap.Plane.PitchFloor = null;
                ap.Plane.VerticalSpeed = null;
                ap.Plane.BankLimit = 30;
                ap.Plane.MaxPitch = 20;
                if (v != null) ap.Plane.Altitude = System.Math.Max(v.altitude, Strip.Altitude + 300);
                ap.Plane.Speed = null;
                ap.Plane.ThrottleSetting = 1;
            }
        }
    }
}
