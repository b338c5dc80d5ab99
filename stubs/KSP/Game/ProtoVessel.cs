// Stand-in for KSP: a game's flights as its save holds them (FLIGHTSTATE: the time and a VESSEL node for each
// vessel, with its ORBIT, PART, ACTIONGROUPS and FLIGHTPLAN nodes), taken from the world's vessels and made back
// into them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlightState
{
    public double universalTime;
    public int activeVesselIdx;
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();

    public FlightState() { }

    public FlightState(ConfigNode node)
    {
        universalTime = Game.Number(node, "UT");
        int.TryParse(node.GetValue("activeVessel"), out activeVesselIdx);
        foreach (var v in node.GetNodes("VESSEL")) protoVessels.Add(new ProtoVessel(v));
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("UT", universalTime);
        node.AddValue("activeVessel", activeVesselIdx);
        foreach (var pv in protoVessels) node.AddNode(pv.vesselNode);
    }

    /// <summary>The world's vessels as they are now, the active one remembered by its place in the list.</summary>
    internal void TakeVessels()
    {
        protoVessels.Clear();
        foreach (var v in FlightGlobals.Vessels)
            if (v != null) protoVessels.Add(new ProtoVessel(v));
        activeVesselIdx = Math.Max(0, FlightGlobals.Vessels.IndexOf(FlightGlobals.ActiveVessel));
    }

    /// <summary>Puts a game's vessels in the world in place of the ones there (none for no game), as KSP does
    /// when a scene of another game loads.</summary>
    internal static void LoadVessels(Game game)
    {
        foreach (var v in FlightGlobals.Vessels)
        {
            if (v == null) continue;
            foreach (var p in v.parts) UnityEngine.Object.Destroy(p.gameObject);
            UnityEngine.Object.Destroy(v.gameObject);
        }
        FlightGlobals.Vessels.Clear();
        FlightGlobals.SetActiveVessel(null);
        if (game == null) return;
        foreach (var pv in game.flightState.protoVessels) FlightGlobals.Vessels.Add(pv.Load(game));
    }
}

/// <summary>A vessel as a save holds it: its VESSEL node.</summary>
public class ProtoVessel
{
    public ConfigNode vesselNode;
    public string vesselName;
    public string landedAt;
    public Vessel vesselRef;

    public ProtoVessel(ConfigNode node)
    {
        vesselNode = node;
        vesselName = node.GetValue("name");
        landedAt = node.GetValue("landedAt") ?? "";
    }

