using System;
using UnityEngine;

namespace AIBridge.Pilot
{
    // A kerbal on EVA can be told to do three things. Each is carried out one physics tick at a
    // time:
    //   Walk  : walk or run to a spot on the ground, within Radius of it
    //   Fly   : jetpack to a part of a ship and hold there
    //   Board : reach a ship's hatch and climb in, by jetpack when it can lift the kerbal,
    //           otherwise on foot and up a ladder
    public sealed class EvaProgram : Program
    {
        public enum Kind { Walk, Fly, Board }

        public Kind Mode;
        public KerbalEVA Eva;

        // Walk
        public double Lat, Lon;
        public string Label = "the target";
        public double Radius = 1.5;
        public double MaxSpeed = 1.5;   // m/s for the jetpack approach
        public bool Run = true;

        // Board
        public Part Goal;
        public double StandOff = 0.5;

        EvaControl ctl;
        bool started;
        bool boarded;
        bool packWasOn;
        float walkSpeedWas;
        double startUT, bestUT, duty;
        double distance;
        double bestDistance = double.MaxValue;
        /// <summary>
        /// -1 means the timer is not running.
        /// </summary>
        double arrivedSince = -1, climbSince = -1, endSince = -1;
        string shipName = "";

        public override string Name
        {
            get { return Mode == Kind.Board ? "boarding " + Label
                : Mode == Kind.Fly ? "jetpack to " + Label : "walking to " + Label; }
        }

        // Climbing in through the hatch moves the kerbal into the ship's vessel. The program then
        // carries on so that it can report being aboard.
        public override bool SurvivesVesselChange(Vessel now)
        {
            // The vessel change to the goal ship counts as boarding. The next Tick then reports
            // it.
            if (Mode == Kind.Board && Goal != null && Goal.vessel == now) { boarded = true; return true; }
            return false;
        }

        void Begin(Vessel v)
        {
            started = true;
            startUT = bestUT = Planetarium.GetUniversalTime();
            ctl = EvaControl.For(Eva);
            walkSpeedWas = Eva.walkSpeed;
            packWasOn = Eva.JetpackDeployed;
            if (Goal != null && Goal.vessel != null) shipName = Goal.vessel.GetDisplayName();
        }

        // The point to head for. If the part has a hatch, that is the hatch, with the outward
        // direction of the hull there. Otherwise it is a point StandOff out from the part,
        // towards the kerbal.
        Vector3d GoalPoint(out Vector3d outward)
        {
            if (Goal.airlock != null)
            {
                // The hatch's forward axis, signed to point away from the part's centre of mass.
                Vector3d up = ((Vector3d)Goal.airlock.forward).normalized;
                Vector3d atHatch = (Vector3d)Goal.airlock.position - (Vector3d)Goal.transform.TransformPoint(Goal.CoMOffset);
                outward = Vector3d.Dot(up, atHatch) >= 0 ? up : -up;
                // The hatch sits more than 0.2 m out and over about 72.5 degrees from that axis.
                // The direction from the centre of mass is then used instead.
                if (atHatch.magnitude > 0.2 && Math.Abs(Vector3d.Dot(up, atHatch.normalized)) < 0.3)
                    outward = atHatch.normalized;
                return (Vector3d)Goal.airlock.position;
            }
            outward = ((Vector3d)Eva.transform.position - (Vector3d)Goal.transform.position).normalized;
            return (Vector3d)Goal.transform.position + outward * StandOff;
        }

        public override void Tick(Autopilot ap, Vessel v)
        {
            double now = Planetarium.GetUniversalTime();
            // In Board mode, a kerbal that is gone after the switch counts as aboard.
            if (boarded || (Mode == Kind.Board && Eva == null)) { Finish("aboard " + shipName); return; }
            // The kerbal is gone, or it is no longer the vessel being controlled
            if (Eva == null || Eva.vessel != v) { Fail("the kerbal is no longer being controlled"); return; }
            // Saves walkSpeed and the jetpack state on the first tick, so OnEnd can restore
            // walkSpeed.
            if (!started) Begin(v);
            if (Eva.isRagdoll || ctl.In(Eva.st_ragdoll, Eva.st_recover))
            {
                // Knocked over: let the game stand the kerbal up, with no jetpack or ladder input.
                ctl.Jet = Vector3d.zero;
                ctl.Climb = 0;
                // Walking 3 m ahead lets the kerbal's own states get it back on its feet.
                ctl.WalkTarget = Eva.transform.position + Eva.transform.forward * 3;
                Phase = "getting back up";
                // Time spent down does not count towards being stuck.
                bestUT = now;
                return;
            }
            // Gives up after 30 minutes of game time.
            double limit = 1800;
            if (now - startUT > limit)
            {
                Fail("gave up after " + (int)(limit / 60) + " minutes, " + Math.Round(distance, 1) + " m away");
                return;
            }
            switch (Mode)
            {
                case Kind.Walk: Walk(v, now); break;
                case Kind.Fly: Fly(v, now, false); break;
                case Kind.Board: Board(v, now); break;
            }
        }

