using System;
using System.Reflection;

namespace AIBridge.Api
{
    // The weather, read from the Natural Weather mod when it is installed; without it the air is still.
    public static class WeatherApi
    {
        // The mod is found once, and again only when its weather assembly is no longer loaded.
        static System.Reflection.Assembly seenIn;
        static MethodInfo report, brief, wind;

        public static void Register(BridgeHost h)
        {
            Rpc.Sync("weather",
                "The weather where the craft is (or at the space centre), from the Natural Weather mod if it is installed: the sky, rain or snow, storms, fog, " +
                "dust, how far one can see, the clouds in layers, the wind at 10 m and aloft, the gusts, the wind on the craft this moment and its airspeed, and " +
                "the launch go / no go for the pad with its rules and a three-hour forecast. Without that mod the air is still.",
                delegate (Args a) { return Report(); }
            ).AlwaysAllowed = true;
        }

        // The Natural Weather assembly, or not - looked up again whenever the one seen before has gone.
        static void Find()
        {
            var all = System.AppDomain.CurrentDomain.GetAssemblies();
            // Reused only while that same assembly is still loaded and Report was found; if it
            // lacked Report, the search runs again on every call.
            if (seenIn != null && System.Array.IndexOf(all, seenIn) >= 0 && report != null) return;

            // Cleared first so methods from an assembly no longer loaded are never reused, and all
            // stay null when no match turns up.
            wind = null;
            brief = null;
            report = null;
            seenIn = null;

            // Walked from the end, so the last listed assembly that has the type wins.
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Type t;
                // Some assemblies throw on type lookup; they are skipped rather than ending the
                // search.
                try { t = all[i].GetType("NaturalWeather.Bridge"); }
                catch (Exception) { continue; }
                if (t == null) continue;

                report = t.GetMethod("Report", BindingFlags.Static | BindingFlags.Public);
                brief = t.GetMethod("Brief", BindingFlags.Static | BindingFlags.Public);
                wind = t.GetMethod("Wind", BindingFlags.Static | BindingFlags.Public);
                seenIn = all[i];
                // The first match ends the search even when Brief or Wind is absent; each method
                // is null-checked where it is used.
                return;
            }
        }

        static object Report()
        {
            Find();
            if (report == null)
                return new JObj()
                    .Add("installed", false)
                    .Add("note", "No weather mod (Natural Weather) is installed: the air is still and the sky clear, as the game has it.");
            try { return report.Invoke(null, new object[] { FlightGlobals.ActiveVessel }); }
            catch (Exception e) { return new JObj().Add("installed", true).Add("error", (e.InnerException ?? e).Message); }
        }

        // The mod's one-line summary of the weather, or null without the mod.
        public static string Brief()
        {
            Find();
            if (brief == null) return null;
            try { return brief.Invoke(null, null) as string; }
            catch (Exception) { return null; }
        }

        // The wind on a vessel this moment: the mod's, at the vessel's position - or nothing without the
        // mod, where the air is still.
        public static Vector3d WindOn(Vessel v)
        {
            Find();
            if (wind == null || v == null) return Vector3d.zero;
            // A return value that is not a Vector3d fails the unboxing cast and falls back to
            // still air.
            try { return (Vector3d)wind.Invoke(null, new object[] { v }); }
            catch (Exception) { return Vector3d.zero; }
        }
    }
}
