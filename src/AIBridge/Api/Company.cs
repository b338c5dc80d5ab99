using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using AIBridge.Pilot;

namespace AIBridge.Api
{
    // While an AI is doing something at the player's request, the bridge keeps the player company: says out loud what is happening,
    // and says it plainly when something has gone wrong. Nothing from this class is the AI's own idea.
    //
    // It is told when the AI's tool calls begin and end, with a plain-English version of what each one is. It waits a while before
    // giving a status, and says each thing once rather than every few seconds.
    public static class Company
    {
        public static bool On = true;              // whether statuses are given out loud
        public static float Every = 20f;           // seconds of quiet time (between statuses, too), when the player has asked and the AI is working on it

        // Whether there is an AI's tool call in flight right now: something to watch, and something to warn the player about if it stops
        public static bool AtWork { get { return atWork; } }
        private static bool atWork;

        private static BridgeHost host;
        /// <summary>
        /// All the times start far in the past, so at startup no AI counts as seen in the last 30
        /// s, nothing counts as said, and the first check in Talk finds the AI has said nothing
        /// since work began.
        /// </summary>
        private static float askedAt = -1000f, saidAt = -1000f, aiSaidAt = -1000f, aiDidAt = -1000f, aiSeenAt = -1000f;
        private static bool unseen;              // a message of the player's that no AI has come for yet
        private static float beganAt;
        private static int own;                  // how many statuses have been given since anything new (so as not to say the same thing again)
        private static readonly Dictionary<string, string> running = new Dictionary<string, string>();  // in-flight tool call -> what it is, in plain English
        private static readonly Dictionary<string, float> runningSince = new Dictionary<string, float>();
        private static readonly List<string> did = new List<string>();    // what has been done since anything was last said
        private static string settingsFile;

        /// <summary>
        /// Real time keeps running through pauses and time warp, so the quiet periods are in
        /// wall-clock seconds.
        /// </summary>
        private static float Now { get { return Time.realtimeSinceStartup; } }

        public static void Register(BridgeHost h)
        {
            host = h;
            atWork = false;
            unseen = false;
            own = 0;
            running.Clear();
            runningSince.Clear();
            did.Clear();
            settingsFile = BridgeHost.DataDir + "talk.txt";
            try
            {
                if (File.Exists(settingsFile))
                {
                    // The file reads "on 20" or "off 12.5", as Set writes it. Only a first word of
                    // "off" turns statuses off, so an empty file leaves them on.
                    string[] words = File.ReadAllText(settingsFile).Trim().Split(' ');
                    On = words[0] != "off";
                    float v;
                    // Parsed with the invariant culture to match what Set writes, and clamped to
                    // the same 8 to 120 s.
                    if (words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) Every = Mathf.Clamp(v, 8f, 120f);
                }
            }
            catch (Exception) { }
            Rpc.Sync("chat_work", "An AI's tool has begun or ended (sent by the MCP server, so that the game knows an AI is at work and on what). params: {id, tool, doing: what it is in a few words, as 'reading the ship's instruments', begins: bool}", Work).AlwaysAllowed = true;
            Rpc.Sync("chat_talk", "Whether the AI should say something to the player now, and the setting. params: {on: bool, every_s: seconds of quiet allowed (8 to 120)} to change it", delegate (Args a)
            {
                // Changes and saves the setting only when at least one key is given. A missing key
                // keeps its current value.
                if (a.Has("on") || a.Has("every_s")) Set(a.Has("on") ? a.Bool("on", false) : On, a.Has("every_s") ? (float)a.Num("every_s", Every) : Every);
                return Talk();
            }).AlwaysAllowed = true;
        }

        public static void Set(bool on, float every)
        {
            On = on;
            Every = Mathf.Clamp(every, 8f, 120f);
            // If the write fails, the setting still holds in memory until the next Register.
            try { File.WriteAllText(settingsFile, (On ? "on " : "off ") + Every.ToString("0.#", CultureInfo.InvariantCulture)); } catch (Exception) { }
        }

        // ---- the AI, as far as anyone here knows ---------------------------------------------------------------------------------