        void Walk(Vessel v, double ut)
        {
            CelestialBody body = v.mainBody;
            if (Eva.OnALadder) { Fail("the kerbal is holding a ladder; let go first"); return; }
            Vector3d up = Guidance.Up(v);
            Vector3d spot = body.GetWorldSurfacePosition(Lat, Lon, v.altitude);
            // Only the horizontal distance counts, since the spot is taken at the kerbal's own
            // altitude.
            Vector3d toGo = Vector3d.Exclude(up, spot - v.CoMD);
            distance = toGo.magnitude;
            Phase = Math.Round(distance, 1) + " m to go (" + ctl.State + ")";
            if (distance <= Radius)
            {
                ctl.Stop();
                if (arrivedSince < 0) arrivedSince = ut;
                // Arrival needs 0.8 s inside Radius, or a surface speed under 0.2 m/s.
                if (ut - arrivedSince > 0.8 || v.srfSpeed < 0.2)
                    Finish("arrived " + Math.Round(distance, 1) + " m from " + Label + " at latitude "
                        + Math.Round(v.latitude, 5) + ", longitude " + Math.Round(v.longitude, 5));
                return;
            }
            arrivedSince = -1;
            // Still in the air: wait to come down
            if (!v.LandedOrSplashed && !ctl.OnGroundAndReady)
            {
                ctl.Stop();
                Phase = "in the air, " + Math.Round(distance, 1) + " m to go";
                // Time in the air does not count towards being stuck.
                bestUT = ut;
                return;
            }
            Eva.walkSpeed = Run ? Eva.runSpeed : walkSpeedWas;
            // The waypoint is always at least 3 m ahead, along the way to the spot.
            ctl.WalkTarget = v.CoMD + toGo.normalized * Math.Max(3, distance);
            if (distance < bestDistance - 0.5) { bestDistance = distance; bestUT = ut; }
            // Each gain must be 0.5 m. Twenty-five seconds without one fails.
            if (ut - bestUT > 25) Fail("stuck " + Math.Round(distance, 1) + " m from " + Label
                + " (something is in the way, or the slope is too steep)");
        }

