/*
 * Turns a vessel's position, velocity, target and maneuver plan into world-space directions and
 * engine figures for the autopilot. Up, North and East form the local horizon frame that
 * FromPitchHeading and Attitude build on, while RadialOut and OrbitNormal come from orbital
 * velocity. Direction picks one of these by the autopilot's attitude mode and returns a zero
 * vector when the mode's reference is missing. EngineStats and ThrustAt add up the thrust of
 * ignited, enabled engines scaled to the surrounding pressure, and BurnTime feeds EngineStats into
 * the rocket equation.
 */
using System;

namespace AIBridge.Pilot
{
    public static class Guidance
    {
        public const double G0 = 9.80665;

        /// <summary>
        /// Unit vector from the body's centre through the vessel's centre of mass.
        /// </summary>
        public static Vector3d Up(Vessel v) { return (v.CoMD - v.mainBody.position).normalized; }

        // North = direction toward the body's north pole, projected onto the horizon.
        public static Vector3d North(Vessel v)
        {
            Vector3d up = Up(v);
            // r is the body's north pole in world space: its centre plus its up axis times its
            // radius; removing the vertical part of the vector to it leaves the horizontal
            // northward direction.
            Vector3d r = v.mainBody.position + (Vector3d)v.mainBody.transform.up * v.mainBody.Radius;
            return Vector3d.Exclude(up, r - v.CoMD).normalized;
        }

        public static Vector3d East(Vessel v)
        {
            // East follows the vector mainBody.getRFrmVel gives at the vessel's position,
            // flattened onto the horizon; when that vector is near zero, up × north is used
            // instead.
            Vector3d rel = v.mainBody.getRFrmVel(v.CoMD);
            Vector3d up = Up(v);
            if (rel.sqrMagnitude > 1e-6) return Vector3d.Exclude(up, rel).normalized;
            return Vector3d.Cross(up, North(v)).normalized;
        }

        // Pitch above the horizon, heading measured from north toward east (standard compass) — the navball's convention.
        public static Vector3d FromPitchHeading(Vessel v, double pitchDeg, double headingDeg)
        {
            // Pitch 0 and heading 90 give cos0·(0·N + 1·E) + 0·U = East; pitch 90 gives Up
            // whatever the heading.
            double p = pitchDeg * Math.PI / 180.0, h = headingDeg * Math.PI / 180.0;
            return (Math.Cos(p) * (Math.Cos(h) * North(v) + Math.Sin(h) * East(v)) + Math.Sin(p) * Up(v)).normalized;
        }

        public static Vector3d RadialOut(Vessel v)
        {
            // Exclude(a, b) removes from b its part along a, so this is Up minus its component
            // along the orbital velocity; when that is near zero, because the velocity points
            // straight up or down, Up is returned.
            Vector3d r = Vector3d.Exclude(v.obt_velocity, Up(v));
            return r.sqrMagnitude > 1e-9 ? r.normalized : Up(v);
        }

        public static Vector3d OrbitNormal(Vessel v)
        {
            // Perpendicular to both radial and velocity; the negation decides which side of the
            // orbital plane counts as Normal, and AntiNormal is its opposite.
            return -Vector3d.Cross(RadialOut(v), v.obt_velocity.normalized);
        }

