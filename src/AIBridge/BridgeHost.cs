using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AIBridge.Pilot;
using UnityEngine;

namespace AIBridge
{
    /// <summary>
    /// Owns the HTTP server, runs every call on Unity's main thread (synchronously, or as a stack
    /// of enumerators across frames) and draws the panel.
    /// </summary>
    public sealed class BridgeHost : MonoBehaviour
    {
        public const string Version = "0.9.0";
        public const int DefaultPort = 5770;

        public static BridgeHost Instance { get; private set; }

        HttpServer server;
        readonly Queue<Call> inbox = new Queue<Call>();
        // Calls running across frames. New ones begin while others are still under way.
        readonly List<Routine> routines = new List<Routine>();

        public bool AiEnabled = true;                 // the in-game kill switch

        internal static bool NavballDown;   // see SceneProbe.LayFlight
        internal static bool InterfaceIsHidden { get { return Instance != null && Instance.interfaceHidden; } }

        // The activity list: everything every call did, with the time.
        readonly List<string> activity = new List<string>();
        public IList<string> Activity { get { return activity; } }

        static void KeepNavball()
        {
            // SceneProbe.LayFlight needs the NavBall off; keep it collapsed while that holds.
            if (!NavballDown || !HighLogic.LoadedSceneIsFlight) return;
            var nav = KSP.UI.Screens.Flight.NavBallToggle.Instance;
            if (nav != null && nav.panel != null && nav.panel.expanded) nav.panel.Collapse();
        }

        // The player's own game interface: when it is hidden, ours goes with it.
        bool interfaceHidden;
        public static string ModDir { get { return KSPUtil.ApplicationRootPath + "GameData/AIBridge/"; } }
        public static string DataDir { get { return ModDir + "PluginData/"; } }

        public static void Log(string msg) { Debug.Log("[AIBridge] " + msg); }
        public static void LogWarn(string msg) { Debug.LogWarning("[AIBridge] " + msg); }

        // Every call the AI makes goes in here, with the time. The activity list keeps
        // the last 300; the panel shows the last three.
        public void Note(string text) { Note(text, true); }

        // Housekeeping gets into the activity list without being put in front of the
        // player as something the AI did.
        public void Note(string text, bool inPanel)
        {
            var when = System.DateTime.Now.ToString("HH:mm:ss");
            activity.Add(when + "  " + text);
            // Oldest entries go first, so the list never holds more than 300.
            if (activity.Count > 300) activity.RemoveRange(0, activity.Count - 300);
            if (!inPanel) return;
            lastActivity = text;
            shown.Add(when + "  " + text);
            if (shown.Count > 3) shown.RemoveAt(0);
        }

        // The last things the AI is said to have done, for the panel: enough to tell
        // what is happening, not the whole list.
        readonly List<string> shown = new List<string>();

        void Awake()
        {
            Instance = this;
            // Kept across scene loads, so the server, the running calls and the activity list
            // outlive scene changes.
            DontDestroyOnLoad(gameObject);

            // Nothing of ours is drawn over a game interface that has been hidden.
            GameEvents.onHideUI.Add(InterfaceHidden);
            GameEvents.onShowUI.Add(InterfaceShown);
            GameEvents.onGameSceneLoadRequested.Add(SceneLeft);
            SceneWatch.Hook();

            // The panel comes back shown or hidden, as the player last left it.
            try { hudVisible = !File.Exists(DataDir + "panel.txt") || File.ReadAllText(DataDir + "panel.txt").Trim() != "hidden"; }
            catch (Exception) { }

            try
            {
                Directory.CreateDirectory(DataDir);
                // The method table is emptied before this instance registers, so only its own
                // registrations are in it.
                Rpc.Clear();
                AIBridge.Api.Registry.RegisterAll(this);

                string token = NewToken();
                server = new HttpServer(this, token);
                server.Start(DefaultPort, 10);
                // The info file carries server.Port as read after Start, and it is written only
                // once the server is up.
                WriteInfoFile(token);
                Log("v" + Version + " listening on 127.0.0.1:" + server.Port);
            }
            catch (Exception e)
            {
                // A failure anywhere above lands here and leaves startupError set, which the panel
                // shows as OFFLINE. The server may then be null.
                startupError = e.Message;
                Debug.LogError("[AIBridge] failed to start: " + e);
            }
        }

