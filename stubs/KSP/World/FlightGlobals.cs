// Stand-in for KSP: FlightGlobals, Planetarium, TimeWarp, PhysicsGlobals, the map view and its camera.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FlightGlobals
{
    public static FlightGlobals fetch = new FlightGlobals();
    public static bool ready;
    public static Vessel ActiveVessel { get; private set; }
    // The body whose sphere of influence the active vessel is in, the home body when there is none: the world's centre.
    public static CelestialBody currentMainBody
    {
        get { return ActiveVessel != null && ActiveVessel.mainBody != null ? ActiveVessel.mainBody : GetHomeBody(); }
    }
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded = new List<Vessel>();

    static List<CelestialBody> bodies;
    // The stock system, made the first time anything asks for it.
    public static List<CelestialBody> Bodies { get { return bodies ?? (bodies = StockBodies()); } }

    // The active vessel's target, which its autopilot and the map follow.
    public void SetVesselTarget(ITargetable tgt, bool overrideInputLock = false)
    {
        if (ActiveVessel != null) ActiveVessel.targetObject = tgt;
    }

    public static void SetActiveVessel(Vessel v) { Activate(v); }
    public static void ForceSetActiveVessel(Vessel v) { Activate(v); }

    // A new active vessel at another body moves the world's centre there: every vessel's parts move with it, as
    // KSP's floating origin moves what is in the scene, so a place taken before the change stays where it was.
    static void Activate(Vessel v)
    {
        CelestialBody before = currentMainBody;
        ActiveVessel = v;
        if (currentMainBody == before) return;
        Vector3d shift = before.position;
        var moved = new List<KeyValuePair<Transform, Vector3d>>();
        foreach (Vessel other in Vessels)
        {
            if (other == null) continue;
            if (other.parts.Count == 0) moved.Add(new KeyValuePair<Transform, Vector3d>(other.transform, other.transform.position));
            foreach (Part p in other.parts) moved.Add(new KeyValuePair<Transform, Vector3d>(p.transform, p.transform.position));
        }
        foreach (var m in moved) m.Key.position = m.Value + shift;
        PlaceBodies();
    }

    public static CelestialBody GetHomeBody()
    {
        foreach (CelestialBody b in Bodies) if (b.isHomeWorld) return b;
        return null;
    }

    public static string GetHomeBodyName() { CelestialBody b = GetHomeBody(); return b != null ? b.bodyName : ""; }

    public static CelestialBody GetBodyByName(string name)
    {
        foreach (CelestialBody b in Bodies) if (b.bodyName == name) return b;
        return null;
    }

    public static Vector3d getUpAxis(CelestialBody body, Vector3d position) { return (position - body.position).normalized; }

    // The pull, in m/s^2, of the body whose sphere of influence holds the position.
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody near = null;
        foreach (CelestialBody b in Bodies)
            if ((pos - b.position).magnitude < b.sphereOfInfluence && (near == null || b.sphereOfInfluence < near.sphereOfInfluence)) near = b;
        return near == null ? Vector3d.zero : getGeeForceAtPosition(pos, near);
    }

    public static Vector3d getGeeForceAtPosition(Vector3d pos, CelestialBody body)
    {
        Vector3d r = pos - body.position;
        double m = r.magnitude;
        return m > 0 ? r * (-body.gravParameter / (m * m * m)) : Vector3d.zero;
    }

    // Whether the game may be saved now: not while flying in air, sliding over the ground, throttled up or accelerating.
    public static ClearToSaveStatus ClearToSave(bool postScreenMessage = true)
    {
        ClearToSaveStatus status = ClearToSaveStatus.CLEAR;
        Vessel v = ActiveVessel;
        if (v != null)
        {
            if (!v.LandedOrSplashed && v.staticPressurekPa > 0) status = ClearToSaveStatus.NOT_IN_ATMOSPHERE;
            else if (v.LandedOrSplashed && v.srfSpeed > 0.5) status = ClearToSaveStatus.NOT_WHILE_MOVING_OVER_SURFACE;
            else if (v.ctrlState.mainThrottle > 0) status = ClearToSaveStatus.NOT_WHILE_THROTTLED_UP;
            else if (!v.LandedOrSplashed && v.geeForce > 0.1) status = ClearToSaveStatus.NOT_UNDER_ACCELERATION;
        }
        if (postScreenMessage && status != ClearToSaveStatus.CLEAR)
            ScreenMessages.PostScreenMessage("Cannot save now: " + status, 3, ScreenMessageStyle.UPPER_CENTER);
        return status;
    }

    public static double getStaticPressure(double altitude, CelestialBody body) { return body.GetPressure(altitude); }
    public static double getExternalTemperature(double altitude, CelestialBody body) { return body.GetTemperature(altitude); }
    public static double getAtmDensity(double pressure, double temperature, CelestialBody body) { return body.GetDensity(pressure, temperature); }
}

