using System;
using System.Collections;
using System.Collections.Generic;
using AIBridge.Pilot;
using UnityEngine;

namespace AIBridge.Api
{
    // ------------------------------------------------------------------
    //  Planner — turns "get to the Mun" into maneuver nodes, so an agent
    //  never has to do the vector arithmetic itself. Works on the stock
    //  patched-conic API (Orbit, ManeuverNode, Orbit.nextPatch).
    // ------------------------------------------------------------------
    public static class PlannerApi
    {
        public const string ExtraManeuvers =
            ", transfer, return, correct, match_planes, match_velocity";

        private static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            host = h;
            Rpc.Async("plan",
                "Create a node for a maneuver. params: {maneuver: " +
                "circularize|set_apoapsis|set_periapsis|transfer|rendezvous|return|correct|" +
                "match_planes|match_velocity, at, altitude_km, periapsis_km, body, " +
                "in_seconds}. rendezvous: for a target craft on nearly the same orbit " +
                "(a few km away): a phasing burn so that it is met after one to four orbits; " +
                "its result's meet_in_s is when (plan match_velocity with in_seconds then).",
                Plan);
        }

        private static IEnumerator Plan(Call c)
        {
            Vessel v = FlightApi.Active();
            // Lowercasing comes first, then spaces and hyphens become underscores, so "Match
            // Planes" and "match-planes" both reach match_planes. Anything unrecognised goes to
            // NavApi.PlanSimple.
            string m = (c.Args.Require("maneuver") ?? "").ToLowerInvariant()
                .Replace(" ", "_").Replace("-", "_");
            switch (m)
            {
                case "transfer": case "hohmann": case "transfer_to_target":
                    yield return Transfer(c, v);
                    break;
                case "phasing": case "rendezvous": case "phase":
                    yield return Rendezvous(c, v);
                    break;
                case "return": case "return_from_moon": case "return_home":
                    yield return ReturnHome(c, v);
                    break;
                case "correct": case "correction": case "course_correction":
                    yield return Correct(c, v);
                    break;
                case "match_plane": case "match_planes":
                    MatchPlanes(c, v);
                    break;
                case "match_velocities": case "match_velocity":
                    MatchVelocity(c, v);
                    break;
                default:
                    c.Result = NavApi.PlanSimple(c.Args);
                    break;
            }
        }

        // ---- Shared pieces -----------------------------------------------------

        private static PatchedConicSolver Solver(Vessel v)
        {
            if (v.patchedConicSolver == null)
                throw new ApiException("Maneuver nodes are not available for this vessel (in career mode they need an upgraded Tracking Station and Mission Control).");
            if (v.LandedOrSplashed)
                throw new ApiException("The vessel is on the surface; maneuver planning needs it to be in flight.");
            return v.patchedConicSolver;
        }

        // A node planned on top of an old one would make the flight plan chaos.
        private static void ClearNodes(PatchedConicSolver solver)
        {
            // Every planner clears before adding its node, so one plan call replaces the whole
            // flight plan.
            while (solver.maneuverNodes.Count > 0)
                solver.maneuverNodes[0].RemoveSelf();
        }

        // The patch of a node's trajectory that is around `body`, or null.
        private static Orbit PatchAround(ManeuverNode node, CelestialBody body)
        {
            int guard = 0;
            // At most eight patches are followed, and a FINAL patch ends the walk, so an encounter
            // further down the chain is reported as none.
            for (Orbit p = node.nextPatch; p != null && guard++ < 8; p = p.nextPatch)
            {
                if (p.referenceBody == body) return p;
                if (p.patchEndTransition == Orbit.PatchTransitionType.FINAL) break;
            }
            return null;
        }

        /// <summary>
        /// Pattern search (Hooke &amp; Jeeves): vary each value along its own
        /// axis, keep what improves, shrink the steps when nothing does. Yields
        /// every ten evaluations so no single frame does too many propagations.
        /// </summary>
        private static IEnumerator Search(double[] x, double[] step, double[] minStep,
            Func<double[], double> cost, int maxEvals)
        {
            // x and step are changed in place, and x holds the best point afterwards. cost moves
            // the node as a side effect, so its last call decides where the node sits.
            double best = cost(x);
            int evals = 1;
            int sinceYield = 0;
            while (evals < maxEvals)
            {
                bool done = true;
                for (int d = 0; d < x.Length; d++)
                    if (step[d] > minStep[d]) done = false;
                if (done) break;
                bool improved = false;
                for (int d = 0; d < x.Length; d++)
                {
                    foreach (double sign in new[] { 1, -1 })
                    {
                        while (evals < maxEvals)
                        {
                            double old = x[d];
                            x[d] = old + sign * step[d];
                            double candidate = cost(x);
                            evals++;
                            if (++sinceYield >= 10) { sinceYield = 0; yield return null; }
                            // An improvement must beat the best by more than 1e-6. Each success
                            // keeps stepping the same way; a failure restores the value and tries
                            // the other direction.
                            if (candidate < best - 1e-6)
                            {
                                best = candidate;
                                improved = true;
                            }
                            else { x[d] = old; break; }
                        }
                    }
                }
                // Steps halve only after a full sweep over every axis found nothing. The search
                // ends when every step is at or below its minimum, or maxEvals is spent.
                if (!improved)
                    for (int d = 0; d < x.Length; d++) step[d] *= 0.5;
            }
            // This last evaluation is not counted against maxEvals.
            cost(x);   // leave the node describing the best point found
        }

