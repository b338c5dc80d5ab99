/*
 * Keeps a rolling, numbered log of flight events and serves it to callers a batch at a time. Hook
 * subscribes handlers to game events. Most handlers drop events that don't involve the active
 * vessel, except crew deaths, vessel switches and lift-off, and pass a text line to Add. Add
 * stamps the line with universal and mission time, keeps the newest 500 entries and forwards the
 * text to the narrator. Callers poll Since with the last id they saw, using LastId as the cursor,
 * and the hooked flag makes a repeated Hook or Unhook do nothing.
 */
using System;
using System.Collections.Generic;
using AIBridge.Api;

namespace AIBridge.Pilot
{
    public sealed class FlightLog
    {
        /// <summary>
        /// One log line; each Add raises Id by one and the counter never goes back, so ids stay
        /// unique after old entries are trimmed.
        /// </summary>
        private struct Entry
        {
            public int Id;
            public double UT;
            public double MET;
            public string Text;
        }

        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Ids start at 1, so LastId is 0 before anything is logged and Since(0, max) considers
        /// every entry held.
        /// </summary>
        private int nextId = 1;
        private bool hooked;

        /// <summary>
        /// Id of the newest entry ever added, even if it has since been trimmed; passing it to
        /// Since later returns only entries added after this point.
        /// </summary>
        public int LastId { get { return nextId - 1; } }

        public void Add(string text)
        {
            // Universal time falls back to 0 when Planetarium.fetch is null, and mission time
            // falls back to 0 when there is no active vessel.
            double ut = Planetarium.fetch != null ? Planetarium.GetUniversalTime() : 0;
            Vessel v = FlightGlobals.ActiveVessel;
            entries.Add(new Entry { Id = nextId++, UT = ut, MET = v != null ? v.missionTime : 0, Text = text });
            // Drops from the front so only the newest 500 remain; at 501 entries the one with the
            // lowest id goes.
            if (entries.Count > 500) entries.RemoveRange(0, entries.Count - 500);
            Autopilot.I?.Narrator.OnLog(text);
        }

        /// <summary>
        /// Returns entries with a higher id, oldest first, with MET rounded to one decimal. When
        /// more than max match, the oldest are dropped: with ids 1..10, Since(3, 4) matches 4..10
        /// and keeps 7..10.
        /// </summary>
        public List<object> Since(int id, int max)
        {
            List<object> r = new List<object>();
            foreach (Entry e in entries)
            {
                if (e.Id > id) r.Add(new JObj().Add("id", e.Id).Add("met", Math.Round(e.MET, 1)).Add("event", e.Text));
            }
            if (r.Count > max) r.RemoveRange(0, r.Count - max);
            return r;
        }

        public void Hook()
        {
            if (hooked) return;
            hooked = true;
            GameEvents.onStageActivate.Add(OnStage);
            GameEvents.onPartDie.Add(OnPartDie);
            GameEvents.onCrash.Add(OnCrash);
            // OnCrash serves both crash events, so Unhook removes it from both as well.
            GameEvents.onCrashSplashdown.Add(OnCrash);
            GameEvents.onCrewKilled.Add(OnCrewKilled);
            GameEvents.onVesselSituationChange.Add(OnSituation);
            GameEvents.onVesselSOIChanged.Add(OnSoi);
            GameEvents.onPartCouple.Add(OnCouple);
            GameEvents.onPartJointBreak.Add(OnJointBreak);
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onLaunch.Add(OnLaunch);
        }

        public void Unhook()
        {
            if (!hooked) return;
            hooked = false;
            GameEvents.onStageActivate.Remove(OnStage);
            GameEvents.onPartDie.Remove(OnPartDie);
            GameEvents.onCrash.Remove(OnCrash);
            GameEvents.onCrashSplashdown.Remove(OnCrash);
            GameEvents.onCrewKilled.Remove(OnCrewKilled);
            GameEvents.onVesselSituationChange.Remove(OnSituation);
            GameEvents.onVesselSOIChanged.Remove(OnSoi);
            GameEvents.onPartCouple.Remove(OnCouple);
            GameEvents.onPartJointBreak.Remove(OnJointBreak);
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onLaunch.Remove(OnLaunch);
        }

        private static bool IsActive(Vessel v)
        {
            return v != null && v == FlightGlobals.ActiveVessel;
        }

        private void OnStage(int stage)
        {
            // Stamps the staging time so OnJointBreak ignores breaks within 1.5 s of it; stages
            // are logged without an active-vessel check.
            lastStageUT = Planetarium.GetUniversalTime();
            Add("stage " + stage + " activated");
        }

