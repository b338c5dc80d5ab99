// Stand-in for KSP: the editor, the ship in it, launching and the scenes' cameras.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>A ship being built: its parts, root first.</summary>
public class ShipConstruct
{
    public string shipName = "Untitled Space Craft";
    public string shipDescription = "";
    public EditorFacility shipFacility = EditorFacility.VAB;
    public List<Part> parts = new List<Part>();
    public VesselDeltaV vesselDeltaV;

    /// <summary>The ship's whole mass; dry and fuel mass (its resources) out.</summary>
    public float GetShipMass(out float dryMass, out float fuelMass)
    {
        dryMass = fuelMass = 0;
        foreach (var p in parts)
        {
            dryMass += p.mass;
            fuelMass += p.GetResourceMass();
        }
        return dryMass + fuelMass;
    }

    /// <summary>The ship's whole cost; the cost of its parts empty and of what they hold out.
    /// A part's catalog cost is with its tanks full.</summary>
    public float GetShipCosts(out float dryCost, out float fuelCost)
    {
        dryCost = fuelCost = 0;
        foreach (var p in parts)
        {
            double full = 0, held = 0;
            foreach (var r in p.Resources)
                if (r.info != null) { full += r.maxAmount * r.info.unitCost; held += r.amount * r.info.unitCost; }
            dryCost += (p.partInfo != null ? p.partInfo.cost : 0) - (float)full;
            fuelCost += (float)held;
        }
        return dryCost + fuelCost;
    }

    // A part as a craft file names it: its catalog name and its id in the craft.
    static string Ref(Part p) { return p.partInfo.name + "_" + p.craftID; }