        // ---- Transfer to the target -------------------------------------------

        private static IEnumerator Transfer(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            ITargetable target = v.targetObject;
            if (target == null) throw new ApiException("Set a target first (set_target), e.g. the Mun or another vessel.");
            Orbit o1 = v.orbit;
            Orbit o2 = target.GetOrbit();
            CelestialBody body = o1.referenceBody;
            var targetBody = target as CelestialBody;

            // Another planet: leave the parking orbit and arrive inside its
            // sphere of influence; that has its own planner.
            if (o2 != null && o2.referenceBody != body &&
                targetBody != null && body.orbit != null &&
                o2.referenceBody == body.referenceBody)
            {
                yield return Interplanetary(c, v, targetBody);
                yield break;
            }

            if (o2 == null || o2.referenceBody != body)
                throw new ApiException(
                    $"'{target.GetName()}' orbits {(o2 != null ? Places.Name(o2.referenceBody) : "something else")}, not {Places.Name(body)}. " +
                    "This planner handles targets orbiting the same body as your vessel " +
                    "(its moons, other vessels) and bodies that share your body's parent " +
                    "(other planets from a planetary orbit). Get into orbit around the " +
                    "right body first, or build the node by hand with add_node.");
            if (o1.eccentricity >= 1.0) throw new ApiException("The vessel is on an escape trajectory; get into a closed orbit first.");

            double now = Planetarium.GetUniversalTime();
            double mu = body.gravParameter;
            double aC = o1.semiMajorAxis, aT = o2.semiMajorAxis;
            // This is half the period of the ellipse whose semi-major axis is the mean of both
            // orbits' semi-major axes.
            double transferTime = Math.PI * Math.Sqrt(Math.Pow((aC + aT) / 2, 3) / mu);

            // One Hohmann transfer covers half a lap of the phase difference; the
            // relative angular rate decides how long we must wait first.
            double nC = 2 * Math.PI / o1.period, nT = 2 * Math.PI / o2.period;
            // Nearly equal rates would make the wait below a division by almost zero.
            if (Math.Abs(nC - nT) < 1e-9) throw new ApiException("The target is on almost the same orbit as you; change your orbit's height first so that you drift relative to it.");

            // Orbital angle of the target past our position, in our own plane.
            Vector3d normal = o1.GetOrbitNormal().normalized;
            Vector3d posC = o1.getRelativePositionAtUT(now);
            Vector3d velC = o1.getOrbitalVelocityAtUT(now);
            Vector3d posT = o2.getRelativePositionAtUT(now);
            // Dropping the target's out-of-plane part measures the phase in our own orbital plane.
            posT -= normal * Vector3d.Dot(posT, normal);
            double phase = Vector3d.Angle(posC, posT) * Math.PI / 180.0;
            // Vector3d.Angle gives only 0–180°. A target behind our direction of motion is turned
            // into an angle past 180°, so phase runs 0–2π forward.
            if (Vector3d.Dot(posT, velC) < 0) phase = 2 * Math.PI - phase;

            // The target must be where we will be a transfer-time later.
            double required = Math.PI - nT * transferTime;
            // Example: a phase of 1.0 rad, a required 0.5 rad and nC − nT = 0.001 rad/s give a
            // wait of 500 s. Mod keeps the angle in [0, 2π), so the wait is never negative.
            double tLead = Mod(phase - required, 2 * Math.PI) / (nC - nT);
            // When we are the slower one the target pulls ahead instead, so the gap is measured
            // the other way round.
            if (nC < nT) tLead = Mod(required - phase, 2 * Math.PI) / (nT - nC);
            double period = 2 * Math.PI / Math.Abs(nC - nT);
            // The lead is never under 90 s, whatever min_lead_s asks. The wait grows by whole
            // synodic periods until it reaches that.
            double minLead = Math.Max(90, c.Args.Num("min_lead_s", 90));
            while (tLead < minLead) tLead += period;

            double desired;   // target periapsis we want after the transfer
            if (targetBody != null)
            {
                // The default arrival periapsis is 20 km above the top of the atmosphere. On an
                // airless body it is the larger of 15 km and a tenth of the radius.
                double atm = targetBody.atmosphere ? targetBody.atmosphereDepth + 20000 : Math.Max(15000, targetBody.Radius * 0.1);
                desired = targetBody.Radius + (c.Args.Has("periapsis_km") ? c.Args.Num("periapsis_km", 0) * 1000 : atm);
            }
            else
            {
                // For a craft, desired is an approach distance, not a radius, and it is 0 when
                // distance_m is not given.
                desired = c.Args.Num("distance_m", 0);   // close approach asked for a craft
            }

            ClearNodes(solver);
            double ut0 = now + tLead;
            ManeuverNode node = solver.AddManeuverNode(ut0);

            // Initial burn: raise or lower apoapsis onto the transfer ellipse.
            node.DeltaV = OrbitMath.ToNode(o1, ut0, OrbitMath.ChangeApsisDv(o1, ut0, aT));
            solver.UpdateFlightPlan();

            double baseRadial = node.DeltaV.x, baseNormal = node.DeltaV.y;

            Func<double[], double> cost = x =>
            {
                node.UT = x[0];
                // Only the time and the z component are searched. x and y stay as the first
                // estimate set them.
                node.DeltaV = new Vector3d(baseRadial, baseNormal, x[1]);
                solver.UpdateFlightPlan();

                if (targetBody != null)
                {
                    Orbit f = PatchAround(node, targetBody);
                    if (f != null) return Math.Abs(f.PeR - desired);
                }
                // No encounter yet: score how close the post-burn coast gets.
                Orbit coast = node.nextPatch;
                if (coast == null) return 1e15;
                double span = coast.eccentricity < 1
                    ? coast.period
                    : transferTime * 2;
                double miss = OrbitMath.ClosestApproach(coast, o2, x[0],
                    Math.Min(span, transferTime * 1.6), out _);
                // The 1e10 offset makes any encounter with a body score better than any near miss.
                // For a craft the cost is zero once the approach is within desired metres.
                return targetBody != null ? 1e10 + miss : Math.Max(0, miss - desired);
            };

            // Coarse scan over a stretch of the parking orbit: the encounter shape
            // is very sensitive to departure angle, so starting the search in
            // roughly the right place saves many propagations.
            double[] xBest = { ut0, node.DeltaV.z };
            double bestCost = cost(xBest);
            // The coarse scan runs only when a body has no encounter yet, or a craft is missed by
            // more than 20 km. It tries 25 times, a sixtieth of a period apart, within a fifth of
            // a period either side of ut0, and skips any before the minimum lead.
            if (bestCost > (targetBody != null ? 1e9 : 20000))
            {
                for (int i = -12; i <= 12; i++)
                {
                    double tt = ut0 + i * o1.period / 60.0;
                    if (tt < now + minLead) continue;
                    double cc = cost(new[] { tt, xBest[1] });
                    if (cc < bestCost) { bestCost = cc; xBest[0] = tt; }
                    if ((i & 3) == 0) yield return null;
                }
            }

            double[] start = { xBest[0], xBest[1] };
            yield return Search(start,
                new[] { o1.period / 200.0, 4.0 },
                new[] { 0.05, 0.004 },
                cost, 260);

            // The search may have pulled the node to within 20 s of now. One period later the same
            // point of the orbit comes round again.
            if (node.UT < now + 20)
            {
                node.UT += o1.period;
                solver.UpdateFlightPlan();
            }

            host.Note($"planned transfer to {target.GetName()}: {Math.Round(node.DeltaV.magnitude, 1)} m/s");
            var result = new JObj().Add("nodes", NavApi.Nodes(v));
            if (targetBody != null && PatchAround(node, targetBody) == null)
                result.Add("warning", $"The search did not find an encounter with {Places.Name(targetBody)}. Check that your orbit is roughly circular and in the same plane as the target (match_planes), then plan again.");
            else if (targetBody != null)
                result.Add("next_step", $"execute_node, then warp to=soi, then plan circularize at periapsis around {Places.Name(targetBody)} and execute it to capture.");
            c.Result = result;
        }

