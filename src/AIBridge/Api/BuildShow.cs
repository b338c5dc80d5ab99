using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AIBridge.Api
{
    // While a new craft is assembled in the editor, show it being built piece by piece:
    // the placed groups appear in the order they were put on, each part growing into view,
    // with the editor camera following. If nothing keeps the show alive (3 seconds while
    // it plays, 25 otherwise), Watch puts every part back as it was.
    public static class BuildShow
    {
        /// <summary>
        /// Renderers turned off by Hide and not yet drawn; Restore turns on whatever is left.
        /// </summary>
        private static readonly List<Renderer> hidden = new List<Renderer>();

        private class Step
        {
            public string What;
            public int Order;
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Does nothing while no part is hidden or resized.
        /// </summary>
        public static void Watch()
        {
            if (hidden.Count == 0 && sized.Count == 0) return;
            // Play refreshes touched every frame, so 3 s of silence while playing means it has
            // stopped. The 25 s covers a Hide whose show has not begun.
            if (Time.realtimeSinceStartup - touched > (playing ? 3f : 25f))
            {
                playing = false;
                Restore();
            }
        }

        // How long a show of this many steps takes: 0.4 s a step, between 1.5 and 14 s.
        public static float UsualSeconds(int steps)
        {
            // 10 steps take 4 s; 2 would take 0.8 and rise to 1.5; 50 would take 20 and stop at
            // 14.
            return Mathf.Clamp(0.4f * steps, 1.5f, 14f);
        }

        private static float touched;
        private static bool playing;

        // Every visible renderer of the ship is hidden until the show draws it.
        public static void Hide(ShipConstruct ship)
        {
            if (ship == null) return;
            touched = Time.realtimeSinceStartup;
            foreach (Part p in ship.parts)
            {
                if (p == null) continue;
                // Only active children are taken, and renderers already off are skipped, so
                // Restore never turns on what was off before.
                Renderer[] all = p.GetComponentsInChildren<Renderer>(false);
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer r = all[i];
                    if (r == null || !r.enabled) continue;
                    r.enabled = false;
                    hidden.Add(r);
                }
            }
        }

        public static void Restore()
        {
            foreach (Renderer r in hidden)
                if (r != null) r.enabled = true;
            hidden.Clear();
            foreach (KeyValuePair<Transform, Vector3> s in sized)
                if (s.Key != null) s.Key.localScale = s.Value;
            sized.Clear();
        }

        private static void Draw(Part p)
        {
            // Runs backwards so RemoveAt does not skip an entry; destroyed renderers are dropped.
            for (int i = hidden.Count - 1; i >= 0; i--)
            {
                Renderer r = hidden[i];
                if (r == null) { hidden.RemoveAt(i); continue; }
                // IsChildOf also matches renderers of parts attached beneath p, so the owner check
                // keeps only p's own.
                if (!r.transform.IsChildOf(p.transform)) continue;
                if (OwnerOf(r.transform) != p) continue;
                r.enabled = true;
                hidden.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the nearest Part at or above t.
        /// </summary>
        private static Part OwnerOf(Transform t)
        {
            while (t != null)
            {
                Part q = t.GetComponent<Part>();
                if (q != null) return q;
                t = t.parent;
            }
            return null;
        }

        // A part's own visual representation, its 'model' child: what grows into view.
        private static Transform Looks(Part p)
        {
            // Null when the part has no direct child of that name; the part is then drawn without
            // growing.
            return p.transform.Find("model");
        }

        /// <summary>
        /// Original local scales, so Restore can put back any part caught mid-growth.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> sized = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Camera smoothing state kept between frames and between shows; NaN until the first aim.
        /// </summary>
        private static float atHeight = float.NaN, atDistance = float.NaN;

        public static IEnumerator Play(CraftBuilder builder, ShipConstruct ship, float seconds)
        {
            List<Step> steps = new List<Step>();
            try
            {
                Dictionary<uint, Part> parts = new Dictionary<uint, Part>();
                foreach (Part p in ship.parts)
                    if (p != null) parts[p.craftID] = p;
                foreach (KeyValuePair<string, List<CraftBuilder.Placed>> g in builder.Groups)
                {
                    if (g.Value.Count == 0) continue;
                    Step s = new Step
                    {
                        What = g.Value[0].Info.title + (g.Value.Count > 1 ? "  x " + g.Value.Count : ""),
                        Order = g.Value[0].Order,
                    };
                    foreach (CraftBuilder.Placed q in g.Value)
                    {
                        Part p;
                        // Removing the part keeps it in one step only and leaves in the dictionary
                        // just the parts not placed.
                        if (parts.TryGetValue(q.CraftId, out p)) { s.Parts.Add(p); parts.Remove(q.CraftId); }
                    }
                    if (s.Parts.Count > 0) steps.Add(s);
                }
                // Steps go in the order their first part was placed.
                steps.Sort(delegate (Step a, Step b) { return a.Order.CompareTo(b.Order); });
                // Anything on the craft the bridge did not place itself: shown at the end,
                // not left hanging in the air all along.
                if (parts.Count > 0 && steps.Count > 0)
                    foreach (Part p in parts.Values) steps[steps.Count - 1].Parts.Add(p);
            }
            catch (Exception) { steps.Clear(); }
            // Fewer than two steps is no show, so everything is put back at once.
            if (steps.Count < 2) { Restore(); yield break; }

            playing = true;
            touched = Time.realtimeSinceStartup;
            // 6 s over 20 steps gives 0.3 s a step. 100 steps would give 0.06 and rise to 0.07, so
            // a show can outrun the time asked.
            float each = Mathf.Clamp(seconds / steps.Count, 0.07f, 0.7f);
            // Growth takes at most 0.22 s and never more than 80% of a step.
            float grow = Mathf.Min(0.22f, each * 0.8f);
            // One message is reused for every step and kept 1.5 s longer than a step, so it does
            // not drop out between steps.
            ScreenMessage line = new ScreenMessage("", each + 1.5f, ScreenMessageStyle.UPPER_LEFT);
            Bounds shown = new Bounds();
            bool any = false;
            float heading0 = float.NaN;
            EditorLogic editor = EditorLogic.fetch;
            for (int n = 0; n < steps.Count; n++)
            {
                // The player left the editor or the ship changed: whatever is not shown
                // is put back at once, and nothing more from the build is to be seen.
                if (HighLogic.LoadedScene != GameScenes.EDITOR
                    || EditorLogic.fetch != editor || EditorLogic.fetch.ship != ship) break;
                Step s = steps[n];
                List<Transform> looks = new List<Transform>();
                foreach (Part p in s.Parts)
                {
                    if (p == null) continue;
                    Draw(p);
                    Transform l = Looks(p);
                    // A model's scale is recorded only the first time it is met, so a half-grown
                    // scale is never taken as the original.
                    if (l != null && !sized.ContainsKey(l))
                    {
                        sized[l] = l.localScale;
                        looks.Add(l);
                    }
                    // A 0.6 m box at the part's position, so a part without renderers still moves
                    // the framing.
                    Bounds b = new Bounds(p.transform.position, Vector3.one * 0.6f);
                    foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
                        if (r != null && r.enabled && OwnerOf(r.transform) == p
                            && !(r is ParticleSystemRenderer)) b.Encapsulate(r.bounds);
                    // The framing grows with each step to hold everything shown so far.
                    if (!any) { shown = b; any = true; } else shown.Encapsulate(b);
                }
                try
                {
                    line.message = "<color=#8fd8ff>Building " + builder.Name + "</color>"
                        + "  <color=#a0a0a0>" + (n + 1) + "/" + steps.Count + "</color>  " + s.What;
                    ScreenMessages.PostScreenMessage(line);
                    // The editor's attach sound for each piece, when the steps are long enough to hear it.
                    if (EditorLogic.fetch.attachClip != null && Camera.main != null && each >= 0.12f)
                        AudioSource.PlayClipAtPoint(EditorLogic.fetch.attachClip,
                            Camera.main.transform.position, GameSettings.UI_VOLUME * 0.7f);
                }
                catch (Exception) { }

                float began = Time.realtimeSinceStartup;
                while (true)
                {
                    float v = Time.realtimeSinceStartup - began;
                    // Keeps Watch from taking the show down while it plays.
                    touched = Time.realtimeSinceStartup;
                    float u = Mathf.Clamp01(v / grow);
                    // Scale starts at 0.35, overshoots to about 1.09 near three quarters of the
                    // growth, and is exactly 1 once u reaches 1.
                    float pop = 1f + 0.18f * Mathf.Sin(u * Mathf.PI) - (1f - u) * (1f - u) * 0.65f;
                    foreach (Transform l in looks)
                        if (l != null) l.localScale = sized[l] * pop;
                    // Progress through the whole show, from 0 to 1, which drives the camera's
                    // turn.
                    try { Aim(shown, ref heading0, (n + Mathf.Clamp01(v / each)) / steps.Count); }
                    catch (Exception) { }
                    // grow is at most 0.8 of a step, so the model is at full size before this
                    // breaks.
                    if (v >= each) break;
                    yield return null;
                }
                // Put back exactly and forgotten, so Restore leaves it alone.
                foreach (Transform l in looks)
                    if (l != null) { l.localScale = sized[l]; sized.Remove(l); }
            }
            playing = false;
            // Also shows whatever a break out of the loop left hidden.
            Restore();
            try { ScreenMessages.RemoveMessage(line); } catch (Exception) { }
        }

        // The editor's own camera (orbit, zoom) turned towards what has just gone on,
        // sliding over rather than cutting: the larger the craft the further back it ends up.
        private static void Aim(Bounds shown, ref float heading0, float done)
        {
            float targetHeight = shown.center.y;
            // Largest side × 1.35 + 4, between 5 and 70: a 20 m tall craft is viewed from 31 m.
            float targetDistance = Mathf.Clamp(
                Mathf.Max(shown.size.y, Mathf.Max(shown.size.x, shown.size.z)) * 1.35f + 4f, 5f, 70f);
            // Snaps at the start of a show instead of sliding over from the last one.
            if (float.IsNaN(atHeight) || done <= 0f) { atHeight = targetHeight; atDistance = targetDistance; }
            // Easing that does not depend on frame rate: at 60 frames a second each frame closes
            // about 9.5% of the gap.
            float t = 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime);
            atHeight = Mathf.Lerp(atHeight, targetHeight, t);
            atDistance = Mathf.Lerp(atDistance, targetDistance, t);
            Vector3 focus = new Vector3(shown.center.x, atHeight, shown.center.z);
            VABCamera vab = UnityEngine.Object.FindObjectOfType<VABCamera>();
            if (vab != null && vab.isActiveAndEnabled)
            {
                // The heading is taken once per show, so the turn starts from where the player
                // left the camera.
                if (float.IsNaN(heading0)) heading0 = vab.camHdg;
                // The camera's limit is only ever raised, to 1 m past the distance wanted.
                vab.maxDistance = Mathf.Max(vab.maxDistance, atDistance + 1f);
                vab.camHdg = heading0 + done * 1.2f; // a turn while it builds
                vab.scrollHeight = atHeight;
                vab.PlaceCamera(focus, atDistance);
                return;
            }
            // The hangar camera is tried only when no active VAB camera is found.
            SPHCamera sph = UnityEngine.Object.FindObjectOfType<SPHCamera>();
            if (sph != null && sph.isActiveAndEnabled)
            {
                if (float.IsNaN(heading0)) heading0 = sph.camHdg;
                sph.maxDistance = Mathf.Max(sph.maxDistance, atDistance + 1f);
                sph.camHdg = heading0 + done * 1.2f;
                sph.scrollHeight = atHeight;
                sph.PlaceCamera(focus, atDistance);
            }
        }
    }
}
