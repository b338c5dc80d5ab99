/*
 * Lists docking ports and drives docking and undocking of the flown vessel. Dock checks the
 * vessel, the target and their ports in order, scores every free compatible pair by how squarely
 * they face each other, and hands the chosen pair to the autopilot as a DockProgram. Undock is a
 * coroutine: it releases the autopilot, separates the chosen port by the method its state calls
 * for, waits 1.5 s, then reports the vessel now flown and loaded vessels within 500 m. The only
 * shared state is host, used for logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KSP.UI.Screens.Flight;
using AIBridge.Pilot;

namespace AIBridge.Api
{
    public static class DockApi
    {
        /// <summary>
        /// Set by Register; Undock logs through it.
        /// </summary>
        static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            host = h;
            Rpc.Sync("ports", "Docking ports on this vessel and on the target vessel, with their state. "
                + "params: {target}", Ports).AlwaysAllowed = true;
            Rpc.Sync("dock", "Dock with another vessel using RCS (rendezvous first). "
                + "params: {target: vessel name or id (default: the current target), "
                + "my_port, target_port, speed, roll}", Dock);
            Rpc.Async("undock", "Release a docked docking port; the vessel becomes two. params: {port}", Undock);
        }

        /// <summary>
        /// Returns every docking module in part order; a part carrying two modules gives two
        /// entries.
        /// </summary>
        static List<ModuleDockingNode> PortsOf(Vessel v)
        {
            var list = new List<ModuleDockingNode>();
            foreach (var p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleDockingNode d) list.Add(d);
            return list;
        }

        /// <summary>
        /// A port counts as free only when its state begins with "Ready" (case-insensitive) and it
        /// is joined to nothing; a null state counts as not free.
        /// </summary>
        static bool Free(ModuleDockingNode n) {
            return n.state != null && n.state.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) && n.otherNode == null;
        }

        // A port may list several sizes it accepts;
        // two ports fit when their lists intersect, otherwise when their sizes are equal.
        static bool Compatible(ModuleDockingNode a, ModuleDockingNode b)
        {
            // The lists are used only when both are non-empty. For example, {size1, size2} against
            // {size2} fits, while an empty list on either side falls back to comparing single
            // sizes.
            if (a.nodeTypes != null && b.nodeTypes != null && a.nodeTypes.Count > 0 && b.nodeTypes.Count > 0)
                return a.nodeTypes.Overlaps(b.nodeTypes);
            return a.nodeType == b.nodeType;
        }

        static JObj Describe(ModuleDockingNode n) {
            var o = new JObj();
            // The flight id reported here is what Pick accepts as an exact selector.
            o.Add("id", n.part.flightID);
            o.Add("part", n.part.partInfo.title);
            o.Add("size", n.nodeType);
            o.Add("state", n.state);
            if (n.otherNode != null && n.otherNode.part != null) o.Add("joined_to", n.otherNode.part.partInfo.title);
            if (n.part.ShieldedFromAirstream) o.Add("note", "inside a closed bay or fairing");
            return o;
        }

        /// <summary>
        /// A named target takes priority over the current target, and a targeted docking port
        /// resolves to its vessel. Targeting the flown vessel is always an error. Null is returned
        /// only when required is false.
        /// </summary>
        static Vessel ResolveTarget(Args a, Vessel v, bool required)
        {
            var name = a.Str("target", null);
            Vessel target = null;
            if (!string.IsNullOrEmpty(name))
            {
                target = NavApi.FindVessel(name);
                if (target == null) throw new ApiException("No vessel named '" + name + "'. Use vessels to list them.");
            }
            else if (v.targetObject is Vessel tv) target = tv;
            else if (v.targetObject is ModuleDockingNode dn) target = dn.vessel;
            if (target == v) throw new ApiException("That is the vessel being flown.");
            if (target == null && required) throw new ApiException("Say which vessel to dock with: target (a vessel name or id), or set a target first.");
            return target;
        }

        static object Ports(Args a)
        {
            var v = FlightApi.Active();
            var o = new JObj();
            var mine = new List<object>();
            foreach (var d in PortsOf(v)) mine.Add(Describe(d));
            o.Add("this_vessel", mine);
            var target = ResolveTarget(a, v, false);
            if (target != null)
            {
                o.Add("target", target.GetDisplayName());
                o.Add("distance_m", Math.Round((target.GetWorldPos3D() - v.GetWorldPos3D()).magnitude, 1));
                // The target's ports are listed only while the target is loaded.
                if (!target.loaded) o.Add("target_ports", "unknown: the target is too far away to be loaded (get within about 2 km)");
                else
                {
                    var ports = new List<object>();
                    foreach (var d in PortsOf(target)) ports.Add(Describe(d));
                    o.Add("target_ports", ports);
                }
            }
            int rcs = 0;
            // Counts every part with an RCS module, enabled or not; Dock counts only enabled ones.
            foreach (var p in v.parts) if (p.FindModuleImplementing<ModuleRCS>() != null) rcs++;
            o.Add("rcs_thrusters", rcs);
            return o;
        }

        // Choose a port by flight id (number) or by part/title name. Null = be automatic.
        static ModuleDockingNode Pick(List<ModuleDockingNode> ports, string selector, string whose)
        {
            // A flight id must match exactly and is tried first, then a case-insensitive substring
            // of the title or internal name. The first match in list order wins. A selector that
            // matches nothing throws rather than falling back to automatic choice.
            if (string.IsNullOrEmpty(selector)) return null;
            foreach (var n in ports)
                if (n.part.flightID.ToString() == selector.Trim()) return n;
            foreach (var n in ports)
                if (n.part.partInfo.title.IndexOf(selector, StringComparison.OrdinalIgnoreCase) >= 0
                 || n.part.partInfo.name.IndexOf(selector, StringComparison.OrdinalIgnoreCase) >= 0) return n;
            throw new ApiException("No docking port matching '" + selector + "' on " + whose + ". Use ports to list them.");
        }

        static object Dock(Args a)
        {
            var v = FlightApi.Active();
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable.");
            var target = ResolveTarget(a, v, true);
            double dist = (target.GetWorldPos3D() - v.GetWorldPos3D()).magnitude;
            // Beyond 2300 m, or with the target unloaded, the target's ports cannot be inspected,
            // so rendezvous must come first.
            if (!target.loaded || dist > 2300) throw new ApiException("'" + target.GetDisplayName() + "' is "
                + Math.Round(dist) + " m away. Rendezvous first: plan transfer and match_velocity until it is "
                + "within about 2 km (200 m is better) and nearly at rest relative to this vessel.");
            double rel = (v.obt_velocity - target.obt_velocity).magnitude;
            // Relative speeds above 15 m/s are refused.
            if (rel > 15) throw new ApiException("The relative speed is " + Math.Round(rel, 1)
                + " m/s. Match velocities first (plan match_velocity, or hold target_retrograde and burn).");
            var mine = PortsOf(v);
            var theirs = PortsOf(target);
            if (mine.Count == 0) throw new ApiException("This vessel has no docking port.");
            if (theirs.Count == 0) throw new ApiException("'" + target.GetDisplayName() + "' has no docking port.");
            int rcs = 0;
            foreach (var p in v.parts) { var m = p.FindModuleImplementing<ModuleRCS>(); if (m != null && m.rcsEnabled) rcs++; }
            if (rcs == 0) throw new ApiException("This vessel has no RCS thrusters; docking needs them to move sideways.");
            var mySel = Pick(mine, a.Str("my_port", null), "this vessel");
            var theirSel = Pick(theirs, a.Str("target_port", null), "the target");
            if (mySel != null && !Free(mySel)) throw new ApiException("That port of this vessel is not free (" + mySel.state + ").");
            if (theirSel != null && !Free(theirSel)) throw new ApiException("That port of the target is not free (" + theirSel.state + ").");
            // The score is the dot product of the target port's facing with the direction from it
            // to my port: 1 when my port sits straight out in front, -1 behind. Control from a
            // part adds 0.5, so a port 30° off axis (0.866) that the vessel is controlled from
            // scores 1.366 and beats a head-on pair scoring 1.0. Ties keep the first pair found.
            double best = double.NegativeInfinity;
            ModuleDockingNode pair = null, pairTheirs = null;
            foreach (var n in mine)
            {
                if (mySel != null && n != mySel) continue;
                if (!Free(n) || n.part.ShieldedFromAirstream) continue;   // a port in a closed bay cannot see the target
                foreach (var t in theirs)
                {
                    if (theirSel != null && t != theirSel) continue;
                    if (!Free(t) || !Compatible(n, t)) continue;
                    // Prefer the pair of ports facing each other; the port the vessel is
                    // controlled from gets a bonus.
                    double facing = Vector3d.Dot(t.nodeTransform.forward.normalized,
                        (n.nodeTransform.position - t.nodeTransform.position).normalized);
                    if (v.GetReferenceTransformPart() == n.part) facing += 0.5;
                    if (facing > best) { best = facing; pair = n; pairTheirs = t; }
                }
            }
            // A chosen port that is shielded or has no compatible partner also ends here.
            if (pair == null) throw new ApiException("No free pair of docking ports of the same size. This vessel: "
                + Sizes(mine) + ". Target: " + Sizes(theirs) + ".");
            var program = new DockProgram { Mine = pair, Theirs = pairTheirs,
                MaxSpeed = OrbitMath.Clamp(a.Num("speed", 2.0), 0.3, 5.0) };
            // Roll is set only when given, leaving DockProgram's own value otherwise.
            if (a.Has("roll")) program.Roll = a.Num("roll", 0);
            Autopilot.I.Start(program);
            var o = Autopilot.I.Status();
            o.Add("my_port", Describe(pair)).Add("target_port", Describe(pairTheirs))
             .Add("distance_m", Math.Round(dist, 1)).Add("relative_speed", Math.Round(rel, 2));
            return o;
        }

        static string Sizes(List<ModuleDockingNode> ports)
        {
            var parts = new List<string>();
            foreach (var n in ports) parts.Add(n.nodeType + " (" + n.state + ")");
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Only ports DockProgram reports as docked are candidates; without a selector the first
        /// one is used. The autopilot is released before separating.
        /// </summary>
        static IEnumerator Undock(Call c)
        {
            var v = FlightApi.Active();
            var ports = new List<ModuleDockingNode>();
            foreach (var n in PortsOf(v))
                if (DockProgram.IsDocked(n)) ports.Add(n);
            if (ports.Count == 0) throw new ApiException("No docking port of this vessel is docked.");
            var port = Pick(ports, c.Args.Str("port", null), "this vessel") ?? ports[0];
            string state = port.state;
            int before = v.parts.Count;
            Autopilot.I.Release("undocking", true);
            host.Note("undocking " + port.part.partInfo.title);
            // A pre-attached port is decoupled; a port joined to a part of the same vessel uses
            // the same-vessel undock; any other port undocks normally.
            if (state.Contains("PreAttached")) port.Decouple();
            else if (port.sameVesselDockJoint != null) port.UndockSameVessel();   // docked to a part of the same vessel
            else port.Undock();
            // The wait lets the split settle before reading which vessel is active.
            yield return new WaitSec(1.5f);
            var now = FlightGlobals.ActiveVessel;
            var o = new JObj().Add("undocked", port.part.partInfo.title).Add("now_flying", now.GetDisplayName())
                .Add("parts", now.parts.Count).Add("parts_before", before);
            var nearby = new List<object>();
            foreach (var other in FlightGlobals.Vessels)
            {
                // Only loaded vessels under 500 m away are reported, excluding the one now flown.
                if (other == null || other == now || !other.loaded) continue;
                double dist = (other.GetWorldPos3D() - now.GetWorldPos3D()).magnitude;
                if (dist >= 500) continue;
                nearby.Add(new JObj().Add("name", other.GetDisplayName()).Add("id", other.persistentId)
                    .Add("distance_m", Math.Round(dist, 1)).Add("parts", other.parts.Count));
            }
            o.Add("nearby", nearby);
            c.Result = o;
        }
    }
}
