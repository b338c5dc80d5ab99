using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>
    /// Plans a deorbit burn against where the landing spot will be when the vessel arrives, not where it is now.
    /// The body keeps turning under the descent orbit, so every target is carried forward by the body's own spin.
    /// </summary>
    public static class LandingPlanner
    {
        public sealed class Deorbit
        {
            public double UT;                    // ignition
            public double ArrivalUT;             // crossing the arrival radius, on the rotated orbit
            public double PeriapsisAltitude;     // requested periapsis altitude above sea level
            public double MissDistance;          // metres between the predicted crossing and the spot there
            public Vector3d WorldDv;             // burn vector in world axes
            public double TerrainAltitude;       // at the spot
        }

        /// <summary>
        /// <paramref name="direction"/> rotated about the spin axis by the angle the body turns in
        /// <paramref name="seconds"/>.
        /// </summary>
        public static Vector3d GroundDirectionAfter(CelestialBody body, Vector3d direction, double seconds)
        {
            // No rotation, a zero period or zero time leaves the direction as it is.
            if (!body.rotates || body.rotationPeriod == 0.0 || seconds == 0.0) return direction;
            var spin = body.angularVelocity.normalized;
            if (spin.sqrMagnitude < 0.5) return direction;          // no spin axis
            var axial = spin * Vector3d.Dot(direction, spin);
            var across = direction - axial;
            var radius = across.magnitude;
            if (radius < 1e-9) return direction;
            // East comes from the body's rotating-frame velocity at that surface point.
            var east = body.getRFrmVel(body.position + direction * body.Radius);
            if (east.sqrMagnitude < 1e-12) return direction;        // polar site: no eastward direction
            east = Vector3d.Exclude(spin, east).normalized;
            // The sign of seconds sets the direction, so negative seconds turn the ground back.
            // For example 5400 s of a 21600 s day is 90°.
            var swept = 2.0 * Math.PI * seconds / Math.Abs(body.rotationPeriod);
            // The part along the axis and the length are kept; only the part across the axis is
            // turned.
            return axial + (across.normalized * Math.Cos(swept) + east * Math.Sin(swept)) * radius;
        }

        /// <summary>The body's landing spot as a unit vector.</summary>
        public static Vector3d SurfaceDirection(CelestialBody body, double lat, double lon)
        {
            return body.GetSurfaceNVector(lat, lon).normalized;
        }

        static Orbit After(Orbit current, double ut, Vector3d worldDv)
        {
            var next = new Orbit();
            // The burn is in world axes; .xzy swaps y and z to match the orbit's relative vectors,
            // as positions are swapped back in Miss.
            next.UpdateFromStateVectors(current.getRelativePositionAtUT(ut),
                                        current.getOrbitalVelocityAtUT(ut) + worldDv.xzy,
                                        current.referenceBody, ut);
            return next;
        }

        /// <summary>
        /// Surface metres between where the trajectory crosses the arrival radius and where the spot will be then.
        /// </summary>
        static double Miss(Orbit descent, CelestialBody body, Vector3d spotNow, double burnUT, double now, out double atUT)
        {
            atUT = burnUT;
            if (double.IsNaN(descent.semiMajorAxis) || descent.eccentricity >= 1.0) return 1e9;
            var window = descent.eccentricity < 1.0 ? descent.period : 3600.0;
            // Searched from a quarter to three quarters of a lap after the burn.
            var first = burnUT + window * 0.25;
            var last = burnUT + window * 0.75;
            var samples = 40;
            Func<double, double> miss = t => {
                var r = descent.getRelativePositionAtUT(t).xzy;
                return Vector3d.Angle(r.normalized, GroundDirectionAfter(body, spotNow, t - now));
            };
            var best = double.MaxValue;
            atUT = first;
            for (int k = 0; k <= samples; k++)
            {
                var t = first + (last - first) * k / samples;
                var score = miss(t);
                if (score < best) { best = score; atUT = t; }
            }
            // Ternary search across the samples that bracket the best one.
            var lo = Math.Max(first, atUT - (last - first) / samples);
            var hi = Math.Min(last, atUT + (last - first) / samples);
            for (int k = 0; k < 40; k++)
            {
                var a = lo + (hi - lo) / 3.0;
                var b = hi - (hi - lo) / 3.0;
                if (miss(a) < miss(b)) hi = b; else lo = a;
            }
            atUT = (lo + hi) / 2.0;
            // Degrees to surface metres. For example 0.1° on a 600 km radius is about 1047 m.
            return miss(atUT) * Math.PI / 180.0 * body.Radius;
        }

        /// <summary>Horizontal of the current orbit at <paramref name="ut"/>, tipped toward normal, scaled for the periapsis radius.</summary>
        static Vector3d BurnFor(Orbit current, double ut, double periapsisRadius, double tiltDeg)
        {
            var r = OrbitMath.Radius(current, ut);
            // The third argument is the semi-major axis of an orbit from r down to rPe, so the
            // periapsis lands at rPe.
            var speed = OrbitMath.SpeedAt(current.referenceBody, r, (r + periapsisRadius) / 2.0);
            var tilt = tiltDeg * Math.PI / 180.0;
            var dir = OrbitMath.Horizontal(current, ut) * Math.Cos(tilt) + OrbitMath.Normal(current) * Math.Sin(tilt);
            return dir * speed - OrbitMath.Velocity(current, ut);
        }

        /// <summary>
        /// Scores a candidate burn: burn size, the speed it still carries at the arrival radius, and the surface miss.
        /// </summary>
        static double Cost(Orbit current, CelestialBody body, Vector3d spotNow, double ut, double tiltDeg, double rPe, double now)
        {
            var dv = BurnFor(current, ut, rPe, tiltDeg);
            var outbound = After(current, ut, dv);
            var miss = Miss(outbound, body, spotNow, ut, now, out var atUT);
            // Miss gives 1e9 for a NaN or open orbit, and that score passes straight through.
            if (miss >= 1e8) return miss;     // no closed descent orbit

            var r = outbound.getRelativePositionAtUT(atUT);
            var v = outbound.getOrbitalVelocityAtUT(atUT);
            var gap = Math.Max(0.0, r.magnitude - rPe);
            var gArrival = body.gravParameter / (rPe * rPe);
            var falling = Math.Max(0.0, Vector3d.Dot(r.normalized, v));

            // Miss in metres, plus 3 per m/s of burn, of speed gained falling the gap to rPe, and
            // twice the outward radial speed. For example miss 2000 m, burn 100 m/s, gap 5000 m
            // and g 1.6 give 2000 + 3·(100 + 126.5) ≈ 2680.
            return miss + 3.0 * (dv.magnitude + Math.Sqrt(2.0 * gArrival * gap) + 2.0 * falling);
        }

        /// <summary>
        /// Ignition that puts the vessel down where the spot will be, periapsis above the terrain at that spot.
        /// </summary>
        public static Deorbit Plan(Vessel v, double lat, double lon, double clearance)
        {
            var current = v.orbit;
            var body = current.referenceBody;
            if (current.eccentricity >= 1.0) throw new ApiException("The vessel is on an escape trajectory; capture into an orbit first.");

            var now = Planetarium.GetUniversalTime();
            var spotNow = SurfaceDirection(body, lat, lon);
            // Terrain below sea level counts as 0.
            var terrain = Math.Max(0.0, body.TerrainAltitude(lat, lon, true));
            var periapsis = terrain + clearance;
            // Within 500 m of the wanted periapsis, it goes 500 m under the current one but never
            // below terrain + 800. For example terrain 1000, clearance 5000 and PeA 5200 give
            // 4700.
            if (current.PeA < periapsis + 500.0)
            {
                // Periapsis already too low for the requested clearance: drop anyway, keeping clear of the terrain.
                periapsis = Math.Max(terrain + 800.0, current.PeA - 500.0);
            }

            Deorbit result = null;
            for (int raise = 0; raise < 4; raise++)
            {
                var rPe = body.Radius + periapsis;
                Func<double, double, double> cost = (ut, tilt) => Cost(current, body, spotNow, ut, tilt, rPe, now);

                // Search ignition across one full current period, then refine timing and tilt together.
                var burnPeriod = current.period;
                var ignition = now + 60.0;
                var best = double.MaxValue;
                var tilt = 0.0;
                // Each starting tilt is run to convergence from ignition at now+60 s; the best result wins.
                foreach (var candidateTilt in new[] { 0.0, -5.0, 5.0, -12.0, 12.0, -25.0, 25.0, -45.0, 45.0 })
                {
                    var candidateIgnition = now + 60.0;
                    var candidate = double.MaxValue;
                    var tiltOut = candidateTilt;
                    var samples = 72;
                    // 72 ignitions across one current period, from now + 60 s.
                    for (int k = 0; k < samples; k++)
                    {
                        var t = now + 60.0 + burnPeriod * k / samples;
                        var score = cost(t, candidateTilt);
                        if (score < candidate) { candidate = score; candidateIgnition = t; }
                    }
                    var h = burnPeriod / samples;
                    var tiltStep = 4.0;
                    // Pattern search: a time step is tried, then a tilt step, and both halve when
                    // neither helps. It stops after 300 rounds or once under 0.02 s and 0.0005°.
                    for (int iter = 0; iter < 300 && (h > 0.02 || tiltStep > 0.0005); iter++)
                    {
                        var improved = false;
                        foreach (var dt in new[] { h, -h })
                        {
                            var t = candidateIgnition + dt;
                            // Ignition is never sought under 30 s from now.
                            if (t < now + 30.0) continue;
                            var c = cost(t, tiltOut);
                            if (c < candidate) { candidate = c; candidateIgnition = t; improved = true; break; }
                        }
                        foreach (var dTilt in new[] { tiltStep, -tiltStep })
                        {
                            var ty = tiltOut + dTilt;
                            var c = cost(candidateIgnition, ty);
                            if (c < candidate) { candidate = c; tiltOut = ty; improved = true; break; }
                        }
                        if (!improved) { h *= 0.5; tiltStep *= 0.5; }
                    }
                    if (candidate < best) { best = candidate; ignition = candidateIgnition; tilt = tiltOut; }
                }

                var dv = BurnFor(current, ignition, rPe, tilt);
                var outbound = After(current, ignition, dv);
                var miss = Miss(outbound, body, spotNow, ignition, now, out var atUT);
                result = new Deorbit { UT = ignition, ArrivalUT = atUT, PeriapsisAltitude = periapsis,
                                       MissDistance = miss, WorldDv = dv, TerrainAltitude = terrain };

                // Check the last minutes of the approach keep 1000 m above the terrain beneath them.
                var worst = 0.0;
                // The last 420 s before arrival in 6 s steps, skipping any time before ignition.
                for (var t = atUT - 420.0; t <= atUT; t += 6.0)
                {
                    if (t <= ignition) continue;
                    var r = outbound.getRelativePositionAtUT(t).xzy;
                    var direction = GroundDirectionAfter(body, r.normalized, -(t - now));
                    var point = body.position + direction * body.Radius;
                    var terrainHere = Math.Max(0.0, body.TerrainAltitude(body.GetLatitude(point, false), body.GetLongitude(point, false), true));
                    var agl = r.magnitude - body.Radius - terrainHere;
                    if (agl < 1000.0) worst = Math.Max(worst, 1000.0 - agl);
                }
                if (worst <= 0.0) break;
                // Raised by the shortfall plus 300 m, then planned again; at most four plans.
                periapsis += worst + 300.0;
                // The last plan is returned even when its approach did not keep the 1000 m.
                if (periapsis > current.PeA - 300.0) break;      // no room left to raise periapsis
            }
            return result;
        }
    }
}
