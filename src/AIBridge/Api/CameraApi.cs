/*
 * Handles a single asynchronous "camera" call that moves the current scene's camera, waits a few
 * frames and then reports where things stand. Apply first checks that at least one camera key was
 * given, then picks a path by the loaded scene. In the editor it drives whichever of the VAB or
 * SPH camera is active. In flight it drives the vessel camera, or hands everything to the map path
 * once the map is open. The tracking station goes straight to the map path. Angles arrive in
 * degrees and are stored in radians.
 */
using System;
using System.Collections;

namespace AIBridge.Api
{
    // The camera in the editor, in flight (vessel view or map) and in the tracking station.
    public static class CameraApi
    {
        public static void Register(BridgeHost h)
        {
            Rpc.Async("camera",
                 "Move the camera. params: {view: flight|map, distance, pitch, heading, height, focus, fit}",
                 Camera);
        }

        /// <summary>
        /// Apply runs on the coroutine's first step, and the twelve empty frames give the camera
        /// time to move toward its new settings before Describe reads distances back.
        /// </summary>
        private static IEnumerator Camera(Call c)
        {
            Apply(c.Args);
            for (int i = 0; i < 12; i++) yield return null; // let the camera settle
            c.Result = Describe();
        }

        // Any of them, so one place does them all. false: none of them were asked for.
        public static bool Apply(Args a)
        {
            // The keys here must match what the Apply methods read. A call carrying none of them
            // returns false without touching anything, so it does not throw even outside the three
            // supported scenes.
            bool any = false;
            foreach (string k in new[] { "view", "distance", "pitch", "heading", "height", "focus", "fit" })
                any |= a.Has(k);
            if (!any) return false;
            switch (HighLogic.LoadedScene)
            {
                case GameScenes.EDITOR: ApplyEditor(a); break;
                case GameScenes.FLIGHT: ApplyFlight(a); break;
                case GameScenes.TRACKSTATION: ApplyMap(a); break;
                default: throw new ApiException("The camera can be moved in the editor, in flight and in the tracking station.");
            }
            return true;
        }

        // The editor orbits a focus point at a distance; 'height' and 'fit' move what it
        // orbits (and 'fit' sizes it to the craft for a distance that is not given).
        private static void ApplyEditor(Args a)
        {
            // With no ship or an empty one, the camera orbits (0, 9, 0) at 12. Otherwise the fit
            // distance is the largest extent × 1.25 + 3, clamped to 4–60: a 2×10×3 craft gives 10
            // × 1.25 + 3 = 15.5, while a 50 m tall one gives 65.5, which is clamped to 60.
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            UnityEngine.Vector3 focus = new UnityEngine.Vector3(0, 9, 0);
            float fit = 12f;
            if (ship != null && ship.parts.Count > 0)
            {
                UnityEngine.Vector3 size = ShipConstruction.CalculateCraftSize(ship);
                focus = ShipConstruction.FindCraftCenter(ship, true);
                fit = UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.Max(size.y, UnityEngine.Mathf.Max(size.x, size.z)) * 1.25f + 3f, 4f, 60f);
            }
            // NaN stands for "not given", so a missing pitch or heading leaves the camera's
            // current angle alone.
            float pitch = a.Has("pitch") ? (float)a.Num("pitch") * UnityEngine.Mathf.Deg2Rad : float.NaN;
            float heading = a.Has("heading") ? (float)a.Num("heading") * UnityEngine.Mathf.Deg2Rad : float.NaN;
            // Only fit, distance or height call PlaceCamera. A call with just pitch or heading
            // changes the angles and leaves the focus and distance where they were.
            bool move = a.Bool("fit") || a.Has("distance") || a.Has("height");
            float distance = a.Has("distance") ? (float)a.Num("distance") : fit;
            if (a.Has("height")) focus.y = (float)a.Num("height");

            VABCamera vab = UnityEngine.Object.FindObjectOfType<VABCamera>();
            if (vab != null && vab.isActiveAndEnabled)
            {
                // The maximum is only ever raised, to one more than the distance, so that the
                // requested or fitted distance lies within it. This happens even when nothing is
                // moved, because distance always holds at least the fit value.
                vab.maxDistance = UnityEngine.Mathf.Max(vab.maxDistance, distance + 1f);
                if (!float.IsNaN(pitch)) vab.camPitch = pitch;
                if (!float.IsNaN(heading)) vab.camHdg = heading;
                if (move)
                {
                    vab.scrollHeight = focus.y;
                    vab.PlaceCamera(focus, distance);
                }
                return;
            }
            // The SPH camera is only tried when no active VAB camera was found.
            SPHCamera sph = UnityEngine.Object.FindObjectOfType<SPHCamera>();
            if (sph != null && sph.isActiveAndEnabled)
            {
                sph.maxDistance = UnityEngine.Mathf.Max(sph.maxDistance, distance + 1f);
                if (!float.IsNaN(pitch)) sph.camPitch = pitch;
                if (!float.IsNaN(heading)) sph.camHdg = heading;
                if (move)
                {
                    sph.scrollHeight = focus.y;
                    sph.PlaceCamera(focus, distance);
                }
            }
        }

