/*
 * Answers questions about the parts loaded in a Kerbal Space Program game and builds the
 * JSON-style summaries returned for them. Find turns a typed part name into an AvailablePart by
 * trying an exact lookup, then a normalised name or title match, and otherwise throws with
 * suggestions. List walks PartLoader.LoadedPartsList, drops unusable or locked parts, filters and
 * ranks the rest, and hands each survivor to Describe. Describe reads the part prefab's mass,
 * resources, nodes, variants (through Looks and ChangesShape), engines and modules into a JObj,
 * with more detail when full is set. The small predicates and SolidBurnSeconds also read prefab
 * modules, and the class keeps no state beyond the constant G0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AIBridge.Api
{
    public static class PartCatalog
    {
        /// <summary>
        /// Standard gravity in m/s². SolidBurnSeconds uses it to turn a specific impulse in seconds
        /// into exhaust velocity.
        /// </summary>
        private const double G0 = 9.80665;

        /// <summary>Can a normal craft use this part?</summary>
        public static bool IsUsable(AvailablePart ap)
        {
            // Every later step dereferences partPrefab, so a part whose prefab never loaded is
            // rejected here first.
            if (ap == null || ap.partPrefab == null) return false;
            // A part in the none category is treated as unusable, and so is one hidden by the tech
            // tree.
            if (ap.category == PartCategories.none) return false;
            if (ap.TechHidden) return false;
            return true;
        }

        /// <summary>Is it unlocked in the current career/science save? Sandbox counts as unlocked.</summary>
        public static bool IsUnlocked(AvailablePart ap)
        {
            // When no game is loaded, CurrentGame is null and is handled like sandbox, so every
            // part counts as unlocked.
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX) return true;
            // Career and science saves need both the tech researched and the part purchased;
            // either one alone gives false.
            return ResearchAndDevelopment.PartTechAvailable(ap) && ResearchAndDevelopment.PartModelPurchased(ap);
        }

        /// <summary>
        /// Resolve a part name the way a user would type it; a near miss such as "squadHighGainAntenna" or
        /// "Sepatron" is common.
        /// Tries, in order: the exact name as given and with underscores turned into dots; a normalised match that
        /// ignores case and everything but letters and digits, on the name and then on the title; otherwise it fails,
        /// naming the parts whose name or title contains the query's words.
        /// </summary>
        public static AvailablePart Find(string query)
        {
            // A null or empty query throws. A whitespace-only query passes this check and is
            // trimmed to nothing before the later passes.
            if (string.IsNullOrEmpty(query)) throw new ApiException("Part name is empty.");
            string q = query.Trim();
            // The second lookup lets a query typed with underscores, such as a_b, still find a
            // part named a.b.
            AvailablePart p = PartLoader.getPartInfoByName(q) ?? PartLoader.getPartInfoByName(q.Replace('_', '.'));
            // A hit without a prefab is not returned and falls through to the fuzzy passes.
            if (p != null && p.partPrefab != null) return p;

            // A name match returns at once, without the IsUsable check. A title match needs
            // IsUsable, keeps only the first one found, and is used only after the whole loop
            // finds no name match. So a name match late in the list beats a title match earlier.
            // For example, "Sepatron" normalises to "sepatron".
            string want = Normalise(q);
            AvailablePart exact = null;
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                if (ap.partPrefab == null) continue;
                if (Normalise(ap.name) == want) return ap;
                if (exact == null && IsUsable(ap) && Normalise(ap.title) == want) exact = ap;
            }
            if (exact != null) return exact;

            // Words are split on space, dot, underscore, hyphen and quote. Words shorter than 3
            // characters never score. For "big-s wing" only "big" and "wing" count, so a part
            // containing both in its name or title scores 2.
            string[] words = q.ToLowerInvariant().Split(new char[] { ' ', '.', '_', '-', '"' }, StringSplitOptions.RemoveEmptyEntries);
            var scored = new List<KeyValuePair<int, string>>();
            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                if (!IsUsable(ap)) continue;
                string name = (ap.name + " " + ap.title).ToLowerInvariant();
                int score = 0;
                foreach (string w in words) if (w.Length >= 3 && name.Contains(w)) score++;
                if (score > 0) scored.Add(new KeyValuePair<int, string>(score, ap.name + " (" + ap.title + ")"));
            }
            // Suggestions are sorted by score, highest first. List.Sort is unstable, so parts with
            // equal scores may come out in any order, and only the first six are kept.
            scored.Sort((x, y) => y.Key.CompareTo(x.Key));
            var similar = new List<string>();
            for (int i = 0; i < scored.Count && i < 6; i++) similar.Add(scored[i].Value);

            // The message quotes the query as given, before trimming.
            throw new ApiException("Unknown part '" + query + "'." + (similar.Count > 0
                ? " Similar: " + string.Join("; ", similar.ToArray())
                : " Use list_parts to search the catalog."));
        }

        /// <summary>Short origin tag: "stock" for Squad parts, otherwise the mod's own name.</summary>
        public static string Origin(AvailablePart ap)
        {
            // The first folder of partUrl decides the origin. "Squad/..." gives "stock" and
            // "SquadExpansion/Serenity/..." gives "Breaking Ground". A null partUrl splits to
            // nothing and gives "unknown". A bare "SquadExpansion" with no second folder returns
            // itself.
            string[] s = (ap.partUrl ?? "").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length == 0) return "unknown";
            if (s[0] == "Squad") return "stock";
            if (s[0] == "SquadExpansion" && s.Length > 1)
                return s[1] == "MakingHistory" ? "Making History" : s[1] == "Serenity" ? "Breaking Ground" : s[1];
            return s[0];
        }

        /// <summary>
        /// True when a model variant changes the part's shape: it moves or resizes one of the part's attach nodes.
        /// A plain recolouring changes none of them.
        /// </summary>
        public static bool ChangesShape(Part p, PartVariant v)
        {
            // A variant with no attach-node list is taken to be paint-only.
            if (v.AttachNodes == null) return false;
            // Variant nodes are paired with the part's nodes by id, and a variant node whose id
            // the part lacks is ignored. The squared-distance threshold of 0.000001 means a node
            // must move more than 0.001 m, or change size, to count.
            foreach (AttachNode node in v.AttachNodes)
                foreach (AttachNode mine in p.attachNodes)
                    if (mine.id == node.id)
                        if ((mine.position - node.position).sqrMagnitude > 0.000001f || mine.size != node.size) return true;
            return false;
        }

        /// <summary>The part's model variants, or null when it has none.</summary>
        public static List<object> Looks(Part p)
        {
            ModulePartVariants mpv = p.FindModuleImplementing<ModulePartVariants>();
            // Fewer than two variants gives null, so Describe then adds no variants key at all.
            if (mpv == null || mpv.variantList == null || mpv.variantList.Count < 2) return null;
            // A bare string is enough for every variant that only changes the paint, so the catalog stays short.
            // A variant that changes the part's shape, or that is shown or themed under another name, is reported
            // with the detail.
            var list = new List<object>();
            foreach (PartVariant v in mpv.variantList)
            {
                // The display name is localised before the comparison below. A localisation tag
                // that resolves to the variant's own Name therefore counts as the same name.
                string shown = KSP.Localization.Localizer.Format(v.DisplayName ?? "");
                string theme = v.themeName ?? "";
                bool shape = ChangesShape(p, v);
                // A variant named "Orange" with no display name, no theme and no node change
                // becomes just "Orange". If its display name were "Dark", it would become an
                // object with name and shown_as.
                if ((shown.Length == 0 || shown == v.Name) && (theme.Length == 0 || theme == v.Name) && !shape)
                {
                    list.Add(v.Name);
                    continue;
                }
                JObj o = new JObj().Add("name", v.Name);
                if (shown.Length > 0 && shown != v.Name) o.Add("shown_as", shown);
                if (theme.Length > 0 && theme != v.Name) o.Add("theme", theme);
                if (shape) o.Add("changes_shape", true);
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Lower-cases letters and digits with the invariant culture and drops everything else, so
        /// "Mk1-2 Command Pod" becomes "mk12commandpod". It needs a non-null string.
        /// </summary>
        private static string Normalise(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Handles list_parts. Every usable part, and every unlocked one unless include_locked is
        /// set, feeds the tallies. Category, mod and search then narrow the hits, which are ranked
        /// and described in brief form.
        /// </summary>
        public static object List(Args a)
        {
            string category = a.Str("category", null);
            // The origin filter is read from "mod", or from "from" when "mod" is absent.
            string mod = a.Str("mod", null) ?? a.Str("from", null);
            // Search words split on spaces and commas. Unlike Find, there is no minimum word
            // length.
            string[] words = (a.Str("search", null) ?? "").ToLowerInvariant().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The limit defaults to 80 and is clamped to 1–500, so 0 becomes 1 and 1000 becomes
            // 500.
            int limit = Math.Max(1, Math.Min(500, a.Int("limit", 80)));
            bool includeLocked = a.Bool("include_locked", false);

            // The tallies are counted before the category, mod and search filters, so they
            // describe the whole visible catalog, not just the hits.
            var categories = new SortedDictionary<string, int>();
            var froms = new SortedDictionary<string, int>();
            var themes = new SortedDictionary<string, int>();
            var hits = new List<KeyValuePair<int, AvailablePart>>();

            foreach (AvailablePart ap in PartLoader.LoadedPartsList)
            {
                if (!IsUsable(ap)) continue;
                if (!includeLocked && !IsUnlocked(ap)) continue;

                string cat = ap.category.ToString();
                // Increments an existing count, or starts it at 1 the first time a key is seen.
                categories[cat] = categories.TryGetValue(cat, out int c) ? c + 1 : 1;
                string from = Origin(ap);
                froms[from] = froms.TryGetValue(from, out int f) ? f + 1 : 1;

                // Theme sets are the only cue to a family when the names are cryptic, so the catalog counts them -
                // limited to variants that keep the part's shape.
                ModulePartVariants mpv = ap.partPrefab.FindModuleImplementing<ModulePartVariants>();
                if (mpv != null && mpv.variantList != null)
                    foreach (PartVariant v in mpv.variantList)
                    {
                        if (ChangesShape(ap.partPrefab, v)) continue;
                        // Without a theme name, the variant's own Name stands in as its set.
                        string t = string.IsNullOrEmpty(v.themeName) ? v.Name : v.themeName;
                        if (!string.IsNullOrEmpty(t)) themes[t] = themes.TryGetValue(t, out int n) ? n + 1 : 1;
                    }

                // Category must equal the enum name, ignoring case. Mod only needs to be a
                // substring of the origin, so "ground" matches "Breaking Ground".
                if (!string.IsNullOrEmpty(category) && !cat.Equals(category, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(mod) && from.IndexOf(mod, StringComparison.OrdinalIgnoreCase) < 0) continue;

                int score = 0;
                if (words.Length > 0)
                {
                    string name = (ap.name + " " + ap.title).ToLowerInvariant();
                    // Tags, size, category and origin count too ("decoupler radial", a mod's name), but a word found
                    // in the name or title weighs ten times more. Every word has to match somewhere.
                    string wide = (ap.tags + " " + ap.bulkheadProfiles + " " + cat + " " + from).ToLowerInvariant();
                    // For "radial decoupler" against a part titled "TT-38K Radial Decoupler", both
                    // words are in the title, giving 20. If "radial" were only in the tags, the
                    // score would be 11. A word found nowhere drops the part.
                    bool all = true;
                    foreach (string w in words)
                    {
                        if (name.Contains(w)) { score += 10; continue; }
                        if (wide.Contains(w)) { score += 1; continue; }
                        all = false; break;
                    }
                    if (!all) continue;
                }
                hits.Add(new KeyValuePair<int, AvailablePart>(score, ap));
            }

            // matched counts every hit before the limit cuts the list, so it can exceed returned.
            int matched = hits.Count;
            var ranked = new List<KeyValuePair<int, AvailablePart>>(hits);
            // Each hit's catalog position breaks ties in the sort. Equal scores, including the
            // all-zero scores of an unsearched call, keep catalog order even though List.Sort
            // itself is unstable.
            var index = new Dictionary<AvailablePart, int>();
            for (int i = 0; i < hits.Count; i++) index[hits[i].Value] = i;
            ranked.Sort((x, y) => x.Key == y.Key ? index[x.Value].CompareTo(index[y.Value]) : y.Key.CompareTo(x.Key));
            var list = new List<object>();
            // Only the top limit parts are described, in brief form.
            for (int i = 0; i < ranked.Count && list.Count < limit; i++) list.Add(Describe(ranked[i].Value, false));

            JObj r = new JObj().Add("matched", matched).Add("returned", list.Count);
            // The tallies are added only to an unfiltered call, where they describe the same set
            // that was searched.
            if (string.IsNullOrEmpty(category) && words.Length == 0 && string.IsNullOrEmpty(mod))
            {
                r.Add("categories", categories);
                r.Add("from", froms);
                // Only sets that recur are listed.
                var families = new SortedDictionary<string, int>();
                // A set needs at least 4 counted variants across all parts. Two variants of one
                // part under the same set count twice.
                foreach (var kv in themes) if (kv.Value >= 4) families[kv.Key] = kv.Value;
                if (families.Count > 0) r.Add("themes", families);
            }
            r.Add("parts", list);
            return r;
        }

        /// <summary>
        /// With full false, returns the compact entry used by List. With full true, it adds node
        /// geometry, the hatch, bounds, description, modules and tech.
        /// </summary>
        public static JObj Describe(AvailablePart ap, bool full)
        {
            Part p = ap.partPrefab;
            JObj d = new JObj();
            d.Add("name", ap.name);
            d.Add("title", ap.title);
            d.Add("category", ap.category.ToString());
            string from = Origin(ap);
            // In brief form, the origin is reported only for parts that are not stock.
            if (full || from != "stock") d.Add("from", from);

            // Built-in resources count toward the wet mass.
            double wetExtra = 0;
            JObj res = new JObj();
            // Capacity is reported as maxAmount. Wet mass instead adds the amount the prefab
            // holds, so a tank that starts partly filled shows the lighter figure.
            foreach (PartResource r in p.Resources)
            {
                res.Add(r.resourceName, Math.Round(r.maxAmount, 2));
                wetExtra += r.amount * r.info.density;
            }
            d.Add("dry_mass_t", Math.Round(p.mass, 4));
            // A part with no resources, or only empty ones, gets no wet_mass_t key.
            if (wetExtra > 0) d.Add("wet_mass_t", Math.Round(p.mass + wetExtra, 4));
            d.Add("cost", Math.Round(ap.cost));
            // Spaces are removed, so "size1, srf" is reported as "size1,srf".
            if (!string.IsNullOrEmpty(ap.bulkheadProfiles)) d.Add("size", ap.bulkheadProfiles.Replace(" ", ""));

            if (res.Count > 0) d.Add("resources", res);
            if (p.CrewCapacity > 0) d.Add("crew", p.CrewCapacity);

            var stack = new List<object>();
            // Bare ids here. In full mode they are replaced by the node objects built further
            // down.
            foreach (AttachNode n in p.attachNodes) stack.Add(n.id);
            d.Add("stack_nodes", stack);

            var looks = Looks(p);
            // Brief form gives only the number of variants. Full form gives the list Looks built.
            if (looks != null) { if (full) d.Add("variants", looks); else d.Add("variants", looks.Count); }
            // srfAttach lets this part mount onto a surface, while allowSrfAttach lets others
            // mount onto it.
            if (p.attachRules.srfAttach) d.Add("attaches_radially", true);
            if (!p.attachRules.allowSrfAttach) d.Add("accepts_radial_children", false);

            // Engines. Gimbal range lives on a separate module.
            var engines = new List<object>();
            // One gimbal module is looked up for the whole part, and its range is copied onto
            // every engine mode.
            ModuleGimbal gimbal = p.FindModuleImplementing<ModuleGimbal>();
            foreach (PartModule m in p.Modules)
            {
                ModuleEngines e = m as ModuleEngines;
                if (e == null) continue;
                // The curve is keyed by pressure in atmospheres: 0 is vacuum and 1 is sea level.
                // With 200 kN, an Isp of 300 in vacuum and 250 at sea level, sea-level thrust is
                // 200·250/300 ≈ 166.7 kN. A zero vacuum Isp gives 0.
                double vac = e.atmosphereCurve.Evaluate(0f), asl = e.atmosphereCurve.Evaluate(1f);
                var props = new List<string>();
                foreach (Propellant prop in e.propellants) props.Add(prop.name);
                JObj eng = new JObj();
                // The default id "Engine" is left out, so only named modes carry a mode key.
                if (!string.IsNullOrEmpty(e.engineID) && e.engineID != "Engine") eng.Add("mode", e.engineID);
                eng.Add("thrust_vac_kn", Math.Round(e.maxThrust, 1));
                eng.Add("thrust_asl_kn", Math.Round(vac > 0 ? e.maxThrust * asl / vac : 0, 1));
                eng.Add("isp_vac", Math.Round(vac));
                eng.Add("isp_asl", Math.Round(asl));
                eng.Add("propellants", string.Join("+", props.ToArray()));
                if (e.throttleLocked) eng.Add("throttleable", false);
                if (gimbal != null) eng.Add("gimbal_deg", Math.Round(gimbal.gimbalRange, 1));
                engines.Add(eng);
            }
            // One engine module gives an "engine" object. Several, such as a multi-mode engine,
            // give an "engine_modes" array.
            if (engines.Count == 1) d.Add("engine", engines[0]);
            else if (engines.Count > 1) d.Add("engine_modes", engines);

            // Function summary - this is what lets a model locate "a clamp" or "a fairing" without knowing the prefab's name.
            var traits = new List<object>();
            foreach (PartModule m in p.Modules)
            {
                // The else-if chain sends each module into at most one branch. A radial decoupler
                // with staging disabled adds nothing, while a non-staging stack decoupler gets the
                // jettisonable trait.
                if (m is ModuleAnchoredDecoupler radial)
                {
                    if (!radial.stagingEnabled) continue;
                    d.Add("decoupler", new JObj().Add("kind", "radial").Add("force", radial.ejectionForce));
                }
                else if (m is ModuleDecouple dec)
                {
                    if (dec.stagingEnabled)
                        d.Add("decoupler", new JObj().Add("kind", dec.isOmniDecoupler ? "separator (both sides)" : "stack")
                            .Add("releases_node", dec.explosiveNodeID).Add("force", dec.ejectionForce));
                    else
                        traits.Add("jettisonable (not staged by default)");
                }
                else if (m is ModuleCommand cmd) d.Add("command", cmd.minimumCrew > 0 ? "crewed (needs " + cmd.minimumCrew + ")" : "probe core");
                else if (m is ModuleSAS sas) d.Add("sas_level", sas.SASServiceLevel);
                else if (m is ModuleReactionWheel rw) d.Add("reaction_wheel_torque",
                    Math.Round((rw.PitchTorque + rw.YawTorque + rw.RollTorque) / 3f, 2));
                else if (m is ModuleRCS rcs) d.Add("rcs_thrust_kn", Math.Round(rcs.thrusterPower, 2));
                else if (m is ModuleDeployableSolarPanel sp) d.Add("solar_ec_per_s", Math.Round(sp.chargeRate, 2));
                else if (m is ModuleDataTransmitter dt) d.Add("antenna", new JObj()
                    .Add("power", dt.antennaPower).Add("type", dt.antennaType.ToString().ToLowerInvariant()));
                else if (m is ModuleScienceExperiment sci) traits.Add("experiment:" + sci.experimentID);
                else if (m is ModuleParachute) traits.Add("parachute");
                else if (m is LaunchClamp) traits.Add("launch_clamp");
                else if (m is ModuleProceduralFairing) traits.Add("fairing");
                else if (m is ModuleDockingNode dock) traits.Add("docking_port:" + dock.nodeType);
                else if (m is ModuleWheelBase wl) traits.Add(wl.wheelType == WheelType.LEG ? "landing_leg" : "wheel");
                else if (m is ModuleControlSurface) traits.Add("control_surface");
                else if (m is ModuleAblator) traits.Add("heat_shield");
                else if (m is ModuleResourceIntake) traits.Add("air_intake");
                else if (m is ModuleGenerator) traits.Add("generator");
                else if (m is ModuleCargoBay) traits.Add("cargo_bay");
                else if (m is ModuleLight) traits.Add("light");
                else if (m is ModuleResourceHarvester) traits.Add("drill");
                else if (m is ModuleResourceConverter) traits.Add("resource_converter");
                else if (m is ModuleActiveRadiator) traits.Add("radiator");
                else if (m is ModuleScienceContainer) traits.Add("science_storage");
            }
            // A compound part is placed by both of its ends, within its maximum reach.
            if (p is CompoundPart cp)
                traits.Add("compound_part: give \"on\" (where it is mounted) and \"to\" (what it connects to), reach "
                    + cp.maxLength + " m");
            // Wing detail is given only to Aero-category parts that carry a lifting surface.
            ModuleLiftingSurface wing = p.FindModuleImplementing<ModuleLiftingSurface>();
            if (wing != null && ap.category == PartCategories.Aero)
            {
                // Lift rating and, for a control surface, its deflection range.
                JObj wo = new JObj().Add("lift_rating", Math.Round(wing.deflectionLiftCoeff, 2));
                // Only when the lifting-surface module is itself a control surface is a deflection
                // range added.
                if (wing is ModuleControlSurface cs)
                    wo.Add("control_surface", true).Add("deflection_deg", Math.Round(cs.ctrlSurfaceRange, 1));
                d.Add("wing", wo);
            }
            ModuleResourceIntake intake = p.FindModuleImplementing<ModuleResourceIntake>();
            if (intake != null) d.Add("intake_area", Math.Round(intake.area, 4));
            ModuleWheelBase wheel = p.FindModuleImplementing<ModuleWheelBase>();
            // Landing legs share the wheel module but are excluded here. The three flags only
            // record whether the motor, steering and deployment modules are present.
            if (wheel != null && wheel.wheelType != WheelType.LEG)
            {
                ModuleWheels.ModuleWheelMotor motor = p.FindModuleImplementing<ModuleWheels.ModuleWheelMotor>();
                ModuleWheels.ModuleWheelSteering steer = p.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
                d.Add("wheel", new JObj()
                    .Add("powered", motor != null)
                    .Add("steers", steer != null)
                    .Add("retractable", p.FindModuleImplementing<ModuleWheels.ModuleWheelDeployment>() != null));
            }
            // Parts with a control surface get the control_surface trait from the chain above
            // instead, so the plain wing trait marks fixed lifting surfaces only.
            if (ap.category == PartCategories.Aero && p.FindModuleImplementing<ModuleLiftingSurface>() != null
                && p.FindModuleImplementing<ModuleControlSurface>() == null) traits.Add("wing");
            if (traits.Count > 0) d.Add("traits", traits);

            // Locked parts, which List shows only with include_locked, name the tech they need.
            if (!IsUnlocked(ap)) d.Add("locked", "needs tech: " + ap.TechRequired);

            if (full)
            {
                // Full node detail - size, position and direction - replaces the bare node ids.
                var nodes = new List<object>();
                foreach (AttachNode n in p.attachNodes)
                    nodes.Add(new JObj().Add("id", n.id).Add("size", n.size).Add("position", n.position).Add("direction", n.orientation));
                // Overwrites the bare id list added earlier with id, size, position and direction
                // per node.
                d["stack_nodes"] = nodes;
                if (p.srfAttachNode != null && p.attachRules.srfAttach)
                    d.Add("radial_node", new JObj().Add("position", p.srfAttachNode.position)
                        .Add("direction", p.srfAttachNode.orientation));
                // Where the crew hatch is: the airlock's angle around the part's axis and its height, in the part's frame.
                if (p.CrewCapacity > 0 && p.airlock != null)
                {
                    // The airlock is moved into the part's local frame. Atan2(z, x) gives its
                    // angle around the vertical axis, so an airlock at local (0, 1, 1) reports
                    // angle 90 and height 1.
                    Vector3 la = p.transform.InverseTransformPoint(p.airlock.position);
                    d.Add("hatch", new JObj().Add("angle", Math.Round(Mathf.Atan2(la.z, la.x) * Mathf.Rad2Deg))
                        .Add("height", Round2(la.y))
                        .Add("note", "mount ladders with radial.angle equal to this angle so they lead to the hatch"));
                }
                {
                // The bounds come from PartGeometry. Sizes and min/max per axis are rounded to
                // centimetres.
                Bounds b = PartGeometry.For(ap).Bounds;
                d.Add("extent_m", new JObj()
                    .Add("x", Round2(b.size.x)).Add("y", Round2(b.size.y)).Add("z", Round2(b.size.z))
                    .Add("y_min", Round2(b.min.y)).Add("y_max", Round2(b.max.y))
                    .Add("x_min", Round2(b.min.x)).Add("x_max", Round2(b.max.x))
                    .Add("z_min", Round2(b.min.z)).Add("z_max", Round2(b.max.z)));
                d.Add("manufacturer", ap.manufacturer);
                string desc = ap.description ?? "";
                // Descriptions over 320 characters are cut to 320 and end with an ellipsis.
                d.Add("description", desc.Length > 320 ? desc.Substring(0, 320) + "…" : desc);
                var mods = new List<object>();
                foreach (PartModule m in p.Modules) mods.Add(m.moduleName);
                d.Add("modules", mods);
                d.Add("tech_required", ap.TechRequired);
                }
            }
            return d;
        }

        /// <summary>
        /// Widens the float to double and rounds it to two decimals.
        /// </summary>
        private static double Round2(float v)
        {
            return Math.Round(v, 2);
        }

        public static bool IsEngine(Part p) { return p.FindModuleImplementing<ModuleEngines>() != null; }
        public static bool IsDecoupler(Part p)
        {
            // Only a decoupler with staging enabled counts, matching how Describe treats the
            // non-staging ones.
            ModuleDecouplerBase d = p.FindModuleImplementing<ModuleDecouplerBase>();
            return d != null && d.stagingEnabled;
        }
        public static bool IsParachute(Part p) { return p.FindModuleImplementing<ModuleParachute>() != null; }
        public static bool IsClamp(Part p) { return p.FindModuleImplementing<LaunchClamp>() != null; }
        public static bool IsFairing(Part p) { return p.FindModuleImplementing<ModuleProceduralFairing>() != null; }

        /// <summary>Seconds a throttle-locked motor burns at full thrust on its own full load of propellant.</summary>
        public static double SolidBurnSeconds(Part p)
        {
            ModuleEngines e = p.FindModuleImplementing<ModuleEngines>();
            // Positive infinity means there is no fixed burn time: no engine, or a throttleable
            // one.
            if (e == null || !e.throttleLocked) return double.PositiveInfinity;
            double mass = 0;
            foreach (PartResource r in p.Resources)
                foreach (Propellant prop in e.propellants)
                    if (prop.name == r.resourceName) mass += r.maxAmount * r.info.density;
            double isp = e.atmosphereCurve.Evaluate(0f);
            if (mass <= 0 || isp <= 0 || e.maxThrust <= 0) return double.PositiveInfinity;
            // Mass flow in t/s is thrust in kN over Isp·g0, using the vacuum Isp. For 300 kN at
            // Isp 200, the flow is 300/1961.33 ≈ 0.153 t/s, so 7.5 t of fuel burns for about 49 s.
            return mass / (e.maxThrust / (isp * G0));
        }
    }
}
