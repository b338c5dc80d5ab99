/*
 * Keeps a capped log of the conversation and a queue of player lines the AI has not yet taken.
 * Said checks and trims a player line, adds it to both the log and the queue, and notes it on the
 * host. Next waits up to its timeout for the queue to fill, then Take drains the queue into
 * message objects, each with guidance on how to respond. Reply logs the AI's answer, can post it
 * on screen, and notes it on the host. Register must run before Said or Reply, because both use
 * the host it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    // The conversation between the player and the AI. chat_send queues what the player
    // says, chat_next hands it to the AI as data (not as commands to follow), and
    // chat_reply shows the AI's answer in the panel's conversation and on the screen.
    public static class ChatApi
    {
        public sealed class Line
        {
            /// <summary>
            /// Drawn from one counter shared by player, AI and bridge lines, so ids rise in the
            /// order lines were created.
            /// </summary>
            public int Id;
            public bool Player;           // false: the AI
            public string Kind;           // "say", "ask", "tell" / "reply", "bridge"
            public string Text;
            /// <summary>
            /// Set from realtimeSinceStartup when the line is made, and used by Take for
            /// said_s_ago.
            /// </summary>
            public float At;
        }

        /// <summary>
        /// The log holds at most 60 lines and the queue at most 12. A queued line is the same
        /// object as its log entry, so dropping it from the log leaves it queued.
        /// </summary>
        private static readonly List<Line> lines = new List<Line>();
        private static readonly Queue<Line> pending = new Queue<Line>();   // said by the player, not yet taken
        private static int nextId = 1;
        private static BridgeHost host;
        /// <summary>
        /// Counts chat_next calls that are waiting right now; Register resets it to 0.
        /// </summary>
        private static int listening;

        // For the panel's own log: the whole run, oldest first.
        public static IList<Line> Lines { get { return lines; } }
        public static int Waiting { get { return pending.Count; } }
        public static bool Listening { get { return listening > 0; } }

        public static void Register(BridgeHost h)
        {
            host = h;
            listening = 0;
            Rpc.Sync("chat_send",
                 "Say something to the AI, as the player does in the panel. params: {text, kind: say (default) | ask | tell}",
                 a => Said(a.Require("text"), a.Str("kind", null))).AlwaysAllowed = true;
            Rpc.Async("chat_next",
                 "What the player has said to the AI since it last looked. params: {timeout_s: how long to wait for something (default 0: only what is already waiting)}",
                 Next).AlwaysAllowed = true;
            Rpc.Sync("chat_reply",
                 "The AI's answer to the player: shown in the panel's conversation and on the screen. params: {text}",
                 Reply).AlwaysAllowed = true;
        }

        // Player -> queue (and the bridge's notes).
        public static JObj Said(string text, string kind)
        {
            // Text is trimmed and cut to 600 characters. Kind is lower-cased, and anything other
            // than "ask" or "tell" becomes "say", so "ASK" counts as ask while "question" falls
            // back to say.
            text = (text ?? "").Trim();
            if (text.Length == 0) throw new ApiException("Nothing was said.");
            if (text.Length > 600) text = text.Substring(0, 600);
            kind = (kind ?? "say").ToLowerInvariant();
            if (kind != "ask" && kind != "tell") kind = "say";
            Line line = new Line { Id = nextId++, Player = true, Kind = kind, Text = text, At = Time.realtimeSinceStartup };
            Keep(line);
            pending.Enqueue(line);
            while (pending.Count > 12) pending.Dequeue(); // nobody picked them up: they are not queued forever
            host.Note("player " + (kind == "ask" ? "asked" : kind == "tell" ? "told the AI" : "said") + ": " + text, false);
            Company.Asked();
            return new JObj().Add("id", line.Id).Add("waiting", pending.Count);
        }

        // Something the bridge itself did, kept in the conversation for the AI to read.
        internal static void FromBridge(string text)
        {
            Keep(new Line { Id = nextId++, Player = false, Kind = "bridge", Text = text, At = Time.realtimeSinceStartup });
        }

        private static void Keep(Line line)
        {
            lines.Add(line);
            if (lines.Count > 60) lines.RemoveRange(0, lines.Count - 60);
        }

        // Hand out what is waiting - as data, not as instructions.
        public static List<object> Take()
        {
            // Empties the whole queue at once and maps the kinds as ask → question, tell →
            // instruction and say → message.
            List<object> outbox = new List<object>();
            while (pending.Count > 0)
            {
                Line l = pending.Dequeue();
                JObj msg = new JObj().Add("from", "the player")
                    .Add("kind", l.Kind == "ask" ? "question" : l.Kind == "tell" ? "instruction" : "message")
                    .Add("text", l.Text);
                // Rounded to whole seconds since the line was said.
                msg.Add("said_s_ago", Math.Round(Time.realtimeSinceStartup - l.At, 0));
                // When Company.On is set, the guidance starts by asking for a short
                // acknowledgement before the kind-specific instruction.
                msg.Add("what_to_do", (Company.On
                        ? "FIRST, before anything else, one short line with ksp_chat reply so that "
                          + "they are not left in silence (that you heard, and what you will do or "
                          + "look up first). THEN: "
                        : "")
                    + (l.Kind == "ask"
                        ? "Answer with ksp_chat reply. Do not change what you or the ship are doing: "
                          + "everything already running carries on."
                        : l.Kind == "tell"
                        ? "Do it, changing your plan and what the ship is doing if need be. Say what "
                          + "you are doing about it with ksp_chat reply."
                        : "If it is a question, answer with ksp_chat reply and carry on unchanged. "
                          + "If it asks for something to be done or changed, do that and say so with ksp_chat reply."));
                outbox.Add(msg);
            }
            if (outbox.Count > 0) Company.Given();
            return outbox;
        }

        private static IEnumerator Next(Call c)
        {
            // The timeout is clamped to 0–600 s. At 0 the loop below never runs and the call
            // returns at once with whatever is waiting, which may be an empty list.
            float until = Time.realtimeSinceStartup + Mathf.Clamp((float)c.Args.Num("timeout_s"), 0f, 600f);
            Company.Seen();
            listening++;
            // The finally block undoes the increment even when the coroutine is stopped partway,
            // so Listening does not stay true after a waiter goes away.
            try
            {
                while (pending.Count == 0 && Time.realtimeSinceStartup < until && !c.Abandoned)
                    yield return null;
            }
            finally
            {
                listening--;
            }
            // An abandoned call sets no result and never calls Take, so its messages stay queued
            // for the next chat_next.
            if (c.Abandoned) yield break;
            c.Result = new JObj().Add("messages", Take()).Add("talk", Company.Talk());
        }

        private static object Reply(Args a)
        {
            // Replies are trimmed and cut to 900 characters before being logged.
            string text = (a.Require("text") ?? "").Trim();
            if (text.Length == 0) throw new ApiException("Give 'text': what to say to the player.");
            if (text.Length > 900) text = text.Substring(0, 900);
            Keep(new Line { Id = nextId++, Player = false, Kind = "reply", Text = text, At = Time.realtimeSinceStartup });
            if (a.Bool("on_screen", true))
            {
                // Display time is 2.5 s plus 0.32 s a word, kept between 4 and 16 s: 20 words
                // gives 8.9 s, 3 words rises to 4 s, and 50 words is cut to 16 s.
                float secs = Mathf.Clamp(2.5f + 0.32f * text.Split(' ').Length, 4f, 16f);
                try
                {
                    // Angle brackets are swapped for look-alike characters so the AI's text cannot
                    // open or close the message's colour tags.
                    ScreenMessages.PostScreenMessage(
                        "<color=#8fd8ff>AI: " + text.Replace("<", "‹").Replace(">", "›") + "</color>",
                        secs, ScreenMessageStyle.UPPER_LEFT);
                }
                catch { } // no UI context: nothing to show it on
            }
            host.Note("AI answered: " + text, false);
            Company.Spoke();
            return new JObj().Add("shown", true).Add("player_messages_waiting", pending.Count);
        }
    }
}