        // Flight: the vessel camera, or the map when that is open or asked for.
        private static void ApplyFlight(Args a)
        {
            // A missing view becomes an empty string and leaves the map state as it is. Unknown
            // values are also ignored; matching is case-insensitive, and "vessel" counts the same
            // as "flight".
            string view = (a.Str("view", null) ?? "").ToLowerInvariant();
            if (view == "map" && !MapView.MapIsEnabled) MapView.EnterMapView();
            else if (view == "flight" || view == "vessel") { if (MapView.MapIsEnabled) MapView.ExitMapView(); }

            // Once the map is open, whether it already was or was just entered, every other
            // parameter goes to the map camera and the vessel camera is left untouched.
            if (MapView.MapIsEnabled) { ApplyMap(a); return; }
            FlightCamera cam = FlightCamera.fetch;
            if (cam == null) return;
            // Pitch is clamped to the camera's own limits; heading is not clamped.
            if (a.Has("pitch")) cam.camPitch = UnityEngine.Mathf.Clamp(
                (float)a.Num("pitch") * UnityEngine.Mathf.Deg2Rad, cam.minPitch, cam.maxPitch);
            if (a.Has("heading")) cam.camHdg = (float)a.Num("heading") * UnityEngine.Mathf.Deg2Rad;
            // An explicit distance wins over fit. Fit uses the largest vessel extent × 1.6 + 6,
            // capped at 500 rather than at the camera's maximum: for a 3×20×3 vessel that is 20 ×
            // 1.6 + 6 = 38.
            if (a.Has("distance"))
                cam.SetDistanceImmediate(UnityEngine.Mathf.Clamp((float)a.Num("distance"), cam.minDistance, cam.maxDistance));
            else if (a.Bool("fit") && FlightGlobals.ActiveVessel != null)
            {
                UnityEngine.Vector3 ext = FlightGlobals.ActiveVessel.vesselSize;
                cam.SetDistanceImmediate(UnityEngine.Mathf.Clamp(
                    UnityEngine.Mathf.Max(ext.x, UnityEngine.Mathf.Max(ext.y, ext.z)) * 1.6f + 6f,
                    cam.minDistance, 500f));
            }
        }

        private static void ApplyMap(Args a)
        {
            PlanetariumCamera map = PlanetariumCamera.fetch;
            if (map == null) return;
            // A body name is tried first, and "vessel" only when no body matches. An unknown focus
            // throws before any pitch, heading or distance in the same call is applied.
            string focus = a.Str("focus", null);
            if (!string.IsNullOrEmpty(focus))
            {
                CelestialBody b = Places.Body(focus);
                if (b != null) map.SetTarget(b);
                else if (focus.Equals("vessel", StringComparison.OrdinalIgnoreCase)
                         && FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.mapObject != null)
                    map.SetTarget(FlightGlobals.ActiveVessel.mapObject);
                else throw new ApiException("Map focus must be a body name or 'vessel'.");
            }
            if (a.Has("pitch")) map.camPitch = UnityEngine.Mathf.Clamp(
                (float)a.Num("pitch") * UnityEngine.Mathf.Deg2Rad, map.minPitch, map.maxPitch);
            if (a.Has("heading")) map.camHdg = (float)a.Num("heading") * UnityEngine.Mathf.Deg2Rad;
            if (a.Has("distance"))
                map.SetDistance(UnityEngine.Mathf.Clamp((float)a.Num("distance"), map.minDistance, map.maxDistance));
        }

        /// <summary>
        /// Outside flight the reply holds only the scene. In flight the distance is rounded to one
        /// decimal and comes from the map camera when the map is open.
        /// </summary>
        private static JObj Describe()
        {
            JObj o = new JObj().Add("scene", GameApi.SceneName(HighLogic.LoadedScene));
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                o.Add("view", MapView.MapIsEnabled ? "map" : "flight");
                if (MapView.MapIsEnabled && PlanetariumCamera.fetch != null)
                    o.Add("distance", Math.Round((double)PlanetariumCamera.fetch.Distance, 1));
                else if (FlightCamera.fetch != null)
                    o.Add("distance", Math.Round((double)FlightCamera.fetch.Distance, 1));
            }
            return o;
        }
    }
}
