// Inspect what a part offers and press its controls, by name, no matter which mod
// made it.
//
// What a part offers is whatever its author put in the right-click menu: a KSPEvent
// (a button) or a KSPAction. Those are enumerable, so we publish them as one list per
// part (part_menu) and let the operator name one (part_do).
//
// In the editor a button pressed on one part is not pressed again on its symmetric
// counterparts.
using System;
using System.Collections.Generic;
using System.Globalization;
using KSP.Localization;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// Lists the parts of the craft in scope, shows each part's menu, and presses buttons, runs
    /// actions or sets fields on parts picked by a selector, all through four RPC handlers. Every
    /// handler starts from Scope, which picks the editor ship or the active flight vessel, and the
    /// menu and write handlers narrow that list with Select. Reads are built as JObj trees by
    /// Describe and Kinds. Writes finish with EditorChanged and a note to the host. Register stores
    /// the host that the write handlers use, so it must run before part_do or part_set is called.
    /// </summary>
    public static class PartApi
    {
        /// <summary>
        /// Null until Register runs; PartDo and PartSet call host.Note after a successful change.
        /// </summary>
        static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            // Stored before any handler is registered, so a handler can never run without it.
            host = h;
            // Reads, in both scenes.
            Rpc.Sync("vessel_parts",
                "Parts of the active vessel (or of the craft in the editor) with their state. " +
                "params: {search, kind, limit}",
                VesselParts).AlwaysAllowed = true;
            // Read-only like vessel_parts, so it is also allowed without extra permission; part_do
            // and part_set are not.
            Rpc.Sync("part_menu",
                "Buttons, actions and readouts a part offers. params: {part}",
                PartMenu).AlwaysAllowed = true;
            // These change the craft.
            Rpc.Sync("part_do",
                "Press a part's button or run its action. params: {part, do (or 'action', for " +
                "flight plans where 'do' names the command), module, type}",
                PartDo);
            // The actual field write and its type conversion are delegated to EditorApi.SetField,
            // per part.
            Rpc.Sync("part_set",
                "Set a tweakable value on a part. params: {part, field, value}",
                PartSet);
        }

        // ----------------------------------------------------------------------------------

        // GUI strings may be localisation tags; translate them.
        static string Loc(string s) =>
            string.IsNullOrEmpty(s) ? "" : Localizer.Format(s);

        /// <summary>
        /// Checked on every access, so ids, visibility filters and the editor backup all follow the
        /// scene current at call time.
        /// </summary>
        static bool InEditor => HighLogic.LoadedScene == GameScenes.EDITOR;

        /// <summary>
        /// Returns the craft's own part list rather than a copy; Select copies what it keeps into a
        /// new list, so handlers never alter this one.
        /// </summary>
        static List<Part> Scope(out string name)
        {
            if (InEditor)
            {
                var ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
                // A missing EditorLogic and a craft with zero parts are treated alike: nothing to
                // act on.
                if (ship == null || ship.parts.Count == 0) throw new ApiException("The editor is empty.");
                name = ship.shipName;
                return ship.parts;
            }
            // In flight, the case of having no active vessel is left to FlightApi.Active.
            var v = FlightApi.Active();
            name = v.GetDisplayName();
            return v.parts;
        }

        // A part's id: its flightID in flight, its craftID in the editor.
        static uint IdOf(Part p) => InEditor ? p.craftID : p.flightID;

        // ----------------------------------------------- resolving what the operator named

        // "all", a part id, a part name or title, or any piece of one. An id that matches
        // nothing is tried as a name.
        public static List<Part> Select(List<Part> parts, string selector)
        {
            var got = new List<Part>();
            // Null, empty or missing selectors fail before any part is examined.
            if (string.IsNullOrEmpty(selector))
                throw new ApiException("Say which part: its id from vessel_parts, part of its name, or \"all\".");

            var want = selector.Trim();
            // Returns a fresh copy of every part, in the craft's own order.
            if (want.Equals("all", StringComparison.OrdinalIgnoreCase) || want == "*")
            {
                got.AddRange(parts);
                return got;
            }

            uint id;
            // A number is tried as an id first, and every part with that id is returned. If
            // nothing has that id, control falls through, so a part whose name is all digits can
            // still be found.
            if (uint.TryParse(want, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                foreach (var p in parts)
                    if (IdOf(p) == id) got.Add(p);
                if (got.Count > 0) return got;
            }

            // Whole-name tier, case-insensitive against both the internal name and the title. If
            // anything matches here the substring tier is skipped, so asking for "fuelTank" does
            // not also pick "fuelTank.long".
            foreach (var p in parts)
                if (p.partInfo.name.Equals(want, StringComparison.OrdinalIgnoreCase) ||
                    p.partInfo.title.Equals(want, StringComparison.OrdinalIgnoreCase))
                    got.Add(p);
            if (got.Count > 0) return got;

            // Last resort: any part whose name or title contains the text, e.g. "tank" picks every
            // tank.
            foreach (var p in parts)
                if (p.partInfo.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    p.partInfo.title.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                    got.Add(p);
            if (got.Count == 0)
                throw new ApiException("No part matches '" + selector + "'. Use vessel_parts to list them.");
            return got;
        }

        // What a part is, read from its modules.
        static List<string> Kinds(Part p)
        {
            // Each module yields at most one kind, the first type that matches in the chain below.
            // Duplicates are dropped, so a part with both a deployable antenna and a transmitter
            // is listed as "antenna" once.
            var kinds = new List<string>();
            foreach (PartModule m in p.Modules)
            {
                string kind = null;
                if (m is ModuleEngines) kind = "engine";
                else if (m is ModuleDecouplerBase && ((ModuleDecouplerBase)m).stagingEnabled) kind = "decoupler";
                else if (m is ModuleParachute) kind = "parachute";
                else if (m is ModuleCommand) kind = "command";
                else if (m is ModuleDeployableSolarPanel) kind = "solar_panel";
                else if (m is ModuleDeployableAntenna) kind = "antenna";
                else if (m is ModuleDeployableRadiator) kind = "radiator";
                else if (m is ModuleDataTransmitter) kind = "antenna";
                else if (m is ModuleScienceExperiment) kind = "experiment";
                else if (m is ModuleDockingNode) kind = "docking_port";
                else if (m is ModuleWheelBase) kind = ((ModuleWheelBase)m).wheelType == WheelType.LEG ? "landing_leg" : "wheel";
                else if (m is ModuleRCS) kind = "rcs";
                else if (m is ModuleReactionWheel) kind = "reaction_wheel";
                else if (m is ModuleProceduralFairing) kind = "fairing";
                else if (m is ModuleLight) kind = "light";
                else if (m is ModuleControlSurface) kind = "control_surface";
                else if (m is ModuleResourceHarvester) kind = "drill";
                else if (m is ModuleResourceConverter) kind = "converter";
                else if (m is LaunchClamp) kind = "launch_clamp";
                else if (m is ModuleCargoBay) kind = "cargo_bay";
                else if (m is ModuleAblator) kind = "heat_shield";
                // Keeps first-seen order and drops repeats.
                if (kind != null && !kinds.Contains(kind)) kinds.Add(kind);
            }
            // Compound parts are classed by part name after their modules, whatever the modules
            // said.
            if (p is CompoundPart) kinds.Add(p.partInfo.name == "fuelLine" ? "fuel_line" : "strut");
            // "tank" is only a fallback: a command pod holding fuel is reported as "command"
            // alone.
            if (p.Resources.Count > 0 && kinds.Count == 0) kinds.Add("tank");
            return kinds;
        }

        static JObj Describe(Part p)
        {
            // The id here is the same one Select accepts, so vessel_parts output can be fed
            // straight back as a selector.
            var o = new JObj().Add("id", IdOf(p)).Add("title", p.partInfo.title);
            var kinds = Kinds(p);
            if (kinds.Count > 0) o.Add("kind", string.Join(",", kinds.ToArray()));
            // Stage is only reported for parts that are really on the staging list; parts without
            // a staging icon get no stage entry.
            if (p.inverseStage >= 0 && (p.hasStagingIcon || (p.stackIcon != null && p.stackIcon.StageIcon != null))) o.Add("stage", p.inverseStage);
            var state = new List<string>();
            foreach (PartModule m in p.Modules)
            {
                if (m is ModuleEngines)
                {
                    var e = (ModuleEngines)m;
                    // An unignited engine reports "engine off"; an ignited one reports either its
                    // flameout or its current thrust to one decimal.
                    state.Add(!e.EngineIgnited ? "engine off"
                              : (e.flameout ? "FLAMED OUT" : "running " + Math.Round(e.finalThrust, 1) + " kN"));
                    // Limits at or above 99.5% round to 100 and are left out, so only real
                    // reductions show.
                    if (e.thrustPercentage < 99.5f) state.Add("thrust limit " + Math.Round(e.thrustPercentage) + "%");
                }
                else if (m is ModuleParachute)
                {
                    var c = (ModuleParachute)m;
                    // Reports the deployment state in lower case. A stowed chute also shows its
                    // safe-state, telling the operator what deploying right now would do.
                    state.Add("chute " + c.deploymentState.ToString().ToLowerInvariant() +
                              (c.deploymentState == ModuleParachute.deploymentStates.STOWED
                                  ? " (deploy now would be " + c.deploymentSafeState.ToString().ToLowerInvariant() + ")" : ""));
                }
                else if (m is ModuleDeployablePart)
                    state.Add(((ModuleDeployablePart)m).deployState.ToString().ToLowerInvariant());
                else if (m is ModuleDecouplerBase && ((ModuleDecouplerBase)m).isDecoupled)
                    state.Add("decoupled");
                else if (m is ModuleScienceExperiment)
                    state.Add(((ModuleScienceExperiment)m).GetScienceCount() > 0 ? "has data" : (((ModuleScienceExperiment)m).Deployed ? "used" : "ready"));
                else if (m is ModuleDockingNode)
                {
                    var d = (ModuleDockingNode)m;
                    // The state name is only read once the docking state machine has started.
                    if (d.fsm != null && d.fsm.Started) state.Add(d.fsm.currentStateName);
                }
                else if (m is ModuleWheels.ModuleWheelDeployment)
                    state.Add(((ModuleWheels.ModuleWheelDeployment)m).stateDisplayString);
            }
            // Struts and fuel lines report their ends, from the parent to the target, or their
            // attach state when no target is set.
            var cp = p as CompoundPart;
            if (cp != null)
                state.Add(cp.target != null
                          ? "connects '" + (p.parent != null ? p.parent.partInfo.title : "?") + "' to '" + cp.target.partInfo.title + "'"
                          : "NOT CONNECTED (" + cp.attachState + ")");
            if (state.Count > 0) o.Add("state", string.Join("; ", state.ToArray()));

            // Each resource is shown as "amount/max" at one decimal, e.g. 45.678 of 90 becomes
            // "45.7/90".
            if (p.Resources.Count > 0)
            {
                var r = new JObj();
                foreach (PartResource res in p.Resources)
                    r.Add(res.resourceName, Math.Round(res.amount, 1) + "/" + Math.Round(res.maxAmount, 1));
                o.Add("resources", r);
            }
            if (p.protoModuleCrew != null && p.protoModuleCrew.Count > 0)
            {
                var names = new List<object>();
                foreach (var c in p.protoModuleCrew) names.Add(c.name);
                o.Add("crew", names);
            }
            // Flags parts above 75% of their limit, e.g. with a 2000 K max anything over 1500 K.
            if (p.temperature > p.maxTemp * 0.75)
                o.Add("hot", Math.Round(p.temperature) + " K of " + Math.Round(p.maxTemp) + " K max");
            return o;
        }

        // --- reads ------------------------------------------------------------------------

        static object VesselParts(Args a)
        {
            string name;
            var parts = Scope(out name);
            var search = a.Str("search", null);
            var kind = a.Str("kind", null);
            // Clamped to the range 1 to 400 with a default of 120; 0 becomes 1 and 1000 becomes
            // 400.
            int limit = Math.Max(1, Math.Min(400, a.Int("limit", 120)));
            var list = new List<object>();
            int matched = 0;
            foreach (var p in parts)
            {
                // Substring search over title or internal name, case-insensitive.
                if (!string.IsNullOrEmpty(search) &&
                    p.partInfo.title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                    p.partInfo.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Kind must equal one of the listed kinds exactly, in lower case; "solar" does not
                // match "solar_panel".
                if (!string.IsNullOrEmpty(kind) && !Kinds(p).Contains(kind.ToLowerInvariant())) continue;
                // Every match is counted but only the first limit are described, so matched can
                // exceed the length of parts.
                matched++;
                if (list.Count < limit) list.Add(Describe(p));
            }
            return new JObj().Add(InEditor ? "editor_craft" : "vessel", name)
                             .Add("total_parts", parts.Count).Add("matched", matched).Add("parts", list);
        }

        // A button can be pressed when it is active, shown in this scene and has a label.
        static bool Usable(BaseEvent e) =>
            e.active && (InEditor ? e.guiActiveEditor : (e.guiActive || e.guiActiveUnfocused)) &&
            !string.IsNullOrEmpty(e.guiName);

        /// <summary>
        /// Fields follow the same scene rule as buttons, but there is no unfocused case.
        /// </summary>
        static bool Shown(BaseField f) =>
            (InEditor ? f.guiActiveEditor : f.guiActive) && !string.IsNullOrEmpty(f.guiName);

        // In the editor a change has to be announced and backed up.
        static void EditorChanged()
        {
            // In flight this does nothing; only the editor needs the change event and the undo
            // backup.
            if (InEditor && EditorLogic.fetch != null)
            {
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
                EditorLogic.fetch.SetBackup();
            }
        }

        static object PartMenu(Args a)
        {
            // The craft name from Scope is not needed here and is discarded.
            var parts = Select(Scope(out _), a.Require("part"));
            // Symmetric counterparts carry the same menu; show one of each part.
            var shown = new List<object>();
            var seen = new HashSet<string>();
            foreach (var p in parts)
            {
                // When several parts are selected, a part whose internal name was already shown is
                // skipped, so symmetric copies appear once.
                if (!seen.Add(p.partInfo.name) && parts.Count > 1) continue;
                // At most 8 distinct parts are described, which keeps "all" on a large craft
                // readable.
                if (shown.Count >= 8) break;
                var o = Describe(p);
                var modules = new List<object>();
                foreach (PartModule m in p.Modules)
                {
                    var buttons = new List<object>();
                    foreach (BaseEvent e in m.Events)
                        if (Usable(e)) buttons.Add(Loc(e.guiName));
                    var actions = new List<object>();
                    foreach (BaseAction act in m.Actions)
                        if (act.active && !string.IsNullOrEmpty(act.guiName)) actions.Add(Loc(act.guiName));
                    var readouts = new JObj();
                    foreach (BaseField f in m.Fields)
                    {
                        if (!Shown(f)) continue;
                        object v = null;
                        // A field that throws on read is still listed, with a null value.
                        try { v = f.GetValue(m); } catch { }
                        // Numbers are rounded to 3 decimals. Bools and ints pass through as they
                        // are, and anything else becomes a localized string.
                        if (v is float) v = Math.Round((float)v, 3);
                        else if (v is double) v = Math.Round((double)v, 3);
                        else if (v != null && !(v is bool) && !(v is int)) v = Loc(v.ToString());
                        // The bracketed internal name is what part_set expects as its field
                        // parameter.
                        readouts[Loc(f.guiName) + " [" + f.name + "]"] = v;
                    }
                    // Modules with nothing visible are left out of the menu entirely.
                    if (buttons.Count != 0 || actions.Count != 0 || readouts.Count != 0)
                    {
                        var entry = new JObj().Add("module", m.moduleName);
                        if (buttons.Count > 0) entry.Add("buttons", buttons);
                        if (actions.Count > 0) entry.Add("actions", actions);
                        if (readouts.Count > 0) entry.Add("readouts", readouts);
                        modules.Add(entry);
                    }
                }
                o.Add("menu", modules);
                shown.Add(o);
            }
            return shown;
        }

        // --- writes -----------------------------------------------------------------------

        // A control matches by its localized label or its internal name, whole or in part.
        static bool Matches(string candidateGui, string candidateName, string want, bool exact)
        {
            // Only the label is localized; the internal name is compared as it stands.
            var label = Loc(candidateGui);
            if (exact) return label.Equals(want, StringComparison.OrdinalIgnoreCase)
                           || candidateName.Equals(want, StringComparison.OrdinalIgnoreCase);
            return label.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   candidateName.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static object PartDo(Args a)
        {
            var parts = Select(Scope(out _), a.Require("part"));
            // Accepts "do", then "action". If both are missing, Require("do") raises the error
            // naming "do".
            var what = (a.Str("do", null) ?? a.Str("action", null) ?? a.Require("do")).Trim();
            var module = a.Str("module", null);
            // Type only affects KSPActions; events ignore it. Any unrecognised type stays
            // Activate.
            var type = KSPActionType.Activate;
            var op = (a.Str("type", null) ?? "").ToLowerInvariant();
            if (op == "deactivate" || op == "off") type = KSPActionType.Deactivate;
            else if (op == "toggle") type = KSPActionType.Toggle;

            var did = new List<string>();
            // Filled only in the editor, from the counterparts of each part whose button was
            // pressed.
            var symmetryDone = new HashSet<Part>();

            // Whole-name matches first; only if none, matches on part of the name.
            foreach (bool exact in new[] { true, false })
            {
                foreach (Part p in parts)
                {
                    // A counterpart is reported rather than pressed, so the change is not applied
                    // to it a second time.
                    if (symmetryDone.Contains(p)) { did.Add(p.partInfo.title + ": (with its symmetric twin)"); continue; }

                    foreach (PartModule m in p.Modules)
                    {
                        if (!string.IsNullOrEmpty(module) && !m.moduleName.Equals(module, StringComparison.OrdinalIgnoreCase)) continue;

                        // Within a module, buttons are tried before actions. The first match on a
                        // part ends the search over its modules, so each part gets at most one
                        // control per call.
                        bool handled = false;
                        foreach (BaseEvent e in m.Events)
                        {
                            if (!Usable(e) || !Matches(e.guiName, e.name, what, exact)) continue;
                            var label = Loc(e.guiName);
                            e.Invoke();
                            did.Add(p.partInfo.title + ": " + label);
                            if (InEditor) foreach (var twin in p.symmetryCounterparts) symmetryDone.Add(twin);
                            handled = true;
                            break;
                        }
                        if (handled) break;

                        foreach (BaseAction act in m.Actions)
                        {
                            if (!act.active || !Matches(act.guiName, act.name, what, exact)) continue;
                            act.Invoke(new KSPActionParam(KSPActionGroup.None, type));
                            did.Add(p.partInfo.title + ": " + Loc(act.guiName));
                            handled = true;
                            break;
                        }
                        if (handled) break;
                    }
                }
                // If the exact pass did anything, the partial pass never runs. For example,
                // "Extend" pressed exactly will not also hit "Extend Antenna" on other parts.
                if (did.Count > 0) break;
            }
            if (did.Count == 0)
                throw new ApiException("None of the " + parts.Count + " selected part(s) has an available button or action matching '" + what +
                                       "'. Use part_menu to see what each part offers right now.");

            EditorChanged();
            host.Note("part action '" + what + "' on " + did.Count + " part(s)");
            var list = new List<object>();
            // Only the first 12 entries are returned, while parts_affected counts all of them,
            // including the symmetry notes.
            for (int i = 0; i < did.Count && i < 12; i++) list.Add(did[i]);
            return new JObj().Add("parts_affected", did.Count).Add("did", list);
        }

        static object PartSet(Args a)
        {
            var parts = Select(Scope(out _), a.Require("part"));
            string name = a.Require("field");
            object raw = a.Raw("value");
            // An explicit null is rejected the same way as a missing value.
            if (raw == null) throw new ApiException("Give 'value'.");
            int n = 0;
            foreach (var p in parts)
                if (EditorApi.SetField(p, name, raw)) n++;
            // Reached only when no selected part accepted the field, so nothing was changed and
            // EditorChanged is skipped.
            if (n == 0) throw new ApiException("No selected part has a field named '" + name + "'. Field names appear in [brackets] in part_menu readouts.");
            EditorChanged();
            host.Note("set " + name + " = " + (raw != null ? raw.ToString() : null) + " on " + n + " part(s)");
            return new JObj().Add("parts_changed", n);
        }
    }
}