        // ---- Rendezvous: match the orbit to drift onto the target -------------
        // Two craft on nearly the same orbit only drift apart slowly. A phasing
        // burn changes our own period so that after k of our orbits the target
        // arrives at the burn point at the same moment we do.

        private static IEnumerator Rendezvous(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            ITargetable target = v.targetObject;
            if (target == null) throw new ApiException("Set a target first (set_target): the craft to meet.");
            Orbit o1 = v.orbit;
            Orbit o2 = target.GetOrbit();
            if (o2 == null || o2.referenceBody != o1.referenceBody)
                throw new ApiException("The target must orbit the same body as your vessel.");
            if (o1.eccentricity >= 1.0 || o2.eccentricity >= 1.0)
                throw new ApiException("Both orbits must be closed.");

            CelestialBody body = o1.referenceBody;
            double mu = body.gravParameter;
            double now = Planetarium.GetUniversalTime();
            double minLead = Math.Max(60, c.Args.Num("min_lead_s", 60));
            // This is the lowest radius either apsis of the phasing orbit may have: 5 km above the
            // surface, or 5 km above the top of the atmosphere.
            double floor = body.Radius + (body.atmosphere ? body.atmosphereDepth : 0) + 5000;

            // Candidate burn times: as soon as allowed, and the next periapsis
            // and apoapsis, each a period later if it comes too soon.
            var candidates = new List<double> { now + minLead };
            double tPe = o1.timeToPe, tAp = o1.timeToAp;
            if (tPe > minLead) candidates.Add(now + tPe); else candidates.Add(now + tPe + o1.period);
            if (tAp > minLead) candidates.Add(now + tAp); else candidates.Add(now + tAp + o1.period);

            // The score is the burn size plus a penalty per orbit and for the
            // wait until the burn.
            double bestDv = double.MaxValue, bestPeriod = 0;
            double bestUT = now + minLead;
            int bestK = 0;

            Vector3d normal = o1.GetOrbitNormal().normalized;
            double nT = 2 * Math.PI / o2.period;
            foreach (double T in candidates)
            {
                Vector3d rT_rel = o1.getRelativePositionAtUT(T);
                Vector3d vT_rel = o1.getOrbitalVelocityAtUT(T);
                Vector3d rt = o2.getRelativePositionAtUT(T);
                rt -= normal * Vector3d.Dot(rt, normal);
                double theta0 = Vector3d.Angle(rT_rel, rt) * Math.PI / 180.0;
                if (Vector3d.Dot(rt, vT_rel) < 0) theta0 = 2 * Math.PI - theta0;
                double rc = rT_rel.magnitude;       // node radius on the old orbit
                double vc = vT_rel.magnitude;       // and speed where we burn

                // The target needs Ut to reach the burn point after `laps` laps;
                // we must fit k of our own orbits into that time. The period
                // fixes the new semi-major axis, and vis-viva the speed at rc.
                for (int k = 1; k <= 8; k++)
                {
                    // With laps = k the period comes out a little shorter than the target's, so we
                    // catch it up. With k + 1 it is longer, so the target comes round to us.
                    foreach (int laps in new[] { k, k + 1 })
                    {
                        double Ut = (Math.PI * 2 * laps - theta0) / nT;
                        if (Ut <= 0) continue;
                        double P = Ut / k;                                 // lap period wanted
                        // Kepler's third law gives a = (mu·(P/2π)²)^(1/3), the semi-major axis
                        // whose period is P.
                        double aT = Math.Pow(mu * (P / (2 * Math.PI)) * (P / (2 * Math.PI)), 1.0 / 3.0);
                        // A prograde-only burn leaves the burn point as one apsis, so the other is
                        // at 2a − rc. Both apsides must stay above floor.
                        double R = 2 * aT - rc;                            // opposite apsis on the new orbit
                        if (Math.Min(rc, R) < floor || R <= 0) continue;
                        double vT = Math.Sqrt(mu * (2 / rc - 1 / aT));     // speed that orbit needs at rc
                        double dv = vT - vc;
                        // Example: a 10 m/s burn, two orbits and a 1200 s wait score 10 + 0.6 + 2
                        // = 12.6. One extra orbit is worth 0.3 m/s, and ten minutes of waiting 1
                        // m/s.
                        double score = Math.Abs(dv) + 0.3 * k + (T - now) / 600.0;
                        double bestScore = Math.Abs(bestDv) + 0.3 * bestK + (bestUT - now) / 600.0;
                        if (bestK == 0 || score < bestScore)
                        {
                            bestDv = dv;
                            bestPeriod = P;
                            bestK = k;
                            bestUT = T;
                        }
                    }
                }
            }

            if (bestK == 0)
                throw new ApiException("No phasing orbit of one to eight turns keeps clear of the air and the ground here; raise the orbit first.");

            ClearNodes(solver);
            ManeuverNode node = solver.AddManeuverNode(bestUT);
            node.DeltaV = new Vector3d(0, 0, bestDv);
            solver.UpdateFlightPlan();

            double span = bestK * bestPeriod + 0.5 * bestPeriod;
            Func<double[], double> cost = x =>
            {
                // Burns less than 30 s from now, crashes and escapes all score 1e15.
                if (x[0] < now + 30) return 1e15;
                node.UT = x[0];
                node.DeltaV = new Vector3d(0, 0, x[1]);
                solver.UpdateFlightPlan();
                Orbit ph = node.nextPatch;
                // The search is free to turn the node into a crash or an escape;
                // rule those out.
                if (ph == null || ph.eccentricity >= 1 || ph.PeR < floor) return 1e15;
                // The approach is looked for from half a phasing period after the burn until one
                // period past the k-th lap, so the start near the burn point does not count.
                return OrbitMath.ClosestApproach(ph, o2, x[0] + 0.5 * bestPeriod,
                    span, out _);
            };

            double[] start = { bestUT, bestDv };
            yield return Search(start, new[] { 20.0, 0.5 }, new[] { 0.05, 0.002 },
                cost, 300);

            Orbit after = node.nextPatch;
            // With no patch after the node, miss stays NaN and meet_in_s reports the time until
            // the burn.
            double t = node.UT, miss = double.NaN;
            if (after != null)
                miss = OrbitMath.ClosestApproach(after, o2, node.UT + 0.5 * bestPeriod, span, out t);

            host.Note($"planned a rendezvous with {target.GetName()} in {bestK} orbit{(bestK == 1 ? "" : "s")}: {Math.Round(node.DeltaV.magnitude, 1)} m/s");
            c.Result = new JObj()
                .Add("orbits", bestK)
                .Add("closest_approach_m", Math.Round(miss))
                .Add("meet_in_s", Math.Round(t - now))
                .Add("nodes", NavApi.Nodes(v))
                .Add("next_step", "execute_node, then plan match_velocity with in_seconds = meet_in_s less the time already gone, execute it, then dock.");
        }

