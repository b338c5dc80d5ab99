using System;
using System.Collections;

namespace AIBridge
{
    /// <summary>
    /// When a vessel is safe to read or drive.
    /// </summary>
    public static class SceneWatch
    {
        static bool loading;
        static Listener listener;

        public static void Hook()
        {
            // A second hook would register the handlers twice; Unhook clears the listener so
            // hooking again works.
            if (listener != null) return;
            listener = new Listener();
            GameEvents.onGameSceneLoadRequested.Add(listener.OnLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Add(listener.OnLoaded);
        }

        public static void Unhook()
        {
            if (listener == null) return;
            GameEvents.onGameSceneLoadRequested.Remove(listener.OnLoadRequested);
            GameEvents.onLevelWasLoadedGUIReady.Remove(listener.OnLoaded);
            listener = null;
        }

        // The general load overlay comes up whatever is loading, with a camera of its own, while the
        // previous scene may still be there underneath.
        static LoadingBufferMask mask;
        static bool OverlayShowing
        {
            get
            {
                // Cached once found; while none exists the search runs again on every read.
                if (mask == null) mask = UnityEngine.Object.FindObjectOfType<LoadingBufferMask>();
                return mask != null && mask.camera != null && mask.camera.enabled;
            }
        }

        /// <summary>True from the moment a load is asked for until it has finished.</summary>
        public static bool Loading
        {
            get
            {
                return loading
                    || HighLogic.LoadedScene == GameScenes.LOADING
                    || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER
                    || OverlayShowing;
            }
        }

        /// <summary>True once the scene a script asks after has its vessel.</summary>
        public static bool Ready
        {
            get
            {
                if (Loading) return false;
                switch (HighLogic.LoadedScene)
                {
                    case GameScenes.EDITOR:
                        return EditorLogic.fetch != null && EditorLogic.fetch.ship != null;

                    case GameScenes.FLIGHT:
                        return FlightGlobals.ready && FlightGlobals.ActiveVessel != null;
                }
                return true;
            }
        }

        /// <summary>
        /// Wait for <paramref name="target"/>, then give the scene a few frames to settle.
        /// </summary>
        public static IEnumerator WaitFor(GameScenes target, float timeout)
        {
            float deadline = UnityEngine.Time.realtimeSinceStartup + timeout;
            // Two frames are skipped before checking so a load just asked for can set the loading
            // flag or change scene first.
            yield return null;
            yield return null;
            int settled = 0;
            while (settled < 5)
            {
                // Real time since startup, so the deadline is not stretched by game time scaling
                // or pausing.
                if (UnityEngine.Time.realtimeSinceStartup > deadline)
                    throw new ApiException("Timed out waiting for the " + target + " scene (currently "
                        + HighLogic.LoadedScene + ").");
                // Any frame off the target scene or not ready resets the count, so five
                // consecutive ready frames are needed.
                settled = (HighLogic.LoadedScene == target && Ready) ? settled + 1 : 0;
                yield return null;
            }
        }

        class Listener
        {
            public void OnLoadRequested(GameScenes scene)
            {
                // Set before the dialog close so a failure there cannot leave the load unflagged;
                // any exception from it is ignored.
                loading = true;
                // The flight results window would otherwise stay open behind the loading graphics.
                try
                {
                    if (KSP.UI.Dialogs.FlightResultsDialog.isDisplaying)
                        KSP.UI.Dialogs.FlightResultsDialog.Close();
                }
                catch { }
            }

            public void OnLoaded(GameScenes scene)
            {
                loading = false;
            }
        }
    }
}
