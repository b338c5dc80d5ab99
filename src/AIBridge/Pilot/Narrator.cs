/*
 * Turns flight events into short timed radio lines, kept in a bounded queue that a client polls by
 * id. Three inputs feed it: program start and end hooks, game log text handed to OnLog and parsed
 * by prefix in Translate, and Tick, which samples the active vessel at most every quarter second
 * and compares each reading with the previous sample to catch crossings of heights, countdown
 * marks, ranges and thresholds. All speech goes through Say, which drops a line when nobody has
 * called Touch in the last 30 seconds, when Detail is below its level, or when its key was said
 * within its cooldown. Tick calls Adopt for a new vessel to reset that comparison state, then
 * Watch on later samples, and Watch hands confirmed situation changes to SituationChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AIBridge.Api;

namespace AIBridge.Pilot
{
    /// A running commentary of what the craft is doing. `Detail` is how much of
    /// it gets said: quiet, normal or chatty.
    ///
    /// Every line is backed by what the game actually did: either the program's
    /// own moments, the game's own messages passed in through `OnLog`, or what
    /// `Watch` reads off the vessel. Height calls, the burn countdown and target
    /// ranges are not spoken while TimeWarp is above 4x.
    public sealed class Narrator
    {
        /// <summary>
        /// Detail levels. Many Say calls also pass them as priority values 1 and 2, and warnings
        /// pass priority 3 directly.
        /// </summary>
        public const int Quiet = 0, Normal = 1, Chatty = 2;
        /// <summary>
        /// Id rises by one per accepted line, At is the real time it was said, and Ttl is how many
        /// seconds Since keeps returning it.
        /// </summary>
        sealed class Line { public int Id; public float At; public string Text; public int Priority; public float Ttl; }
        /// <summary>
        /// Oldest first, and Say trims it to the newest 60 entries.
        /// </summary>
        readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Key to the real time it was last accepted. Entries are never removed, so each distinct
        /// key stays for the life of the narrator.
        /// </summary>
        readonly Dictionary<string, float> lastSaid = new Dictionary<string, float>();
        /// <summary>
        /// Ids start at 1, so a client passing 0 to Since gets every live line.
        /// </summary>
        int nextId = 1;

        /// The narrator stays active for 30 seconds of real time after the last
        /// `Touch()`.
        float listenedAt = -1000f;

        /// <summary>
        /// Real times before which Tick and the heat scan skip their work. Both start at 0, so the
        /// first call runs.
        /// </summary>
        float nextTick, nextHeatCheck;
        /// <summary>
        /// Cleared whenever Tick bails out, so the next usable sample calls Adopt and resets every
        /// edge state below instead of comparing with stale readings.
        /// </summary>
        bool haveVessel;
        Guid vesselId;
        /// <summary>
        /// situation is the confirmed situation. pendingSituation is a differing reading that must
        /// hold from pendingSince before it counts.
        /// </summary>
        Vessel.Situations situation, pendingSituation;
        float pendingSince;
        /// <summary>
        /// Body at the last sample. A change of body takes the new situation without announcing a
        /// transition.
        /// </summary>
        string bodyName;
        /// <summary>
        /// Highest dynamic pressure in kPa during the current climb. Reset on landing and on
        /// adoption.
        /// </summary>
        double maxQ;
        /// <summary>
        /// fuelArmed and powerArmed re-arm only after the level climbs back above a higher
        /// threshold, so each low-level warning fires once per drop.
        /// </summary>
        bool maxQCalled, supersonic, fuelArmed, powerArmed, wasConnected, wasBurning;
        /// <summary>
        /// Parachute counts from the previous sample, so a deploy is spoken on the step up from
        /// zero. lostParts counts parts destroyed in the burst that started at lostSince.
        /// </summary>
        int chutesOut, chutesFull, lostParts;
        /// <summary>
        /// The current plan head, the real time it first appeared, and whether it has been spoken
        /// yet.
        /// </summary>
        string phaseHead;
        float phaseSince;
        bool phaseSaid;
        /// <summary>
        /// Previous readings used for crossing checks. NaN means there is no previous sample, so
        /// nothing can be crossed on the first reading.
        /// </summary>
        double lastRadar = double.NaN, lastToBurn = double.NaN, nodeUT = double.NaN, lastRange = double.NaN;
        /// <summary>
        /// Start times of conditions that must hold before a call, in real seconds. -1 means no
        /// timer is running.
        /// </summary>
        float connectionChangedAt = -1f, burningSince = -1f, highGSince = -1f;
        /// <summary>
        /// These start far in the past so the 3-second staging check and the 6-second signal grace
        /// do not apply before a real value is set.
        /// </summary>
        float lastStageAt = -1000f, adoptedAt = -1000f;
        /// <summary>
        /// orbitSince is set by SituationChanged on reaching orbit. lostSince opens the window for
        /// counting destroyed parts.
        /// </summary>
        float orbitSince = -1f, lostSince = -1f;

        /// <summary>
        /// Compared with each line's level in Say. A higher value lets more lines through.
        /// </summary>
        public int Detail = Normal;
        /// <summary>
        /// Id of the newest line ever added, or 0 before any. Passing it to Since returns only
        /// lines said after it.
        /// </summary>
        public int LastId { get { return nextId - 1; } }
        /// <summary>
        /// Measured in real time, so the 30-second window is not affected by game time scale.
        /// </summary>
        public bool Active { get { return Time.realtimeSinceStartup - listenedAt < 30; } }

        /// <summary>
        /// Must be called by whoever is listening. Without it, Say, OnLog and Tick stop doing
        /// anything 30 seconds after the last call.
        /// </summary>
        public void Touch()
        {
            listenedAt = Time.realtimeSinceStartup;
        }

        /// `level` is the lowest `detail` at which this is spoken at all. `key`
        /// limits repeats to once per `cooldown` seconds.
        public void Say(string text, int priority, int level, float ttl, string key = null, float cooldown = 4f)
        {
            // Lines are dropped, not queued, so nothing said while no one is listening appears
            // later.
            if (!Active || Detail < level || string.IsNullOrEmpty(text)) { return; }
            float now = Time.realtimeSinceStartup;
            // Without a key the text itself is the key, so identical text repeats only after the
            // cooldown. Distinct keys such as height10 and height20 keep separate timers.
            key = key ?? text;
            float last;
            // A rejected line does not refresh the timestamp, so the cooldown runs from the last
            // accepted line. Example: key stage with cooldown 1.5, said at 10.0, blocks a repeat
            // at 11.0 and allows one at 11.6.
            if (lastSaid.TryGetValue(key, out last) && now - last < cooldown) { return; }
            lastSaid[key] = now;
            lines.Add(new Line { Id = nextId++, At = now, Text = text, Priority = priority, Ttl = ttl });
            // Only the newest 60 are kept, so a client that polls slowly can lose lines even when
            // their ttl has not run out.
            if (lines.Count > 60) { lines.RemoveRange(0, lines.Count - 60); }
        }

        /// <summary>
        /// Returns lines newer than id that are still within their ttl, oldest first, each as an
        /// object with id, text, priority, ttl_s and age_s.
        /// </summary>
        public List<object> Since(int id)
        {
            var result = new List<object>();
            float now = Time.realtimeSinceStartup;
            foreach (var l in lines)
            {
                // An expired line is skipped but stays in the list until trimmed. Example: a line
                // said at 100 with ttl 8 is returned at 107.9 and not at 108.1.
                if (l.Id <= id || now - l.At > l.Ttl) { continue; }
                result.Add(new JObj().Add("id", l.Id).Add("text", l.Text).Add("priority", l.Priority)
                    .Add("ttl_s", Math.Round(l.Ttl, 1)).Add("age_s", Math.Round(now - l.At, 2)));
            }
            return result;
        }

        /// <summary>
        /// Any value of 2 or more reads chatty and any value below 1 reads quiet, so an
        /// out-of-range Detail still gets a name.
        /// </summary>
        public static string Named(int detail) { return detail >= Chatty ? "chatty" : detail >= Normal ? "normal" : "quiet"; }
        public static int ParseDetail(string name)
        {
            // Matching ignores case. Null becomes empty, falls to the default and throws.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "quiet": return Quiet;
                case "normal": return Normal;
                case "chatty": return Chatty;
                default: throw new ApiException("detail must be quiet, normal or chatty.");
            }
        }

        // -- the radio -----------------------------------------------------

        static string Place(CelestialBody body)
        {
            // A null body reads as the surface. Any other body gets its spoken name from Places.
            return body == null ? "the surface" : Places.Spoken(body);
        }

        // Metres to spoken kilometres.
        static string Km(double metres)
        {
            double km = metres / 1000.0;
            // At 100 km or more the value is rounded to whole kilometres, and below that to one
            // decimal with a trailing .0 dropped. Examples: 123456 m gives 123 km, 80000 m gives
            // 80 km, 75340 m gives 75.3 km. Math.Abs lets a negative height use the same rule.
            string text = Math.Abs(km) >= 100 ? Math.Round(km).ToString("0") : Math.Round(km, 1).ToString("0.#");
            return text + " km";
        }

        // The first clause of a message's text, for reading one out: taken at the
        // first ". ", "; " or " (" past the first few characters. `limit` bounds
        // what is left when there is no break at all.
        static string FirstClause(string text, int limit = 140)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            int cut = text.Length;
            foreach (string s in new[] { ". ", "; ", " (" })
            {
                // Only the first occurrence of each separator is checked. If it falls within the
                // first 13 characters, that separator is not used at all, even if it appears again
                // later.
                int i = text.IndexOf(s, StringComparison.Ordinal);
                // Example: in "Target lost. Retrying later" the ". " sits at index 11, so the
                // whole text is kept.
                if (i > 12 && i < cut) { cut = i; }
            }
            // The cut is capped at limit. Trailing punctuation and spaces are trimmed so Sentence
            // can add its own full stop.
            return text.Substring(0, Math.Min(cut, limit)).TrimEnd('.', ' ', ',', ';', ':');
        }

        // A fragment read out as a sentence: capital, full stop.
        static string Sentence(string text)
        {
            // Null or blank input gives an empty string.
            text = (text ?? "").Trim();
            if (text.Length == 0) { return text; }
            text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            // Text already ending in ., ! or ? is left as it is. Otherwise "engine lost" becomes
            // "Engine lost.".
            return ".!?".IndexOf(text[text.Length - 1]) >= 0 ? text : text + ".";
        }

        // The heights called out on the way down.
        static readonly int[] Heights = { 10000, 5000, 2000, 1000, 500, 200, 100, 50, 20, 10 };
        /// <summary>
        /// Marks of 200 and below are spoken as bare numbers.
        /// </summary>
        static readonly string[] HeightWords = { "10,000 metres", "5,000 metres", "2,000 metres", "1,000 metres",
            "500 metres", "200", "100", "50", "20", "10" };
        // Target ranges, in metres.
        static readonly int[] Ranges = { 10000, 5000, 1000, 500, 100, 50, 20, 10 };

        public void OnProgramStart(Program p)
        {
            // Level Normal keeps it silent in quiet detail. The 1-second cooldown on the program
            // key only absorbs starts in quick succession.
            Say("Autopilot: " + p.Name + ".", Normal, Normal, 14, "program", 1);
        }

        // An abort caused by a supersession is not an end worth announcing; the
        // program that replaced it says that it started.
        public void OnProgramEnd(Program p)
        {
            if (p.Failed)
            {
                // A failed result starting with "aborted (" counts as an abort. It is spoken as a
                // disengage only when the result does not contain "replaced by", and is silent
                // otherwise.
                if (p.Result.StartsWith("aborted (", StringComparison.Ordinal))
                {
                    if (p.Result.IndexOf("replaced by", StringComparison.Ordinal) < 0)
                    { Say("Autopilot disengaged.", Chatty, Normal, 10, "released", 5); }
                    return;
                }
                // Any other failure is a priority-3 warning heard even in quiet detail, using only
                // the first clause of the result. Example: Name Ascent with result "engine flamed
                // out during the burn. Staging empty" gives "Warning. Ascent failed: engine flamed
                // out during the burn.".
                Say("Warning. " + Sentence(p.Name + " failed: " + FirstClause(p.Result)), 3, Quiet, 25, "program-end", 1);
                return;
            }
            string line;
            // The line is chosen by runtime type name, so a subclass or any unlisted type falls to
            // the default line built from its Name.
            switch (p.GetType().Name)
            {
                case "AscentProgram":  line = "Ascent complete."; break;
                case "NodeProgram":    line = "Burn complete."; break;
                case "LandProgram":
                case "ReentryProgram": line = "Landing complete."; break;
                case "RunwayLandProgram": line = "Landing complete. Full stop."; break;
                case "DockProgram":    line = "Docking complete."; break;
                case "DriveProgram":   line = "We have arrived."; break;
                case "FlyToProgram":   line = "Destination reached."; break;
                case "TakeoffProgram": line = null; break;
                default:               line = Sentence(p.Name + " complete"); break;
            }
            // Every end line shares the program-end key with the failure warning, so two endings
            // within one second collapse to the first.
            if (line != null) { Say(line, 2, Normal, 20, "program-end", 1); }
        }

        // The game's own messages, read out as radio lines.
        public void OnLog(string text)
        {
            // A parsing exception is logged as a warning rather than passed back to whoever
            // reported the message.
            if (!Active || string.IsNullOrEmpty(text)) { return; }
            try { Translate(text); }
            catch (Exception e) { BridgeHost.LogWarn("narrator: " + e.Message); }
        }

        /// <summary>
        /// Matches log text against exact ordinal prefixes in order, and the first branch that
        /// matches wins. Unmatched text is ignored. The rest of a message is read with a
        /// fixed-length Substring after its prefix, so each length must match its prefix.
        /// </summary>
        void Translate(string t)
        {
            if (t.StartsWith("stage ", StringComparison.Ordinal))
            {
                // Staging off the pad is the ignition.
                lastStageAt = Time.realtimeSinceStartup;
                // lastStageAt is recorded even when nothing is spoken, because Adopt uses it to
                // stay silent about the vessel a staging produces.
                Vessel lv = FlightGlobals.ActiveVessel;
                if (lv != null && lv.situation == Vessel.Situations.PRELAUNCH)
                {
                    Say("Ignition.", 2, Quiet, 8, "ignition", 8);
                    return;
                }
                Say("Staging.", 2, Quiet, 6, "stage", 1.5f);
            }
            else if (t == "lift-off")
                { Say("Lift-off.", 2, Quiet, 10, "liftoff", 10); }
            else if (t.StartsWith("part destroyed: ", StringComparison.Ordinal))
            {
                float now = Time.realtimeSinceStartup;
                // A destroyed part more than 6 seconds after the burst start opens a new burst.
                // Only the first part of a burst is named here. Watch speaks the count after 2.5
                // seconds and closes the burst.
                if (lostSince < 0 || now - lostSince > 6) { lostSince = now; lostParts = 0; }
                lostParts++;
                // Example: parts lost at 10.0, 10.1 and 10.3 give one named warning, then "We have
                // lost 3 parts." at the first Watch after 12.5. The shared damage key also merges
                // collision and structural failure lines within 4 seconds.
                if (lostParts == 1) { Say("Warning. " + t.Substring(16) + " destroyed.", 3, Quiet, 10, "damage", 4); }
            }
            else if (t.StartsWith("crash: ", StringComparison.Ordinal))
                { Say("Warning. Collision.", 3, Quiet, 8, "damage", 4); }
            else if (t.StartsWith("crew member killed: ", StringComparison.Ordinal))
                { Say("Warning. We have lost " + t.Substring(20) + ".", 3, Quiet, 30, null, 4); }
            else if (t.StartsWith("entered the sphere of influence of ", StringComparison.Ordinal))
            {
                // The body name follows the 35-character prefix.
                string body = t.Substring(35), left = null;
                int i = body.IndexOf(" (left ", StringComparison.Ordinal);
                // An optional " (left X)" suffix names the body just left. Example: "...influence
                // of Sun (left Mun)" gives body Sun and left Mun, and is spoken as leaving the
                // Mun's sphere.
                if (i > 0) { left = body.Substring(i + 7).TrimEnd(')'); body = body.Substring(0, i); }
                if (body == "Sun" && left != null)
                    { Say("We have left the sphere of influence of " + (left == "Mun" ? "the Mun" : left) + ". Now in orbit around the Sun.", 2, Quiet, 30, "soi", 5); }
                else
                    { Say("Entering the sphere of influence of " + (body == "Mun" ? "the Mun" : body) + ".", 2, Quiet, 30, "soi", 5); }
            }
            else if (t.StartsWith("docked: ", StringComparison.Ordinal))
                { Say("Docking confirmed.", 2, Quiet, 20, "docked", 8); }
            else if (t.StartsWith("structural failure at ", StringComparison.Ordinal))
                { Say("Warning. Structural failure at the " + t.Substring(22) + ".", 3, Quiet, 12, "damage", 4); }
            else if (t.StartsWith("autopilot released: ", StringComparison.Ordinal))
                { Say("Autopilot disengaged.", Chatty, Normal, 10, "released", 5); }
            else if (t.StartsWith("flight plan '", StringComparison.Ordinal))
            {
                // The plan name runs from index 13 up to the first quote followed by a space at or
                // after 13. The outcome is whatever follows that pair. Outcomes not matched below
                // say nothing.
                int i = t.IndexOf("' ", 13, StringComparison.Ordinal);
                string outcome = i > 0 ? t.Substring(i + 2) : "";
                if (outcome.StartsWith("finished", StringComparison.Ordinal) || outcome.StartsWith("done", StringComparison.Ordinal) || outcome.StartsWith("complete", StringComparison.Ordinal))
                    { Say("Flight plan complete.", 2, Quiet, 30, "plan", 3); }
                else if (outcome.StartsWith("failed", StringComparison.Ordinal))
                {
                    // Skips the eight characters of "failed" and the two after it.
                    string why = outcome.Length > 8 ? outcome.Substring(8) : "";
                    int cut = why.IndexOfAny(new[] { '(', ':' });
                    // The reason is cut at the first ( or : and is spoken only if it starts with
                    // step. Example: "failed: step 3 (burn): no fuel" gives "step 3", read as
                    // "Warning. Flight plan failed at step 3.".
                    if (cut > 0) { why = why.Substring(0, cut).Trim(); }
                    Say("Warning. Flight plan failed" + (why.StartsWith("step", StringComparison.Ordinal) ? " at " + why : "") + ".", 3, Quiet, 30, "plan", 3);
                }
                else if (outcome.StartsWith("aborted", StringComparison.Ordinal) || outcome.StartsWith("stopped", StringComparison.Ordinal))
                    { Say("Flight plan stopped.", Chatty, Normal, 20, "plan", 3); }
            }
            else if (t.StartsWith("warning: ", StringComparison.Ordinal))
                { Say("Warning. " + Sentence(FirstClause(t.Substring(9), 200)), 3, Quiet, 20, null, 4); }
            else if (t.StartsWith("airborne at ", StringComparison.Ordinal))
                { Say("Airborne.", Chatty, Normal, 8, "airborne", 15); }
            else if (t.StartsWith("going around: ", StringComparison.Ordinal))
                { Say("Going around: " + FirstClause(t.Substring(14)) + ".", Chatty, Normal, 12, "go-around", 10); }
            else if (t.StartsWith("high ground ahead", StringComparison.Ordinal))
                { Say("Terrain ahead. Climbing.", Chatty, Normal, 12, "terrain", 20); }
            else if (t.StartsWith("clear of the high ground", StringComparison.Ordinal))
                { Say("Clear of terrain.", Normal, Normal, 10, "terrain-clear", 20); }
            else if (t.StartsWith("the target is turning", StringComparison.Ordinal))
                { Say("The target is rotating. Following it round.", Normal, Normal, 12, null, 4); }
            else if (t.StartsWith("backing off to line up again", StringComparison.Ordinal))
                { Say("Backing off to line up again.", Normal, Normal, 10, "backoff", 10); }
            else if (t.StartsWith("de-orbit burn done", StringComparison.Ordinal))
                { Say("De-orbit burn complete.", 2, Normal, 15, null, 4); }
            else if (t.StartsWith("stopped ", StringComparison.Ordinal) && t.EndsWith("descending", StringComparison.Ordinal))
                { Say("Over the landing site. Descending.", 2, Normal, 10, null, 4); }
            else if (t.StartsWith("parachutes leave ", StringComparison.Ordinal))
                { Say("The parachutes are not enough. Finishing on the engine.", 2, Quiet, 10, null, 4); }
            else if (t.StartsWith("too fast for the parachutes", StringComparison.Ordinal))
                { Say("Too fast for the parachutes. Slowing down with the engine.", 2, Quiet, 10, null, 4); }
        }

        // The part of a phase description that names where we are in the plan,
        // and so changes exactly when the plan moves on: "Ascent: circularising,
        // 423 m/s to burn" reads "circularising". What follows is a count that
        // changes every tick.
        static string PhaseHead(string phase)
        {
            if (string.IsNullOrEmpty(phase)) { return null; }
            // Example: "descending to 500 m" has no comma, colon or bracket. The digit at index 14
            // cuts it to "descending to", and the loop below removes "to", giving "descending".
            int cut = phase.IndexOfAny(new[] { ',', ':', '(' });
            string head = cut >= 0 ? phase.Substring(0, cut) : phase;
            // Numbers are a reading, not a change of plan.
            for (int i = 0; i < head.Length; i++)
                if (char.IsDigit(head[i])) { head = head.Substring(0, i); break; }
            head = head.Trim();
            // Nor is a connective the number happened to sit after.
            for (;;)
            {
                int sep = head.LastIndexOf(' ');
                string last = sep >= 0 ? head.Substring(sep + 1) : head;
                if (last != "at" && last != "to" && last != "through" && last != "from" &&
                    last != "of" && last != "in" && last != "for" && last != "the" && last != "under") { break; }
                // Repeats, so "burning for the" loses "the" and then "for" and ends as "burning".
                // An empty head ends the loop, because its last word is empty and matches no
                // connective.
                head = sep >= 0 ? head.Substring(0, sep).Trim() : "";
            }
            // Heads under 4 characters count as none, so a phase starting with a digit, such as
            // "423 m/s", yields null.
            return head.Length >= 4 ? head : null;
        }

        // What a change of head is worth saying; null for heads that are not.
        static string PhaseLine(string head)
        {
            // Known heads map to fixed lines or to null. An unknown head is spoken as a sentence
            // of itself, so "holding altitude" becomes "Holding altitude.".
            switch (head)
            {
                // Said elsewhere, or states that are no news at their own moment.
                case "starting":
                case "ignition":
                case "vertical climb":
                case "waiting for burn start":
                case "falling":
                case "touchdown":
                case "descending":
                case "in the air":
                case "finding which way is forward":
                case "finding which way the steering turns":
                case "getting back up":
                case "at the hatch":
                case "going around":
                case "taking hold of the ladder":
                    return null;
                case "gravity turn": return "Beginning gravity turn.";
                case "coasting out of the atmosphere": return "Engine cut-off. Coasting out of the atmosphere.";
                case "circularising": return "Circularisation burn.";
                case "turning to the burn direction": return "Turning to burn attitude.";
                case "burning": return "Burn started.";
                case "no active engine":
                case "no engine running": return "Warning. No engine is running. Waiting for staging.";
                case "braking": return "Braking burn.";
                case "coasting to the atmosphere": return "Coasting to atmospheric entry.";
                case "engine landing": return "Landing on the engine.";
                case "rolling": return "Take-off roll.";
                case "rotating": return "Rotate.";
                case "climbing": return "Positive climb.";
                case "final": return "On final approach.";
                case "turning to face the port": return "Turning to face the docking port.";
                case "lining up": return "Lining up with the docking port.";
                case "ports engaged": return "Contact. Ports engaged.";
                case "driving": return "Under way.";
                case "starting the jetpack": return "Jetpack on.";
                default: return Sentence(head);
            }
        }

        /// Everything here is read from the game, so the narrator has no opinions
        /// of its own and cannot contradict the HUD.
        public void Tick()
        {
            // The activity check comes before the rate limit. Every bail-out clears haveVessel, so
            // the next usable sample re-adopts instead of comparing with readings from before the
            // gap.
            if (!Active) { haveVessel = false; return; }
            float now = Time.realtimeSinceStartup;
            if (now < nextTick) { return; }
            // Crossing checks compare with the previous sample, taken a quarter second or more
            // earlier.
            nextTick = now + 0.25f;
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) { haveVessel = false; return; }
            if (!FlightGlobals.ready) { haveVessel = false; return; }
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) { haveVessel = false; return; }
            try
            {
                // A vessel switch re-adopts instead of watching, so one vessel's readings are
                // never compared with another's.
                if (!haveVessel || v.id != vesselId) { Adopt(v); } else { Watch(v, now); }
            }
            catch (Exception e) { BridgeHost.LogWarn("narrator: " + e.Message); }
        }

        // A vessel the narrator was not watching: its state is taken as it
        // stands, and it is greeted unless it came out of a staging a moment ago.
        void Adopt(Vessel v)
        {
            // True only when no vessel was held before this call, including after any Tick
            // bail-out. It picks which greeting is used.
            bool first = !haveVessel;
            float now = Time.realtimeSinceStartup;
            haveVessel = true; vesselId = v.id;
            situation = pendingSituation = v.situation;
            bodyName = v.mainBody.bodyName;
            maxQ = 0; maxQCalled = false;
            // Taken from the current Mach number, so a vessel adopted above Mach 1 is not then
            // announced as going supersonic.
            supersonic = v.mach >= 1;
            // With the history cleared, the first Watch after adoption only records readings and
            // cannot report a height, countdown or range crossing.
            lastRadar = lastToBurn = nodeUT = lastRange = double.NaN;
            fuelArmed = powerArmed = false;
            // A vessel with no connection counts as connected.
            wasConnected = v.connection == null || v.connection.IsConnected;
            connectionChangedAt = -1; adoptedAt = now; wasBurning = false; burningSince = highGSince = -1;
            // Chutes already open at adoption are stored so they are not announced.
            CountChutes(v, out chutesOut, out chutesFull);
            phaseHead = null; orbitSince = -1;
            // Within 3 seconds of a staging log line, or while the stager reports under 3 seconds
            // since staging, the new vessel is adopted silently.
            if (now - lastStageAt < 3 || Autopilot.I.Stager.SecondsSinceStaging < 3) { return; }
            if (first) { Say("Flight computer online. Vessel: " + v.GetDisplayName() + ".", Normal, Normal, 12, "online", 20); }
            else { Say("Now controlling " + v.GetDisplayName() + ".", Normal, Normal, 10, "control", 3); }
        }

        /// <summary>
        /// Runs each section on one sample, each comparing with state kept from the previous
        /// sample. The phase section is last because its first branch returns early.
        /// </summary>
        void Watch(Vessel v, float now)
        {
            CelestialBody body = v.mainBody;
            double ut = Planetarium.GetUniversalTime();
            // A rate of exactly 4 does not count as warp.
            bool warp = TimeWarp.CurrentRate > 4.01f;
            // PRELAUNCH counts as landed.
            bool landed = v.LandedOrSplashed || v.situation == Vessel.Situations.PRELAUNCH;
            // A new body takes its situation as it stands, so a sphere-of-influence change
            // triggers no transition call.
            if (body.bodyName != bodyName) { bodyName = body.bodyName; situation = pendingSituation = v.situation; }
            else if (v.situation != situation)
            {
                // A new situation counts only once it has held for a moment -
                // longer when leaving the ground or the water.
                if (v.situation != pendingSituation) { pendingSituation = v.situation; pendingSince = now; }
                bool settling = landed || situation == Vessel.Situations.LANDED || situation == Vessel.Situations.SPLASHED;
                // Example: a reading of FLYING after LANDED must hold 1 second before
                // SituationChanged runs, while ORBITING to SUB_ORBITAL needs 0.2 seconds. A
                // reading that changes again restarts pendingSince, and one that returns to the
                // confirmed situation clears it in the else branch.
                if (now - pendingSince >= (settling ? 1f : 0.2f))
                {
                    SituationChanged(v, situation, v.situation);
                    situation = v.situation;
                }
            }
            else { pendingSituation = situation; }

            // -- transit ------------------------------------------------------
            bool inAir = body.atmosphere && v.altitude < body.atmosphereDepth && !landed;
            // Supersonic and max-Q are checked only while climbing faster than 30 m/s below the
            // top of an atmosphere.
            if (inAir && v.verticalSpeed > 30)
            {
                if (!supersonic && v.mach >= 1) { supersonic = true; Say("Supersonic.", Normal, Normal, 4, "mach", 30); }
                double q = v.dynamicPressurekPa;
                // maxQ follows the peak. The call comes once pressure falls under 90 percent of a
                // peak above 6 kPa. Example: with a peak of 20 kPa, it fires at the first sample
                // under 18 kPa.
                if (q > maxQ) { maxQ = q; }
                else if (!maxQCalled && maxQ > 6 && q < maxQ * 0.9)
                    { maxQCalled = true; Say("Passing maximum dynamic pressure.", Normal, Normal, 5, "maxq", 60); }
            }
            // Dropping under Mach 0.8 re-arms the call, so hovering around Mach 1 does not repeat
            // it.
            if (v.mach < 0.8) { supersonic = false; }
            if (landed) { maxQ = 0; maxQCalled = false; }

            // -- descent height calls -------------------------------------------
            double radar = v.radarAltitude;
            // Descending means sinking faster than 1.5 m/s while not landed and not on EVA.
            bool descending = v.verticalSpeed < -1.5 && !landed && !v.isEVA;
            var mission = Autopilot.I.Program;
            if (descending && !warp && !double.IsNaN(lastRadar) && v.vesselType != VesselType.Rover)
            {
                // A plane in the air gets only the low calls, and only with its
                // gear down or a landing program flying it.
                bool planeInAir = v.vesselType == VesselType.Plane && inAir;
                bool landing = mission is RunwayLandProgram || mission is LandProgram || mission is ReentryProgram;
                // Scanned from the lowest mark up, so when one sample crosses several marks only
                // the lowest is spoken. Example: radar going from 1,200 to 450 crosses 1000 and
                // 500, and "500 metres." is said.
                for (int i = Heights.Length - 1; i >= 0; i--)
                {
                    int h = Heights[i];
                    if (radar <= h && lastRadar > h)
                    {
                        // For a plane in the air, marks above 500 are dropped, and lower ones need
                        // a landing program or lowered gear. The break means no other mark is
                        // tried on this sample.
                        if (planeInAir && (h > 500 || (!landing && !Gear.IsDown(v)))) { break; }
                        Say(HeightWords[i] + ".", Normal, Normal,
                            h >= 1000 ? 4 : 2.2f, "height" + h, 20);
                        break;
                    }
                }
                // Only with no program flying. Time to impact is radar height over sink rate.
                // Example: 150 m at 50 m/s is 3 seconds, under 3.5, so the warning fires when
                // ground speed is over 20 m/s.
                if (mission == null && radar > 0 && -v.verticalSpeed > 15 && radar / -v.verticalSpeed < 3.5 && v.srfSpeed > 20)
                    { Say("Warning. Impact imminent.", 3, Normal, 3, "impact", 8); }
                if (mission == null && radar < 120 && v.srfSpeed < 160 && HasDeployableGear(v) && !Gear.IsDown(v))
                    { Say("Warning. Landing gear is up.", 3, Normal, 4, "gear", 20); }
            }
            // Updated on every sample, even under warp or while climbing, so a crossing is never
            // detected across a stretch where the checks were skipped.
            lastRadar = radar;

            // -- the ignition countdown --------------------------------------------
            var solver = v.patchedConicSolver;
            if (solver != null && solver.maneuverNodes.Count > 0)
            {
                ManeuverNode node = solver.maneuverNodes[0];
                double m = Guidance.BurnTime(v, node.GetBurnVector(v.orbit).magnitude);
                // The mark is half the BurnTime result before the node, or the node itself when
                // that result is NaN. Example: node at UT 1000 with a result of 40 gives a start
                // at 980, so at UT 915 toBurn is 65.
                double toBurn = (node.UT - (double.IsNaN(m) ? 0 : m / 2)) - ut;
                // A new node restarts the countdown, so it cannot cross a mark it
                // never approached.
                if (node.UT != nodeUT) { nodeUT = node.UT; lastToBurn = toBurn; }
                if (!warp)
                {
                    // Each mark needs a crossing and a small window just below it, so a countdown
                    // that jumps past a mark, as after leaving warp, says nothing. The 60-second
                    // call happens only between 60 and 56.
                    if (toBurn <= 60 && lastToBurn > 60 && toBurn > 56) { Say("Burn in 60 seconds.", Normal, Normal, 5, "t60", 30); }
                    else if (toBurn <= 30 && lastToBurn > 30 && toBurn > 27) { Say("30 seconds to burn.", Normal, Normal, 4, "t30", 20); }
                    else if (toBurn <= 10 && lastToBurn > 10 && toBurn > 8) { Say("Burn in 10 seconds.", Normal, Normal, 3, "t10", 8); }
                }
                // Updated under warp as well, so leaving warp cannot produce a crossing from an
                // old value.
                lastToBurn = toBurn;
            }
            else { nodeUT = double.NaN; }

            // -- engines ------------------------------------------------------
            Engines(v, out int burning, out int flamedOut, out double fraction, out bool moreStages);
            if (burning > 0)
            {
                if (!wasBurning) { burningSince = now; }
                // Armed above 30 percent, so the 10 percent call is made once per drop.
                if (fraction > 0.3) { fuelArmed = true; }
                else if (fraction < 0.1 && fuelArmed && !moreStages)
                    { fuelArmed = false; Say("Warning. Propellant at 10 percent.", 2, Quiet, 8, "fuel", 30); }
            }
            else if (wasBurning)
            {
                // The engine must have run more than 5 seconds, so a brief firing earns no cut-off
                // call.
                bool held = burningSince >= 0 && now - burningSince > 5;
                // A flame-out with the throttle still open and nothing left to stage reads as
                // running dry. A throttle cut with no program flying is spoken only in chatty
                // detail.
                if (flamedOut > 0 && !moreStages && v.ctrlState.mainThrottle > 0.01f)
                    { Say("Warning. Propellant exhausted.", 3, Quiet, 10, "empty", 30); }
                else if (held && v.ctrlState.mainThrottle <= 0.01f && mission == null)
                    { Say("Engine cut-off.", Normal, Chatty, 4, "cutoff", 20); }
            }
            // Counts only engines with thrust, so a flamed-out engine ends the burning state.
            wasBurning = burning > 0;

            if (orbitSince >= 0)
            {
                // Orbit is announced once the engines stop, or after 40 seconds.
                if (burning == 0 || now - orbitSince > 40)
                {
                    orbitSince = -1;
                    // Checks the situation again, so a vessel that left orbit before the call gets
                    // nothing.
                    if (v.situation == Vessel.Situations.ORBITING)
                        { Say("Orbit achieved: " + Km(v.orbit.ApA) + " by " + Km(v.orbit.PeA) + ".", 2, Quiet, 30, "orbit", 20); }
                }
            }
            // Electric charge totals over connected resources. Vessels with 0.5 units of capacity
            // or less are ignored.
            v.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out double charge, out double chargeMax, true);
            if (chargeMax > 0.5)
            {
                double portion = charge / chargeMax;
                // Re-arms above 25 percent and warns below 10, once per drop.
                if (portion > 0.25) { powerArmed = true; }
                else if (portion < 0.1 && powerArmed)
                    { powerArmed = false; Say("Warning. Electric charge below 10 percent.", 3, Quiet, 15, "power", 60); }
            }

            // -- signal -------------------------------------------------------
            // For six seconds after adoption the reading is taken as it stands;
            // after that a change is spoken only once it has held for two seconds.
            if (v.connection != null && CommNet.CommNetScenario.CommNetEnabled)
            {
                bool connected = v.connection.IsConnected;
                // During the first 6 seconds after adoption the baseline follows the reading, so a
                // vessel adopted out of contact is not reported as losing signal.
                if (now - adoptedAt < 6) { wasConnected = connected; }
                if (connected == wasConnected) { connectionChangedAt = -1; }
                else if (connectionChangedAt < 0) { connectionChangedAt = now; }
                else if (now - connectionChangedAt > 2)
                {
                    wasConnected = connected;
                    connectionChangedAt = -1;
                    if (connected) { Say("Signal restored.", Normal, Normal, 10, "signal", 10); }
                    else if (v.IsControllable) { Say("Signal lost.", 2, Normal, 10, "signal", 10); }
                    else { Say("Warning. Signal lost. No control.", 2, Normal, 10, "signal", 10); }
                }
            }

            // -- parachutes ---------------------------------------------------
            CountChutes(v, out int open, out int full);
            // Spoken only on the step from none to some. More chutes opening later adds nothing,
            // and every chute must close before another call.
            if (open > 0 && chutesOut == 0) { Say(open > 1 ? "Parachutes out." : "Parachute out.", 2, Quiet, 8, "chute", 10); }
            if (full > 0 && chutesFull == 0) { Say(full > 1 ? "Parachutes fully open." : "Parachute fully open.", 2, Normal, 8, "chute-full", 10); }
            chutesOut = open; chutesFull = full;

            // -- heat ---------------------------------------------------------
            // Any part above 92 percent of its temperature limit, checked once a second.
            if (now >= nextHeatCheck)
            {
                nextHeatCheck = now + 1;
                // worst starts at 0.92, so only a part past that fraction of its limit is picked,
                // and the hottest such part is named.
                Part hottest = null; double worst = 0.92;
                foreach (Part p in v.parts)
                {
                    // The higher of core and skin ratios counts. Limits are floored at 1 before
                    // dividing. Example: core at 1800 of 2000 is 0.90 and is ignored, while skin
                    // at 1900 of 2000 is 0.95 and counts.
                    double f = Math.Max(p.temperature / Math.Max(1, p.maxTemp), p.skinTemperature / Math.Max(1, p.skinMaxTemp));
                    if (f > worst) { worst = f; hottest = p; }
                }
                if (hottest != null) { Say("Warning. " + hottest.partInfo.title + " is overheating.", 3, Quiet, 6, "heat", 12); }
            }

            // -- g loading ----------------------------------------------------
            if (v.geeForce > 8 && v.GetCrewCount() > 0 && !landed)
            {
                // Needs above 8 g, crew aboard and not landed for more than 1.5 seconds. Any
                // sample that fails the test resets the timer.
                if (highGSince < 0) { highGSince = now; }
                else if (now - highGSince > 1.5f) { Say("Warning. High g load.", 2, Normal, 5, "g", 25); }
            }
            else { highGSince = -1; }

            // -- target ranges ------------------------------------------------
            Vessel target = v.targetObject?.GetVessel();
            // Ranges are called only for another vessel and outside warp. Otherwise lastRange is
            // cleared, so the next reading starts without history.
            if (target != null && target != v && !warp)
            {
                // Distance between the two centres of mass, in metres.
                double distance = (target.CoMD - v.CoMD).magnitude;
                if (!double.IsNaN(lastRange))
                {
                    // Lowest mark first, as with heights. Example: going from 1,200 m to 480 m
                    // crosses 1000 and 500, and "Target range 500 m." is said.
                    for (int i = Ranges.Length - 1; i >= 0; i--)
                    {
                        int r = Ranges[i];
                        if (distance <= r && lastRange > r)
                        {
                            Say("Target range " + (r >= 1000 ? (r / 1000) + " km" : r + " m") + ".",
                                Normal, Normal, r >= 1000 ? 5 : 3, "range" + r, 30);
                            break;
                        }
                    }
                }
                lastRange = distance;
            }
            else { lastRange = double.NaN; }

            // -- losing parts reads as one thing ------------------------------
            // A breakup destroys several parts at once: the first is named, and
            // three or more within the window are counted.
            if (lostSince >= 0 && now - lostSince > 2.5f)
            {
                // A burst of one or two parts has already been covered by the named warning from
                // Translate.
                if (lostParts >= 3) { Say("We have lost " + lostParts + " parts.", 3, Quiet, 10, "lost-many", 5); }
                lostSince = -1; lostParts = 0;
            }

            // -- what the plan is doing now ----------------------------------
            // A change of head is reported once it has held for a moment, so the
            // line is a statement of a plan rather than a readout.
            string head = mission == null ? null : PhaseHead(mission.Phase);
            // A new head, including a change to null, restarts the hold timer. Returning here ends
            // this sample's work, which skips nothing only because this section is last.
            if (head != phaseHead) { phaseHead = head; phaseSince = now; phaseSaid = false; return; }
            // The head must stay the same for 0.7 seconds before it is spoken, and then only once.
            if (head != null && !phaseSaid && now - phaseSince > 0.7f)
            {
                phaseSaid = true;
                string line = PhaseLine(head);
                // Keyed by the head, not the line text.
                if (line != null) { Say(line, Normal, Normal, 6, "phase:" + head, 20); }
            }
        }

        // Events that need the transition rather than the state.
        void SituationChanged(Vessel v, Vessel.Situations from, Vessel.Situations to)
        {
            CelestialBody body = v.mainBody;
            // PRELAUNCH counts as being down.
            bool wasDown = from == Vessel.Situations.LANDED || from == Vessel.Situations.SPLASHED || from == Vessel.Situations.PRELAUNCH;
            // EVA suits and rovers get no touchdown, splashdown, airborne or lift-off calls.
            bool suitOrRover = v.isEVA || v.vesselType == VesselType.Rover;
            if (to == Vessel.Situations.LANDED)
                { if (!wasDown && !suitOrRover) { Say(body.isHomeWorld ? "Touchdown." : "Touchdown on " + Place(body) + ".", 2, Quiet, 12, "down", 10); } }
            else if (to == Vessel.Situations.SPLASHED)
                { if (!wasDown && !suitOrRover) { Say("Splashdown.", 2, Quiet, 12, "down", 10); } }
            else if (to == Vessel.Situations.FLYING)
            {
                // Only LANDED or SPLASHED to FLYING is airborne. FLYING from any state other than
                // down is entry, and PRELAUNCH to FLYING says nothing here.
                if (from == Vessel.Situations.LANDED || from == Vessel.Situations.SPLASHED) { if (!suitOrRover) { Say("Airborne.", 2, Normal, 8, "airborne", 15); } }
                else if (!wasDown) { Say("Atmospheric entry.", 2, Quiet, 15, "entry", 60); }
            }
            else if (to == Vessel.Situations.SUB_ORBITAL)
            {
                // Covers leaving the ground straight into SUB_ORBITAL, and shares the liftoff key
                // with the log's lift-off line.
                if (wasDown) { if (!suitOrRover) { Say("Lift-off.", 2, Quiet, 8, "liftoff", 10); } }
                else if (from == Vessel.Situations.FLYING) { Say("We have left the atmosphere.", 2, Normal, 15, "space", 60); }
                else if (from == Vessel.Situations.ORBITING)
                    { Say("Periapsis is below the " + (body.atmosphere ? "atmosphere" : "surface") + ". We are coming down.", Normal, Normal, 15, "deorbit", 30); }
            }
            else if (to == Vessel.Situations.ORBITING)
            {
                // Reaching orbit from ESCAPING is announced at once.
                if (from == Vessel.Situations.ESCAPING) { Say("Capture confirmed. We are in orbit around " + Place(body) + ".", 2, Quiet, 30, "orbit", 20); }
                // Otherwise Watch announces the orbit once the engines stop.
                else { orbitSince = Time.realtimeSinceStartup; }
            }
            else if (to == Vessel.Situations.ESCAPING)
            {
                // Escape from states other than orbiting or sub-orbital says nothing.
                if (from == Vessel.Situations.ORBITING || from == Vessel.Situations.SUB_ORBITAL)
                    { Say("Escape velocity. We are leaving " + Place(body) + ".", 2, Quiet, 30, "escape", 30); }
            }
        }

        // -- state readers -------------------------------------------------

        static void CountChutes(Vessel v, out int open, out int full)
        {
            // A fully deployed chute counts in both open and full, and a semi-deployed one only in
            // open.
            open = full = 0;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleParachute chute)
                    {
                        if (chute.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED) { open++; }
                        else if (chute.deploymentState == ModuleParachute.deploymentStates.DEPLOYED) { open++; full++; }
                    }
        }

        // Whether the vessel has any deployable landing gear.
        static bool HasDeployableGear(Vessel v)
        {
            // Stops at the first wheel-deployment module found.
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleWheels.ModuleWheelDeployment) { return true; }
            return false;
        }

        // `flamedOut` counts ignited engines that have flamed out. `moreStages`
        // is set by an unignited engine still to come in a later stage.
        static void Engines(Vessel v, out int burning, out int flamedOut, out double fraction, out bool moreStages)
        {
            // fraction starts at 1 and only goes down, so it ends as the lowest fill ratio among
            // the propellants of burning engines, or 1 if none burn.
            burning = flamedOut = 0; fraction = 1; moreStages = false;
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleEngines e)
                    {
                        if (!e.EngineIgnited)
                        {
                            // An unlit engine that has not flamed out, on a part whose
                            // inverseStage is below currentStage, counts as still to come.
                            if (!e.flameout && p.inverseStage < v.currentStage) { moreStages = true; }
                            continue;
                        }
                        if (e.flameout) { flamedOut++; continue; }
                        // An ignited engine producing no thrust counts as neither burning nor
                        // flamed out.
                        if (e.finalThrust <= 0) { continue; }
                        burning++;
                        foreach (Propellant r in e.propellants)
                        {
                            // Electric charge, intake air and propellants with no capacity are
                            // left out of the fraction.
                            if (r.totalResourceCapacity <= 0 || r.name == "ElectricCharge" || r.name == "IntakeAir") { continue; }
                            fraction = Math.Min(fraction, r.totalResourceAvailable / r.totalResourceCapacity);
                        }
                    }
        }
    }
}
