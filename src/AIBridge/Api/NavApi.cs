/*
 * Exposes the vessel's piloting commands to a remote caller by registering named handlers with
 * Rpc, each given its help text. Launch, node execution and landing handlers check the vessel,
 * read and clamp their parameters into a new autopilot program, start it on Autopilot.I and return
 * its status, sometimes with a plan summary. Maneuver-node commands build nodes through Solver and
 * Create and answer with the full node listing from Nodes. The wait, warp, set_time and
 * switch_vessel handlers are coroutines that yield frame by frame, polling conditions, the
 * autopilot event log and pending chat. Register must run before any handler, since several report
 * through the stored host; lastWarpTarget carries state from one warp call to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AIBridge.Pilot;

namespace AIBridge.Api
{
    /// <summary>
    /// Computer-assisted command of the vessel: launch to orbit, landing, maneuver nodes and the burns
    /// that fly them, time warp and setting the clock, and lists of bodies and vessels.
    /// </summary>
    public static class NavApi
    {
        /// <summary>
        /// Set once by Register; AddNode, PlanSimple, WarpCmd, SetTarget and SwitchVessel call
        /// host.Note, so they need Register to have run first.
        /// </summary>
        static BridgeHost host;

        /// <summary>
        /// Sync handlers return their result directly. Async handlers are coroutines that set
        /// Call.Result before they finish. The read-only listings and wait are marked
        /// AlwaysAllowed.
        /// </summary>
        public static void Register(BridgeHost h)
        {
            host = h;

            Rpc.Sync("ascent", "Fly from the ground to a circular orbit. params: {altitude_km, inclination, turn_start_speed, turn_end_altitude_km, turn_shape, max_q_kpa, max_aoa, warp}", Ascent);
            Rpc.Sync("execute_node", "Fly the next maneuver node. params: {warp, autostage, tolerance}", ExecuteNode);
            Rpc.Sync("land", "Land: powered descent on airless bodies (optionally at a chosen spot), heat shield and parachutes (with engine assist) where there is air. params: {lat, lon | target | place | heading, distance_m, offset_m, clearance_m, touchdown_speed, safety_factor, warp, autostage, periapsis_km, stage, chutes, engines, deorbit}", Land);
            // Returns the status after the release, so the caller sees that the program has
            // stopped.
            Rpc.Sync("abort_program", "Stop the running autopilot program and cut the throttle.", a =>
            {
                Autopilot.I.Release("aborted by the AI", cutThrottle: true);
                return Autopilot.I.Status();
            });

            Rpc.Sync("nodes", "List maneuver nodes and the trajectory each one leads to.", a => Nodes(FlightApi.Active())).AlwaysAllowed = true;
            Rpc.Sync("add_node", "Create a maneuver node. params: {at: apoapsis|periapsis, in_seconds, ut, prograde, normal, radial}", AddNode);
            Rpc.Sync("edit_node", "Change a maneuver node. params: {index, prograde, normal, radial, ut, shift_seconds, add_prograde, add_normal, add_radial}", EditNode);
            Rpc.Sync("remove_nodes", "Delete maneuver nodes. params: {index} (omit for all)", RemoveNodes);

            Rpc.Async("wait", "Block until something happens. params: {timeout_s, until: {...}, stop_on_event}", Wait).AlwaysAllowed = true;
            Rpc.Async("warp", "Time warp. params: {to: apoapsis|periapsis|node|soi, seconds, ut, lead_s, rate, timeout_s}", WarpCmd);
            Rpc.Async("set_time", "Set the game's clock straight to a later time, without a warp: craft are held on rails for the moment it takes, as a warp holds them (landed ones stay where they stand, orbiting ones go on along their orbits). Forward only. params: {ut, seconds or hours (on from now), sun: degrees above the horizon at the craft (at the space centre outside flight), rising: true (morning, as given) or false (evening)}. On a world whose day is long (Venus's 117 days) the sun reached is a few degrees off the one asked for; the result's sun_deg says where it stands.", SetTimeCmd);

            Rpc.Sync("bodies", "Planets and moons with the numbers needed for planning. params: {name}", Bodies).AlwaysAllowed = true;
            Rpc.Sync("vessels", "All vessels in the save. params: {include_debris}", Vessels).AlwaysAllowed = true;
            Rpc.Sync("set_target", "Set or clear the navigation target. params: {name: body, vessel name or vessel id} ('none' clears)", SetTarget);
            Rpc.Async("switch_vessel", "Take control of another vessel. params: {name: vessel name or id from vessels}", SwitchVessel);
        }

        // ========================= launch and landing =========================

        static double R(double v, int digits = 1)
        {
            // Non-finite input comes back as NaN instead of passing through Math.Round. For
            // example, R(1234.567) gives 1234.6 and R(1234.567, 0) gives 1235.
            return double.IsNaN(v) || double.IsInfinity(v) ? double.NaN : Math.Round(v, digits);
        }

        static object Ascent(Args a)
        {
            var v = FlightApi.Active();
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable (no crew, no powered probe core, or no signal).");
            var body = v.mainBody;
            double atmTop = body.atmosphere ? body.atmosphereDepth : 5000;

            var p = new AscentProgram();
            // altitude_km takes precedence over altitude_m. The default is 10 km above the
            // atmosphere, or on an airless body 5% of the radius with a 15 km floor: a 600 km
            // radius gives 30 km, and a 200 km radius gives 15 km.
            p.TargetAltitude = a.Has("altitude_km") ? a.Num("altitude_km") * 1000
                : a.Num("altitude_m", body.atmosphere ? body.atmosphereDepth + 10000 : Math.Max(15000, body.Radius * 0.05));
            // The orbit must clear the atmosphere top by at least 1 km. With a 70 km atmosphere
            // the minimum is 71 km, and the message rounds it to whole kilometres.
            if (p.TargetAltitude < atmTop + 1000)
                throw new ApiException("Target altitude must be above " + Math.Round((atmTop + 1000) / 1000) + " km for " + Places.Name(body) + ".");
            // Altitudes are measured from the surface, so the radius is subtracted from the
            // sphere-of-influence radius to get the ceiling.
            if (p.TargetAltitude > body.sphereOfInfluence - body.Radius)
                throw new ApiException("Target altitude is outside " + Places.Name(body) + "'s sphere of influence.");

            p.Inclination = a.Num("inclination", 0);
            // The turn start speed is floored at 5. Turn shape is kept within 0.2–1.0 and the
            // angle-of-attack limit within 1–30. Parameters left out keep the program's own
            // defaults.
            if (a.Has("turn_start_speed")) p.TurnStartSpeed = Math.Max(5, a.Num("turn_start_speed"));
            if (a.Has("turn_end_altitude_km")) p.TurnEndAltitude = a.Num("turn_end_altitude_km") * 1000;
            if (a.Has("turn_shape")) p.TurnShape = OrbitMath.Clamp(a.Num("turn_shape"), 0.2, 1.0);
            if (a.Has("max_q_kpa")) p.MaxQ = a.Num("max_q_kpa");
            if (a.Has("max_aoa")) p.MaxAoA = OrbitMath.Clamp(a.Num("max_aoa"), 1, 30);
            p.UseWarp = a.Bool("warp", true);

            // Calling ascent again with about the same goal does not restart the climb. A running,
            // unfinished ascent within 500 m of altitude and 0.5 degrees of inclination is
            // reported as it is. Anything else starts the new program.
            var running = Autopilot.I.Program as AscentProgram;
            if (running != null && !running.Done
                && Math.Abs(running.TargetAltitude - p.TargetAltitude) < 500 && Math.Abs(running.Inclination - p.Inclination) < 0.5)
            {
                var resumed = Autopilot.I.Status();                   // re-calling ascent to poll progress must not throw
                resumed.Add("note", "This ascent is already under way and was left running. Wait for it with wait until program_done.");
                return resumed;
            }

            Autopilot.I.Start(p);
            return Autopilot.I.Status();
        }

        /// <summary>
        /// The missing-node error is checked before controllability, so a node-less craft gets the
        /// more useful message. Tolerance defaults to 0.02 and is clamped to 0.005–5.
        /// </summary>
        static object ExecuteNode(Args a)
        {
            var v = FlightApi.Active();
            if (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0)
                throw new ApiException("There is no maneuver node. Create one with plan or add_node.");
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable.");

            var p = new NodeProgram();
            p.UseWarp = a.Bool("warp", true);
            p.AutoStage = a.Bool("autostage", true);
            p.Tolerance = OrbitMath.Clamp(a.Num("tolerance", 0.02), 0.005, 5);
            Autopilot.I.Start(p);
            return Autopilot.I.Status();
        }

        /// <summary>
        /// Refuses a craft already down, or a body with no solid surface. It then picks the
        /// atmospheric path (heat shield, chutes, optional engines) or the powered-descent path
        /// from the body's atmosphere flag.
        /// </summary>
        static object Land(Args a)
        {
            var v = FlightApi.Active();
            if (v.LandedOrSplashed) throw new ApiException("The vessel is already on the surface.");
            var body = v.mainBody;
            if (!body.hasSolidSurface) throw new ApiException(Places.Name(body) + " has no surface to land on.");

            bool warp = a.Bool("warp", true);
            bool autoStage = a.Bool("autostage", true);
            // The warp and autostage choices are read once here and passed on, so both landing
            // paths default them to true.
            bool hasAir = body.atmosphere && v.altitude < body.sphereOfInfluence;

            return hasAir ? LandInAtmosphere(a, v, warp) : LandOnAirless(a, v, warp, autoStage);
        }

        /// <summary>Put exactly one node on the plan.</summary>
        static ManeuverNode ReplaceNodes(Vessel v, double ut, Vector3d worldDv)
        {
            // Solver throws when nodes are unavailable, before anything is removed. Nodes are
            // deleted from the front until none remain. The world-frame delta-v is then turned
            // into node components for that moment and handed to Create.
            var ps = Solver(v);
            while (ps.maneuverNodes.Count > 0) ps.maneuverNodes[0].RemoveSelf();
            return Create(v, ut, OrbitMath.ToNode(v.orbit, ut, worldDv));
        }

        /// <summary>
        /// Returns NaN while the game's delta-v figures are not ready. Callers test IsNaN. A
        /// comparison such as DvAvailable(v) &gt; x is simply false when the figure is unknown.
        /// </summary>
        static double DvAvailable(Vessel v)
        {
            var vdv = v.VesselDeltaV;
            return vdv != null && vdv.IsReady ? vdv.TotalDeltaVActual : double.NaN;
        }

        /// <summary>
        /// Touchdown speed defaults to 1.5 (range 0.5–6) and the safety factor to 1.2 (range 1–3).
        /// Without a spot the program starts with no target and the reply carries no plan.
        /// </summary>
        static object LandOnAirless(Args a, Vessel v, bool warp, bool autoStage)
        {
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable.");
            var body = v.mainBody;
            var p = new LandProgram();
            p.TouchdownSpeed = OrbitMath.Clamp(a.Num("touchdown_speed", 1.5), 0.5, 6);
            p.SafetyFactor = OrbitMath.Clamp(a.Num("safety_factor", 1.2), 1.0, 3.0);
            p.UseWarp = warp;
            p.AutoStage = autoStage;

            JObj plan = null;
            // With a chosen spot, the target is always set. A de-orbit node and a prelude are
            // added only when the craft is still in a proper orbit and deorbit is allowed.
            if (SurfaceApi.HasSpot(a))
            {
                var s = SurfaceApi.Resolve(a, v);
                if (a.Has("target"))
                {
                    // "Land beside it" — offset the touchdown spot from the target so the craft does not
                    // arrive on top of the object it is meant to be next to.
                    var off = SurfaceApi.Offset(body, s.Lat, s.Lon, a.Num("offset_heading", 90), OrbitMath.Clamp(a.Num("offset_m", 80), 20, 5000));
                    s.Lat = off.Lat; s.Lon = off.Lon; s.Label = "a spot beside " + s.Label;
                }
                p.HasTarget = true; p.TargetLat = s.Lat; p.TargetLon = s.Lon; p.TargetLabel = s.Label;

                // Terrain below sea level counts as 0, so the orbit test below is made against at
                // least sea level.
                double target = Math.Max(0, body.TerrainAltitude(s.Lat, s.Lon, true));
                // The craft counts as still in orbit only on a closed orbit whose periapsis is
                // more than 4 km above the target's terrain. Otherwise it is treated as already
                // descending.
                bool orbiting = v.orbit.eccentricity < 1 && v.orbit.PeA > target + 4000;

                // If the craft is orbiting but deorbit is false, plan stays null. The program then
                // starts with a target but no prelude burn and no plan in the reply.
                if (orbiting && a.Bool("deorbit", true))
                {
                    // Clearance defaults to 2500 m and is clamped to 800–20000 m. ReplaceNodes
                    // then discards any nodes already planned.
                    var plan0 = LandingPlanner.Plan(v, s.Lat, s.Lon, OrbitMath.Clamp(a.Num("clearance_m", 2500), 800, 20000));
                    var node = ReplaceNodes(v, plan0.UT, plan0.WorldDv);
                    // The de-orbit burn is held as a NodeProgram prelude with a looser 0.05
                    // tolerance. The planned arrival time is kept on the landing program.
                    p.Prelude = new NodeProgram { UseWarp = warp, AutoStage = autoStage, Tolerance = 0.05 };
                    p.PlannedArrivalUT = plan0.ArrivalUT;
                    double now = Planetarium.GetUniversalTime();

                    plan = new JObj()
                        .Add("deorbit_burn_dv", R(node.DeltaV.magnitude))
                        .Add("burn_in_s", R(plan0.UT - now, 0))
                        .Add("arrives_over_target_in_s", R(plan0.ArrivalUT - now, 0))
                        .Add("approach_altitude_m", R(plan0.PeriapsisAltitude, 0))
                        .Add("target_terrain_altitude_m", R(plan0.TerrainAltitude, 0))
                        .Add("predicted_track_miss_m", R(plan0.MissDistance, 0));
                    // The rough need is the de-orbit burn, plus 1.15 times the circular speed at
                    // the approach altitude, plus the free-fall speed √(2gh) from that altitude to
                    // the terrain. For example, 20 + 1.15×550 + √(2×1.63×10000) ≈ 20 + 632.5 +
                    // 180.6 ≈ 833 m/s.
                    double need = node.DeltaV.magnitude + OrbitMath.CircularSpeed(body, body.Radius + plan0.PeriapsisAltitude) * 1.15
                        + Math.Sqrt(2 * body.GeeASL * Guidance.G0 * Math.Max(0, (plan0.PeriapsisAltitude - plan0.TerrainAltitude)));
                    double avail = DvAvailable(v);
                    plan.Add("dv_needed_estimate", R(need, 0));
                    // Available delta-v and the warning are added only when the game's figure is
                    // known.
                    if (!double.IsNaN(avail))
                    {
                        plan.Add("dv_available", R(avail, 0));
                        if (avail < need) plan.Add("warning", "This vessel probably does not have the delta-v for the landing.");
                    }
                }
                else if (!orbiting)
                {
                    plan = new JObj().Add("note", "Already on the way down: steering for the target with the braking burn only.");
                }
            }

            // The plan, if any, is attached to the status after the program starts, so the reply
            // shows both.
            Autopilot.I.Start(p);
            var st = Autopilot.I.Status();
            if (plan != null) st.Add("plan", plan);
            return st;
        }

        /// <summary>
        /// Returns on the first part carrying any parachute module. The aimed atmospheric entry
        /// uses it to guess whether the craft will shed stages before entry.
        /// </summary>
        static bool HasChutes(Vessel v)
        {
            foreach (var part in v.parts) if (part.FindModuleImplementing<ModuleParachute>() != null) return true;
            return false;
        }

        /// <summary>
        /// True as soon as any part carries a ModuleWheelBase.
        /// </summary>
        static bool HasWheelsOrLegs(Vessel v)
        {
            foreach (var part in v.parts) if (part.FindModuleImplementing<ModuleWheelBase>() != null) return true;
            return false;
        }

        /// <summary>
        /// Touchdown speed defaults to 2.0 and is clamped to 0.5–8. StageBeforeEntry is set only
        /// when stage is given; otherwise it stays unset and the staging choice falls to the
        /// chute-and-wheel test further down.
        /// </summary>
        static object LandInAtmosphere(Args a, Vessel v, bool warp)
        {
            var body = v.mainBody;
            var p = new ReentryProgram();
            p.TouchdownSpeed = OrbitMath.Clamp(a.Num("touchdown_speed", 2.0), 0.5, 8);
            p.UseWarp = warp;
            p.UseChutes = a.Bool("chutes", true);
            p.AllowEngines = a.Bool("engines", true);
            if (a.Has("stage")) p.StageBeforeEntry = a.Bool("stage");

            var notes = new JObj();
            // Being above the atmosphere top counts as orbiting here, whatever the orbit's shape.
            bool orbiting = v.altitude > body.atmosphereDepth;

            // A de-orbit burn is planned only when the craft is above the air and its periapsis is
            // higher than 60% of the atmosphere's depth. A lower periapsis already dips deep
            // enough, so no burn is added.
            if (orbiting && v.orbit.PeA > body.atmosphereDepth * 0.6 && a.Bool("deorbit", true))
            {
                if (!v.IsControllable) throw new ApiException("The vessel is not controllable, so it cannot fly the de-orbit burn.");
                bool aiming = SurfaceApi.HasSpot(a);
                // The default entry periapsis is 30% of the atmosphere's depth when aiming and 42%
                // otherwise. With 70 km of air that is 21 km or 29.4 km. The ceiling is 80%, which
                // is 56 km.
                double peri = a.Has("periapsis_km") ? a.Num("periapsis_km") * 1000 : body.atmosphereDepth * (aiming ? 0.30 : 0.42);
                if (peri > body.atmosphereDepth * 0.8) throw new ApiException("periapsis_km must be well inside the atmosphere (below " + R(body.atmosphereDepth * 0.8 / 1000) + " km) or the vessel will skip back out.");
                double now = Planetarium.GetUniversalTime();

                // An explicit ut wins. Otherwise the burn goes in_seconds from now (default 60),
                // never sooner than 30 s.
                double ut = a.Has("ut") ? a.Num("ut") : now + Math.Max(30, a.Num("in_seconds", 60));
                // This plain periapsis-lowering burn is used as it stands when no spot is given.
                // When aiming, both the time and the delta-v are replaced by the entry
                // predictor's.
                Vector3d dv = OrbitMath.ChangeApsisDv(v.orbit, ut, body.Radius + peri);

                if (aiming)
                {
                    // Aim the de-orbit burn at the spot, with the entry predicted for the craft as it will enter.
                    var spot = SurfaceApi.Resolve(a, v);
                    // With no stage choice given, the craft is assumed to drop its lower stages
                    // when it has chutes but no wheels. That choice sets the mass and drag used
                    // for the entry prediction.
                    bool stageOut = p.StageBeforeEntry ?? (HasChutes(v) && !HasWheelsOrLegs(v));
                    var entry = EntryModel.For(v, stageOut);
                    // The predictor returns null when no entry from this orbit reaches the spot,
                    // and that aborts the whole landing call.
                    var plan = EntryPredictor.Aim(v, entry, spot.Lat, spot.Lon, peri);
                    if (plan == null) throw new ApiException("Could not work out an entry that reaches " + spot.Label + " from this orbit. Try a different periapsis_km, or land without a target.");

                    // Where the air cannot slow the craft enough before the ground, aim for a point above the
                    // spot and let the engine brake it to a stop there.
                    double v0 = plan.ArrivalSpeed;
                    // Engine braking is tried only if engines are allowed, the predicted arrival
                    // is faster than 260 m/s, an engine can be used, and the available delta-v
                    // exceeds 1.25·v0 + 150. For example, v0 = 400 needs more than 650 m/s. An
                    // unknown delta-v fails this test.
                    if (p.AllowEngines && v0 > 260 && ReentryProgram.HasUsableEngine(v) && DvAvailable(v) > v0 * 1.25 + 150)
                    {
                        // Clearance defaults to 2500 m when chutes will be used and 900 m
                        // otherwise, clamped to 300–6000 m.
                        double clear = OrbitMath.Clamp(a.Num("clearance_m", HasChutes(v) && p.UseChutes ? 2500 : 900), 300, 6000);
                        // Braking time is estimated as 1.4·v0 over 80% of the thrust acceleration
                        // (at least 1 m/s²). The extra aim height is the drop ½gt² over that time,
                        // capped at 4000 m. For example, v0 = 400 and 20 m/s² give 35 s, and
                        // ½×9.81×35² ≈ 6008 m, capped to 4000 m.
                        double braking = v0 * 1.4 / Math.Max(1, 0.8 * ReentryProgram.PotentialThrustAccel(v));
                        double climb = OrbitMath.Clamp(0.5 * body.GeeASL * Guidance.G0 * braking * braking, 0, 4000);
                        // The aim point is raised by clearance plus the estimated drop, while
                        // ArriveHeight records only the clearance.
                        var powered = EntryPredictor.Aim(v, entry, spot.Lat, spot.Lon, peri, clear + climb);
                        // If no powered aim is found, the unpowered plan is kept and the craft
                        // flies without engine braking.
                        if (powered != null)
                        {
                            plan = powered;
                            p.PoweredAim = true;
                            p.ArriveHeight = clear;
                            notes.Add("engine_braking", "The air is too thin to slow this vessel (it would still be doing " + R(v0, 0) + " m/s near the ground), so the engine brakes it to a stop " + R(clear, 0) + " m above the spot and it comes straight down from there" + (HasChutes(v) && p.UseChutes ? " under parachutes and thrust." : "."));
                        }
                    }

                    ut = plan.UT;
                    dv = plan.WorldDv;
                    p.HasTarget = true; p.TargetLat = spot.Lat; p.TargetLon = spot.Lon; p.TargetLabel = spot.Label;
                    p.PredictedMiss = plan.MissDistance;

                    notes.Add("aiming_at", spot.Label)
                         .Add("predicted_miss_m", R(plan.MissDistance, 0))
                         .Add("lands_in_s", R(plan.LandUT - now, 0))
                         .Add("predicted_peak_g", R(plan.PeakG, 1))
                         .Add("plane_change_deg", R(plan.Tilt, 2))
                         .Add("mass_at_entry_t", R(entry.Mass, 3))
                         .Add("parts_at_entry", entry.Parts)
                         .Add("drag_area_mach3", R(entry.Area(3), 2))
                         .Add("note", p.PoweredAim
                            ? "Braking on the engine closes in on the spot itself, as on an airless world: expect tens of metres."
                            : "The landing point is predicted with the game's own drag figures for a descent without engine thrust: allow a kilometre or two. Parachutes are held until 3.5 km up so they do not drag it short.");
                }

                // Any existing nodes are replaced. The burn is flown to a tighter tolerance when
                // aiming (0.02) than for a plain de-orbit (0.1).
                var node = ReplaceNodes(v, ut, dv);
                p.Prelude = new NodeProgram { UseWarp = warp, AutoStage = a.Bool("autostage", true), Tolerance = aiming ? 0.02 : 0.1 };
                notes.Add("deorbit_burn_dv", R(node.DeltaV.magnitude))
                     .Add("burn_in_s", R(ut - now, 0))
                     .Add("entry_periapsis_m", R(peri, 0));
                double avail = DvAvailable(v);
                // The warning needs a known figure above 1 m/s that is still short of the burn.
                if (!double.IsNaN(avail) && avail > 1 && avail < node.DeltaV.magnitude)
                    notes.Add("warning", "Only " + R(avail, 0) + " m/s of delta-v is available; the burn will fall short.");
            }
            else if (orbiting && v.orbit.PeA > body.atmosphereDepth)
            {
                throw new ApiException("The periapsis (" + R(v.orbit.PeA / 1000) + " km) is above the atmosphere (" + R(body.atmosphereDepth / 1000) + " km). Lower it first, or allow the de-orbit burn.");
            }

            // A spot was given, but no target was set because the craft is not above the air, its
            // periapsis is already low, or deorbit was off.
            if (SurfaceApi.HasSpot(a) && !p.HasTarget)
                notes.Add("note", "Not aiming: a spot can only be aimed for from orbit, before the de-orbit burn. This lands under the current track.");

            Autopilot.I.Start(p);
            var st = Autopilot.I.Status();
            if (notes.Count > 0) st.Add("plan", notes);
            return st;
        }

        /// <summary>
        /// Unlike Nodes, which returns an empty list, every command that changes nodes goes through
        /// here and fails when the solver is missing.
        /// </summary>
        static PatchedConicSolver Solver(Vessel v)
        {
            if (v.patchedConicSolver == null)
                throw new ApiException("Maneuver nodes are not available for this vessel (in career mode they need an upgraded Tracking Station and Mission Control).");
            return v.patchedConicSolver;
        }

        /// <summary>
        /// The node's DeltaV holds x = radial, y = normal and z = prograde, the same order AddNode
        /// builds. Burn time is worked out only for the first node, from its burn vector on the
        /// current orbit.
        /// </summary>
        static JObj NodeInfo(Vessel v, ManeuverNode node, int index)
        {
            double now = Planetarium.GetUniversalTime();
            var d = new JObj();
            d.Add("index", index);
            d.Add("ut", R(node.UT));
            d.Add("in_s", R(node.UT - now));
            d.Add("dv", R(node.DeltaV.magnitude));
            d.Add("prograde", R(node.DeltaV.z, 2));
            d.Add("normal", R(node.DeltaV.y, 2));
            d.Add("radial", R(node.DeltaV.x, 2));
            if (index == 0)
            {
                double burn = Guidance.BurnTime(v, node.GetBurnVector(v.orbit).magnitude);
                if (!double.IsNaN(burn)) d.Add("burn_s", R(burn));
            }
            // The trajectory after the node, and any approach to the target, are reported only
            // once the solver has produced a following patch.
            if (node.nextPatch != null)
            {
                d.Add("result", FlightApi.OrbitInfo(node.nextPatch, withNext: true));
                var approach = TargetApproach(v, node.nextPatch, node.UT);
                if (approach != null) d.Add("target_approach", approach);
            }
            return d;
        }

        /// <summary>
        /// Returns an empty list rather than throwing when there is no solver, so the listing works
        /// for any vessel. UpdateFlightPlan runs first so each node's following patch is current.
        /// </summary>
        public static object Nodes(Vessel v)
        {
            var list = new List<object>();
            var ps = v.patchedConicSolver;
            if (ps == null) return list;
            ps.UpdateFlightPlan();
            for (int i = 0; i < ps.maneuverNodes.Count; i++) list.Add(NodeInfo(v, ps.maneuverNodes[i], i));
            return list;
        }

        /// <summary>Where the planned trajectory passes the current target, if there is one.</summary>
        static JObj TargetApproach(Vessel v, Orbit planned, double fromUT)
        {
            var target = v.targetObject;
            if (target == null) return null;
            var tOrbit = target.GetOrbit();
            if (tOrbit == null) return null;

            var body = target as CelestialBody;
            if (body != null)
            {
                // For a body target, the active patches are walked in order and the first one
                // around that body is reported as the encounter. The walk stops at a patch that
                // ends as FINAL.
                for (var o = planned; o != null && o.activePatch; o = o.nextPatch)
                    if (o.referenceBody == body)
                        return new JObj().Add("encounter", Places.Name(body)).Add("periapsis_m", R(o.PeA, 0))
                                         .Add("arrives_in_s", R(o.StartUT - Planetarium.GetUniversalTime(), 0))
                                         .Add("inclination_deg", R(o.inclination, 1));
                    else if (o.patchEndTransition == Orbit.PatchTransitionType.FINAL)
                        break;
            }

            // Closest approach is computed only when the target orbits the same body as the
            // planned patch. A body target with no encounter reaches here too and is measured
            // against its own orbit.
            if (tOrbit.referenceBody != planned.referenceBody) return null;
            // The search window is one period for a closed orbit and 6 hours for an escape. It is
            // cut short at the patch's end when the patch leads on to another.
            double window = planned.eccentricity < 1 ? planned.period : 6.0 * 3600;
            if (planned.patchEndTransition != Orbit.PatchTransitionType.FINAL)
                window = Math.Min(window, planned.EndUT - fromUT);
            // A zero, negative or non-finite window, for example a patch ending before fromUT,
            // gives no result.
            if (window <= 0 || double.IsNaN(window) || double.IsInfinity(window)) return null;
            double ca = OrbitMath.ClosestApproach(planned, tOrbit, fromUT, window, out double caUT);
            double relative = (planned.getOrbitalVelocityAtUT(caUT) - tOrbit.getOrbitalVelocityAtUT(caUT)).magnitude;
            var result = new JObj().Add("target", target.GetName()).Add("closest_distance_m", R(ca, 0))
                                   .Add("in_s", R(caUT - Planetarium.GetUniversalTime(), 0))
                                   .Add("relative_speed", R(relative));
            // For a body target the closest distance is compared with that body's sphere of
            // influence.
            if (body != null) result.Add("note", ca < body.sphereOfInfluence ? "passes inside its sphere of influence" : "misses its sphere of influence (" + R(body.sphereOfInfluence, 0) + " m)");
            return result;
        }

        /// <summary>
        /// Precedence is ut, then in_seconds, then at. An empty or missing at gives NaN, and Create
        /// turns that into a message asking when the node should happen.
        /// </summary>
        static double ResolveUT(Vessel v, Args a, Orbit orbit)
        {
            double now = Planetarium.GetUniversalTime();
            if (a.Has("ut")) return a.Num("ut");
            if (a.Has("in_seconds")) return now + a.Num("in_seconds");
            string at = (a.Str("at", null) ?? "").ToLowerInvariant();
            switch (at)
            {
                case "apoapsis":
                case "ap":
                    // An escape orbit has no apoapsis to burn at, but its periapsis can still be
                    // found.
                    if (orbit.eccentricity >= 1) throw new ApiException("This orbit is an escape trajectory and has no apoapsis.");
                    return OrbitMath.NextApoapsisUT(orbit, now);
                case "periapsis":
                case "pe":
                    return OrbitMath.NextPeriapsisUT(orbit, now);
                case "now":
                case "":
                    // "now" means 20 s ahead.
                    return now + (at == "now" ? 20 : double.NaN);
                default:
                    throw new ApiException("'at' must be apoapsis, periapsis or now (or give in_seconds / ut).");
            }
        }

        /// <summary>
        /// Nodes up to 1 s in the past are accepted. The delta-v is set after the node is added,
        /// and the flight plan is refreshed so the node's following patch matches the new burn.
        /// </summary>
        static ManeuverNode Create(Vessel v, double ut, Vector3d nodeDv)
        {
            var ps = Solver(v);
            if (double.IsNaN(ut)) throw new ApiException("Say when the node happens: at (apoapsis|periapsis|now), in_seconds or ut.");
            if (ut < Planetarium.GetUniversalTime() - 1) throw new ApiException("The node time is in the past.");
            var node = ps.AddManeuverNode(ut);
            node.DeltaV = nodeDv;
            ps.UpdateFlightPlan();
            return node;
        }

        /// <summary>
        /// The three components go straight into the node frame as (radial, normal, prograde), with
        /// no conversion from world space.
        /// </summary>
        static object AddNode(Args a)
        {
            var v = FlightApi.Active();
            double ut = ResolveUT(v, a, v.orbit);
            var node = Create(v,ut, new Vector3d(a.Num("radial"), a.Num("normal"), a.Num("prograde")));
            host.Note("added maneuver node, " + Math.Round(node.DeltaV.magnitude, 1) + " m/s");
            return Nodes(v);
        }

        /// <summary>
        /// Index defaults to 0. Absolute components are applied first and increments after, so
        /// prograde 100 with add_prograde 5 ends at 105. Time works the same way: ut is set, then
        /// shift_seconds is added.
        /// </summary>
        static object EditNode(Args a)
        {
            var v = FlightApi.Active();
            var ps = Solver(v);
            int i = a.Int("index", 0);
            if (i < 0 || i >= ps.maneuverNodes.Count) throw new ApiException("No maneuver node with index " + i + ".");
            var node = ps.maneuverNodes[i];
            var dv = node.DeltaV;
            if (a.Has("prograde")) dv.z = a.Num("prograde");
            if (a.Has("normal")) dv.y = a.Num("normal");
            if (a.Has("radial")) dv.x = a.Num("radial");
            dv.z += a.Num("add_prograde");
            dv.y += a.Num("add_normal");
            dv.x += a.Num("add_radial");
            node.DeltaV = dv;
            if (a.Has("ut")) node.UT = a.Num("ut");
            node.UT += a.Num("shift_seconds");
            ps.UpdateFlightPlan();
            return Nodes(v);
        }

        /// <summary>
        /// With an index, only that node is removed. Without one, all nodes are cleared from the
        /// front. The remaining list is returned after the refresh.
        /// </summary>
        static object RemoveNodes(Args a)
        {
            var v = FlightApi.Active();
            var ps = Solver(v);
            if (a.Has("index"))
            {
                int i = a.Int("index");
                if (i < 0 || i >= ps.maneuverNodes.Count) throw new ApiException("No maneuver node with index " + i + ".");
                ps.maneuverNodes[i].RemoveSelf();
            }
            else
            {
                while (ps.maneuverNodes.Count > 0) ps.maneuverNodes[0].RemoveSelf();
            }
            ps.UpdateFlightPlan();
            return Nodes(v);
        }

        /// <summary>The maneuvers a pilot plans by hand in one call, for the common cases.</summary>
        public static object PlanSimple(Args a)
        {
            // The maneuver name is lower-cased and its spaces become underscores, so "Set
            // Apoapsis" matches set_apoapsis. Each case computes a world delta-v, converts it to
            // node components, and returns the full node list.
            var v = FlightApi.Active();
            if (v.LandedOrSplashed) throw new ApiException("The vessel is on the surface; maneuver planning needs it to be in flight.");
            var o = v.orbit;
            var body = o.referenceBody;
            var kind = (a.Require("maneuver") ?? "").ToLowerInvariant().Replace(" ", "_");
            double now = Planetarium.GetUniversalTime();

            switch (kind)
            {
                case "circularize":
                case "circularise":
                {
                    // At the nearer apsis unless said otherwise.
                    string at = a.Str("at", null);
                    // An escape orbit, or one whose periapsis comes sooner, circularizes at
                    // periapsis. A closed orbit with the apoapsis due first circularizes at
                    // apoapsis.
                    if (at == null) at = o.eccentricity < 1 && !(o.timeToPe < o.timeToAp) ? "apoapsis" : "periapsis";
                    // A fresh Args is built so the chosen at is used, while any ut or in_seconds
                    // the caller gave still takes precedence inside ResolveUT.
                    double ut = ResolveUT(v, new Args(new Dictionary<string, object> { { "at", at }, { "ut", a.Raw("ut") }, { "in_seconds", a.Raw("in_seconds") } }), o);
                    var dv = OrbitMath.CircularizeDv(o, ut);
                    var node = Create(v, ut, OrbitMath.ToNode(o, ut, dv));
                    host.Note("planned " + kind + ": " + Math.Round(node.DeltaV.magnitude, 1) + " m/s");
                    return Nodes(v);
                }
                case "set_apoapsis":
                case "apoapsis":
                {
                    double alt = AltitudeArg(a);
                    // With no time given, the burn goes at the next periapsis.
                    double ut = a.Has("at") || a.Has("ut") || a.Has("in_seconds") ? ResolveUT(v, a, o) : OrbitMath.NextPeriapsisUT(o, now);
                    // Existing altitude limit checked before planning so the error speaks in the caller's terms.
                    double r = OrbitMath.Radius(o, ut);
                    // A 1 m slack allows for rounding. Anything lower means the requested apoapsis
                    // sits below the craft at burn time.
                    if (body.Radius + alt < r - 1)
                        throw new ApiException("The new apoapsis (" + R(alt / 1000) + " km) would be below the altitude where the burn happens (" + R((r - body.Radius) / 1000) + " km). Burn at apoapsis with set_periapsis instead.");
                    var dv = OrbitMath.ChangeApsisDv(o, ut, body.Radius + alt);
                    var node = Create(v, ut, OrbitMath.ToNode(o, ut, dv));
                    host.Note("planned " + kind + ": " + Math.Round(node.DeltaV.magnitude, 1) + " m/s");
                    return Nodes(v);
                }
                case "set_periapsis":
                case "periapsis":
                {
                    double alt = AltitudeArg(a);
                    // Raising or lowering periapsis defaults to a burn at apoapsis. An escape
                    // orbit has none, so the throw expression demands an explicit time.
                    double ut = a.Has("at") || a.Has("ut") || a.Has("in_seconds") ? ResolveUT(v, a, o)
                        : (o.eccentricity >= 1 ? throw new ApiException("On an escape trajectory, say when to burn (in_seconds or ut).") : OrbitMath.NextApoapsisUT(o, now));
                    var r = OrbitMath.Radius(o, ut);
                    // This mirrors the apoapsis case: the new periapsis may not be more than 1 m
                    // above the radius at burn time.
                    if (body.Radius + alt > r + 1)
                        throw new ApiException("The new periapsis (" + R(alt / 1000) + " km) would be above the altitude where the burn happens (" + R((r - body.Radius) / 1000) + " km). Burn at periapsis with set_apoapsis instead.");
                    var dv = OrbitMath.ChangeApsisDv(o, ut, body.Radius + alt);
                    var node = Create(v, ut, OrbitMath.ToNode(o, ut, dv));
                    host.Note("planned " + kind + ": " + Math.Round(node.DeltaV.magnitude, 1) + " m/s");
                    return Nodes(v);
                }
                default:
                    throw new ApiException("Unknown maneuver '" + kind + "'. Available: circularize, set_apoapsis, set_periapsis, transfer, return, correct, match_planes, match_velocity.");
            }
        }

        /// <summary>
        /// altitude_km takes precedence over altitude_m. One of them is required.
        /// </summary>
        static double AltitudeArg(Args a)
        {
            if (a.Has("altitude_km")) return a.Num("altitude_km") * 1000;
            if (a.Has("altitude_m")) return a.Num("altitude_m");
            throw new ApiException("Give altitude_km.");
        }

        // ========================= warping and waiting =========================

        static readonly string[] conditionKeys = new[]
        {
            "program_done", "ut",
            "altitude_above", "altitude_below", "apoapsis_above", "apoapsis_below",
            "periapsis_above", "periapsis_below", "time_to_apoapsis_below", "time_to_periapsis_below",
            "vertical_speed_above", "vertical_speed_below", "speed_above", "speed_below",
            "height_above_ground_below", "situation", "body", "node_in_below",
            "dynamic_pressure_below", "fuel_below", "sequence_done", "scene",
            "distance_to_target_below"
        };

        /// <summary>Reject a misspelt wait condition up front.</summary>
        public static void CheckConditions(Args until)
        {
            // Keys are compared case-sensitively against the fixed list, so a misspelt key fails
            // at once rather than waiting out the timeout.
            foreach (string key in until.Map.Keys)
                if (Array.IndexOf(conditionKeys, key) < 0)
                    throw new ApiException("Unknown wait condition '" + key + "'. Available: " + string.Join(", ", conditionKeys));
        }

        /// <summary>
        /// Returns the first condition found true as a reason string, or null. Several conditions
        /// act as alternatives. Conditions that need no vessel come first, so they still work
        /// outside flight when v is null.
        /// </summary>
        public static string Met(Args until, Vessel v)
        {
            if (until == null) return null;
            var ap = Autopilot.I;
            // sequence_done is met as soon as no flight plan is running, including when none was
            // started.
            if (until.Bool("sequence_done", false) && !SequenceApi.Running) return SequenceApi.Summary() ?? "no flight plan was running";
            // The scene must also be reported ready by SceneWatch, so a wait does not return
            // during the scene's load.
            if (until.Has("scene") && GameApi.SceneName(HighLogic.LoadedScene).Equals(until.Str("scene"), StringComparison.OrdinalIgnoreCase) && SceneWatch.Ready) return "scene is " + until.Str("scene");
            if (until.Bool("program_done", false) && ap.Program == null) return "program finished: " + (ap.LastProgramSummary ?? "none was running");
            if (until.Has("ut") && Planetarium.GetUniversalTime() >= until.Num("ut")) return "reached the requested time";
            if (v == null) return null;

            var o = v.orbit;
            if (until.Has("altitude_above") && v.altitude > until.Num("altitude_above")) return "altitude above " + until.Num("altitude_above");
            if (until.Has("altitude_below") && v.altitude < until.Num("altitude_below")) return "altitude below " + until.Num("altitude_below");
            if (until.Has("apoapsis_above") && o.ApA > until.Num("apoapsis_above")) return "apoapsis above " + until.Num("apoapsis_above");
            if (until.Has("apoapsis_below") && o.ApA < until.Num("apoapsis_below")) return "apoapsis below " + until.Num("apoapsis_below");
            if (until.Has("periapsis_above") && o.PeA > until.Num("periapsis_above")) return "periapsis above " + until.Num("periapsis_above");
            if (until.Has("periapsis_below") && o.PeA < until.Num("periapsis_below")) return "periapsis below " + until.Num("periapsis_below");
            if (until.Has("time_to_apoapsis_below") && o.timeToAp < until.Num("time_to_apoapsis_below")) return "time to apoapsis below " + until.Num("time_to_apoapsis_below");
            if (until.Has("time_to_periapsis_below") && o.timeToPe < until.Num("time_to_periapsis_below")) return "time to periapsis below " + until.Num("time_to_periapsis_below");
            if (until.Has("vertical_speed_above") && v.verticalSpeed > until.Num("vertical_speed_above")) return "vertical speed above " + until.Num("vertical_speed_above");
            if (until.Has("vertical_speed_below") && v.verticalSpeed < until.Num("vertical_speed_below")) return "vertical speed below " + until.Num("vertical_speed_below");
            if (until.Has("speed_above") && v.srfSpeed > until.Num("speed_above")) return "surface speed above " + until.Num("speed_above");
            if (until.Has("speed_below") && v.srfSpeed < until.Num("speed_below")) return "surface speed below " + until.Num("speed_below");
            if (until.Has("height_above_ground_below") && v.radarAltitude < until.Num("height_above_ground_below")) return "height above ground below " + until.Num("height_above_ground_below");
            if (until.Has("dynamic_pressure_below") && v.dynamicPressurekPa < until.Num("dynamic_pressure_below")) return "dynamic pressure below " + until.Num("dynamic_pressure_below");
            if (until.Has("situation"))
                foreach (var s in until.Strings("situation"))
                    if (v.situation.ToString().Equals(s, StringComparison.OrdinalIgnoreCase)) return "situation is " + v.situation;
            if (until.Has("body") && v.mainBody == Places.Body(until.Str("body"))) return "now in the sphere of influence of " + Places.Name(v.mainBody);
            if (until.Has("node_in_below") && v.patchedConicSolver != null && v.patchedConicSolver.maneuverNodes.Count > 0
                && v.patchedConicSolver.maneuverNodes[0].UT - Planetarium.GetUniversalTime() < until.Num("node_in_below"))
                return "maneuver node is closer than " + until.Num("node_in_below") + " s";
            if (until.Has("distance_to_target_below") && v.targetObject != null && v.targetObject.GetTransform() != null)
                if (((Vector3d)v.targetObject.GetTransform().position - v.CoMD).magnitude < until.Num("distance_to_target_below"))
                    return "closer to the target than " + until.Num("distance_to_target_below") + " m";
            if (until.Has("fuel_below"))
            {
                // For fuel_below only the key's presence matters. It is met when no engine is
                // running and at least one has flamed out.
                Guidance.EngineStats(v, out _, out _, out _, out int running, out int flameOut);
                if (running == 0 && flameOut > 0) return "engines flamed out";
            }
            return null;
        }

        /// <summary>
        /// Waits up to timeout_s real seconds (default 30, range 0.2–600), checking once a frame.
        /// Only events logged after firstEvent count. since_event lets a caller continue from an
        /// earlier reply's last_event_id.
        /// </summary>
        static IEnumerator Wait(Call c)
        {
            var until = c.Args.Obj("until");
            if (until != null) CheckConditions(until);
            float timeout = (float)OrbitMath.Clamp(c.Args.Num("timeout_s", 30), 0.2, 600);
            bool stopOnEvent = c.Args.Bool("stop_on_event", true);
            int firstEvent = c.Args.Has("since_event") ? c.Args.Int("since_event", 0) : Autopilot.I.Log.LastId;
            float started = UnityEngine.Time.realtimeSinceStartup;
            double startUT = Planetarium.fetch != null ? Planetarium.GetUniversalTime() : 0;
            string reason = null;
            while (reason == null)
            {
                // Outside flight, or while flight is still loading, the vessel is null, so only
                // the time, scene, program and sequence conditions can end the wait.
                Vessel v = HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ready ? FlightGlobals.ActiveVessel : null;
                reason = Met(until, v);
                if (reason == null && stopOnEvent && Autopilot.I.Log.LastId > firstEvent) reason = "flight event";
                if (reason == null && ChatApi.Waiting > 0) reason = "the player said something";
                if (reason == null && UnityEngine.Time.realtimeSinceStartup - started >= timeout) reason = "timeout";
                // An abandoned call ends without setting a result.
                if (reason == null && c.Abandoned) { yield break; }
                if (reason == null) yield return null;
            }
            var result = new JObj();
            result.Add("stopped_because", reason);
            result.Add("waited_real_s", R(UnityEngine.Time.realtimeSinceStartup - started));
            if (Planetarium.fetch != null) result.Add("game_time_passed_s", R(Planetarium.GetUniversalTime() - startUT));
            // Reports at most 40 events logged since the wait began.
            var since = Autopilot.I.Log.Since(firstEvent, 40);
            if (since.Count > 0) result.Add("events", since);
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ready && FlightGlobals.ActiveVessel != null)
                result.Add("vessel", Brief(FlightGlobals.ActiveVessel));
            else
            {
                // Outside flight, say where the game went and what the flight plan did.
                result.Add("scene", GameApi.SceneName(HighLogic.LoadedScene));
                string steps = SequenceApi.Summary();
                if (steps != null) result.Add("flight_plan", steps);
            }
            result.Add("last_event_id", Autopilot.I.Log.LastId);
            // Any pending player messages are handed over in this reply.
            if (ChatApi.Waiting > 0) result.Add("player_messages", ChatApi.Take());
            c.Result = result;
        }

        /// <summary>A short situation report, used by wait so the model does not have to ask afterwards.</summary>
        public static JObj Brief(Vessel v)
        {
            // Height above ground is included only below 20 km and not in water. Apoapsis is
            // included only for a closed orbit, and orbit data only while in flight.
            var d = new JObj();
            d.Add("situation", v.situation.ToString());
            d.Add("body", Places.Name(v.mainBody));
            d.Add("met_s", R(v.missionTime, 0));
            d.Add("altitude_m", R(v.altitude, 0));
            if (v.radarAltitude < 20000 && !v.Splashed) d.Add("height_above_ground_m", R(v.radarAltitude, 0));
            d.Add("surface_speed", R(v.srfSpeed));
            d.Add("vertical_speed", R(v.verticalSpeed));
            if (!v.LandedOrSplashed)
            {
                var o = v.orbit;
                if (o.eccentricity < 1) { d.Add("apoapsis_m", R(o.ApA, 0)); d.Add("time_to_apoapsis_s", R(o.timeToAp, 0)); }
                d.Add("periapsis_m", R(o.PeA, 0));
            }
            d.Add("stage", v.currentStage);
            d.Add("throttle", R(v.ctrlState.mainThrottle, 2));
            Guidance.EngineStats(v, out _, out double thrust, out _, out _, out int flameOut);
            d.Add("thrust_kn", R(thrust, 0));
            if (flameOut > 0) d.Add("engines_flamed_out", flameOut);
            var vdv = v.VesselDeltaV;
            if (vdv != null && vdv.IsReady) d.Add("dv_left", R(vdv.TotalDeltaVActual, 0));
            var status = Autopilot.I.Status();
            if (Autopilot.I.Program != null) d.Add("autopilot", Autopilot.I.Program.Name + ": " + Autopilot.I.Program.Phase);
            else if (status["last_program"] != null) d.Add("last_program", status["last_program"]);
            string plan = SequenceApi.Summary();
            if (plan != null) d.Add("flight_plan", plan);
            return d;
        }

        /// <summary>
        /// Switch from physics warp to on-rails warp where the game allows it: on the surface or above
        /// the atmosphere.
        /// </summary>
        static void PreferRails()
        {
            // Acts only while physics (LOW) warp is the current mode. The rate is dropped to 1×
            // before the mode is switched.
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || TimeWarp.fetch == null || TimeWarp.WarpMode != TimeWarp.Modes.LOW) return;
            if (!v.LandedOrSplashed && v.altitude < v.mainBody.atmosphereDepth) return;   // in the air only physics warp is allowed
            if (TimeWarp.CurrentRateIndex != 0) TimeWarp.SetRate(0, true, false);
            TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
        }

        static IEnumerator SetTimeCmd(Call c)
        {
            Args a = c.Args;
            // The clock is moved with the active vessel's body in flight, and the home body
            // otherwise. The sun is judged at the vessel's position, or at the pad, or at 0,0 if
            // no pad is found.
            if (!HighLogic.LoadedSceneHasPlanetarium || Planetarium.fetch == null) throw new ApiException("The game's clock cannot be set in this scene.");
            double now = Planetarium.GetUniversalTime();
            CelestialBody body = HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null
                ? FlightGlobals.ActiveVessel.mainBody : FlightGlobals.GetHomeBody();
            double lat, lon;
            if (!Places.Pad(out lat, out lon)) { lat = 0; lon = 0; }
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null)
            { lat = FlightGlobals.ActiveVessel.latitude; lon = FlightGlobals.ActiveVessel.longitude; }

            double target;
            // Precedence is ut, then seconds, then hours, then sun.
            if (a.Has("ut")) target = a.Num("ut", 0);
            else if (a.Has("seconds")) target = now + a.Num("seconds", 0);
            else if (a.Has("hours")) target = now + a.Num("hours", 0) * 3600;
            else if (a.Has("sun")) target = SunAt(body, lat, lon, now, a.Num("sun", 0), a.Bool("rising", true));
            else throw new ApiException("Give one of: ut, seconds, hours, sun (degrees above the horizon, with rising: true or false).");
            // NaN here means the sun search found no crossing of that elevation in the scanned
            // span.
            if (double.IsNaN(target)) throw new ApiException("The sun never stands " + a.Num("sun", 0) + " degrees up there.");
            // The new time must be at least 0.5 s ahead.
            if (!(target > now + 0.5)) throw new ApiException("Only forward: the time asked for is not later than now (" + R(now, 0) + ").");

            // Any running warp is stopped first, with a short pause so the rate change takes hold.
            if (TimeWarp.fetch != null && TimeWarp.CurrentRateIndex > 0)
            {
                TimeWarp.fetch.CancelAutoWarp(-1, false);
                TimeWarp.SetRate(0, true, false);
                yield return new WaitSec(0.3f);
            }
            // Loaded craft are held on rails while the clock is set; those on the pad get their
            // pre-launch state back afterwards.
            var held = new System.Collections.Generic.List<Vessel>();
            var onPad = new System.Collections.Generic.HashSet<Vessel>();
            bool warped = false;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                // Only unpacked loaded vessels are held. Those still awaiting launch are
                // remembered so their status can be restored afterwards.
                foreach (var v in FlightGlobals.VesselsLoaded)
                    if (v != null && !v.packed)
                    {
                        if (v.situation == Vessel.Situations.PRELAUNCH) onPad.Add(v);
                        held.Add(v);
                    }
                if (held.Count > 0 && TimeWarp.fetch != null)
                {
                    // Rate index 1 in on-rails mode puts loaded craft on rails. If the game still
                    // reports index 0 after 0.3 s it has refused, and the clock is left untouched.
                    TimeWarp.fetch.Mode = TimeWarp.Modes.HIGH;
                    TimeWarp.SetRate(1, true, false);
                    yield return new WaitSec(0.3f);
                    warped = TimeWarp.CurrentRateIndex >= 1;
                    if (!warped) throw new ApiException("The game will not hold the craft on rails here (in the air, or under thrust), so its clock cannot be set: land, splash down or be in space first.");
                }
            }
            // The clock is set one frame after going on rails. Warp is dropped after a pause, and
            // the craft are given time to come back off rails before their state is checked.
            yield return null;
            Planetarium.SetUniversalTime(target);
            yield return new WaitSec(0.4f);
            if (warped) TimeWarp.SetRate(0, true, false);
            yield return new WaitSec(0.5f);
            // Craft that went from awaiting launch to LANDED while the clock moved are set back to
            // PRELAUNCH.
            foreach (var v in onPad)
                if (v != null && v.loaded && v.situation == Vessel.Situations.LANDED)
                    v.situation = Vessel.Situations.PRELAUNCH;
            double after = Planetarium.GetUniversalTime();
            // sun_deg is worked out with now equal to the final time, so the rotation angle is
            // zero and the sun direction is the current one.
            c.Result = new JObj().Add("ut", R(after, 1)).Add("was", R(now, 1)).Add("on_s", R(after - now, 1)).Add("held_on_rails", held.Count)
                .Add("sun_deg", R(SunElevation(body, lat, lon, after, after), 1));
        }

        /// <summary>How fast the surface point under a craft swings towards or away from the sun, rad/s.</summary>
        static double SunRate(CelestialBody body)
        {
            // The result is the body's spin rate minus the yearly rate of the planet that orbits
            // the sun directly, found by walking up referenceBody. For example, a 20000 s spin and
            // a 1e7 s year give a solar day of about 20040 s.
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (body == null) return 0;
            double spin = body.rotates && body.rotationPeriod != 0 ? 2 * Math.PI / body.rotationPeriod : 0;
            var planet = body;
            while (planet.referenceBody != null && planet.referenceBody != sun && planet.referenceBody != planet) planet = planet.referenceBody;
            double year = planet != sun && planet.orbit != null ? planet.orbit.period : 0;
            // A planet orbit inclined past 90 degrees runs backward, so its yearly rate is added
            // instead of subtracted.
            double dir = planet.orbit != null && Math.Cos(planet.orbit.inclination * Math.PI / 180) < 0 ? -1 : 1;
            return spin - (year > 0 ? dir * 2 * Math.PI / year : 0);
        }

        /// <summary>Degrees the sun stands above the horizon at a point, at time ut.</summary>
        static double SunElevation(CelestialBody body, double lat, double lon, double now, double ut)
        {
            // The sun's direction is held at its present value, and the surface point is rotated
            // about the body's axis by SunRate × (ut − now). "up" is the north-pole normal.
            var sun = Planetarium.fetch.Sun;
            if (body == null || sun == null || body == sun) return double.NaN;
            // The point is turned about the body's axis by the angle the sun moves through until ut.
            var up = body.GetSurfaceNVector(90, 0).normalized;
            var point = body.GetSurfaceNVector(lat, lon).normalized;
            // The point is split into its part along the axis and its part in the equatorial plane
            // (magnitude m). A second in-plane direction comes from a 0.01-degree step in
            // longitude, made perpendicular to the other two.
            var north = (body.GetSurfaceNVector(lat, lon + 0.01) - point);
            var levelUp = up * Vector3d.Dot(point, up);
            var east = point - levelUp;
            double m = east.magnitude;
            // At a pole m is near zero and rotation changes nothing, so the elevation comes
            // straight from the current sun direction.
            if (m < 1e-6)   // a pole: only the tilt out of the orbit is left
                return Math.Asin(Math.Max(-1, Math.Min(1, Vector3d.Dot(point, (sun.position - body.position).normalized)))) * Mathf.Rad2Deg;
            east = east / m;
            north = (north - up * Vector3d.Dot(north, up) - east * Vector3d.Dot(north, east)).normalized;
            double angle = SunRate(body) * (ut - now);
            var level = levelUp + m * (east * Math.Cos(angle) + north * Math.Sin(angle));
            var toward = (sun.position - body.position).normalized;
            // The dot product of the unit normal with the sun direction is the sine of the
            // elevation. It is clamped to [-1, 1] so rounding cannot push Asin out of range.
            return Math.Asin(Math.Max(-1, Math.Min(1, Vector3d.Dot(level.normalized, toward)))) * Mathf.Rad2Deg;
        }

        /// <summary>When the sun is <paramref name="degrees"/> above the horizon there (per <paramref name="rising"/>), first at or after now.</summary>
        static double SunAt(CelestialBody body, double lat, double lon, double now, double degrees, bool rising)
        {
            // The search spans 1.2 solar days, or 6 h when the body does not turn relative to the
            // sun. It steps span/720 and bisects the first crossing in the asked direction 30
            // times. For example, a 20040 s day gives 27.8 s steps, narrowed to about 3e-8 s.
            double spin = Math.Abs(SunRate(body));
            double span = spin > 1e-12 ? 2 * Math.PI / spin : 6.0 * 3600;   // one swing of the surface point past the sun
            double step = span / 720;
            double prev = now + 1;
            double prevE = SunElevation(body, lat, lon, now, prev);
            for (double t = prev + step; t < now + span * 1.2; t += step)
            {
                double e = SunElevation(body, lat, lon, now, t);
                // Rising needs elevation to pass from below to at or above the target; setting
                // needs the reverse. An elevation the sun never reaches gives no crossing and
                // returns NaN.
                if (rising ? prevE < degrees && e >= degrees : prevE > degrees && e <= degrees)
                {
                    double lo = t - step, hi = t;
                    for (int i = 0; i < 30; i++)
                    {
                        double mid = (lo + hi) / 2;
                        double em = SunElevation(body, lat, lon, now, mid);
                        if (rising ? em < degrees : em > degrees) lo = mid; else hi = mid;
                    }
                    return hi;
                }
                prev = t; prevE = e;
            }
            return double.NaN;
        }

        static IEnumerator WarpCmd(Call c)
        {
            Args a = c.Args;
            // rate sets a fixed warp rate (clamped to 0–7) and returns after half a second,
            // without a target. Otherwise ut wins over seconds, and to is used only with a vessel
            // in flight.
            if (!HighLogic.LoadedSceneHasPlanetarium || TimeWarp.fetch == null) throw new ApiException("Time warp is not available in this scene.");
            double now = Planetarium.GetUniversalTime();
            Vessel v = HighLogic.LoadedScene == GameScenes.FLIGHT ? FlightGlobals.ActiveVessel : null;

            if (a.Has("rate"))
            {
                int rate = (int)OrbitMath.Clamp(a.Int("rate", 0), 0, 7);
                TimeWarp.fetch.CancelAutoWarp(-1, false);
                TimeWarp.SetRate(rate, false, true);
                yield return new WaitSec(0.5f);
                c.Result = new JObj().Add("rate", TimeWarp.CurrentRate).Add("mode", TimeWarp.WarpMode == TimeWarp.Modes.HIGH ? "on_rails" : "physics");
                yield break;
            }

            double target = double.NaN;
            double lead = a.Num("lead_s", 0);
            if (a.Has("ut")) target = a.Num("ut", 0);
            else if (a.Has("seconds")) target = now + a.Num("seconds", 0);
            else
            {
                if (v == null) throw new ApiException("Give 'seconds' or 'ut' (the 'to' option needs a vessel in flight).");
                var o = v.orbit;
                switch ((a.Str("to", null) ?? "").ToLowerInvariant())
                {
                    case "apoapsis":
                    case "ap":
                        target = now + o.timeToAp;
                        break;
                    case "pe":
                    case "periapsis":
                        target = now + o.timeToPe;
                        break;
                    case "maneuver":
                    case "node":
                        if (v.patchedConicSolver == null || v.patchedConicSolver.maneuverNodes.Count == 0)
                            throw new ApiException("There is no maneuver node to warp to.");
                        target = v.patchedConicSolver.maneuverNodes[0].UT;
                        // Node warps stop 60 s early unless lead_s is given. An SOI warp aims 5 s
                        // past the patch end.
                        if (!a.Has("lead_s")) lead = 60;
                        break;
                    case "soi":
                    case "soi_change":
                        if (o.patchEndTransition == Orbit.PatchTransitionType.FINAL)
                            throw new ApiException("This trajectory never leaves " + Places.Name(o.referenceBody) + "'s sphere of influence.");
                        target = o.EndUT + 5;
                        break;
                    default:
                        throw new ApiException("Give one of: to (apoapsis|periapsis|node|soi), seconds, ut, or rate (0-7).");
                }
            }
            target -= lead;
            // A target less than 1 s away, after the lead, counts as already reached and no warp
            // starts.
            if (target - now < 1)
            {
                c.Result = new JObj().Add("warped_s", 0).Add("note", "already at or past that time");
                yield break;
            }

            host.Note("time warp for " + KSPUtil.PrintTimeCompact(target - now, false));
            // The timeout is in real seconds: default 120, range 5–600. A warp still running at
            // the timeout is left going, and the caller can call again.
            float timeout = (float)OrbitMath.Clamp(a.Num("timeout_s", 120), 5, 600);
            float started = UnityEngine.Time.realtimeSinceStartup;
            // A repeated call for the same target leaves a running on-rails warp alone.
            bool alreadyWarping = Math.Abs(target - lastWarpTarget) < 2 && TimeWarp.CurrentRateIndex > 0 && TimeWarp.WarpMode == TimeWarp.Modes.HIGH;
            if (!alreadyWarping)
            {
                TimeWarp.fetch.CancelAutoWarp(-1, false);
                PreferRails();
                TimeWarp.fetch.WarpTo(target, 8, 2.5);
            }
            lastWarpTarget = target;

            float lastProgressCheck = started;
            double lastUT = now;
            bool physicsFallback = false;
            int settleTries = 0;
            string stopped = null;
            int firstEvent = Autopilot.I.Log.LastId;
            while (stopped == null)
            {
                yield return null;
                double ut = Planetarium.GetUniversalTime();
                // Arrival is accepted within 0.5 s of the target.
                if (ut >= target - 0.5) { stopped = "arrived"; break; }
                if (UnityEngine.Time.realtimeSinceStartup - started > timeout) { stopped = "still warping"; break; }
                if (c.Abandoned) { stopped = "abandoned"; break; }
                if (Autopilot.I.Log.LastId > firstEvent && a.Bool("stop_on_event", true)) { stopped = "flight event"; break; }
                // Pending chat ends the call but is reported as "still warping", so an on-rails
                // warp keeps going.
                if (ChatApi.Waiting > 0) { stopped = "still warping"; break; }
                if (UnityEngine.Time.realtimeSinceStartup - lastProgressCheck > 3f)
                {
                    // No progress: a landed craft gets a few more tries on rails, otherwise fall back to physics warp.
                    if (!physicsFallback && ut - lastUT < 6 && TimeWarp.CurrentRateIndex == 0)
                    {
                        Vessel active = FlightGlobals.ActiveVessel;
                        if (active != null && active.LandedOrSplashed && settleTries++ < 5)
                        {
                            TimeWarp.fetch.CancelAutoWarp(-1, false);
                            PreferRails();
                            TimeWarp.fetch.WarpTo(target, 8, 2.5);
                        }
                        else
                        {
                            physicsFallback = true;
                            TimeWarp.fetch.CancelAutoWarp(-1, false);
                            TimeWarp.SetRate(3, false, false);
                        }
                    }
                    lastProgressCheck = UnityEngine.Time.realtimeSinceStartup;
                    lastUT = ut;
                }
            }

            // Only an on-rails warp stopped by timeout or chat is left running. Any other stop
            // cancels the warp unless it arrived cleanly at 1×. The remembered target is then
            // cleared so the next call starts fresh.
            bool leaveRunning = stopped == "still warping" && !physicsFallback;
            if (!leaveRunning && (stopped != "arrived" || physicsFallback || TimeWarp.CurrentRateIndex != 0))
            {
                TimeWarp.fetch.CancelAutoWarp(-1, false);
                TimeWarp.SetRate(0, true, false);
                lastWarpTarget = double.NaN;
            }
            // Waits five frames so the rate change and the vessel report have settled.
            for (int i = 0; i < 5; i++) yield return null;

            var result = new JObj().Add("stopped_because", stopped)
                                   .Add("warped_s", R(Planetarium.GetUniversalTime() - now))
                                   .Add("ut", R(Planetarium.GetUniversalTime()));
            if (stopped == "still warping")
                result.Add("remaining_s", R(target - Planetarium.GetUniversalTime(), 0))
                      .Add("next", leaveRunning
                          ? "The warp is still running and will stop by itself; call warp again with the same arguments to keep waiting."
                          : "Call warp again with the same arguments to continue.");
            if (physicsFallback) result.Add("note", "on-rails warp was not allowed here (atmosphere or thrust), used 4x physics warp");
            if (ChatApi.Waiting > 0) result.Add("player_messages", ChatApi.Take());
            var events = Autopilot.I.Log.Since(firstEvent, 20);
            if (events.Count > 0) result.Add("events", events);
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null)
                result.Add("vessel", Brief(FlightGlobals.ActiveVessel));
            c.Result = result;
        }

        /// <summary>The target of the warp last started, so that a repeated call does not restart it.</summary>
        static double lastWarpTarget = double.NaN;

        static object Bodies(Args a)
        {
            // With a name, only the matching body is listed, with extra detail. An unknown name
            // matches nothing, so the empty list becomes an error.
            if (FlightGlobals.Bodies == null) throw new ApiException("No game is loaded.");
            string want = a.Str("name", null);
            CelestialBody onlyBody = string.IsNullOrEmpty(want) ? null : Places.Body(want);
            var list = new List<object>();
            foreach (var b in FlightGlobals.Bodies)
            {
                if (!string.IsNullOrEmpty(want) && b != onlyBody) continue;
                var d = new JObj();
                d.Add("name", Places.Name(b));
                if (b.orbit != null && b.referenceBody != null && b.referenceBody != b) d.Add("orbits", Places.Name(b.referenceBody));
                d.Add("radius_m", R(b.Radius, 0));
                d.Add("surface_gravity", R(b.GeeASL * Guidance.G0, 2));
                d.Add("mu", b.gravParameter);
                if (!double.IsInfinity(b.sphereOfInfluence)) d.Add("soi_m", R(b.sphereOfInfluence, 0));
                d.Add("atmosphere_m", b.atmosphere ? b.atmosphereDepth : 0);
                if (b.atmosphere && b.atmosphereContainsOxygen) d.Add("oxygen", true);
                // A suggested low orbit is 10 km above the air, or on an airless body 5% of the
                // radius rounded to whole km with a 10 km floor. A 300 km radius gives 15 km; 130
                // km gives 10 km. Ascent's default floor is 15 km instead.
                double lowAlt = b.atmosphere ? b.atmosphereDepth + 10000 : Math.Max(10000, Math.Round(b.Radius * 0.05 / 1000) * 1000);
                d.Add("low_orbit_m", lowAlt);
                d.Add("low_orbit_speed", R(OrbitMath.CircularSpeed(b, b.Radius + lowAlt), 0));
                d.Add("rotation_period_s", R(b.rotationPeriod, 0));
                if (b.orbit != null && b.referenceBody != null && b.referenceBody != b)
                    d.Add("orbit", new JObj().Add("sma_m", R(b.orbit.semiMajorAxis, 0)).Add("period_s", R(b.orbit.period, 0))
                        .Add("inclination_deg", R(b.orbit.inclination, 2)).Add("eccentricity", R(b.orbit.eccentricity, 3)));
                if (!string.IsNullOrEmpty(want))
                {
                    var kids = new List<object>();
                    foreach (var s in b.orbitingBodies) kids.Add(Places.Name(s));
                    if (kids.Count > 0) d.Add("satellites", kids);
                    d.Add("has_surface", b.hasSolidSurface);
                    d.Add("ocean", b.ocean);
                    // Synchronous orbit: where a point on the surface hangs still over the rotating body.
                    if (b.rotates && b.rotationPeriod != 0)
                    {
                        // The synchronous radius is (μT²/4π²)^(1/3). For example, μ = 4e12 and T =
                        // 20000 s give about 3435 km, so 2935 km altitude over a 500 km radius.
                        // The absolute value lets bodies that turn backward work too.
                        double sync = Math.Pow(b.gravParameter * Math.Pow(Math.Abs(b.rotationPeriod) / (2 * Math.PI), 2), 1.0 / 3.0) - b.Radius;
                        // Reported only when that orbit lies inside the body's sphere of
                        // influence.
                        if (sync + b.Radius < b.sphereOfInfluence)
                        {
                            d.Add("synchronous_orbit_m", R(sync, 0));
                            if (b.rotationPeriod < 0) d.Add("turns_backward", true);
                        }
                    }
                }
                list.Add(d);
            }
            if (list.Count == 0) throw new ApiException("No body named '" + want + "'.");
            return list;
        }

        static object Vessels(Args a)
        {
            // Debris, space objects, flags, dropped parts and unknown types are skipped unless
            // include_debris is set. Distance is given only for craft around the same body as the
            // active vessel.
            if (FlightGlobals.Vessels == null) throw new ApiException("No game is loaded.");
            bool includeDebris = a.Bool("include_debris", false);
            Vessel current = HighLogic.LoadedScene == GameScenes.FLIGHT ? FlightGlobals.ActiveVessel : null;
            var list = new List<object>();
            foreach (var s in FlightGlobals.Vessels)
            {
                if (s == null) continue;
                if (!includeDebris && (s.vesselType == VesselType.Debris || s.vesselType == VesselType.SpaceObject ||
                    s.vesselType == VesselType.Flag || s.vesselType == VesselType.Unknown || s.vesselType == VesselType.DroppedPart))
                    continue;
                var d = new JObj();
                d.Add("name", s.GetDisplayName());
                d.Add("id", s.persistentId);
                d.Add("type", s.vesselType.ToString().ToLowerInvariant());
                d.Add("situation", s.situation.ToString());
                d.Add("body", Places.Name(s.mainBody));
                if (s == current) d.Add("active", true);
                if (s.LandedOrSplashed) { d.Add("lat", R(s.latitude, 3)); d.Add("lon", R(s.longitude, 3)); }
                else if (s.orbit != null)
                {
                    if (s.orbit.eccentricity < 1) d.Add("apoapsis_m", R(s.orbit.ApA, 0));
                    d.Add("periapsis_m", R(s.orbit.PeA, 0));
                    d.Add("inclination_deg", R(s.orbit.inclination, 2));
                }
                if (current != null && s != current && s.mainBody == current.mainBody)
                    d.Add("distance_m", R((s.GetWorldPos3D() - current.GetWorldPos3D()).magnitude, 0));
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// A number is first tried as a persistentId. Then an exact, case-insensitive name match
        /// wins, and failing that, the first name containing the text. After trimming, an empty
        /// name matches the first vessel in the list as a partial match.
        /// </summary>
        public static Vessel FindVessel(string name)
        {
            Vessel partial = null;
            name = (name ?? "").Trim();
            if (uint.TryParse(name, out uint id))
                foreach (var v in FlightGlobals.Vessels) if (v != null && v.persistentId == id) return v;
            foreach (var v in FlightGlobals.Vessels)
            {
                if (v == null) continue;
                if (v.GetDisplayName().Equals(name, StringComparison.OrdinalIgnoreCase)) return v;
                if (partial == null && v.GetDisplayName().IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) partial = v;
            }
            return partial;
        }

        static object SetTarget(Args a)
        {
            var v = FlightApi.Active();
            string name = a.Require("name").Trim();
            // "none" and "clear" both remove the target.
            if (name.Equals("none", StringComparison.OrdinalIgnoreCase) || name.Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                FlightGlobals.fetch.SetVesselTarget((ITargetable)null, true);
                return new JObj().Add("target", null);
            }
            // Bodies are checked before vessels, so a vessel sharing a body's name cannot be
            // targeted by name, though it can be by id. The body being orbited is refused.
            var body = Places.Body(name);
            if (body != null)
            {
                if (body == v.mainBody) throw new ApiException("You are already orbiting " + Places.Name(body) + "; it cannot be the target.");
                FlightGlobals.fetch.SetVesselTarget(body, true);
            }
            else
            {
                var other = FindVessel(name);
                if (other == null) throw new ApiException("No body or vessel named '" + name + "'. Use bodies or vessels to list them.");
                if (other == v) throw new ApiException("A vessel cannot target itself.");
                FlightGlobals.fetch.SetVesselTarget(other, true);
            }
            host.Note("target: " + name);
            // The reply reads the vessel's target back after setting it, rather than echoing the
            // name given.
            return new JObj().Add("target", v.targetObject != null ? FlightApi.TargetInfo(v) : null);
        }

        static IEnumerator SwitchVessel(Call c)
        {
            // Switching to the craft already flown returns its summary and does nothing else.
            string name = c.Args.Require("name");
            if (!HighLogic.LoadedSceneIsGame || FlightGlobals.Vessels == null) throw new ApiException("No game is loaded.");
            Vessel target = FindVessel(name);
            if (target == null) throw new ApiException("No vessel named '" + name + "'. Use vessels to list them.");
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && target == FlightGlobals.ActiveVessel)
                { c.Result = FlightApi.VesselSummary(target, false); yield break; }

            // The running program is released with the throttle cut before control moves, so it
            // does not keep flying the vessel being left.
            Autopilot.I.Release("switching vessel", cutThrottle: true);
            host.Note("switching to '" + target.GetDisplayName() + "'");
            // A loaded craft in flight is switched to directly. Otherwise the game waits until it
            // can save, saves, and reloads flight focused on the target by its index in the vessel
            // list, waiting up to 180 s for the flight scene.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && target.loaded)
            {
                FlightGlobals.ForceSetActiveVessel(target);
                yield return new WaitSec(1f);
            }
            else
            {
                yield return GameApi.WaitClearToSave(6f);
                GameApi.SaveBeforeLeaving();                 // keeps the vessel we are leaving
                int index = FlightGlobals.Vessels.IndexOf(target);
                FlightDriver.StartAndFocusVessel("persistent", index);
                yield return SceneWatch.WaitFor(GameScenes.FLIGHT, 180f);
            }
            // The summary is taken after a settling pause, from whichever vessel is then active.
            yield return FlightApi.Settle(4f);
            c.Result = FlightApi.VesselSummary(FlightGlobals.ActiveVessel, false);
        }
    }
}