        // ---- Return from a moon -------------------------------------------------

        // Modulo that always gives a value in [0, m).
        private static double Mod(double a, double m)
        {
            double r = a % m;
            // For example, Mod(-1, 2π) ≈ 5.28.
            return r < 0 ? r + m : r;
        }

        // A readable span from seconds, with the day length from the time settings.
        private static string Span(double seconds)
        {
            // Examples with the 21600 s fallback day: 1800 gives "30 min", 7200 gives "2 h" and
            // 50000 gives "2 d 2 h".
            double day = KSPUtil.dateTimeFormatter != null ? KSPUtil.dateTimeFormatter.Day : 21600;
            if (seconds < 3600) return Math.Round(seconds / 60) + " min";
            if (seconds < day) return Math.Round(seconds / 3600, 1) + " h";
            double d = Math.Floor(seconds / day);
            return d + " d " + Math.Round((seconds - d * day) / 3600) + " h";
        }

        // A body that orbits our body's parent: go interplanetary. Maneuver
        // nodes chain into the next patches, so the same node that leaves the
        // planet describes where it leads.
        private static IEnumerator Interplanetary(Call c, Vessel v, CelestialBody target)
        {
            PatchedConicSolver solver = Solver(v);
            Orbit park = v.orbit;
            CelestialBody body = park.referenceBody;   // parking body, e.g. Kerbin
            CelestialBody sun = body.referenceBody;
            if (park.eccentricity >= 1.0)
                throw new ApiException("Get into a closed parking orbit around " + Places.Name(body) + " first.");

            double now = Planetarium.GetUniversalTime();
            double mu = sun.gravParameter;
            Orbit home = body.orbit;            // Kerbin's heliocentric orbit
            Orbit dest = target.orbit;          // e.g. Duna
            double aC = home.semiMajorAxis, aT = dest.semiMajorAxis;
            double transferTime = Math.PI * Math.Sqrt(Math.Pow((aC + aT) / 2, 3) / mu);

            // Phase condition at departure: relative angular rate closes the
            // geometry, exactly as in the same-body transfer.
            double nC = 2 * Math.PI / home.period, nT = 2 * Math.PI / dest.period;
            Vector3d normal = home.GetOrbitNormal().normalized;
            Vector3d posC = home.getRelativePositionAtUT(now);
            Vector3d velC = home.getOrbitalVelocityAtUT(now);
            Vector3d posT = dest.getRelativePositionAtUT(now);
            posT -= normal * Vector3d.Dot(posT, normal);
            double phase = Vector3d.Angle(posC, posT) * Math.PI / 180.0;
            if (Vector3d.Dot(posT, velC) < 0) phase = 2 * Math.PI - phase;
            double required = Math.PI - nT * transferTime;
            double tLead = nC > nT ? Mod(phase - required, 2 * Math.PI) / (nC - nT)
                                   : Mod(required - phase, 2 * Math.PI) / (nT - nC);
            // A wait under 600 s is pushed back once by one synodic period. The coarse scan then
            // covers one parking orbit from there.
            if (tLead < 600) tLead += 2 * Math.PI / Math.Abs(nC - nT);

            // Initial burn size: the excess speed the Hohmann shape needs,
            // turned into a burn from the parking orbit with vis-viva.
            double vInf = Math.Abs(OrbitMath.SpeedAt(sun, aC, (aC + aT) / 2) - OrbitMath.CircularSpeed(sun, aC));
            double s = park.semiMajorAxis;
            // Vis-viva for a hyperbola gives the speed at the parking radius that leaves vInf to
            // spare, less the circular speed there. Example: vInf 1000 m/s, mu 3.5316e12 and s 700
            // km give about 3330 − 2246 ≈ 1084 m/s.
            double dvGuess = Math.Sqrt(vInf * vInf + 2 * body.gravParameter / s)
                           - OrbitMath.CircularSpeed(body, s);

            // What we want: periapsis around the target.
            double atm = target.atmosphere ? target.atmosphereDepth + 30000 : Math.Max(20000, target.Radius * 0.15);
            double desired = target.Radius + (c.Args.Has("periapsis_km")
                ? c.Args.Num("periapsis_km", 0) * 1000 : atm);

            ClearNodes(solver);
            double ut0 = now + tLead;
            ManeuverNode node = solver.AddManeuverNode(ut0);

            Func<double[], double> cost = x =>
            {
                node.UT = x[0];
                // A third value, when given, is the normal component. The coarse scan passes only
                // two values, so it burns prograde only.
                node.DeltaV = new Vector3d(0, x.Length > 2 ? x[2] : 0, x[1]);
                solver.UpdateFlightPlan();
                Orbit f = PatchAround(node, target);
                if (f != null) return Math.Abs(f.PeR - desired);
                Orbit helio = PatchAround(node, sun);
                if (helio == null) return 1e16;
                double miss = OrbitMath.ClosestApproach(helio, dest, helio.StartUT, transferTime * 1.4, out _);
                // As in the same-body transfer, any encounter beats any miss. A trajectory that
                // never reaches a patch around the sun scores worse than both.
                return 1e10 + miss;
            };

            // Coarse scan over ~one parking period, prograde only.
            double bestUT = ut0, bestCost = double.MaxValue;
            for (int i = 0; i < 48; i++)
            {
                double tt = ut0 + park.period * i / 48;
                double cc = cost(new[] { tt, dvGuess });
                if (cc < bestCost) { bestCost = cc; bestUT = tt; }
                if ((i & 3) == 0) yield return null;
            }

            double[] start = { bestUT, dvGuess, 0 };
            // This allows up to 3000 evaluations, about 300 frames at one yield per ten.
            yield return Search(start, new[] { park.period / 300.0, 6.0, 4.0 },
                new[] { 0.002, 0.0002, 0.0002 }, cost, 3000);

            Orbit enc = PatchAround(node, target);
            host.Note($"planned transfer to {Places.Name(target)}: {Math.Round(node.DeltaV.magnitude, 1)} m/s in {Span(node.UT - now)}");
            var result = new JObj().Add("nodes", NavApi.Nodes(v));
            result.Add("departure_in", Span(node.UT - now));
            if (enc != null)
                result.Add("arrival", new JObj().Add("body", Places.Name(target))
                    .Add("periapsis_m", Math.Round(enc.PeA)).Add("reaches_its_soi_in", Span(enc.StartUT - now)));
            else {
                var helio = PatchAround(node, sun);
                double closest = helio != null ? OrbitMath.ClosestApproach(helio, dest, helio.StartUT, transferTime * 1.4, out _) : double.NaN;
                // closest is in metres, so dividing by 1e6 gives thousands of km. It is NaN when
                // there is no patch around the sun.
                result.Add("warning", $"No encounter with {Places.Name(target)} was found; the closest pass is about {Math.Round(closest / 1000000)} thousand km. Execute this burn, then plan a mid-course correction with add_node / edit_node while watching target_approach.");
            }
            result.Add("next_step", "warp to=node, execute_node, warp to=soi (several times), fine-tune with a small correction burn if needed, then circularize at periapsis.");
            c.Result = result;
        }