public class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun { get { return FlightGlobals.Bodies[0]; } }
    public CelestialBody Home { get { return FlightGlobals.GetHomeBody(); } }

    // The universal time, in seconds from the start of the game's calendar.
    static double ut;
    public static double GetUniversalTime() { return ut; }
    public static void SetUniversalTime(double t) { ut = t; }

    // The clock runs in the scenes where KSP's does: each physics step moves it on by the step (longer under physics
    // warp); on rails, each frame moves it on by the frame times the warp rate and no step does.
    static Planetarium()
    {
        GameLoop.Physics += delegate
        {
            if (!Running || OnRails) return;
            ut += TimeWarp.fixedDeltaTime;
            FlightGlobals.PlaceBodies();
        };
        GameLoop.EarlyUpdate += delegate
        {
            if (!Running) return;
            Vessel v = HighLogic.LoadedScene == GameScenes.FLIGHT ? FlightGlobals.ActiveVessel : null;
            PatchedConicSolver solver = FlightPlan(v);
            TimeWarp.fetch.AutoWarp(ut, v);
            if (!OnRails) return;
            double next = ut + Time.deltaTime * TimeWarp.CurrentRate;
            if (!double.IsNaN(TimeWarp.fetch.warpToUT)) next = Math.Min(next, TimeWarp.fetch.warpToUT);
            if (solver != null && !v.LandedOrSplashed) next = Math.Min(next, RailsLimit(solver.orbit));
            ut = next;
            FlightGlobals.PlaceBodies();
        };
        // A scene loads at 1x, as in KSP.
        GameEvents.onGameSceneLoadRequested.Add(delegate
        {
            TimeWarp.fetch.CancelAutoWarp();
            TimeWarp.SetRate(0, true, false);
        });
    }

    // The active vessel's trajectory, followed from its orbit each frame as KSP's solver does; a vessel in flight has one.
    static PatchedConicSolver FlightPlan(Vessel v)
    {
        if (v == null || v.orbit == null || v.orbit.referenceBody == null) return null;
        if (v.patchedConicSolver == null) v.patchedConicSolver = new PatchedConicSolver();
        v.patchedConicSolver.orbit = v.orbit;
        v.patchedConicSolver.UpdateFlightPlan();
        return v.patchedConicSolver;
    }

    // How far a frame of fast warp may go with the active vessel in flight: just past a change of sphere of
    // influence, so the vessel makes the change there; and, on a way down, no further than the vessel could fall
    // at its speed before it reaches the top of the air or of the highest ground, so it is not carried through them.
    static double RailsLimit(Orbit o)
    {
        double limit = double.PositiveInfinity;
        if ((o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER || o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE) && o.EndUT > ut)
            limit = o.EndUT + 1;
        CelestialBody b = o.referenceBody;
        double top = b.Radius + Math.Max(b.atmosphere ? b.atmosphereDepth : 0, b.terrainOffset + b.terrainRelief);
        if (o.PeR < top)
        {
            double height = o.getRelativePositionAtUT(ut).magnitude - top, speed = o.getOrbitalVelocityAtUT(ut).magnitude;
            limit = Math.Min(limit, ut + Math.Max(Time.deltaTime * TimeWarp.fetch.warpRates[1], height / speed));
        }
        return limit;
    }

    static bool Running
    {
        get
        {
            GameScenes s = HighLogic.LoadedScene;
            return s == GameScenes.FLIGHT || s == GameScenes.SPACECENTER || s == GameScenes.TRACKSTATION;
        }
    }

    static bool OnRails { get { return TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0; } }
}

public class TimeWarp
{
    public enum Modes { HIGH, LOW }

    public static TimeWarp fetch = new TimeWarp();
    public Modes Mode = Modes.HIGH;
    public float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public float[] physicsWarpRates = { 1, 2, 3, 4 };
    // The time auto-warp is heading for, or NaN.
    public double warpToUT = double.NaN;

    public static int CurrentRateIndex { get; private set; }
    public static Modes WarpMode { get { return fetch.Mode; } }
    static float[] Rates { get { return fetch.Mode == Modes.HIGH ? fetch.warpRates : fetch.physicsWarpRates; } }
    public static float CurrentRate { get { return Rates[Math.Min(CurrentRateIndex, Rates.Length - 1)]; } }
    public static float fixedDeltaTime { get { return Time.fixedDeltaTime; } }