        bool Fly(Vessel v, double ut, bool forBoarding)
        {
            if (Goal == null || Goal.vessel == null) { Fail("the target is gone"); return false; }
            if (!Eva.HasJetpack) { Fail("this kerbal has no jetpack"); return false; }
            if (Eva.Fuel <= 0.0001) { Fail("the jetpack is out of propellant, " + Math.Round(distance, 1) + " m from " + Label); return false; }
            if (Eva.OnALadder)
            {
                // Lets go of the ladder, then tries again on a later tick.
                Eva.fsm.RunEvent(Eva.On_ladderLetGo);
                return false;
            }
            if (!Eva.JetpackDeployed)
            {
                // Start the jetpack
                if (ctl.In(Eva.st_idle_gr, Eva.st_idle_b_gr, Eva.st_idle_fl)) Eva.ToggleJetpack();
                Phase = "starting the jetpack";
                return false;
            }
            Vector3d outward;
            Vector3d target = GoalPoint(out outward);
            Vector3d myPos = Eva.transform.position;
            Vector3d toGo = target - myPos;
            distance = toGo.magnitude;
            // Near or on the ground, surface velocities and gravity are used. Otherwise orbital
            // velocities are used with no gravity term.
            bool local = v.mainBody != null && (v.LandedOrSplashed || v.radarAltitude < 300 || Goal.vessel.LandedOrSplashed);
            Vector3d relVel;
            Rigidbody bodyA = Eva.part.Rigidbody, bodyB = Goal.Rigidbody;
            if (bodyA != null && bodyB != null)
                relVel = (Vector3d)bodyA.velocity - (Vector3d)bodyB.GetPointVelocity((Vector3)target);
            else relVel = local ? v.srf_velocity - Goal.vessel.srf_velocity : v.obt_velocity - Goal.vessel.obt_velocity;
            // Acceleration per unit of throttle; hovering also has to cancel gravity
            double accel = Eva.linPower / Math.Max(0.01, v.totalMass);
            Vector3d up = Guidance.Up(v);
            double gravity = local ? Guidance.LocalGravity(v) : 0;
            // The jetpack needs 15% more acceleration than local gravity.
            if (local && accel < gravity * 1.15)
            {
                Fail("the jetpack cannot lift a kerbal in " + AIBridge.Api.Places.Name(v.mainBody) + "'s gravity; use a ladder");
                return false;
            }
            Phase = Math.Round(distance, 1) + " m from " + Label + " at " + Math.Round(relVel.magnitude, 2) + " m/s";

            // Done: at the target (or in the hatch) and hardly moving relative to it
            Part hatch = ctl.HatchInReach;
            bool atHatch = hatch != null && hatch.vessel == Goal.vessel;
            // While boarding, Fly never finishes the program; Board does.
            if (!forBoarding && (distance <= Math.Max(0.3, Radius) && relVel.magnitude < 0.15 || atHatch && relVel.magnitude < 0.3))
            {
                ctl.Stop();
                Finish((atHatch ? "at the hatch of " + Goal.vessel.GetDisplayName()
                    : "holding " + Math.Round(distance, 1) + " m from " + Label)
                    + " with " + Math.Round(Eva.Fuel, 2) + " units of jetpack propellant left");
                return true;
            }

            Vector3d aim = toGo;                 // where to go and how fast to close in
            if (Goal.airlock != null)
            {
                // Relative to the hatch: how far out along the hull's outward direction, and how
                // far off to the side. Flying straight at the hatch from beside the hull would run
                // into the ship. So the kerbal backs away when close to the hull, then lines up on
                // the outward axis, then comes straight in.
                Vector3d rel = myPos - target;
                double aboveHatch = Vector3d.Dot(rel, outward);
                Vector3d side = rel - outward * aboveHatch;
                double offsetSide = side.magnitude;
                Vector3d sideDir = offsetSide > 0.05 ? side / offsetSide : Vector3d.Exclude(outward, up).normalized;
                // Below 1 m out from the hull, the kerbal first aims 3 m out and at least 3.5 m to
                // the side.
                if (aboveHatch < 1 && distance > 1)            // too close to the hull: back out and aside
                    aim = target + outward * 3 + sideDir * Math.Max(offsetSide, 3.5) - myPos;
                else if (offsetSide > 0.4 + 0.3 * Math.Max(0, aboveHatch))   // line up over the hatch
                    aim = target + outward * Math.Max(aboveHatch, 2) - myPos;
            }
            // The speed limit is 0.3 per metre plus 0.08, up to MaxSpeed. At 2 m it is 0.68 m/s,
            // and it reaches 1.5 m/s at about 4.7 m.
            double cap = Math.Min(MaxSpeed, 0.3 * Math.Min(distance, aim.magnitude + 0.5) + 0.08);
            Vector3d velocityWanted = aim.normalized * cap;
            // The velocity error is removed over about 1.2 s, with hover thrust added.
            Vector3d need = (velocityWanted - relVel) / 1.2 + up * gravity;   // what to apply, gravity included
            double duty_fraction = need.magnitude / accel;
            // Pulse-width control. The fraction builds up and the pack fires at full power once it
            // reaches 1. A fraction of 0.25 fires one tick in four; 0.03 or less never fires.
            duty = Math.Min(1, duty) + Math.Min(1, duty_fraction);
            if (duty >= 1 && duty_fraction > 0.03) { duty -= 1; ctl.Jet = need.normalized; }
            else ctl.Jet = Vector3d.zero;
            if (distance < bestDistance - 0.2) { bestDistance = distance; bestUT = ut; }
            // Without 0.2 m of progress for 120 s, the approach gives up.
            if (ut - bestUT > 120)
            {
                Fail("not getting closer than " + Math.Round(bestDistance, 1) + " m to " + Label
                    + " (something is in the way of the hatch)");
                return false;
            }
            return distance < 0.8;
        }