        void InterfaceHidden() { interfaceHidden = true; }
        void InterfaceShown() { interfaceHidden = false; }
        void SceneLeft(GameScenes to) { interfaceHidden = false; }

        void OnDestroy()
        {
            // Input locks are let go first, so the game's controls are not left locked if a later
            // step throws.
            TypingLocked(false);
            InputLockManager.RemoveControlLock(PanelLock);
            GameEvents.onHideUI.Remove(InterfaceHidden);
            GameEvents.onShowUI.Remove(InterfaceShown);
            GameEvents.onGameSceneLoadRequested.Remove(SceneLeft);
            try { if (launcher != null && KSP.UI.Screens.ApplicationLauncher.Instance != null) KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(launcher); } catch { }
            if (launcherIcon != null) Destroy(launcherIcon);
            try { if (server != null) server.Stop(); } catch { }
            try { Autopilot.Shutdown(); } catch { }
            try { SceneWatch.Unhook(); } catch { }
            try { File.Delete(DataDir + "bridge.json"); } catch { }

            // Queued calls that never began still get Done set, with an error, so nothing waiting
            // on them is left hanging.
            lock (inbox)
            {
                while (inbox.Count > 0)
                {
                    var c = inbox.Dequeue();
                    c.Error = "AIBridge is shutting down";
                    c.Done.Set();
                }
            }
            // The same applies to calls that were running, and to background jobs.
            foreach (var r in routines)
            {
                r.Call.Error = "AIBridge is shutting down";
                r.Call.Done.Set();
            }
            routines.Clear();
            if (Instance == this) Instance = null;
            Log("stopped");
        }