    // Physics warp makes each physics step longer and runs them faster, as KSP does; rails warp leaves physics alone.
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        if (fetch.Mode == Modes.HIGH && !RailsAllowed) rateIndex = 0;
        CurrentRateIndex = Math.Max(0, Math.Min(Rates.Length - 1, rateIndex));
        float physics = fetch.Mode == Modes.LOW ? CurrentRate : 1;
        Time.timeScale = physics;
        Time.fixedDeltaTime = 0.02f * physics;
        if (postScreenMessage) ScreenMessages.PostScreenMessage("Warp " + CurrentRate + "x", 1, ScreenMessageStyle.UPPER_CENTER);
    }

    // Rails warp is refused to a vessel in flight in air or pushed by its engines.
    static bool RailsAllowed
    {
        get
        {
            Vessel v = HighLogic.LoadedScene == GameScenes.FLIGHT ? FlightGlobals.ActiveVessel : null;
            return v == null || v.mainBody == null || v.LandedOrSplashed || !(InAir(v) || (!v.packed && v.geeForce > 0.1));
        }
    }

    static bool InAir(Vessel v) { return !v.LandedOrSplashed && v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth; }

    // Warp on rails until UT. The clock stops on UT exactly, so the warp need not slow down before it as KSP's
    // does over its last minTime seconds: each frame takes the fastest rate that does not pass UT within the frame.
    public void WarpTo(double UT, double maxTimeToWarp = 8, double minTime = 2.5)
    {
        if (Mode == Modes.LOW && CurrentRateIndex > 0) SetRate(0, true, false);
        Mode = Modes.HIGH;
        warpToUT = UT;
        autoRateIndex = -1;
    }

    // The rate auto-warp last got: one lower now means something else (the vessel reaching air or ground) dropped it.
    int autoRateIndex = -1;

    // Each frame: out of warp, the mode follows the active vessel as KSP's does (physics warp in air, rails
    // elsewhere); a warp to a time goes on, or ends where rails are refused or something else stopped it.
    internal void AutoWarp(double now, Vessel v)
    {
        if (double.IsNaN(warpToUT))
        {
            if (CurrentRateIndex == 0) Mode = v != null && v.mainBody != null && InAir(v) ? Modes.LOW : Modes.HIGH;
            return;
        }
        if (CurrentRateIndex < autoRateIndex) { CancelAutoWarp(); return; }
        double left = warpToUT - now;
        int i = warpRates.Length - 1;
        while (i > 0 && warpRates[i] * Time.deltaTime > left) i--;
        if (left <= 0) { i = 0; warpToUT = double.NaN; }
        if (i != CurrentRateIndex) SetRate(i, true, false);
        if (i > 0 && CurrentRateIndex == 0) CancelAutoWarp();
        autoRateIndex = CurrentRateIndex;
    }

    public void CancelAutoWarp(int lvl = -1, bool instant = false) { warpToUT = double.NaN; }
}

public static class PhysicsGlobals
{
    public const double KpaToAtmospheres = 1 / 101.325;
    public static float LiftMultiplier = 0.036f, DragMultiplier = 8f, DragCubeMultiplier = 0.1f, JointBreakForceFactor = 20f;
    // A blunt face's drag by Mach number: it rises through the sound barrier as the shock forms and eases off at
    // hypersonic speed.
    public static FloatCurve DragCurveMultiplier = Curve(0, 1, 0.8f, 1.05f, 1.1f, 1.5f, 2, 1.3f, 5, 1.15f, 25, 1.1f);
    public static FloatCurve DragCurvePseudoReynolds = Curve(0, 4, 0.0001f, 3, 0.01f, 2, 0.1f, 1.2f, 1, 1, 100, 0.95f, 10000, 0.9f);

    // Keys as time, value pairs.
    internal static FloatCurve Curve(params float[] keys)
    {
        FloatCurve c = new FloatCurve();
        for (int i = 0; i + 1 < keys.Length; i += 2) c.Add(keys[i], keys[i + 1]);
        return c;
    }
}

public class MapObject
{
    public Vessel vessel;
    public CelestialBody celestialBody;
}

public class MapView
{
    public static bool MapIsEnabled { get; private set; }
    public static void EnterMapView() { MapIsEnabled = true; }
    public static void ExitMapView() { MapIsEnabled = false; }
}

public class PlanetariumCamera
{
    public static PlanetariumCamera fetch = new PlanetariumCamera();
    public MapObject target;
    public float Distance = 50000, minDistance = 3, maxDistance = 1.5e9f;
    public float camPitch, camHdg, minPitch = -1.5f, maxPitch = 1.5f;

    public void SetTarget(MapObject tgt) { target = tgt; }
    public void SetTarget(CelestialBody body) { target = new MapObject { celestialBody = body }; }
    public void SetDistance(float d) { Distance = Math.Max(minDistance, Math.Min(maxDistance, d)); }
}