        // The player has just asked the AI something, by writing to the chat window.
        internal static void Asked()
        {
            float t = Now;
            askedAt = t;
            unseen = true;
            own = 0;
            if (!atWork)
            {
                atWork = true;
                beganAt = t;
                did.Clear();
            }
            if (!On) return;
            // An AI heard from in the last 30 s is taken to be connected and polling.
            string line = ChatApi.Listening || VoiceApi.Collecting ? "Got it: the AI has your message now."
                : running.Count > 0 ? "Got it: the AI will see this as soon as its present command returns."
                : t - aiSeenAt < 30f ? "Got it: the AI will see this with its next command."
                : "Got it, but no AI is connected just now. It will see this when one is.";
            Say(line);
            // Say has just raised own to 1. Setting it back to 0 lets the first status about the
            // work count as new.
            own = 0;   // the first of the statuses is about the delivery, not about how the work is going
        }

        // An AI's wait for a message of the player's has come home with one.
        internal static void Given()
        {
            unseen = false;
            aiSeenAt = Now;
        }

        // The AI has spoken to the player.
        internal static void Spoke()
        {
            float t = Now;
            aiSeenAt = t;
            saidAt = t;
            aiSaidAt = t;
            own = 0;
            did.Clear();   // what has been done has been reported
        }

        // Something was heard from the AI.
        internal static void Seen() { aiSeenAt = Now; }

        // Something was spoken aloud outside the chat log (the ship's computer): no need to say it again.
        internal static void Sounded() { saidAt = Now; }

        // An AI tool call began or ended (pushed by the MCP server).
        private static object Work(Args a)
        {
            float t = Now;
            aiSeenAt = t;
            // A call with no id falls back to its tool name. Two calls of one tool without ids
            // share a slot, and the second begin replaces the first.
            string id = a.Str("id", null) ?? a.Str("tool", null) ?? "tool";
            if (a.Bool("begins", true))
            {
                string what = (a.Str("doing", null) ?? "").Trim();
                if (what.Length == 0) what = "using " + (a.Str("tool", null) ?? "a command");
                // Descriptions are cut to 80 characters.
                if (what.Length > 80) what = what.Substring(0, 80);
                if (!atWork)
                {
                    atWork = true;
                    beganAt = t;
                    did.Clear();
                    own = 0;
                }
                // A second begin with the same id replaces the description and restarts its clock.
                running[id] = what;
                runningSince[id] = t;
                aiDidAt = t;
            }
            else
            {
                string what;
                // An end whose id never began, or was dropped after half an hour of silence, only
                // counts as activity.
                if (running.TryGetValue(id, out what))
                {
                    running.Remove(id);
                    runningSince.Remove(id);
                    // Removing before adding moves a repeated action to the end, so it is listed
                    // once and counted as the latest. Only the last six are kept.
                    did.Remove(what);
                    did.Add(what);
                    while (did.Count > 6) did.RemoveAt(0);
                }
                aiDidAt = t;
            }
            return Talk();
        }

        // ---- the part the MCP server asks, when the talk tool is called ----------------------------------------------------------

        // Whether the AI should say something to the player now, and what about.
        public static JObj Talk()
        {
            float t = Now;
            JObj o = new JObj().Add("on", On).Add("every_s", Math.Round(Every, 1)).Add("at_work", atWork);
            if (!On || !atWork) return o.Add("say_now", false);
            // "first" holds while the AI has not spoken since this bout of work began. Otherwise
            // quiet is counted from the later of its last speech and the start. With Every 20,
            // work begun at 100, the AI speaking at 110 and now 135, since is 25 and a status is
            // due.
            bool first = aiSaidAt < beganAt;
            float since = t - Mathf.Max(aiSaidAt, beganAt);
            bool due = first || since >= Every;
            o.Add("say_now", due);
            if (!due) return o;
            o.Add("quiet_s", Math.Round(since, 0));
            o.Add("why", first ? "You have begun on something for the player and have told them nothing yet." : "It is " + Math.Round(since, 0) + " s since you last said anything to the player.");
            return o;
        }

        // ---- the player side -----------------------------------------------------------------------------------------------------

        public static void Update()
        {
            if (!atWork) return;
            float t = Now;
            // nothing heard from the AI for half an hour: forget the calls in flight
            if (running.Count > 0 && t - aiSeenAt > 1800f) { running.Clear(); runningSince.Clear(); }
            bool busy = running.Count > 0;
            // the player's message has been answered and the AI is out of it
            if (!unseen && !busy && aiSaidAt > Mathf.Max(askedAt, beganAt) && t - Mathf.Max(aiDidAt, aiSaidAt) > 0.75f * Every) { End(); return; }
            // saidAt is also moved by the AI speaking and by Sounded, so a status waits Every
            // seconds after anything at all was said aloud.
            if (!On || t - Mathf.Max(saidAt, beganAt) < Every) return;
            string line = Line(t, busy);
            // A null line while calls are in flight only means nothing new, and work goes on. A
            // null line with nothing running ends the bout.
            if (line == null) { if (!busy) End(); return; }   // silent while calls are in flight, still at work
            Say(line);
        }