        // Adjust the trajectory to reach a body at a chosen periapsis. Burns at
        // a chosen time (in_seconds / ut), otherwise shortly after leaving the
        // current sphere of influence, or in ten minutes.
        private static IEnumerator Correct(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            CelestialBody body;
            string b = c.Args.Str("body", null);
            if (!string.IsNullOrEmpty(b))
            {
                body = Places.Body(b);
                if (body == null) throw new ApiException("No body named '" + b + "'.");
            }
            else
            {
                body = v.targetObject as CelestialBody;
                // Without a target, a vessel on a hyperbolic path around a body
                // other than the sun is aimed at that body.
                if (body == null && v.orbit.eccentricity >= 1
                    && v.mainBody != Planetarium.fetch.Sun)
                    body = v.mainBody;
                if (body == null) throw new ApiException("Say which body to arrive at: set it as the target, or pass body (e.g. \"Kerbin\" on the way home).");
            }
            // The default periapsis is 30 km above the top of the atmosphere. On an airless body
            // it is the larger of 20 km and 15% of the radius, the same rule as Interplanetary.
            double atm = body.atmosphere ? body.atmosphereDepth + 30000 : Math.Max(20000, body.Radius * 0.15);
            double desired = body.Radius + (c.Args.Has("periapsis_km")
                ? c.Args.Num("periapsis_km", 0) * 1000 : atm);
            double now = Planetarium.GetUniversalTime();
            Orbit o = v.orbit;
            double ut;
            // in_seconds is held to at least 30 s, and ut is taken as given. When the vessel is
            // leaving its current sphere of influence, the burn goes 900 s after the exit;
            // otherwise it goes 600 s from now.
            if (c.Args.Has("in_seconds")) ut = now + Math.Max(30, c.Args.Num("in_seconds", 0));
            else if (c.Args.Has("ut")) ut = c.Args.Num("ut", 0);
            // On the way home (currently orbiting a moon) the target body's patch
            // starts at the exit of that moon's sphere of influence, not "now".
            else if (o.referenceBody != body && o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE)
                ut = o.EndUT + 900;
            else ut = now + 600;

            ClearNodes(solver);
            ManeuverNode node = solver.AddManeuverNode(ut);
            node.DeltaV = Vector3d.zero;
            solver.UpdateFlightPlan();

            Orbit targetOrbit = body.orbit;
            Func<double[], double> cost = x =>
            {
                node.DeltaV = new Vector3d(x[0], x[1], x[2]);
                solver.UpdateFlightPlan();
                Orbit p = PatchAround(node, body);
                // Among trajectories that reach the body, a smaller burn is preferred. Each m/s in
                // any component adds 0.5 to the cost, the same as half a metre of periapsis error.
                if (p != null) return Math.Abs(p.PeR - desired) + 0.5 * (Math.Abs(x[0]) + Math.Abs(x[1]) + Math.Abs(x[2]));
                Orbit next = node.nextPatch;
                // A miss is only scored when the coast after the node orbits the same body as the
                // target body does. Otherwise, including when the body has no orbit of its own,
                // the cost is 1e16.
                if (next == null || targetOrbit == null || next.referenceBody != targetOrbit.referenceBody) return 1e16;
                double span = next.eccentricity < 1 ? next.period : 1e7;
                double miss = OrbitMath.ClosestApproach(next, targetOrbit, node.UT, span, out _);
                return 1e10 + miss;
            };

            // The node time stays fixed. The search starts from a zero burn and varies all three
            // components.
            double[] start = new double[3];
            yield return Search(start, new[] { 2.0, 2.0, 2.0 }, new[] { 0.0005, 0.0005, 0.0005 },
                cost, 2500);

            Orbit enc = PatchAround(node, body);
            host.Note($"planned course correction: {Math.Round(node.DeltaV.magnitude, 2)} m/s");
            var r = new JObj().Add("nodes", NavApi.Nodes(v));
            if (enc == null)
                r.Add("warning", $"The search found no trajectory that reaches {Places.Name(body)} from here. The miss may be too large for a small correction.");
            else
                r.Add("arrival", new JObj().Add("body", Places.Name(body))
                    .Add("periapsis_m", Math.Round(enc.PeA))
                    .Add("inclination_deg", Math.Round(enc.inclination, 1)));
            c.Result = r;
        }

