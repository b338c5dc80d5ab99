// Stand-in for KSP: PatchedConicSolver and ManeuverNode: the vessel's trajectory as a chain of conics,
// cut where it leaves or enters a sphere of influence and where a planned burn changes it.
using System;
using System.Collections.Generic;

public class PatchedConicSolver
{
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
    // The vessel's own orbit, the first patch; each frame the clock follows the active vessel's from it.
    public Orbit orbit;
    // Sphere-of-influence changes followed from the orbit and from each node.
    public int patchLimit = 4;

    public ManeuverNode AddManeuverNode(double UT)
    {
        ManeuverNode node = new ManeuverNode { UT = UT, solver = this };
        maneuverNodes.Add(node);
        UpdateFlightPlan();
        return node;
    }

    public void RemoveManeuverNode(ManeuverNode node)
    {
        maneuverNodes.Remove(node);
        UpdateFlightPlan();
    }

    public void UpdateFlightPlan()
    {
        maneuverNodes.Sort((a, b) => a.UT.CompareTo(b.UT));
        if (orbit == null) return;
        Orbit p = orbit;
        p.StartUT = Planetarium.GetUniversalTime();
        p.patchStartTransition = Orbit.PatchTransitionType.INITIAL;
        p.activePatch = true;
        int transitions = 0;
        foreach (ManeuverNode node in maneuverNodes)
        {
            // Follow the conics up to the node, then burn.
            Orbit next;
            while (transitions < patchLimit && (next = NextPatch(p, node.UT)) != null) { p = next; transitions++; }
            node.patch = p;
            node.Rebuild();
            Link(p, node.nextPatch, node.UT, Orbit.PatchTransitionType.MANEUVER);
            p = node.nextPatch;
            transitions = 0;
        }
        Orbit last;
        while (transitions < patchLimit && (last = NextPatch(p, double.PositiveInfinity)) != null) { p = last; transitions++; }
    }

    static void Link(Orbit from, Orbit to, double UT, Orbit.PatchTransitionType why)
    {
        from.EndUT = UT;
        from.patchEndTransition = why;
        from.nextPatch = to;
        to.StartUT = UT;
        to.patchStartTransition = why;
        to.activePatch = true;
    }

    // The patch after p if it leaves its body's sphere of influence or enters a moon's before `until`; else null.
    static Orbit NextPatch(Orbit p, double until)
    {
        CelestialBody body = p.referenceBody;
        double from = p.StartUT;
        double end = Math.Min(until, p.eccentricity < 1 ? from + p.period : from + 1e9);

        // Leaving, and hitting the ground: where the conic crosses the sphere's and the body's radius.
        double escape = Crossing(p, body.sphereOfInfluence, from, true);
        double impact = body.hasSolidSurface ? Crossing(p, body.Radius, from, false) : double.PositiveInfinity;
        end = Math.Min(end, Math.Min(escape, impact));

        // Entering a moon's sphere: step along the conic no faster than the craft and the moon could close the gap
        // between them (each at most at its periapsis speed), so no crossing is stepped over; then halve to it.
        CelestialBody hit = null;
        foreach (CelestialBody moon in FlightGlobals.Bodies)
        {
            if (moon.orbit == null || moon.referenceBody != body || moon == body) continue;
            double r = moon.sphereOfInfluence;
            double closing = PeriapsisSpeed(p) + PeriapsisSpeed(moon.orbit);
            // Steps never shorter than the time to close a thousandth of the sphere: a graze that shallow is let go.
            double minStep = r * 1e-3 / closing;
            double t0 = from, gap = Gap(p, moon, t0);
            // A patch that starts inside the sphere has just left that moon: only a later entry counts.
            bool wasOutside = gap > r;
            while (t0 < end)
            {
                double t1 = Math.Min(end, t0 + Math.Max(minStep, Math.Abs(gap - r) / closing));
                gap = Gap(p, moon, t1);
                if (wasOutside && gap <= r)
                {
                    for (int k = 0; k < 50; k++)
                    {
                        double mid = (t0 + t1) / 2;
                        if (Gap(p, moon, mid) > r) t0 = mid; else t1 = mid;
                    }
                    if (t1 < end) { end = t1; hit = moon; }
                    break;
                }
                wasOutside = gap > r;
                t0 = t1;
            }
        }

        Orbit next = new Orbit();
        if (hit != null)
        {
            next.UpdateFromStateVectors(p.getRelativePositionAtUT(end) - hit.orbit.getRelativePositionAtUT(end),
                p.getOrbitalVelocityAtUT(end) - hit.orbit.getOrbitalVelocityAtUT(end), hit, end);
            Link(p, next, end, Orbit.PatchTransitionType.ENCOUNTER);
            return next;
        }
        if (escape <= end && escape < until)
        {
            next.UpdateFromStateVectors(p.getRelativePositionAtUT(escape) + body.orbit.getRelativePositionAtUT(escape),
                p.getOrbitalVelocityAtUT(escape) + body.orbit.getOrbitalVelocityAtUT(escape), body.referenceBody, escape);
            Link(p, next, escape, Orbit.PatchTransitionType.ESCAPE);
            return next;
        }
        // The last patch: KSP follows a trajectory no further than the ground it hits.
        p.nextPatch = null;
        p.patchEndTransition = Orbit.PatchTransitionType.FINAL;
        p.EndUT = impact <= end && impact < until ? impact : p.eccentricity < 1 ? p.StartUT + p.period : double.PositiveInfinity;
        return null;
    }