    /// <summary>The vessel as it is now: where it is, its orbit, and its parts placed from its root part.</summary>
    public ProtoVessel(Vessel v)
    {
        vesselRef = v;
        vesselName = v.vesselName;
        landedAt = "";
        var n = vesselNode = new ConfigNode("VESSEL");
        n.AddValue("pid", v.id.ToString("N"));
        n.AddValue("persistentId", v.persistentId);
        n.AddValue("name", v.vesselName);
        n.AddValue("type", v.vesselType);
        n.AddValue("sit", v.situation);
        n.AddValue("landed", v.Landed);
        n.AddValue("splashed", v.Splashed);
        n.AddValue("landedAt", landedAt);
        n.AddValue("met", v.missionTime);
        n.AddValue("lat", v.latitude);
        n.AddValue("lon", v.longitude);
        n.AddValue("alt", v.altitude);
        n.AddValue("stg", v.currentStage);
        n.AddValue("root", Math.Max(0, v.parts.IndexOf(v.rootPart)));
        Transform root = v.rootPart != null ? v.rootPart.transform : v.transform;
        n.AddValue("rot", KSPUtil.WriteQuaternion(root.rotation));
        if (v.orbit != null)
        {
            var o = n.AddNode("ORBIT");
            o.AddValue("SMA", v.orbit.semiMajorAxis);
            o.AddValue("ECC", v.orbit.eccentricity);
            o.AddValue("INC", v.orbit.inclination);
            o.AddValue("LPE", v.orbit.argumentOfPeriapsis);
            o.AddValue("LAN", v.orbit.LAN);
            o.AddValue("MNA", v.orbit.meanAnomalyAtEpoch);
            o.AddValue("EPH", v.orbit.epoch);
            o.AddValue("REF", FlightGlobals.Bodies.IndexOf(v.orbit.referenceBody));
        }
        else if (v.mainBody != null)
        {
            n.AddValue("body", FlightGlobals.Bodies.IndexOf(v.mainBody));
        }
        var groups = n.AddNode("ACTIONGROUPS");
        foreach (KSPActionGroup g in Enum.GetValues(typeof(KSPActionGroup)))
            if (g != KSPActionGroup.None) groups.AddValue(g.ToString(), v.ActionGroups[g]);
        if (v.patchedConicSolver != null)
        {
            var plan = n.AddNode("FLIGHTPLAN");
            foreach (var node in v.patchedConicSolver.maneuverNodes)
            {
                var m = plan.AddNode("MANEUVER");
                m.AddValue("UT", node.UT);
                m.AddValue("dV", KSPUtil.WriteVector(node.DeltaV));
            }
        }
        Quaternion toRoot = Quaternion.Inverse(root.rotation);
        foreach (var p in v.parts)
        {
            var pn = n.AddNode("PART");
            pn.AddValue("name", p.partInfo != null ? p.partInfo.name : p.name);
            pn.AddValue("parent", p.parent != null ? v.parts.IndexOf(p.parent) : -1);
            // The parts on its nodes, by their place in the vessel, as KSP's attN and srfN lines give them.
            foreach (var a in p.attachNodes)
                if (v.parts.Contains(a.attachedPart)) pn.AddValue("attN", a.id + "," + v.parts.IndexOf(a.attachedPart));
            if (p.srfAttachNode != null && v.parts.Contains(p.srfAttachNode.attachedPart))
                pn.AddValue("srfN", p.srfAttachNode.id + "," + v.parts.IndexOf(p.srfAttachNode.attachedPart));
            pn.AddValue("position", KSPUtil.WriteVector(toRoot * (p.transform.position - root.position)));
            pn.AddValue("rotation", KSPUtil.WriteQuaternion(toRoot * p.transform.rotation));
            pn.AddValue("istg", p.inverseStage);
            pn.AddValue("mass", p.mass);
            foreach (var c in p.protoModuleCrew) pn.AddValue("crew", c.name);
            foreach (var r in p.Resources)
            {
                var rn = pn.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount);
                rn.AddValue("maxAmount", r.maxAmount);
                rn.AddValue("flowState", r.flowState);
            }
            foreach (var m in p.Modules) m.Save(pn.AddNode("MODULE"));
        }
    }

    /// <summary>The vessel made again from its node, packed (on rails) where its orbit or its place on the
    /// ground puts it now.</summary>
    internal Vessel Load(Game game)
    {
        var n = vesselNode;
        var parts = new List<Part>();
        foreach (var pn in n.GetNodes("PART")) parts.Add(LoadPart(pn, game));
        int rootIndex;
        int.TryParse(n.GetValue("root"), out rootIndex);
        GameObject rootObject = parts.Count > 0 ? parts[Math.Min(Math.Max(rootIndex, 0), parts.Count - 1)].gameObject : new GameObject(vesselName);
        Vessel v = rootObject.AddComponent<Vessel>();
        vesselRef = v;
        v.vesselName = vesselName ?? "Unnamed Vessel";
        Guid id;
        if (Guid.TryParse(n.GetValue("pid"), out id)) v.id = id;
        uint pid;
        if (uint.TryParse(n.GetValue("persistentId"), out pid) && pid != 0) v.persistentId = pid;
        Enum.TryParse(n.GetValue("type"), out v.vesselType);
        v.isEVA = v.vesselType == VesselType.EVA;
        Enum.TryParse(n.GetValue("sit"), out v.situation);
        v.missionTime = Game.Number(n, "met");
        v.latitude = Game.Number(n, "lat");
        v.longitude = Game.Number(n, "lon");
        v.altitude = Game.Number(n, "alt");
        int.TryParse(n.GetValue("stg"), out v.currentStage);
        var groups = n.GetNode("ACTIONGROUPS");
        if (groups != null)
            foreach (KSPActionGroup g in Enum.GetValues(typeof(KSPActionGroup)))
            {
                bool on;
                if (bool.TryParse(groups.GetValue(g.ToString()), out on)) v.ActionGroups.SetGroup(g, on);
            }
        var plan = n.GetNode("FLIGHTPLAN");
        if (plan != null)
        {
            v.patchedConicSolver = new PatchedConicSolver();
            foreach (var m in plan.GetNodes("MANEUVER"))
                v.patchedConicSolver.AddManeuverNode(Game.Number(m, "UT")).DeltaV = KSPUtil.ParseVector3(m.GetValue("dV"));
        }
        v.loaded = false;
        v.packed = true;

        var o = n.GetNode("ORBIT");
        int body;
        if (o != null && int.TryParse(o.GetValue("REF"), out body) && body >= 0 && body < FlightGlobals.Bodies.Count)
            v.orbit = new Orbit(Game.Number(o, "INC"), Game.Number(o, "ECC"), Game.Number(o, "SMA"), Game.Number(o, "LAN"),
                Game.Number(o, "LPE"), Game.Number(o, "MNA"), Game.Number(o, "EPH"), FlightGlobals.Bodies[body]);
        v.mainBody = v.orbit != null ? v.orbit.referenceBody
            : int.TryParse(n.GetValue("body"), out body) && body >= 0 && body < FlightGlobals.Bodies.Count ? FlightGlobals.Bodies[body]
            : FlightGlobals.GetHomeBody();

        // The root where the vessel is now; the other parts where they stand from it.
        Transform root = rootObject.transform;
        root.position = v.LandedOrSplashed || v.orbit == null
            ? (Vector3)v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude)
            : (Vector3)v.orbit.getPositionAtUT(Planetarium.GetUniversalTime());
        if (n.HasValue("rot")) root.rotation = KSPUtil.ParseQuaternion(n.GetValue("rot"));
        var partNodes = n.GetNodes("PART");
        for (int i = 0; i < parts.Count; i++)
        {
            Part p = parts[i];
            p.vessel = v;
            v.parts.Add(p);
            v.totalMass += p.mass + p.GetResourceMass();
            if (p.gameObject != rootObject)
            {
                p.transform.position = root.position + root.rotation * KSPUtil.ParseVector3(partNodes[i].GetValue("position"));
                p.transform.rotation = root.rotation * KSPUtil.ParseQuaternion(partNodes[i].GetValue("rotation"));
            }
            int parent;
            if (int.TryParse(partNodes[i].GetValue("parent"), out parent) && parent >= 0 && parent < parts.Count && parent != i)
            {
                p.parent = parts[parent];
                parts[parent].children.Add(p);
            }
            foreach (string attN in partNodes[i].GetValues("attN"))
            {
                AttachNode a = p.attachNodes.Find(x => x.id == attN.Split(',')[0]);
                if (a != null) a.attachedPart = Linked(attN, parts);
            }
            string srfN = partNodes[i].GetValue("srfN");
            if (srfN != null && p.srfAttachNode != null) p.srfAttachNode.attachedPart = Linked(srfN, parts);
        }
        v.rootPart = parts.Count > 0 ? rootObject.GetComponent<Part>() : null;
        return v;
    }

    // The part an attN or srfN line names by its place in the vessel ("top,3"); null if there is none.
    static Part Linked(string line, List<Part> parts)
    {
        int k;
        return int.TryParse(line.Substring(line.IndexOf(',') + 1), out k) && k >= 0 && k < parts.Count ? parts[k] : null;
    }

    /// <summary>One part from its PART node: a copy of its catalog entry's part, with the mass, stage, crew,
    /// resources and module state as saved.</summary>
    static Part LoadPart(ConfigNode pn, Game game)
    {
        string name = pn.GetValue("name") ?? KSPUtil.GetPartName(pn.GetValue("part"));
        AvailablePart ap = PartLoader.getPartInfoByName(name);
        Part p = ap != null ? PartLoader.NewPart(ap) : new GameObject(name).AddComponent<Part>();
        if (ap == null && (name == "kerbalEVA" || name == "flag"))
        {
            // A kerbal on EVA and a planted flag are no catalog parts: made again as FlightEVA and PlantFlag made
            // them, with their KerbalEVA or FlagSite module.
            bool flag = name == "flag";
            p.partInfo = new AvailablePart { name = name, title = flag ? "Flag" : "Kerbal" };
            PartModule m = flag ? (PartModule)p.gameObject.AddComponent<FlagSite>() : p.gameObject.AddComponent<KerbalEVA>();
            m.part = p;
            p.Modules.Add(m);
        }
        if (pn.HasValue("mass")) p.mass = (float)Game.Number(pn, "mass");
        int.TryParse(pn.GetValue("istg"), out p.inverseStage);
        foreach (string crew in pn.GetValues("crew"))
        {
            ProtoCrewMember c = game.CrewRoster[crew];
            if (c == null) game.CrewRoster.Crew.Add(c = new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, crew));
            c.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            p.protoModuleCrew.Add(c);
        }
        foreach (var rn in pn.GetNodes("RESOURCE"))
        {
            bool flow;
            var r = p.Resources.Get(rn.GetValue("name"));
            if (r == null)
            {
                r = new PartResource { part = p, resourceName = rn.GetValue("name") };
                r.info = PartResourceLibrary.Instance.GetDefinition(r.resourceName);
                p.Resources.Add(r);
            }
            r.amount = Game.Number(rn, "amount");
            r.maxAmount = Game.Number(rn, "maxAmount");
            r.flowState = !bool.TryParse(rn.GetValue("flowState"), out flow) || flow;
        }
        // A module is found by its place in the list, else by its name.
        var modules = pn.GetNodes("MODULE");
        for (int m = 0; m < modules.Length; m++)
        {
            string moduleName = modules[m].GetValue("name");
            var module = m < p.Modules.Count && p.Modules[m].moduleName == moduleName ? p.Modules[m] : p.Modules.Find(x => x.moduleName == moduleName);
            if (module != null) module.Load(modules[m]);
        }
        return p;
    }
}
