using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>
    /// Flies one of our docking ports onto a target port: turns to face it, flies round to the
    /// front of it when needed, lines up at a standoff point on the port's axis and closes in,
    /// backing off and trying again when the approach goes wrong.
    ///
    /// Port axes: the node transform sits at the port face and its forward axis points out of it,
    /// so the approach direction is the NEGATIVE of the target's forward.
    /// </summary>
    public sealed class DockProgram : Program
    {
        public ModuleDockingNode Mine;
        public ModuleDockingNode Theirs;
        public double? Roll;
        public double MaxSpeed = 2.0;
        public double StandoffDistance = 15.0;

        enum State { Align, Clear, Standoff, Approach, Capture }

        State state = State.Align;
        bool started;
        bool rcsWasOn;
        bool sasWasOn;
        bool docked;
        double startUT, lastGoodUT;
        double startMono;
        double axial, lateral, relSpeed, alignError, turnRate;
        bool turnLogged;
        Vector3d checkVelocity, checkCommand;
        Vessel targetVessel;
        string targetName = "the target";
        double alignedSince = -1, captureSince = -1;
        double rcsAccel = 0.2;
        // Clear of the two airframes, so "heading for the port" means heading for open space just
        // outside it rather than into the structure beside it. Sized at launch.
        double clearRadius = 6.0;
        int retries;
        double sign = 1;
        double checkUT = -1;

        public override string Name
        {
            get { return "docking with " + targetName; }
        }

        public static bool IsDocked(ModuleDockingNode n)
        {
            if (n == null || n.state == null) return false;
            // Match anywhere in the state, so a leading prefix does not hide it.
            return n.state.Contains("Docked") || n.state.Contains("PreAttached");
        }

        /// <summary>Stays in charge while our own port is still on the vessel.</summary>
        public override bool SurvivesVesselChange(Vessel now)
        {
            if (Mine != null && Mine.vessel == now) return true;
            return false;
        }

        void Begin(Autopilot ap, Vessel v)
        {
            started = true;
            startUT = lastGoodUT = Planetarium.GetUniversalTime();
            targetVessel = Theirs.vessel;
            targetName = targetVessel.GetDisplayName();
            rcsWasOn = v.ActionGroups[KSPActionGroup.RCS];
            sasWasOn = v.ActionGroups[KSPActionGroup.SAS];
            v.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
            Mine.MakeReferenceTransform();
            try { FlightGlobals.fetch.SetVesselTarget(Theirs, true); } catch { }
            startMono = Monoprop(v);

            // Rough available translation: a quarter of the summed RCS thrust over the vessel's mass.
            double thrust = 0;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    ModuleRCS r = m as ModuleRCS;
                    if (r != null && r.rcsEnabled && r.isEnabled)
                        thrust += r.thrusterPower * Math.Max(1, r.thrusterTransforms.Count) / 4.0;
                }
            // Example: one enabled block with thrusterPower 1 and four nozzles adds 1; on a 5 t
            // vessel that gives 0.2 m/s². The result is held between 0.02 and 3.0 so later
            // divisions and speed limits stay finite.
            rcsAccel = OrbitMath.Clamp(thrust / Math.Max(0.01, v.totalMass), 0.02, 3.0);

            // How far each vessel reaches out from its port.
            double theirs = 0, mine = 0;
            foreach (Part p in targetVessel.parts)
                theirs = Math.Max(theirs, (p.transform.position - Theirs.nodeTransform.position).magnitude);
            foreach (Part p in v.parts)
                mine = Math.Max(mine, (p.transform.position - Mine.nodeTransform.position).magnitude);
            // Example: target parts reach 10 m from its port and ours reach 5 m, giving 6 + 3 + 4
            // = 13 m, held between 5 and 80 m.
            clearRadius = OrbitMath.Clamp(theirs * 0.6 + mine * 0.6 + 4.0, 5.0, 80.0);
            // Put the point in front of the port at least that range out, so a long ship still has
            // room to line up. Capped at 40 m.
            StandoffDistance = Math.Max(StandoffDistance,
                Math.Min(40.0, mine * 0.5 + 8.0));
        }

        /// <summary>Sum of the monopropellant the vessel holds.</summary>
        static double Monoprop(Vessel v)
        {
            double m = 0;
            foreach (Part p in v.parts)
                foreach (PartResource r in p.Resources)
                    if (r.resourceName == "MonoPropellant" && r.flowState) m += r.amount;
            return m;
        }

        public override void Tick(Autopilot ap, Vessel v)
        {
            double ut = Planetarium.GetUniversalTime();
            if (Mine == null || Mine.part == null || Theirs == null || Theirs.part == null)
            { Fail("a docking port was lost"); return; }

            // Checked before Begin, so a port that is already docked finishes at once without
            // starting the approach.
            if ((IsDocked(Mine) && Mine.otherNode != null) || docked)
            { Finish("docked with " + targetName + "; the combined vessel has " +
                     v.parts.Count + " parts" + UsedNote(v)); return; }

            if (!started) Begin(ap, v);

            if (Theirs.vessel == null || Theirs.vessel == v)
            {
                // Once the ports join, the target port belongs to our own vessel.
                if (Theirs.vessel == v) { Finish("docked with " + targetName + "; the combined vessel has " + v.parts.Count + " parts" + UsedNote(v)); return; }
                Fail("the target vessel is gone");
                return;
            }
            if (!v.IsControllable) { Fail("lost control of the vessel"); return; }
            targetVessel = Theirs.vessel;

            Transform mine = Mine.nodeTransform, theirs = Theirs.nodeTransform;
            Vector3d fwd = theirs.forward;        // the approach heads back along this
            Vector3d gap = (Vector3d)mine.position - (Vector3d)theirs.position;
            // Positive when our port is out in front of the target port, along its forward axis;
            // negative once we are behind its face.
            axial = Vector3d.Dot(gap, fwd);
            Vector3d offset = gap - fwd * axial;
            lateral = offset.magnitude;
            double range = gap.magnitude;

            Vector3d rel = v.obt_velocity - targetVessel.obt_velocity;
            turnRate = targetVessel.angularVelocity.magnitude * 180.0 / Math.PI;
            Rigidbody tb = Theirs.part.Rigidbody, mb = Mine.part.Rigidbody;
            if (tb != null && mb != null)
            {
                // Orbital velocity carries no rotation term, so a turning target moves its port in
                // ways it does not show. Blend towards the port's own motion as it comes into range.
                Vector3d portRel = (Vector3d)mb.GetPointVelocity(mine.position) - (Vector3d)tb.GetPointVelocity(mine.position);
                // Example: 90 m or more out gives 0 (orbital velocity only), 67.5 m gives 0.5, and
                // 45 m or less uses only the port point velocities.
                double pull = OrbitMath.Clamp((90.0 - range) / 45.0, 0.0, 1.0);
                rel = rel * (1.0 - pull) + portRel * pull;
            }
            relSpeed = rel.magnitude;
            // 0° when our port's outward axis points straight back into the target port.
            alignError = Vector3d.Angle(mine.forward, -fwd);

            if (turnRate > 12.0)
            {
                Fail("the target is tumbling at " + Math.Round(turnRate) +
                     "° per second, too fast to follow; steady it first (switch to it and turn SAS on)");
                return;
            }
            if (turnRate > 0.3 && !turnLogged)
            {
                turnLogged = true;
                ap.Log.Add("the target is turning at " + Math.Round(turnRate, 1) + "° per second; following it round");
            }

            // Once the ports are pulling together, hands off: no translation, no attitude hold, SAS off.
            if (Mine.state != null && Mine.state.Contains("Acquire"))
            {
                if (captureSince < 0) { captureSince = ut; ap.Log.Add("docking ports are pulling together"); }
                state = State.Capture;
                Phase = "ports engaged, pulling together";
                ap.Translation = Vector3d.zero;
                ap.SetAttitude(AttitudeMode.Off);
                v.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
                // captureSince is cleared first, so the next capture restarts its 25 s count.
                if (ut - captureSince > 25.0)
                {
                    captureSince = -1;
                    Retreat(ap, "the ports held on for 25 s without docking");
                }
                return;
            }
            if (state == State.Capture)
            {
                // The pull-together ended without docking: back to a closing approach.
                state = State.Approach;
                captureSince = -1;
            }

            if (range > 2500.0)
            { Fail("the target is " + Math.Round(range) + " m away; rendezvous first (get within " +
                   "2 km, ideally 200 m, at low relative speed)"); return; }

            if (ut - startUT > 1500.0)
            { Fail("no docking after 25 minutes; " + Describe()); return; }

            // Needs startMono above zero, so a vessel that began with no monopropellant is not
            // stopped by this check.
            if (Monoprop(v) <= 0.001 && startMono > 0)
            { Fail("out of monopropellant " + Math.Round(range, 1) + " m from the port"); return; }

            // Begin made our port the control reference, so this points our port's axis back along
            // the target's.
            ap.FixedDirection = -fwd;
            ap.SetAttitude(AttitudeMode.Fixed);
            if (Roll.HasValue || turnRate > 0.3)
            {
                ap.RollFrom = (Vector3d)mine.up;
                // Lines our port's up with the target's up, turned by Roll degrees about the
                // approach axis; 0 when no roll is given.
                ap.RollToward = (QuaternionD.AngleAxis(Roll ?? 0, fwd) * (Vector3d)theirs.up);
            }
            else ap.RollFrom = ap.RollToward = null;

            bool aligned = alignError < 6.0;
            // alignedSince resets on any tick past 6°, so Align needs 1.5 s of unbroken alignment.
            if (aligned) { if (alignedSince < 0) alignedSince = ut; }
            else alignedSince = -1;

            // Speed limit for the repositioning legs: faster when far out, within what the RCS can stop.
            double cruise = range > 60.0
                ? OrbitMath.Clamp(Math.Sqrt(0.8 * rcsAccel * (range - 40.0)), MaxSpeed, 8.0)
                : OrbitMath.Clamp(range / 40.0, 0.25, MaxSpeed);
            // Unit direction from the port's axis out to our port.
            Vector3d side = lateral > 0.05 ? offset / lateral : Vector3d.Exclude(fwd, theirs.up).normalized;

            Vector3d target;
            switch (state)
            {
                case State.Align:
                    Phase = "turning to face the port, " + Math.Round(alignError) + "° off, " + Math.Round(range, 1) + " m away";
                    target = Vector3d.zero;
                    if (alignedSince >= 0 && ut - alignedSince > 1.5)
                        state = axial > 3.0 && lateral < Math.Max(1.5, 0.25 * axial)
                            ? State.Approach : State.Clear;
                    break;
                case State.Clear:
                    // Falls through so the Standoff leg is flown on this same tick.
                    if (axial >= StandoffDistance * 0.8) { state = State.Standoff; goto case State.Standoff; }
                    // Inside clearRadius sideways, first move straight out to clearRadius + 3 m at
                    // the current depth; once outside, move forward to standoff depth keeping the
                    // sideways distance.
                    Vector3d clearTarget = lateral < clearRadius
                        ? fwd * axial + side * (clearRadius + 3.0)
                        : fwd * StandoffDistance + side * lateral;
                    Phase = "flying round to the front of the port, " + Math.Round(range, 1) + " m away";
                    target = Toward(clearTarget - gap, cruise);
                    break;
                case State.Standoff:
                    Vector3d toStandoff = fwd * StandoffDistance - gap;
                    Phase = "lining up " + Math.Round(StandoffDistance) + " m in front of the port, " + Math.Round(toStandoff.magnitude, 1) + " m to go";
                    target = Toward(toStandoff, cruise);
                    // Level with or behind the port face and off to the side: go round again
                    // rather than cut across the structure.
                    if (axial < 2.0 && lateral > 2.0) state = State.Clear;
                    else if ((toStandoff.magnitude < 1.5 || (lateral < 1.2 && axial > 2.0 && axial < StandoffDistance + 4.0))
                             && relSpeed < 0.3 && aligned)
                        state = State.Approach;
                    break;
                case State.Approach:
                default:
                    Phase = "closing in, " + Math.Round(axial, 2) + " m out, " +
                            Math.Round(lateral, 2) + " m off the line, " + Math.Round(relSpeed, 2) + " m/s";
                    // Example: 15 m out allows up to 1.0 m/s (or MaxSpeed if lower), 3 m out 0.2
                    // m/s, and never under 0.07 m/s.
                    double cap = OrbitMath.Clamp(axial / 15.0, 0.07, Math.Min(1.0, MaxSpeed));
                    // Barely closing unless lined up.
                    if (!aligned || lateral > 0.25 + 0.06 * Math.Max(0.0, axial)) cap = Math.Min(cap, 0.03);
                    // Pulls back towards the axis at 0.3 m/s per metre off, never faster than 0.4
                    // m/s.
                    Vector3d damp = -offset * 0.3;
                    if (damp.magnitude > 0.4) damp = damp.normalized * 0.4;
                    target = -fwd * cap + damp;

                    // Backs off once past the port face, or when close in and too far off: at 2 m
                    // out, more than 1.6 m.
                    if (axial < -0.3 || (axial < 4.0 && lateral > 1.0 + 0.3 * Math.Max(0.0, axial)))
                        Retreat(ap, "came in " + Math.Round(lateral, 1) + " m off the line");
                    break;
            }

            Vector3d delta = target - rel;
            // Scaled by 1.5 × rcsAccel. Errors under 0.015 m/s are ignored, smaller pushes are
            // raised to 0.2 so the thrusters still fire, and the whole is capped at 1.
            Vector3d errorDir = delta / (rcsAccel * 1.5);
            if (delta.magnitude < 0.015)
                errorDir = Vector3d.zero;
            else if (errorDir.magnitude < 0.2)
                errorDir = errorDir.normalized * 0.2;
            if (errorDir.magnitude > 1.0) errorDir = errorDir.normalized;
            ap.Translation = errorDir * sign;

            // Only hard pushes are tested. After 2 s the velocity change along the command must
            // not fall below -0.3 × rcsAccel, or every later command is reversed.
            if (errorDir.magnitude > 0.5)
            {
                if (checkUT < 0) { checkUT = ut; checkVelocity = rel; checkCommand = errorDir.normalized; }
                else if (ut - checkUT > 2.0)
                {
                    // Directions are not taken on trust: a hard push that moves us the other way flips them.
                    if (Vector3d.Dot(rel - checkVelocity, checkCommand) < -0.3 * rcsAccel)
                    { sign = -sign; ap.Log.Add("RCS pushes the opposite way on this vessel; reversed the commands"); }
                    checkUT = -1;
                }
            }
            else checkUT = -1;
        }

        /// <summary>Velocity towards a point, slowing as it gets close.</summary>
        static Vector3d Toward(Vector3d gap, double speedCap)
        {
            double dist = gap.magnitude;
            if (dist < 0.05) return Vector3d.zero;
            // Example: 10 m away gives min(cap, 1.23) m/s; within 5 cm the point counts as
            // reached.
            return gap / dist * Math.Min(speedCap, dist * 0.12 + 0.03);
        }

        void Retreat(Autopilot ap, string why)
        {
            retries++;
            // The fifth retreat ends the program, so there are at most five attempts in all.
            if (retries > 4) { Fail("could not line up after " + retries + " tries; " + Describe()); return; }
            ap.Log.Add("backing off to line up again: " + why);
            state = State.Standoff;
        }

        string Describe()
        {
            return Math.Round(axial, 1) + " m out along the port's axis, " + Math.Round(lateral, 1) +
                " m off it, " + Math.Round(relSpeed, 2) + " m/s relative, " + Math.Round(alignError) + "° misaligned";
        }

        string UsedNote(Vessel v)
        {
            double used = startMono - Monoprop(v);
            return used > 0.01 ? "; used " + Math.Round(used, 1) + " units of monopropellant" : "";
        }

        public override JObj Detail()
        {
            return new JObj()
                .Add("along_axis_m", Math.Round(axial, 2))
                .Add("off_axis_m", Math.Round(lateral, 2))
                .Add("relative_speed", Math.Round(relSpeed, 3))
                .Add("misaligned_deg", Math.Round(alignError, 1))
                .Add("target_turning_deg_s", Math.Round(turnRate, 2))
                .Add("attempt", retries + 1);
        }

        public override void OnEnd(Autopilot ap)
        {
            ap.Translation = null;
            ap.RollFrom = ap.RollToward = null;
            ap.SetAttitude(AttitudeMode.Off);
            // Acts on the active vessel at the end, which after docking is the combined one.
            Vessel v = FlightGlobals.ActiveVessel;
            // Released on ending, whatever the reason, so a failed dock does not leave RCS on.
            if (v != null && !rcsWasOn) v.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
            if (v != null && sasWasOn) v.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
        }
    }
}
