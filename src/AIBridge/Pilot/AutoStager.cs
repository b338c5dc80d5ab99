using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>
    /// Fires the next stage when the current one has nothing left to give. It
    /// keeps firing until it reaches the stage the pilot asked to stop at.
    ///
    /// Separation must look needed for a short while before it fires. Under
    /// high dynamic pressure it must look needed for longer. After each stage
    /// there is a quiet time before the next one may fire.
    /// </summary>
    public sealed class AutoStager
    {
        public bool Enabled;
        public int StopAtStage;
        public float DelayBefore = 0.4f;   // how long separation must look certain before it fires
        public float DelayAfter = 1f;      // quiet time after a stage, so the next one can settle

        /// <summary>
        /// Starts far in the past so the first stage is not held back by DelayAfter.
        /// </summary>
        private float lastStagedAt = -100f;
        private float wantSince = -1f;

        public double SecondsSinceStaging { get { return Time.realtimeSinceStartup - lastStagedAt; } }

        public void Tick(Autopilot ap, Vessel v)
        {
            if (!Enabled || v == null || v.packed) return;
            if (StageManager.Instance == null || !StageManager.CanSeparate) return;
            int current = v.currentStage;                       // counts DOWN as stages fire
            if (current <= 0) return;                           // nothing left to fire
            int next = current - 1;
            if (next < StopAtStage) return;                     // reached the point it was told to stop at
            if (Time.realtimeSinceStartup - lastStagedAt < DelayAfter) return;

            // Any tick where separation no longer looks needed restarts the wait from nothing.
            if (!ShouldStage(v, current)) { wantSince = -1f; return; }
            // The first tick that wants separation only starts the clock, so firing always comes
            // at least one tick later, even with DelayBefore at zero.
            if (wantSince < 0) { wantSince = Time.realtimeSinceStartup; return; }
            // Above 3 kPa the wait is at least 0.8 s. A DelayBefore of 0.4 becomes 0.8, while 1.2
            // stays 1.2.
            float wait = v.dynamicPressurekPa > 3 ? Mathf.Max(DelayBefore, 0.8f) : DelayBefore;
            if (Time.realtimeSinceStartup - wantSince < wait) return;
            Fire(ap, "auto-stage");
        }

        public bool Pending { get { return Enabled && wantSince >= 0; } }

        public static double TimeToBurnout(Vessel v)
        {
            double t = double.PositiveInfinity;
            double dt = Math.Max(TimeWarp.fixedDeltaTime, 0.001f);
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    ModuleEngines e = m as ModuleEngines;
                    if (e == null || !e.EngineIgnited || e.flameout) continue;
                    foreach (Propellant prop in e.propellants)
                    {
                        if (prop.ignoreForIsp || prop.currentRequirement <= 1e-9) continue;
                        // currentRequirement is per fixed step, so dividing by dt gives a rate.
                        // For example, 50 units at 0.1 per 0.02 s step is 5/s, giving 10 s. The
                        // result stays infinite when no unflamed engine draws anything.
                        t = Math.Min(t, prop.totalResourceAvailable / (prop.currentRequirement / dt));
                    }
                }
            return t;
        }

        public void Fire(Autopilot ap, string why)
        {
            // Every fire, manual or automatic, restarts the DelayAfter quiet time.
            wantSince = -1f;
            lastStagedAt = Time.realtimeSinceStartup;
            StageManager.ActivateNextStage();
        }

        private static bool ShouldStage(Vessel v, int current)
        {
            int next = current - 1;
            List<Part> alive = new List<Part>(), dead = new List<Part>();
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    ModuleEngines e = m as ModuleEngines;
                    if (e == null || !e.EngineIgnited) continue;
                    if (e.flameout) dead.Add(p); else alive.Add(p);
                    // Each part counts once, by its first ignited engine module.
                    break;
                }

            List<Part> stack = new List<Part>();
            bool hasEngines = false, hasSep = false;
            foreach (Part p in v.parts)
            {
                if (p.inverseStage != next) continue;
                bool eng = p.FindModuleImplementing<ModuleEngines>() != null;
                bool sep = p.FindModuleImplementing<ModuleDecouplerBase>() != null || p.FindModuleImplementing<LaunchClamp>() != null;
                if (!eng && !sep) continue;
                stack.Add(p); hasEngines |= eng; hasSep |= sep;
            }
            if (!hasEngines && !hasSep) return false;

            bool somethingBelow = false;
            foreach (Part p in v.parts)
            {
                if (p.inverseStage >= current) continue;
                ModuleEngines e = p.FindModuleImplementing<ModuleEngines>();
                // Something is below only if an unignited engine sits in a later stage.
                if (e != null && !e.EngineIgnited) { somethingBelow = true; break; }
            }
            if (!somethingBelow) return false;              // ran out of rocket
            if (alive.Count == 0) return true;              // nothing firing any more
            // While some engines still burn, stage only if a separator would drop a flamed-out
            // engine and no burning one.
            if (dead.Count == 0 || !hasSep) return false;

            HashSet<Part> tied = new HashSet<Part>();
            foreach (Part sep in stack)
            {
                ModuleDecouplerBase d = sep.FindModuleImplementing<ModuleDecouplerBase>();
                if (d == null) continue;
                Part far = sep;
                AttachNode n = d.ExplosiveNode;
                // Take the part across the explosive node unless that is the parent; then the
                // decoupler's own subtree is what drops away.
                if (n != null && n.attachedPart != null && n.attachedPart != sep.parent) far = n.attachedPart;
                Collect(far, tied);
            }
            bool fedByDead = false;
            foreach (Part d in dead) if (tied.Contains(d)) { fedByDead = true; break; }
            if (!fedByDead) return false;                   // the engine that failed is on the other side
            foreach (Part a in alive) if (tied.Contains(a)) return false;   // one half still burning
            return true;
        }

        private static void Collect(Part root, HashSet<Part> into)
        {
            // Stops when subtrees from several decouplers overlap.
            if (!into.Add(root)) return;
            foreach (Part c in root.children) Collect(c, into);
        }
    }
}
