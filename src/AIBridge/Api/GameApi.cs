/*
 * Registers the bridge's game-level commands with Rpc and implements them: status reports, the
 * activity log, listing, loading and creating saves, scene changes, screenshots, on-screen
 * messages, pause, and the panel and navball toggles. Register must run first, because it stores
 * the host that most handlers read. Sync handlers return their answer directly. Async handlers are
 * coroutines that set call.Result when they finish, usually after SceneWatch.WaitFor sees the
 * target scene. Scene-changing commands follow the same order: refuse while loading, wait until
 * saving is allowed, save, switch, wait, and answer with Status.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    /// <summary>
    /// Commands for the game itself: where things stand, saves, scenes, screenshots.
    /// </summary>
    public static class GameApi
    {
        /// <summary>
        /// Set only by Register. Status, Activity, LoadSave, NewSave, Goto, Message and Quit all
        /// dereference it, so calling any of them before Register throws a NullReferenceException.
        /// </summary>
        private static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            host = h;

            // Each Rpc.Sync or Rpc.Async call returns the registered entry. The read-only commands
            // are marked AlwaysAllowed on that entry; commands left unmarked, such as load_save,
            // goto or quit, keep whatever the default is.
            Rpc.Sync("help", "List every command with a one-line description.", Help)
                .AlwaysAllowed = true;
            Rpc.Sync("status", "Where the game is right now: scene, save, time, active vessel or editor craft.", Status)
                .AlwaysAllowed = true;
            Rpc.Sync("activity", "Recent AI Bridge activity log. params: {count}", Activity)
                .AlwaysAllowed = true;

            Rpc.Sync("list_saves", "List save games.", ListSaves).AlwaysAllowed = true;
            Rpc.Async("load_save", "Load a save game. params: {name}", LoadSave);
            Rpc.Async("new_save", "Create and start a new save. params: {name, mode: sandbox|science|career}", NewSave);
            Rpc.Async("goto", "Change scene. params: {scene: space_center|vab|sph|tracking_station|main_menu}", Goto);

            Rpc.Sync("navball", "Minimise the navball (the tab that folds it away at the bottom of the flight screen) and "
                    + "keep it minimised, at every new flight and after the map, until told otherwise or the game is closed; or bring it back. "
                    + "params: {down: bool (default true)}. With no params it only says how it is.",
            p =>
            {
                // With no "down" key the stored setting is left alone and only reported. With the
                // key, the preference is stored on BridgeHost, and only lifting the navball acts
                // right here.
                if (p.Has("down"))
                {
                    BridgeHost.NavballDown = p.Bool("down", true);
                    var ball = KSP.UI.Screens.Flight.NavBallToggle.Instance;
                    // Expanding is done only in flight, and only when the toggle, its panel and a
                    // collapsed state all exist. Outside flight the new value simply waits in
                    // NavballDown for whatever reads it.
                    if (!BridgeHost.NavballDown && HighLogic.LoadedSceneIsFlight && ball != null && ball.panel != null && ball.panel.collapsed)
                        ball.panel.Expand();
                }
                return new JObj().Add("down", BridgeHost.NavballDown);
            }).AlwaysAllowed = true;

            Rpc.Async("screenshot", "Capture the game view as a JPEG, optionally moving the camera first. "
                + "params: {max_width, quality, hide_ui: bool (without the game's interface; where it is put away already, by F2 or a mod, it is left so), "
                + "view, distance, pitch, heading, height, focus, fit}",
                Screenshot).AlwaysAllowed = true;

            Rpc.Sync("message", "Show a message on the player's screen. params: {text, duration}", Message);
            Rpc.Sync("pause", "Pause or resume the flight simulation. params: {on}", Pause);
            Rpc.Sync("panel", "Show the in-game AI Bridge panel or put it away into its toolbar button. "
                + "params: {shown: bool (left out: only say whether it is showing)}",
            p =>
            {
                // Without "shown" this only reports; with it, the panel is shown or stowed before
                // the state is read back.
                if (p.Has("shown"))
                    BridgeHost.Instance.ShowPanel(p.Bool("shown", true));
                return new JObj().Add("shown", BridgeHost.Instance.PanelShown);
            }).AlwaysAllowed = true;
            Rpc.Sync("quit", "Save (when possible) and close KSP.", Quit);
        }
        // ----------------------------------------------------------------- discovery

        private static object Help(Args a)
        {
            var list = new List<object>();
            var names = new List<string>();
            // Names are copied and sorted ordinally so the listing does not depend on registration
            // order. Each entry's help text is then looked up again by name through Rpc.Find.
            foreach (var e in Rpc.All) names.Add(e.Name);
            names.Sort(System.StringComparer.Ordinal);
            foreach (var n in names)
                list.Add(new JObj().Add("method", n).Add("help", Rpc.Find(n).Help));
            return list;
        }

        // ----------------------------------------------------------------- status

        public static JObj Status(Args a)
        {
            var r = new JObj();
            r.Add("mod_version", "0.9.0");
            r.Add("ksp_version", Versioning.version_major + "." + Versioning.version_minor + "." + Versioning.Revision);
            r.Add("scene", SceneName(HighLogic.LoadedScene));
            r.Add("scene_ready", SceneWatch.Ready);   // false while loading or switching — the answer may not be complete
            r.Add("ai_control_enabled", host.AiEnabled);

            // Save, mode, time and currency fields need both a game scene and a loaded game. At
            // the main menu only the scene fields, dialogs and possibly weather are reported.
            if (HighLogic.LoadedSceneIsGame && HighLogic.CurrentGame != null)
            {
                r.Add("save", HighLogic.SaveFolder);
                r.Add("game_mode", HighLogic.CurrentGame.Mode.ToString().ToLowerInvariant());
                r.Add("ut", System.Math.Round(Planetarium.GetUniversalTime(), 2));
                r.Add("date", KSPUtil.PrintDateCompact(Planetarium.GetUniversalTime(), true, false));
                if (Funding.Instance != null)
                    r.Add("funds", System.Math.Round(Funding.Instance.Funds));
                // Science is reported in science and career modes but not in sandbox. Reputation
                // is reported only in career. For example, a science-mode save shows funds only if
                // Funding.Instance exists, science, and no reputation.
                if (ResearchAndDevelopment.Instance != null && HighLogic.CurrentGame.Mode != Game.Modes.SANDBOX)
                    r.Add("science", System.Math.Round(ResearchAndDevelopment.Instance.Science, 1));
                if (Reputation.Instance != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER)
                    r.Add("reputation", System.Math.Round(Reputation.Instance.reputation, 1));
            }

            var open = DialogApi.Titles();
            if (open.Count > 0) r.Add("open_dialogs", open);

            // FlightGlobals.ready is checked as well as the scene, so during the first frames of a
            // flight the vessel block is left out instead of reading a half-built vessel.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ready && FlightGlobals.ActiveVessel != null)
            {
                var v = FlightGlobals.ActiveVessel;
                r.Add("vessel", new JObj()
                    .Add("name", v.GetDisplayName())
                    .Add("situation", v.situation.ToString())
                    .Add("body", Api.Places.Name(v.mainBody))
                    .Add("altitude_m", System.Math.Round(v.altitude)));
            }
            else if (HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
            {
                r.Add("editor_craft", new JObj()
                    .Add("name", EditorLogic.fetch.ship.shipName)
                    .Add("parts", EditorLogic.fetch.ship.parts.Count));
            }

            // Weather is asked for only in flight and the tracking station, and is left out when
            // Brief returns null or an empty string.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT || HighLogic.LoadedScene == GameScenes.TRACKSTATION)
            {
                string wx = Api.WeatherApi.Brief();
                if (!string.IsNullOrEmpty(wx)) r.Add("weather", wx);
            }
            return r;
        }

        public static string SceneName(GameScenes scene)
        {
            // Produces the same names goto accepts, except "flight" and "loading", which goto does
            // not take. The editor is split into "sph" and "vab" by the active facility.
            switch (scene)
            {
                case GameScenes.MAINMENU:        return "main_menu";
                case GameScenes.SPACECENTER:     return "space_center";
                case GameScenes.EDITOR:
                    return EditorDriver.editorFacility == EditorFacility.SPH ? "sph" : "vab";
                case GameScenes.FLIGHT:          return "flight";
                case GameScenes.TRACKSTATION:    return "tracking_station";
                case GameScenes.LOADING:
                case GameScenes.LOADINGBUFFER:
                    return "loading";
                // Any scene not listed falls back to its enum name in lower case.
                default: return scene.ToString().ToLowerInvariant();
            }
        }

        // ----------------------------------------------------------------- activity

        private static object Activity(Args a)
        {
            // The count is clamped to the range 1 to 300, with a default of 30. For example, 500
            // becomes 300 and 0 becomes 1.
            int count = System.Math.Max(1, System.Math.Min(300, a.Int("count", 30)));
            var all = host.Activity;
            var list = new List<object>();
            // Returns the newest entries, oldest first. With 10 entries and a count of 30, the
            // start is max(0, -20) = 0, so all 10 are returned.
            for (int i = System.Math.Max(0, all.Count - count); i < all.Count; i++)
                list.Add(all[i]);
            return list;
        }

        // ----------------------------------------------------------------- saves

        private static string SavesRoot { get { return KSPUtil.ApplicationRootPath + "saves/"; } }

        // Folders KSP (and mods) use for their own programmes, not as game saves a player picks between.
        private static readonly HashSet<string> reservedSaves = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "scenarios", "training", "missions", "test_missions" };

        /// <summary>
        /// A folder counts as a save only if it holds persistent.sfs and is not reserved, with the
        /// reserved check ignoring case. The result is sorted ignoring case, and it is empty when
        /// the saves folder does not exist.
        /// </summary>
        private static List<string> SaveNames()
        {
            var list = new List<string>();
            if (!System.IO.Directory.Exists(SavesRoot)) return list;
            foreach (string dir in System.IO.Directory.GetDirectories(SavesRoot))
            {
                string name = System.IO.Path.GetFileName(dir);
                if (reservedSaves.Contains(name)) continue;
                if (!System.IO.File.Exists(dir + "/persistent.sfs")) continue;
                list.Add(name);
            }
            list.Sort(System.StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Builds on SaveNames, adding metadata read from persistent.loadmeta when it is present.
        /// Vessel count and UT are passed through as the strings found there; only the mode is
        /// lower-cased.
        /// </summary>
        private static object ListSaves(Args a)
        {
            var list = new List<object>();
            foreach (string name in SaveNames())
            {
                var o = new JObj().Add("name", name);
                // persistent.loadmeta has last-save metadata: mode, vessel count, date.
                try
                {
                    var meta = ConfigNode.Load(SavesRoot + name + "/persistent.loadmeta");
                    if (meta != null)
                    {
                        if (meta.HasValue("gameMode")) o.Add("mode", meta.GetValue("gameMode").ToLowerInvariant());
                        if (meta.HasValue("vesselCount")) o.Add("vessels", meta.GetValue("vesselCount"));
                        if (meta.HasValue("UT")) o.Add("ut", meta.GetValue("UT"));
                    }
                }
                catch { }
                // "current" matches the loaded folder ignoring case, and is false whenever no game
                // scene is loaded.
                o.Add("current", HighLogic.LoadedSceneIsGame && string.Equals(HighLogic.SaveFolder, name, System.StringComparison.OrdinalIgnoreCase));
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Allows the main menu and the idle game scenes (space centre, editors, tracking station).
        /// Refuses while a scene is loading or during a flight.
        /// </summary>
        private static void RequireMenuOrIdleGame(string action)
        {
            if (SceneWatch.Loading)
                throw new ApiException("The game is still loading; try again in a few seconds.");
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
                throw new ApiException("Cannot " + action + " during a flight. Use goto space_center first (the flight is saved).");
        }

        private static IEnumerator LoadSave(Call call)
        {
            string name = call.Args.Require("name");
            RequireMenuOrIdleGame("load a save");

            // The requested name is matched ignoring case. From here on the folder's own spelling
            // (match) is used, so "MySave" finds a folder named "mysave".
            string match = SaveNames().Find(s => string.Equals(s, name, System.StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ApiException("No save named '" + name + "'. Saves: " + string.Join(", ", SaveNames().ToArray()));

            ConfigNode node = GamePersistence.LoadSFSFile("persistent", match);
            if (node == null) throw new ApiException("Could not read saves/" + match + "/persistent.sfs");

            // Run the stock upgrade pipeline first, so a save made by an older version comes out upgraded.
            bool finished = false, failed = false;
            // The pipeline reports through callbacks. The coroutine polls the finished flag once
            // per frame until one of them sets it, and on success the upgraded node replaces the
            // loaded one.
            KSPUpgradePipeline.Process(node, match, SaveUpgradePipeline.LoadContext.SFS,
                n => { node = n; finished = true; },
                (opt, n) => { failed = true; finished = true; });
            while (!finished) yield return null;
            if (failed) throw new ApiException("KSP could not upgrade save '" + match + "' to this game version.");

            Game game = GamePersistence.LoadGameCfg(node, match, true, false);
            if (game == null) throw new ApiException("Save '" + match + "' is not compatible with this version of KSP.");
            // The loaded game is made current and its scenario modules are updated before it is
            // written back and the post-load event fires.
            HighLogic.CurrentGame = game;
            GamePersistence.UpdateScenarioModules(game);
            GamePersistence.SaveGame(game, "persistent", match, SaveMode.OVERWRITE);   // if the upgrade changed it
            GameEvents.onGameStatePostLoad.Fire(node);
            HighLogic.SaveFolder = match;
            // The save always opens at the space centre, whatever scene it was saved in. The call
            // waits up to 180 seconds for that scene before answering with Status.
            game.startScene = GameScenes.SPACECENTER;
            host.Note("loading save '" + match + "'");
            game.Start();
            yield return SceneWatch.WaitFor(GameScenes.SPACECENTER, 180f);
            call.Result = Status(null);
        }

        private static IEnumerator NewSave(Call call)
        {
            // Sanitised the same way the stock game's UI does.
            string name = KSPUtil.SanitizeString(call.Args.Require("name"), '_', true);
            RequireMenuOrIdleGame("create a save");
            if (reservedSaves.Contains(name))
                throw new ApiException("'" + name + "' is a reserved folder name; pick another.");
            // Any existing folder blocks the name, even one without persistent.sfs that list_saves
            // leaves out.
            if (System.IO.Directory.Exists(SavesRoot + name))
                throw new ApiException("A save named '" + name + "' already exists. Use load_save, or choose a different name.");

            // The mode defaults to sandbox, and the ?? also covers Str returning null. "science"
            // and "science_sandbox" both select science mode; anything else is refused before any
            // game state changes.
            string mode = (call.Args.Str("mode", "sandbox") ?? "sandbox").ToLowerInvariant();
            Game.Modes modes;
            switch (mode)
            {
                case "sandbox":         modes = Game.Modes.SANDBOX; break;
                case "science":
                case "science_sandbox": modes = Game.Modes.SCIENCE_SANDBOX; break;
                case "career":          modes = Game.Modes.CAREER; break;
                default: throw new ApiException("mode must be sandbox, science or career");
            }

            GameParameters gp = GameParameters.GetDefaultParameters(modes, GameParameters.Preset.Normal);
            HighLogic.SaveFolder = name;   // the game plays in its own folder, as the stock new-game screen sets it
            HighLogic.CurrentGame = GamePersistence.CreateNewGame(name, modes, gp, "Squad/Flags/default",
                GameScenes.SPACECENTER, EditorFacility.None);
            GameEvents.onGameNewStart.Fire();
            host.Note("created " + modes.ToString().ToLowerInvariant() + " save '" + name + "'");
            HighLogic.CurrentGame.Start();
            yield return SceneWatch.WaitFor(GameScenes.SPACECENTER, 180f);

            // Give the intro dialogs a few seconds to appear, then skip them.
            if (call.Args.Bool("skip_intro", true))
            {
                float until = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < until && DialogApi.Titles().Count == 0) yield return null;
                DialogApi.SkipIntro();
                yield return new WaitSec(0.3f);
            }
            // Writes persistent.sfs into the new folder. That file is what SaveNames requires
            // before the save can be listed or loaded.
            GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            call.Result = Status(null);
        }

        private static IEnumerator Goto(Call call)
        {
            // Lower-cased, with spaces turned into underscores, so "Space Center" becomes
            // "space_center". The ?? turns a null into an empty string, which then falls through
            // to the error.
            string s = (call.Args.Require("scene") ?? "").ToLowerInvariant().Replace(" ", "_");
            if (SceneWatch.Loading)
                throw new ApiException("The game is still loading; try again in a few seconds.");

            // Main menu is handled before the loaded-game check, so it works from any scene. When
            // already at the menu it answers at once without saving.
            if (s == "main_menu")
            {
                if (HighLogic.LoadedScene == GameScenes.MAINMENU) { call.Result = Status(null); yield break; }
                yield return WaitClearToSave();
                SaveBeforeLeaving();
                HighLogic.LoadScene(GameScenes.MAINMENU);
                yield return SceneWatch.WaitFor(GameScenes.MAINMENU, 120f);
                call.Result = Status(null);
                yield break;
            }

            if (!HighLogic.LoadedSceneIsGame || HighLogic.CurrentGame == null)
                throw new ApiException("No game is loaded. Use load_save or new_save first.");

            GameScenes target;
            switch (s)
            {
                case "space_center":
                // "ksc" and "editor" are accepted as aliases. "editor" opens the VAB, because only
                // "sph" selects the SPH facility.
                case "ksc":             target = GameScenes.SPACECENTER; break;
                case "vab":
                case "sph":
                case "editor":          target = GameScenes.EDITOR; break;
                case "tracking_station": target = GameScenes.TRACKSTATION; break;
                default:
                    throw new ApiException("scene must be one of: space_center, vab, sph, tracking_station, main_menu");
            }

            EditorFacility facility = s == "sph" ? EditorFacility.SPH : EditorFacility.VAB;
            // Being in the right scene is enough, except in the editor, where the facility must
            // also match. For example, asking for "sph" while in the VAB counts as not already
            // there and restarts the editor.
            bool already = (HighLogic.LoadedScene == target)
                           && (target != GameScenes.EDITOR || EditorDriver.editorFacility == facility);
            if (!already)
            {
                yield return WaitClearToSave();
                SaveBeforeLeaving();
                host.Note("going to " + s);
                string failed = null;
                bool started = false;
                // After the frame: see EditorApi.AfterUpdates.
                host.StartCoroutine(EditorApi.AfterUpdates(() =>
                {
                    try
                    {
                        if (target == GameScenes.EDITOR)
                        {
                            // START_CLEAN is set before StartEditor, so the editor opens without
                            // loading a craft.
                            EditorDriver.StartupBehaviour = EditorDriver.StartupBehaviours.START_CLEAN;
                            EditorDriver.StartEditor(facility);
                        }
                        else
                        {
                            HighLogic.LoadScene(target);
                        }
                    }
                    catch (System.Exception ex) { failed = ex.Message; }
                    started = true;
                }));
                while (!started) yield return null;
                if (failed != null) throw new ApiException("The scene did not change: " + failed);
                yield return SceneWatch.WaitFor(target, 120f);
            }
            call.Result = Status(null);
        }

        /// <summary>
        /// In flight, waits up to the given number of seconds until the game would allow saving, or until the only
        /// objection is acceleration while the throttle is already closed. Outside a flight it returns at once.
        /// </summary>
        public static IEnumerator WaitClearToSave(float seconds = 6f)
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) yield break;
            float until = Time.realtimeSinceStartup + seconds;
            // Counts real time, so time warp and pausing neither stretch nor shorten the wait. On
            // timeout it simply ends; the caller then runs SaveBeforeLeaving, which checks again
            // and throws if saving is still refused.
            while (Time.realtimeSinceStartup < until)
            {
                ClearToSaveStatus now = FlightGlobals.ClearToSave(false);
                if (now == ClearToSaveStatus.CLEAR) yield break;
                Vessel v = FlightGlobals.ActiveVessel;
                // Ending early here only stops the wait. SaveBeforeLeaving still asks ClearToSave
                // on its own and decides whether to throw.
                if (now == ClearToSaveStatus.NOT_UNDER_ACCELERATION && v != null && v.ctrlState.mainThrottle <= 0f)
                    yield break;   // the throttle is already closed
                yield return null;
            }
        }

        /// <summary>
        /// Save the current game to its persistent file before a scene change. In flight the game's own ClearToSave test
        /// is checked first; when it does not allow saving, an ApiException is thrown and nothing is written.
        /// </summary>
        public static void SaveBeforeLeaving()
        {
            // With no game loaded there is nothing to save, so it returns without error. This lets
            // goto main_menu pass through when no game is loaded.
            if (!HighLogic.LoadedSceneIsGame || HighLogic.CurrentGame == null) return;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                ClearToSaveStatus status = FlightGlobals.ClearToSave();
                if (status != ClearToSaveStatus.CLEAR)
                    throw new ApiException("KSP will not save and leave this flight right now (" + status
                        + "). Stabilise the vessel (landed or in a steady orbit, engines off), or revert/recover it.");
            }
            GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
        }

        // ----------------------------------------------------------------- screenshot

        /// <summary>
        /// The game view as a JPEG: optionally the camera moved first (CameraApi), and with hide_ui the game's own interface
        /// left out of the picture — only where it is showing; where F2 or a mod has it put away already, it is left alone.
        /// </summary>
        private static IEnumerator Screenshot(Call call)
        {
            // The width is clamped to 160 to 1920 (default 960) and the quality to 20 to 95
            // (default 70). For example, a max_width of 4000 becomes 1920 and a quality of 10
            // becomes 20.
            int maxWidth = System.Math.Max(160, System.Math.Min(1920, call.Args.Int("max_width", 960)));
            int quality = System.Math.Max(20, System.Math.Min(95, call.Args.Int("quality", 70)));

            // Move the camera first and give it a few frames to settle.
            if (CameraApi.Apply(call.Args))
                for (int i = 0; i < 20; i++) yield return null;

            // Checking InterfaceIsHidden means the onShowUI fired afterwards never brings back an
            // interface the player had already put away.
            bool clean = call.Args.Bool("hide_ui", false) && !BridgeHost.InterfaceIsHidden;
            if (clean)
            {
                // Listener exceptions are swallowed so one failing handler cannot stop the
                // capture; three frames let the interface disappear.
                try { GameEvents.onHideUI.Fire(); } catch { }
                for (int i = 0; i < 3; i++) yield return null;
            }

            // Pixels are read after the frame finishes rendering, so the screen holds the complete
            // image.
            yield return WaitFrameEnd.Instance;
            int sw = Screen.width, sh = Screen.height;
            var full = new Texture2D(sw, sh, TextureFormat.RGB24, false);
            full.ReadPixels(new Rect(0, 0, sw, sh), 0, 0, false);
            full.Apply(false);

            Texture2D shot = full;
            // Only wider screens are scaled, keeping the aspect ratio. For example, at 2560×1440
            // with max_width 960, h = round(1440 × 0.375) = 540. Otherwise the full-size texture
            // itself is encoded.
            if (sw > maxWidth)
            {
                int w = maxWidth;
                int h = Mathf.Max(1, Mathf.RoundToInt(sh * (maxWidth / (float)sw)));
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                // The previously active render target is remembered and restored after reading
                // back, and the temporary target is released. The full-size texture is then
                // destroyed because only the scaled copy is kept.
                var prev = RenderTexture.active;
                Graphics.Blit(full, rt);
                RenderTexture.active = rt;
                shot = new Texture2D(w, h, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                shot.Apply(false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(full);
            }

            // The interface comes back as soon as the pixels are in memory, before the slower JPEG
            // encoding.
            if (clean) { try { GameEvents.onShowUI.Fire(); } catch { } }

            byte[] jpg = shot.EncodeToJPG(quality);
            // The size is read before the texture is destroyed; the reply carries the real output
            // dimensions.
            int outW = shot.width, outH = shot.height;
            Object.Destroy(shot);

            call.Result = new JObj()
                .Add("mime", "image/jpeg")
                .Add("width", outW).Add("height", outH)
                .Add("base64", System.Convert.ToBase64String(jpg));
        }

        // ----------------------------------------------------------------- misc

        private static readonly List<Renderer> menuWordsHidden = new List<Renderer>();

        private static object Message(Args a)
        {
            string text = a.Require("text");
            // The duration is clamped to 1 to 30 seconds, with a default of 6. For example, 60
            // becomes 30.
            float duration = (float)System.Math.Max(1, System.Math.Min(30, a.Num("duration", 6)));
            // The text is shown after a coloured "AI:" prefix written as a rich-text tag, and is
            // also noted in the activity log.
            ScreenMessages.PostScreenMessage("<color=#9fd8ff>AI:</color> " + text, duration, ScreenMessageStyle.UPPER_CENTER);
            host.Note("said: " + text);
            Company.Spoke();
            return true;
        }

        private static object Pause(Args a)
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT)
                throw new ApiException("Pause only applies in flight.");
            // "on" defaults to the opposite of the current state, so a call without params toggles
            // the pause. The reply reads the state back after setting it.
            FlightDriver.SetPause(a.Bool("on", !FlightDriver.Pause), true);
            return new JObj().Add("paused", FlightDriver.Pause);
        }

        private static object Quit(Args a)
        {
            try
            {
                // Saves only in game scenes other than flight. A flight is never saved here, and
                // at the main menu nothing is written.
                if (HighLogic.LoadedSceneIsGame && HighLogic.LoadedScene != GameScenes.FLIGHT)
                    GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            }
            catch (System.Exception ex) { BridgeHost.LogWarn("save before quit failed: " + ex.Message); }
            host.Note("closing KSP");
            Application.Quit();
            return true;
        }
    }
}
