/*
 * Lets a remote caller read and press the game's popup dialogs and any labelled on-screen button.
 * Register binds four commands, and every read rebuilds its picture of the screen from scratch
 * through Popups or VisibleButtons, so nothing is cached between calls. Popups finds each active
 * PopupDialog, flattens its title, message and label text with Clean and Walk, and collects its
 * buttons. Describe, Summary, Titles and Press all work from that list, and Click runs FillText
 * before Press so typed values are in place when the button fires. The end-of-flight summary is
 * detected through its own isDisplaying flag rather than the popup scan.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AIBridge.Api
{
    // Popup dialogs and labelled on-screen buttons: listing them and pressing their buttons.
    public static class DialogApi
    {
        /// <summary>
        /// Set by Register and used by Press and UiClick to log what was pressed, so Register has
        /// to run before any click command.
        /// </summary>
        static BridgeHost host;

        /// <summary>
        /// Shared by Describe and Summary, which report the end-of-flight summary as an extra entry
        /// beside the scanned popups.
        /// </summary>
        const string FlightResultsNote =
            "The game's end-of-flight summary is on screen. It appears by itself when the vessel being "
          + "flown is destroyed (check vessel and events to see what is left).";

        public static void Register(BridgeHost h)
        {
            host = h;
            Rpc.Sync("dialogs", "Popup dialogs currently open, with their text and buttons.",
                a => Describe()).AlwaysAllowed = true;
            Rpc.Sync("dialog_click", "Press a button on an open popup, optionally typing into its text boxes first. "
                + "params: {button, dialog, text: [..]}", Click);
            Rpc.Sync("ui_buttons", "Visible on-screen buttons that have a text label. params: {search}",
                UiButtons).AlwaysAllowed = true;
            Rpc.Sync("ui_click", "Click a visible on-screen button by its label. params: {label, exact}", UiClick);
        }

        /// <summary>
        /// Localizes, strips every tag run, drops carriage returns and trims; null or empty gives
        /// "" so callers can test Length safely. For example "&lt;b&gt;Launch&lt;/b&gt;\r\n"
        /// becomes "Launch\n" after the tags and CR go, then "Launch" after Trim, assuming
        /// localizing leaves it unchanged.
        /// </summary>
        static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            s = tags.Replace(KSP.Localization.Localizer.Format(s), "");
            return s.Replace("\r", "").Trim();
        }

        /// <summary>
        /// Depth-first walk of a dialog's option tree: buttons are collected in tree order without
        /// adding their text, labels are appended to the message with a trailing space, and
        /// children are visited for every node, buttons included.
        /// </summary>
        static void Walk(DialogGUIBase item, List<DialogGUIButton> buttons, StringBuilder text) {
            if (item == null) return;
            if (item is DialogGUIButton b) buttons.Add(b);
            else if (item is DialogGUILabel l) {
                var t = Clean(l.GetString != null ? l.GetString() : l.OptionText);
                if (t.Length > 0 && t != "No Function") text.Append(t).Append(' ');
            }
            if (item.children != null) foreach (var c in item.children) Walk(c, buttons, text);
        }

        /// <summary>
        /// Any exception from the label getter is swallowed, and Clean(null) turns that into an
        /// empty label.
        /// </summary>
        static string ButtonLabel(DialogGUIButton b) {
            string t = null;
            try { t = b.GetString != null ? b.GetString() : b.OptionText; } catch { }
            return Clean(t);
        }

        sealed class Popup {
            public PopupDialog Dialog;
            public string Title;
            public string Message;
            public List<DialogGUIButton> Buttons = new List<DialogGUIButton>();
        }

        /// <summary>
        /// Skips destroyed, inactive or empty dialogs. The message is the dialog's own message
        /// followed by each label's text in tree order, and the list follows FindObjectsOfType
        /// order.
        /// </summary>
        static List<Popup> Popups() {
            var list = new List<Popup>();
            foreach (var d in UnityEngine.Object.FindObjectsOfType<PopupDialog>()) {
                if (d == null || !d.gameObject.activeInHierarchy || d.dialogToDisplay == null) continue;
                var m = d.dialogToDisplay;
                var p = new Popup { Dialog = d, Title = Clean(m.title) };
                var message = new StringBuilder(Clean(m.message));
                if (message.Length > 0) message.Append(' ');
                if (m.Options != null) foreach (var opt in m.Options) Walk(opt, p.Buttons, message);
                p.Message = message.ToString().Trim();
                if (p.Message == "Choose an option:") p.Message = "";   // the game's generic MultiOption preamble
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Buttons whose label is empty stay in p.Buttons but are left out of the listing. Text is
        /// cut to 600 characters plus an ellipsis.
        /// </summary>
        static List<object> Describe() {
            var list = new List<object>();
            foreach (var p in Popups()) {
                var buttons = new List<object>();
                foreach (var b in p.Buttons) {
                    var label = ButtonLabel(b);
                    if (label.Length > 0) buttons.Add(label);
                }
                var text = p.Message;
                if (text.Length > 600) text = text.Substring(0, 600) + "…";
                list.Add(new JObj().Add("title", p.Title).Add("text", text).Add("buttons", buttons));
            }
            // The flight results entry points to ui_click because Press only searches the scanned
            // popups.
            if (KSP.UI.Dialogs.FlightResultsDialog.isDisplaying)
                list.Add(new JObj()
                    .Add("title", "Flight Results")
                    .Add("text", FlightResultsNote)
                    .Add("buttons", new List<object> { "Close" })
                    .Add("note", "press its buttons with ui_click"));
            return list;
        }

        // A one-line summary of open popups, for other commands' results.
        public static string Summary()
        {
            // Returns "" when nothing is open. The "Open dialog(s): " prefix is written once,
            // either by the flight-results branch or by the first popup. For example, a single
            // popup titled "Save" whose message is "Overwrite?" gives: Open dialog(s): "Save"
            // Overwrite?
            var s = new StringBuilder();
            if (KSP.UI.Dialogs.FlightResultsDialog.isDisplaying)
                s.Append("Open dialog(s): \"Flight Results\" ").Append(FlightResultsNote).Append(' ');
            foreach (var p in Popups())
            {
                if (s.Length == 0) s.Append("Open dialog(s): ");
                s.Append('"').Append(p.Title).Append("\" ");
                var text = p.Message;
                if (text.Length > 240) text = text.Substring(0, 240) + "…";
                s.Append(text).Append(' ');
            }
            return s.ToString().Trim();
        }

        /// <summary>
        /// Returns false when no intro object exists. Otherwise it marks all three intro stages
        /// complete, presses the first button of the intro's own dialog if found, and removes the
        /// intro scenario from the current game.
        /// </summary>
        public static bool SkipIntro() {
            var intro = UnityEngine.Object.FindObjectOfType<ScenarioNewGameIntro>();
            if (intro == null) return false;
            intro.kscComplete = intro.editorComplete = intro.tsComplete = true;
            // leave the tutorial layer, or HighLogic.LoadScene refuses the load ("has not been completed")
            var f = typeof(TutorialScenario).GetField("dialogDisplay",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The field is private, so it is read by reflection; f is null when no such field
            // exists, and then no button is pressed.
            var popup = f != null ? f.GetValue(intro) as PopupDialog : null;
            if (popup != null)
                foreach (var p in Popups())
                    if (p.Dialog == popup && p.Buttons.Count > 0) {
                        var b = p.Buttons[0];
                        var uiButton = b.uiItem != null ? b.uiItem.GetComponent<UnityEngine.UI.Button>() : null;
                        // Unlike Press, this does not check interactable and does not dismiss on
                        // the fallback path.
                        if (uiButton != null) uiButton.onClick.Invoke(); else b.OptionSelected();
                        break;
                    }
            if (HighLogic.CurrentGame != null) HighLogic.CurrentGame.RemoveProtoScenarioModule(typeof(ScenarioNewGameIntro));
            return true;
        }

        // Titles of open popups, even ones without readable text, for error messages.
        public static List<string> Titles()
        {
            var titles = new List<string>();
            // Untitled dialogs still get an entry, so the count of titles matches the count of
            // open popups.
            foreach (var p in Popups()) titles.Add(p.Title.Length > 0 ? p.Title : "(untitled dialog)");
            return titles;
        }

        // Type into text boxes of open dialogs (e.g. a vessel name). Returns the number filled.
        public static int FillText(string dialogTitle, List<string> values)
        {
            // One index runs across all matching dialogs and their boxes, so values are used in
            // order. A null value leaves its box untouched but still uses up a slot. Example:
            // values ["A", null, "B"] over two dialogs with two active boxes each gives A,
            // untouched, B, then stop, and returns 3.
            int index = 0;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<PopupDialog>())
            {
                if (d == null || !d.gameObject.activeInHierarchy || d.dialogToDisplay == null) continue;
                // An empty title filter matches every dialog; otherwise it is a case-insensitive
                // substring test on the cleaned title.
                if (!string.IsNullOrEmpty(dialogTitle) && Clean(d.dialogToDisplay.title).IndexOf(dialogTitle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (var box in d.GetComponentsInChildren<TMPro.TMP_InputField>(false))
                {
                    if (index >= values.Count) break;
                    if (values[index] != null)
                    {
                        box.text = values[index];
                        // Firing onEndEdit lets the dialog's listeners take the value as if the
                        // player finished typing; their exceptions are ignored.
                        try { box.onEndEdit?.Invoke(values[index]); } catch { }
                    }
                    index++;
                }
            }
            return index;
        }

        static object Click(Args a)
        {
            // The text boxes are filled before the press so the button's handler sees the typed
            // values. The fill count is not checked.
            var want = a.Require("button").Trim();
            var dialog = a.Str("dialog", null);
            if (a.Has("text"))
            {
                var values = new List<string>();
                foreach (var v in a.Strings("text")) values.Add(v);
                FillText(dialog, values);
            }
            return Press(dialog, want);
        }

        // Press the matching button on an open popup dialog.
        public static object Press(string dialog, string want)
        {
            // Dialogs are tried in turn, each with an exact pass then a substring pass. Within one
            // dialog, buttons "Cancel Launch" and "Cancel" with want "cancel" pick "Cancel". A
            // substring hit in an earlier dialog still wins over an exact hit in a later one.
            foreach (var p in Popups())
            {
                if (!string.IsNullOrEmpty(dialog) && p.Title.IndexOf(dialog, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                foreach (var pass in new[] { true, false })     // exact match first, then substring
                    foreach (var b in p.Buttons)
                    {
                        var label = ButtonLabel(b);
                        bool hit = pass ? label.Equals(want, StringComparison.OrdinalIgnoreCase)
                                        : label.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!hit) continue;
                        // Press via the real uGUI button when it is interactable;
                        // otherwise select the option directly and dismiss the dialog if it asks for that.
                        var uiButton = b.uiItem != null ? b.uiItem.GetComponent<UnityEngine.UI.Button>() : null;
                        if (uiButton != null && uiButton.interactable) uiButton.onClick.Invoke();
                        else
                        {
                            b.OptionSelected();
                            // Dismissal happens only on this direct-selection path; on the uGUI
                            // path the button's own handler decides.
                            if (b.DismissOnSelect && p.Dialog != null) p.Dialog.Dismiss();
                        }
                        host.Note("pressed '" + label + "' on dialog '" + p.Title + "'");
                        return new JObj().Add("pressed", label).Add("dialog", p.Title);
                    }
            }
            // The error repeats the open-popup summary so the caller can see which buttons exist.
            throw new ApiException("No open dialog has a button matching '" + want + "'. "
                + (Summary().Length > 0 ? Summary() : "No dialogs are open."));
        }

        /// <summary>
        /// TextMeshPro text is tried before legacy uGUI Text, looking only at active children; an
        /// unlabelled button gives "".
        /// </summary>
        static string LabelOf(UnityEngine.UI.Button b) {
            var t = b.GetComponentInChildren<TMPro.TMP_Text>(false);
            if (t != null && !string.IsNullOrEmpty(t.text)) return Clean(t.text);
            var u = b.GetComponentInChildren<UnityEngine.UI.Text>(false);
            if (u != null && !string.IsNullOrEmpty(u.text)) return Clean(u.text);
            return "";
        }

        // Visible, enabled buttons with visible ancestors - the ones a player could press.
        static List<KeyValuePair<string, UnityEngine.UI.Button>> VisibleButtons()
        {
            // Labels longer than 60 characters are dropped along with empty ones. Any parent
            // CanvasGroup that is nearly transparent (alpha under 0.05) or not interactable hides
            // the button.
            var list = new List<KeyValuePair<string, UnityEngine.UI.Button>>();
            foreach (var b in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
            {
                if (b == null || !b.isActiveAndEnabled || !b.interactable) continue;
                bool hidden = false;
                foreach (var cg in b.GetComponentsInParent<UnityEngine.CanvasGroup>())
                    if (cg.alpha < 0.05f || !cg.interactable) { hidden = true; break; }
                if (hidden) continue;
                var label = LabelOf(b);
                if (label.Length == 0 || label.Length > 60) continue;
                list.Add(new KeyValuePair<string, UnityEngine.UI.Button>(label, b));
            }
            return list;
        }

        static object UiButtons(Args a)
        {
            var search = a.Str("search", null);
            // Duplicate labels are listed once, compared case-sensitively, and the output stops at
            // 150 labels.
            var seen = new HashSet<string>();
            var labels = new List<object>();
            foreach (var pair in VisibleButtons())
            {
                if (!string.IsNullOrEmpty(search) && pair.Key.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (seen.Add(pair.Key)) labels.Add(pair.Key);
                if (labels.Count >= 150) break;
            }
            return labels;
        }

        static object UiClick(Args a)
        {
            var want = a.Require("label").Trim();
            var exact = a.Bool("exact", false);
            var buttons = VisibleButtons();
            // Exact pass first, then a substring pass unless exact is set. The first button in
            // scan order wins, and its onClick is invoked directly.
            foreach (var pass in new[] { true, false })
            {
                if (!pass && exact) break;
                foreach (var pair in buttons)
                {
                    bool hit = pass ? pair.Key.Equals(want, StringComparison.OrdinalIgnoreCase)
                                    : pair.Key.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!hit) continue;
                    pair.Value.onClick.Invoke();
                    host.Note("clicked '" + pair.Key + "'");
                    return new JObj().Add("clicked", pair.Key);
                }
            }
            throw new ApiException("No visible button is labelled '" + want + "'. Use ui_buttons to list them.");
        }

        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', which is how rich-text tags are removed
        /// from labels and messages.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex tags = new System.Text.RegularExpressions.Regex("<[^>]+>",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