        private static IEnumerator ReturnHome(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            Orbit o1 = v.orbit;
            CelestialBody moon = o1.referenceBody;
            CelestialBody parent = moon.referenceBody;
            if (parent == null || parent == moon || moon.orbit == null)
                throw new ApiException($"'return' is for coming home from a moon. You are orbiting {Places.Name(moon)}, which has no parent body to return to.");
            if (o1.eccentricity >= 1.0)
                throw new ApiException("The vessel is already on an escape trajectory. Use nodes to see where it leads.");

            // The default periapsis is 45% of the atmosphere's depth, so below its top. On an
            // airless parent it is the larger of 15 km and a tenth of the radius.
            double periapsis = c.Args.Has("periapsis_km")
                ? c.Args.Num("periapsis_km", 0) * 1000
                : (parent.atmosphere ? parent.atmosphereDepth * 0.45 : Math.Max(15000, parent.Radius * 0.10));
            double desired = parent.Radius + periapsis;
            double now = Planetarium.GetUniversalTime();

            // Initial burn size: the speed change that drops from the moon's
            // orbit to the desired periapsis, turned into a burn from the
            // parking orbit with vis-viva.
            double mu = moon.gravParameter;
            double rMoon = moon.orbit.semiMajorAxis;
            double vInfNeeded = OrbitMath.CircularSpeed(parent, rMoon) -
                                OrbitMath.SpeedAt(parent, rMoon, (rMoon + desired) / 2);
            double a = o1.semiMajorAxis;
            double vInf = Math.Abs(vInfNeeded);
            double v0 = Math.Sqrt(vInf * vInf + 2 * mu / a);
            double dvGuess = v0 - OrbitMath.CircularSpeed(moon, a);

            ClearNodes(solver);
            ManeuverNode node = solver.AddManeuverNode(now + 120);

            Func<double[], double> cost = x =>
            {
                node.UT = x[0];
                node.DeltaV = new Vector3d(0, 0, x[1]);
                solver.UpdateFlightPlan();
                Orbit patch = PatchAround(node, parent);
                if (patch == null)
                {
                    // No patch around the parent yet: score by how high the
                    // apoapsis reaches, so the search moves toward escaping.
                    Orbit next = node.nextPatch;
                    // Until a patch around the parent appears, the cost falls as the apoapsis
                    // after the burn rises. A hyperbolic coast that still has no parent patch
                    // scores a flat 1e12.
                    return 1e12 - (next != null && next.eccentricity < 1 ? next.ApR : 0);
                }
                return Math.Abs(patch.PeR - desired);
            };

            // Search over departure time (over one parking orbit) and prograde speed.
            double bestUT = now + 120, bestCost = double.MaxValue;
            for (int i = 0; i < 36; i++)
            {
                double tt = now + 120 + o1.period * i / 36;
                // The scan and the search both start 3% above the estimate.
                double cc = cost(new[] { tt, dvGuess * 1.03 });
                if (cc < bestCost) { bestCost = cc; bestUT = tt; }
                if ((i & 3) == 0) yield return null;   // the coarse scan is 36 propagations on its own
            }
            double[] start = { bestUT, dvGuess * 1.03 };
            yield return Search(start,
                new[] { o1.period / 150, 3.0 },
                new[] { 0.05, 0.004 },
                cost,
                300);

            Orbit after = PatchAround(node, parent);
            host.Note($"planned return to {Places.Name(parent)}: {Math.Round(node.DeltaV.magnitude, 1)} m/s");
            var result = new JObj().Add("nodes", NavApi.Nodes(v));
            if (after == null)
                result.Add("warning", $"The search did not find a trajectory that escapes {Places.Name(moon)}. Is there enough delta-v, and is the orbit roughly circular?");
            else
                result.Add("arrival", new JObj()
                    .Add("body", Places.Name(parent))
                    .Add("periapsis_m", Math.Round(after.PeA))
                    .Add("leaves_" + Places.Name(moon).ToLowerInvariant() + "_soi_in_s", Math.Round(after.StartUT - now)));
            c.Result = result;
        }

