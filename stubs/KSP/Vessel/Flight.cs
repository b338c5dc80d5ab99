// Stand-in for KSP: flight, the plainest way (KSP leaves this to Unity's physics engine, which the stand-in
// does not have). Each physics step moves every loaded, unpacked vessel by its body's gravity, its engines,
// RCS, the air and the ground, and turns it by its reaction wheels, gimbals and control surfaces; packed
// vessels follow their orbits, or stay where they stand on the turning ground.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Vessel
{
    // The physics' own state, in doubles as world floats are too coarse this far from a body's centre:
    // the root part's place from the main body's centre and its facing. obt_velocity is the centre of mass's.
    internal bool placed;
    internal Vector3d rootRel;
    internal QuaternionD attitude = QuaternionD.identity;
    internal Vector3 spin;                                  // radians a second about the root part's axes
    internal readonly Dictionary<Part, Bounds> boxes = new Dictionary<Part, Bounds>();   // each part's box, in its frame
    internal readonly Dictionary<Part, List<Vector3>> faces = new Dictionary<Part, List<Vector3>>();   // and its model's faces
    internal double launchUT = double.NaN;
    internal double lastUT;                                 // when the figures were last worked out
}

internal static class FlightPhysics
{
    const double G0 = 9.80665;
    const double ChuteSemiArea = 15, ChuteFullArea = 500;   // drag area (Cd x m^2) of a chute half and fully open
    const double ChuteFullAltitude = 1000;       // KSP's default deployAltitude, m above the ground
    const double RcsIsp = 240;
    const double LoadDistance = 2500;            // m from the active vessel within which vessels are under physics
    const double WheelForce = 5;                 // kN a driven wheel pushes with, falling to nothing at WheelTopSpeed
    const double WheelTopSpeed = 30;

    static bool hooked;

    // The first vessel made hooks the physics step, after the clock's, so each step works at the new time.
    internal static void Hook()
    {
        if (hooked) return;
        hooked = true;
        Planetarium.GetUniversalTime();
        GameLoop.Physics += Step;
        GameEvents.OnVesselRecoveryRequested.Add(Recover);
    }

    static bool Running
    {
        get
        {
            GameScenes s = HighLogic.LoadedScene;
            return s == GameScenes.FLIGHT || s == GameScenes.SPACECENTER || s == GameScenes.TRACKSTATION;
        }
    }

    static double nextDeltaV;

