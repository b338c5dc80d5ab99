/*
 * Serves the single asynchronous "eva" call, which reports on a kerbal outside a vessel or moves
 * him. Eva normalises the action name and first handles status, start and stop, which work
 * whatever the active vessel is. Every other action needs the active vessel to be an EVA kerbal.
 * Short actions fire a KerbalEVA state-machine event or a toggle, wait briefly, then report. Walk,
 * fly and board build an EvaProgram, hand it to Autopilot and return at once with a snapshot from
 * Status. FreeSeat, ResolveSpot, ResolveShip and PickPart choose targets, and Register must run
 * first because start and flag call host.Note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AIBridge.Pilot;
using UnityEngine;

namespace AIBridge.Api
{
    // Getting a kerbal out of a capsule and moving him around on foot or with his jetpack.
    public static class EvaApi
    {
        /// <summary>
        /// Set by Register and used only for the Note messages in start and flag; it stays null
        /// until Register runs.
        /// </summary>
        private static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            host = h;

            // The long string is passed as the call's description and lists the main action names.
            // Eva also accepts aliases such as exit, jet, letgo or plant_flag.
            Rpc.Async("eva", "Extra-vehicular activity. params: {action: status|start|walk|fly|board|let_go|"
                + "get_up|jump|jetpack|flag|stop, kerbal, part, lat, lon, target, heading, distance_m, "
                + "radius_m, run, on, name, speed}",
                Eva);
        }

        /// <summary>
        /// Returns null for a null vessel as well as a vessel that is not on EVA. The module is
        /// looked up on the root part, which for an EVA vessel is the kerbal.
        /// </summary>
        private static KerbalEVA Kerbal(Vessel v)
        {
            return v != null && v.isEVA ? v.rootPart.FindModuleImplementing<KerbalEVA>() : null;
        }

        /// <summary>
        /// Throws instead of returning null, so every action handled after the first switch in Eva
        /// can use the kerbal without checking.
        /// </summary>
        private static KerbalEVA RequireKerbal()
        {
            KerbalEVA eva = Kerbal(FlightApi.Active());
            if (eva == null) {
                throw new ApiException("The vessel being flown is not a kerbal on EVA. Use action start to "
                    + "send one out, or switch_vessel to one already outside.");
            }
            return eva;
        }

        /// <summary>
        /// Builds one of two shapes. A vessel not on EVA gives its crew and any loaded EVA kerbals.
        /// A kerbal gives his position, state, jetpack, reachable hatch or ladder, nearby vessels
        /// and autopilot program. Many keys appear only when they apply, so callers must treat a
        /// missing key as not applicable.
        /// </summary>
        private static JObj Status(Vessel v)
        {
            JObj o = new JObj();
            KerbalEVA eva = Kerbal(v);
            if (eva == null) {
                o.Add("on_eva", false);
                List<object> crew = new List<object>();
                foreach (ProtoCrewMember c in v.GetVesselCrew()) {
                    crew.Add(c.name + " (" + c.experienceTrait.Title + ")");
                }
                o.Add("crew_aboard", crew);
                List<object> outside = new List<object>();
                // Only loaded EVA vessels are listed; v is not on EVA in this branch, so it never
                // lists itself.
                foreach (Vessel w in FlightGlobals.Vessels) {
                    if (w != null && w.isEVA && w.loaded) {
                        outside.Add(new JObj()
                            .Add("name", w.GetDisplayName())
                            .Add("id", w.persistentId)
                            .Add("distance_m", Math.Round((w.GetWorldPos3D() - v.GetWorldPos3D()).magnitude, 1)));
                    }
                }
                if (outside.Count > 0) {
                    o.Add("kerbals_outside", outside);
                }
                return o;
            }
            EvaControl ctl = EvaControl.For(eva);
            o.Add("on_eva", true);
            o.Add("kerbal", v.GetDisplayName());
            o.Add("doing", ctl.State);
            o.Add("body", Places.Name(v.mainBody));
            o.Add("situation", v.situation.ToString());
            o.Add("lat", Math.Round(v.latitude, 6)).Add("lon", Math.Round(v.longitude, 6));
            // Facing and speed appear when landed or splashed, or below 5000 m of radar altitude;
            // the height line below depends on altitude alone.
            if (v.LandedOrSplashed || v.radarAltitude < 5000) {
                o.Add("facing", Math.Round(Facing(v, eva)));
            }
            if (v.radarAltitude < 5000) {
                o.Add("height_above_ground_m", Math.Round(v.radarAltitude, 1));
            }
            if (v.LandedOrSplashed || v.radarAltitude < 5000) {
                o.Add("speed", Math.Round(v.srfSpeed, 2));
            }
            o.Add("on_ladder", eva.OnALadder);

            // Suit acceleration is linPower over total mass, with the mass floored at 0.01 so a
            // zero mass cannot divide by zero.
            double accel = eva.linPower / Math.Max(0.01, v.totalMass);
            double gLocal = Guidance.LocalGravity(v);
            JObj jp = new JObj().Add("fitted", eva.HasJetpack);
            if (eva.HasJetpack) {
                jp.Add("on", eva.JetpackDeployed)
                  .Add("propellant", Math.Round(eva.Fuel, 2) + "/" + Math.Round(eva.FuelCapacity, 2));
                // can_lift_here appears only near the ground. It needs 15% more than local
                // gravity: with gLocal 9.81 the acceleration must exceed 11.28.
                if (v.LandedOrSplashed || v.radarAltitude < 2000) {
                    // Thrust to spare over local gravity.
                    jp.Add("can_lift_here", accel > gLocal * 1.15);
                }
            }
            o.Add("jetpack", jp);

            Part hatch = ctl.HatchInReach;
            if (hatch != null) {
                o.Add("hatch_in_reach", hatch.partInfo.title + " of " + hatch.vessel.GetDisplayName());
            }
            if (ctl.LadderInReach && !eva.OnALadder) {
                o.Add("ladder_in_reach", true);
            }

            List<object> near = new List<object>();
            foreach (Vessel w in FlightGlobals.Vessels) {
                // Skips the kerbal himself, unloaded vessels, space objects and debris; flags and
                // other kerbals on EVA are still listed.
                if (w == null || w == v || !w.loaded || w.vesselType == VesselType.SpaceObject
                        || w.vesselType == VesselType.Debris) {
                    continue;
                }
                double d = (w.GetWorldPos3D() - v.GetWorldPos3D()).magnitude;
                // Vessels more than 2500 m away, measured between world positions, are left out.
                if (d > 2500) {
                    continue;
                }
                JObj row = new JObj()
                    .Add("name", w.GetDisplayName()).Add("id", w.persistentId)
                    .Add("type", w.vesselType.ToString().ToLowerInvariant())
                    .Add("distance_m", Math.Round(d, 1));
                // Relative orbital speed is given only off the ground, and a compass bearing only
                // when both vessels are landed or splashed.
                if (!v.LandedOrSplashed) {
                    row.Add("relative_speed", Math.Round((v.obt_velocity - w.obt_velocity).magnitude, 2));
                }
                if (v.LandedOrSplashed && w.LandedOrSplashed) {
                    row.Add("bearing", Math.Round(SurfaceApi.Bearing(v.latitude, v.longitude,
                        w.latitude, w.longitude)));
                }
                // Measured from the kerbal's own transform. A vessel that has crew capacity but no
                // part with a free seat behind an airlock shows seats as full.
                Part seat = FreeSeat(w, eva.transform.position);
                if (seat != null && seat.airlock != null) {
                    row.Add("nearest_hatch_m", Math.Round(
                        (seat.airlock.position - eva.transform.position).magnitude, 1));
                } else if (w.GetCrewCapacity() > 0) {
                    row.Add("seats", "full");
                }
                near.Add(row);
            }
            if (near.Count > 0) {
                o.Add("nearby", near);
            }

            // A running program is shown as name and phase; otherwise any last_program from the
            // autopilot status is copied through.
            JObj ap = Autopilot.I.Status();
            if (Autopilot.I.Program != null) {
                o.Add("program", Autopilot.I.Program.Name + ": " + Autopilot.I.Program.Phase);
            } else if (ap["last_program"] != null) {
                o.Add("last_program", ap["last_program"]);
            }
            return o;
        }

        // Heading the suit points, 0 = north.
        private static double Facing(Vessel v, KerbalEVA eva)
        {
            // Builds a local frame from three vectors: up points from the body towards the centre
            // of mass, east is up crossed with the body's spin axis, and north is east crossed
            // with up.
            Vector3d up = FlightGlobals.getUpAxis(v.mainBody, v.CoMD);
            Vector3d east = Vector3d.Cross(up, v.mainBody.transform.up).normalized;
            Vector3d north = Vector3d.Cross(east, up);
            Vector3d f = eva.transform.forward;
            // Atan2 of the east and north components gives a heading clockwise from north. A
            // forward vector pointing due east gives atan2(1, 0) = 90.
            double deg = Math.Atan2(Vector3d.Dot(f, east), Vector3d.Dot(f, north)) * 180d / Math.PI;
            // Moves negative angles into 0..360, so -90 becomes 270.
            return deg < 0 ? deg + 360 : deg;
        }

        // The part with a free seat behind the nearest airlock, or null.
        private static Part FreeSeat(Vessel ship, Vector3 from)
        {
            // Compares squared distances because only their order matters. On a tie the earlier
            // part in ship.parts wins.
            Part best = null;
            float bestD = float.MaxValue;
            foreach (Part p in ship.parts) {
                // Skips parts that have no seats, are full, or have no airlock transform.
                if (p.CrewCapacity <= 0 || p.protoModuleCrew.Count >= p.CrewCapacity || p.airlock == null) {
                    continue;
                }
                float d = (p.airlock.position - from).sqrMagnitude;
                if (d < bestD) {
                    bestD = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Runs as a coroutine, so the waits below span frames. Each path either sets c.Result or
        /// throws an ApiException.
        /// </summary>
        private static IEnumerator Eva(Call c)
        {
            Args a = c.Args;
            Vessel v = FlightApi.Active();
            // A missing action means status. Case, hyphens and spaces are normalised, so "Let-Go"
            // becomes "let_go" and "plant flag" becomes "plant_flag".
            string action = (a.Str("action") ?? "status").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");

            // This switch holds the actions that work from a crewed vessel. Any other action falls
            // to default and then goes on to the kerbal-only switch below.
            switch (action) {
                case "status":
                    c.Result = Status(v);
                    yield break;
                case "start":
                case "exit":
                case "go_out":
                case "go_eva": {
                    if (v.isEVA) {
                        throw new ApiException(v.GetDisplayName() + " is already outside.");
                    }
                    if (FlightEVA.fetch == null) {
                        throw new ApiException("EVA is not available right now.");
                    }
                    if (HighLogic.CurrentGame != null && !HighLogic.CurrentGame.Parameters.Flight.CanEVA) {
                        throw new ApiException("This save does not allow EVA.");
                    }
                    string who = a.Str("kerbal");
                    ProtoCrewMember kerbal = null;
                    Part seatPart = null;
                    // A non-empty kerbal name matches as a case-insensitive substring. The first
                    // match is taken and is replaced only when it sits in a part without an
                    // airlock and a later match sits in one with an airlock. Crew A in a part
                    // without a hatch and crew B in a pod with one gives B.
                    foreach (Part p in v.parts) {
                        foreach (ProtoCrewMember m in p.protoModuleCrew) {
                            if (!string.IsNullOrEmpty(who)
                                    && m.name.IndexOf(who, StringComparison.OrdinalIgnoreCase) < 0) {
                                continue;
                            }
                            // Prefer a kerbal sitting behind a hatch.
                            if (kerbal == null || seatPart != null && seatPart.airlock == null && p.airlock != null) {
                                kerbal = m;
                                seatPart = p;
                            }
                        }
                    }
                    if (kerbal == null) {
                        throw new ApiException(string.IsNullOrEmpty(who)
                            ? "Nobody is aboard this vessel."
                            : "No kerbal named '" + who + "' is aboard.");
                    }
                    // A kerbal is picked even when no match has a hatch, so this check is what
                    // reports that case.
                    if (seatPart.airlock == null) {
                        throw new ApiException(kerbal.name + " is in " + seatPart.partInfo.title
                            + ", which has no hatch.");
                    }
                    // Releases the autopilot before spawning, because spawning switches the active
                    // vessel to the kerbal.
                    Autopilot.I.Release("a kerbal is going outside");
                    host.Note(kerbal.name + " is going on EVA");
                    // The name is captured now because v stops being the active vessel after the
                    // spawn.
                    string left = v.GetDisplayName();
                    // A null result from spawnEVA is reported as a blocked hatch.
                    if (FlightEVA.fetch.spawnEVA(kerbal, seatPart, seatPart.airlock, true) == null) {
                        throw new ApiException("The hatch is blocked, so " + kerbal.name + " cannot get out.");
                    }
                    // Polls every frame for up to 8 s of real time until the active vessel is an
                    // unpacked EVA kerbal, then waits one second more. If the deadline passes, it
                    // still reports the status of whatever vessel is active.
                    float deadline = Time.realtimeSinceStartup + 8;
                    while (Time.realtimeSinceStartup < deadline
                            && (FlightGlobals.ActiveVessel == null || !FlightGlobals.ActiveVessel.isEVA
                                || FlightGlobals.ActiveVessel.packed)) {
                        yield return null;
                    }
                    yield return new WaitSec(1f);
                    JObj so = Status(FlightGlobals.ActiveVessel);
                    so.Add("left", left);
                    c.Result = so;
                    yield break;
                }
                case "stop":
                    // Stop also works when nobody is on EVA. It ends the autopilot program and
                    // every EvaControl before reporting.
                    Autopilot.I.Release("EVA movement stopped");
                    EvaControl.ReleaseAll();
                    c.Result = Status(v);
                    yield break;
                default:
                    break;
            }

            // From here the active vessel must be a kerbal, so v, fetched at the top, refers to
            // the same kerbal.
            KerbalEVA eva = RequireKerbal();
            EvaControl ctl = EvaControl.For(eva);

            switch (action) {
                case "let_go":
                case "letgo":
                case "release_ladder":
                    if (!eva.OnALadder) {
                        throw new ApiException("The kerbal is not holding a ladder (" + ctl.State + ").");
                    }
                    Autopilot.I.Release("letting go of the ladder");
                    // Fires the let-go event on the suit's state machine and waits 0.8 s. The
                    // break leads to the final status report.
                    eva.fsm.RunEvent(eva.On_ladderLetGo);
                    yield return new WaitSec(0.8f);
                    break;

                case "get_up":
                case "stand":
                case "recover":
                    // Does nothing unless he is ragdolled, so a standing kerbal simply gets his
                    // status back.
                    if (eva.isRagdoll || ctl.In(eva.st_ragdoll)) {
                        // Keep pressing forward until he is back on his feet.
                        float deadline = Time.realtimeSinceStartup + 6;
                        while (Time.realtimeSinceStartup < deadline
                                && (eva.isRagdoll || ctl.In(eva.st_ragdoll, eva.st_recover))) {
                            // Resets the walk target to 3 m ahead of his current facing on every
                            // frame, for up to 6 s, while he is ragdolled or recovering. After
                            // that Stop clears it.
                            ctl.WalkTarget = (Vector3d)eva.transform.position
                                + (Vector3d)eva.transform.forward * 3;
                            yield return null;
                        }
                        ctl.Stop();
                        yield return new WaitSec(0.5f);
                    }
                    break;

                case "jump":
                    // Jumping is allowed only from the ground idle, walk, run and bound states
                    // listed here.
                    if (!ctl.In(eva.st_idle_gr, eva.st_idle_b_gr, eva.st_walk_acd, eva.st_walk_fps,
                            eva.st_run_acd, eva.st_run_fps, eva.st_bound_gr_acd, eva.st_bound_gr_fps)) {
                        throw new ApiException("The kerbal can only jump while standing or walking on the "
                            + "ground (" + ctl.State + ").");
                    }
                    eva.fsm.RunEvent(eva.On_jump_start);
                    yield return new WaitSec(0.8f);
                    break;

                case "jetpack":
                case "pack":
                    if (!eva.HasJetpack) {
                        throw new ApiException("This kerbal has no jetpack.");
                    }
                    // The on flag defaults to the opposite of the current state, so leaving it out
                    // toggles. Asking for the state he is already in does nothing. Deployed with
                    // on omitted gives false, which differs from true, so the pack is switched
                    // off.
                    if (a.Bool("on", !eva.JetpackDeployed) == eva.JetpackDeployed) {
                        break;
                    }
                    // The state check comes after the no-op test, so a request that changes
                    // nothing never fails on state.
                    if (!ctl.In(eva.st_idle_gr, eva.st_idle_b_gr, eva.st_idle_fl)) {
                        throw new ApiException("The jetpack can only be switched while standing still or "
                            + "floating free (" + ctl.State + ").");
                    }
                    eva.ToggleJetpack();
                    yield return new WaitSec(1.0f);
                    break;

                case "walk":
                case "move":
                case "run":
                case "go": {
                    // Accepts a landed or splashed vessel, or the controller's own on-ground test
                    // when the vessel's situation lags behind.
                    if (!(v.LandedOrSplashed || ctl.OnGroundAndReady)) {
                        throw new ApiException("The kerbal is not on the ground (" + ctl.State
                            + "). In space use action fly.");
                    }
                    if (eva.OnALadder) {
                        throw new ApiException("The kerbal is holding a ladder; use action let_go first.");
                    }
                    SurfaceApi.Spot to = ResolveSpot(a, v);
                    // Radius defaults to 4 m when a target vessel is given and 1.5 m otherwise,
                    // clamped to 0.5..200, so 0.1 becomes 0.5. Run defaults to true for every
                    // alias except walk, so go, move and run all run.
                    EvaProgram walk = new EvaProgram {
                        Mode = EvaProgram.Kind.Walk, Eva = eva,
                        Lat = to.Lat, Lon = to.Lon, Label = to.Label,
                        Radius = OrbitMath.Clamp(a.Num("radius_m", a.Has("target") ? 4 : 1.5), 0.5, 200),
                        Run = a.Bool("run", action != "walk")
                    };
                    // The program runs after this call returns. The distance reported is the
                    // ground distance when the walk starts.
                    Autopilot.I.Start(walk);
                    JObj wo = Status(v);
                    wo.Add("distance_m", Math.Round(SurfaceApi.GroundDistance(v.mainBody, v.latitude,
                        v.longitude, to.Lat, to.Lon), 1));
                    c.Result = wo;
                    yield break;
                }

                case "fly":
                case "jet": {
                    // Fly does not check the situation and needs no free seat on the target.
                    Vessel target = ResolveShip(a, v, false);
                    Part goal = PickPart(target, a.Str("part"), eva.transform.position);
                    // Radius is clamped to 0.3..50 with a default of 1. StandOff comes from
                    // distance_m, clamped to 0.3..200 with a default of 1.5. MaxSpeed comes from
                    // speed, clamped to 0.2..6 with a default of 1.5.
                    EvaProgram fly = new EvaProgram {
                        Mode = EvaProgram.Kind.Fly, Eva = eva,
                        Goal = goal,
                        Label = (goal.airlock != null ? "the hatch of " : "") + target.GetDisplayName(),
                        Radius = OrbitMath.Clamp(a.Num("radius_m", 1), 0.3, 50),
                        StandOff = OrbitMath.Clamp(a.Num("distance_m", 1.5), 0.3, 200),
                        MaxSpeed = OrbitMath.Clamp(a.Num("speed", 1.5), 0.2, 6)
                    };
                    Autopilot.I.Start(fly);
                    c.Result = Status(v);
                    yield break;
                }

                case "board":
                case "get_in":
                case "enter": {
                    // A named target is not checked for seats inside ResolveShip, so the FreeSeat
                    // check below reports that case.
                    Vessel target = ResolveShip(a, v, true);
                    Part seat = FreeSeat(target, eva.transform.position);
                    if (seat == null) {
                        throw new ApiException("'" + target.GetDisplayName() + "' has no free seat behind "
                            + "a hatch.");
                    }
                    EvaProgram board = new EvaProgram {
                        Mode = EvaProgram.Kind.Board, Eva = eva, Goal = seat, Label = target.GetDisplayName(),
                        MaxSpeed = OrbitMath.Clamp(a.Num("speed", 1.5), 0.2, 6)
                    };
                    Autopilot.I.Start(board);
                    c.Result = Status(v);
                    yield break;
                }

                case "flag":
                case "plant_flag": {
                    // Planting needs him standing idle on the ground and holding at least one flag
                    // item.
                    if (!ctl.In(eva.st_idle_gr, eva.st_idle_b_gr)) {
                        throw new ApiException("A flag can only be planted while standing still on the "
                            + "ground (" + ctl.State + ").");
                    }
                    if (eva.flagItems <= 0) {
                        throw new ApiException("This kerbal has no flag left to plant.");
                    }
                    Autopilot.I.Release("planting a flag");
                    // Flags are counted before planting, so a new flag vessel shows up as a rise
                    // in the count.
                    int flagsBefore = CountFlags();
                    eva.PlantFlag();
                    host.Note(v.GetDisplayName() + " is planting a flag");
                    // Wait for the new flag and its naming dialog, then fill in name and plaque and confirm.
                    float deadline = Time.realtimeSinceStartup + 25;
                    string flagName = a.Str("name"), plaque = a.Str("plaque");
                    bool named = false;
                    // Checks every 0.5 s for up to 25 s. It acts only once the flag count has
                    // risen and a dialog is open, then fills the two text fields, passing null for
                    // any value not given.
                    while (Time.realtimeSinceStartup < deadline && !named) {
                        yield return new WaitSec(0.5f);
                        if (CountFlags() <= flagsBefore || DialogApi.Titles().Count == 0) {
                            continue;
                        }
                        yield return new WaitSec(0.5f);
                        DialogApi.FillText(null, new List<string> {
                            string.IsNullOrEmpty(flagName) ? null : flagName,
                            string.IsNullOrEmpty(plaque) ? null : plaque
                        });
                        yield return null;
                        // Pressing OK ends the loop. An ApiException leaves named false, so the
                        // next pass tries again until the deadline.
                        try {
                            DialogApi.Press(null, "OK");
                            named = true;
                        } catch (ApiException) {
                            // No OK on this window: it is not the flag dialog.
                        }
                    }
                    yield return new WaitSec(1f);
                    JObj po = Status(FlightGlobals.ActiveVessel);
                    // flag_planted compares flag counts, and any dialog still open is reported,
                    // for instance when naming timed out.
                    po.Add("flag_planted", CountFlags() > flagsBefore);
                    string opened = DialogApi.Summary();
                    if (opened.Length > 0) {
                        po.Add("dialog_open", opened);
                    }
                    c.Result = po;
                    yield break;
                }

                default:
                    throw new ApiException("action must be one of: status, start, walk, fly, board, "
                        + "let_go, get_up, jump, jetpack, flag, stop.");
            }

            // Reached by let_go, get_up, jump and jetpack after their short waits. Status is read
            // from the active vessel at that moment.
            c.Result = Status(FlightGlobals.ActiveVessel);
        }

        // Planted flags are vessels of their own.
        private static int CountFlags()
        {
            // Counts flag vessels across all of FlightGlobals.Vessels, loaded or not.
            int n = 0;
            foreach (Vessel w in FlightGlobals.Vessels) {
                if (w != null && w.vesselType == VesselType.Flag) {
                    n++;
                }
            }
            return n;
        }

        private static SurfaceApi.Spot ResolveSpot(Args a, Vessel v)
        {
            // A target vessel must be on the same body as the kerbal. Its latitude and normalised
            // longitude become the spot; without a target, SurfaceApi.Resolve builds the spot from
            // the same arguments.
            if (a.Has("target")) {
                Vessel w = NavApi.FindVessel(a.Str("target"));
                if (w == null) {
                    throw new ApiException("No vessel named '" + a.Str("target") + "'.");
                }
                if (w.mainBody != v.mainBody) {
                    throw new ApiException("'" + w.GetDisplayName() + "' is not on "
                        + Places.Name(v.mainBody) + ".");
                }
                return new SurfaceApi.Spot { Lat = w.latitude, Lon = SurfaceApi.NormLon(w.longitude),
                    Label = w.GetDisplayName() };
            }
            return SurfaceApi.Resolve(a, v);
        }

        private static Vessel ResolveShip(Args a, Vessel v, bool needsSeat)
        {
            // A named target must exist, must not be the kerbal himself and must be loaded. Its
            // seats are not checked here.
            string name = a.Str("target");
            if (!string.IsNullOrEmpty(name)) {
                Vessel w = NavApi.FindVessel(name);
                if (w == null) {
                    throw new ApiException("No vessel named '" + name + "'.");
                }
                if (w == v) {
                    throw new ApiException("That is the kerbal.");
                }
                if (!w.loaded) {
                    throw new ApiException("'" + w.GetDisplayName() + "' is too far away.");
                }
                return w;
            }
            Vessel best = null;
            double bestD = double.MaxValue;
            foreach (Vessel w in FlightGlobals.Vessels) {
                // Without a name, the nearest loaded vessel is chosen, leaving out kerbals, flags
                // and debris.
                if (w == null || w == v || !w.loaded || w.isEVA
                        || w.vesselType == VesselType.Flag || w.vesselType == VesselType.Debris) {
                    continue;
                }
                // When a seat is required, vessels without a free seat behind an airlock are
                // skipped. Seat distance is measured from the kerbal's root part.
                if (needsSeat && FreeSeat(w, v.rootPart.transform.position) == null) {
                    continue;
                }
                double d = (w.GetWorldPos3D() - v.GetWorldPos3D()).magnitude;
                if (d < bestD) {
                    bestD = d;
                    best = w;
                }
            }
            if (best == null) {
                throw new ApiException(needsSeat
                    ? "No vessel with a free seat is nearby."
                    : "No other vessel is nearby; give target.");
            }
            return best;
        }

        // A named part, else the nearest seat behind an airlock, else the root.
        private static Part PickPart(Vessel ship, string selector, Vector3 from)
        {
            // A non-empty selector takes the first part that PartApi.Select returns. Otherwise the
            // nearest free seat behind an airlock is used, falling back to the root part when
            // there is none.
            if (!string.IsNullOrEmpty(selector)) {
                return PartApi.Select(ship.parts, selector)[0];
            }
            return FreeSeat(ship, from) ?? ship.rootPart;
        }
    }
}