        private static void End()
        {
            atWork = false;
            unseen = false;
            own = 0;
            did.Clear();
        }

        // What needs saying about how the work is going. A plain statement of fact, and silence again if nothing new turns up, so that it can go on as long
        // as the AI does.
        private static string Line(float now, bool busy)
        {
            string doing = null;
            float since = now;
            // Picks the call begun most recently. The doing == null test makes the first entry win
            // whatever its time.
            foreach (KeyValuePair<string, string> r in running)
                if (doing == null || runningSince[r.Key] > since) { doing = r.Value; since = runningSince[r.Key]; }
            if (unseen)
            {
                // own == 0 lets each waiting notice be given once, then stay silent until
                // something new resets own.
                if (busy) return own == 0 ? "The AI has not seen your message yet: it is still " + doing + "." : null;
                return own == 0 ? "Your message is still waiting: no AI has come for it." : null;
            }
            if (!(aiDidAt > Mathf.Max(askedAt, beganAt) || busy))
            {
                float wait = now - Mathf.Max(askedAt, beganAt);
                // Three statuses of growing concern, then silence. The next Update with a null
                // line ends the bout.
                return own == 0 ? "The AI has your message. Nothing back from it yet."
                    : own == 1 ? "Still nothing from the AI: " + Seconds(wait) + "."
                    : own == 2 ? Seconds(wait) + " and nothing from the AI. It may have stopped: have a look at its window."
                    : null;
            }
            string ship = null;
            try { ship = Autopilot.Describe(); } catch (Exception) { }
            string tail = string.IsNullOrEmpty(ship) ? "" : " The ship: " + ship + ".";
            if (did.Count == 0)
            {
                if (busy) return "The AI is still " + doing + ": " + Seconds(now - since) + "." + tail;
                float gone = now - aiDidAt;
                // With Every 20: under 50 s idle gives "between commands", under 70 s gives
                // "finished or stopped", and after that the line is null and the bout ends.
                if (gone < 2.5f * Every) return "The AI is between commands: nothing new for " + Seconds(gone) + "." + tail;
                return gone < 3.5f * Every ? "Nothing more from the AI for " + Seconds(gone) + ": it has finished or stopped. Its own window says which." : null;
            }
            List<string> list = new List<string>();
            // Only the last two entries (three when nothing is running) are used, leaving out the
            // one in progress.
            for (int i = Mathf.Max(0, did.Count - (busy ? 2 : 3)); i < did.Count; i++) if (did[i] != doing) list.Add(did[i]);
            if (list.Count == 0) return "The AI is still " + doing + ": " + Seconds(now - since) + "." + tail;
            string said = "";
            // Joins as "a, b and c".
            for (int i = 0; i < list.Count; i++) said += (i == 0 ? "" : i == list.Count - 1 ? " and " : ", ") + list[i];
            return "The AI has been " + said + (busy ? ", and is now " + doing : "") + "." + tail;
        }

        /// <summary>
        /// Under 120 s the value is given in seconds, otherwise in rounded minutes: 200 s gives "3
        /// minutes".
        /// </summary>
        private static string Seconds(float s) { return s < 120 ? Mathf.RoundToInt(s) + " seconds" : Mathf.RoundToInt(s / 60) + " minutes"; }

        // A status, said out loud over the game's own speech and shown in the on-screen messages.
        private static void Say(string line)
        {
            saidAt = Now;
            own++;
            did.Clear();   // the status is a summary of what has been done: the same thing must not be repeated in the next one
            ChatApi.FromBridge(line);
            try
            {
                // Angle brackets are swapped for look-alikes so a line cannot open or close a
                // rich-text tag. The message shows for 2.5 s plus 0.32 s a word, kept within 4 to
                // 10 s: 10 words gives 5.7 s.
                ScreenMessages.PostScreenMessage("<color=#86b6c8>" + line.Replace("<", "‹").Replace(">", "›") + "</color>", Mathf.Clamp(2.5f + 0.32f * line.Split(' ').Length, 4f, 10f), ScreenMessageStyle.UPPER_CENTER);
            }
            catch (Exception) { }
            try { Autopilot.I.Narrator.Say(line, 1, Narrator.Quiet, 8f, "company", 0f); } catch (Exception) { }
            if (host != null) host.Note("bridge said: " + line, false);
        }
    }
}