        static string NewToken()
        {
            // The token is 24 random bytes, written as 48 lowercase hex characters.
            byte[] bytes = new byte[24];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        void WriteInfoFile(string token)
        {
            var info = new JObj()
                .Add("port", server.Port)
                .Add("token", token)
                .Add("version", Version)
                .Add("pid", System.Diagnostics.Process.GetCurrentProcess().Id)
                .Add("started", System.DateTime.UtcNow.ToString("o"));
            File.WriteAllText(DataDir + "bridge.json", Json.Write(info));
        }

        // ------------------------------------------------------------------ api

        public void Submit(Call call)
        {
            // The inbox is the one thing shared with the submitting thread. It is locked here and
            // wherever Update drains it.
            lock (inbox) inbox.Enqueue(call);
        }

        // A job of our own that runs across frames like any call, from the main
        // thread, but nothing waits on it.
        public void RunBackground(IEnumerator job, string name)
        {
            // routines is not locked, so this must be called from the main thread. The Call exists
            // only so the job can finish the way calls do.
            var r = new Routine { Call = new Call { Method = name } };
            r.Stack.Push(job);
            routines.Add(r);
        }

        void Update()
        {
            // Each poll is wrapped on its own, so one that fails cannot stop the rest of Update.
            try { AIBridge.Api.BuildShow.Watch(); } catch (Exception) { }
            try { KeepNavball(); }
            catch (Exception) { }
            // New requests begin immediately, alongside whatever is already under way.
            while (true)
            {
                Call call;
                lock (inbox)
                {
                    // Only the dequeue holds the lock. Begin runs outside it, so handler work
                    // never blocks Submit.
                    if (inbox.Count == 0) break;
                    call = inbox.Dequeue();
                }
                Begin(call);
            }

            // Then each running call gets a step, unless it is waiting for the end of
            // the frame or for its time to come round.
            for (int i = routines.Count - 1; i >= 0; i--)
            {
                var r = routines[i];
                if (r.Finished) { routines.RemoveAt(i); continue; }
                // A Blocked routine is left to ResumeAtFrameEnd, which steps it itself. A WaitSec
                // uses real time, so time scale does not stretch it.
                if (r.Blocked || Time.realtimeSinceStartup < r.ResumeAt) continue;
                Step(r);
                if (r.Finished) routines.RemoveAt(i);
            }

            // Voice and the companion lines are polled each frame, not event-driven.
            try { AIBridge.Api.VoiceApi.Update(); }
            catch (Exception e) { LogWarn("voice update failed: " + e.Message); }
            try { AIBridge.Api.Company.Update(); }
            catch (Exception e) { LogWarn("company update failed: " + e.Message); }

            // Moving the panel by hand, and keeping clicks on it away from the game.
            Pointer();

            // The panel's own switch: Alt+F10 (the game reserves plain F10 to show and
            // hide its own interface, which comes to the same thing).
            if (Input.GetKeyDown(KeyCode.F10) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                ShowPanel(!hudVisible);

            // And the same switch within reach: a button on the toolbar you already have,
            // which has to work with the panel put away too, since that is when you want it.
            try { Launcher(); }
            catch (Exception e) { LogWarn("toolbar button: " + e.Message); }
        }

        public bool PanelShown { get { return hudVisible; } }

        public void ShowPanel(bool shown)
        {
            // Returning on no change keeps the file and the button from being rewritten.
            if (hudVisible == shown) return;
            hudVisible = shown;
            if (launcher != null)
            {
                // The false argument changes the button's state without firing its callbacks, so
                // ShowPanel is not re-entered.
                if (shown) launcher.SetTrue(false);
                else launcher.SetFalse(false);
            }
            try { File.WriteAllText(DataDir + "panel.txt", shown ? "shown" : "hidden"); } catch (Exception) { }
        }

        KSP.UI.Screens.ApplicationLauncherButton launcher;
        Texture2D launcherIcon;

        // A button on the stock toolbar, beside the ones you already use to open things.
        // Left click shows the panel, click again puts it away. Clicking does nothing to
        // the AI: that stays the player's decision, in the panel.
        void Launcher()
        {
            // The button is made once. Until the toolbar is ready, this is tried again every
            // frame.
            if (launcher != null) return;
            // No toolbar while the game is still loading.
            if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER) return;
            if (!KSP.UI.Screens.ApplicationLauncher.Ready || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            if (launcherIcon == null) launcherIcon = LauncherIcon();
            launcher = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                delegate { ShowPanel(true); }, delegate { ShowPanel(false); },
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.ALWAYS, launcherIcon);
            // Drawn snapped on, so it has to match what was already on screen.
            if (hudVisible) launcher.SetTrue(false);
        }

        // A character, not a picture: "AI" as two bitmap glyphs on a transparent ground,
        // a pixel at a time.
        static Texture2D LauncherIcon()
        {
            int[] A = { 0b01110, 0b10001, 0b10001, 0b11111, 0b10001, 0b10001, 0b10001 };
            int[] I = { 0b11111, 0b00100, 0b00100, 0b00100, 0b00100, 0b00100, 0b11111 };
            var t = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            var px = new Color32[38 * 38];
            var green = new Color32(170, 235, 190, 255);
            for (int row = 0; row < 38; row++)
                for (int col = 0; col < 38; col++)
                {
                    // Each bitmap cell is 3x3 pixels. Columns start at pixel 2, and glyph rows
                    // count down from 8 pixels below the top. For example, col 20 gives letter 6,
                    // the first column of I, and row 29 gives glyph 0, the top row.
                    int letter = (col - 2) / 3, glyph = (38 - 1 - row - 8) / 3;
                    bool on = false;
                    // Integer division truncates toward zero, so cols 0–1 and the rows just above
                    // the letters would also yield 0. These explicit bounds exclude them.
                    if (col >= 2 && glyph >= 0 && glyph < 7 && 38 - 1 - row >= 8)
                    {
                        // Bit 4 of each 5-bit row is the leftmost column. Letter 5 (cols 17–19) is
                        // left blank as the gap between A and I.
                        if (letter < 5) on = (A[glyph] >> (4 - letter) & 1) != 0;
                        else if (letter >= 6 && letter < 11) on = (I[glyph] >> (10 - letter) & 1) != 0;
                    }
                    px[row * 38 + col] = on ? green : new Color32(0, 0, 0, 0);
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        void FixedUpdate()
        {
            // Pilot laws run at physics rate so attitude and rate derivatives are per-tick.
            try { Autopilot.FixedTick(); }
            catch (Exception e) { LogWarn("autopilot tick failed: " + e); }
            try { AIBridge.Api.StructureApi.FixedTick(); }
            catch (Exception) { }
            try { AIBridge.Api.AirApi.FixedTick(); }
            catch (Exception) { }
        }

        void Begin(Call call)
        {
            var entry = Rpc.Find(call.Method);
            if (entry == null)
            {
                call.Error = "Unknown method '" + call.Method + "'. Call 'help' for the list.";
                call.Done.Set();
                return;
            }
            // Methods marked AlwaysAllowed still get through while the player has paused the AI.
            if (!AiEnabled && !entry.AlwaysAllowed)
            {
                call.Error = "The player has paused AI control in the AI Bridge panel. Ask them to press Resume AI.";
                call.Done.Set();
                return;
            }

            // Only calls that reach a handler are counted and mark the AI as connected.
            callCount++;
            lastCallAt = Time.realtimeSinceStartup;

            try
            {
                if (entry.Sync != null)
                {
                    call.Result = entry.Sync(call.Args);
                    call.Done.Set();
                    return;
                }
                var r = new Routine { Call = call };
                r.Stack.Push(entry.Async(call));
                routines.Add(r);
                // The first step runs now, so a call that needs no waiting completes in the frame
                // it arrived.
                Step(r);
            }
            catch (ApiException e) { call.Error = e.Message; call.Done.Set(); }
            catch (Exception e)
            {
                LogWarn(call.Method + " threw: " + e);
                call.Error = e.GetType().Name + ": " + e.Message;
                call.Done.Set();
            }
        }

        // Runs a call forward until it reaches something that costs real time (a wait,
        // the end of the frame, or a plain yield for the next frame) or runs out.
        // Called again each frame for as long as the call is alive.
        void Step(Routine r)
        {
            try
            {
                while (true)
                {
                    if (r.Stack.Count == 0) { Finish(r); return; }
                    var frame = r.Stack.Peek();
                    // When a sub-step is used up, its parent resumes in the same pass rather than
                    // a frame later.
                    if (!frame.MoveNext()) { r.Stack.Pop(); continue; }

                    if (frame.Current is IEnumerator)                 // a sub-step, for instance "wait for the node"
                    {
                        r.Stack.Push((IEnumerator)frame.Current);
                        continue;
                    }

                    var w = frame.Current as WaitSec;
                    // This is real time, unaffected by Time.timeScale.
                    if (w != null) { r.ResumeAt = Time.realtimeSinceStartup + w.Seconds; return; }
                    if (frame.Current is WaitFrameEnd)
                    {
                        // Held until the end of the frame, so that what it does next comes
                        // after the game's own work for this frame.
                        r.Blocked = true;
                        StartCoroutine(ResumeAtFrameEnd(r));
                    }
                    // Any other yielded value, including null, ends this step until the next
                    // frame.
                    return;
                }
            }
            catch (ApiException e) { r.Call.Error = e.Message; Finish(r); }
            catch (Exception e)
            {
                LogWarn(r.Call.Method + " threw: " + e);
                r.Call.Error = e.GetType().Name + ": " + e.Message;
                Finish(r);
            }
        }

        IEnumerator ResumeAtFrameEnd(Routine r)
        {
            yield return new WaitForEndOfFrame();
            r.Blocked = false;
            // The routine may have been finished in the meantime, and it is never stepped again
            // once it has.
            if (!r.Finished) Step(r);
        }

        static void Finish(Routine r)
        {
            r.Finished = true;
            r.Call.Done.Set();
        }

        // ------------------------------------------------------------------ panel

        void OnGUI()
        {
            // Nothing drawn while the panel or the game interface is put away.
            if (!hudVisible || interfaceHidden) { TypingLocked(false); return; }
            if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER)
                return;

            // Drawn in KSP's own skin, the way the rest of the interface is.
            var skin = HighLogic.Skin;
            if (skin != null) GUI.skin = skin;

            // Once, near the right edge of the screen.
            if (window.x < 0) window.x = Screen.width - panelWide - 56;
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - panelWide));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0, Screen.height - 40));
            window.width = panelWide;
            // On the layout pass a height of 0 lets GUILayout size the window to its contents.
            // Other passes use the last height measured.
            window.height = Event.current.type == EventType.Layout ? 0 : panelHigh;
            var r = GUILayout.Window(WindowId, window, DrawWindow, "AI Bridge", GUILayout.Width(panelWide));
            // The height is measured only on Repaint and only when it is non-zero, so a collapsed
            // layout pass cannot shrink it to nothing.
            if (Event.current.type == EventType.Repaint && r.height > 0) panelHigh = r.height;

