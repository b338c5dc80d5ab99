/*
 * Reports what the air and the radio are doing to the active craft, or to the design open in the
 * editor, through two read-only handlers, "air" and "comms". FixedTick samples the flight every
 * third physics tick and keeps peak air pressure, peak angle off the flight path and peak
 * upsetting moment in the shared static `worst` record, which belongs to the vessel id held in
 * `watched`. Air reads that record back and can reset it. Air and FixedTick get forces from Sum,
 * and Air weighs them against Steering. In the editor, EditorAir uses EditorLift and Unsteady.
 * Comms builds Aerial entries, combines them with Together, turns the power into ranges through
 * the game's range model, and grades each world with Signal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// Why a plane will not climb, how hard a booster is being pressed on its
    /// way up, what the air is doing to the nose, whether a craft is unstable,
    /// and why it went silent.
    ///
    /// air     — what the air is doing to the craft NOW, and the worst of the
    ///            flight so far: pressure on the airframe, angle of attack and
    ///            sideslip, drag and lift, the turning moment, what the craft's
    ///            own steering has to work against. In the editor: where the
    ///            wings or fins give lift against the mass centre.
    /// comms   — the aerials, what they add up to, how far the radio reaches (a
    ///            ground station, another craft), which worlds it is heard from,
    ///            and in flight the signal and the path home.
    /// </summary>
    public static class AirApi
    {
        /// <summary>
        /// Id of the vessel whose peaks are held in `worst`. FixedTick replaces the record when the
        /// active vessel's id differs from it, and Air shows worst_so_far only while the active
        /// vessel still has this id.
        /// </summary>
        static Guid watched;
        /// <summary>
        /// Counts the ticks that pass the scene check. Only every third of them is sampled, which
        /// keeps the part sweep in Sum off most physics steps.
        /// </summary>
        static int tick;

        /// <summary>
        /// Both handlers are marked AlwaysAllowed because they only read state. The comms handler
        /// ignores its arguments.
        /// </summary>
        public static void Register(BridgeHost h)
        {
            // AlwaysAllowed: asking why a craft will not fly changes nothing.
            Rpc.Sync("air", "What the air is doing to the craft. In flight, measured: speed, Mach number, the pressure of the air, the angle the craft meets it at, drag and lift, and whether the air is steadying the craft or upsetting it (with what the craft has to steer against it), now and at the worst of the flight so far. In the editor: where the lift of wings or fins acts against the centre of mass. params: {reset: true forgets the flight's worst so far}",
                new SyncHandler(Air)).AlwaysAllowed = true;
            // And the radio: without it you cannot say why a craft went silent.
            // Works in flight AND in the editor, because a player asks this while
            // the thing is still only a design — "can this probe reach home, and
            // which of my aerials matter".
            Rpc.Sync("comms", "The craft's radio: its aerials and what they add up to, how far that reaches a ground station or a craft like itself, and which worlds it would still be heard from at their nearest and farthest. In flight also the signal now and the path it takes home. Works in the editor and in flight.",
                new SyncHandler(_ => Comms())).AlwaysAllowed = true;
        }

        /// <summary>
        /// Rounds to `digits` places and passes NaN or infinity through as NaN, so a bad figure
        /// stays visibly unrounded. For example R(1234.56, 0) gives 1235.
        /// </summary>
        static double R(double v, int digits = 1) { return double.IsNaN(v) || double.IsInfinity(v) ? double.NaN : Math.Round(v, digits); }

        /// <summary>Every third physics tick, in flight: what the air did to the
        /// craft, and the worst of it so far this flight.</summary>
        public static void FixedTick()
        {
            // Sampling happens only in the flight scene once the flight globals are ready.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT || !FlightGlobals.ready) return;
            // The counter is incremented before the test, so ticks 3, 6, 9 and so on are sampled.
            if (++tick % 3 != 0) return;
            Vessel v = FlightGlobals.ActiveVessel;
            // Packed (on rails) craft and kerbals on EVA are skipped, so their part forces are
            // never summed.
            if (v == null || !v.loaded || v.packed || v.isEVA) return;
            // Switching craft starts a fresh record, so peaks from one vessel are never reported
            // for another.
            if (v.id != watched) { watched = v.id; worst = new Worst(); }

            double q = v.dynamicPressurekPa;
            // Below 0.05 kPa or 5 m/s nothing is recorded at all, so a craft standing still or in
            // near vacuum leaves `worst` untouched.
            if (q < 0.05 || v.srfSpeed < 5) return;
            double t = v.missionTime;
            // Each new pressure peak stores its mission time, surface speed and altitude together,
            // so they describe the same moment.
            if (q > worst.Pressure) { worst.Pressure = q; worst.PressureAt = t; worst.PressureSpeed = v.srfSpeed; worst.PressureAltitude = v.altitude; }

            // The angle and moment are tracked only from 2 kPa up, so large angles flown in thin
            // air never count as the worst.
            if (q < 2 || v.ReferenceTransform == null) return;
            // The reference transform's up axis is taken as the nose. The angle between it and the
            // surface velocity runs from 0 to 180 degrees.
            Vector3 flying = ((Vector3)v.srf_velocity).normalized;
            Vector3 up = v.ReferenceTransform.up;
            double off = Vector3.Angle(up, flying);
            if (off > worst.Off) { worst.Off = off; worst.OffAt = t; worst.OffPressure = q; }

            // The turning moment against that, only worth working out when it is
            // really nose first: needs a sweep of the parts.
            if (off < 1.5) return;
            // Within 1.5 degrees of the flight path the moment is not computed. Air uses the same
            // threshold.
            Vector3 force, turning;
            Sum(v, out force, out turning);
            // Under the cross-product rule, a moment along up × flying turns the nose towards the
            // flight direction, so a positive projection steadies and a negative one upsets.
            Vector3 axis = Vector3.Cross(up, flying);
            float upset = Vector3.Dot(turning, axis.normalized); // − steadying, with the attitude hold off
            // `worst.Upset` starts at zero and stores the negated projection, so only upsetting
            // moments are recorded, as positive kN·m.
            if (-upset > worst.Upset) { worst.Upset = -upset; worst.UpsetAt = t; }
        }

        /// <summary>Drag and lift on `v` now, and the turning moment they make
        /// about its centre of mass (kN, kN·m).</summary>
        static void Sum(Vessel v, out Vector3 force, out Vector3 turning)
        {
            // Every force is taken about the vessel's centre of mass, with the lever arm from the
            // CoM to each force's point of application.
            force = Vector3.zero; turning = Vector3.zero;
            Vector3 com = v.CoM;
            foreach (Part p in v.parts)
            {
                // Parts without a transform cannot give world positions, so they are skipped.
                if (p == null || p.partTransform == null) continue;
                if (p.dragScalar > 0f)
                {
                    // Drag is the negated drag direction times its scalar and is applied at the
                    // part's centre-of-pressure offset.
                    Vector3 d = -p.dragVectorDir * p.dragScalar;
                    force += d;
                    turning += Vector3.Cross(p.partTransform.TransformPoint(p.CoPOffset) - com, d);
                }
                // Body lift is stored in part-local space, so both its vector and its application
                // point are converted to world space first.
                if (p.bodyLiftScalar != 0f)
                {
                    Vector3 l = p.partTransform.TransformDirection(p.bodyLiftLocalVector);
                    force += l;
                    turning += Vector3.Cross(p.partTransform.TransformPoint(p.bodyLiftLocalPosition) - com, l);
                }
                // Each lifting-surface module on a part adds its lift at the part's centre-of-lift
                // offset. Its own drag is added only when the module uses its internal drag model,
                // and that drag acts at the centre-of-pressure offset.
                foreach (PartModule m in p.Modules)
                {
                    ModuleLiftingSurface wing = m as ModuleLiftingSurface;
                    if (wing == null) continue;
                    force += wing.liftForce;
                    turning += Vector3.Cross(p.partTransform.TransformPoint(p.CoLOffset) - com, wing.liftForce);
                    if (wing.useInternalDragModel)
                    {
                        force += wing.dragForce;
                        turning += Vector3.Cross(p.partTransform.TransformPoint(p.CoPOffset) - com, wing.dragForce);
                    }
                }
            }
        }

        /// <summary>What the craft's own steering can ask of: its reaction wheels
        /// (kN·m), its swivelling engines (kN·m, their thrust times how far they
        /// reach), and how many surfaces and RCS units are working.</summary>
        static void Steering(Vessel v, out double wheels, out double engines, out int surfaces, out int thrusters)
        {
            // The outputs are zeroed first, so a craft with no steering parts reports zeros.
            wheels = engines = 0; surfaces = thrusters = 0;
            Vector3 com = v.CoM;
            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                foreach (PartModule m in p.Modules)
                {
                    ModuleReactionWheel w = m as ModuleReactionWheel;
                    // Only active wheels count, and only their pitch torque, scaled by the
                    // authority limiter percentage. A 5 kN·m wheel at 50% adds 2.5.
                    if (w != null) { if (w.wheelState == ModuleReactionWheel.WheelState.Active) wheels += w.PitchTorque * w.authorityLimiter / 100.0; continue; }
                    // Control surfaces are counted, not measured. No torque is derived for them.
                    if (m is ModuleControlSurface) { surfaces++; continue; }
                    ModuleRCS sw = m as ModuleRCS;
                    // An RCS module counts only when both of its enable flags are set. This is a
                    // count of modules, not of thrust.
                    if (sw != null) { if (sw.rcsEnabled && sw.isEnabled) thrusters++; continue; }
                    ModuleGimbal gb = m as ModuleGimbal;
                    // A gimbal that is locked contributes nothing.
                    if (gb != null && !gb.gimbalLock)
                    {
                        double thrust = 0;
                        // Only the thrust of ignited engines on the same part that have not flamed
                        // out is summed. A part whose engines give no thrust is skipped.
                        foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>())
                            if (e.EngineIgnited && !e.flameout) thrust += e.finalThrust;
                        if (thrust <= 0) continue;
                        double reach = (p.transform.position - com).magnitude;
                        // Moment is thrust × sin(range × limiter%) × distance from the part origin
                        // to the CoM. For example, 200 kN with a 5° range at 100% gives about 17.4
                        // kN sideways, and at 10 m that is about 174 kN·m.
                        engines += thrust * Math.Sin(gb.gimbalRange * gb.gimbalLimiter / 100.0 * Math.PI / 180.0) * reach;
                    }
                }
            }
        }

        static object Air(Args a)
        {
            // The editor is handled first and returns a design estimate instead of measured
            // forces.
            if (HighLogic.LoadedScene == GameScenes.EDITOR) return EditorAir();
            Vessel v = FlightApi.Active();
            // A reset also adopts the current vessel as `watched`, so FixedTick does not replace
            // the new record a second time.
            if (a.Bool("reset", false)) { worst = new Worst(); watched = v.id; }

            var o = new JObj().Add("vessel", v.GetDisplayName()).Add("situation", v.situation.ToString());
            CelestialBody body = v.mainBody;
            // The craft counts as in the air only if the body has an atmosphere, the craft is
            // below its top, and the density exceeds 1e-7 kg/m³.
            bool inAir = body != null && body.atmosphere && v.altitude < body.atmosphereDepth && v.atmDensity > 1e-7;
            o.Add("in_air", inAir);
            var notes = new List<string>();

            // Three outcomes follow: above the air, on rails (no forces are being worked out), or
            // measured.
            if (!inAir)
            {
                o.Add("measured", false);
                notes.Add(body != null && body.atmosphere
                    ? "Above the air of " + body.displayName.LocalizeRemoveGender() + " (it ends at " + R(body.atmosphereDepth / 1000.0, 0) + " km): nothing aerodynamic is acting."
                    : "No air here: nothing aerodynamic is acting.");
            }
            else if (v.packed || !v.loaded)
            {
                o.Add("measured", false);
                notes.Add("The craft is on rails (time warp, or just loaded): the air's forces are not being worked out. Ask again at normal speed.");
            }
            else
            {
                o.Add("measured", true);

                Vector3 vel = v.srf_velocity;
                double speed = v.srfSpeed, pressure = v.dynamicPressurekPa;
                o.Add("speed_ms", R(speed)).Add("mach", R(v.mach, 2))
                 .Add("air_pressure_on_craft_kPa", R(pressure, 2)).Add("air_density_kg_m3", R(v.atmDensity, 4))
                 .Add("altitude_m", R(v.altitude, 0));

                // Under 5 m/s the angles are meaningless, because the velocity direction is
                // dominated by noise.
                if (speed < 5 || v.ReferenceTransform == null)
                    notes.Add("Hardly moving through the air: there is next to no force from it.");
                else
                {
                    Vector3 flying = vel.normalized;
                    Transform nose = v.ReferenceTransform;
                    Vector3 up = nose.up;
                    // Expresses the flight direction in the nose's frame, where y runs along the
                    // nose. Angle of attack is atan2(z, y) and sideslip is atan2(x, y). Flying
                    // straight along the nose gives local (0,1,0) and 0° for both, while a 10°
                    // tilt towards z gives 10°.
                    Vector3 local = nose.InverseTransformDirection(flying);
                    double offWay = Vector3.Angle(up, flying);
                    o.Add("nose_off_the_way_it_flies_deg", R(offWay));
                    o.Add("angle_of_attack_deg", R(Math.Atan2(local.z, local.y) * 180.0 / Math.PI, 1))
                     .Add("sideslip_deg", R(Math.Atan2(local.x, local.y) * 180.0 / Math.PI, 1));

                    Vector3 force, turning;
                    Sum(v, out force, out turning);
                    // Drag is the part of the summed force that opposes the travel. Lift is the
                    // magnitude of everything perpendicular to it, sideways force included.
                    double drag = -Vector3.Dot(force, flying); // against its travel
                    double lift = Vector3.ProjectOnPlane(force, flying).magnitude;
                    o.Add("drag_kN", R(drag)).Add("lift_kN", R(lift));
                    // The ratio is given only above 0.5 kN of drag, so near-zero drag cannot
                    // inflate it.
                    if (drag > 0.5) o.Add("lift_to_drag", R(lift / drag, 2));
                    // Mass in tonnes times local gravity in m/s² gives kN. For example, 10 t ×
                    // 9.81 = 98.1 kN, and 49 kN of drag then reads as 0.5.
                    double weightKN = v.totalMass * FlightGlobals.getGeeForceAtPosition(v.CoM).magnitude;
                    if (weightKN > 0) o.Add("drag_as_part_of_weight", R(drag / weightKN, 2));

                    double wheels, engines; int surfaces, thrusters;
                    Steering(v, out wheels, out engines, out surfaces, out thrusters);
                    var steer = new JObj().Add("reaction_wheels_kNm", R(wheels)).Add("swivelling_engines_kNm", R(engines))
                        .Add("control_surfaces", surfaces).Add("rcs_thrusters_on", thrusters);
                    // This uses the same 1.5° threshold as FixedTick. Closer to the flight path
                    // the lever of the cross product is too small to mean anything.
                    if (offWay >= 1.5)
                    {
                        float upset = Vector3.Dot(turning, Vector3.Cross(up, flying).normalized);
                        // A ±0.05 kN·m dead band keeps tiny moments reported as "doing neither".
                        o.Add("air_is", upset > 0.05f ? "steadying" : (upset < -0.05f ? "upsetting" : "doing neither"));
                        o.Add("air_turns_the_nose_kNm", R(Math.Abs(upset)));
                        // A moment of exactly zero is described as turning back towards the flight
                        // path.
                        o.Add("air_turns_the_nose", upset >= 0 ? "back towards the way it is flying" : "further from the way it is flying");
                        if (upset < -0.05f)
                        {
                            double avail = wheels + engines;
                            // The tumbling warning needs no control surfaces and an upsetting
                            // moment above 80% of wheels plus gimbals. With 20 + 30 = 50
                            // available, an upset of 45 exceeds 40 and triggers it.
                            if (surfaces == 0 && -upset > avail * 0.8)
                                notes.Add("The air is turning the craft away from the way it flies with " + R(-upset) + " kN m, and its reaction wheels and swivelling engines can give " + R(avail) + ": it is at the edge of tumbling. "
                                    + "Bring the nose back to prograde now, throttle down to lessen the air's pressure, and next time keep closer to prograde while the pressure is high.");
                            else
                                notes.Add("The air is pushing the nose further from the way it flies (the craft is unstable here): the steering is holding it. Keep the angle small while the air presses this hard.");
                        }
                    }
                    else o.Add("air_is", "not turning it: the nose is on the way it flies");
                    // The steering block is added whether or not the nose is off the flight path.
                    o.Add("steering", steer);

                    // The structural warning needs both high pressure (over 20 kPa) and a large
                    // angle (over 8°).
                    if (pressure > 20 && offWay > 8)
                        notes.Add("The nose is " + R(offWay) + " degrees off the way it flies at " + R(pressure) + " kPa: that bends a tall craft and can break it (see structure). Turn more gently, or later, when the air is thinner.");

                    // The game's editor centre-of-lift finder is run on the flying craft. Any
                    // exception leaves the field out, and a positive value means the lift acts
                    // behind the CoM along the direction of flight.
                    try
                    {
                        bool noLift;
                        Ray col = EditorMarker_CoL.FindCoL(v.rootPart, vel, v.altitude, v.staticPressurekPa, v.atmDensity, out noLift);
                        if (!noLift) o.Add("lift_of_wings_and_fins_behind_mass_centre_m", R(Vector3.Dot(v.CoM - col.origin, flying), 2));
                    }
                    catch (Exception) { }
                }
            }

            // The peaks are shown only once something was recorded, and only for the vessel they
            // belong to.
            if (worst.Pressure > 0 && v.id == watched)
            {
                var w = new JObj().Add("greatest_air_pressure_kPa", R(worst.Pressure)).Add("at_mission_time_s", R(worst.PressureAt, 0))
                    .Add("at_speed_ms", R(worst.PressureSpeed, 0)).Add("at_altitude_m", R(worst.PressureAltitude, 0));
                // The angle and moment peaks may still be zero when the pressure never reached 2
                // kPa, so each is added only when set.
                if (worst.Off > 0) w.Add("nose_furthest_off_deg", R(worst.Off)).Add("that_at_mission_time_s", R(worst.OffAt, 0)).Add("with_air_pressure_kPa", R(worst.OffPressure));
                if (worst.Upset > 0) w.Add("strongest_upsetting_turn_kNm", R(worst.Upset)).Add("upset_at_mission_time_s", R(worst.UpsetAt, 0));
                o.Add("worst_so_far", w);
            }
            if (notes.Count > 0) o.Add("notes", notes);
            return o;
        }

        static object EditorAir()
        {
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            // An empty editor is an error, not an empty report.
            if (ship == null || ship.parts.Count == 0) throw new ApiException("The editor is empty.");
            var o = new JObj().Add("editor_craft", ship.shipName).Add("measured", false);
            var notes = new List<string>();

            Part root = EditorLogic.RootPart;
            CelestialBody home = Planetarium.fetch != null ? Planetarium.fetch.Home : null;
            int wings = 0, ctrl = 0;
            // Modules are counted, not parts. Control surfaces are tested first, so each counts
            // only as a control surface and never also as a wing.
            foreach (Part q in ship.parts)
                foreach (PartModule m in q.Modules)
                {
                    if (m is ModuleControlSurface) ctrl++;
                    else if (m is ModuleLiftingSurface) wings++;
                }
            o.Add("wings_and_fins", wings + ctrl).Add("of_them_control_surfaces", ctrl);

            if (wings + ctrl == 0 || root == null || home == null)
                notes.Add("No wings or fins: the air does not steady this craft. A rocket without fins is steered by engines that swivel and by reaction wheels alone, which is usual and enough if it stays close to prograde while the air is thick.");
            else
                try
                {
                    double behind, behindEmpty;
                    // EditorLift reports false when there is no lift or no centre of mass.
                    if (!EditorLift(ship, out behind, out behindEmpty)) notes.Add("Its wings or fins give no lift flying nose first.");
                    else
                    {
                        o.Add("lift_behind_mass_centre_m", R(behind, 2)).Add("with_tanks_empty_m", R(behindEmpty, 2));
                        // The design is stable only when the lift sits behind the mass centre both
                        // fully fuelled and empty. Zero counts as unstable.
                        o.Add("stable", behind > 0 && behindEmpty > 0);
                        string verdict = Unsteady(behind, behindEmpty);
                        if (verdict != null) notes.Add(verdict);
                    }
                }
                catch (Exception ex) { notes.Add("The centre of lift could not be worked out (" + ex.Message + ")."); }

            o.Add("for_an_aeroplane_see", "craft_info: aerodynamics (lift rating, take-off speed, wheels)");
            if (notes.Count > 0) o.Add("notes", notes);
            return o;
        }

        /// <summary>How far behind the centre of mass the lift of its wings and
        /// fins acts, at lowest altitude going nose first — with full tanks, and
        /// with them empty. Positive is behind: stable. False if it has none, or
        /// the editor is not open.</summary>
        internal static bool EditorLift(ShipConstruct ship, out double behind, out double behindEmpty)
        {
            // The outputs are zeroed first, so they read 0 on every false return.
            behind = behindEmpty = 0;
            Part root = EditorLogic.RootPart;
            CelestialBody home = Planetarium.fetch != null ? Planetarium.fetch.Home : null;
            if (root == null || home == null) return false;
            // The nose direction is the editor's vessel rotation applied to up.
            Vector3 up = EditorLogic.VesselRotation * Vector3.up; // nose up
            Vector3 full = Vector3.zero, empty = Vector3.zero;
            float mf = 0, me = 0;
            foreach (Part q in ship.parts)
            {
                // Each part's world centre of mass, weighted once by wet mass (dry plus resources)
                // and once by dry mass. For example, parts at heights 0 and 10 with masses 3 and 1
                // average to 2.5.
                Vector3 w = q.transform.position + q.transform.rotation * q.CoMOffset;
                float wet = q.mass + q.GetResourceMass();
                full += w * wet; mf += wet;
                empty += w * q.mass; me += q.mass;
            }
            // Guards both divisions against a massless design.
            if (mf <= 0 || me <= 0) return false;
            full /= mf; empty /= me;
            // The home world's pressure and density at 100 m stand in for low-altitude flight.
            double pressure = FlightGlobals.getStaticPressure(100, home);
            double density = FlightGlobals.getAtmDensity(pressure, FlightGlobals.getExternalTemperature(100, home), home);
            // The test velocity is 70 m/s with the nose pitched 1° about the root's right axis, so
            // lifting surfaces meet the air at a small angle and produce measurable lift.
            var dir = EditorLogic.VesselRotation * (Quaternion.AngleAxis(1f, root.transform.right) * Vector3.up) * 70;
            bool noLift;
            Ray c = EditorMarker_CoL.FindCoL(root, dir, 100, pressure, density, out noLift);
            if (noLift) return false;
            // Measured along the nose, the CoM minus the centre of lift is positive when the lift
            // is behind the mass.
            behind = Vector3.Dot(full - c.origin, up);
            behindEmpty = Vector3.Dot(empty - c.origin, up);
            return true;
        }

        /// <summary>The player's words for an aircraft whose lift sits AHEAD of
        /// its mass centre, or whose centre of mass moves aft of the lift as it
        /// burns fuel. Null if it is steady.</summary>
        internal static string Unsteady(double behind, double behindEmpty)
        {
            // Checked first, so a design unstable even when full gets this message rather than the
            // empty-tank one.
            if (behind <= 0) return "The lift of its wings or fins acts " + R(-behind, 2) + " m AHEAD of the centre of mass: the air will turn this craft round. Move them back (on a rocket, to the bottom), or the weight forward.";
            // For example, behind 0.4 and behindEmpty −0.2 gives "0.2 m behind the lift".
            if (behindEmpty <= 0) return "Stable with full tanks, but with them empty the centre of mass is " + R(-behindEmpty, 2) + " m behind the lift: it will become unstable as it burns its fuel. Move the wings or fins back.";
            return null;
        }

        /// <summary>Aerials of a given class combined: the strongest that adds up
        /// times (sum / strongest) to the power-weighted mean exponent, or the
        /// best single aerial if that is more.</summary>
        static double Together(List<Aerial> aerials, bool relayOnly)
        {
            // Aerials that do not combine count only towards `best`. The combined figure uses only
            // the combinable ones.
            double best = 0, paired = 0, sum = 0, weighted = 0;
            foreach (Aerial a in aerials)
            {
                if (!a.Works || (a.Kind == "internal" && relayOnly)) continue;
                // In relay mode only relay aerials count. Otherwise every working aerial does,
                // internal ones included.
                if (relayOnly && a.Kind != "relay") continue;
                best = Math.Max(best, a.Power);
                if (a.Combines) { paired = Math.Max(paired, a.Power); sum += a.Power; weighted += a.Power * a.Exponent; }
            }
            // The strongest combinable power × (sum/strongest)^(power-weighted mean exponent). Two
            // 500k aerials with exponent 0.75 give 500k × 2^0.75 ≈ 841k. If `paired` is above zero
            // then `sum` is too, so the division is guarded.
            double combined = paired > 0 ? paired * Math.Pow(sum / paired, weighted / sum) : 0;
            return Math.Max(best, combined);
        }

        static string Far(double metres)
        {
            // Distances that are not finite read as "nothing". Otherwise the largest fitting unit
            // is used, so 2.5e6 m reads as "2.5 Mm".
            if (double.IsNaN(metres) || double.IsInfinity(metres)) return "nothing";
            if (metres >= 1e9) return R(metres / 1e9, 2) + " Gm";
            if (metres >= 1e6) return R(metres / 1e6, 1) + " Mm";
            if (metres >= 1000) return R(metres / 1000, 1) + " km";
            return R(metres, 0) + " m";
        }

        /// <summary>Coverage curve: 3x^2 - 2x^3, zero beyond reach.</summary>
        static double Signal(double distance, double reach)
        {
            // x is the fraction of reach still left. At half the reach x = 0.5 and the signal is
            // 0.5, at zero distance it is 1, and at or beyond the reach, or with no reach, it is
            // 0.
            if (reach <= 0 || distance >= reach) return 0;
            double x = 1 - distance / reach;
            return x * x * (3 - 2 * x);
        }

        static string Named(CommNet.CommNode node)
        {
            // Falls back from display name to internal name, and then to "?".
            if (node == null) return "?";
            string n = node.displayName;
            if (string.IsNullOrEmpty(n)) n = node.name;
            // Some names are localisation tags starting with "#".
            try { if (!string.IsNullOrEmpty(n) && n.StartsWith("#")) n = KSP.Localization.Localizer.Format(n); }
            catch (Exception) { }
            // If formatting throws, the raw tag is kept.
            return n ?? "?";
        }

        static object Comms()
        {
            // In the editor the parts come from the design and there is no vessel, so the
            // flight-only sections below are skipped.
            bool editor = HighLogic.LoadedScene == GameScenes.EDITOR;
            var b = new JObj();
            IEnumerable<Part> parts;
            Vessel v = null;
            if (editor)
            {
                ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
                if (ship == null || ship.parts.Count == 0) throw new ApiException("The editor is empty.");
                b.Add("editor_craft", ship.shipName);
                parts = ship.parts;
            }
            else
            {
                v = FlightApi.Active();
                b.Add("vessel", v.GetDisplayName());
                parts = v.parts;
            }
            var notes = new List<string>();

            // Is this game using CommNet at all, and how hard is it?
            bool need = false;
            // These defaults apply if the game parameters cannot be read. `need` then stays false,
            // so the "switched off" note is added.
            double range = 1, dsn = 1; bool stations = true;
            try
            {
                need = CommNet.CommNetScenario.CommNetEnabled;
                var p = HighLogic.CurrentGame.Parameters.CustomParams<CommNet.CommNetParams>();
                range = p.rangeModifier; dsn = p.DSNModifier; stations = p.enableGroundStations;
                // The rules block appears only when the parameters were read successfully.
                b.Add("rules", new JObj().Add("signal_needed", need).Add("needed_to_steer_a_probe", need && p.requireSignalForControl)
                    .Add("range_multiplier", R(range, 2)).Add("ground_station_multiplier", R(dsn, 2))
                    .Add("extra_ground_stations", stations));
            }
            catch (Exception) { }
            if (!need) notes.Add("This game does not need a signal (CommNet is switched off): every craft can be steered and can send science from anywhere. The figures below are what they would be with it on.");

            // The aerials.
            var aerials = new List<Aerial>();
            var list = new List<object>();
            foreach (Part p in parts)
            {
                if (p == null) continue;
                foreach (PartModule m in p.Modules)
                {
                    ModuleDataTransmitter tx = m as ModuleDataTransmitter;
                    if (tx == null) continue;
                    // Power is scaled by the game's range multiplier for every later calculation,
                    // while the listed "power" field shows the unscaled figure.
                    var a = new Aerial { Part = p.partInfo != null ? p.partInfo.title : p.name,
                        Kind = tx.antennaType == AntennaType.RELAY ? "relay" : (tx.antennaType == AntennaType.INTERNAL ? "internal" : "direct"),
                        Power = tx.antennaPower * range, Exponent = tx.antennaCombinableExponent, Combines = tx.antennaCombinable, Works = true };
                    // In the editor every aerial counts as working. In flight CanComm decides, and
                    // an exception leaves it counted as working.
                    if (!editor) { try { a.Works = tx.CanComm(); } catch (Exception) { } }
                    aerials.Add(a);
                    var item = new JObj().Add("part", a.Part).Add("kind", a.Kind)
                        .Add("power", tx.antennaPower).Add("adds_up_with_others", a.Combines);
                    if (!editor && !a.Works) item.Add("working", false);
                    // Internal aerials get no data-rate field.
                    if (tx.antennaType != AntennaType.INTERNAL) item.Add("sends_science_mits_per_s", R(tx.DataRate, 2));
                    list.Add(item);
                }
            }
            b.Add("aerials", list);
            // `direct` combines every working aerial, while `relay` combines only the relay ones.
            double direct = Together(aerials, false), relay = Together(aerials, true);
            if (aerials.Count == 0)
                notes.Add("No aerial at all, not even a pod's own: with a signal needed, this craft cannot be steered without a pilot aboard and cannot send science.");
            // At most one "not working" note is added, however many aerials are down.
            foreach (Aerial a in aerials) if (!a.Works) { notes.Add("An aerial is not working (folded away, broken or without power): extend it."); break; }
            b.Add("power_together", R(direct, 0));
            if (relay > 0) b.Add("power_as_a_relay", R(relay, 0));

            // And what they reach.
            double dsnLevel = 1.0;
            // The facility level is used as a fraction where 1 is fully upgraded. It stays 1.0 if
            // it cannot be read.
            try { dsnLevel = ScenarioUpgradeableFacilities.GetFacilityLevel(SpaceCenterFacility.TrackingStation); } catch (Exception) { }
            double groundRange = GameVariables.Instance.GetDSNRange((float)dsnLevel) * dsn;
            CommNet.IRangeModel model = CommNet.CommNetScenario.RangeModel;
            // The range model's maximum range between the craft's combined power and the ground
            // station's power.
            double reach = model.GetMaximumRange(direct, groundRange);
            var r = new JObj().Add("to_the_tracking_station", Far(reach)).Add("to_the_tracking_station_m", R(reach, 0))
                .Add("tracking_station_power", groundRange);
            // The upgraded figure is shown only when the station is below full level.
            if (dsnLevel < 0.99) r.Add("with_the_tracking_station_fully_upgraded", Far(model.GetMaximumRange(direct, GameVariables.Instance.GetDSNRange(1f) * dsn)));
            // The other end is given the larger of this craft's relay and direct power, as if a
            // copy of it were listening.
            r.Add("to_a_craft_like_itself", Far(model.GetMaximumRange(direct, Math.Max(relay, direct))));
            b.Add("reach", r);

            // Which worlds this craft would still be heard from, at their nearest
            // and farthest, by this one's own signal.
            CelestialBody home = Planetarium.fetch != null ? Planetarium.fetch.Home : null;
            // Requires a home world and some aerial power. Otherwise no world list is produced.
            if (home != null && direct > 0)
            {
                var ws = new List<object>();
                foreach (CelestialBody body in FlightGlobals.Bodies)
                {
                    // The home world itself and bodies without an orbit are skipped.
                    if (body == null || body == home || body.orbit == null) continue;
                    double nearest, farthest;
                    // For a moon of home, the closest and farthest approach are its periapsis and
                    // apoapsis radii, adjusted by home's radius.
                    if (body.referenceBody == home)
                    { nearest = body.orbit.PeR - home.Radius; farthest = body.orbit.ApR + home.Radius; }
                    else if (body.referenceBody == home.referenceBody && home.orbit != null)
                    {
                        Orbit homeOrbit = home.orbit, other = body.orbit;
                        // For a world sharing home's parent, the nearest approach is the outer
                        // orbit's periapsis minus the inner one's apoapsis. For example, 20 Gm
                        // minus 14 Gm gives 6 Gm, and any overlap is clamped to zero.
                        nearest = other.semiMajorAxis > homeOrbit.semiMajorAxis ? other.PeR - homeOrbit.ApR : homeOrbit.PeR - other.ApR;
                        farthest = other.ApR + homeOrbit.ApR;
                        if (nearest < 0) nearest = 0;
                    }
                    else continue;
                    double heard = Signal(nearest, reach), atFarthest = Signal(farthest, reach);
                    ws.Add(new JObj().Add("world", body.displayName.LocalizeRemoveGender())
                        .Add("nearest", Far(nearest)).Add("signal_at_nearest", R(heard, 2))
                        .Add("farthest", Far(farthest)).Add("signal_at_farthest", R(atFarthest, 2))
                        .Add("heard", atFarthest > 0 ? "always" : (heard > 0 ? "only when near" : "never")));
                }
                b.Add("heard_from", ws);
                b.Add("heard_from_note", "Straight to the tracking station, from the world itself or close by it (a moon of it counts as its world). A relay nearer by, or more aerials that add up, changes it. The game also loses the signal when a world is in the way.");
            }

            // Where it is now.
            if (v != null)
            {
                CommNet.CommNetVessel cn = v.connection;
                // The connection object can be absent, so the section falls back to a note.
                if (cn == null) notes.Add("The game has no signal record for this craft yet.");
                else
                {
                    var now = new JObj().Add("connected", cn.IsConnected).Add("connected_home", cn.IsConnectedHome)
                        .Add("control", cn.ControlState.ToString());
                    // The signal and path are listed only while connected with a control path.
                    if (cn.IsConnected && cn.ControlPath != null)
                    {
                        now.Add("signal", R(cn.SignalStrength, 2));
                        var path = new List<object>();
                        foreach (CommNet.CommLink link in cn.ControlPath)
                            if (link != null)
                                path.Add(new JObj().Add("from", Named(link.start)).Add("to", Named(link.end))
                                    .Add("distance", Far(link.cost)).Add("signal", R(link.signalStrength, 2)));
                        now.Add("path_home", path);
                    }
                    if (home != null)
                    {
                        // Distance from home's surface, in metres, not from its centre.
                        double away = (v.GetWorldPos3D() - home.position).magnitude - home.Radius;
                        now.Add("distance_from_home", Far(away));
                        // A ratio of 1 or more means the craft is at or beyond its direct reach to
                        // the tracking station.
                        if (reach > 0) now.Add("of_its_reach_to_the_tracking_station", R(away / reach, 2));
                    }
                    b.Add("now", now);
                    // The no-signal note appears only when the game needs a signal. Its wording
                    // depends on whether crew control remains.
                    if (need && !cn.IsConnected)
                        notes.Add(cn.ControlState == CommNet.VesselControlState.KerbalFull || cn.ControlState == CommNet.VesselControlState.KerbalPartial
                            ? "No signal: the crew can still fly it, but science cannot be sent."
                            : "No signal: a probe cannot be steered until it is back in reach or a relay is in sight.");
                }
            }
            if (notes.Count > 0) b.Add("notes", notes);
            return b;
        }

        /// <summary>
        /// One entry per transmitter module. Power already includes the range multiplier, and Kind
        /// is "relay", "internal" or "direct".
        /// </summary>
        private sealed class Aerial { public string Part, Kind; public double Power, Exponent; public bool Combines, Works; }

        /// <summary>
        /// Peaks for the watched vessel. Times are mission seconds, Off is in degrees and Upset is
        /// positive kN·m of upsetting moment.
        /// </summary>
        private sealed class Worst
        {
            public double Pressure, PressureAt, PressureSpeed, PressureAltitude;
            public double Off, OffAt, OffPressure;
            public double Upset, UpsetAt;
        }

        /// <summary>
        /// Shared by FixedTick and Air. FixedTick replaces it when the craft changes, and Air
        /// replaces it on reset.
        /// </summary>
        static Worst worst = new Worst();
    }
}