    // The first time from `from` on that the conic passes the radius going out (or coming in); infinity if it never does.
    static double Crossing(Orbit p, double radius, double from, bool outward)
    {
        bool closed = p.eccentricity < 1;
        if (double.IsInfinity(radius) || p.eccentricity < 1e-9 || radius < p.PeR || (closed && radius > p.ApR)) return double.PositiveInfinity;
        double slr = p.semiMajorAxis * (1 - p.eccentricity * p.eccentricity);
        double tA = Math.Acos(Math.Max(-1, Math.Min(1, (slr / radius - 1) / p.eccentricity)));
        double dt = (p.GetMeanAnomalyAtTrueAnomaly(outward ? tA : -tA) - p.MeanAnomalyAtUT(from)) / p.meanMotion;
        if (closed && dt < 0) dt += p.period;
        // An open conic passes each way once: out already past means out now, in already past means never.
        if (dt < 0) return outward ? from : double.PositiveInfinity;
        return from + dt;
    }

    // The fastest a conic goes: at its periapsis (vis-viva; an open conic's negative axis gives its excess speed).
    static double PeriapsisSpeed(Orbit o)
    {
        return Math.Sqrt(o.referenceBody.gravParameter * (2 / o.PeR - 1 / o.semiMajorAxis));
    }

    static double Gap(Orbit p, CelestialBody moon, double UT)
    {
        return (p.getRelativePositionAtUT(UT) - moon.orbit.getRelativePositionAtUT(UT)).magnitude;
    }
}

public class ManeuverNode
{
    public double UT;
    // The burn along the orbit's radial-out, normal and prograde directions at UT, m/s.
    public Vector3d DeltaV;
    // The conic the burn is made on, and the one it makes.
    public Orbit patch, nextPatch;
    public PatchedConicSolver solver;

    // What nextPatch was made from, and on which orbit: while only the vessel's own orbit changes under a node on it
    // (it is burning), the planned orbit stays and DeltaV shrinks to what is left to do; any other node keeps its
    // DeltaV, as does one that has just come to sit on the vessel's orbit because the node before it was removed.
    Vector3d builtDeltaV;
    double builtUT = double.NaN;
    Orbit builtOn;

    internal void Rebuild()
    {
        if (nextPatch != null && UT == builtUT && DeltaV == builtDeltaV && patch == solver.orbit && patch == builtOn && nextPatch.referenceBody == patch.referenceBody)
            DeltaV = ToNode(patch, UT, nextPatch.getOrbitalVelocityAtUT(UT) - patch.getOrbitalVelocityAtUT(UT));
        else
        {
            nextPatch = new Orbit();
            nextPatch.UpdateFromStateVectors(patch.getRelativePositionAtUT(UT),
                patch.getOrbitalVelocityAtUT(UT) + FromNode(patch, UT, DeltaV), patch.referenceBody, UT);
        }
        builtDeltaV = DeltaV;
        builtUT = UT;
        builtOn = patch;
    }

    // The burn still to make from the current orbit, in world axes.
    public Vector3d GetBurnVector(Orbit currentOrbit)
    {
        if (nextPatch != null && currentOrbit.referenceBody == nextPatch.referenceBody)
            return (nextPatch.getOrbitalVelocityAtUT(UT) - currentOrbit.getOrbitalVelocityAtUT(UT)).xzy;
        return FromNode(currentOrbit, UT, DeltaV).xzy;
    }

    public void RemoveSelf() { solver.RemoveManeuverNode(this); }

    // Radial-out, normal and prograde at UT, in the orbit's zup frame.
    static void Axes(Orbit o, double UT, out Vector3d radial, out Vector3d normal, out Vector3d prograde)
    {
        prograde = o.getOrbitalVelocityAtUT(UT).normalized;
        radial = Vector3d.Exclude(prograde, o.getRelativePositionAtUT(UT)).normalized;
        normal = o.GetOrbitNormal();
    }

    static Vector3d FromNode(Orbit o, double UT, Vector3d dv)
    {
        Vector3d r, n, p;
        Axes(o, UT, out r, out n, out p);
        return r * dv.x + n * dv.y + p * dv.z;
    }

    static Vector3d ToNode(Orbit o, double UT, Vector3d burn)
    {
        Vector3d r, n, p;
        Axes(o, UT, out r, out n, out p);
        return new Vector3d(Vector3d.Dot(r, burn), Vector3d.Dot(n, burn), Vector3d.Dot(p, burn));
    }
}