        // World-space direction the chosen attitude mode wants the burn vector to point along (a unit vector, or zero if undefined).
        public static Vector3d Direction(Vessel v, Autopilot ap)
        {
            switch (ap.Mode)
            {
                case AttitudeMode.Prograde: return v.obt_velocity.normalized;
                case AttitudeMode.Retrograde: return -v.obt_velocity.normalized;
                case AttitudeMode.Normal: return OrbitNormal(v);
                case AttitudeMode.AntiNormal: return -OrbitNormal(v);
                case AttitudeMode.RadialOut: return RadialOut(v);
                case AttitudeMode.RadialIn: return -RadialOut(v);
                case AttitudeMode.Up: return Up(v);
                case AttitudeMode.SurfacePrograde:
                    // Below 0.5 m/s surface speed both surface modes fall back to Up.
                    return v.srfSpeed > 0.5 ? v.srf_velocity.normalized : Up(v);
                case AttitudeMode.SurfaceRetrograde:
                    return v.srfSpeed > 0.5 ? (-v.srf_velocity.normalized) : Up(v);
                case AttitudeMode.PitchHeading:
                    return FromPitchHeading(v, ap.Pitch, ap.Heading);
                case AttitudeMode.Fixed:
                    // Returned as stored, without normalizing here.
                    return ap.FixedDirection;
                case AttitudeMode.Target:
                case AttitudeMode.AntiTarget:
                {
                    ITargetable tgt = v.targetObject;
                    // Target modes use the line of sight from the centre of mass to the target's
                    // transform; the result is zero without a target or transform.
                    if (tgt == null || tgt.GetTransform() == null) return Vector3d.zero;
                    Vector3d toTgt = ((Vector3d)tgt.GetTransform().position - v.CoMD).normalized;
                    return ap.Mode == AttitudeMode.Target ? toTgt : -toTgt;
                }
                case AttitudeMode.TargetPrograde:
                case AttitudeMode.TargetRetrograde:
                {
                    ITargetable tgt = v.targetObject;
                    if (tgt == null) return Vector3d.zero;
                    Vector3d relVel = v.obt_velocity - tgt.GetObtVelocity();
                    // Relative speed under 1 cm/s (squared, 1e-4) gives zero instead of
                    // normalizing a near-zero vector.
                    if (relVel.sqrMagnitude < 1e-4) return Vector3d.zero;
                    return ap.Mode == AttitudeMode.TargetPrograde ? relVel.normalized : -relVel.normalized;
                }
                case AttitudeMode.Maneuver:
                {
                    PatchedConicSolver s = v.patchedConicSolver;
                    if (s == null || s.maneuverNodes.Count == 0) return Vector3d.zero;
                    // Only the first maneuver node is used, with its burn vector taken against the
                    // vessel's current orbit.
                    Vector3d burnVec = s.maneuverNodes[0].GetBurnVector(v.orbit);
                    return burnVec.sqrMagnitude > 1e-6 ? burnVec.normalized : Vector3d.zero;
                }
            }
            // Any mode not handled above gets a zero vector.
            return Vector3d.zero;
        }

        // Attitude of the craft's reference part relative to the navball frame.
        public static void Attitude(Vessel v, out double pitch, out double heading, out double roll)
        {
            // The navball frame looks north with up as its up axis; it is compared with the
            // reference transform's rotation, turned 90° about x, to get the craft's attitude in
            // that frame.
            UnityEngine.Quaternion frame = UnityEngine.Quaternion.LookRotation((UnityEngine.Vector3)North(v), (UnityEngine.Vector3)Up(v));
            UnityEngine.Quaternion local = UnityEngine.Quaternion.Inverse((UnityEngine.Quaternion.Euler(90, 0, 0) * UnityEngine.Quaternion.Inverse(v.ReferenceTransform.rotation)) * frame);
            UnityEngine.Vector3 e = local.eulerAngles;
            heading = e.y;
            // Euler angles come in the range 0–360, so pitch maps 350 to 10 and 10 to -10, roll
            // maps 350 to -10, and heading stays in 0–360.
            pitch = e.x > 180f ? 360f - e.x : -e.x;
            roll = e.z > 180f ? (e.z - 360f) : e.z;
        }

        public static double LocalGravity(Vessel v)
        {
            // g = μ / r², with r measured from the body's centre; μ = 4e12 m³/s² at r = 1e6 m
            // gives 4 m/s².
            double r = (v.CoMD - v.mainBody.position).magnitude;
            return v.mainBody.gravParameter / (r * r);
        }

