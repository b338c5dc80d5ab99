using System;
using AIBridge.Api;
using KSP.UI.Screens;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>Down on the engine onto a body without air to slow the fall, or the last of a
    /// descent through thin air that the parachutes cannot finish.</summary>
    public sealed class LandProgram : Program
    {
        /// <summary>
        /// In m/s, and added to the descent profile at every height, so this is still the sink at 2
        /// m and below.
        /// </summary>
        public double TouchdownSpeed = 1.5;
        /// <summary>
        /// For example 12 m/s² of thrust with 1.2 plans on 10.
        /// </summary>
        public double SafetyFactor = 1.2;
        public bool UseWarp = true;
        public bool AutoStage = true;
        public bool HasTarget;
        public double TargetLat, TargetLon;
        public string TargetLabel = "the target";
        public double PlannedArrivalUT;
        public double ArriveHeight;
        public bool ThinAir;
        public bool InAtmosphere;
        // The deorbit burn running as its own program first; the landing waits until it is done.
        public Program Prelude;

        // Set once the braking has stopped the vessel ArriveHeight above the spot (ThinAir), so
        // the program that runs this one can open the parachutes.
        public bool OverTheSpot { get; private set; }

        public override string Name { get { return "land"; } }

        enum State { Lower, Coast, Brake, Descend, Down }
        /// <summary>
        /// Lower is entered only from Coast, when no braking point turns up within a lap.
        /// </summary>
        State state = State.Coast;

        bool started, stagerWasOn, stagerSet, warpRequested;
        /// <summary>
        /// Both start far in the past so the first tick measures the gear and the first Coast tick
        /// estimates at once.
        /// </summary>
        double gearOffset, gearAge = -1e9;
        double brakeUT = double.NaN, estimatedAt = -1e9;
        /// <summary>
        /// Negative since-times mean unset. lastStageUT of −100 lets the first staging go without
        /// waiting 2 s.
        /// </summary>
        double lastSpeed = double.NaN, settledSince = -1, noThrustSince = -1, lastStageUT = -100;

        // Height above the ground the braking burn aims to stop at; the vertical descent does the rest.
        double Floor { get { return ThinAir ? Math.Max(50, ArriveHeight) : 50; } }
        /// <summary>
        /// In air the engine-against-gravity check, the warp and the braking-point estimate are
        /// skipped; the vessel falls retrograde until BrakeNow.
        /// </summary>
        bool Nested { get { return ThinAir || InAtmosphere; } }

        public override void Tick(Autopilot ap, Vessel v)
        {
            double ut = Planetarium.GetUniversalTime();
            // A program that runs this one may tick it on after it finished: hold the engine off.
            if (Done) { ap.SetThrottle(0); return; }

            // The prelude runs alone. On the tick it ends, nothing else happens, and the landing
            // starts on the next tick.
            if (Prelude != null)
            {
                Prelude.Tick(ap, v);
                Phase = "de-orbit burn: " + Prelude.Phase;
                if (!Prelude.Done) return;
                // OnEnd runs before the Failed check, so the prelude's cleanup happens even when
                // it failed.
                Prelude.OnEnd(ap);
                if (Prelude.Failed) { Fail("de-orbit burn failed: " + Prelude.Result); return; }
                ap.Log.Add("de-orbit burn done: " + Prelude.Result);
                Prelude = null;
                return;
            }

            var body = v.mainBody;
            if (!started)
            {
                started = true;
                stagerWasOn = ap.Stager.Enabled;
                // Checked once, on the first tick after the prelude. A potential of zero is left
                // to the staging path below rather than failing here.
                double gSurface = body.gravParameter / (body.Radius * body.Radius);
                double potential = ReentryProgram.PotentialThrustAccel(v);
                // Over an airless body nothing else can hold the vessel up.
                if (!Nested && potential > 0 && potential < gSurface * 1.05)
                {
                    Fail("the engines give " + Math.Round(potential, 2) + " m/s², not enough against the "
                        + Math.Round(gSurface, 2) + " m/s² of gravity on " + Places.Name(body));
                    return;
                }
            }
            if (!v.IsControllable) { Fail("lost control of the vessel"); return; }

            // The bounds of every part are walked at most once a second.
            if (ut - gearAge > 1) { gearOffset = LowestPointBelowCoM(v); gearAge = ut; }
            Vector3d up = Guidance.Up(v);
            Vector3d flat = Vector3d.Exclude(up, v.srf_velocity);
            double vh = flat.magnitude;
            // Height of the lowest point of the vessel, not of its centre of mass.
            double h = v.radarAltitude - gearOffset;
            double aMax = ReentryProgram.HasUsableEngine(v) ? ReentryProgram.PotentialThrustAccel(v) : 0;
            // Planned deceleration, leaving a margin of thrust; a SafetyFactor below 1 counts as
            // 1.
            double aPlan = aMax / Math.Max(1, SafetyFactor);

            // Contact from any state goes to Down and cuts the throttle. lastSpeed below is only
            // updated in flight, so it keeps the last speed before contact.
            if (v.LandedOrSplashed && state != State.Down)
            {
                state = State.Down; settledSince = ut;
                StopWarp();
                ap.SetThrottle(0);
            }
            if (!v.LandedOrSplashed) lastSpeed = v.srfSpeed;

            // Staging may bring an engine; without one there is nothing to land on.
            if (aMax <= 0 && state != State.Down)
            {
                ap.SetThrottle(0);
                if (noThrustSince < 0) noThrustSince = ut;
                // Stages at most every 2 s while stages remain. The failure comes once 6 s have
                // passed without thrust, on a tick that does not stage.
                if (AutoStage && v.currentStage > 0 && StageManager.CanSeparate && ut - lastStageUT > 2)
                {
                    ap.Stager.Fire(ap, "engine for the landing");
                    lastStageUT = ut;
                }
                else if (ut - noThrustSince > 6)
                    Fail("no engine with propellant left, " + Math.Round(h) + " m above the ground at " + Math.Round(v.srfSpeed, 1) + " m/s");
                return;
            }
            // Reset so that a later loss of thrust gets a fresh 6 s.
            noThrustSince = -1;

            switch (state)
            {
                case State.Lower:
                    {
                        // The orbit misses the ground: lower the periapsis a tenth of the radius below
                        // the surface, so the fall comes down steeply enough to brake over one place.
                        double aim = -0.1 * body.Radius;
                        Phase = "lowering the periapsis, " + Math.Round(Math.Max(0, v.orbit.PeA - aim) / 1000, 1) + " km to go";
                        ap.SetAttitude(AttitudeMode.Retrograde);
                        if (v.orbit.PeA <= aim)
                        {
                            ap.SetThrottle(0);
                            ap.Log.Add("periapsis lowered to " + Math.Round(v.orbit.PeA / 1000, 1) + " km");
                            // Clearing estimatedAt makes Coast re-estimate the braking point on
                            // its next tick.
                            state = State.Coast; estimatedAt = -1e9;
                            break;
                        }
                        Ignite(ap, v);
                        bool aligned = !double.IsNaN(ap.AngleError) && ap.AngleError < 5;
                        // Throttle scales with the periapsis still to lower: full from 20 km out,
                        // never under 5%, so 4 km to go gives 0.2. It stays at zero until within
                        // 5° of retrograde, and an unknown angle counts as not aligned.
                        ap.SetThrottle(aligned ? OrbitMath.Clamp((v.orbit.PeA - aim) / 20000, 0.05, 1) : 0);
                        break;
                    }
                case State.Coast:
                    {
                        ap.SetThrottle(0);
                        ap.SetAttitude(AttitudeMode.SurfaceRetrograde);
                        if (Nested) Phase = "falling, " + Math.Round(h) + " m, " + Math.Round(v.srfSpeed) + " m/s";
                        else
                        {
                            // Re-estimated at most every 10 s, and only out of warp.
                            if (ut - estimatedAt > 10 && TimeWarp.CurrentRateIndex == 0)
                            {
                                brakeUT = BrakingUT(v, aPlan);
                                estimatedAt = ut;
                                // Cleared on each estimate, so a warp that stopped short can be
                                // requested again.
                                warpRequested = false;      // a warp that stopped short may warp on
                                // No braking point within a lap: the orbit does not come down to the ground.
                                if (double.IsNaN(brakeUT) && !(HasTarget && PlannedArrivalUT > 0))
                                {
                                    state = State.Lower;
                                    break;
                                }
                            }
                            double brakeIn = brakeUT - ut;
                            Phase = "coasting to the braking point" + (double.IsNaN(brakeIn) ? "" : ", braking in " + Math.Round(Math.Max(0, brakeIn)) + " s");
                            if (UseWarp && !warpRequested && brakeIn > 60 && TimeWarp.CurrentRateIndex == 0)
                            {
                                // Only when braking is over 60 s away, arriving 30 s before it.
                                TimeWarp.fetch.WarpTo(brakeUT - 30, 8, 2.5);
                                warpRequested = true;
                            }
                            else if (brakeIn < 10 && TimeWarp.CurrentRateIndex != 0) StopWarp();
                        }
                        // Braking only ever starts out of warp and on BrakeNow; brakeUT drives
                        // only the warp and the displayed countdown.
                        if (TimeWarp.CurrentRateIndex == 0 && BrakeNow(v, h, aMax, aPlan))
                        {
                            Ignite(ap, v);
                            state = State.Brake;
                            ap.Log.Add("braking at " + Math.Round(h) + " m above the ground, " + Math.Round(v.srfSpeed) + " m/s");
                        }
                        break;
                    }
                case State.Brake:
                case State.Descend:
                    {
                        Ignite(ap, v);
                        double d = HasTarget ? SurfaceApi.GroundDistance(body, v.latitude, v.longitude, TargetLat, TargetLon) : 0;
                        Fly(ap, v, up, flat, h, d, aMax, aPlan);
                        if (state == State.Brake)
                        {
                            Phase = "braking, " + Math.Round(v.srfSpeed) + " m/s, " + Math.Round(h) + " m"
                                + (HasTarget ? ", " + Describe(d) + " to " + TargetLabel : "");
                            // Stopped over the spot, or as near it as the braking got (far off, the spot is
                            // not worth the hovering it would cost).
                            bool stopped = vh < 3 && (!HasTarget || d < 60 || d > 1500);
                            // and slow enough for the descent to take over.
                            bool slow = -v.verticalSpeed <= Sink(false, h, vh, Math.Max(0.2, aPlan - Guidance.LocalGravity(v))) + 1;
                            // && binds tighter than ||: either stopped and slow, or below half the
                            // floor with under 20 m/s across. With a floor of 50 that is below 25
                            // m.
                            if (stopped && slow || h < Floor * 0.5 && vh < 20)
                            {
                                state = State.Descend;
                                if (HasTarget)
                                    ap.Log.Add("stopped " + Math.Round(h) + " m above " + TargetLabel
                                        + (d > 30 ? ", " + Describe(d) + " from it" : "") + ", descending");
                                // Set once here and never cleared by this program.
                                if (ThinAir) OverTheSpot = true;
                            }
                        }
                        else
                        {
                            Phase = "descending, " + Math.Round(h) + " m, " + Math.Round(-v.verticalSpeed, 1) + " m/s";
                            // Moving fast across the ground again (a bounce, a slide): brake again.
                            if (vh > Math.Max(20, h / 10 + 10)) state = State.Brake;
                        }
                        break;
                    }
                case State.Down:
                    {
                        Phase = "touchdown";
                        ap.SetThrottle(0);
                        // Finishing needs 2 s on the ground since contact. A bounce returns to
                        // Descend, and the next contact restarts the count.
                        if (!v.LandedOrSplashed) { state = State.Descend; break; }
                        if (ut - settledSince > 2)
                        {
                            Finish((v.Splashed ? "splashed down on " : "landed on ") + Places.Name(body)
                                + " at latitude " + Math.Round(v.latitude, 3) + ", longitude " + Math.Round(v.longitude, 3)
                                + (HasTarget ? ", " + Describe(SurfaceApi.GroundDistance(body, v.latitude, v.longitude, TargetLat, TargetLon)) + " from " + TargetLabel : "")
                                + (double.IsNaN(lastSpeed) ? "" : ", touching down at " + Math.Round(lastSpeed, 1) + " m/s"));
                        }
                        break;
                    }
            }
        }

        // Whether the braking must start now. Towards a spot: when stopping at the planned
        // deceleration takes the ground left to it, unless the ground comes first at full thrust.
        // Elsewhere, and in thick air where the drag does the braking across the ground: when a
        // braking burn at the planned deceleration would stop the vessel no higher than the floor.
        bool BrakeNow(Vessel v, double h, double aMax, double aPlan)
        {
            if (HasTarget && !InAtmosphere)
            {
                double ahead;
                // One second of margin ahead of the braking point.
                if (NearBrakingPoint(v, TargetLat, TargetLon, Across(aPlan, Guidance.LocalGravity(v)), 1, out ahead)) return true;
                return Clearance(v, h, aMax) <= Floor;
            }
            return Clearance(v, h, aPlan) <= Floor;
        }

        // The sideways deceleration left after holding the vessel's weight.
        static double Across(double accel, double g) { return Math.Max(0.3, Math.Sqrt(Math.Max(0, accel * accel - g * g))); }

        // Height above the ground a braking burn starting now would stop at, the ground taken as the
        // highest of here, halfway and where it stops.
        double Clearance(Vessel v, double h, double accel)
        {
            var body = v.mainBody;
            Vector3d up = Guidance.Up(v);
            Vector3d flat = Vector3d.Exclude(up, v.srf_velocity);
            double r = (v.CoMD - body.position).magnitude;
            double drop, range;
            Fall(flat.magnitude, v.verticalSpeed, body.gravParameter / (r * r), r, accel, out drop, out range);
            // Ground height here, from altitude minus radar altitude.
            double groundHere = v.altitude - v.radarAltitude;
            double rise = 0;
            // Ground is sampled at half and full range only when moving over 1 m/s across. Rise
            // counts only ground higher than here.
            if (flat.magnitude > 1)
                for (int k = 1; k <= 2; k++)
                {
                    Vector3d p = v.CoMD + flat.normalized * (range * k / 2);
                    double ground = body.TerrainAltitude(body.GetLatitude(p), body.GetLongitude(p), true);
                    // Over an ocean the sea surface is the ground.
                    if (body.ocean) ground = Math.Max(0, ground);
                    rise = Math.Max(rise, ground - groundHere);
                }
            return h - drop - rise;
        }

        // A braking burn against the surface velocity at a steady deceleration, in the plane of the
        // fall: gravity weakening with height, and the lift a fast, curving path gets from going round
        // the body. Gives how far it drops and how far it goes along the ground.
        static void Fall(double vh, double vs, double g0, double r0, double accel, out double drop, out double range)
        {
            // x runs along the ground and y up from the start; u and w are the horizontal and
            // vertical speeds.
            double x = 0, y = 0, t = 0, u = vh, w = vs;
            drop = 1e9; range = 0;
            // With no deceleration the drop stays at 1e9, so any clearance worked from it lies far
            // below the floor.
            if (accel <= 0) return;
            for (int i = 0; i < 20000; i++)
            {
                double speed = Math.Sqrt(u * u + w * w);
                // Each step is a sixtieth of the time to stop, kept within 0.02–1 s. For example
                // 600 m/s at 5 m/s² stops in 120 s, giving 2 s, clamped to 1 s.
                double dt = OrbitMath.Clamp(speed / accel / 60, 0.02, 1);
                // Stopping is declared when the speed left would vanish within one step. The range
                // is scaled by r0/(r0+y) from the height reached back to the starting radius.
                if (speed <= accel * dt) { drop = -y; range = x * r0 / (r0 + y); return; }
                double r = r0 + y;
                double g = g0 * (r0 / r) * (r0 / r);
                // The u·w/r and u²/r terms are the curvature of a path going round the body: fast
                // horizontal flight gains lift in aw and trades speed between the axes.
                double au = -accel * u / speed - u * w / r;
                double aw = -accel * w / speed - g + u * u / r;
                u += au * dt; w += aw * dt;
                x += u * dt; y += w * dt; t += dt;
                // Also reached when 20000 steps run out: drop stays 1e9 and range 0.
                if (t > 3600) return;       // never stops: too little thrust
            }
        }

        // When the braking will start: from the planned arrival over the spot, or by following
        // the orbit until a braking burn from it would stop no higher than the floor. NaN: not
        // within a lap.
        double BrakingUT(Vessel v, double accel)
        {
            Orbit o = v.orbit;
            var body = v.mainBody;
            double now = Planetarium.GetUniversalTime();
            double R = body.Radius;
            if (HasTarget && PlannedArrivalUT > now)
            {
                Vector3d pos = OrbitMath.Position(o, PlannedArrivalUT);
                // Surface velocity leaves out the body's turning at that point.
                Vector3d srf = OrbitMath.Velocity(o, PlannedArrivalUT) - Vector3d.Cross(body.angularVelocity, pos);
                double across = Vector3d.Exclude(pos.normalized, srf).magnitude;
                double g = body.gravParameter / pos.sqrMagnitude;
                // Braking at a steady rate from there takes half its time before the spot.
                return PlannedArrivalUT - across / (2 * Across(accel, g));
            }
            // An open orbit is searched over an hour. Steps are 1/400 of the span, kept to 2–30 s,
            // over at most 6 hours.
            double span = o.eccentricity < 1 ? o.period : 3600;
            double step = OrbitMath.Clamp(span / 400, 2, 30);
            for (double t = now; t < now + Math.Min(span, 6 * 3600); t += step)
            {
                Vector3d pos = OrbitMath.Position(o, t);
                Vector3d srf = OrbitMath.Velocity(o, t) - Vector3d.Cross(body.angularVelocity, pos);
                Vector3d up = pos.normalized;
                double r = pos.magnitude;
                // The ground that will be under the vessel then, found where it is now.
                Vector3d point = body.position + LandingPlanner.GroundDirectionAfter(body, up, -(t - now)) * R;
                double ground = body.TerrainAltitude(body.GetLatitude(point), body.GetLongitude(point), true);
                if (body.ocean) ground = Math.Max(0, ground);
                double h = r - R - ground - gearOffset;
                // Already at the floor then: brake at that time.
                if (h <= Floor) return t;
                double drop, range;
                Fall(Vector3d.Exclude(up, srf).magnitude, Vector3d.Dot(srf, up), body.gravParameter / (r * r), r, accel, out drop, out range);
                if (h - drop <= Floor) return t;
            }
            return double.NaN;
        }

        // Points the engine along the acceleration wanted and sets the throttle for it. Braking with no
        // spot to reach, that is a suicide burn against the surface velocity at the deceleration that
        // stops the vessel on the floor, worked out from the same fall as the braking point. Otherwise
        // the vertical speed follows a profile down to the floor (braking) or to the ground (descent),
        // and the rest of the thrust kills the speed across the ground or carries the vessel to the spot.
        void Fly(Autopilot ap, Vessel v, Vector3d up, Vector3d flat, double h, double d, double aMax, double aPlan)
        {
            var body = v.mainBody;
            double g = Guidance.LocalGravity(v);
            double r = (v.CoMD - body.position).magnitude;
            double vh = flat.magnitude;
            // At orbital speed the weight is near zero. For example g 1.6, vh 1600 m/s and r
            // 1,600,000 m give 1.6 − 1.6 = 0.
            double weight = g - vh * vh / r;                // what is left of gravity on a fast, curving path
            // At least 0.2 m/s², even when the planned deceleration barely beats gravity.
            double vertical = Math.Max(0.2, aPlan - g);    // the planned vertical deceleration
            Vector3d accel;
            if (state == State.Brake && !HasTarget)
            {
                // Below 0.5 m/s the velocity's direction means little, so the burn pushes straight
                // up.
                Vector3d retro = v.srfSpeed > 0.5 ? -v.srf_velocity.normalized : up;
                accel = retro * Needed(v, h, aMax);
                // Below the floor the fall is stopped first.
                double hold = OrbitMath.Clamp(weight - v.verticalSpeed / 1.5, 0, aMax);
                if (h < Floor && Vector3d.Dot(accel, up) < hold)
                {
                    Vector3d side = Vector3d.Exclude(up, accel);
                    // Sideways thrust gets only what is left of aMax once the hold is met.
                    double left = Math.Sqrt(Math.Max(0, aMax * aMax - hold * hold));
                    if (side.magnitude > left) side = side.normalized * left;
                    accel = side + up * hold;
                }
            }
            else
            {
                // The sink wanted here, and the deceleration that keeps to it as the height goes by.
                bool braking = state == State.Brake;
                double sink = Sink(braking, h, vh, vertical);
                // The slope of the sink profile per metre times the rate of descent: how fast the
                // wanted sink changes as height is lost.
                double follow = (Sink(braking, h + 0.5, vh, vertical) - Sink(braking, h - 0.5, vh, vertical)) * -v.verticalSpeed;
                // Vertical acceleration wanted is the weight, plus that change, plus the sink
                // error closed over 1.5 s. It is never negative and never more than the engines
                // give.
                double av = OrbitMath.Clamp(weight + follow + (-sink - v.verticalSpeed) / 1.5, 0, aMax);

                Vector3d want = Vector3d.zero;
                // The spot is steered for at any distance while braking, but only within 1500 m
                // while descending. Within 1 m the wanted ground speed is zero.
                if (HasTarget && d > 1 && (braking || d < 1500))
                {
                    Vector3d spot = body.GetWorldSurfacePosition(TargetLat, TargetLon, 0);
                    Vector3d toSpot = Vector3d.Exclude(up, spot - v.CoMD);
                    if (toSpot.sqrMagnitude > 1e-6)
                    {
                        // The speed from which the planned deceleration stops on the spot, slower close
                        // in, never faster than now (or than a short hop), and in the descent a tenth of
                        // the height a second.
                        double speed = Math.Min(Math.Sqrt(2 * Across(aPlan, g) * d), d / 6);
                        speed = Math.Min(speed, Math.Max(vh, 30));
                        if (!braking) speed = Math.Min(speed, Math.Max(1, h / 10));
                        want = toSpot.normalized * speed;
                    }
                }
                // The ground-velocity error is closed over 1.5 s.
                Vector3d across = (want - flat) / 1.5;
                double room = Math.Sqrt(Math.Max(0, aMax * aMax - av * av));
                // Near the ground stay within about 27° of upright.
                if (!braking) room = Math.Min(room, av * 0.5);
                if (across.magnitude > room) across = across.normalized * room;
                accel = across + up * av;
            }

            double need = accel.magnitude;
            // With no acceleration wanted the nose points straight up.
            ap.FixedDirection = need > 1e-3 ? accel / need : up;
            ap.SetAttitude(AttitudeMode.Fixed);
            // Thrust off the wanted line pushes the wrong way: hold it back until the nose comes round.
            double err = ap.AngleError;
            // The fraction of full thrust that gives the wanted acceleration.
            double throttle = need / Math.Max(1e-6, aMax);
            // For example a 25° error halves the throttle and 40° or more cuts it. An unknown
            // (NaN) error leaves it as worked out.
            if (!double.IsNaN(err)) throttle *= err < 10 ? 1 : err < 40 ? (40 - err) / 30 : 0;
            ap.SetThrottle(OrbitMath.Clamp(throttle, 0, 1));
        }

        // The deceleration against the surface velocity that stops the vessel on the floor; all the
        // engines have when even that is not enough.
        double Needed(Vessel v, double h, double aMax)
        {
            // Even full thrust stops below the floor: take all of it.
            if (Clearance(v, h, aMax) < Floor) return aMax;
            double lo = 0, hi = aMax;
            // Fourteen halvings leave the answer within aMax/16384. Returning hi keeps the side
            // that clears the floor, and each step runs a full Fall.
            for (int i = 0; i < 14; i++)
            {
                double mid = (lo + hi) / 2;
                if (Clearance(v, h, mid) >= Floor) hi = mid; else lo = mid;
            }
            return hi;
        }

        // The downward speed wanted at a height: braking, the fall a deceleration at the planned rate
        // stops at the floor (towards a spot the floor stays higher while the vessel is fast, so it
        // comes down over the spot rather than skimming the ground to it); descending, the same down
        // to the ground but no faster than a fifth of the height a second, and TouchdownSpeed at the end.
        double Sink(bool braking, double h, double vh, double vertical)
        {
            if (braking)
                return Math.Sqrt(2 * vertical * Math.Max(0, h - (Floor + (HasTarget ? 4 * vh : 0))));
            // For example h 102 and vertical 2 give min(20, 20) plus 1.5, which is 21.5 m/s. Below
            // 2 m only TouchdownSpeed is left.
            return TouchdownSpeed + Math.Min(Math.Sqrt(2 * vertical * Math.Max(0, h - 2)), Math.Max(0, h - 2) / 5);
        }

        // Lights the engines the throttle will use, and hands the later stages to the auto-stager.
        void Ignite(Autopilot ap, Vessel v)
        {
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    var e = m as ModuleEngines;
                    // Only enabled, unlit engines with thrust that are not throttle-locked are
                    // lit.
                    if (e != null && e.isEnabled && !e.EngineIgnited && !e.throttleLocked && e.maxThrust > 0) e.Activate();
                }
            // Turned on once. OnEnd puts back the state it had before.
            if (AutoStage && !stagerSet) { ap.Stager.Enabled = true; stagerSet = true; }
        }

        static string Describe(double metres)
        {
            return metres >= 2000 ? Math.Round(metres / 1000.0, 1) + " km" : Math.Round(metres) + " m";
        }

        void StopWarp()
        {
            if (TimeWarp.CurrentRateIndex != 0) { TimeWarp.fetch.CancelAutoWarp(-1, false); TimeWarp.SetRate(0, true, false); }
        }

        /// <summary>
        /// Whether the braking point for a spot is near: stopping from the speed across the ground at
        /// <paramref name="accel"/> takes all the ground left to the spot, or will within
        /// <paramref name="margin"/> seconds. <paramref name="miss"/> is how far ahead along the track
        /// the spot lies (negative once passed).
        /// </summary>
        public static bool NearBrakingPoint(Vessel v, double lat, double lon, double accel, double margin, out double miss)
        {
            var body = v.mainBody;
            Vector3d up = Guidance.Up(v);
            Vector3d flat = Vector3d.Exclude(up, v.srf_velocity);
            double vh = flat.magnitude;
            double distance = SurfaceApi.GroundDistance(body, v.latitude, v.longitude, lat, lon);
            Vector3d toSpot = Vector3d.Exclude(up, body.GetWorldSurfacePosition(lat, lon, 0) - v.CoMD);
            // Not moving across, or sitting on the spot, gives a miss of zero.
            double cos = vh > 0.1 && toSpot.sqrMagnitude > 1e-6 ? Vector3d.Dot(flat.normalized, toSpot.normalized) : 0;
            miss = distance * cos;
            // With no deceleration the braking point is never reached.
            if (accel <= 0) return false;
            double stop = vh * vh / (2 * accel);
            // Just passed: brake now. Far behind: the spot is not on this pass.
            if (miss < 0) return distance < stop;
            // For example vh 100 at 2 m/s² needs 2500 m. With a 1 s margin this is true from 2600
            // m ahead.
            return miss - stop <= margin * vh;
        }

        /// <summary>
        /// How far below the centre of mass, along the local vertical, the lowest corner of any part's
        /// model reaches: the height at which the vessel stands on the ground.
        /// </summary>
        public static double LowestPointBelowCoM(Vessel v)
        {
            Vector3d up = Guidance.Up(v);
            double lowest = 0;
            foreach (Part p in v.parts)
            {
                // A part with no prefab counts as a 1.25 m box centred on its origin.
                Bounds b = p.partInfo != null && p.partInfo.partPrefab != null
                    ? PartGeometry.For(p.partInfo).Bounds : new Bounds(Vector3.zero, new Vector3(1.25f, 1.25f, 1.25f));
                // The three low bits of i pick the side of each axis for the eight corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3d world = (Vector3d)p.transform.TransformPoint(corner);
                    // Starting at 0 keeps the result from going negative.
                    lowest = Math.Max(lowest, Vector3d.Dot(v.CoMD - world, up));
                }
            }
            return lowest;
        }

        public override JObj Detail()
        {
            if (Prelude != null) return Prelude.Detail();
            var v = FlightGlobals.ActiveVessel;
            if (v == null) return null;
            // Height uses the last measured gearOffset.
            var d = new JObj().Add("height_m", Math.Round(v.radarAltitude - gearOffset))
                .Add("vertical_speed", Math.Round(v.verticalSpeed, 1)).Add("horizontal_speed", Math.Round(v.horizontalSrfSpeed, 1));
            if (state == State.Coast && !double.IsNaN(brakeUT)) d.Add("braking_in_s", Math.Round(brakeUT - Planetarium.GetUniversalTime()));
            if (HasTarget) d.Add("target_distance_m", Math.Round(SurfaceApi.GroundDistance(v.mainBody, v.latitude, v.longitude, TargetLat, TargetLon)));
            return d;
        }

        public override void OnEnd(Autopilot ap)
        {
            // Errors from the prelude are swallowed so the rest of the cleanup still runs.
            if (Prelude != null) { try { Prelude.Abort("landing stopped"); Prelude.OnEnd(ap); } catch { } Prelude = null; }
            if (warpRequested) StopWarp();
            // While handing over, the throttle is left as it is.
            if (!ap.HandingOver) ap.SetThrottle(0);
            ap.Throttle = null;
            if (stagerSet) ap.Stager.Enabled = stagerWasOn;
            ap.SetAttitude(AttitudeMode.Off);
        }
    }
}