    static void Step()
    {
        bool flight = HighLogic.LoadedScene == GameScenes.FLIGHT;
        if (!flight) FlightGlobals.ready = false;
        if (!Running) return;
        Vessel active = flight ? FlightGlobals.ActiveVessel : null;
        if (active != null) FlightGlobals.ready = true;
        // The active vessel's delta-v is worked out again each second (and after the clock is set back), as
        // propellant goes and stages fall away.
        double now = Planetarium.GetUniversalTime();
        if (active != null && active.VesselDeltaV != null && (now >= nextDeltaV || nextDeltaV - now > 1))
        {
            active.VesselDeltaV.SetCalcsDirty(false, false);
            nextDeltaV = now + 1;
        }
        bool rails = TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0;
        double dt = TimeWarp.fixedDeltaTime;
        FlightGlobals.VesselsLoaded.Clear();
        foreach (Vessel v in FlightGlobals.Vessels.ToArray())
        {
            if (v == null || v.rootPart == null || v.mainBody == null) continue;
            if (!v.placed) Place(v);
            v.loaded = active != null && (v == active || (v.CoMD - active.CoMD).magnitude < LoadDistance);
            v.packed = rails || !v.loaded;
            if (v.loaded) FlightGlobals.VesselsLoaded.Add(v);
            try
            {
                if (v.packed) Rails(v);
                else Fly(v, dt, v == active);
            }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    // ------------------------------------------------------------------ placing

    // Takes the vessel's place and facing from its root part's transform, where the builder or the loader put it,
    // each part's place from its own, and its speed from the ground it stands on or the orbit it is on.
    internal static void Place(Vessel v)
    {
        Part root = v.rootPart;
        v.rootRel = (Vector3d)root.transform.position - v.mainBody.position;
        v.attitude = root.transform.rotation;
        Quaternion toRoot = Quaternion.Inverse(root.transform.rotation);
        foreach (Part p in v.parts)
        {
            p.orgPos = p == root ? Vector3.zero : toRoot * (p.transform.position - root.transform.position);
            p.orgRot = p == root ? Quaternion.identity : toRoot * p.transform.rotation;
            v.boxes[p] = Box(p);
        }
        v.placed = true;
        double now = Planetarium.GetUniversalTime();
        if (v.situation != Vessel.Situations.PRELAUNCH && double.IsNaN(v.launchUT)) v.launchUT = now - v.missionTime;
        Vector3d comRel = ComRel(v);
        if (v.LandedOrSplashed || v.orbit == null) v.obt_velocity = Vector3d.Cross(v.mainBody.angularVelocity, comRel);
        else v.obt_velocity = v.orbit.getOrbitalVelocityAtUT(now).xzy;
        Telemetry(v, comRel, v.obt_velocity, v.LandedOrSplashed);
    }

    // The part's box in its own frame, round its meshes (not those of parts fastened below it), or a small
    // default one when it has none.
    static Bounds Box(Part p)
    {
        bool any = false;
        var b = new Bounds();
        foreach (MeshFilter mf in p.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null || mf.GetComponentsInParent<Part>(true)[0] != p) continue;
            Bounds m = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = m.center + Vector3.Scale(m.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                c = InPart(p, mf.transform, c);
                if (!any) b = new Bounds(c, Vector3.zero);
                b.Encapsulate(c);
                any = true;
            }
        }
        return any ? b : new Bounds(Vector3.zero, new Vector3(1.25f, 1, 1.25f));
    }

    // A point of a mesh under the part, in the part's frame.
    static Vector3 InPart(Part p, Transform t, Vector3 c)
    {
        for (; t != p.transform && t != null; t = t.parent) c = t.localRotation * Vector3.Scale(t.localScale, c) + t.localPosition;
        return c;
    }

    // The part's model faces in its frame, each as its area along its normal; faces turned the same way are summed,
    // as what they show the flow adds up.
    static List<Vector3> Faces(Part p)
    {
        var faces = new List<Vector3>();
        foreach (MeshFilter mf in p.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null || mf.GetComponentsInParent<Part>(true)[0] != p) continue;
            Vector3[] at = mf.sharedMesh.vertices;
            for (int i = 0; i < at.Length; i++) at[i] = InPart(p, mf.transform, at[i]);
            int[] tris = mf.sharedMesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(at[tris[i + 1]] - at[tris[i]], at[tris[i + 2]] - at[tris[i]]) * 0.5f;
                if (f.sqrMagnitude < 1e-12f) continue;
                int k = faces.FindIndex(g => Vector3.Dot(g.normalized, f.normalized) > 0.9999f);
                if (k >= 0) faces[k] += f;
                else faces.Add(f);
            }
        }
        return faces;
    }

    static double PartMass(Part p) { return p.mass + p.GetResourceMass(); }

    // Mass (t), centre of mass in the root part's frame, and moment of inertia (t m^2) about the root part's axes.
    static double MassProps(Vessel v, out Vector3d com, out Vector3d moi)
    {
        double mass = 0;
        com = Vector3d.zero;
        foreach (Part p in v.parts) { double m = PartMass(p); mass += m; com += (Vector3d)p.orgPos * m; }
        com = mass > 0 ? com / mass : Vector3d.zero;
        moi = Vector3d.zero;
        foreach (Part p in v.parts)
        {
            double m = PartMass(p);
            Vector3d r = (Vector3d)p.orgPos - com;
            Vector3 s = BoxOf(v, p).size;
            moi += new Vector3d(r.y * r.y + r.z * r.z + (s.y * s.y + s.z * s.z) / 12,
                                r.x * r.x + r.z * r.z + (s.x * s.x + s.z * s.z) / 12,
                                r.x * r.x + r.y * r.y + (s.x * s.x + s.y * s.y) / 12) * m;
        }
        return mass;
    }

    static Bounds BoxOf(Vessel v, Part p)
    {
        Bounds b;
        if (!v.boxes.TryGetValue(p, out b)) v.boxes[p] = b = Box(p);
        return b;
    }

    static Vector3d ComRel(Vessel v)
    {
        Vector3d com, moi;
        MassProps(v, out com, out moi);
        return v.rootRel + v.attitude * com;
    }

    // The controls' frame (the reference part's) from the root part's.
    static QuaternionD Control(Vessel v)
    {
        Part p = v.GetReferenceTransformPart();
        return p != null && p != v.rootPart && v.parts.Contains(p) ? (QuaternionD)p.orgRot : QuaternionD.identity;
    }

    static QuaternionD PartRot(Vessel v, Part p) { return v.attitude * (QuaternionD)p.orgRot; }

    static Vector3d Axis(QuaternionD q, Vector3 axis) { return q * (Vector3d)axis; }

    // The turn of the ground under a vessel over dt.
    static QuaternionD Spin(CelestialBody b, double dt)
    {
        Vector3d w = b.angularVelocity;
        return QuaternionD.AngleAxis(w.magnitude * dt * 180 / Math.PI, w);
    }

    // ------------------------------------------------------------------ under physics

    static void Fly(Vessel v, double dt, bool active)
    {
        CelestialBody body = v.mainBody;
        FlightCtrlState s = v.ctrlState;
        if (active) Copy(FlightInputHandler.state, s);
        if (v.OnFlyByWire != null) v.OnFlyByWire(s);

        Vector3d com, moi;
        double mass = MassProps(v, out com, out moi);
        if (mass <= 0) return;
        Vector3d comRel = v.rootRel + v.attitude * com;
        Vector3d vel = v.obt_velocity;
        Vector3d airVel = vel - Vector3d.Cross(body.angularVelocity, comRel);
        Air(v, body, comRel.magnitude - body.Radius, airVel.magnitude);

        // Forces in kN, world axes; torque the controls can call on, kN m about the control axes (pitch, roll, yaw).
        Vector3 avail = Wheels(v);
        Vector3d force = Engines(v, s, dt, com, ref avail) + Rcs(v, s, dt) + Aero(v, airVel, com, ref avail);
        Vector3d gravity = comRel * (-body.gravParameter / Math.Pow(comRel.magnitude, 3));

        bool held = v.FindPartModuleImplementing<LaunchClamp>() != null;
        Vector3d before = vel;
        if (held) vel = Vector3d.Cross(body.angularVelocity, comRel);
        else vel += (force / mass + gravity) * dt;
        comRel += vel * dt;

        // Turning: the stick and SAS over the torque the vessel has, then the air's damping.
        QuaternionD ctrl = Control(v);
        Vector3 input = new Vector3(s.pitch, s.roll, s.yaw);
        Vector3 sas = Sas(v, ctrl, avail, moi);
        for (int i = 0; i < 3; i++) if (Math.Abs(input[i]) < 0.01f) input[i] = sas[i];
        Vector3d torque = ctrl * new Vector3d(-input.x * avail.x, -input.y * avail.y, -input.z * avail.z);
        Vector3 w = v.spin;
        for (int i = 0; i < 3; i++) w[i] += (float)(torque[i] / Math.Max(moi[i], 0.01) * dt);
        w /= (float)(1 + v.atmDensity * dt);
        bool turning = input.sqrMagnitude > 1e-4f;

        bool contact = !held && Ground(v, body, ref comRel, ref vel, com, mass, dt, s);
        if (held || (contact && !turning)) w = Vector3.zero;
        v.spin = w;
        // Low down KSP flies in the body's turning frame: facing turns with the ground, as on it.
        if (held || contact || (body.atmosphere && comRel.magnitude - body.Radius < body.atmosphereDepth))
            v.attitude = Spin(body, dt) * v.attitude;
        float angle = w.magnitude * (float)dt * Mathf.Rad2Deg;
        if (angle > 0) v.attitude = v.attitude * QuaternionD.AngleAxis(angle, (Vector3d)w);
        v.attitude = Normalized(v.attitude);

        v.geeForce = ((vel - before) / dt - gravity).magnitude / G0;
        v.totalMass = mass;
        v.MOI = Abs(QuaternionD.Inverse(ctrl) * moi);
        v.angularVelocity = QuaternionD.Inverse(ctrl) * (Vector3d)w;
        // Against the body it is under after the step, as on rails.
        SoiChange(v, ref comRel, ref vel);
        v.rootRel = comRel - v.attitude * com;
        Telemetry(v, comRel, vel, true);
        Situation(v, contact, held);
        Decouplers(v);
    }

    static void Copy(FlightCtrlState from, FlightCtrlState to)
    {
        to.mainThrottle = from.mainThrottle;
        to.pitch = from.pitch; to.yaw = from.yaw; to.roll = from.roll;
        to.X = from.X; to.Y = from.Y; to.Z = from.Z;
        to.wheelThrottle = from.wheelThrottle; to.wheelSteer = from.wheelSteer;
    }

    static QuaternionD Normalized(QuaternionD q)
    {
        double n = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new QuaternionD(q.x / n, q.y / n, q.z / n, q.w / n);
    }

    static Vector3 Abs(Vector3d a) { return new Vector3((float)Math.Abs(a.x), (float)Math.Abs(a.y), (float)Math.Abs(a.z)); }

    // Pressure, density and temperature from the body's air at this height, and what the speed through it makes.
    static void Air(Vessel v, CelestialBody body, double alt, double speed)
    {
        double p = body.GetPressure(alt);
        double rho = p > 0 ? body.GetDensity(p, Temperature(v, body, alt)) : 0;
        double sound = body.GetSpeedOfSound(p, rho);
        v.staticPressurekPa = p;
        v.atmDensity = rho;
        v.dynamicPressurekPa = 0.5 * rho * speed * speed / 1000;
        v.mach = sound > 0 ? speed / sound : 0;
    }

    // The air's temperature as KSP has it: warmer towards the equator and where the sun stands high (most in the
    // early afternoon), by the body's latitude and sun curves, the more the nearer the ground.
    static double Temperature(Vessel v, CelestialBody body, double alt)
    {
        Vector3d up = body.GetSurfaceNVector(v.latitude, v.longitude);
        Vector3d sun = (FlightGlobals.Bodies[0].position - (body.position + up * body.Radius)).normalized;
        Vector3d afternoon = QuaternionD.AngleAxis(45 * Math.Sign(body.rotationPeriod), (Vector3d)body.bodyTransform.up) * up;
        double day = (1 + Vector3d.Dot(sun, afternoon)) / 2;
        float lat = (float)Math.Abs(v.latitude);
        return body.GetTemperature(alt) + body.atmosphereTemperatureSunMultCurve.Evaluate((float)alt)
            * (body.latitudeTemperatureBiasCurve.Evaluate(lat) + body.latitudeTemperatureSunMultCurve.Evaluate(lat) * day);
    }

    // ------------------------------------------------------------------ engines and RCS

    static double Isp(ModuleEngines e, double atm)
    {
        double isp = e.atmosphereCurve != null ? e.atmosphereCurve.Evaluate((float)atm) : 0;
        return isp > 0 ? isp : 300;
    }

    // Each burning engine pushes along its part's axis with throttle x limiter x max thrust, scaled by its Isp here,
    // burning its propellants at the rate its vacuum Isp gives; it flames out when one of them runs dry.
    static Vector3d Engines(Vessel v, FlightCtrlState s, double dt, Vector3d com, ref Vector3 avail)
    {
        Vector3d force = Vector3d.zero;
        double atm = v.staticPressurekPa * PhysicsGlobals.KpaToAtmospheres;
        foreach (Part p in v.parts)
            foreach (PartModule m in p.Modules)
            {
                ModuleEngines e = m as ModuleEngines;
                if (e == null) continue;
                e.finalThrust = 0;
                if (!e.EngineIgnited || !e.isEnabled) continue;
                double throttle = e.throttleLocked ? 1 : Mathf.Clamp01(s.mainThrottle);
                double flow = throttle * e.maxThrust * e.thrustPercentage / 100 / (Isp(e, 0) * G0);   // t/s
                // Even throttled down, an engine with nothing left to draw flames out.
                e.flameout = !Burn(v, p, e, Math.Max(flow * dt, 1e-9));
                if (e.flameout) continue;
                e.finalThrust = (float)(flow * Isp(e, atm) * G0);
                force += Axis(PartRot(v, p), Vector3.up) * e.finalThrust;

                // A gimbal turns the thrust aside about pitch and yaw, with the engine's distance from the centre of mass.
                ModuleGimbal g = p.FindModuleImplementing<ModuleGimbal>();
                if (g != null && g.isEnabled && !g.gimbalLock)
                {
                    double arm = ((Vector3d)p.orgPos - com).magnitude;
                    float t = (float)(e.finalThrust * Math.Sin(g.gimbalRange * g.gimbalLimiter / 100 * Math.PI / 180) * arm);
                    avail.x += t; avail.z += t;
                }
            }
        return force;
    }

    // Takes one step's propellant for an engine, by the propellants' ratios by volume; false when any is missing.
    static bool Burn(Vessel v, Part engine, ModuleEngines e, double mass)
    {
        double mix = 0;
        foreach (Propellant prop in e.propellants)
        {
            PartResourceDefinition d = PartResourceLibrary.Instance.GetDefinition(prop.name);
            if (!prop.ignoreForIsp && d != null) mix += prop.ratio * d.density;
        }
        bool ok = true;
        var tanks = new List<List<PartResource>>();
        foreach (Propellant prop in e.propellants)
        {
            prop.currentRequirement = mix > 0 ? mass * prop.ratio / mix : 0;
            List<PartResource> from = Tanks(v, engine, prop.name);
            tanks.Add(from);
            prop.totalResourceAvailable = prop.totalResourceCapacity = 0;
            foreach (PartResource r in from) { prop.totalResourceAvailable += r.amount; prop.totalResourceCapacity += r.maxAmount; }
            // Intake air is there for the taking in air with oxygen, as long as the vessel has an intake.
            if (prop.name == "IntakeAir" && v.atmDensity > 0 && v.mainBody.atmosphereContainsOxygen
                && v.FindPartModuleImplementing<ModuleResourceIntake>() != null)
                prop.totalResourceAvailable = prop.totalResourceCapacity = Math.Max(prop.currentRequirement, 1);
            if (prop.totalResourceAvailable <= 1e-9 || prop.totalResourceAvailable < prop.currentRequirement) ok = false;
        }
        if (!ok) return false;
        for (int i = 0; i < e.propellants.Count; i++)
            if (e.propellants[i].name != "IntakeAir") Draw(tanks[i], e.propellants[i].currentRequirement);
        return true;
    }

    // Takes an amount from tanks in proportion to what each holds.
    static bool Draw(List<PartResource> tanks, double amount)
    {
        double total = 0;
        foreach (PartResource r in tanks) total += r.amount;
        if (total < amount || total <= 0) return false;
        foreach (PartResource r in tanks) r.amount = Math.Max(0, r.amount - amount * r.amount / total);
        return true;
    }

    // Where a part can draw a resource from: solid fuel only from itself; monopropellant and electric charge from
    // the whole vessel; anything else from the parts it is joined to, but not through a decoupler.
    static List<PartResource> Tanks(Vessel v, Part from, string resource)
    {
        var found = new List<PartResource>();
        var seen = new HashSet<Part> { from };
        var queue = new Queue<Part>();
        queue.Enqueue(from);
        bool everywhere = resource == "MonoPropellant" || resource == "ElectricCharge";
        if (everywhere) foreach (Part p in v.parts) if (seen.Add(p)) queue.Enqueue(p);
        while (queue.Count > 0)
        {
            Part p = queue.Dequeue();
            PartResource r = p.Resources.Get(resource);
            if (r != null && r.flowState) found.Add(r);
            if (everywhere || resource == "SolidFuel" || (p != from && p.FindModuleImplementing<ModuleDecouplerBase>() != null)) continue;
            var next = new List<Part>(p.children);
            if (p.parent != null) next.Add(p.parent);
            foreach (Part n in next) if (n.vessel == v && seen.Add(n)) queue.Enqueue(n);
        }
        return found;
    }

    // With RCS on, the translation input pushes along the control axes (X right, Y down the belly, Z nose,
    // each the other way round as KSP has them), burning monopropellant.
    static Vector3d Rcs(Vessel v, FlightCtrlState s, double dt)
    {
        if (!v.ActionGroups[KSPActionGroup.RCS]) return Vector3d.zero;
        Vector3d dir = new Vector3d(-Mathf.Clamp(s.X, -1, 1), -Mathf.Clamp(s.Z, -1, 1), -Mathf.Clamp(s.Y, -1, 1));
        if (dir.sqrMagnitude < 1e-6) return Vector3d.zero;
        double power = 0;
        foreach (Part p in v.parts)
            foreach (ModuleRCS r in p.FindModulesImplementing<ModuleRCS>())
                if (r.isEnabled && r.rcsEnabled) power += r.thrusterPower;
        if (power <= 0) return Vector3d.zero;
        PartResourceDefinition mono = PartResourceLibrary.Instance.GetDefinition("MonoPropellant");
        double units = power * dir.magnitude / (RcsIsp * G0) * dt / (mono != null && mono.density > 0 ? mono.density : 0.004);
        if (!Draw(Tanks(v, v.rootPart, "MonoPropellant"), units)) return Vector3d.zero;
        return v.attitude * (Control(v) * dir) * power;
    }

    // ------------------------------------------------------------------ air

    static double Lift(ModuleLiftingSurface s, double sinAoa)
    {
        if (s.liftCurve != null) return s.liftCurve.Evaluate((float)sinAoa);
        return 2 * sinAoa * Math.Sqrt(Math.Max(0, 1 - sinAoa * sinAoa));
    }

    // Drag on each part, open parachutes as large drag, lift on lifting surfaces from their lift curve at the angle
    // of attack; control surfaces add the torque their deflection could give.
    static Vector3d Aero(Vessel v, Vector3d airVel, Vector3d com, ref Vector3 avail)
    {
        Chutes(v);
        double speed = airVel.magnitude;
        if (v.atmDensity <= 0 || speed < 0.01) return Vector3d.zero;
        double q = 0.5 * v.atmDensity * speed * speed;   // Pa
        Vector3d dir = airVel / speed;
        Vector3d force = Vector3d.zero;
        QuaternionD ctrl = Control(v);
        foreach (Part p in v.parts)
        {
            QuaternionD rot = PartRot(v, p);
            force -= dir * PartDrag(v, p, dir, speed);

            foreach (ModuleLiftingSurface s in p.FindModulesImplementing<ModuleLiftingSurface>())
            {
                Vector3 local = s.transformDir == ModuleLiftingSurface.TransformDir.X ? Vector3.right
                    : s.transformDir == ModuleLiftingSurface.TransformDir.Y ? Vector3.up : Vector3.forward;
                Vector3d n = Axis(rot, local);
                double dot = Vector3d.Dot(n, dir);
                Vector3d across = n - dir * dot;
                if (across.magnitude < 1e-6) continue;
                double lift = q * PhysicsGlobals.LiftMultiplier * Lift(s, Math.Abs(dot)) * s.deflectionLiftCoeff;
                force -= across.normalized * (Math.Sign(dot) * lift);
                s.liftForce = -(Vector3)(across.normalized * (Math.Sign(dot) * lift));

                ModuleControlSurface cs = s as ModuleControlSurface;
                if (cs == null || !cs.isEnabled) continue;
                double arm = ((Vector3d)p.orgPos - com).magnitude;
                float t = (float)(q * PhysicsGlobals.LiftMultiplier * Lift(s, Math.Sin(cs.ctrlSurfaceRange * Math.PI / 180)) * s.deflectionLiftCoeff * arm);
                if (!cs.ignorePitch) avail.x += t;
                if (!cs.ignoreRoll) avail.y += t;
                if (!cs.ignoreYaw) avail.z += t;
            }
        }
        return force;
    }

    // The drag on a part moving through the air along dir, in kN, as KSP's air has it: its area across the flow, less
    // what the part fastened on the face the air meets covers (as KSP occludes a part's drag cube at its nodes), times
    // a face's drag by Mach and the drag multipliers and pseudo-Reynolds curve that PhysicsGlobals hands the mod to
    // predict with; an open chute adds its own drag area.
    internal static double PartDrag(Vessel v, Part p, Vector3d dir, double speed)
    {
        double area = Across(v, p, dir);
        Vector3d d = QuaternionD.Inverse(PartRot(v, p)) * dir;
        foreach (AttachNode n in p.attachNodes)
        {
            double ahead = Vector3d.Dot(d, (Vector3d)n.orientation);
            if (ahead > 0 && n.attachedPart != null && n.attachedPart.vessel == v) area -= ahead * Math.Min(area, Across(v, n.attachedPart, dir));
        }
        double cd = PhysicsGlobals.DragCurveMultiplier.Evaluate((float)v.mach) * PhysicsGlobals.DragCubeMultiplier
            * PhysicsGlobals.DragMultiplier * PhysicsGlobals.DragCurvePseudoReynolds.Evaluate((float)(v.atmDensity * speed));
        double chutes = 0;
        foreach (ModuleParachute c in p.FindModulesImplementing<ModuleParachute>())
            chutes += c.deploymentState == ModuleParachute.deploymentStates.DEPLOYED ? ChuteFullArea
                : c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED ? ChuteSemiArea : 0;
        return 0.5 * v.atmDensity * speed * speed * (Math.Max(0, area) * cd + chutes) / 1000;
    }

    // A part's area across the flow: half what its model's faces show it, exact for the stand-in's convex boxes and
    // cylinders; its box's without a model.
    static double Across(Vessel v, Part p, Vector3d dir)
    {
        Vector3d d = QuaternionD.Inverse(PartRot(v, p)) * dir;
        List<Vector3> faces;
        if (!v.faces.TryGetValue(p, out faces)) v.faces[p] = faces = Faces(p);
        if (faces.Count == 0)
        {
            Vector3 e = BoxOf(v, p).extents;
            return 4 * (Math.Abs(d.x) * e.y * e.z + Math.Abs(d.y) * e.x * e.z + Math.Abs(d.z) * e.x * e.y);
        }
        double area = 0;
        foreach (Vector3 f in faces) area += Math.Abs(Vector3d.Dot(d, (Vector3d)f));
        return area / 2;
    }

    // An armed chute half opens once the air is thick enough, and fully near the ground.
    static void Chutes(Vessel v)
    {
        foreach (Part p in v.parts)
            foreach (ModuleParachute c in p.FindModulesImplementing<ModuleParachute>())
            {
                if (c.deploymentState == ModuleParachute.deploymentStates.ACTIVE
                    && v.staticPressurekPa * PhysicsGlobals.KpaToAtmospheres >= c.minAirPressureToOpen)
                    c.deploymentState = ModuleParachute.deploymentStates.SEMIDEPLOYED;
                if (c.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED && v.radarAltitude < ChuteFullAltitude)
                    c.deploymentState = ModuleParachute.deploymentStates.DEPLOYED;
            }
    }

    // ------------------------------------------------------------------ turning

    // What the torque providers (reaction wheels) can give about each control axis, the mean of either way.
    static Vector3 Wheels(Vessel v)
    {
        Vector3 sum = Vector3.zero;
        foreach (Part p in v.parts)
            foreach (ITorqueProvider t in p.FindModulesImplementing<ITorqueProvider>())
            {
                Vector3 pos, neg;
                t.GetPotentialTorque(out pos, out neg);
                for (int i = 0; i < 3; i++) sum[i] += (Math.Abs(pos[i]) + Math.Abs(neg[i])) / 2;
            }
        return sum;
    }

    // SAS: holds the vessel still, or turns it to its mode's direction, with the torque it has.
    static Vector3 Sas(Vessel v, QuaternionD ctrl, Vector3 avail, Vector3d moi)
    {
        if (!v.ActionGroups[KSPActionGroup.SAS]) return Vector3.zero;
        QuaternionD toCtrl = QuaternionD.Inverse(v.attitude * ctrl);
        Vector3 err = Vector3.zero;
        Vector3d want = SasDirection(v);
        if (want.sqrMagnitude > 1e-9)
        {
            Vector3d nose = v.attitude * (ctrl * Vector3d.up);
            Vector3d axis = Vector3d.Cross(nose, want.normalized);
            double angle = Vector3d.Angle(nose, want) * Math.PI / 180;
            if (axis.magnitude > 1e-9) err = toCtrl * (axis.normalized * angle);
        }
        Vector3 w = QuaternionD.Inverse(ctrl) * (Vector3d)v.spin;
        Vector3 m = Abs(QuaternionD.Inverse(ctrl) * moi);
        Vector3 cmd = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            if (avail[i] <= 0) continue;
            float accel = avail[i] / Math.Max(m[i], 0.01f);
            float rate = Mathf.Clamp(err[i], -0.5f, 0.5f);
            cmd[i] = -Mathf.Clamp((rate - w[i]) / (accel * 0.5f), -1, 1);
        }
        return cmd;
    }

    // The direction a SAS mode points the nose at, or none for stability assist.
    static Vector3d SasDirection(Vessel v)
    {
        Vector3d up = (v.CoMD - v.mainBody.position).normalized;
        bool surface = v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth;
        Vector3d pro = (surface ? v.srf_velocity : v.obt_velocity).normalized;
        Vector3d normal = Vector3d.Cross(v.obt_velocity, up).normalized;
        Vector3d radial = Vector3d.Cross(normal, v.obt_velocity).normalized;
        switch (v.Autopilot.Mode)
        {
            case VesselAutopilot.AutopilotMode.Prograde: return pro;
            case VesselAutopilot.AutopilotMode.Retrograde: return -pro;
            case VesselAutopilot.AutopilotMode.Normal: return normal;
            case VesselAutopilot.AutopilotMode.Antinormal: return -normal;
            case VesselAutopilot.AutopilotMode.RadialOut: return radial;
            case VesselAutopilot.AutopilotMode.RadialIn: return -radial;
            case VesselAutopilot.AutopilotMode.Target:
            case VesselAutopilot.AutopilotMode.AntiTarget:
                if (v.targetObject == null || v.targetObject.GetTransform() == null) return Vector3d.zero;
                Vector3d to = (Vector3d)v.targetObject.GetTransform().position - v.CoMD;
                return v.Autopilot.Mode == VesselAutopilot.AutopilotMode.Target ? to : -to;
            case VesselAutopilot.AutopilotMode.Maneuver:
                PatchedConicSolver s = v.patchedConicSolver;
                return s != null && s.maneuverNodes.Count > 0 ? s.maneuverNodes[0].GetBurnVector(v.orbit) : Vector3d.zero;
        }
        return Vector3d.zero;
    }

    // ------------------------------------------------------------------ the ground

    // Where the vessel's lowest corner would be below the ground, it is set on it and its fall stopped; on the
    // ground it slides to a stop, or rolls on its wheels: driven ones push along its facing, steering ones turn
    // it, brakes slow it. True when it touches.
    static bool Ground(Vessel v, CelestialBody body, ref Vector3d comRel, ref Vector3d vel, Vector3d com, double mass, double dt, FlightCtrlState s)
    {
        if (!body.hasSolidSurface) return false;
        Vector3d up = comRel.normalized;
        Vector3d world = body.position + comRel;
        double terrain = body.TerrainAltitude(body.GetLatitude(world), body.GetLongitude(world));
        bool water = body.ocean && terrain < 0;
        double low = 0;
        foreach (Part p in v.parts)
        {
            Bounds b = BoxOf(v, p);
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3d at = v.attitude * ((Vector3d)p.orgPos + (QuaternionD)p.orgRot * (Vector3d)c - com);
                low = Math.Min(low, Vector3d.Dot(at, up));
            }
        }
        double h = comRel.magnitude - body.Radius + low - (water ? 0 : terrain);
        v.heightFromTerrain = (float)Math.Max(0, h);
        if (h > 0.01) return false;
        if (h < 0) comRel += up * -h;

        Vector3d groundVel = Vector3d.Cross(body.angularVelocity, comRel);
        Vector3d rel = vel - groundVel;
        double down = Vector3d.Dot(rel, up);
        if (down < 0) rel -= up * down;
        double g = body.gravParameter / comRel.sqrMagnitude;
        Vector3d flat = rel - up * Vector3d.Dot(rel, up);
        Vector3d keep = rel - flat;

        // Which way it rolls: the nose along the ground, or the belly's other side for a craft standing upright.
        QuaternionD facing = v.attitude * Control(v);
        Vector3d ahead = Vector3d.Exclude(up, facing * Vector3d.up);
        if (ahead.magnitude < 0.3) ahead = Vector3d.Exclude(up, facing * -Vector3d.forward);
        ahead = ahead.normalized;
        int driven = 0;
        double wheelbase = 1, steerRange = 0;
        bool rolls = false;
        foreach (Part p in v.parts)
        {
            ModuleWheelBase w = p.FindModuleImplementing<ModuleWheelBase>();
            if (w == null || w.wheelType == WheelType.LEG) continue;
            ModuleWheels.ModuleWheelDeployment gear = p.FindModuleImplementing<ModuleWheels.ModuleWheelDeployment>();
            if (gear != null && gear.fsm.CurrentState != gear.st_deployed) continue;
            rolls = true;
            ModuleWheels.ModuleWheelMotor motor = p.FindModuleImplementing<ModuleWheels.ModuleWheelMotor>();
            if (motor != null && motor.motorEnabled) driven++;
            ModuleWheels.ModuleWheelSteering steer = p.FindModuleImplementing<ModuleWheels.ModuleWheelSteering>();
            if (steer != null && steer.steeringEnabled)
            {
                double arm = Math.Abs(Vector3d.Dot(v.attitude * ((Vector3d)p.orgPos - com), ahead));
                if (arm > 0.5) { wheelbase = Math.Max(wheelbase, arm); steerRange = steer.steeringRange; }
            }
        }

        if (rolls && !water)
        {
            double along = Vector3d.Dot(flat, ahead);
            Vector3d side = flat - ahead * along;
            side = side * Math.Max(0, 1 - 0.8 * g * dt / Math.Max(side.magnitude, 1e-9));
            double push = driven * WheelForce * Mathf.Clamp(s.wheelThrottle, -1, 1) * Math.Max(0, 1 - Math.Abs(along) / WheelTopSpeed);
            along += push / mass * dt;
            double slow = (0.02 + (v.ActionGroups[KSPActionGroup.Brakes] ? 0.5 : 0)) * g * dt;
            along = Math.Abs(along) <= slow ? 0 : along - Math.Sign(along) * slow;
            // Steering wheels turn it about the vertical (a positive wheelSteer turns left), and the way it rolls with it.
            double turn = -Mathf.Clamp(s.wheelSteer, -1, 1) * along * Math.Tan(steerRange * Math.PI / 180) / wheelbase * dt;
            QuaternionD yaw = QuaternionD.AngleAxis(turn * 180 / Math.PI, up);
            v.attitude = yaw * v.attitude;
            flat = yaw * (ahead * along) + side;
        }
        else flat = flat * Math.Max(0, 1 - 0.8 * g * dt / Math.Max(flat.magnitude, 1e-9));
        vel = groundVel + keep + flat;
        return true;
    }

    // ------------------------------------------------------------------ on rails

    // A packed vessel stands where it is on the turning ground, or follows its orbit.
    static void Rails(Vessel v)
    {
        Vector3d com, moi;
        MassProps(v, out com, out moi);
        CelestialBody body = v.mainBody;
        Vector3d comRel, vel;
        v.spin = Vector3.zero;
        v.angularVelocity = Vector3.zero;
        bool moved = false;
        if (v.LandedOrSplashed || v.orbit == null || v.orbit.referenceBody == null)
        {
            // By the time gone since the last step: rails warp moves the clock on faster than the steps.
            QuaternionD turn = Spin(body, Planetarium.GetUniversalTime() - v.lastUT);
            comRel = turn * (v.rootRel + v.attitude * com);
            v.attitude = turn * v.attitude;
            vel = Vector3d.Cross(body.angularVelocity, comRel);
        }
        else
        {
            double now = Planetarium.GetUniversalTime();
            comRel = v.orbit.getRelativePositionAtUT(now).xzy;
            vel = v.orbit.getOrbitalVelocityAtUT(now).xzy;
            moved = SoiChange(v, ref comRel, ref vel);
            body = v.mainBody;
            // An orbit into the ground, or into the air out of reach of physics, is the end of the vessel, as in KSP;
            // the active one drops out of warp instead.
            double alt = comRel.magnitude - body.Radius;
            bool down = body.hasSolidSurface && alt < Math.Max(0, body.TerrainAltitude(body.GetLatitude(body.position + comRel), body.GetLongitude(body.position + comRel)));
            bool air = body.atmosphere && alt < body.atmosphereDepth;
            if (v == FlightGlobals.ActiveVessel && (down || air)) TimeWarp.SetRate(0, true);
            else if (down || (air && !v.loaded)) { Die(v); return; }
        }
        v.rootRel = comRel - v.attitude * com;
        v.geeForce = 0;
        v.heightFromTerrain = (float)Math.Max(0, comRel.magnitude - body.Radius - Math.Max(0, body.TerrainAltitude(v.latitude, v.longitude)));
        Air(v, body, comRel.magnitude - body.Radius, (vel - Vector3d.Cross(body.angularVelocity, comRel)).magnitude);
        Telemetry(v, comRel, vel, moved);
    }

    static void Die(Vessel v)
    {
        foreach (Part p in v.parts) GameEvents.onPartDie.Fire(p);
        Remove(v);
    }

    static void Remove(Vessel v)
    {
        FlightGlobals.Vessels.Remove(v);
        FlightGlobals.VesselsLoaded.Remove(v);
        foreach (Part p in v.parts) UnityEngine.Object.Destroy(p.gameObject);
        UnityEngine.Object.Destroy(v.gameObject);
    }

    // ------------------------------------------------------------------ what the vessel reports

    // Out of a body's sphere of influence into its parent's, or into a moon's.
    static bool SoiChange(Vessel v, ref Vector3d comRel, ref Vector3d vel)
    {
        CelestialBody from = v.mainBody, to = null;
        if (from.orbit != null && comRel.magnitude > from.sphereOfInfluence) to = from.referenceBody;
        else
            foreach (CelestialBody moon in from.orbitingBodies)
                if ((comRel - (moon.position - from.position)).magnitude < moon.sphereOfInfluence) to = moon;
        if (to == null) return false;
        // Both bodies' places are taken before the switch: the world's centre may move with it.
        comRel = comRel + from.position - to.position;
        if (to == from.referenceBody) vel += from.GetObtVelocity();
        else vel -= to.GetObtVelocity();
        v.mainBody = to;
        if (v == FlightGlobals.ActiveVessel) FlightGlobals.PlaceBodies();
        GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(v, from, to));
        return true;
    }

    // The figures KSP keeps on a vessel, from where it is and how it moves; the orbit too when asked (a vessel on
    // rails keeps its own).
    static void Telemetry(Vessel v, Vector3d comRel, Vector3d vel, bool orbit)
    {
        CelestialBody body = v.mainBody;
        double now = Planetarium.GetUniversalTime();
        Vector3d world = body.position + comRel;
        Vector3d up = comRel.normalized;
        v.lastUT = now;
        v.CoMD = world;
        v.CoM = world;
        v.altitude = comRel.magnitude - body.Radius;
        v.latitude = body.GetLatitude(world);
        v.longitude = body.GetLongitude(world);
        v.terrainAltitude = body.hasSolidSurface ? body.TerrainAltitude(v.latitude, v.longitude) : 0;
        v.radarAltitude = v.altitude - (body.ocean ? Math.Max(0, v.terrainAltitude) : v.terrainAltitude);
        v.obt_velocity = vel;
        v.obt_speed = vel.magnitude;
        v.srf_velocity = vel - Vector3d.Cross(body.angularVelocity, comRel);
        v.srfSpeed = v.srf_velocity.magnitude;
        v.verticalSpeed = Vector3d.Dot(v.srf_velocity, up);
        v.horizontalSrfSpeed = Vector3d.Exclude(up, v.srf_velocity).magnitude;
        v.missionTime = double.IsNaN(v.launchUT) ? 0 : now - v.launchUT;
        // In the sun unless the main body stands between: the sun beyond it, the line to it passing within its radius.
        Vector3d sun = (FlightGlobals.Bodies[0].position - world).normalized;
        double along = -Vector3d.Dot(comRel, sun);
        v.directSunlight = body == FlightGlobals.Bodies[0] || along <= 0 || (comRel + sun * along).magnitude >= body.Radius;
        if (v.orbit == null) { v.orbit = new Orbit(); orbit = true; }
        if (orbit) v.orbit.UpdateFromStateVectors(comRel.xzy, vel.xzy, body, now);

        // The parts where the root part's place and facing put them.
        Vector3d root = body.position + v.rootRel;
        foreach (Part p in v.parts)
        {
            p.transform.position = root + v.attitude * (Vector3d)p.orgPos;
            p.transform.rotation = PartRot(v, p);
        }
    }

    // What the vessel is doing now, and the events KSP fires when that changes.
    static void Situation(Vessel v, bool contact, bool held)
    {
        CelestialBody body = v.mainBody;
        Vessel.Situations was = v.situation, now;
        if (contact || held)
        {
            now = body.ocean && v.terrainAltitude < 0 ? Vessel.Situations.SPLASHED : Vessel.Situations.LANDED;
            if (was == Vessel.Situations.PRELAUNCH && (held || (now == Vessel.Situations.LANDED && v.srfSpeed < 2.5))) now = was;
        }
        // Settling onto the pad is not a launch.
        else if (was == Vessel.Situations.PRELAUNCH && v.heightFromTerrain < 0.5 && v.srfSpeed < 2.5) now = was;
        else if (body.atmosphere && v.altitude < body.atmosphereDepth) now = Vessel.Situations.FLYING;
        else if (v.orbit.eccentricity >= 1 || v.orbit.ApR > body.sphereOfInfluence) now = Vessel.Situations.ESCAPING;
        else if (v.orbit.PeA < (body.atmosphere ? body.atmosphereDepth : 0)) now = Vessel.Situations.SUB_ORBITAL;
        else now = Vessel.Situations.ORBITING;
        if (now == was) return;
        v.situation = now;
        if (was == Vessel.Situations.PRELAUNCH)
        {
            v.launchUT = Planetarium.GetUniversalTime();
            GameEvents.onLaunch.Fire(new EventReport(v.rootPart, "", v.vesselName));
        }
        GameEvents.onVesselSituationChange.Fire(new GameEvents.HostedFromToAction<Vessel, Vessel.Situations>(v, was, now));
    }

    // ------------------------------------------------------------------ coming apart

    // A fired decoupler lets go of the part on its explosive node (or, sitting on its parent, of its parent):
    // what is on the far side from the root part becomes a vessel of its own.
    internal static void Decouplers(Vessel v)
    {
        foreach (Part p in v.parts.ToArray())
        {
            ModuleDecouplerBase d = p.FindModuleImplementing<ModuleDecouplerBase>();
            if (d == null || !d.isDecoupled) continue;
            // Without nodes to go by: a radial decoupler lets go of its parent, a stack one of the part below it.
            AttachNode node = d.ExplosiveNode;
            Part other = node != null ? node.attachedPart
                : d.explosiveNodeID == "srf" ? p.parent : p.children.Count > 0 ? p.children[0] : null;
            if (other == null || other.vessel != v) continue;
            if (other == p.parent) Split(v, p, d.ejectionForce);
            else if (other.parent == p) Split(v, other, d.ejectionForce);
        }
    }

    // The part and everything fastened below it leave as a new vessel, pushed apart from the rest.
    internal static Vessel Split(Vessel from, Part top, float push)
    {
        var parts = new List<Part>();
        Collect(top, from, parts);
        foreach (Part p in parts) from.parts.Remove(p);
        if (top.parent != null)
        {
            AttachNode a = top.parent.FindAttachNodeByPart(top), b = top.FindAttachNodeByPart(top.parent);
            if (a != null) a.attachedPart = null;
            if (b != null) b.attachedPart = null;
            top.parent.children.Remove(top);
            top.parent = null;
        }
        top.transform.SetParent(null, true);

        Vessel v = top.gameObject.AddComponent<Vessel>();
        v.rootPart = top;
        v.parts.AddRange(parts);
        foreach (Part p in parts) p.vessel = v;
        v.vesselType = v.IsControllable ? from.vesselType : VesselType.Debris;
        v.vesselName = v.IsControllable ? from.vesselName : from.vesselName + " Debris";
        v.mainBody = from.mainBody;
        v.situation = from.situation == Vessel.Situations.PRELAUNCH ? Vessel.Situations.LANDED : from.situation;
        v.launchUT = from.launchUT;
        v.currentStage = from.currentStage;
        v.ctrlState.mainThrottle = from.ctrlState.mainThrottle;
        v.loaded = from.loaded;
        v.packed = from.packed;

        // The new root's place and facing from the old, and its parts' from the new root.
        QuaternionD q = (QuaternionD)top.orgRot, back = QuaternionD.Inverse(q);
        Vector3d at = top.orgPos;
        v.rootRel = from.rootRel + from.attitude * at;
        v.attitude = from.attitude * q;
        foreach (Part p in parts)
        {
            Bounds box = BoxOf(from, p);
            from.boxes.Remove(p);
            v.boxes[p] = box;
            p.orgPos = back * ((Vector3d)p.orgPos - at);
            p.orgRot = back * (QuaternionD)p.orgRot;
        }
        v.spin = back * (Vector3d)from.spin;
        v.placed = true;

        // Apart at the decoupler's push over a tenth of a second, each side by its own mass.
        Vector3d comA = ComRel(from), comB = ComRel(v);
        double ma = 0, mb = 0;
        foreach (Part p in from.parts) ma += PartMass(p);
        foreach (Part p in parts) mb += PartMass(p);
        Vector3d apart = (comB - comA).normalized * (push * 0.1);
        v.obt_velocity = from.obt_velocity + (mb > 0 ? apart / mb : Vector3d.zero);
        from.obt_velocity -= ma > 0 ? apart / ma : Vector3d.zero;
        v.orbit = new Orbit();
        Telemetry(v, comB, v.obt_velocity, true);
        FlightGlobals.Vessels.Add(v);

        // Control goes with the half that can still be steered.
        if (from == FlightGlobals.ActiveVessel && !from.IsControllable && v.IsControllable)
        {
            FlightGlobals.SetActiveVessel(v);
            GameEvents.onVesselChange.Fire(v);
        }
        return v;
    }

    static void Collect(Part p, Vessel v, List<Part> into)
    {
        if (p.vessel != v || into.Contains(p)) return;
        into.Add(p);
        foreach (Part c in p.children) Collect(c, v, into);
    }

    // ------------------------------------------------------------------ recovery

    // The vessel leaves the world: its parts and what they hold are paid back in a career, its crew come home,
    // and the game goes back to the Space Center.
    static void Recover(Vessel v)
    {
        if (v == null) return;
        if (Funding.Instance != null)
            foreach (Part p in v.parts)
            {
                if (p.partInfo == null) continue;
                double value = p.partInfo.cost;
                foreach (PartResource r in p.Resources)
                    if (r.info != null) value -= (r.maxAmount - r.amount) * r.info.unitCost;
                Funding.Instance.Funds += Math.Max(0, value);
            }
        foreach (ProtoCrewMember c in v.GetVesselCrew()) c.rosterStatus = ProtoCrewMember.RosterStatus.Available;
        Remove(v);
        if (FlightGlobals.ActiveVessel == v) FlightGlobals.SetActiveVessel(null);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
    }
}