            // A click outside the panel takes the cursor out of the text box and gives
            // the keyboard back to the game.
            bool typing = GUI.GetNameOfFocusedControl() == SayBox;
            if (typing && Event.current.type == EventType.MouseDown &&
                !new Rect(window.x, window.y, panelWide, panelHigh).Contains(Event.current.mousePosition))
            { GUIUtility.keyboardControl = 0; typing = false; }
            TypingLocked(typing);
        }

        // Moving the panel: done by hand, from the pointer, while the button is held.
        bool carried; Vector2 carriedBy;
        void Pointer()
        {
            bool onScreen = hudVisible && !interfaceHidden && panelHigh > 0 &&
                        HighLogic.LoadedScene != GameScenes.LOADING && HighLogic.LoadedScene != GameScenes.LOADINGBUFFER;
            // Input.mousePosition counts y from the bottom and GUI counts it from the top. At
            // height 1080, a mouse y of 100 is GUI y 980.
            var p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (carried && (!onScreen || !Input.GetMouseButton(0))) carried = false;
            if (carried)
            {
                window.x = Mathf.Clamp(p.x - carriedBy.x, 0, Mathf.Max(0, Screen.width - panelWide));
                window.y = Mathf.Clamp(p.y - carriedBy.y, 0, Mathf.Max(0, Screen.height - 40));
            }
            // The whole panel: typing holds the keyboard itself, this is the rest, so a
            // click on the panel is not also a click on the game underneath it.
            bool grab = onScreen && (carried || new Rect(window.x, window.y, panelWide, panelHigh).Contains(p));
            // The lock is set and removed only when grab changes, rather than every frame.
            bool held = InputLockManager.lockStack.ContainsKey(PanelLock);
            // Held while the pointer is over the panel or carrying it, let go as soon as not.
            if (grab && !held)
                InputLockManager.SetControlLock(PanelControls, PanelLock);
            else if (!grab && held)
                InputLockManager.RemoveControlLock(PanelLock);
        }

        bool typingLocked;
        void TypingLocked(bool on)
        {
            // The lock is only touched on a change, so repeated calls with the same value are
            // cheap.
            if (on == typingLocked) return;
            typingLocked = on;
            if (on) InputLockManager.SetControlLock(TypingControls, TypingLock);
            else InputLockManager.RemoveControlLock(TypingLock);
        }

        string draft = "";
        // What the player typed, handed to the chat as said, asked or told. Allowed
        // while the AI is paused: the pause is about what it may do, not whether it
        // may listen.
        void SayToAi(string kind)
        {
            string said = (draft ?? "").Trim();
            if (said.Length == 0) return;
            // The draft is cleared even if the chat throws. An empty draft is never sent.
            try { AIBridge.Api.ChatApi.Said(said, kind); } catch (Exception) { }
            draft = "";
        }

        void DrawWindow(int id)
        {
            // The AI counts as connected if a call arrived within the last 15 s. Because
            // lastCallAt starts at -1000, the panel opens as idle.
            bool connected = Time.realtimeSinceStartup - lastCallAt < 15f;
            string state =
                startupError != null ? "<color=#ff6060>OFFLINE</color>" :
                !AiEnabled           ? "<color=#ffb040>AI paused by you</color>" :
                connected            ? "<color=#60ff80>AI connected</color>" :
                                       "<color=#a0a0a0>idle</color>";

            GUILayout.BeginHorizontal();
            GUILayout.Label(state + (server != null ? "  <size=10>port " + server.Port + "</size>" : ""), RichLabel);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(collapsed ? "+" : "–", GUILayout.Width(24))) collapsed = !collapsed;
            if (GUILayout.Button(new GUIContent("×", "Put this panel away. The AI button on the toolbar brings it back."), GUILayout.Width(24))) ShowPanel(false);
            GUILayout.EndHorizontal();

            if (!collapsed)
            {
                if (startupError != null)
                    GUILayout.Label(startupError, RichLabel);

                string said = AIBridge.Pilot.Autopilot.Describe();
                if (said != null) GUILayout.Label("<color=#80c8ff>" + said + "</color>", RichLabel);

                AIBridge.Api.VoiceApi.DrawPanel(RichLabel);

                // The last things the AI did; the newest one stands out.
                if (shown.Count == 0) GUILayout.Label("<size=11>" + lastActivity + "</size>", RichLabel);
                for (int i = 0; i < shown.Count; i++)
                {
                    string s = shown[i];
                    // Entries are cut at 96 characters, with an ellipsis.
                    if (s.Length > 96) s = s.Substring(0, 96) + "…";
                    GUILayout.Label("<size=10>" + (i == shown.Count - 1 ? s : "<color=#b0b0b0>" + s + "</color>") + "</size>", RichLabel);
                }
                // And the conversation: the last five lines, what you said to it and what
                // it said back, and the bridge's own lines; long ones cut short.
                var recent = AIBridge.Api.ChatApi.Lines;
                for (int i = Mathf.Max(0, recent.Count - 5); i < recent.Count; i++)
                {
                    var line = recent[i];
                    string s = line.Text.Length > 260 ? line.Text.Substring(0, 260) + "…" : line.Text;
                    // Angle brackets are swapped for look-alikes, so chat text cannot open or
                    // close rich-text tags in the label.
                    s = s.Replace("<", "‹").Replace(">", "›");
                    if (line.Kind == "bridge")
                        GUILayout.Label("<size=10><color=#86b6c8>· " + s + "</color></size>", RichLabel);
                    else
                        GUILayout.Label("<size=11>" + (line.Player ? "<color=#ffe08a>You" + (line.Kind == "ask" ? " asked" : line.Kind == "tell" ? " told it" : "") + ":</color> " : "<color=#8fd8ff>AI:</color> ") + s + "</size>", RichLabel);
                }
                // Lines the AI has not picked up yet, and when it is likely to.
                if (AIBridge.Api.ChatApi.Waiting > 0)
                    GUILayout.Label("<size=10><color=#ffb040>" + (connected ? "the AI will see this in a moment" : "the AI is not connected just now: it will see this when it next does something") + "</color></size>", RichLabel);

                // Send key first, so the text box does not take the Enter it means for
                // itself. Enter sends and keeps the cursor here, so several lines can go
                // one after another. Blank lines are not sent.
                var key = Event.current;
                bool typing = GUI.GetNameOfFocusedControl() == SayBox;
                // Enter is handled before the TextField is drawn, so the text box never receives
                // it.
                if (typing && key.type == EventType.KeyDown && (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter || key.character == '\n'))
                { key.Use(); SayToAi("say"); }
                if (typing && key.type == EventType.KeyDown && key.keyCode == KeyCode.Escape) { key.Use(); GUIUtility.keyboardControl = 0; }

                GUILayout.BeginHorizontal();
                GUI.SetNextControlName(SayBox);
                draft = GUILayout.TextField(draft ?? "", 400, GUILayout.Width(170));
                // The placeholder is drawn only on Repaint, when the box is empty and unfocused,
                // over the rect the TextField just took.
                if (string.IsNullOrEmpty(draft) && !typing && Event.current.type == EventType.Repaint)
                    GUI.Label(new Rect(GUILayoutUtility.GetLastRect().x + 5, GUILayoutUtility.GetLastRect().y + 2, GUILayoutUtility.GetLastRect().width, GUILayoutUtility.GetLastRect().height),
                        "<size=11><color=#808080>say something to the AI</color></size>", RichLabel);
                if (GUILayout.Button(new GUIContent("Ask", "A question: the AI answers and goes on with what it is doing."))) SayToAi("ask");
                if (GUILayout.Button(new GUIContent("Tell", "An instruction: the AI does it, changing what it is doing if need be."))) SayToAi("tell");
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button(AiEnabled ? "Pause AI" : "Resume AI"))
                {
                    AiEnabled = !AiEnabled;
                    // Pausing disengages the autopilot, and resuming does not engage it again.
                    if (!AiEnabled) Autopilot.Disengage("player paused AI control");
                    Note(AiEnabled ? "player resumed AI control" : "player paused AI control");
                }
                if (Autopilot.Engaged && GUILayout.Button("Take controls"))
                {
                    Autopilot.Disengage("player took the controls");
                    Note("player took the controls");
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                bool company = GUILayout.Toggle(AIBridge.Api.Company.On, "", GUILayout.Width(22));
                GUILayout.Label("<size=11>never silent: says what it is doing, about every " + Mathf.RoundToInt(AIBridge.Api.Company.Every) + " s</size>", RichLabel);
                GUILayout.EndHorizontal();
                // Company.Set is called only when the toggle changes, keeping its current
                // interval.
                if (company != AIBridge.Api.Company.On) AIBridge.Api.Company.Set(company, AIBridge.Api.Company.Every);

                GUILayout.Label("<size=10><color=#909090>× puts this panel away (the AI button on the toolbar, or Alt+F10, brings it back) · " + callCount + " commands</color></size>", RichLabel);
            }

            // The panel is its own grip for moving it; the carrying itself is done in
            // Pointer, from the real mouse position.
            Event e = Event.current;
            // GetTypeForControl passes this control's drag and mouse-up on while it is hot, even
            // when the pointer leaves.
            int grip = GUIUtility.GetControlID(GripHint, FocusType.Passive);
            switch (e.GetTypeForControl(grip))
            {
                case EventType.MouseDown:
                    // These are window-local coordinates. The 24 px minimum gives a grip before
                    // any height has been measured.
                    if (e.button == 0 && new Rect(0, 0, panelWide, Mathf.Max(panelHigh, 24)).Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = grip;
                        GUIUtility.keyboardControl = 0;
                        // The offset is taken from the real mouse in GUI coordinates, the same
                        // space Pointer uses to carry the panel.
                        carriedBy = new Vector2(Input.mousePosition.x - window.x, Screen.height - Input.mousePosition.y - window.y);
                        carried = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == grip) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == grip) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
        }

        static GUIStyle richLabel;
        static GUIStyle RichLabel
        {
            get
            {
                // Copied from the current skin's label, with rich text and wrapping on and
                // tighter spacing.
                if (richLabel == null)
                {
                    // The style is built once, from whatever skin is current on first use. Later
                    // skin changes do not reach it.
                    richLabel = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
                    richLabel.margin = new RectOffset(2, 2, 1, 1);
                    richLabel.padding = new RectOffset(0, 0, 0, 0);
                }
                return richLabel;
            }
        }

        const float panelWide = 268;
        // As tall as the panel last drew itself.
        float panelHigh;
        static readonly int GripHint = "AIBridge grip".GetHashCode();
        const string SayBox = "aibridge:say", TypingLock = "AIBridgeTyping", PanelLock = "AIBridgePanel";
        const int WindowId = 1095320178;
        const ControlTypes PanelControls = (ControlTypes)0x1B3E0E0000000L;
        const ControlTypes TypingControls = (ControlTypes)319882983748136957L;

        /// <summary>
        /// An x of -1 marks the panel as not yet placed, and OnGUI puts it near the right edge on
        /// first draw.
        /// </summary>
        Rect window = new Rect(-1, 96, panelWide, 0);
        bool collapsed;
        long callCount;
        string startupError;
        float lastCallAt = -1000;
        string lastActivity = "waiting for an AI to connect";
        bool hudVisible = true;

        sealed class Routine
        {
            public Call Call;
            public float ResumeAt;
            public bool Blocked;
            public bool Finished;
            /// <summary>
            /// The top of the stack is the enumerator being run. A yielded IEnumerator is pushed
            /// and runs to its end before its parent continues.
            /// </summary>
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        }
    }
}
