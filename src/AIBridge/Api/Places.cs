using System;

namespace AIBridge.Api
{
    /// <summary>
    /// Bodies and places of the game, named so a command can be written for a person rather than for the game's indices; the positions are
    /// read out of the game's own launch sites where the space center is not the stock one.
    /// </summary>
    public static class Places
    {
        /// <summary>
        /// An empty string stands for a missing body, so a null body never throws here.
        /// </summary>
        public static string Name(CelestialBody b)
        {
            return b == null ? "" : b.displayName.LocalizeRemoveGender();
        }

        public static string Spoken(CelestialBody b)
        {
            string n = Name(b);
            // Only these three display names get "the" in front.
            return (n == "Mun" || n == "Moon" || n == "Sun") ? "the " + n : n;
        }

        public static CelestialBody Body(string name)
        {
            if (string.IsNullOrEmpty(name) || FlightGlobals.Bodies == null) return null;
            name = name.Trim();
            // Internal names are tried over all bodies before any display name, so an internal
            // name wins over another body's display name. Within each pass the first match is
            // returned.
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b.bodyName.Equals(name, StringComparison.OrdinalIgnoreCase)) return b;
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (Name(b).Equals(name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        public static string AllNames()
        {
            var names = new System.Collections.Generic.List<string>();
            if (FlightGlobals.Bodies != null)
                foreach (CelestialBody b in FlightGlobals.Bodies) names.Add(Name(b));
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// A named facility and spawn point of the space center, read out of the game's own <c>PSystemSetup</c>. False when there is no such
        /// facility in this game.
        /// </summary>
        static bool Facility(string facility, string spawn, out double lat, out double lon, out double alt, out double heading)
        {
            // Every out value is NaN whenever false is returned.
            lat = lon = alt = heading = double.NaN;
            PSystemSetup set = PSystemSetup.Instance;
            if (set == null || set.SpaceCenterFacilityLaunchSites == null) return false;
            foreach (PSystemSetup.SpaceCenterFacility f in set.SpaceCenterFacilityLaunchSites)
            {
                if (f == null || f.name != facility || f.spawnPoints == null || f.hostBody == null) continue;
                foreach (PSystemSetup.SpaceCenterFacility.SpawnPoint s in f.spawnPoints)
                {
                    if (s == null || s.name != spawn) continue;
                    if (!s.latlonaltSet) s.SetSpawnPointLatLonAlt();
                    // If a spawn point still has no position after being asked to compute one, the
                    // whole lookup fails. Later facilities are not tried.
                    if (!s.latlonaltSet) return false;
                    lat = s.latitude; lon = s.longitude; alt = s.altitude;
                    heading = Heading(f.hostBody, s.GetSpawnPointTransform());
                    return true;
                }
            }
            return false;
        }

        static bool Site(string name, out double lat, out double lon, out double alt)
        {
            lat = lon = alt = double.NaN;
            PSystemSetup set = PSystemSetup.Instance;
            if (set == null || set.LaunchSites == null) return false;
            foreach (LaunchSite s in set.LaunchSites)
            {
                // Only the first spawn point of a launch site is used, and no heading is read.
                if (s == null || s.name != name || s.spawnPoints == null || s.spawnPoints.Length == 0) continue;
                LaunchSite.SpawnPoint sp = s.spawnPoints[0];
                if (!sp.latlonaltSet) sp.SetSpawnPointLatLonAlt();
                if (!sp.latlonaltSet) return false;
                lat = sp.latitude; lon = sp.longitude; alt = sp.altitude;
                return true;
            }
            return false;
        }

        /// <summary>The way a vessel's nose points at its spawn point, compass degrees from north.</summary>
        static double Heading(CelestialBody body, UnityEngine.Transform t)
        {
            if (body == null || t == null) return double.NaN;
            Vector3d up = ((Vector3d)t.position - body.position).normalized;
            Vector3d north = Vector3d.Cross(up, (Vector3d)body.transform.up).normalized;
            Vector3d east = Vector3d.Cross(north, up);
            Vector3d f = (Vector3d)t.forward;
            // Adding 360 before the remainder keeps the result in [0, 360).
            return (System.Math.Atan2(Vector3d.Dot(f, north), Vector3d.Dot(f, east)) * 180 / System.Math.PI + 360) % 360;
        }

        /// <summary>Whether the game as it is still has the stock space center where it is.</summary>
        static bool StockCentre()
        {
            CelestialBody homeBody = FlightGlobals.GetHomeBody();
            // A home body whose radius is more than 1 m from 600 km is never treated as stock, so
            // the fixed coordinates below are used only on that body.
            if (homeBody == null || System.Math.Abs(homeBody.Radius - 600000) > 1) return false;
            double lat, lon, alt, hd;
            // If the game gives no LaunchPad facility, the centre still counts as stock once the
            // home body's radius matches. Only a pad found more than 0.01° from StockPad makes it
            // non-stock.
            if (!Facility("LaunchPad", "LaunchPad", out lat, out lon, out alt, out hd)) return true;
            return System.Math.Abs(lat - StockPad[0]) < 0.01 && System.Math.Abs(lon - StockPad[1]) < 0.01;
        }

        static readonly double[] StockPad = { -0.0972, -74.5577 };

        /// <summary>The launch pad, wherever the game keeps it: where the vessel is launched from.</summary>
        public static bool Pad(out double lat, out double lon)
        {
            if (StockCentre()) { lat = StockPad[0]; lon = StockPad[1]; return true; }
            double alt, hd;
            return Facility("LaunchPad", "LaunchPad", out lat, out lon, out alt, out hd);
        }

        /// <summary>
        /// The space center's runway, one end or the other: the stock values on the stock space center, otherwise read out of the game's
        /// own runway spawn points. Refused when the game has no such runway.
        /// </summary>
        /// <param name="eastbound">True for the end a vessel pointed east starts from.</param>
        public static AIBridge.Pilot.Runway Ksc(bool eastbound)
        {
            if (StockCentre())
                return eastbound
                    ? new AIBridge.Pilot.Runway { Name = "KSC runway 09", Lat = -0.0486, Lon = -74.7244, Heading = 90.4, Altitude = 68.5, Length = 2450, Width = 60 }
                    : new AIBridge.Pilot.Runway { Name = "KSC runway 27", Lat = -0.0502, Lon = -74.4905, Heading = 270.4, Altitude = 68.5, Length = 2450, Width = 60 };
            double elat, elon, elev, ehd, wlat, wlon, welev, whd;
            if (Facility("Runway", "Runway", out elat, out elon, out elev, out ehd)
                && Facility("Runway", "Runway27", out wlat, out wlon, out welev, out whd))
            {
                // Without stock values, the length is the ground distance between the two spawn
                // points, and both ends share their mean altitude.
                double length = SurfaceApi.GroundDistance(FlightGlobals.GetHomeBody(), elat, elon, wlat, wlon);
                double altitude = (elev + welev) / 2;
                // A NaN heading from Heading falls back to the bearing from this end toward the
                // other.
                if (double.IsNaN(ehd)) ehd = SurfaceApi.Bearing(elat, elon, wlat, wlon);
                if (double.IsNaN(whd)) whd = SurfaceApi.Bearing(wlat, wlon, elat, elon);
                return eastbound
                    ? new AIBridge.Pilot.Runway { Name = "KSC runway " + Number(ehd), Lat = elat, Lon = elon, Heading = ehd, Altitude = altitude, Length = length, Width = 60 }
                    : new AIBridge.Pilot.Runway { Name = "KSC runway " + Number(whd), Lat = wlat, Lon = wlon, Heading = whd, Altitude = altitude, Length = length, Width = 60 };
            }
            throw new ApiException("The game gives no runway here: give runway: {lat, lon, heading, altitude_m}.");
        }

        /// <summary>The stock space center's island airfield, or a refusal with a reason rather than flying to a made-up one.</summary>
        public static AIBridge.Pilot.Runway Island(bool eastbound)
        {
            bool stock = StockCentre();
            double lat, lon, alt;
            if (Site("Island_Airfield", out lat, out lon, out alt))
                stock = stock && Math.Abs(lat - -1.54) < 0.05 && Math.Abs(lon - -71.91) < 0.05;
            if (!stock)
                throw new ApiException(
                    "There is no island airfield in this game (the space centre or its worlds were changed by a planet pack).");
            return eastbound
                ? new AIBridge.Pilot.Runway { Name = "Island airfield 09", Lat = -1.5175, Lon = -71.965, Heading = 90.1, Altitude = 133, Length = 1150, Width = 60 }
                : new AIBridge.Pilot.Runway { Name = "Island airfield 27", Lat = -1.5177, Lon = -71.855, Heading = 270.1, Altitude = 133, Length = 1150, Width = 60 };
        }

        /// <summary>The runway designation a heading names, as a pilot reads it.</summary>
        static string Number(double heading)
        {
            // Rounds to tens of degrees and wraps 360 to 0, which then reads as 36. For example,
            // 90.4 gives "09", 270.4 gives "27" and 358 gives "36".
            int n = (int)Math.Round(heading / 10) % 36;
            return (n == 0 ? 36 : n).ToString("00");
        }

        /// <summary>
        /// Every place a command can name, by the name a person gives it: the launch pad and the runways, where the game has them.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, double[]> Named()
        {
            // Keys match without regard to case, and "ksc" is the same point as "launchpad".
            var p = new System.Collections.Generic.Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            double lat, lon;
            if (Pad(out lat, out lon)) { p["launchpad"] = new[] { lat, lon }; p["ksc"] = new[] { lat, lon }; }
            try
            {
                AIBridge.Pilot.Runway e = Ksc(true), w = Ksc(false);
                // The plain "runway" entry is the midpoint, taken as the mean of both ends'
                // latitudes and longitudes.
                p["runway"] = new[] { (e.Lat + w.Lat) / 2, (e.Lon + w.Lon) / 2 };
                // The eastbound end is the west one, so runway_west holds the 09 threshold and
                // runway_east the 27 one.
                p["runway_west"] = new[] { e.Lat, e.Lon };
                p["runway_east"] = new[] { w.Lat, w.Lon };
            }
            catch (ApiException) { }  // no runway here, so none is offered
            try
            {
                AIBridge.Pilot.Runway ie = Island(true), iw = Island(false);
                p["island_runway"] = new[] { (ie.Lat + iw.Lat) / 2, (ie.Lon + iw.Lon) / 2 };
            }
            catch (ApiException) { }
            return p;
        }
    }
}