        // maxThrust is scaled to the current static pressure (thrustPercentage and the engine's atmosphereCurve applied); currentThrust is the engines' actual output.
        public static void EngineStats(Vessel v, out double maxThrust, out double currentThrust, out double isp, out int burning, out int flamedOut)
        {
            maxThrust = 0; currentThrust = 0; burning = 0; flamedOut = 0;
            double fuelSum = 0;
            // The atmosphere curve is evaluated in atmospheres, so static pressure is converted
            // from kPa.
            double pressureAtm = v.staticPressurekPa * PhysicsGlobals.KpaToAtmospheres;
            foreach (Part p in v.parts)
            {
                foreach (PartModule pm in p.Modules)
                {
                    if (pm is ModuleEngines eng && eng.EngineIgnited && eng.isEnabled)
                    {
                        // Flamed-out engines are counted but add no thrust.
                        if (eng.flameout) { flamedOut++; continue; }
                        burning++;
                        double atmCurve = eng.atmosphereCurve.Evaluate((float)pressureAtm);
                        double vacCurve = eng.atmosphereCurve.Evaluate(0f);
                        // An engine skipped here has already been counted as burning but adds
                        // nothing to any sum.
                        if (atmCurve <= 0 || vacCurve <= 0) continue;
                        // Rated thrust is scaled by the thrust limiter and by current-pressure Isp
                        // over vacuum Isp: 200 at 100 % with Isp 300 at sea level and 350 in
                        // vacuum gives about 171.
                        double thrust = eng.maxThrust * (eng.thrustPercentage / 100.0) * (atmCurve / vacCurve);
                        maxThrust += thrust;
                        // Adds each engine's flow, thrust / (Isp·g0); total thrust over total
                        // flow·g0 then gives the combined Isp, so engines of 100 at Isp 300 and
                        // 100 at Isp 200 give 240.
                        fuelSum += thrust / (atmCurve * G0);
                        // finalThrust is added only for engines that passed the curve check above.
                        currentThrust += eng.finalThrust;
                    }
                }
            }
            // Isp is 0 when no engine contributed.
            isp = fuelSum > 0 ? maxThrust / (fuelSum * G0) : 0;
        }

        // Maximum thrust of the running engines at the given pressure.
        public static double ThrustAt(Vessel v, double pressureAtm)
        {
            // Same scaling as EngineStats but at a pressure in atmospheres chosen by the caller,
            // and flamed-out engines are skipped entirely.
            double thrust = 0;
            foreach (Part p in v.parts)
            {
                foreach (PartModule pm in p.Modules)
                {
                    if (pm is ModuleEngines eng && eng.EngineIgnited && eng.isEnabled && !eng.flameout)
                    {
                        double atmCurve = eng.atmosphereCurve.Evaluate((float)pressureAtm);
                        double vacCurve = eng.atmosphereCurve.Evaluate(0f);
                        if (atmCurve <= 0 || vacCurve <= 0) continue;
                        thrust += eng.maxThrust * (eng.thrustPercentage / 100.0) * (atmCurve / vacCurve);
                    }
                }
            }
            return thrust;
        }

        // Burn time from the rocket equation, using the running engines' combined thrust and Isp.
        public static double BurnTime(Vessel v, double deltaV)
        {
            double maxThrust, isp, currentThrust; int burning, flamed;
            EngineStats(v, out maxThrust, out currentThrust, out isp, out burning, out flamed);
            // NaN when there is no usable thrust or Isp.
            if (maxThrust <= 0 || isp <= 0) return double.NaN;
            double ve = isp * G0, m0 = v.totalMass;
            // t = m0·ve/F·(1 − e^(−Δv/ve)), the time at constant thrust to burn the mass the
            // rocket equation needs; with mass and thrust in matching units, m0 10, ve 3000 m/s, F
            // 200 and Δv 1000 m/s give 150 s × 0.283 ≈ 42.5 s.
            return m0 * ve / maxThrust * (1 - Math.Exp(-deltaV / ve));
        }
    }
}