        private void OnPartDie(Part p)
        {
            if (p != null && IsActive(p.vessel)) Add("part destroyed: " + p.partInfo.title);
        }

        private void OnCrash(EventReport r)
        {
            if (r?.origin == null || !IsActive(r.origin.vessel)) return;
            // Keeps only the text before the first '^' in the other object's name, so "a^b"
            // becomes "a", and uses "something" when that name is empty.
            string other = string.IsNullOrEmpty(r.other) ? "something" : r.other.Split('^')[0];
            Add("crash: " + r.origin.partInfo.title + " hit " + other);
        }

        private void OnCrewKilled(EventReport r)
        {
            // Logged without an active-vessel check; the name falls back to "unknown" when the
            // report or its sender is null.
            Add("crew member killed: " + (r?.sender ?? "unknown"));
        }

        private void OnSituation(GameEvents.HostedFromToAction<Vessel, Vessel.Situations> a)
        {
            if (IsActive(a.host)) Add("situation changed: " + a.from + " -> " + a.to);
        }

        private void OnSoi(GameEvents.HostedFromToAction<Vessel, CelestialBody> a)
        {
            if (IsActive(a.host))
            {
                Add("entered the sphere of influence of " + Places.Name(a.to) + " (left " + Places.Name(a.from) + ")");
            }
        }

        private void OnCouple(GameEvents.FromToAction<Part, Part> a)
        {
            // Either side of the coupling may belong to the active vessel, so both sides are
            // checked.
            if (a.to != null && a.from != null && (IsActive(a.to.vessel) || IsActive(a.from.vessel)))
            {
                // Shares the staging timestamp, so joint breaks within 1.5 s of docking are not
                // logged as structural failures.
                lastStageUT = Planetarium.GetUniversalTime();
                Add("docked: " + a.from.partInfo.title + " to " + a.to.partInfo.title);
            }
        }

        /// <summary>
        /// Both start at -100, so at a universal time of 0 or later the first break or stage falls
        /// outside the 1.0 s and 1.5 s windows.
        /// </summary>
        private double lastJointBreakUT = -100;
        private double lastStageUT = -100;

        private void OnJointBreak(PartJoint joint, float force)
        {
            if (joint == null || joint.Host == null || !IsActive(joint.Host.vessel)) return;
            // Every break on the active vessel reaches StructureApi.Broke before any filtering,
            // including breaks at separators and during staging that are never logged.
            StructureApi.Broke(joint, force);
            if (IsSeparator(joint.Host) || IsSeparator(joint.Target)) return;   // staging/docking — normal
            double ut = Planetarium.GetUniversalTime();
            // Skips breaks within 1.5 s of staging or docking, and breaks whose host part has a
            // wheel module.
            if (Math.Abs(ut - lastStageUT) < 1.5 || joint.Host.FindModuleImplementing<ModuleWheelBase>() != null) return;
            // a decoupler sequence severs many joints at once — report the event once, not once per joint
            if (Math.Abs(ut - lastJointBreakUT) < 1.0) return;
            // Only logged breaks move the window: breaks at 10.0, 10.6 and 11.2 s are logged at
            // 10.0 and 11.2, because the skipped 10.6 leaves the mark at 10.0.
            lastJointBreakUT = ut;
            Add("structural failure at " + joint.Host.partInfo.title);
        }

        private static bool IsSeparator(Part p)
        {
            // A part counts as a separator when it has a decoupler, launch-clamp or docking-node
            // module; null never counts.
            return p != null && (p.FindModuleImplementing<ModuleDecouplerBase>() != null
                || p.FindModuleImplementing<LaunchClamp>() != null
                || p.FindModuleImplementing<ModuleDockingNode>() != null);
        }

        private void OnVesselChange(Vessel v)
        {
            // Logged for any non-null vessel switched to, without comparing it to the active
            // vessel.
            if (v != null) Add("now controlling '" + v.GetDisplayName() + "'");
        }

        private void OnLaunch(EventReport r)
        {
            // onLaunch also fires when a flight is loaded; ignore loads so a "lift-off" isn't logged on scene entry
            Vessel v = FlightGlobals.ActiveVessel;
            // Logs only while the active vessel is at most 500 m above the ground and at most 30 s
            // into its mission; with no active vessel it always logs.
            if (v != null && (v.radarAltitude > 500 || v.missionTime > 30)) return;
            Add("lift-off");
        }
    }
}
