/*
 * Watches how the active vessel holds together in flight and answers the "structure" request.
 * FixedTick is driven from outside once per physics frame. On every third call it folds each
 * part's joint load, bend, sway and heat, and the vessel's g-force and pressure, into the shared
 * Worst record. It starts that record afresh whenever the active vessel changes, and Broke appends
 * joint failures to a list that is cleared at the same moment. Structure measures everything once
 * more on demand, sorts the worst parts into lists cut to a limit, and merges those lists with the
 * running record when it belongs to the same vessel. From that it derives a verdict and advice. In
 * the editor it hands the work to StructureEstimate instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// How well the craft is holding together. In flight this reads, every third physics frame, each joint and
    /// each part: how hard a loaded joint is being pulled and twisted against what breaks it, how far a part has
    /// been bent out of line, heat against its limit, and which joints have broken. In the editor it says what
    /// the same would be before launch.
    ///
    /// The cheat options of a save are part of the answer. Joints that cannot break, g-force or pressure limits
    /// that are off, heat that never kills: all of them change what the numbers mean, so they are reported
    /// rather than assumed.
    /// </summary>
    public static class StructureApi
    {
        /// <summary>
        /// Running maxima since the watched vessel was adopted or reset, each stored with the
        /// mission time it happened. Joint and Heat are fractions of the limit, where 1.0 means at
        /// the limit. Bend is in degrees, Sway in metres, G in g and Pressure in kPa. Samples
        /// counts the ticks that reached the end of FixedTick.
        /// </summary>
        private sealed class Worst
        {
            public double Joint, Bend, Sway, G, Pressure, Heat;
            public string JointWhere, BendWhere, HeatWhere;
            public double JointAt, BendAt, SwayAt, GAt, PressureAt, HeatAt;
            public int Samples;
        }

        /// <summary>
        /// This is replaced with a new instance rather than cleared, both by FixedTick on a vessel
        /// change and by Structure on reset.
        /// </summary>
        private static Worst worst = new Worst();
        /// <summary>
        /// Holds joint breaks oldest first; Broke keeps at most twelve.
        /// </summary>
        private static readonly List<JObj> breaks = new List<JObj>();
        /// <summary>
        /// Holds the id of the vessel that worst and breaks belong to. Structure only reports them
        /// while it equals the active vessel's id.
        /// </summary>
        private static Guid watched;
        /// <summary>
        /// Counts FixedTick calls that got past the scene check; only its remainder modulo three is
        /// used.
        /// </summary>
        private static int tick;

        public static void Register(BridgeHost h)
        {
            var method = Rpc.Sync("structure",
                "How well the craft is holding together. In flight: every joint's load against what breaks it, how far the craft is bent, heat, g-force and pressure against each part's limit, now and at the worst moment of the flight so far. In the editor: an estimate of the same before launch. params: {limit: how many of the worst to list (default 6), part: only joints of parts matching this, reset: true forgets the flight's worst so far}",
                Structure);
            method.AlwaysAllowed = true;
        }

        /// <summary>
        /// Rounds a value for output, mapping NaN and either infinity to NaN. For example,
        /// R(12.345) gives 12.3, and R(v, 0) gives a whole number.
        /// </summary>
        private static double R(double v, int digits = 1)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return double.NaN;
            return Math.Round(v, digits);
        }

        /// <summary>
        /// Records a joint of the active vessel coming apart under the given force: the part that was freed,
        /// what it was joined to, when, and how far the joint had been pulled. The last twelve are kept.
        /// </summary>
        public static void Broke(PartJoint link, float force)
        {
            // Every exception is swallowed, so a failed record never reaches the code reporting
            // the break.
            try
            {
                // A break reported with zero or negative force is not recorded.
                if (link == null || force <= 0) return;
                if (link.Child == null || link.Child.vessel == null) return;
                Vessel active = FlightGlobals.ActiveVessel;
                // Only breaks on the active vessel are kept. The list is not tied to watched here;
                // FixedTick clears it when the active vessel changes.
                if (link.Child.vessel != active) return;
                Part free = link.Child;
                // The share is read from the joint's state as it comes apart, so it shows how
                // stretched or loaded the joint was at the break.
                double share = link.joints != null ? Share(link) : 0;
                JObj seen = new JObj()
                    .Add("part", free.partInfo.title)
                    .Add("joined_to", link.Parent != null ? link.Parent.partInfo.title : "?")
                    .Add("at_met_s", R(free.vessel.missionTime, 1))
                    .Add("under_kn", R(force, 0))
                    .Add("pulled_apart_percent", R(share * 100, 0));
                breaks.Add(seen);
                // A thirteenth entry drops the oldest, so the list always holds the latest twelve.
                if (breaks.Count > 12) breaks.RemoveAt(0);
            }
            catch (Exception) { }
        }

        public static void FixedTick()
        {
            // Sampling only happens in the flight scene once FlightGlobals reports ready.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT || !FlightGlobals.ready) return;
            // The counter is incremented before the test, so samples fall on calls 3, 6, 9 and so
            // on.
            if ((++tick % 3) != 0) return;   // every third physics frame
            Vessel v = FlightGlobals.ActiveVessel;
            // A packed vessel is on rails with no physics, and an EVA kerbal is not sampled.
            if (v == null || !v.loaded || v.packed || v.isEVA) return;
            // Switching to another vessel drops the old maxima and breaks, so they are never
            // reported against the new craft.
            if (v.id != watched) { watched = v.id; worst = new Worst(); breaks.Clear(); }
            double now = v.missionTime;
            Part root = v.rootPart;
            if (root == null) return;
            // Rotating by this turns world orientations into the root part's frame, which lets
            // Bend ignore the whole craft turning.
            Quaternion rootBack = Quaternion.Inverse(root.transform.rotation);
            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                PartJoint link = p.attachJoint;
                if (link != null && link.joints != null)
                {
                    double share = Share(link);
                    // The comparison is strict, so a tie keeps the earlier location and time.
                    if (share > worst.Joint) { worst.Joint = share; worst.JointWhere = Between(p); worst.JointAt = now; }
                }
                double heat = HeatShare(p);
                if (heat > worst.Heat) { worst.Heat = heat; worst.HeatWhere = p.partInfo.title; worst.HeatAt = now; }
                // Bend and sway need a parent to compare against, so the root and unattached parts
                // stop here. Joint and heat were already sampled above.
                if (p == root || p.parent == null) continue;
                if (Moves(p)) continue;   // a hinge or a wheel is bent by design
                float bend = Bend(p, rootBack);
                if (bend > worst.Bend) { worst.Bend = bend; worst.BendWhere = Between(p); worst.BendAt = now; }
                // The part's current position in the root's frame is compared with orgPos, which
                // gives metres of displacement from where it was built.
                float sway = (root.transform.InverseTransformPoint(p.transform.position) - p.orgPos).magnitude;
                if (sway > worst.Sway) { worst.Sway = sway; worst.SwayAt = now; }
            }
            if (v.geeForce > worst.G) { worst.G = v.geeForce; worst.GAt = now; }
            // Static and dynamic pressure are summed in kPa, the same measure that Structure
            // reports as pressure now.
            double pressure = v.staticPressurekPa + v.dynamicPressurekPa;
            if (pressure > worst.Pressure) { worst.Pressure = pressure; worst.PressureAt = now; }
            // Each counted sample stands for three physics frames; Structure uses this to estimate
            // how long the flight was measured.
            worst.Samples++;
        }

        /// <summary>How far along towards breaking a loaded joint is: 1.0 is the pull that snaps it.</summary>
        private static double Share(PartJoint link)
        {
            // The out values are discarded here; only the ratio is wanted.
            float apart, stop; bool atStop;
            return Share(link, out apart, out stop, out atStop);
        }

        /// <summary>
        /// Examines each physics joint of the PartJoint and takes three ratios: stretch against the
        /// linear limit, force against breakForce, and torque against breakTorque. It returns the
        /// largest over all of them. For example, 0.03 m against a 1 m limit gives 0.03, and 40
        /// against a breakForce of 200 gives 0.2, so the result is 0.2. The apart and stop outputs
        /// are separate maxima and may come from different joints.
        /// </summary>
        private static double Share(PartJoint link, out float apart, out float stop, out bool atStop)
        {
            apart = 0;
            stop = 0;
            atStop = false;
            double worst = 0;
            List<ConfigurableJoint> joints = link.joints;
            for (int i = 0; i < joints.Count; i++)
            {
                ConfigurableJoint j = joints[i];
                // A joint with no connected body has no second anchor to measure against, so it is
                // skipped.
                if (j == null || j.connectedBody == null) continue;
                // This is the world-space distance between the two anchors, which coincide when
                // the joint is unloaded.
                float pulled = (j.transform.TransformPoint(j.anchor) - j.connectedBody.transform.TransformPoint(j.connectedAnchor)).magnitude;
                // A limit only exists when X motion is Limited. Otherwise the limit is zero and
                // the distance ratio stays 0.
                float limit = j.xMotion == ConfigurableJointMotion.Limited ? j.linearLimit.limit : 0;
                if (pulled > apart) apart = pulled;
                if (limit > stop) stop = limit;
                double byDistance = limit > 0 ? pulled / limit : 0;
                // currentForce/currentTorque are the constraint forces the solver has just applied at this joint,
                // measured against breakForce/breakTorque.
                float forceNow = j.currentForce.magnitude;
                float torqueNow = j.currentTorque.magnitude;
                // A zero or infinite threshold makes its ratio 0, so an unbreakable joint is
                // judged by distance alone.
                double byForce = j.breakForce > 0 && !float.IsInfinity(j.breakForce) ? forceNow / j.breakForce : 0;
                double byTorque = j.breakTorque > 0 && !float.IsInfinity(j.breakTorque) ? torqueNow / j.breakTorque : 0;
                // The joint is flagged as at its stop once the stretch passes 98% of the limit.
                if (byDistance > 0.98) atStop = true;
                worst = Math.Max(worst, Math.Max(byDistance, Math.Max(byForce, byTorque)));
            }
            return worst;
        }

        /// <summary>The angle between where this part sits now and where it was built to sit, taken against the
        /// part it is joined to; the rocket or vessel turning as a whole is taken out of it.</summary>
        private static float Bend(Part p, Quaternion rootBack)
        {
            // The parent's rotation is expressed in the root frame, and the child is measured
            // relative to it. If both have turned by the same amount the angle is 0; if the child
            // has tipped 2° further than built, it is 2.
            Part parent = p.parent;
            Quaternion now = rootBack * parent.transform.rotation;
            Quaternion nowRel = Quaternion.Inverse(now) * (rootBack * p.transform.rotation);
            Quaternion builtRel = Quaternion.Inverse(parent.orgRot) * p.orgRot;
            return Quaternion.Angle(nowRel, builtRel);
        }

        /// <summary>True for a part that moves by design (a kerbal, a wheel), and for everything fixed to a
        /// robotic part.</summary>
        private static bool Moves(Part p)
        {
            // Walks from the part up to the root. A robotic part anywhere on that path counts,
            // while the EVA and wheel checks apply only to the part itself.
            for (Part q = p; q != null; q = q.parent)
            {
                if (q.isRobotic()) return true;
                if (q == p && (q.isKerbalEVA() || q.FindModuleImplementing<ModuleWheelBase>() != null)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the higher of the core and skin fractions, with a non-positive limit giving 0.
        /// For example, a core at 900 K of 1200 gives 0.75 and a skin at 500 K of 2000 gives 0.25,
        /// so the result is 0.75.
        /// </summary>
        private static double HeatShare(Part p)
        {
            double inside = p.maxTemp > 0 ? p.temperature / p.maxTemp : 0;
            double skin = p.skinMaxTemp > 0 ? p.skinTemperature / p.skinMaxTemp : 0;
            return Math.Max(inside, skin);
        }

        private static string Between(Part p)
        {
            // The quoted "child on parent" form names the location of a joint, in both the running
            // worst and the reports.
            return p.parent == null ? p.partInfo.title : "'" + p.partInfo.title + "' on '" + p.parent.partInfo.title + "'";
        }

        private static string How(Part p)
        {
            // Surface attachment is told apart from every other attach mode.
            if (p.attachMode == AttachModes.SRF_ATTACH) return "on its surface";
            return "end to end";
        }

        private static object Structure(Args a)
        {
            // The limit is clamped to between 1 and 40: a request for 100 lists 40, and 0 lists 1.
            int limit = Math.Max(1, Math.Min(40, a.Int("limit", 6)));
            // The filter is a case-insensitive substring matched against a part's title or
            // internal name. With no filter, every part is shown.
            string part = a.Str("part", null);
            // The editor path returns the estimate at once and never applies reset.
            if (HighLogic.LoadedScene == GameScenes.EDITOR)
            {
                ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
                if (ship == null || ship.parts.Count == 0) throw new ApiException("The editor is empty.");
                return StructureEstimate.Estimate(ship, limit, part);
            }
            Vessel v = FlightApi.Active();
            // Reset also adopts the current vessel, so the next ticks fill a fresh record for it
            // without being cleared again.
            if (a.Bool("reset", false)) { worst = new Worst(); watched = v.id; breaks.Clear(); }

            JObj o = new JObj()
                .Add("vessel", v.GetDisplayName())
                .Add("parts", v.parts.Count)
                .Add("mass_t", R(v.totalMass, 2))
                .Add("situation", v.situation.ToString());
            // When the vessel is on rails the answer stops here with measured set to false; no
            // loads are read.
            if (v.packed || !v.loaded)
            {
                o.Add("measured", false);
                o.Add("note", "The craft is on rails (time warp, or just loaded): nothing is under load and nothing can break. Ask again at normal speed.");
                return o;
            }

            JObj rules = new JObj();
            bool joints = !CheatOptions.UnbreakableJoints;
            bool gLimits = false, pressure = false;
            // If the save's parameters cannot be read, both flags stay false and are reported as
            // not enforced.
            try
            {
                GameParameters.AdvancedParams ap = HighLogic.CurrentGame.Parameters.CustomParams<GameParameters.AdvancedParams>();
                gLimits = ap.GPartLimits;
                pressure = ap.PressurePartLimits;
            }
            catch (Exception) { }
            rules.Add("joints_can_break", joints)
                 .Add("parts_break_from_g_force", gLimits)
                 .Add("parts_break_from_pressure", pressure)
                 .Add("parts_break_from_heat", !CheatOptions.IgnoreMaxTemperature)
                 .Add("crash_damage", !CheatOptions.NoCrashDamage);
            o.Add("rules_in_this_save", rules);

            o.Add("now", new JObj()
                .Add("g_force", R(v.geeForce, 2))
                .Add("dynamic_pressure_kpa", R(v.dynamicPressurekPa, 2))
                .Add("mach", R(v.mach, 2))
                .Add("turning_deg_s", R(v.angularVelocity.magnitude * Mathf.Rad2Deg, 1)));

            Part root = v.rootPart;
            Quaternion rootBack = Quaternion.Inverse(root.transform.rotation);
            List<KeyValuePair<double, JObj>> pulled = new List<KeyValuePair<double, JObj>>();
            List<KeyValuePair<double, JObj>> bent = new List<KeyValuePair<double, JObj>>();
            List<KeyValuePair<double, JObj>> hot = new List<KeyValuePair<double, JObj>>();
            int connected = 0, reinforced = 0, autoStruts = 0, rigid = 0, clamps = 0;
            double maxPull = 0, maxBend = 0, maxSway = 0;
            // Starting at MaxValue means the first part sets the value. A location left null means
            // no part qualified, and that section is left out.
            double weakestG = double.MaxValue, weakestPressure = double.MaxValue;
            string weakestGWhere = null, weakestPressureWhere = null;
            double hottest = 0;

            foreach (Part p in v.parts)
            {
                if (p == null) continue;
                CompoundPart compound = p as CompoundPart;
                // Compound parts with a target count as struts; fuel lines, identified by internal
                // name, are excluded.
                if (compound != null && compound.target != null && p.partInfo.name != "fuelLine") reinforced++;
                if (p.autoStrutMode != Part.AutoStrutMode.Off) autoStruts++;
                if (p.rigidAttachment) rigid++;
                if (p.FindModuleImplementing<LaunchClamp>() != null) clamps++;
                if (p.gTolerance < weakestG) { weakestG = p.gTolerance; weakestGWhere = p.partInfo.title; }
                // Parts shielded from the airstream are left out of the weakest-pressure search.
                if (!p.ShieldedFromAirstream && p.maxPressure < weakestPressure) { weakestPressure = p.maxPressure; weakestPressureWhere = p.partInfo.title; }
                double heat = HeatShare(p);
                // The hottest value covers every part, whatever the filter.
                hottest = Math.Max(hottest, heat);
                bool shown = string.IsNullOrEmpty(part)
                    || p.partInfo.title.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.partInfo.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
                // A part is listed as hot only above half its limit, and only when it matches the
                // filter.
                if (heat > 0.5 && shown)
                    hot.Add(new KeyValuePair<double, JObj>(heat, new JObj()
                        .Add("part", p.partInfo.title).Add("id", p.flightID)
                        .Add("inside_k", R(p.temperature, 0)).Add("inside_limit_k", R(p.maxTemp, 0))
                        .Add("skin_k", R(p.skinTemperature, 0)).Add("skin_limit_k", R(p.skinMaxTemp, 0))
                        .Add("percent_of_limit", R(heat * 100, 0))));

                PartJoint link = p.attachJoint;
                // A part without a joint or parent, such as the root, is not counted as connected.
                if (link == null || link.joints == null || p.parent == null) continue;
                connected++;
                float apart, stop;
                bool atStop;
                double share = Share(link, out apart, out stop, out atStop);
                // The maxima cover all connected parts; the filter only trims the lists below.
                maxPull = Math.Max(maxPull, share);
                bool moving = Moves(p);
                // Parts that move by design add 0 to bend and sway, and stay out of the bent list.
                float bend = moving ? 0 : Bend(p, rootBack);
                float sway = moving ? 0 : (root.transform.InverseTransformPoint(p.transform.position) - p.orgPos).magnitude;
                maxBend = Math.Max(maxBend, bend);
                maxSway = Math.Max(maxSway, sway);
                if (!shown) continue;
                JObj seenPull = new JObj()
                    .Add("part", p.partInfo.title).Add("id", p.flightID)
                    .Add("joined_to", p.parent.partInfo.title).Add("joined", How(p));
                seenPull.Add("percent_of_breaking", R(share * 100, 1));
                seenPull.Add("pulled_apart_m", R(apart, 3));
                if (stop > 0) seenPull.Add("stop_at_m", R(stop, 2));
                if (!moving) seenPull.Add("bent_deg", R(bend, 2));
                if (atStop) seenPull.Add("at_its_stop", true);
                if (p.rigidAttachment) seenPull.Add("rigid", true);
                // The count is only shown when a part has more than one physics joint.
                if (link.joints.Count > 1) seenPull.Add("physics_joints", link.joints.Count);
                if (p.autoStrutMode != Part.AutoStrutMode.Off) seenPull.Add("autostrut", p.autoStrutMode.ToString());
                pulled.Add(new KeyValuePair<double, JObj>(share, seenPull));
                if (!moving)
                    bent.Add(new KeyValuePair<double, JObj>(bend, new JObj()
                        .Add("part", p.partInfo.title).Add("id", p.flightID).Add("joined_to", p.parent.partInfo.title)
                        .Add("bent_deg", R(bend, 2)).Add("out_of_place_m", R(sway, 3))));
            }
            // Each list is sorted in descending order of its key, so Top takes the worst first.
            pulled.Sort((x, y) => y.Key.CompareTo(x.Key));
            bent.Sort((x, y) => y.Key.CompareTo(x.Key));
            hot.Sort((x, y) => y.Key.CompareTo(x.Key));

            JObj loads = new JObj().Add("count", connected).Add("nearest_to_breaking_percent", R(maxPull * 100, 1));
            loads.Add("most_loaded", Top(pulled, limit));
            o.Add("joints", loads);

            o.Add("flex", new JObj()
                .Add("worst_bend_deg", R(maxBend, 2))
                .Add("furthest_out_of_place_m", R(maxSway, 3))
                .Add("most_bent", Top(bent, limit)));

            JObj heatReport = new JObj().Add("hottest_percent_of_limit", R(hottest * 100, 0));
            if (hot.Count > 0) heatReport.Add("hot_parts", Top(hot, limit));
            o.Add("heat", heatReport);

            if (weakestGWhere != null)
                o.Add("g_force", new JObj()
                    .Add("now", R(v.geeForce, 2)).Add("lowest_limit", R(weakestG, 0))
                    .Add("of", weakestGWhere).Add("percent_of_limit", R(v.geeForce / weakestG * 100, 0))
                    .Add("enforced", gLimits));
            if (weakestPressureWhere != null)
            {
                double now = v.staticPressurekPa + v.dynamicPressurekPa;
                o.Add("pressure", new JObj()
                    .Add("now_kpa", R(now, 1)).Add("lowest_limit_kpa", R(weakestPressure, 0))
                    .Add("of", weakestPressureWhere).Add("percent_of_limit", R(now / weakestPressure * 100, 0))
                    .Add("enforced", pressure));
            }

            JObj how = new JObj()
                .Add("struts", reinforced)
                .Add("autostruts", autoStruts)
                .Add("rigid_attachments", rigid)
                .Add("launch_clamps", clamps);
            o.Add("stiffening", how);

            // This section is only reported once FixedTick has sampled this same vessel.
            if (worst.Samples > 0 && watched == v.id)
            {
                JObj w = new JObj();
                w.Add("joint_percent_of_breaking", R(worst.Joint * 100, 1));
                if (worst.JointWhere != null) w.Add("joint", worst.JointWhere).Add("joint_at_met_s", R(worst.JointAt, 0));
                w.Add("bend_deg", R(worst.Bend, 2));
                if (worst.BendWhere != null) w.Add("bend_at", worst.BendWhere).Add("bend_at_met_s", R(worst.BendAt, 0));
                w.Add("out_of_place_m", R(worst.Sway, 3));
                w.Add("g_force", R(worst.G, 2)).Add("g_at_met_s", R(worst.GAt, 0));
                w.Add("pressure_kpa", R(worst.Pressure, 1)).Add("pressure_at_met_s", R(worst.PressureAt, 0));
                w.Add("heat_percent_of_limit", R(worst.Heat * 100, 0));
                if (worst.HeatWhere != null && worst.Heat > 0.5) w.Add("hottest", worst.HeatWhere).Add("heat_at_met_s", R(worst.HeatAt, 0));
                // This is the sample count times three frames times the physics step; for example,
                // 1000 samples at 0.02 s come to 60 s.
                w.Add("measured_for_s", R(worst.Samples * 3 * Time.fixedDeltaTime, 0));
                o.Add("worst_so_far", w);
            }
            if (breaks.Count > 0 && watched == v.id)
                o.Add("broken_in_this_flight", new List<object>(breaks.ToArray()));

            // Nearness and bendness take the larger of the current reading and this vessel's worst
            // so far.
            double nearness = Math.Max(maxPull, watched == v.id ? worst.Joint : 0);
            double bendness = Math.Max(maxBend, watched == v.id ? worst.Bend : 0);
            // Each measure is scaled so that 25% of breaking or 6° of bend equals 1. For example,
            // a pull of 0.08 gives 0.32 and a bend of 2.4° gives 0.4, so danger is 0.4 and the
            // verdict is "strained, with room to spare".
            double danger = Math.Max(nearness / 0.25, bendness / 6.0);
            string verdict = danger >= 1 ? "coming apart"
                : danger >= 0.5 ? "heavily strained"
                : danger >= 0.25 ? "strained, with room to spare"
                : "sound";
            o.Add("verdict", verdict);

            List<object> notes = new List<object>();
            // The joint advice needs joints that can break and a pull of at least 12%.
            if (joints && nearness >= 0.12)
                notes.Add("A joint has been pulled " + R(nearness * 100, 0) + "% of the way to where it breaks. Throttle down or turn more gently now, and do not use physics time warp (it softens every joint); in the next design put struts across that joint, use a wider decoupler or adapter there, or set autostrut on the heavy parts beyond it.");
            if (bendness >= 3.0)
                notes.Add("The craft has bent by " + R(bendness, 1) + " degrees at one joint. A rocket that bends like that steers badly (the engine no longer points through the centre of mass) and can fold up altogether: throttle down now, and stiffen that joint with struts or autostrut in the next design.");
            // The heat warning starts at 85% of the limit and is skipped when the save ignores max
            // temperature.
            if (hottest >= 0.85 && !CheatOptions.IgnoreMaxTemperature)
                notes.Add("A part is at " + R(hottest * 100, 0) + "% of the temperature that destroys it.");
            // The g-force warning needs g limits enforced and 70% of the weakest part's tolerance.
            if (gLimits && weakestGWhere != null && v.geeForce / weakestG >= 0.7)
                notes.Add("G-force is at " + R(v.geeForce / weakestG * 100, 0) + "% of what '" + weakestGWhere + "' stands.");
            if (notes.Count > 0) o.Add("notes", notes);
            o.Add("how_to_read", "In this game a loaded joint gives like a stiff spring and breaks once it has been pulled out to a stop (1 m for most). percent_of_breaking is how far towards that stop the joint has been pulled, and bent_deg how far it is bent out of line. In ordinary flight a joint is pulled one to three percent and bent under a degree. A craft that is pulled several percent and bent several degrees is folding, and is usually destroyed by its own parts hitting one another long before any joint reaches its stop. Both change from moment to moment, so judge by worst_so_far.");
            return o;
        }

        /// <summary>
        /// Copies up to limit entries from the front of an already sorted list, so fewer come back
        /// when the list is shorter.
        /// </summary>
        private static List<object> Top(List<KeyValuePair<double, JObj>> sorted, int limit)
        {
            List<object> list = new List<object>();
            for (int i = 0; i < sorted.Count && i < limit; i++) list.Add(sorted[i].Value);
            return list;
        }

        // ----------------------------------------------------------------------------------------------- editor

        /// <summary>A condensed structural note about the craft being built.</summary>
        public static JObj Brief(ShipConstruct ship)
        {
            // The editor brief is produced entirely by StructureEstimate.
            return StructureEstimate.Brief(ship);
        }
    }
}