    /// <summary>The ship as a craft file holds it: its header, then a PART node for each part with where it is,
    /// what it is joined to, its staging, its modules' persistent fields and its resources.</summary>
    public ConfigNode SaveShip()
    {
        var node = new ConfigNode();
        node.AddValue("ship", shipName);
        node.AddValue("version", Versioning.VersionString);
        node.AddValue("description", shipDescription.Replace('\n', '\u00a8'));
        node.AddValue("type", shipFacility);
        node.AddValue("size", KSPUtil.WriteVector(ShipConstruction.CalculateCraftSize(this)));
        var slots = new Dictionary<int, int>();
        foreach (var p in parts)
        {
            var pn = node.AddNode("PART");
            pn.AddValue("part", Ref(p));
            pn.AddValue("pos", KSPUtil.WriteVector(p.transform.position));
            pn.AddValue("rot", KSPUtil.WriteQuaternion(p.transform.rotation));
            if (p.parent != null)
            {
                var back = Quaternion.Inverse(p.parent.transform.rotation);
                pn.AddValue("attPos0", KSPUtil.WriteVector(back * (p.transform.position - p.parent.transform.position)));
                pn.AddValue("attRot0", KSPUtil.WriteQuaternion(back * p.transform.rotation));
            }
            bool staged = p.stackIcon.StageIcon != null;
            int slot = 0;
            if (staged) slots[p.inverseStage] = (slots.TryGetValue(p.inverseStage, out slot) ? slot : 0) + 1;
            pn.AddValue("istg", p.inverseStage);
            pn.AddValue("sidx", staged ? slot : -1);
            pn.AddValue("sqor", staged ? p.inverseStage : -1);
            pn.AddValue("attm", (int)p.attachMode);
            pn.AddValue("autostrutMode", p.autoStrutMode);
            pn.AddValue("rigidAttachment", p.rigidAttachment);
            foreach (var c in p.children) pn.AddValue("link", Ref(c));
            foreach (var c in p.symmetryCounterparts) pn.AddValue("sym", Ref(c));
            if (p.srfAttachNode != null && p.srfAttachNode.attachedPart != null)
                pn.AddValue("srfN", p.srfAttachNode.id + "," + Ref(p.srfAttachNode.attachedPart));
            foreach (var n in p.attachNodes)
                if (n.attachedPart != null) pn.AddValue("attN", n.id + "," + Ref(n.attachedPart));
            foreach (var m in p.Modules) m.Save(pn.AddNode("MODULE"));
            foreach (var r in p.Resources)
            {
                var rn = pn.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount);
                rn.AddValue("maxAmount", r.maxAmount);
                rn.AddValue("flowState", r.flowState);
            }
            var cp = p as CompoundPart;
            if (cp != null && cp.target != null)
            {
                var data = pn.AddNode("PARTDATA");
                data.AddValue("tgt", cp.target.craftID);
                data.AddValue("pos", KSPUtil.WriteVector(cp.targetPosition));
            }
        }
        return node;
    }

    /// <summary>Makes the ship of a craft file: each part from the catalog where the file puts it, hung from its
    /// parent, its nodes joined, its staging, modules and resources as the file has them. False (and no ship) when
    /// the catalog lacks one of its parts.</summary>
    public bool LoadShip(ConfigNode root)
    {
        shipName = root.GetValue("ship") ?? shipName;
        shipDescription = (root.GetValue("description") ?? "").Replace('\u00a8', '\n');
        Enum.TryParse(root.GetValue("type"), out shipFacility);
        var nodes = root.GetNodes("PART");
        var byRef = new Dictionary<string, Part>();
        foreach (var n in nodes)
        {
            string id = n.GetValue("part") ?? "";
            var ap = PartLoader.getPartInfoByName(KSPUtil.GetPartName(id));
            if (ap == null)
            {
                foreach (var made in parts) UnityEngine.Object.Destroy(made.gameObject);
                parts.Clear();
                return false;
            }
            var p = PartLoader.NewPart(ap);
            uint.TryParse(id.Substring(id.LastIndexOf('_') + 1), out p.craftID);
            p.transform.position = KSPUtil.ParseVector3(n.GetValue("pos"));
            p.transform.rotation = KSPUtil.ParseQuaternion(n.GetValue("rot"));
            int.TryParse(n.GetValue("istg"), out p.inverseStage);
            int order;
            if (int.TryParse(n.GetValue("sqor"), out order) && order >= 0) p.stackIcon.StageIcon = new KSP.UI.Screens.StageIcon();
            p.attachMode = n.GetValue("attm") == "1" ? AttachModes.SRF_ATTACH : AttachModes.STACK;
            Enum.TryParse(n.GetValue("autostrutMode"), out p.autoStrutMode);
            bool.TryParse(n.GetValue("rigidAttachment"), out p.rigidAttachment);
            byRef[id] = p;
            parts.Add(p);
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            ConfigNode n = nodes[i];
            Part p = parts[i], other;
            foreach (string link in n.GetValues("link"))
                if (byRef.TryGetValue(link, out other)) { other.parent = p; p.children.Add(other); }
            foreach (string sym in n.GetValues("sym"))
                if (byRef.TryGetValue(sym, out other)) p.symmetryCounterparts.Add(other);
            foreach (string attN in n.GetValues("attN"))
            {
                string[] f = attN.Split(',');
                var node = p.attachNodes.Find(a => a.id == f[0]);
                if (node != null && f.Length > 1 && byRef.TryGetValue(f[1], out other)) node.attachedPart = other;
            }
            string srfN = n.GetValue("srfN");
            if (srfN != null && p.srfAttachNode != null && byRef.TryGetValue(srfN.Substring(srfN.IndexOf(',') + 1), out other))
                p.srfAttachNode.attachedPart = other;
            // A module is found by its place in the list, else by its name.
            var modules = n.GetNodes("MODULE");
            for (int m = 0; m < modules.Length; m++)
            {
                string name = modules[m].GetValue("name");
                var module = m < p.Modules.Count && p.Modules[m].moduleName == name ? p.Modules[m] : p.Modules.Find(x => x.moduleName == name);
                if (module != null) module.Load(modules[m]);
            }
            foreach (var rn in n.GetNodes("RESOURCE"))
            {
                var r = p.Resources.Get(rn.GetValue("name"));
                if (r == null) continue;
                double.TryParse(rn.GetValue("amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out r.amount);
                double.TryParse(rn.GetValue("maxAmount"), NumberStyles.Float, CultureInfo.InvariantCulture, out r.maxAmount);
                r.flowState = rn.GetValue("flowState") != "False";
            }
            var data = n.GetNode("PARTDATA");
            var cp = p as CompoundPart;
            if (cp != null && data != null && data.HasValue("tgt"))
            {
                cp.target = parts.Find(x => x.craftID.ToString() == data.GetValue("tgt"));
                cp.targetPosition = KSPUtil.ParseVector3(data.GetValue("pos"));
                cp.attachState = cp.target != null ? CompoundPart.AttachState.Attached : CompoundPart.AttachState.Detached;
            }
        }
        // As in the editor, each part hangs from its parent, so the whole ship moves with its root.
        foreach (var p in parts)
            if (p.parent != null) p.transform.SetParent(p.parent.transform, true);
        vesselDeltaV = new VesselDeltaV();
        return true;
    }
}

public class EditorLogic
{
    public static EditorLogic fetch;

    public ShipConstruct ship = new ShipConstruct();
    public AudioClip attachClip = new AudioClip();   // the sound of a part going on (the stand-in plays none)
    ConfigNode backup;   // the ship as it was at the last SetBackup, for undo

    // The ship's delta-v is worked out when asked for, from the frame after.
    public EditorLogic() { DeltaVCalculator.Hook(); }

    public static Part RootPart
    {
        get { return fetch != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; }
    }

    /// <summary>The ship's rotation in its building: upright in the VAB, lying nose-forward in the SPH.</summary>
    public static Quaternion VesselRotation
    {
        get { return EditorDriver.editorFacility == EditorFacility.SPH ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity; }
    }

    public void SetBackup() { backup = ship.SaveShip(); }

    /// <summary>Replaces the ship in the editor by the one in a craft file; the editor keeps its ship when the file
    /// cannot be read or uses a part the catalog does not have.</summary>
    public static void LoadShipFromFile(string path)
    {
        var node = ConfigNode.Load(path);
        if (fetch == null || node == null) return;
        var ship = new ShipConstruct();
        if (!ship.LoadShip(node)) return;
        if (!node.HasValue("ship")) ship.shipName = Path.GetFileNameWithoutExtension(path);
        if (fetch.ship.parts.Count > 0) UnityEngine.Object.Destroy(fetch.ship.parts[0].gameObject);
        fetch.ship = ship;
        // The parts are the scene's: gone when the editor is left.
        if (ship.parts.Count > 0) HighLogic.sceneObjects.Add(ship.parts[0].gameObject);
        ShipConstruction.ShipType = ship.shipFacility;
    }
}

public static class EditorDriver
{
    public enum StartupBehaviours { START_CLEAN, LOAD_FROM_FILE, LOAD_FROM_CACHE }

    public static EditorFacility editorFacility = EditorFacility.VAB;
    public static StartupBehaviours StartupBehaviour;
    public static string filePathToLoad;

    public static void StartEditor(EditorFacility facility)
    {
        editorFacility = facility;
        HighLogic.LoadScene(GameScenes.EDITOR);
    }

    public static void StartAndLoadVessel(string fullPath, EditorFacility facility)
    {
        StartupBehaviour = StartupBehaviours.LOAD_FROM_FILE;
        filePathToLoad = fullPath;
        StartEditor(facility);
    }
}

public static class ShipConstruction
{
    /// <summary>The building the last ship loaded was made in.</summary>
    public static EditorFacility ShipType = EditorFacility.VAB;

    /// <summary>Writes the ship to the save's Ships/VAB or Ships/SPH folder; returns the file's path.</summary>
    public static string SaveShip(ShipConstruct ship, string fileName)
    {
        string dir = KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/Ships/" + ship.shipFacility + "/";
        Directory.CreateDirectory(dir);
        string path = dir + fileName + ".craft";
        ship.SaveShip().Save(path);
        return path;
    }

    /// <summary>The box around the ship's parts and their models.</summary>
    internal static Bounds CraftBounds(ShipConstruct ship)
    {
        var b = new Bounds();
        bool any = false;
        foreach (var p in ship.parts)
        {
            if (!any) b = new Bounds(p.transform.position, Vector3.zero);
            else b.Encapsulate(p.transform.position);
            any = true;
            // the part's own model, not the parts hanging from it
            var model = p.transform.Find("model");
            if (model != null)
                foreach (var r in model.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
        }
        return b;
    }

    public static Vector3 CalculateCraftSize(ShipConstruct ship) { return CraftBounds(ship).size; }

    public static Vector3 FindCraftCenter(ShipConstruct ship, bool includeNonPhysical) { return CraftBounds(ship).center; }

    /// <summary>Whether the catalog has every part the craft uses; the names of those it lacks in missing.</summary>
    public static bool AllPartsFound(ConfigNode craft, ref string missing)
    {
        missing = "";
        foreach (var n in craft.GetNodes("PART"))
        {
            string name = KSPUtil.GetPartName(n.GetValue("part"));
            if (PartLoader.getPartInfoByName(name) == null) missing += (missing.Length > 0 ? ", " : "") + name;
        }
        return missing.Length == 0;
    }

    /// <summary>Adds a craft file's part to the costs and masses, with its resources as the file has them
    /// (as the catalog has them when the file does not say); returns the part's cost.</summary>
    public static float GetPartCostsAndMass(ConfigNode partNode, AvailablePart ap, ref float dryCost, ref float fuelCost, ref float dryMass, ref float fuelMass)
    {
        double full = 0, held = 0, heldMass = 0;
        var inFile = partNode.GetNodes("RESOURCE");
        if (inFile.Length > 0)
            foreach (var r in inFile)
            {
                var def = PartResourceLibrary.Instance.GetDefinition(r.GetValue("name"));
                if (def == null) continue;
                double amount, max;
                double.TryParse(r.GetValue("amount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount);
                double.TryParse(r.GetValue("maxAmount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out max);
                full += max * def.unitCost; held += amount * def.unitCost; heldMass += amount * def.density;
            }
        else if (ap.partPrefab != null)
            foreach (var r in ap.partPrefab.Resources)
                if (r.info != null) { full += r.maxAmount * r.info.unitCost; held += r.amount * r.info.unitCost; heldMass += r.amount * r.info.density; }
        float dry = ap.cost - (float)full;
        dryCost += dry;
        fuelCost += (float)held;
        dryMass += ap.partPrefab != null ? ap.partPrefab.mass : 0;
        fuelMass += (float)heldMass;
        return dry + (float)held;
    }

    /// <summary>The vessels of the flight state on that launch site: those saved as landed there, and any landed
    /// vessel standing within 100 m of the site's spawn point.</summary>
    public static List<ProtoVessel> FindVesselsLandedAt(FlightState flightState, string landedAt)
    {
        SpawnPointBase site = FlightDriver.SpawnPoint(landedAt);
        return flightState.protoVessels.FindAll(pv => pv.landedAt == landedAt || (site != null && StandsOn(pv.vesselNode, site)));
    }

    static bool StandsOn(ConfigNode vessel, SpawnPointBase site)
    {
        double lat, lon;
        int body;
        var orbit = vessel.GetNode("ORBIT");
        if (vessel.GetValue("landed") != "True"
            || !double.TryParse(vessel.GetValue("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
            || !double.TryParse(vessel.GetValue("lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
            || !int.TryParse(orbit != null ? orbit.GetValue("REF") : vessel.GetValue("body"), out body)
            || body < 0 || body >= FlightGlobals.Bodies.Count || FlightGlobals.Bodies[body] != site.body) return false;
        Vector3d a = site.body.GetRelSurfaceNVector(lat, lon), b = site.body.GetRelSurfaceNVector(site.latitude, site.longitude);
        return Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(a, b)))) * site.body.Radius < 100;
    }

    /// <summary>Takes the vessel out of the game: out of the flight state and out of the world, its crew back in
    /// the roster and, in a career, what it is worth back in the funds (all of it, recovered at the space centre).</summary>
    public static void RecoverVesselFromFlight(ProtoVessel vessel, FlightState flightState, bool quick)
    {
        flightState.protoVessels.Remove(vessel);
        string pid = vessel.vesselNode.GetValue("pid");
        foreach (var v in FlightGlobals.Vessels.ToArray())
        {
            if (pid == null || v.id.ToString("N") != pid) continue;
            foreach (var p in v.parts)
            {
                foreach (var crew in p.protoModuleCrew) crew.rosterStatus = ProtoCrewMember.RosterStatus.Available;
                UnityEngine.Object.Destroy(p.gameObject);
            }
            float dry, fuel;
            if (Funding.Instance != null) Funding.Instance.Funds += new ShipConstruct { parts = v.parts }.GetShipCosts(out dry, out fuel);
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }
}

public static class FlightDriver
{
    public static bool Pause;
    public static bool CanRevertToPostInit;
    public static bool CanRevertToPrelaunch;

    // The launch the flight began with, for reverting.
    public static string newShipToLoadPath;
    public static string newShipFlagURL;
    public static string LaunchSiteName;
    public static VesselCrewManifest newShipManifest;
    public static int FocusVesselAfterLoad = -1;

    // A paused flight stands still: the clock does not run.
    public static void SetPause(bool pauseState, bool displayPauseMenu)
    {
        Pause = pauseState;
        Time.timeScale = pauseState ? 0f : 1f;
    }

    /// <summary>Puts the craft of the file on the launch site as a new vessel with the manifest's crew aboard,
    /// makes it the active vessel, and goes to the flight.</summary>
    public static void StartWithNewLaunch(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        SpawnPointBase spawn = SpawnPoint(launchSiteName);
        if (spawn == null) throw new ArgumentException("There is no launch site '" + launchSiteName + "'.");
        var ship = new ShipConstruct();
        var craft = ConfigNode.Load(fullFilePath);
        if (craft == null || !ship.LoadShip(craft) || ship.parts.Count == 0)
            throw new ArgumentException("The craft file " + fullFilePath + " could not be loaded.");
        newShipToLoadPath = fullFilePath;
        newShipFlagURL = missionFlagURL;
        LaunchSiteName = launchSiteName;
        newShipManifest = manifest;
        ShipConstruction.ShipType = ship.shipFacility;
        CanRevertToPostInit = CanRevertToPrelaunch = true;
        launchUT = Planetarium.GetUniversalTime();
        launchFunds = Funding.Instance != null ? Funding.Instance.Funds : 0;
        launchVessels = new List<Vessel>(FlightGlobals.Vessels);

        // Its lowest point on the ground, the editor's up the ground's up and its forward the site's heading.
        Part root = ship.parts[0];
        Vector3 size = ShipConstruction.CalculateCraftSize(ship);
        float height = root.transform.position.y - ShipConstruction.CraftBounds(ship).min.y;
        // The world's centre moves to the new vessel first: placed a Mun's distance from it, the parts' single-
        // precision places would come out of line.
        var v = root.gameObject.AddComponent<Vessel>();
        v.mainBody = spawn.body;
        FlightGlobals.SetActiveVessel(v);
        Transform site = spawn.GetSpawnPointTransform();
        root.transform.rotation = site.rotation * root.transform.rotation;
        root.transform.position = site.position + site.rotation * new Vector3(0, height, 0);

        v.vesselName = ship.shipName;
        v.rootPart = root;
        v.parts = new List<Part>(ship.parts);
        v.vesselSize = size;
        int crew = 0, command = 0, stages = -1;
        foreach (var p in v.parts)
        {
            p.vessel = v;
            crew += p.CrewCapacity;
            if (p.FindModuleImplementing<ModuleCommand>() != null) command++;
            if (p.stackIcon.StageIcon != null) stages = Math.Max(stages, p.inverseStage);
            v.totalMass += p.mass + p.GetResourceMass();
        }
        v.vesselType = crew > 0 ? VesselType.Ship : command > 0 ? VesselType.Probe : VesselType.Debris;
        // Nothing is staged yet: the first stage to fire is the highest.
        v.currentStage = stages + 1;
        v.situation = Vessel.Situations.PRELAUNCH;
        v.CoM = v.CurrentCoM;
        v.CoMD = v.CoM;
        v.latitude = spawn.body.GetLatitude(v.CoMD);
        v.longitude = spawn.body.GetLongitude(v.CoMD);
        v.altitude = spawn.body.GetAltitude(v.CoMD);
        v.terrainAltitude = spawn.altitude;
        v.radarAltitude = v.heightFromTerrain = (float)(v.altitude - spawn.altitude);
        v.loaded = true;
        v.VesselDeltaV = new VesselDeltaV();

        foreach (var seats in manifest.GetCrewableParts())
        {
            var part = v.parts.Find(p => p.craftID == seats.PartID);
            if (part == null) continue;
            foreach (var kerbal in seats.GetPartCrew())
            {
                if (kerbal == null) continue;
                part.protoModuleCrew.Add(kerbal);
                kerbal.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            }
        }
        // A career pays for the craft as it rolls out.
        float dryCost, fuelCost;
        if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER && Funding.Instance != null)
            Funding.Instance.Funds -= ship.GetShipCosts(out dryCost, out fuelCost);
        FlightGlobals.Vessels.Add(v);
        FlightGlobals.SetActiveVessel(v);
        DeltaVCalculator.Hook();
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }

    // The space centre's launch site of that name, or another site's, by its first spawn point.
    internal static SpawnPointBase SpawnPoint(string name)
    {
        foreach (var facility in PSystemSetup.Instance.SpaceCenterFacilityLaunchSites)
            if (facility.name == name) return facility.spawnPoints[0];
        foreach (var site in PSystemSetup.Instance.LaunchSites)
            if (site.name == name) return site.spawnPoints[0];
        return null;
    }

    public static void StartAndFocusVessel(Game game, int vesselIdx)
    {
        HighLogic.CurrentGame = game;
        FocusVesselAfterLoad = vesselIdx;
        CanRevertToPostInit = CanRevertToPrelaunch = false;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }

    /// <summary>Loads a save of the current save folder and flies one of its vessels.</summary>
    public static void StartAndFocusVessel(string saveFile, int vesselIdx)
    {
        var game = GamePersistence.LoadGameCfg(GamePersistence.LoadSFSFile(saveFile, HighLogic.SaveFolder), HighLogic.SaveFolder, true, false);
        if (game != null) StartAndFocusVessel(game, vesselIdx);
    }

    // The world as the launch found it: the clock, the funds and the vessels already there.
    static double launchUT, launchFunds;
    static List<Vessel> launchVessels;

    public static void RevertToLaunch()
    {
        BackToLaunch();
        StartWithNewLaunch(newShipToLoadPath, newShipFlagURL, LaunchSiteName, newShipManifest);
    }

    public static void RevertToPrelaunch(EditorFacility facility)
    {
        BackToLaunch();
        EditorDriver.StartAndLoadVessel(newShipToLoadPath, facility);
    }

    // Undoes the flight since the launch: what it brought into the world goes, its crew back to the roster, and
    // the clock and the funds as they were.
    static void BackToLaunch()
    {
        foreach (var v in FlightGlobals.Vessels.ToArray())
        {
            if (v == null || launchVessels.Contains(v)) continue;
            foreach (var p in v.parts)
            {
                foreach (var c in p.protoModuleCrew) c.rosterStatus = ProtoCrewMember.RosterStatus.Available;
                UnityEngine.Object.Destroy(p.gameObject);
            }
            UnityEngine.Object.Destroy(v.gameObject);
            FlightGlobals.Vessels.Remove(v);
        }
        FlightGlobals.SetActiveVessel(null);
        Planetarium.SetUniversalTime(launchUT);
        if (Funding.Instance != null) Funding.Instance.Funds = launchFunds;
    }
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}

/// <summary>The flight camera: it orbits the vessel at a heading, pitch (radians) and distance.</summary>
public class FlightCamera
{
    public static FlightCamera fetch;

    public float camHdg;
    public float camPitch;
    public float minPitch = -1.5f;
    public float maxPitch = 1.5f;
    public float minDistance = 3f;
    public float maxDistance = 150000f;
    float distance = 50f;

    public float Distance { get { return distance; } }
    public void SetDistanceImmediate(float dist) { distance = Math.Max(minDistance, Math.Min(maxDistance, dist)); }
}

/// <summary>The editors' camera: it orbits a point at scrollHeight above the floor at a heading, pitch and distance.</summary>
public class VABCamera : MonoBehaviour
{
    public float camHdg;
    public float camPitch;
    public float maxDistance = 35f;
    public float scrollHeight = 9f;
    public Vector3 pivotPosition;
    public float distance = 20f;

    public void PlaceCamera(Vector3 pivot, float dist)
    {
        pivotPosition = pivot;
        distance = Math.Min(dist, maxDistance);
    }
}

public class SPHCamera : MonoBehaviour
{
    public float camHdg;
    public float camPitch;
    public float maxDistance = 35f;
    public float scrollHeight = 9f;
    public Vector3 pivotPosition;
    public float distance = 20f;

    public void PlaceCamera(Vector3 pivot, float dist)
    {
        pivotPosition = pivot;
        distance = Math.Min(dist, maxDistance);
    }
}

public static class EditorMarker_CoL
{
    /// <summary>The centre of lift of the ship from its root part down, flying along refVel: each lifting surface
    /// weighed by its lift rating and how squarely the flow meets it (air pressure and density scale every
    /// surface's lift alike, so they do not move the centre). noLift when no surface gives any.</summary>
    public static Ray FindCoL(Part rootPart, Vector3 refVel, double altitude, double pressure, double density, out bool noLift)
    {
        var centre = Vector3.zero;
        var lift = Vector3.zero;
        float total = 0;
        var flow = refVel.normalized;
        var parts = new List<Part> { rootPart };
        for (int i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            parts.AddRange(p.children);
            foreach (var wing in p.FindModulesImplementing<ModuleLiftingSurface>())
            {
                var t = p.transform;
                var normal = wing.transformDir == ModuleLiftingSurface.TransformDir.Z ? t.forward
                    : wing.transformDir == ModuleLiftingSurface.TransformDir.Y ? t.up : t.right;
                float along = Vector3.Dot(normal, flow);
                float w = wing.deflectionLiftCoeff * Math.Abs(along);
                centre += (t.position + t.rotation * p.CoLOffset) * w;
                lift += (along > 0 ? -normal : normal) * w;
                total += w;
            }
        }
        noLift = total < 1e-6f;
        return noLift ? default(Ray) : new Ray(centre / total, lift);
    }
}

/// <summary>The overlay shown while a scene loads, with a camera of its own.</summary>
public class LoadingBufferMask : MonoBehaviour
{
    public Camera camera;
}