        void Board(Vessel v, double ut)
        {
            if (Goal == null || Goal.vessel == null) { Fail("the ship is gone"); return; }
            // Next to a hatch with a seat free: go in
            Part hatch = ctl.HatchInReach;
            // A hatch in reach on the goal ship with a free seat is entered directly.
            if (hatch != null && hatch.vessel == Goal.vessel && hatch.protoModuleCrew.Count < hatch.CrewCapacity)
            {
                ctl.Stop();
                // From here on, the hatch itself is the goal, and SurvivesVesselChange checks its
                // vessel.
                Goal = hatch;
                // Boarding starts only from an idle state. Otherwise the program waits for one.
                if (ctl.In(Eva.st_idle_fl, Eva.st_idle_gr, Eva.st_idle_b_gr, Eva.st_ladder_idle, Eva.st_swim_idle))
                {
                    Phase = "climbing in";
                    Eva.BoardPart(hatch);
                }
                else Phase = "at the hatch (" + ctl.State + ")";
                return;
            }
            // On a ladder: climb towards the hatch
            if (Eva.OnALadder)
            {
                if (climbSince < 0) climbSince = ut;
                bestUT = ut;   // the walk's stuck clock starts again when the kerbal leaves the ladder
                Vector3d toHatch = Goal.airlock != null ? (Vector3d)Goal.airlock.position - (Vector3d)Eva.transform.position : Vector3d.zero;
                ctl.WalkTarget = null;
                ctl.Jet = Vector3d.zero;
                // Climbs up or down depending on whether the hatch lies above or below along the
                // kerbal's up. With no airlock, it climbs up.
                ctl.Climb = Vector3d.Dot(toHatch, Eva.transform.up) >= 0 ? 1 : -1;
                distance = toHatch.magnitude;
                Phase = "on the ladder, " + Math.Round(distance, 1) + " m from the hatch";
                // A ladder may end short of the hatch. Notice when the kerbal stays at its end.
                if (ctl.In(Eva.st_ladder_end_reached)) { if (endSince < 0) endSince = ut; }
                else endSince = -1;
                // Four seconds held at the ladder's end fails.
                if (endSince >= 0 && ut - endSince > 4)
                {
                    Fail("the ladder ends " + Math.Round(distance, 1) + " m short of the hatch; the ship needs a longer ladder (or one more rung next to the hatch)");
                    return;
                }
                if (ut - climbSince > 120) Fail("the ladder does not lead to a hatch with a free seat");
                return;
            }
            climbSince = -1;
            ctl.Climb = 0;
            // This uses a lower height limit than Fly (50 m against 300 m) for deciding against
            // the jetpack.
            bool local = v.LandedOrSplashed || v.radarAltitude < 50;
            double accel = Eva.linPower / Math.Max(0.01, v.totalMass);
            // The jetpack is used off the ground, or when it beats local gravity by 15%.
            bool flyBeats = Eva.HasJetpack && Eva.Fuel > 0.001
                && (!local || accel > Guidance.LocalGravity(v) * 1.15);
            if (flyBeats)
            {
                ctl.WalkTarget = null;
                Fly(v, ut, true);
                return;
            }
            // No jetpack, or one that cannot lift the kerbal: walk there and take a ladder when
            // one is in reach
            if (ctl.LadderInReach && ctl.In(Eva.st_idle_gr, Eva.st_idle_b_gr, Eva.st_idle_fl,
                Eva.st_swim_idle, Eva.st_walk_acd, Eva.st_run_acd))
            {
                ctl.Stop();
                Eva.fsm.RunEvent(Eva.On_ladderGrabStart);
                Phase = "taking hold of the ladder";
                return;
            }
            Vector3d up = Guidance.Up(v);
            Vector3d hatchPos = Goal.airlock != null ? (Vector3d)Goal.airlock.position : (Vector3d)Goal.transform.position;
            Vector3d toGo = Vector3d.Exclude(up, hatchPos - (Vector3d)Eva.transform.position);
            distance = toGo.magnitude;
            double vertical = Vector3d.Dot(hatchPos - (Vector3d)Eva.transform.position, up);
            Phase = "walking to " + shipName + ", " + Math.Round(distance, 1) + " m to go";
            // Runs only while more than 4 m away.
            Eva.walkSpeed = (Run && distance > 4) ? Eva.runSpeed : walkSpeedWas;
            // The waypoint is cleared within 0.3 m of the hatch, in the horizontal.
            ctl.WalkTarget = distance > 0.3 ? (Vector3d)Eva.transform.position + toGo.normalized * 3 : (Vector3d?)null;
            if (distance < bestDistance - 0.3) { bestDistance = distance; bestUT = ut; }
            // Stuck within 2.5 m means the hatch is overhead. Farther out, something is in the
            // way.
            if (ut - bestUT > 20) Fail(distance < 2.5
                ? "the hatch is " + Math.Round(vertical, 1) + " m overhead with no ladder in reach, and the jetpack cannot lift a kerbal here"
                : "stuck " + Math.Round(distance, 1) + " m from " + shipName);
        }

        public override JObj Detail()
        {
            return new JObj().Add("distance_m", Math.Round(distance, 2)).Add("state", ctl != null ? ctl.State : "starting");
        }

        public override void OnEnd(Autopilot ap)
        {
            if (ctl != null) ctl.Stop();
            // walkSpeed is restored only if a positive value was saved.
            if (Eva != null) Eva.walkSpeed = walkSpeedWas > 0 ? walkSpeedWas : Eva.walkSpeed;
        }
    }
}