        // ---- Match the target's plane ------------------------------------------
        // The burn goes at one of the two points where the planes cross: the
        // earlier one, or with at = highest / cheapest the one farther out,
        // where turning the velocity costs less.

        private static void MatchPlanes(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            ITargetable target = v.targetObject;
            if (target == null) throw new ApiException("Set a target first (set_target).");
            Orbit o1 = v.orbit;
            Orbit o2 = target.GetOrbit();
            if (o2 == null || o2.referenceBody != o1.referenceBody)
                throw new ApiException("The target must orbit the same body as your vessel.");
            if (o1.eccentricity >= 1.0) throw new ApiException("Get into a closed orbit first.");

            double now = Planetarium.GetUniversalTime();
            Vector3d n1 = o1.GetOrbitNormal().normalized;
            Vector3d n2 = o2.GetOrbitNormal().normalized;
            double incl = Vector3d.Angle(n1, n2);
            // incl is in degrees. Below 0.01° no node is made, and the existing nodes stay.
            if (incl < 0.01)
            {
                c.Result = new JObj().Add("note", $"Planes already match (relative inclination {Math.Round(incl, 3)}°).");
                return;
            }

            // Both places the planes cross, on our own orbit.
            Vector3d l = Vector3d.Cross(n1, n2).normalized;
            double tBest = double.MaxValue;
            Vector3d dvBest = Vector3d.zero;
            string at = (c.Args.Str("at", null) ?? "").ToLowerInvariant();
            double bestRadius = -1;
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                double u = o1.GetTrueAnomalyOfZupVector(l * sign);
                // Each sign of the crossing line is one crossing point. A crossing less than 30 s
                // away is moved on by whole periods.
                double ut = o1.GetUTforTrueAnomaly(u, o1.period);
                while (ut < now + 30) ut += o1.period;
                Vector3d p = o1.getRelativePositionAtUT(ut);
                Vector3d v1 = o1.getOrbitalVelocityAtUT(ut);
                Vector3d vPlus = UnityEngine.QuaternionD.AngleAxis(incl, p.normalized) * v1;
                Vector3d vMinus = UnityEngine.QuaternionD.AngleAxis(-incl, p.normalized) * v1;
                // Of the two rotations of the velocity about the radius, the one whose new orbit
                // normal lies closer to the target's is kept. The dot product matches n2's sign to
                // the way Cross(p, v1) turns relative to n1.
                Vector3d choose = Vector3d.Angle(Vector3d.Cross(p, vPlus),
                        n2 * Vector3d.Dot(Vector3d.Cross(p, v1), n1)) <
                    Vector3d.Angle(Vector3d.Cross(p, vMinus),
                        n2 * Vector3d.Dot(Vector3d.Cross(p, v1), n1)) ? vPlus : vMinus;
                // .xzy swaps y and z before ToNode, as MatchVelocity also does.
                Vector3d dvEcl = (choose - v1).xzy;   // engine coordinates
                bool pick;
                // at = highest or cheapest picks the crossing farther from the body; anything else
                // picks the earlier one.
                if (at == "highest" || at == "cheapest") { pick = p.magnitude > bestRadius; if (pick) bestRadius = p.magnitude; }
                else                                    pick = ut < tBest;
                if (pick) { tBest = ut; dvBest = dvEcl; }
            }
            ClearNodes(solver);
            var node = solver.AddManeuverNode(tBest);
            node.DeltaV = OrbitMath.ToNode(o1, tBest, dvBest);
            solver.UpdateFlightPlan();
            host.Note($"planned plane match: {Math.Round(node.DeltaV.magnitude, 1)} m/s");
            c.Result = new JObj()
                .Add("relative_inclination_deg", Math.Round(incl, 3))
                .Add("nodes", NavApi.Nodes(v));
        }

        // ---- Match the target's velocity ---------------------------------------

        private static void MatchVelocity(Call c, Vessel v)
        {
            PatchedConicSolver solver = Solver(v);
            ITargetable target = v.targetObject;
            if (target == null) throw new ApiException("Set a target first (set_target).");
            Orbit o1 = v.orbit;
            Orbit o2 = target.GetOrbit();
            if (o2 == null || o2.referenceBody != o1.referenceBody)
                throw new ApiException("The target must orbit the same body as your vessel.");

            double now = Planetarium.GetUniversalTime();
            // The closest approach is searched from 5 s ahead. A non-closed orbit is searched over
            // 21600 s instead of a period.
            double span = o1.eccentricity < 1 ? o1.period : 21600;
            double miss = OrbitMath.ClosestApproach(o1, o2, now + 5, span, out double t);
            // in_seconds moves the burn but not closest_approach_m, which stays the closest
            // approach found.
            if (c.Args.Has("in_seconds")) t = now + c.Args.Num("in_seconds", 0);

            // Burn away the relative velocity at that moment.
            Vector3d dv = (o2.getOrbitalVelocityAtUT(t) - o1.getOrbitalVelocityAtUT(t)).xzy;
            ClearNodes(solver);
            ManeuverNode node = solver.AddManeuverNode(t);
            node.DeltaV = OrbitMath.ToNode(o1, t, dv);
            solver.UpdateFlightPlan();

            host.Note($"planned velocity match: {Math.Round(node.DeltaV.magnitude, 1)} m/s");
            c.Result = new JObj().Add("closest_approach_m", Math.Round(miss)).Add("nodes", NavApi.Nodes(v));
        }
    }
}
