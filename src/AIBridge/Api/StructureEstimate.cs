/*
 * Estimates, for a craft in the editor, how hard each joint is loaded under thrust and how readily
 * the craft bends or folds. Phases turns the staging into phases, each holding the parts still
 * attached and the engines firing. Work(Phase) builds a Case for each phase at ignition and, when
 * delta-v data is ready, at burnout. Joints crossed by struts, autostruts or closed fairings are
 * coupled in one stiffness matrix, which Invert turns into flexibility; every other joint uses
 * only its own spring. Work(ship) picks the worst cases, writes prose notes and assembles a Full
 * and a Brief JSON object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AIBridge.Api
{
    // As cargas da estrutura do craft no editor, por junta: o que ela
    // tem de passar quando os motores acendem, quanto verga por g de
    // empurrão lateral e se o craft tomba sob o próprio empuxo, fase a fase.
    //
    // Além de listar, recomenda na prosa o que passou da margem.
    internal static class StructureEstimate
    {
        // O todo de uma fase do craft ao longo de uma queima: quem está lá,
        // empurrando ou parado.
        private sealed class Phase
        {
            /// <summary>
            /// KSP stage number s at which this phase was opened; the loop in Phases counts s
            /// downward.
            /// </summary>
            public int Stage;
            /// <summary>
            /// Set to raw.Count + 1 when the phase is kept, so skipped stages leave no gap in the
            /// numbering.
            /// </summary>
            public int Order;                  // 1 = primeira a queimar
            /// <summary>
            /// Parts whose Leaves stage is lower than Stage, so they are still attached during this
            /// phase.
            /// </summary>
            public HashSet<Part> Present;      // peças que vêm no pacote
            public HashSet<Part> Firing;       // as que empurram nesta fase
        }

        // Um caso: a fase, o ponto da queimada e o pior de cada conta.
        private sealed class Case
        {
            public Phase Phase;
            public bool End;                   // fim da queimada, não o acender

            /// <summary>
            /// Total mass of the tree under the chosen root, dry mass plus resources, with
            /// resources taken at ignition or at burnout.
            /// </summary>
            public double Mass;
            /// <summary>
            /// Sum of ThrustOf over the firing parts in that tree; zero turns off every
            /// thrust-driven figure in the case.
            /// </summary>
            public double Push;                // empurro líquido, kN

            /// <summary>
            /// Sum of the coupled softest compliance and the loose joints' shares; stays 0 when
            /// Push is 0.
            /// </summary>
            public double Folding;             // o tombamento da fase (1 = tomba)
            /// <summary>
            /// Largest Pull / Strength ratio over the case's joints, so 1.0 means a joint is at its
            /// limit.
            /// </summary>
            public double WorstPull;
            public double WorstBend;
            /// <summary>
            /// Sum of BendPerG over all joints, written out as all_bends_added_deg_per_g.
            /// </summary>
            public double SumBend;
            public double WorstThrustBend;

            /// <summary>
            /// Links whose AddLink call succeeded, counted by kind; Crossed is the number of
            /// distinct joints they cross.
            /// </summary>
            public int Struts, Autostruts, Fairings, Crossed;
            public bool Rough;                 // juntas cruzadas demais: tomadas como rígidas

            /// <summary>
            /// Joints gets one entry for each non-root part that is its own physics body; Links
            /// gets one for each link that crosses at least one unlocked joint.
            /// </summary>
            public readonly List<Joint> Joints = new List<Joint>();
            public readonly List<Link> Links = new List<Link>();
        }

        // Uma junta entre uma peça e o pai dela.
        private sealed class Joint
        {
            public Part Part;
            /// <summary>
            /// World position of the attach node, or of the part when it has none; used as the
            /// pivot for lever arms and pin offsets.
            /// </summary>
            public Vector3d At;
            /// <summary>
            /// Stiff times the span worked out from the attach size and the attach mode.
            /// </summary>
            public double Spring;
            /// <summary>
            /// Locked joints are skipped by Step, so no link crosses them, and they report zero
            /// bend and share.
            /// </summary>
            public bool Locked;
            /// <summary>
            /// Stack joints of size 2 or more with no docking node on either side; Describe reports
            /// them as hardly bending.
            /// </summary>
            public bool Three;
            /// <summary>
            /// Tonnes on the child side of the joint, which is everything in the subtree of Part.
            /// </summary>
            public double Far;
            /// <summary>
            /// kN the joint must pass on: the difference between the thrust the child side needs
            /// and the thrust it makes itself, or its weight when nothing pushes.
            /// </summary>
            public double Pull;
            public double Strength;
            /// <summary>
            /// Pull times the axial lever arm; this is the joint's diagonal entry in the tipping
            /// matrix.
            /// </summary>
            public double Moment;
            /// <summary>
            /// Moment of the lighter side's weight about the joint under one g of sideways push.
            /// </summary>
            public double Turning;
            /// <summary>
            /// Lateral offset of the pushed side's centre of mass crossed with the thrust axis,
            /// scaled by Pull.
            /// </summary>
            public Vector3d ThrustMoment;
            /// <summary>
            /// True when the child side carries less thrust per tonne than the rest, so the rest
            /// pushes on it.
            /// </summary>
            public bool FarPushed;
            /// <summary>
            /// This joint's part of the Folding ratio; Describe clamps it at 0 and MostShare
            /// ignores joints with a share of 0 or less.
            /// </summary>
            public double Share;
            public double BendPerG;
            public double ThrustBend;
            public List<string> HeldBy;
            /// <summary>
            /// Position in the crossed list, which owns rows and columns 3*Index to 3*Index+2 of
            /// the flexibility matrix; -1 until a link crosses the joint.
            /// </summary>
            public int Index = -1;
        }

        // Uma trava (strut, autostrut ou fairing) e as juntas que ela cruza.
        private sealed class Link
        {
            public string Kind;
            /// <summary>
            /// Human-readable text that AddLink appends to HeldBy of every joint on the path.
            /// </summary>
            public string Says;
            public Part A;
            public Part B;
            /// <summary>
            /// World point where the link pins its two bodies together; the pin stiffness depends
            /// on its offsets from the joints.
            /// </summary>
            public Vector3d At;
            public double Spring;
            /// <summary>
            /// Unlocked joints between A and B, in the order Step met them; Sign holds +1 for
            /// joints on A's side and -1 for joints on B's side.
            /// </summary>
            public readonly List<Joint> Path = new List<Joint>();
            public readonly List<int> Sign = new List<int>();
        }

        public sealed class Result
        {
            /// <summary>
            /// Full carries every joint and stage; Brief carries only the worst figures and the
            /// notes.
            /// </summary>
            public JObj Full;
            public JObj Brief;
        }

        const double G = 9.81;
        /// <summary>
        /// Multiplied by the span of a joint: a size-1 stack joint has span (1+1)*2 = 4, so its
        /// spring is 60000.
        /// </summary>
        const double Stiff = 15000.0;          // N·m/rad, por unidade de vão da junta
        const double LinkSpring = 24000.0;     // N·m/rad, a mola de uma trava
        const int MostWorkedOut = 200;         // passado disto as juntas cruzadas são tomadas como rígidas

        /// <summary>
        /// Rounds to the given digits; NaN and either infinity both come back as NaN.
        /// </summary>
        static double R(double v, int digits = 1)
        {
            return double.IsNaN(v) || double.IsInfinity(v) ? double.NaN : Math.Round(v, digits);
        }

        /// <summary>
        /// Unlike Brief, this has no try/catch and no part-count check, so exceptions from Work
        /// reach the caller; limit caps the weakest list and only filters it.
        /// </summary>
        public static JObj Estimate(ShipConstruct ship, int limit, string only)
        {
            return Work(ship, limit, only).Full;
        }

        // O resumo curto: o mesmo modelo, as mesmas fases, mas só as piores
        // e a recomendação em linha cheia.
        public static JObj Brief(ShipConstruct ship)
        {
            try
            {
                // With fewer than two parts there is no joint to report, so the result is null.
                if (ship == null || ship.parts.Count < 2)
                    return null;
                // A limit of 1 only shortens Full's weakest list, which Brief does not include.
                return Work(ship, 1, null).Brief;
            }
            catch (Exception ex)
            {
                BridgeHost.LogWarn("structure estimate failed: " + ex);
                return null;
            }
        }

        static Result Work(ShipConstruct ship, int limit, string only)
        {
            // Stays null unless delta-v data is ready. Null drops the burnout cases and makes
            // Leaves fall back to walking the decouplers.
            Dictionary<Part, DeltaVPartInfo> info = null;
            var dv = ship.vesselDeltaV;
            try
            {
                if (dv != null && dv.IsReady && dv.PartInfo != null && dv.PartInfo.Count > 0)
                {
                    info = new Dictionary<Part, DeltaVPartInfo>();
                    foreach (var pi in dv.PartInfo)
                        if (pi != null && pi.part != null)
                            info[pi.part] = pi;
                }
            }
            catch (Exception)
            {
                // Any failure while reading the delta-v data is treated the same as data that is
                // not ready.
                info = null;
            }
            // Phases always returns at least one phase, so cases is never empty and cases[0] is
            // always the first phase at ignition.
            var phases = Phases(ship, info, dv);

            var cases = new List<Case>();
            foreach (var ph in phases)
            {
                // For each phase the ignition case is added first and the burnout case after it;
                // StageTable relies on this order to pair them.
                cases.Add(Work(ph, false, info));
                if (info != null)
                    cases.Add(Work(ph, true, info));
            }

            // rep is the case with the highest Folding; on a tie the earlier case is kept, so
            // lift-off wins ties.
            var rep = cases[0];
            foreach (var c in cases)
                if (c.Folding > rep.Folding)
                    rep = c;

            // pullAt and thrustAt remember where each maximum occurred so the notes can name the
            // place; for bending only the size is kept.
            double worstPull = 0, worstBend = 0, worstThrust = 0;
            var pullAt = cases[0]; var thrustAt = cases[0];
            foreach (var c in cases)
            {
                if (c.WorstPull > worstPull) { worstPull = c.WorstPull; pullAt = c; }
                worstBend = Math.Max(worstBend, c.WorstBend);
                if (c.WorstThrustBend > worstThrust) { worstThrust = c.WorstThrustBend; thrustAt = c; }
            }

            var size = ShipConstruction.CalculateCraftSize(ship);
            float longAxis = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // The middle dimension: sum minus largest minus smallest, at least 0.3. For a size of
            // (1, 10, 3): long 10, side 14-10-1 = 3.
            float sideAxis = Mathf.Max(0.3f, size.x + size.y + size.z - longAxis
                                             - Mathf.Min(size.x, Mathf.Min(size.y, size.z)));

            JObj folding = null;
            // The folding block appears only when the most-folding case has thrust; with no thrust
            // anywhere rep stays cases[0] with Push 0.
            if (rep.Push > 0)
            {
                folding = new JObj().Add("ratio", R(rep.Folding, 2)).Add("means", Means(rep.Folding));
                if (cases.Count > 1)
                {
                    folding.Add("worst_at", Where(rep));
                    // The lift-off figure is added only when the worst case happened somewhere
                    // else.
                    if (rep != cases[0]) folding.Add("at_lift_off", R(cases[0].Folding, 2));
                }
            }

            // These counts cover every part of the ship, not just the parts present in one phase.
            int struts = 0, autostruts = 0, rigid = 0, clamps = 0;
            foreach (var p in ship.parts)
            {
                // A strut is a CompoundPart that carries a CModuleStrut.
                if (p is CompoundPart && p.FindModuleImplementing<CompoundParts.CModuleStrut>() != null) struts++;
                if (p.autoStrutMode != Part.AutoStrutMode.Off) autostruts++;
                if (p.rigidAttachment) rigid++;
                if (p.FindModuleImplementing<LaunchClamp>() != null) clamps++;
            }

            // Recomendação em prosa, só do que passou da margem.
            var notes = new List<object>();
            // The place of the worst case is named only when there are several cases and the worst
            // is not lift-off.
            string atWhere = cases.Count > 1 && rep != cases[0] ? " (worst " + Where(rep) + ")" : "";
            var thinnest = MostShare(rep);
            string worstHere = thinnest != null
                ? " The joint with the largest share is " + Between(thinnest.Part) + "." : "";
            // The thresholds 1.0 and 0.5 match those in Means, so the note and the ratio's wording
            // agree.
            if (rep.Folding >= 1.0)
            {
                notes.Add("This craft folds up under its own thrust" + atWhere + ": its joints together are too soft for the push that goes through them (ratio " + R(rep.Folding, 2) + ", and 1 is the point of folding)."
                    + worstHere + " Make the thin part shorter or wider (a 2.5 m joint hardly bends), put the heavy thing lower, run struts past the thin joints (a strut pinned beside a joint it crosses stops it turning; one strut over a long run of joints still lets them zigzag), set autostrut on the parts beyond them, or use less thrust.");
            }
            else if (rep.Folding >= 0.5)
            {
                notes.Add("This craft is close to folding under its own thrust" + atWhere + " (ratio " + R(rep.Folding, 2) + ", and 1 is the point of folding): expect it to sway, and to go if it is turned hard." + worstHere + " Stiffen the joints with the largest share_of_folding.");
            }

            // thrustAt names the place only when it differs from lift-off; a burn at lift-off goes
            // unnamed.
            if (worstThrust >= 2.0)
                notes.Add("One joint is bent " + R(worstThrust, 1) + " degrees by thrust alone (something pushing off to one side of where it is fixed, as a booster does" + (cases.Count > 1 && thrustAt != cases[0] ? ", " + Where(thrustAt) : "") + "): run a strut from its far end to the core.");

            // A ratio of 1.0 or more means the joint must pass on more than its breaking strength;
            // from 0.5 up only a margin warning is given.
            if (worstPull >= 1.0)
                notes.Add("One joint has to pass on more than it can hold" + (pullAt != cases[0] ? " " + Where(pullAt) : " when the first engines light") + ": it will stretch and then tear off. Join those two parts with something wider (a joint's strength goes up with the size of the attachment), or spread the thrust over more attachments.");
            else if (worstPull >= 0.5)
                notes.Add("The hardest-pulled joint is at " + R(worstPull * 100, 0) + "% of what it holds" + (pullAt != cases[0] ? " " + Where(pullAt) : "") + ": it should stand a straight climb, with little to spare for a hard turn.");

            if (worstBend >= 3.0)
                notes.Add("One joint would bend " + R(worstBend, 1) + " degrees for every g of sideways push: the craft will wobble there and steer badly. Run struts across that joint, set autostrut on the heavy parts beyond it, or join them with something wider (2.5 m joints hardly bend).");
            else if (worstBend >= 1.0)
                notes.Add("The most bendable joint gives " + R(worstBend, 1) + " degrees for every g of sideways push: noticeable in a hard turn, harmless in a gentle one.");

            // Slenderness is length over the middle dimension: 24 m long and 1.5 m wide gives 16,
            // which triggers the note when no struts or autostruts exist.
            if (longAxis / sideAxis > 12 && struts + autostruts == 0)
                notes.Add("The craft is " + R(longAxis / sideAxis, 0) + " times as long as it is wide, with no struts: make it shorter and wider, or stiffen it.");

            if (rep.Rough || cases[0].Rough)
                notes.Add("So many joints are crossed by struts and autostruts that the ones crossed were taken as rigid rather than worked out one by one: the folding figure is too low if those joints are still soft.");
            // Without delta-v data every phase only has its ignition case with current resources,
            // so burnout loads are never computed.
            if (info == null && phases.Count > 1)
                notes.Add("The game's delta-v reckoning was not ready, so every stage is taken with full tanks (the end of each burn, where a stage pushes hardest on what it carries, is not looked at). Ask again in a moment.");

            // O corpo do resumo: o craft no lançamento, cada junta e cada fase.
            var full = new JObj()
                .Add("editor_craft", ship.shipName)
                .Add("measured", false)
                .Add("parts", ship.parts.Count)
                .Add("mass_t", R(cases[0].Mass, 2));
            full.Add("first_engines_kn", R(cases[0].Push, 0));
            // Thrust-to-weight: kN divided by tonnes times g. For example 200 kN on 10 t gives 200
            // / 98.1 = 2.04.
            if (cases[0].Push > 0) full.Add("push_per_tonne_g", R(cases[0].Push / (cases[0].Mass * G), 2));
            full.Add("length_m", R(longAxis, 1)).Add("width_m", R(sideAxis, 1));

            var by = new List<KeyValuePair<double, JObj>>();
            foreach (var j in cases[0].Joints)
            {
                // only filters by a case-insensitive substring of the part's title or internal
                // name; filtered joints still count in the count field below.
                if (!string.IsNullOrEmpty(only) &&
                    j.Part.partInfo.title.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0 &&
                    j.Part.partInfo.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                by.Add(new KeyValuePair<double, JObj>(Rank(j), Describe(j, cases[0].Push > 0)));
            }
            by.Sort((x, y) => y.Key.CompareTo(x.Key));

            full.Add("joints", new JObj()
                .Add("count", cases[0].Joints.Count)
                .Add("hardest_pulled_percent", R(cases[0].WorstPull * 100, 0))
                .Add("most_bending_deg_per_g", R(cases[0].WorstBend, 2))
                .Add("all_bends_added_deg_per_g", R(cases[0].SumBend, 1))
                .Add("most_bent_by_thrust_deg", R(cases[0].WorstThrustBend, 2))
                .Add("weakest", Top(by, limit)));
            if (folding != null) full.Add("folding_under_thrust", folding);

            // The stage table appears whenever there is more than one phase or burnout cases
            // exist, even if there is a single phase.
            if (phases.Count > 1 || info != null)
                full.Add("stages", StageTable(cases, info != null, true));

            var stiffening = new JObj()
                .Add("struts", struts)
                .Add("autostruts", autostruts)
                .Add("rigid_attachments", rigid)
                .Add("launch_clamps", clamps);
            if (cases[0].Links.Count > 0) stiffening.Add("in_the_estimate", Counted(cases[0]));
            full.Add("stiffening", stiffening);

            if (notes.Count > 0) full.Add("notes", notes);
            full.Add("how_to_read",
                "An ESTIMATE made in the editor, where nothing is under load. joints: the craft at lift-off. pull_percent: what the joint must pass on when those engines light, against what it can hold (under 100 it cannot be torn off by thrust alone). bends_deg_per_g_sideways: how far the craft would bend at that joint under a sideways push of one g, from the stiffness the game gives the joint and whatever struts cross it; a gravity turn is a few tenths of a g, a hard turn in thick air one or two. folding_under_thrust: whether the craft's own thrust folds it up at its soft joints (1 is the point of folding; each joint's share_of_folding says where), worked out for every stage at the start and the end of its burn: stages lists each. Struts, autostruts and closed fairings are counted as the game makes them: each pins two parts together at one point, with a spring between them. Good for comparing designs and finding the weak place; the real figures come from this same command in flight.");

            // O resumo curto: o tombamento e o pior de cada conta.
            var brief = new JObj();
            if (folding != null) brief.Add("folding_under_thrust", folding);
            brief.Add("hardest_pulled_joint_percent", R(worstPull * 100, 0));
            brief.Add("most_bendable_joint_deg_per_g", R(worstBend, 2));
            brief.Add("most_bent_by_thrust_deg", R(worstThrust, 2));
            // Unlike Full, Brief adds the stage table only when there is more than one phase;
            // burnout data alone does not add it.
            if (phases.Count > 1)
                brief.Add("by_stage", StageTable(cases, info != null, false));
            if (cases[0].Links.Count > 0) brief.Add("stiffening_counted", Counted(cases[0]));
            if (notes.Count > 0) brief.Add("notes", notes);
            brief.Add("more", "an estimate; the structure command lists every joint");

            return new Result { Full = full, Brief = brief };
        }

        /// <summary>
        /// Bands: 1.0 or more folds, 0.5 or more is close, 0.25 or more sways, anything lower
        /// stands.
        /// </summary>
        static string Means(double folding)
        {
            if (folding >= 1.0) return "it folds up under its own thrust";
            if (folding >= 0.5) return "close to folding: it will sway and may go";
            if (folding >= 0.25) return "holds, and sways a little";
            return "stands up straight";
        }

        /// <summary>
        /// Order 1 is the first phase to fire, which is described as lift-off.
        /// </summary>
        static string Where(Case c)
        {
            if (c.Phase.Order == 1)
                return c.End ? "at the end of the first stage's burn" : "at lift-off";
            return "in stage " + c.Phase.Stage + " (the " + Ordinal(c.Phase.Order) + " to fire), "
                 + (c.End ? "at the end of its burn" : "as it lights");
        }

        /// <summary>
        /// Numbers 2 to 6 get words and every other number gets a "th" suffix; Where never passes
        /// 1.
        /// </summary>
        static string Ordinal(int n)
        {
            switch (n) { case 2: return "second"; case 3: return "third";
                         case 4: return "fourth"; case 5: return "fifth"; case 6: return "sixth"; }
            return n + "th";
        }

        /// <summary>
        /// Names the part and, when it has a parent, the parent it is joined to.
        /// </summary>
        static string Between(Part p)
        {
            return p.parent != null
                ? "'" + p.partInfo.title + "' on '" + p.parent.partInfo.title + "'"
                : "'" + p.partInfo.title + "'";
        }

        /// <summary>
        /// Returns null when no joint has a positive share; on a tie the joint met first is kept.
        /// </summary>
        static Joint MostShare(Case c)
        {
            Joint best = null;
            foreach (var j in c.Joints)
                if (j.Share > 0 && (best == null || j.Share > best.Share)) best = j;
            return best;
        }

        // quão apertada uma junta está: pelo puxão relativo, pelo que ela
        // segura do tombamento do craft e pela dobra
        static double Rank(Joint j)
        {
            // Each term is scaled so that 1.0 lines up with a warning threshold: pull at 100%,
            // share 0.5 (close to folding) and 6 degrees of bend. For pull 0.4, share 0.3 and bend
            // 3 degrees the terms are 0.4, 0.6 and 0.5, so the rank is 0.6.
            double rel = j.Strength > 0 ? j.Pull / j.Strength : 0.0;
            return Math.Max(rel, Math.Max(j.Share * 2.0, Math.Max(j.BendPerG, j.ThrustBend) / 6.0));
        }

        // cada junta: o que pende dela, o puxão, a força que aguenta, a
        // dobra e as travas que a cruzam
        static JObj Describe(Joint j, bool pushed)
        {
            // Joints exist only for non-root parts inside the tree, so p.parent is set here.
            var p = j.Part;
            var node = new JObj()
                .Add("part", p.partInfo.title)
                .Add("id", p.craftID)
                .Add("joined_to", p.parent.partInfo.title)
                .Add("joined", p.attachMode == AttachModes.SRF_ATTACH ? "on its surface" : "end to end");
            node.Add("hangs_on_it_t", R(j.Far, 2));
            node.Add("pull_at_ignition_kn", R(j.Pull, 0));
            node.Add("holds_up_to_kn", R(j.Strength, 0));
            node.Add("pull_percent", R(j.Strength > 0 ? j.Pull / j.Strength * 100 : 0, 0));

            // Three is tested before Locked because Three also sets Locked; only unlocked joints
            // report bend figures.
            if (j.Three)
                node.Add("bends", "hardly: a wide joint is three joints round the rim");
            else if (j.Locked)
                node.Add("bends", "not at all: rigid attachment is on");
            else
            {
                node.Add("bends_deg_per_g_sideways", R(j.BendPerG, 2));
                // Thrust bend and share are only meaningful when the case has push; without it
                // they were set to zero.
                if (pushed)
                {
                    node.Add("bends_deg_under_thrust", R(j.ThrustBend, 2));
                    node.Add("share_of_folding", R(Math.Max(0.0, j.Share), 2));
                }
            }

            if (j.HeldBy != null)
            {
                // Shows at most three crossing links, then a count of the rest: five links become
                // three names and "and 2 more".
                var ways = j.HeldBy.Count > 3
                    ? new List<string>(j.HeldBy.GetRange(0, 3))
                    : j.HeldBy;
                if (j.HeldBy.Count > 3) ways.Add("and " + (j.HeldBy.Count - 3) + " more");
                node.Add("crossed_by", ways);
            }

            if (p.autoStrutMode != Part.AutoStrutMode.Off)
                node.Add("autostrut", p.autoStrutMode.ToString());
            return node;
        }

        /// <summary>
        /// Takes the first limit entries of the list, which is already sorted; a limit of 0 or less
        /// gives an empty list.
        /// </summary>
        static List<object> Top(List<KeyValuePair<double, JObj>> sorted, int limit)
        {
            var list = new List<object>();
            for (int i = 0; i < sorted.Count && i < limit; i++)
                list.Add(sorted[i].Value);
            return list;
        }

        // Quantas travas de cada tipo entram na conta e quantas juntas elas cruzam.
        static string Counted(Case c)
        {
            // Gives for example "2 struts, 1 autostrut, across 5 joints", with " (taken as
            // rigid...)" added when the case is Rough.
            var parts = new List<string>();
            if (c.Struts > 0) parts.Add(c.Struts + (c.Struts == 1 ? " strut" : " struts"));
            if (c.Autostruts > 0) parts.Add(c.Autostruts + (c.Autostruts == 1 ? " autostrut" : " autostruts"));
            if (c.Fairings > 0) parts.Add(c.Fairings + (c.Fairings == 1
                ? " closed fairing holding what is in it" : " closed fairings holding what is in them"));
            return string.Join(", ", parts.ToArray()) + ", across " + c.Crossed
                 + (c.Crossed == 1 ? " joint" : " joints")
                 + (c.Rough ? " (taken as rigid: too many to work out)" : "");
        }

        // Cada fase do craft: massa, empurro, tombamento e o pior de cada
        // conta. Com acender e fim da queima, os casos saem aos pares numa
        // só linha da tabela.
        static List<object> StageTable(List<Case> cases, bool ends, bool full)
        {
            var list = new List<object>();
            for (int i = 0; i < cases.Count; i++)
            {
                var start = cases[i];
                var end = ends && i + 1 < cases.Count && cases[i + 1].Phase == start.Phase
                    ? cases[i + 1] : null;
                if (end != null) i++;

                var node = new JObj()
                    .Add("ksp_stage", start.Phase.Stage)
                    .Add("fires", start.Phase.Order);
                if (full) node.Add("engines", Engines(start.Phase));
                node.Add("thrust_kn", R(start.Push, 0));
                node.Add("mass_t", R(start.Mass, 2));
                if (end != null) node.Add("mass_at_burnout_t", R(end.Mass, 2));
                if (full && start.Mass > 0)
                    node.Add("push_per_tonne_g", R(start.Push / (start.Mass * G), 2));
                if (full && end != null && end.Mass > 0)
                    node.Add("push_per_tonne_g_at_burnout", R(end.Push / (end.Mass * G), 2));
                node.Add(end != null ? "folding_as_it_lights" : "folding", R(start.Folding, 2));
                if (end != null) node.Add("folding_at_burnout", R(end.Folding, 2));

                // The pair's folding representative is the burnout case only when its Folding is
                // strictly higher.
                var rep = end != null && end.Folding > start.Folding ? end : start;
                node.Add("hardest_pull_percent", R(Math.Max(start.WorstPull,
                                  end != null ? end.WorstPull : 0.0) * 100, 0));
                if (full)
                    node.Add("most_bent_by_thrust_deg", R(Math.Max(start.WorstThrustBend,
                                  end != null ? end.WorstThrustBend : 0.0), 2));

                var worst = MostShare(rep);
                // The largest share is reported only when the folding ratio is at least 0.05, so
                // near-zero noise is not named.
                if (worst != null && rep.Folding >= 0.05)
                    node.Add("largest_share_of_folding", Between(worst.Part) + " "
                                  + R(worst.Share, 2));
                if (full && rep.Links.Count > 0) node.Add("stiffening_counted", Counted(rep));

                list.Add(node);
            }
            return list;
        }

        /// <summary>
        /// Groups the firing engines by title in the order the Firing set yields them, giving text
        /// such as "Engine A x4, Engine B".
        /// </summary>
        static string Engines(Phase ph)
        {
            var count = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var p in ph.Firing)
            {
                var name = p.partInfo.title;
                if (!count.ContainsKey(name)) { count[name] = 0; order.Add(name); }
                count[name]++;
            }
            var parts = new List<string>();
            foreach (var name in order)
                parts.Add(count[name] > 1 ? name + " x" + count[name] : name);
            return string.Join(", ", parts.ToArray());
        }

        // O empurro de um motor, já com o limitador
        static double ThrustOf(Part p)
        {
            // Sums maxThrust scaled by the thrust limiter over every engine module: 200 kN at 50%
            // gives 100. A result above zero is what marks a part as an engine throughout this
            // file.
            double t = 0.0;
            foreach (var e in p.FindModulesImplementing<ModuleEngines>())
                t += e.maxThrust * e.thrustPercentage / 100.0;
            return t;
        }

        /// <summary>
        /// True for decouplers with staging enabled, anchored decouplers with staging enabled, and
        /// any launch clamp.
        /// </summary>
        static bool Decoupler(Part p)
        {
            foreach (var m in p.Modules)
            {
                var d = m as ModuleDecouple;
                if (d != null && d.stagingEnabled) return true;
                var a = m as ModuleAnchoredDecoupler;
                if (a != null && a.stagingEnabled) return true;
                if (m is LaunchClamp) return true;
            }
            return false;
        }

        // O estágio em que a peça deixa o craft: o do deltaV quando há,
        // senão o do desacoplador mais alto no caminho até a raiz
        static int Leaves(Part p, Dictionary<Part, DeltaVPartInfo> info)
        {
            DeltaVPartInfo d;
            // With delta-v data the game's decouple stage is used directly.
            if (info != null && info.TryGetValue(p, out d)) return d.decoupleStage;
            // Without it, the highest inverseStage among decouplers on the path to the root, the
            // part itself included; -1 when there is none, which keeps the part present in every
            // stage.
            int best = -1;
            for (var q = p; q != null; q = q.parent)
                if (Decoupler(q)) best = Math.Max(best, q.inverseStage);
            return best;
        }

        // As fases do craft ao longo do voo: em cada estágio, as peças que
        // ainda estão lá e as que empurram. O que empurra vem da tabela de
        // motores do deltaV; sem ela, empurra o motor já acendido no estágio.
        // Estágios que não mudam nada não abrem fase nova.
        static List<Phase> Phases(ShipConstruct ship, Dictionary<Part, DeltaVPartInfo> info, VesselDeltaV dv)
        {
            // The highest inverseStage on the craft; staging fires from this number down to 0.
            int last = -1;
            foreach (var p in ship.parts)
                last = Math.Max(last, p.inverseStage);

            var leaves = new Dictionary<Part, int>();
            foreach (var p in ship.parts)
                leaves[p] = Leaves(p, info);

            var raw = new List<Phase>();
            string key = null;
            for (int s = last; s >= 0; s--)
            {
                var present = new HashSet<Part>();
                // A part leaving at stage k is present only while s is above k. For example,
                // leaves = 3 puts it in phases 4 and up but not in phase 3.
                foreach (var p in ship.parts)
                    if (leaves[p] < s) present.Add(p);

                var wet = new HashSet<Part>();
                DeltaVStageInfo stage = null;
                try
                {
                    // A failure from GetStage leaves stage null and falls through to the fallback
                    // below.
                    stage = info != null && dv != null ? dv.GetStage(s) : null;
                }
                catch (Exception)
                {
                }
                if (stage != null && stage.enginesActiveInStage != null
                    && stage.enginesActiveInStage.Count > 0)
                {
                    // Delta-v engines count only if their part is present and has thrust above
                    // zero.
                    foreach (var e in stage.enginesActiveInStage)
                    {
                        if (e == null || e.engine == null) continue;
                        var p = e.engine.part;
                        if (present.Contains(p) && ThrustOf(p) > 0.0) wet.Add(p);
                    }
                }
                else
                {
                    // Fallback: any present engine whose inverseStage is s or higher, meaning it
                    // lit at this stage or earlier and is still attached.
                    foreach (var p in present)
                        if (ThrustOf(p) > 0.0 && p.inverseStage >= s) wet.Add(p);
                }
                // Stages where nothing fires are never turned into phases.
                if (wet.Count == 0) continue;

                // One character per part, F for firing, P for present, . for gone. A stage whose
                // string equals the last kept one changes nothing and is skipped.
                var sb = new StringBuilder();
                foreach (var p in ship.parts)
                    sb.Append(present.Contains(p) ? (wet.Contains(p) ? 'F' : 'P') : '.');
                if (sb.ToString() == key) continue;
                key = sb.ToString();

                raw.Add(new Phase { Stage = s, Order = raw.Count + 1, Present = present, Firing = wet });
            }

            // When no stage fires, one phase holds every part, with the engines of the highest
            // inverseStage firing; with no engines at all it gets Stage 0 and an empty Firing set.
            if (raw.Count == 0)
            {
                var all = new HashSet<Part>(ship.parts);
                var firing = new HashSet<Part>();
                int top = -1;
                foreach (var p in ship.parts)
                    if (ThrustOf(p) > 0.0 && p.inverseStage > top) top = p.inverseStage;
                foreach (var p in ship.parts)
                    if (ThrustOf(p) > 0.0 && p.inverseStage == top) firing.Add(p);
                raw.Add(new Phase { Stage = Math.Max(0, top), Order = 1, Present = all, Firing = firing });
            }
            return raw;
        }

        // O craft das peças dessa fase, pesado como no fim da queimada quando
        // `end`, com o empuxo dela
        static Case Work(Phase ph, bool end, Dictionary<Part, DeltaVPartInfo> info)
        {
            // Every figure in the case is filled in below from one root tree; parts in other loose
            // trees of the phase are ignored.
            var c = new Case { Phase = ph, End = end };

            // a raiz: das árvores soltas da fase, a que leva mais empuxo
            Part root = null;
            // Starting at -1 lets a tree with zero thrust still be picked; on a tie the tree found
            // first is kept.
            double best = -1.0;
            foreach (var p in ph.Present)
            {
                if (p.parent != null && ph.Present.Contains(p.parent)) continue;
                double t = 0.0;
                foreach (var x in Below(p, ph.Present))
                    if (ph.Firing.Contains(x)) t += ThrustOf(x);
                if (t > best) { best = t; root = p; }
            }
            // A null root only happens when Present is empty, and the case then comes back with
            // zero mass and push.
            if (root == null) return c;

            var list = Below(root, ph.Present);
            var inTree = new HashSet<Part>(list);

            // Uses the delta-v figure for this stage's start or end, depending on end, and falls
            // back to the part's current resource mass when the data is missing or throws.
            double resourceMass(Part p)
            {
                DeltaVPartInfo d;
                if (info != null && info.TryGetValue(p, out d))
                {
                    try
                    {
                        return end ? d.GetStageEndMass(ph.Stage) : d.GetStageStartMass(ph.Stage);
                    }
                    catch (Exception)
                    { }
                }
                return p.GetResourceMass();
            }

            // m, m·x e empuxo da árvore de cada peça, de baixo para cima, com
            // profundidade, corpo físico e a ordem de entrada e saída da visita
            var mass = new Dictionary<Part, double>();
            var moment = new Dictionary<Part, Vector3d>();
            var thrust = new Dictionary<Part, double>();
            var depth = new Dictionary<Part, int>();
            var body = new Dictionary<Part, Part>();
            var enter = new Dictionary<Part, int>();
            var leave = new Dictionary<Part, int>();
            int clock = 0;

            // Recursive walk in post-order: children are summed before the parent stores its
            // totals, and enter and leave bracket each subtree.
            void walk(Part p, int d)
            {
                depth[p] = d;
                enter[p] = clock++;
                // A part whose PhysicsSignificance is 1 takes the body of its parent, so struts
                // and links between parts on the same body cross nothing.
                body[p] = p == root || p.PhysicsSignificance != 1 ? p : body[p.parent];

                double m = p.mass + resourceMass(p);
                // Mass-weighted positions: dividing by mass gives the centre of mass. Masses 2 at
                // y=0 and 1 at y=3 give mx 3 over mass 3, so y = 1.
                Vector3d mx = (Vector3d)p.transform.position * m;
                double th = ph.Firing.Contains(p) ? ThrustOf(p) : 0.0;
                foreach (var ch in p.children)
                    if (inTree.Contains(ch))
                    {
                        walk(ch, d + 1);
                        m += mass[ch];
                        mx += moment[ch];
                        th += thrust[ch];
                    }
                mass[p] = m;
                moment[p] = mx;
                thrust[p] = th;
                leave[p] = clock++;
            }

            // a está acima de b (ou é b) na árvore
            bool holds(Part a, Part b)
            {
                // a contains b when b's enter-leave interval lies inside a's; this is true when a
                // and b are the same part.
                return enter[a] <= enter[b] && !(leave[b] > leave[a]);
            }

            walk(root, 0);
            double total = mass[root];
            double pushed = thrust[root];
            Vector3d mom = moment[root];

            c.Mass = total;
            c.Push = pushed;
            // The craft's thrust axis as built: forward in the SPH, up in any other facility.
            Vector3d dir = EditorDriver.editorFacility == EditorFacility.SPH ? Vector3d.forward : Vector3d.up;

            // a conta de uma junta: o que está de cada lado, o empuxo que a
            // cruza, o braço do peso e o do empuxo
            var joints = new Dictionary<Part, Joint>();
            foreach (var p in list)
            {
                // Only parts that are their own physics body get joints; parts that share a body
                // would otherwise add a joint with no physical meaning.
                if (p == root || p is CompoundPart || body[p] != p) continue;

                bool onSurface = p.attachMode == AttachModes.SRF_ATTACH;
                var up = onSurface ? p.srfAttachNode : p.FindAttachNodeByPart(p.parent);
                var down = onSurface ? null : p.parent.FindAttachNodeByPart(p);
                // With stack nodes on both sides, the smaller node size sets the joint's span and
                // strength.
                if (up != null && down != null && down.size < up.size) up = down;
                int attachSize = up != null ? up.size : 1;
                // Span in joint units: a size-1 stack joint gives (1+1)*2 = 4, a size-0 surface
                // attach gives (0+1)*0.8 = 0.8.
                double span = (attachSize + 1.0) * (onSurface ? 0.8 : 2.0);

                var j = new Joint { Part = p, Spring = Stiff * span };
                j.Three = !onSurface && attachSize >= 2
                    && p.FindModuleImplementing<ModuleDockingNode>() == null
                    && p.parent.FindModuleImplementing<ModuleDockingNode>() == null;
                j.Locked = j.Three || p.rigidAttachment;
                // Strength uses the weaker of the two parts, scaled by span and the game's global
                // break-force factor.
                j.Strength = Math.Min(p.breakingForce, p.parent.breakingForce) * span
                           * PhysicsGlobals.JointBreakForceFactor;

                double far = mass[p];
                double near = total - far;
                j.Far = far;
                // The child side must get far/total of the thrust to keep up with the rest, minus
                // its own thrust. For 10 t total, 300 kN and a 2 t unpowered child: 60 kN. If an 8
                // t child makes all 300 kN: |240-300| = 60 kN.
                j.Pull = pushed > 0 ? Math.Abs(far / total * pushed - thrust[p]) : far * G;

                Vector3d cp = up != null
                    ? (Vector3d)up.owner.transform.TransformPoint(up.position)
                    : (Vector3d)p.transform.position;
                j.At = cp;
                // Distances from the pivot to the centre of mass of each side; an empty side gets
                // 0.
                double reachInto = far > 1e-6 ? (moment[p] / far - cp).magnitude : 0.0;
                double reachThere = near > 1e-6 ? ((mom - moment[p]) / near - cp).magnitude : 0.0;
                // The smaller of the two sides' lateral moments decides how much the joint turns
                // under one sideways g.
                j.Turning = Math.Min(far * reachInto, near * reachThere) * G;

                // qual lado é empurrado pelo outro, e o braço desse lado
                j.FarPushed = far > 1e-6 && near > 1e-6
                    ? thrust[p] / far <= (pushed - thrust[p]) / near
                    : far > 1e-6;
                // The lever runs from the pivot to the pushed side's centre of mass; along is its
                // axial part and side its lateral part.
                Vector3d arm = (j.FarPushed ? moment[p] / far : (mom - moment[p]) / Math.Max(near, 1e-6)) - cp;
                double along = Vector3d.Dot(arm, dir);
                Vector3d side = arm - along * dir;
                // Axial load times axial lever is the moment the load adds when the joint turns;
                // dividing it by the spring gives the folding share.
                j.Moment = pushed > 0 ? j.Pull * Math.Abs(along) : 0.0;
                j.ThrustMoment = pushed > 0 ? Vector3d.Cross(side, dir) * j.Pull : Vector3d.zero;

                joints[p] = j;
                c.Joints.Add(j);
            }

            // Cada strut prende os corpos das duas peças no ponto de fixação
            // com uma mola e cruza todas as juntas no caminho entre elas.
            foreach (Part p in list)
            {
                var cs = p as CompoundPart;
                if (cs == null || cs.target == null || !inTree.Contains(cs.target)) continue;
                if (p.FindModuleImplementing<CompoundParts.CModuleStrut>() == null) continue;
                Part a = body[p], b = body[cs.target];
                if (a == b) continue;
                Vector3d far = (Vector3d)a.transform.TransformPoint(
                    b.transform.InverseTransformPoint(cs.transform.TransformPoint(cs.targetPosition)));
                // AddLink returns false when no unlocked joint lies between the two bodies, so
                // such a strut is not counted.
                if (AddLink(c, "strut", "a strut from '" + p.parent.partInfo.title + "' to '"
                    + cs.target.partInfo.title + "'", a, b, far, LinkSpring, joints, depth))
                    c.Struts++;
            }

            // As autostruts, com o alvo que o jogo escolhe; a contraparte de
            // simetria do alvo recebe a trava junto.
            foreach (Part p in list)
            {
                if (p.autoStrutMode == Part.AutoStrutMode.Off || p is CompoundPart) continue;
                bool allowed = true;
                // If AllowAutoStruts throws, the autostrut is treated as allowed.
                try { allowed = p.AllowAutoStruts(); } catch (Exception) { }
                if (!allowed) continue;
                // The Heaviest mode compares the same masses this case uses, so the target can
                // differ between ignition and burnout.
                Part target = AutoStrutTo(p, root, inTree, q => q.mass + resourceMass(q));
                if (target == null || target == p) continue;

                // If p is not itself one of the target's symmetry counterparts, the target's
                // counterparts in the tree are strutted too; the part still counts once if any
                // link engages.
                var group = new List<Part> { target };
                if (target.symmetryCounterparts != null && !target.symmetryCounterparts.Contains(p))
                    foreach (var cp2 in target.symmetryCounterparts)
                        if (cp2 != null && inTree.Contains(cp2) && cp2 != p) group.Add(cp2);

                bool engaged = false;
                foreach (var t in group)
                {
                    if (body[p] == body[t]) continue;
                    if (AddLink(c, "autostrut", "an autostrut (" + p.autoStrutMode
                        + ") from '" + p.partInfo.title + "' to '" + t.partInfo.title + "'",
                        body[p], body[t], (Vector3d)p.transform.TransformPoint(p.strutOffset),
                        LinkSpring, joints, depth)) engaged = true;
                }
                if (engaged) c.Autostruts++;
            }

            // As fairings fechadas que ficam nesta fase prendem o que está
            // dentro delas: o topo da fairing segura a peça que ele toca.
            foreach (Part p in list)
            {
                var fr = p.FindModuleImplementing<ModuleProceduralFairing>();
                if (fr == null || fr.xSections == null || fr.xSections.Count < 2) continue;
                // A fairing with staging enabled is left out from the stage it fires at onward,
                // since higher stage numbers fire first.
                if (fr.stagingEnabled && p.inverseStage >= 0 && p.inverseStage >= ph.Stage) continue;

                // The top is the height of the last cross-section along the fairing's world axis.
                float height = fr.xSections[fr.xSections.Count - 1].h;
                Vector3d axis = (Vector3d)(p.transform.rotation * fr.axis).normalized;
                Vector3d top = (Vector3d)p.transform.position + axis * height;
                Part held = null;
                int size;
                // An interstage fairing holds the part with the matching craftID, sized by its
                // last radius; any other fairing holds the first part hit by a ray down from its
                // top.
                if (fr.interstageCraftID != 0)
                {
                    foreach (var q in list)
                        if (q.craftID == fr.interstageCraftID) { held = q; break; }
                    size = (int)fr.xSections[fr.xSections.Count - 1].r;
                }
                else
                {
                    held = FirstDown(top, -axis, height, p, list);
                    size = (int)fr.baseRadius;
                }
                if (held == null || body[held] == body[p]) continue;
                if (AddLink(c, "fairing", "the fairing on '" + p.partInfo.title + "', holding '"
                    + held.partInfo.title + "'", body[p], body[held], top,
                    Stiff * (size + 1.0) * 0.8, joints, depth))
                    c.Fairings++;
            }

            // as juntas cruzadas por alguma trava, numeradas
            var crossed = new List<Joint>();
            // Joints are numbered in the order links first reach them, and shared joints keep the
            // index they got first.
            foreach (var link in c.Links)
                foreach (var j in link.Path)
                    if (j.Index < 0)
                    {
                        j.Index = crossed.Count;
                        crossed.Add(j);
                    }
            c.Crossed = crossed.Count;

            // dois eixos de lado, perpendiculares ao empuxo
            Vector3d sideU = Vector3d.Cross(dir, Math.Abs(dir.x) < 0.9 ? Vector3d.right : Vector3d.forward).normalized;
            Vector3d sideV = Vector3d.Cross(dir, sideU).normalized;

            // A rigidez das juntas cruzadas e das travas, três eixos por junta,
            // invertida para dar a flexibilidade.
            double softest = 0.0;
            double[] flex = null;
            // Three rotation axes per crossed joint make an n by n matrix stored row-major.
            int n = crossed.Count * 3;
            // Past 200 crossed joints the 600 by 600 matrix is not built, and the crossed joints
            // are given zero bend and share below.
            if (crossed.Count > MostWorkedOut)
                c.Rough = true;
            else if (crossed.Count > 0)
            {
                // flex first holds stiffness; Invert later replaces it with flexibility.
                flex = new double[n * n];
                double stiffest = 0.0;
                foreach (var j in crossed)
                {
                    for (int k = 0; k < 3; k++)
                        flex[(3 * j.Index + k) * n + 3 * j.Index + k] += j.Spring;
                    stiffest = Math.Max(stiffest, j.Spring);
                }
                foreach (var link in c.Links)
                {
                    // A link adds k(Σ sign_i θ_i)², a spring on the relative rotation of its two
                    // bodies, which is the signed sum of the path's joint rotations.
                    for (int x = 0; x < link.Path.Count; x++)
                        for (int y = 0; y < link.Path.Count; y++)
                        {
                            double k = link.Spring * link.Sign[x] * link.Sign[y];
                            for (int a = 0; a < 3; a++)
                                flex[(3 * link.Path[x].Index + a) * n + 3 * link.Path[y].Index + a] += k;
                        }

                    // o pino: a trava não deixa os dois corpos se afastarem no ponto dela
                    double reach = 0.05;
                    foreach (var j in link.Path)
                        reach = Math.Max(reach, (link.At - j.At).magnitude);
                    // Penalty stiffness for the pin: stiffest spring 60000 at reach 2 m gives
                    // 1e6*60000/4 = 1.5e10, so the pin is far stiffer than any joint.
                    double pin = 1e6 * stiffest / (reach * reach);
                    for (int x = 0; x < link.Path.Count; x++)
                    {
                        Vector3d rx = link.At - link.Path[x].At;
                        for (int y = 0; y < link.Path.Count; y++)
                        {
                            Vector3d ry = link.At - link.Path[y].At;
                            double k = pin * link.Sign[x] * link.Sign[y];
                            double dot = Vector3d.Dot(rx, ry);
                            int ix = 3 * link.Path[x].Index;
                            int iy = 3 * link.Path[y].Index;
                            for (int a = 0; a < 3; a++)
                                for (int b = 0; b < 3; b++)
                                    flex[(ix + a) * n + iy + b] += k * ((a == b ? dot : 0.0) - ry[a] * rx[b]);
                        }
                    }
                }
                // If the matrix is not positive definite the case turns Rough and the crossed
                // joints get zeros like the others.
                if (!Invert(flex, n))
                {
                    c.Rough = true;
                    flex = null;
                }
            }

            if (flex != null)
            {
                // tip holds Tipping for every pair of crossed joints, with each joint's own Moment
                // on the diagonal.
                int count = crossed.Count;
                var tip = new double[count * count];
                for (int x = 0; x < count; x++)
                    for (int y = 0; y < count; y++)
                        tip[x * count + y] = Tipping(crossed[x], crossed[y], holds);

                // whole sums every tip-weighted flexibility block into one 3 by 3 compliance for
                // the coupled joints.
                var whole = new double[3, 3];
                for (int x = 0; x < count; x++)
                    for (int y = 0; y < count; y++)
                    {
                        double t = tip[x * count + y];
                        if (t == 0.0) continue;
                        for (int a = 0; a < 3; a++)
                            for (int b = 0; b < 3; b++)
                                whole[a, b] += t * flex[(3 * x + a) * n + 3 * y + b];
                    }
                // softest is the largest compliance in the side plane, the coupled part of
                // Folding; soft is the direction in which it occurs.
                Vector3d soft = Softest(whole, sideU, sideV, out softest);

                // A joint's share is its row of the tip-weighted flexibility taken along the soft
                // direction, so the shares of crossed joints add up to softest.
                for (int x = 0; x < count; x++)
                {
                    double share = 0.0;
                    for (int y = 0; y < count; y++)
                    {
                        double t = tip[x * count + y];
                        if (t != 0.0)
                            share += t * Along(flex, n, x, y, soft, soft);
                    }
                    var j = crossed[x];
                    j.Share = share;

                    var own = new double[3, 3];
                    for (int a = 0; a < 3; a++)
                        for (int b = 0; b < 3; b++)
                            own[a, b] = flex[(3 * x + a) * n + 3 * x + b];
                    double give;
                    // give is the joint's own largest side-plane compliance once link stiffening
                    // is included.
                    Softest(own, sideU, sideV, out give);
                    j.BendPerG = j.Turning * Math.Max(0.0, give) * Mathf.Rad2Deg;
                    // ThrustBend applies only the joint's own diagonal block to its thrust moment;
                    // the coupling terms are left out.
                    j.ThrustBend = Times(flex, n, x, j.ThrustMoment).magnitude * Mathf.Rad2Deg;
                }
            }

            // as juntas soltas, cada uma com a própria mola
            double loose = 0.0;
            foreach (var j in c.Joints)
            {
                // Crossed joints that flex already covers are left as computed.
                if (j.Index >= 0 && flex != null) continue;
                // Locked joints, and crossed joints in a Rough case, are taken as rigid.
                if (j.Locked || j.Index >= 0)
                {
                    j.Share = 0.0;
                    j.BendPerG = 0.0;
                    j.ThrustBend = 0.0;
                }
                else
                {
                    // A joint with no links uses its own spring: Turning 29.4 on Spring 60000
                    // gives 29.4/60000 rad, about 0.028 degrees per g.
                    j.Share = j.Moment / j.Spring;
                    j.BendPerG = j.Turning / j.Spring * Mathf.Rad2Deg;
                    j.ThrustBend = j.ThrustMoment.magnitude / j.Spring * Mathf.Rad2Deg;
                    loose += j.Share;
                }
            }
            // With no push Folding is 0, even though softest and loose may be non-zero.
            c.Folding = pushed > 0 ? softest + loose : 0.0;

            foreach (var j in c.Joints)
            {
                // Without push, share and thrust bend are cleared, but bend per g is kept because
                // it does not depend on thrust.
                if (pushed <= 0)
                {
                    j.Share = 0.0;
                    j.ThrustBend = 0.0;
                }
                c.WorstPull = Math.Max(c.WorstPull, j.Strength > 0 ? j.Pull / j.Strength : 0.0);
                c.WorstBend = Math.Max(c.WorstBend, j.BendPerG);
                c.SumBend += j.BendPerG;
                c.WorstThrustBend = Math.Max(c.WorstThrustBend, j.ThrustBend);
            }
            return c;
        }

        // a peça e tudo abaixo dela que está na fase, o pai antes do filho
        static List<Part> Below(Part top, HashSet<Part> present)
        {
            // Depth-first pre-order with children pushed in reverse, so they come out in child
            // order. An absent child also cuts off everything below it.
            var list = new List<Part>();
            var stack = new Stack<Part>();
            stack.Push(top);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                list.Add(p);
                for (int i = p.children.Count - 1; i >= 0; i--)
                    if (present.Contains(p.children[i]))
                        stack.Push(p.children[i]);
            }
            return list;
        }

        // Uma trava entre os corpos a e b: cruza as juntas soltas do caminho
        // entre eles, com o sinal do lado de onde vêm.
        static bool AddLink(Case c, string kind, string says, Part a, Part b, Vector3d at, double spring,
                            Dictionary<Part, Joint> jointOf, Dictionary<Part, int> depth)
        {
            var link = new Link { Kind = kind, Says = says, A = a, B = b, At = at, Spring = spring };
            // Raises the deeper end until both ends are at the same depth, then steps both until
            // they meet at the lowest common ancestor.
            Part x = a, y = b;
            while (x != null && y != null && depth[x] > depth[y])
                Step(ref x, 1, link, jointOf);
            while (x != null && y != null && depth[y] > depth[x])
                Step(ref y, -1, link, jointOf);
            while (x != null && y != null && x != y)
            {
                Step(ref x, 1, link, jointOf);
                Step(ref y, -1, link, jointOf);
            }
            // A link that crosses no unlocked joint is not stored and marks no joint.
            if (link.Path.Count == 0)
                return false;
            foreach (var j in link.Path)
            {
                if (j.HeldBy == null) j.HeldBy = new List<string>();
                j.HeldBy.Add(says);
            }
            c.Links.Add(link);
            return true;
        }

        /// <summary>
        /// Records the joint between q and its parent, if it is unlocked, then moves q up one
        /// level.
        /// </summary>
        static void Step(ref Part q, int sign, Link link, Dictionary<Part, Joint> jointOf)
        {
            Joint j;
            if (jointOf.TryGetValue(q, out j) && !j.Locked)
            {
                link.Path.Add(j);
                link.Sign.Add(sign);
            }
            q = q.parent;
        }

        // O alvo de uma autostrut, como o jogo escolhe
        static Part AutoStrutTo(Part p, Part root, HashSet<Part> inTree, Func<Part, double> massOf)
        {
            switch (p.autoStrutMode)
            {
                case Part.AutoStrutMode.Root:
                case Part.AutoStrutMode.ForceRoot:
                    // Root modes target the root, except when the part is excluded from strutting
                    // to its parent and that parent is the root.
                    return p.autoStrutExcludeParent && p.parent == root ? null : root;
                case Part.AutoStrutMode.Grandparent:
                case Part.AutoStrutMode.ForceGrandparent:
                    if (p.parent == null) return null;
                    // Grandparent modes fall back to the parent when the grandparent is missing or
                    // not in this tree.
                    return p.parent.parent != null && inTree.Contains(p.parent.parent) ? p.parent.parent : p.parent;
                case Part.AutoStrutMode.Heaviest:
                case Part.AutoStrutMode.ForceHeaviest:
                    Part best = null;
                    double heaviest = -1.0;
                    double nearest = double.MaxValue;
                    foreach (var q in inTree)
                    {
                        if (q == p) continue;
                        if (p.autoStrutExcludeParent && q == p.parent) continue;
                        if (q is CompoundPart) continue;
                        double m = massOf(q);
                        double dist = (q.transform.position - p.transform.position).magnitude;
                        // Heaviest modes take the heaviest non-compound part; masses within 0.0001
                        // t count as equal, and then the nearer part wins.
                        if (m > heaviest + 0.0001 || Math.Abs(m - heaviest) <= 0.0001 && dist < nearest)
                        {
                            best = q;
                            heaviest = m;
                            nearest = dist;
                        }
                    }
                    return best;
                // Any other mode gets no target, so no autostrut is added.
                default:
                    return null;
            }
        }

        // a primeira peça que um raio a partir de `from`, para `down`, toca
        // dentro de `length`
        static Part FirstDown(Vector3d from, Vector3d down, double length, Part fairing, List<Part> parts)
        {
            // Hits beyond length, the fairing's height, are ignored, and the nearest hit within it
            // wins.
            Part hit = null;
            double nearest = length;
            foreach (var q in parts)
            {
                if (q is CompoundPart || q == fairing) continue;
                // The ray is moved into each part's local frame before testing against its mesh or
                // bounds.
                Vector3 o = q.transform.InverseTransformPoint((Vector3)from);
                Vector3 d = q.transform.InverseTransformDirection((Vector3)down);
                var geo = PartGeometry.For(q.partInfo);
                double t;
                if (geo.HasMesh)
                {
                    Vector3 point, normal;
                    if (!geo.Raycast(o, d, out point, out normal)) continue;
                    t = (point - o).magnitude;
                }
                else if (!Slab(geo.Bounds, o, d.normalized, out t))
                    continue;
                if (t < nearest)
                {
                    nearest = t;
                    hit = q;
                }
            }
            return hit;
        }

        // um raio contra uma caixa alinhada aos eixos
        static bool Slab(Bounds b, Vector3 o, Vector3 d, out double t)
        {
            // Slab test. near starts at 0, so an origin inside the box gives t = 0; far starts at
            // MaxValue, so the ray is unbounded.
            double near = 0.0;
            double far = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // A ray parallel to an axis hits only if its origin lies between that axis's two
                // planes.
                if (Math.Abs(d[i]) < 1e-9)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i])
                    {
                        t = 0.0;
                        return false;
                    }
                    continue;
                }
                double t1 = (b.min[i] - o[i]) / d[i];
                double t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    double swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                // near ends as the entry distance across all three axes; if it passes far, the ray
                // misses.
                near = Math.Max(near, t1);
                far = Math.Min(far, t2);
                if (near > far)
                {
                    t = 0.0;
                    return false;
                }
            }
            t = near;
            return true;
        }

        // quanto o giro da junta y inclina o momento que passa pela junta x
        static double Tipping(Joint x, Joint y, Func<Part, Part, bool> holds)
        {
            // Off the diagonal, the coupling takes one joint's Moment, chosen by which side is
            // pushed and which joint contains the other. The sign is +1 when both have the same
            // pushed side and -1 otherwise.
            if (x == y) return x.Moment;
            bool xFar = x.FarPushed;
            bool yFar = y.FarPushed;
            double sign = (xFar ? 1 : -1) * (yFar ? 1 : -1);
            if (xFar && yFar)
            {
                // Both child sides pushed: the coupling uses the Moment of the joint lower in the
                // tree.
                if (holds(y.Part, x.Part)) return sign * x.Moment;
                if (holds(x.Part, y.Part)) return sign * y.Moment;
                return 0.0;
            }
            if (!xFar && !yFar)
            {
                // Both parent sides pushed: the coupling uses the Moment of the joint higher in
                // the tree.
                if (holds(x.Part, y.Part)) return sign * x.Moment;
                if (holds(y.Part, x.Part)) return sign * y.Moment;
                return 0.0;
            }
            var pushedOne = xFar ? x : y;
            var other = xFar ? y : x;
            // Mixed sides couple only when neither joint contains the other, using the Moment of
            // the joint whose child side is pushed.
            if (!holds(pushedOne.Part, other.Part) && !holds(other.Part, pushedOne.Part))
                return sign * pushedOne.Moment;
            return 0.0;
        }

        // a direção mais mole de uma matriz 3×3 no plano de u e v, e quanto
        static Vector3d Softest(double[,] m, Vector3d u, Vector3d v, out double most)
        {
            // Q is the bilinear form a·M·b.
            double Q(Vector3d a, Vector3d b)
            {
                double s = 0.0;
                for (int i = 0; i < 3; i++)
                    for (int k = 0; k < 3; k++)
                        s += a[i] * m[i, k] * b[k];
                return s;
            }
            double uu = Q(u, u);
            double vv = Q(v, v);
            // The 2 by 2 restriction to the plane is symmetrised; most is its larger eigenvalue.
            // For uu=3, vv=1, uv=0: mid 2, half 1, most 3.
            double uv = 0.5 * (Q(u, v) + Q(v, u));
            double mid = 0.5 * (uu + vv);
            double half = Math.Sqrt(0.25 * (uu - vv) * (uu - vv) + uv * uv);
            most = mid + half;
            // The eigenvector's angle from u: with uv=0 and uu>vv the angle is 0, so u is
            // returned.
            double angle = 0.5 * Math.Atan2(2.0 * uv, uu - vv);
            return (u * Math.Cos(angle) + v * Math.Sin(angle)).normalized;
        }

        /// <summary>
        /// Computes aᵀ times the 3 by 3 block at joint x's rows and joint y's columns, times b.
        /// </summary>
        static double Along(double[] f, int n, int x, int y, Vector3d a, Vector3d b)
        {
            double s = 0.0;
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 3; k++)
                    s += a[i] * f[(3 * x + i) * n + 3 * y + k] * b[k];
            return s;
        }

        /// <summary>
        /// Multiplies joint x's own diagonal block by m.
        /// </summary>
        static Vector3d Times(double[] f, int n, int x, Vector3d m)
        {
            var r = default(Vector3d);
            for (int i = 0; i < 3; i++)
            {
                double s = 0.0;
                for (int k = 0; k < 3; k++)
                    s += f[(3 * x + i) * n + 3 * x + k] * m[k];
                r[i] = s;
            }
            return r;
        }

        // inverte no lugar uma matriz simétrica positiva (Cholesky); falso se não é
        static bool Invert(double[] a, int n)
        {
            // Cholesky factorisation in place: only the diagonal and lower triangle are read, and
            // L overwrites the lower triangle.
            for (int i = 0; i < n; i++)
            {
                double d = a[i * n + i];
                for (int k = 0; k < i; k++)
                    d -= a[i * n + k] * a[i * n + k];
                // A pivot that is zero, negative or NaN fails; the array is then partly
                // overwritten, and Work discards it.
                if (!(d > 0.0))
                    return false;
                d = Math.Sqrt(d);
                a[i * n + i] = d;
                for (int r = i + 1; r < n; r++)
                {
                    double s = a[r * n + i];
                    for (int k = 0; k < i; k++)
                        s -= a[r * n + k] * a[i * n + k];
                    a[r * n + i] = s / d;
                }
            }

            // Forward substitution builds L⁻¹, which is lower triangular, in inv.
            var inv = new double[n * n];
            for (int i = 0; i < n; i++)
            {
                inv[i * n + i] = 1.0 / a[i * n + i];
                for (int r = i + 1; r < n; r++)
                {
                    double s = 0.0;
                    for (int k = i; k < r; k++)
                        s -= a[r * n + k] * inv[k * n + i];
                    inv[r * n + i] = s / a[r * n + r];
                }
            }

            // A⁻¹ = L⁻ᵀL⁻¹ is written to both triangles. For n=1 and a=4: L=2, inv=0.5, result
            // 0.25.
            for (int i = 0; i < n; i++)
                for (int k = 0; k <= i; k++)
                {
                    double s = 0.0;
                    for (int r = i; r < n; r++)
                        s += inv[r * n + i] * inv[r * n + k];
                    a[i * n + k] = s;
                    a[k * n + i] = s;
                }
            return true;
        }
    }
}
