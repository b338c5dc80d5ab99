/*
 * Predicts where a capsule comes down after a burn, and searches for the burn time and
 * out-of-plane tilt that put it on a target spot. Aim wraps BurnFor, After and Land into one
 * landing-prediction function. It estimates the burn time from how fast the landing point drifts
 * as the burn is delayed. It then refines time and tilt with Newton steps and calls Land once more
 * to fill the Plan. Land reports through the static Why and FinalSpeed, which Aim reads right
 * after its calls, so those values always belong to the most recent Land call.
 */
using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    // Predicts where a capsule lands after a deorbit burn. It integrates the fall through the
    // atmosphere with gravity and with drag along the air-relative velocity. The drag area comes
    // from the entry model as a function of Mach. It also aims the burn at a chosen spot.
    public static class EntryPredictor
    {
        // The last reason Land gave for not landing, for the error message to carry.
        public static string Why;

        // The temperature offset at a surface spot: the latitude bias plus the sun-side
        // multiplier, weighted by how far the spot faces the sun.
        public static double TemperatureOffset(CelestialBody body, double lat, double lon)
        {
            // Any exception from the body's data gives an offset of 0, so the caller keeps going
            // with only the base temperature curve.
            try
            {
                Vector3d up = body.GetSurfaceNVector(lat, lon);
                Vector3d point = body.position + up * body.Radius;
                Vector3d sun = (Planetarium.fetch.Sun.position - point).normalized;
                // The reference direction is the spot's up vector turned 45 degrees about the
                // body's spin axis, with the sign of the turn taken from the sign of the rotation
                // period.
                Vector3d sunAxis = (Vector3d)(Quaternion.AngleAxis(45f * Mathf.Sign((float)body.rotationPeriod), body.bodyTransform.up) * (Vector3)up);
                // Maps the dot product from -1..1 onto 0..1: facing along sunAxis gives 1, facing
                // away gives 0, and side-on gives 0.5.
                double theta = (1.0 + Vector3d.Dot(sun, sunAxis)) * 0.5;
                // The curves are read at absolute latitude, so both hemispheres give the same
                // bias.
                float l = (float)Math.Abs(lat);
                return body.latitudeTemperatureBiasCurve.Evaluate(l) + body.latitudeTemperatureSunMultCurve.Evaluate(l) * theta;
            }
            catch { return 0; }
        }
        public static double Temperature(CelestialBody body, double altitude, double offset)
        {
            return body.GetTemperature(altitude) + body.atmosphereTemperatureSunMultCurve.Evaluate((float)altitude) * offset;
        }

        // The ballistic path from a state just after the burn until it reaches groundAltitude.
        // The path starts where the orbit enters the atmosphere. Gives the landing UT, the
        // direction of the landing site from the body's centre, and the peak load in g.
        public static bool Land(Orbit orbit, double fromUT, EntryModel model, double groundAltitude,
            double temperatureOffset, out Vector3d groundDirection, out double landUT, out double peakG)
        {
            // The out values are set first so that every early return still leaves them defined.
            groundDirection = Vector3d.zero;
            landUT = fromUT;
            peakG = 0;
            CelestialBody body = orbit.referenceBody;
            double R = body.Radius;
            double top = body.atmosphereDepth;
            double now = Planetarium.GetUniversalTime();
            Why = null;
            // Periapsis must be at least 2000 m below the atmosphere's top, or no landing is
            // attempted.
            if (!body.atmosphere || double.IsNaN(orbit.semiMajorAxis) || orbit.PeA > top - 2000)
            {
                Why = "the orbit after the burn does not dip into the atmosphere (periapsis "
                    + Math.Round(orbit.PeA / 1000, 1) + " km)";
                return false;
            }
            // Hyperbolic orbits have no period, so 7200 s stands in; the search step is then
            // max(5, 7200/400) = 18 s.
            double period = orbit.eccentricity < 1 ? orbit.period : 7200;
            double t = fromUT;
            double step = Math.Max(5, period / 400);
            if (orbit.getRelativePositionAtUT(t).magnitude - R > top)
            {
                int guard = 0;
                while (orbit.getRelativePositionAtUT(t + step).magnitude - R > top && guard++ < 800) t += step;
                if (guard >= 800) { Why = "could not find where the orbit meets the atmosphere"; return false; }
                double lo = t, hi = t + step;
                // Thirty halvings shrink the bracket to step/2^30; taking hi keeps the start just
                // inside the atmosphere.
                for (int i = 0; i < 30; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (orbit.getRelativePositionAtUT(mid).magnitude - R > top) lo = mid; else hi = mid;
                }
                t = hi;
            }
            // The xzy swizzle swaps the orbit frame into the world axes that angularVelocity and
            // the drag model use; After swaps back the same way.
            Vector3d p = orbit.getRelativePositionAtUT(t).xzy;
            Vector3d v = orbit.getOrbitalVelocityAtUT(t).xzy;
            Vector3d spin = body.angularVelocity;
            double mu = body.gravParameter;
            float cube = PhysicsGlobals.DragCubeMultiplier * PhysicsGlobals.DragMultiplier;
            FloatCurve reynolds = PhysicsGlobals.DragCurvePseudoReynolds;
            Func<Vector3d, Vector3d, double, Vector3d> acc = delegate(Vector3d pos, Vector3d vel, double time)
            {
                double r = pos.magnitude;
                Vector3d gravity = -pos * (mu / (r * r * r));
                double altitude = r - R;
                if (altitude >= top) return gravity;
                double pressure = body.GetPressure(altitude);
                if (pressure <= 0) return gravity;
                double density = body.GetDensity(pressure, Temperature(body, altitude, temperatureOffset));
                // Air moves with the body's rotation, so drag acts on velocity minus spin ×
                // position.
                Vector3d rel = vel - Vector3d.Cross(spin, pos);
                double speed = rel.magnitude;
                if (speed < 0.01 || density <= 0) return gravity;
                // The speed of sound is floored at 1 m/s so Mach cannot blow up where the
                // atmosphere is nearly empty.
                double mach = speed / Math.Max(1, body.GetSpeedOfSound(pressure, density));
                // 0.0005 is half of ρv² divided by 1000, which gives kN; dividing by model.Mass in
                // tonnes (as the error message states) then yields m/s².
                double drag = 0.0005 * density * speed * speed * model.Area(mach) * cube * reynolds.Evaluate((float)(density * speed));
                // Dividing rel by speed makes it a unit vector, so drag pulls straight against the
                // air-relative motion.
                return gravity - rel * (drag / (model.Mass * speed));
            };
            for (int i = 0; i < 30000; i++)
            {
                double altitude = p.magnitude - R;
                if (altitude <= groundAltitude) break;
                // Outside the atmosphere by 500 m and still climbing (position·velocity > 0)
                // counts as skipping out.
                if (altitude > top + 500 && Vector3d.Dot(p, v) > 0)
                {
                    Why = "the vessel would skip back out of the atmosphere";
                    return false;
                }
                // Smaller steps lower down, where density and drag change faster: 2 s above 45 km,
                // 0.5 s above 3 km, 0.25 s below.
                double h = altitude > 45000 ? 2.0 : altitude > 3000 ? 0.5 : 0.25;
                Vector3d a1 = acc(p, v, t);
                // Midpoint (second-order Runge–Kutta) step: state at half a step, acceleration
                // there, then a full step using the midpoint velocity and acceleration.
                Vector3d p2 = p + v * (h * 0.5), v2 = v + a1 * (h * 0.5);
                Vector3d a2 = acc(p2, v2, t + h * 0.5);
                // Adding back the gravity term removes it from a2, leaving only drag, so peak load
                // is the aerodynamic deceleration in g.
                double g = (a2 + p2 * (mu / Math.Pow(p2.magnitude, 3))).magnitude / Guidance.G0;
                if (g > peakG) peakG = g;
                p += v2 * h;
                v += a2 * h;
                t += h;
            }
            landUT = t;
            // The air-relative speed at touchdown; Aim copies it into ArrivalSpeed.
            FinalSpeed = (v - Vector3d.Cross(spin, p)).magnitude;
            // Aim compares this direction with LandingPlanner.SurfaceDirection, so both must
            // describe the body in the same orientation.
            groundDirection = LandingPlanner.GroundDirectionAfter(body, p.normalized, -(t - now));
            return true;
        }

        // The world velocity change for a horizontal burn. The burn is turned by tilt degrees out
        // of the orbit plane (positive towards the orbit normal). It gives an orbit whose
        // periapsis is at periapsisRadius.
        static Vector3d BurnFor(Orbit current, double ut, double periapsisRadius, double tiltDeg)
        {
            double r = OrbitMath.Radius(current, ut);
            // A horizontal burn makes the burn point an apsis, so the new semi-major axis is the
            // mean of r and periapsisRadius; for example r = 700 km and rPe = 630 km give 665 km.
            double speed = OrbitMath.SpeedAt(current.referenceBody, r, (r + periapsisRadius) / 2);
            double a = tiltDeg * Math.PI / 180;
            Vector3d horizontal = OrbitMath.Horizontal(current, ut), normal = OrbitMath.Normal(current);
            // Subtracting the current velocity turns the wanted velocity into a velocity change.
            return (horizontal * Math.Cos(a) + normal * Math.Sin(a)) * speed
                 - OrbitMath.Velocity(current, ut);
        }

        /// <summary>
        /// Builds the post-burn orbit from state vectors at ut, converting the world Δv into orbit
        /// axes with xzy.
        /// </summary>
        static Orbit After(Orbit current, double ut, Vector3d worldDv)
        {
            Orbit next = new Orbit();
            next.UpdateFromStateVectors(current.getRelativePositionAtUT(ut),
                current.getOrbitalVelocityAtUT(ut) + worldDv.xzy, current.referenceBody, ut);
            return next;
        }

        public sealed class Plan
        {
            public double UT;
            public double Tilt;        // out of the orbit plane; positive towards the orbit normal
            public Vector3d WorldDv;
            public double LandUT;
            public double MissDistance; // metres from the target
            public double PeakG;
            public double ArrivalSpeed;
        }

        /// <summary>
        /// Written by every Land call that reaches the ground.
        /// </summary>
        public static double FinalSpeed { get; private set; }

        public static Plan Aim(Vessel v, EntryModel model, double lat, double lon, double periapsisAltitude,
            double above = 0)
        {
            Orbit current = v.orbit;
            CelestialBody body = current.referenceBody;
            double now = Planetarium.GetUniversalTime();
            double rPe = body.Radius + periapsisAltitude;
            Vector3d target = LandingPlanner.SurfaceDirection(body, lat, lon);
            // Terrain below sea level is clamped to 0, so over water the path ends at the surface.
            double ground = Math.Max(0, body.TerrainAltitude(lat, lon, true)) + above;
            Vector3d normal = OrbitMath.Normal(current);
            // The temperature offset at the target is used for the whole descent.
            double warmth = TemperatureOffset(body, lat, lon);

            // The landing point after a burn at ut with the given tilt (null if it cannot be
            // predicted)
            Func<double, double, Vector3d?> landingAfter = delegate(double ut, double tilt)
            {
                Vector3d ground0;
                double lutStep, peakStep;
                if (!Land(After(current, ut, BurnFor(current, ut, rPe, tilt)), ut, model, ground, warmth,
                    out ground0, out lutStep, out peakStep))
                    return null;
                return (Vector3d?)ground0;
            };

            // Splits the target-minus-landing difference into along-track and cross-track parts;
            // both are unit-sphere distances, so multiplying by the radius gives metres.
            Func<Vector3d, double[]> offsetFor = delegate(Vector3d where)
            {
                Vector3d horizontal = Vector3d.Cross(normal, where).normalized;
                Vector3d south = Vector3d.Cross(where, horizontal).normalized;
                Vector3d delta = target - where;
                return new double[] { Vector3d.Dot(delta, horizontal), Vector3d.Dot(delta, south) };
            };

            // Delaying the burn turns the landing point around the orbit normal. Measure that
            // turn first and aim along it.
            double t0 = now + 90;
            // Two predictions 60 s apart measure how far the landing point drifts per second of
            // delay.
            Vector3d? atZero = landingAfter(t0, 0), at60 = landingAfter(t0 + 60, 0);
            if (atZero == null || at60 == null)
                throw new ApiException("Cannot predict the entry: " + (Why ?? "unknown reason")
                    + " (entry mass " + Math.Round(model.Mass, 3) + " t, drag area at Mach 1: "
                    + Math.Round(model.Area(1), 2) + ").");
            // Tangent and binormal span the orbit plane, with atZero at angle 0, so turn gives a
            // point's angle around the normal.
            Vector3d tangent = Vector3d.Exclude(normal, (Vector3d)atZero).normalized;
            Vector3d binormal = Vector3d.Cross(normal, tangent).normalized;
            Func<Vector3d, double> turn = x => Math.Atan2(Vector3d.Dot(x, binormal), Vector3d.Dot(x, tangent));
            double omega = turn((Vector3d)at60) / 60;
            if (Math.Abs(omega) < 1e-7)
                throw new ApiException(
                    "Cannot aim: delaying the burn does not move the predicted landing point.");
            double needed = turn(target);
            // Picks the angle the landing point must still travel in its own direction, wrapped to
            // 0..2π; for example, omega < 0 and needed = 0.5 give k = 2π − 0.5 ≈ 5.78 rad.
            double k = omega > 0 ? needed : -needed;
            if (k < 0) k += 2 * Math.PI;
            double ut = t0 + k / Math.Abs(omega);
            double tilt = 0;

            Vector3d? result = landingAfter(ut, tilt);
            if (result == null)
                throw new ApiException("Cannot predict the entry for the chosen burn time: "
                    + (Why ?? "unknown reason") + ".");

            // At most seven refinements, stopping once the miss is under 150 m.
            for (int iteration = 0; iteration < 7; iteration++)
            {
                // Newton steps on the burn time and the tilt. They use finite differences of the
                // miss offset.
                double[] off = offsetFor((Vector3d)result);
                if (Math.Sqrt(off[0] * off[0] + off[1] * off[1]) * body.Radius < 150) break;
                // Finite differences use 4 s in time and 0.4 degrees in tilt.
                Vector3d? plusT = landingAfter(ut + 4, tilt), plusA = landingAfter(ut, tilt + 0.4);
                if (plusT == null || plusA == null) break;
                double[] gt = offsetFor((Vector3d)plusT), ga = offsetFor((Vector3d)plusA);
                double dtT = (gt[0] - off[0]) / 4, daT = (ga[0] - off[0]) / 0.4;
                double dtE = (gt[1] - off[1]) / 4, daE = (ga[1] - off[1]) / 0.4;
                double det = dtT * daE - daT * dtE;
                if (Math.Abs(det) < 1e-18) break;
                // Cramer's rule solves the 2×2 Jacobian system J·(dUT, dTilt) = −off.
                double dUT = (-off[0] * daE + off[1] * daT) / det;
                double dTilt = (-off[1] * dtT + off[0] * dtE) / det;
                // Step limits keep a poor Jacobian from throwing the burn far off; the burn is
                // never scheduled sooner than 45 s from now, and tilt stays within ±35 degrees.
                dUT = OrbitMath.Clamp(dUT, -600, 600);
                dTilt = OrbitMath.Clamp(dTilt, -6, 6);
                double nextUT = Math.Max(now + 45, ut + dUT);
                double nextTilt = OrbitMath.Clamp(tilt + dTilt, -35, 35);
                Vector3d? next = landingAfter(nextUT, nextTilt);
                // If the new point cannot be predicted, the last good time and tilt are kept.
                if (next == null) break;
                ut = nextUT; tilt = nextTilt; result = next;
            }

            Vector3d dv = BurnFor(current, ut, rPe, tilt);
            Vector3d groundDir; double landUT, peakG;
            // A fresh Land call refreshes landUT, peakG and FinalSpeed for the chosen burn.
            Land(After(current, ut, dv), ut, model, ground, warmth, out groundDir, out landUT, out peakG);
            return new Plan
            {
                UT = ut, LandUT = landUT, Tilt = tilt, WorldDv = dv,
                PeakG = peakG, ArrivalSpeed = FinalSpeed,
                MissDistance = Vector3d.Angle(groundDir, target) * Math.PI / 180 * body.Radius,
            };
        }
    }
}
