/*
 * Handles three synchronous remote commands about a vessel's surroundings: driving a rover,
 * running the aircraft autopilot, and describing the ground at a point. Each command first turns
 * its arguments into a latitude/longitude Spot on the active vessel's body through Resolve, which
 * in turn uses the spherical helpers Offset, GroundDistance and Bearing. Fly picks an action by
 * mode, then either starts an Autopilot program or changes the shared AircraftHold in place. Drive
 * checks the vessel for motorised wheels before starting a DriveProgram. Terrain reads terrain
 * heights, slope and biome, and casts a ray to find structures standing above the ground. Register
 * must run before anything else, because the cruise branch writes notes through the stored host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AIBridge.Pilot;

namespace AIBridge.Api
{
    public static class SurfaceApi
    {
        /// <summary>
        /// Set by Register and read only by the cruise branch of Fly; it stays null until Register
        /// has run.
        /// </summary>
        private static BridgeHost host;

        public static void Register(BridgeHost h)
        {
            host = h;
            // Of the three commands, only terrain has AlwaysAllowed set to true.
            Rpc.Sync("drive", "Drive a rover over the ground to a spot. params: {lat, lon | target: vessel name | place: runway|launchpad | heading, distance_m, speed, stop_distance_m}", Drive);
            Rpc.Sync("fly", "Aircraft autopilot. params: {mode: takeoff|cruise|goto|land|off, heading, altitude_m, speed, throttle, lat, lon, target, place, runway, approach_speed, glideslope, final_km, rotate_speed, pitch, bank_limit, radius_m, terrain_clearance_m}", Fly);
            Rpc.Sync("terrain", "The ground at a spot: height, slope, biome and what is standing there. params: {lat, lon | target | place | heading, distance_m}", Terrain).AlwaysAllowed = true;
        }

        // ----------------------------------------------------------------
        // A spot on the ground

        public static bool HasSpot(Args a) { return a.Has("lat") || a.Has("lon") || a.Has("target") || a.Has("place") || a.Has("distance_m"); }

        /// <summary>
        /// Label is readable text for replies and notes; Offset leaves it null, and callers that
        /// need it fill it in.
        /// </summary>
        public struct Spot { public double Lat, Lon; public string Label; }

        /// <summary>Resolve "lat/lon", "target" (a landed vessel), "place" (a named spot on the home world) or "heading"+"distance_m" (from the vessel) to a surface point on its body.</summary>
        public static Spot Resolve(Args a, Vessel v)
        {
            // Keys are tested in a fixed order (lat/lon, target, place, distance_m) and the first
            // one present wins, so lat plus target resolves to the coordinates and target is
            // ignored.
            var body = v.mainBody;
            if (a.Has("lat") || a.Has("lon"))
            {
                // A lone lat or lon is rejected. Only latitude is range-checked, because NormLon
                // wraps longitude; 190 becomes -170.
                if (!(a.Has("lat") && a.Has("lon"))) throw new ApiException("Give both lat and lon (degrees; west and south are negative).");
                double lat = a.Num("lat", 0);
                double lon = a.Num("lon", 0);
                if (lat < -90 || lat > 90) throw new ApiException("lat must be between -90 and 90.");
                return new Spot { Lat = lat, Lon = NormLon(lon), Label = "latitude " + Math.Round(lat, 4) + ", longitude " + Math.Round(NormLon(lon), 4) };
            }
            if (a.Has("target"))
            {
                string name = a.Str("target", null);
                // The checks run in this order: the vessel exists, it is not the one being flown,
                // it is on the same body, and it is landed or splashed. An unlanded vessel on
                // another body is therefore reported as being on the wrong body.
                Vessel o = NavApi.FindVessel(name);
                if (o == null) throw new ApiException("No vessel named '" + name + "'. Use vessels to list them.");
                if (o == v) throw new ApiException("That is the vessel being flown.");
                if (o.mainBody != body) throw new ApiException("'" + o.GetDisplayName() + "' is at " + Places.Name(o.mainBody) + ", not " + Places.Name(body) + ".");
                if (!o.LandedOrSplashed) throw new ApiException("'" + o.GetDisplayName() + "' is not on the ground (" + o.situation + ").");
                return new Spot { Lat = o.latitude, Lon = NormLon(o.longitude), Label = o.GetDisplayName() };
            }
            if (a.Has("place"))
            {
                // Spaces become underscores, so "island airfield" is looked up as
                // "island_airfield"; the label turns them back into spaces.
                string place = a.Str("place", null).Trim().Replace(" ", "_");
                if (!body.isHomeWorld) throw new ApiException("Named places exist only on " + Places.Name(FlightGlobals.GetHomeBody()) + ".");
                var named = Places.Named();
                double[] coords;
                if (!named.TryGetValue(place, out coords))
                    throw new ApiException("Unknown place '" + place + "'. Known: " + string.Join(", ", new List<string>(named.Keys).ToArray()) + ".");
                // coords holds latitude then longitude and is used as stored, without NormLon.
                return new Spot { Lat = coords[0], Lon = coords[1], Label = "the " + place.Replace("_", " ") };
            }
            if (a.Has("distance_m"))
            {
                // NaN marks a missing heading so that 0 (north) stays a valid value. A distance of
                // 0 resolves to the vessel's own spot, and a negative distance lands on the
                // opposite bearing.
                double heading = a.Num("heading", double.NaN);
                if (double.IsNaN(heading)) throw new ApiException("distance_m needs a heading (compass degrees, 90 = east).");
                var spot = Offset(body, v.latitude, v.longitude, heading, a.Num("distance_m", 0));
                spot.Label = Math.Round(a.Num("distance_m", 0)) + " m on heading " + Math.Round(heading);
                return spot;
            }
            throw new ApiException("Say where: lat and lon, target (a landed vessel), place (" + string.Join(", ", new List<string>(Places.Named().Keys).ToArray()) + "), or heading with distance_m.");
        }

        /// <summary>
        /// Shifts by whole turns until the value lies in -180..180. 540 becomes 180 and stops
        /// there, so both 180 and -180 can be returned.
        /// </summary>
        public static double NormLon(double lon)
        {
            while (lon > 180) lon -= 360;
            while (lon < -180) lon += 360;
            return lon;
        }

        /// <summary>The point <paramref name="distance"/> metres from (lat, lon) on bearing <paramref name="headingDeg"/>, along the body's surface.</summary>
        public static Spot Offset(CelestialBody body, double latDeg, double lonDeg, double headingDeg, double distance)
        {
            // Great-circle destination formula on a sphere of body.Radius, with d as the angular
            // distance. Example: from (0, 0) on heading 90 with distance = 600000·π/180 ≈ 10472 m
            // on a 600000 m body, d is 1°, lat2 = asin(0) = 0 and lon2 = atan2(sin d, cos d) = 1°.
            double lat1 = latDeg * Math.PI / 180, lon1 = lonDeg * Math.PI / 180, brg = headingDeg * Math.PI / 180;
            double d = distance / body.Radius;
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brg));
            double lon2 = lon1 + Math.Atan2(Math.Sin(brg) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            return new Spot { Lat = lat2 * 180 / Math.PI, Lon = NormLon(lon2 * 180 / Math.PI) };
        }

        /// <summary>Surface distance between two points, metres (angle between the surface normals times the body's radius).</summary>
        public static double GroundDistance(CelestialBody body, double lat1, double lon1, double lat2, double lon2)
        {
            Vector3d u = body.GetRelSurfaceNVector(lat1, lon1);
            Vector3d w = body.GetRelSurfaceNVector(lat2, lon2);
            // Rounding can push the dot product of two unit normals slightly past ±1, and Acos
            // would then return NaN. Normals 90° apart give a dot of 0, and the distance is π/2
            // times the radius.
            double c = OrbitMath.Clamp(Vector3d.Dot(u, w), -1, 1);
            return Math.Acos(c) * body.Radius;
        }

        /// <summary>Bearing from point 1 to point 2, degrees from north (0), normalised 0..360.</summary>
        public static double Bearing(double lat1, double lon1, double lat2, double lon2)
        {
            // Initial great-circle bearing. Adding 360 before the modulo maps atan2's -180..180 to
            // 0..360, so due west comes out as 270 rather than -90.
            double a = lat1 * Math.PI / 180, b = lat2 * Math.PI / 180, dl = (lon2 - lon1) * Math.PI / 180;
            double y = Math.Sin(dl) * Math.Cos(b);
            double x = Math.Cos(a) * Math.Sin(b) - Math.Sin(a) * Math.Cos(b) * Math.Cos(dl);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        // ----------------------------------------------------------------
        // Aircraft

        /// <summary>The vessel's distance from the runway point, measured along the runway's heading.</summary>
        private static double Along(Runway r, Vessel v)
        {
            // Projects the straight-line ground distance onto the runway heading. A vessel 1000 m
            // from the point on bearing 270 with runway heading 90 gives cos(180°)·1000 = -1000,
            // which puts it behind the point.
            double d = GroundDistance(v.mainBody, r.Lat, r.Lon, v.latitude, v.longitude);
            double brg = Bearing(r.Lat, r.Lon, v.latitude, v.longitude);
            return d * Math.Cos((brg - r.Heading) * Math.PI / 180);
        }

        private static Runway ResolveRunway(Args a, Vessel v)
        {
            // An object-valued runway argument takes priority over the named-runway string.
            var custom = a.Obj("runway");
            if (custom != null)
            {
                if (!custom.Has("lat") || !custom.Has("lon") || !custom.Has("heading"))
                    throw new ApiException("A custom runway needs lat, lon (where to touch down) and heading (the direction of landing); altitude_m, length_m and width_m are optional.");
                // The double modulo folds any heading into 0..360; -90 becomes 270.
                var r = new Runway { Name = custom.Str("name", "the strip"), Lat = custom.Num("lat", 0), Lon = NormLon(custom.Num("lon", 0)), Heading = ((custom.Num("heading", 0) % 360) + 360) % 360 };
                // Without altitude_m, the terrain height is used, raised to 0 where it lies below
                // sea level.
                r.Altitude = custom.Has("altitude_m") ? custom.Num("altitude_m", 0) : Math.Max(0, v.mainBody.TerrainAltitude(r.Lat, r.Lon, true));
                r.Length = custom.Num("length_m", 2000);
                r.Width = custom.Num("width_m", 60);
                return r;
            }
            // A missing runway means "ksc". Case, spaces and hyphens are normalised, so "KSC-09"
            // matches "ksc_09".
            string name = (a.Str("runway", null) ?? "ksc").Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_");
            // This check comes before the name lookup, so away from the home world even an unknown
            // name gets this message.
            if (!v.mainBody.isHomeWorld) throw new ApiException("The named runways are on " + Places.Name(FlightGlobals.GetHomeBody()) + ". Elsewhere give runway: {lat, lon, heading, altitude_m}.");
            switch (name)
            {
                case "ksc_09": case "ksc_east": case "09": return Places.Ksc(true);
                case "ksc_27": case "ksc_west": case "27": return Places.Ksc(false);
                // Picks the direction by the vessel's along-track position from the heading-09
                // runway point. With a 2000 m strip, 500 m along picks that end and 1500 m picks
                // the other.
                case "runway": case "ksc": case "space_center": { var r = Places.Ksc(true); return Along(r, v) < r.Length / 2 ? r : Places.Ksc(false); }
                case "island_09": return Places.Island(true);
                case "island_27": return Places.Island(false);
                case "island": case "island_airfield": case "island_runway": { var r = Places.Island(true); return Along(r, v) < r.Length / 2 ? r : Places.Island(false); }
                default: throw new ApiException("Unknown runway '" + name + "'. Use ksc, ksc_09, ksc_27, island, island_09, island_27, or give runway: {lat, lon, heading, altitude_m, length_m}.");
            }
        }

        /// <summary>
        /// Three checks in order: controllable, atmosphere, then wing rating of at least 0.05. The
        /// curve from WingRating is not used.
        /// </summary>
        private static void RequireAircraft(Vessel v)
        {
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable (no crew, no powered probe core, or no signal).");
            if (!v.mainBody.atmosphere) throw new ApiException(Places.Name(v.mainBody) + " has no atmosphere; wings do nothing here.");
            FloatCurve dummy;
            if (Aero.WingRating(v, out dummy) < 0.05) throw new ApiException("This vessel has no wings.");
        }

        private static object Fly(Args a)
        {
            Vessel v = FlightApi.Active();
            Autopilot ap = Autopilot.I;
            // Hyphens and underscores are removed, so "fly-to" becomes "flyto" and "take_off"
            // becomes "takeoff".
            string mode = (a.Str("mode", null) ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "");
            // Status and off are handled before RequireAircraft, so they work on any vessel.
            if (mode == "" || mode == "status") return ap.Status();
            if (mode == "off" || mode == "release") { ap.Release("aircraft autopilot switched off", false); return ap.Status(); }
            RequireAircraft(v);
            // This one hold object is shared: cruise and goto change it in place instead of
            // building a new one.
            var hold = ap.Plane;
            bool onGround = v.LandedOrSplashed;
            switch (mode)
            {
                case "takeoff":
                {
                    // Takeoff needs Landed specifically; splashed gets its own message, separate
                    // from being airborne.
                    if (!v.Landed) throw new ApiException(v.Splashed ? "The aircraft is in the water." : "The aircraft is already flying; use mode cruise, goto or land.");
                    // v.altitude is height above sea level, so the default target is 1000 m above
                    // the current height, and the minimum accepted is 100 m above it.
                    var prog = new TakeoffProgram { TargetAltitude = a.Has("altitude_m") ? a.Num("altitude_m", 0) : v.altitude + 1000 };
                    if (prog.TargetAltitude < v.altitude + 100) throw new ApiException("altitude_m is the height above sea level to climb to; it must be at least 100 m above the runway (" + Math.Round(v.altitude) + " m).");
                    if (a.Has("heading")) prog.HeadingAfter = ((a.Num("heading", 0) % 360) + 360) % 360;
                    if (a.Has("speed")) prog.CruiseSpeed = Math.Max(20, a.Num("speed", 0));
                    if (a.Has("rotate_speed")) prog.RotateSpeed = Math.Max(10, a.Num("rotate_speed", 0));
                    // Pitch defaults to 10 and is clamped to 4..25; speed has a floor of 20 and
                    // rotate_speed a floor of 10.
                    prog.RotatePitch = OrbitMath.Clamp(a.Num("pitch", 10), 4, 25);
                    ap.Start(prog);
                    var s = ap.Status();
                    // A NaN estimate is left out of the reply rather than sent.
                    double lift = Aero.LiftSpeed(v, 10);
                    if (!double.IsNaN(lift)) s.Add("estimated_liftoff_speed", Math.Round(lift));
                    return s;
                }
                case "cruise": case "hold":
                {
                    if (onGround) throw new ApiException("The aircraft is on the ground; use mode takeoff.");
                    // Any running program is dropped first. fresh is read before Engage so the
                    // code can tell whether the hold was off before this call.
                    ap.AbortProgram("replaced by cruise");
                    bool fresh = !hold.Enabled;
                    hold.Engage(v);
                    if (a.Has("heading")) hold.Heading = ((a.Num("heading", 0) % 360) + 360) % 360;
                    else if (fresh) hold.Heading = Aero.Track(v);
                    if (a.Has("altitude_m")) hold.Altitude = a.Num("altitude_m", 0);
                    else if (fresh) hold.Altitude = v.altitude;
                    // These three are reset on every call, fresh or not.
                    hold.VerticalSpeed = null;
                    hold.WingsLevel = false;
                    hold.PitchFloor = null;
                    ApplySpeed(a, hold, fresh);
                    if (a.Has("bank_limit")) hold.BankLimit = OrbitMath.Clamp(a.Num("bank_limit", 0), 5, 60);
                    if (a.Has("terrain_clearance_m")) hold.TerrainClearance = OrbitMath.Clamp(a.Num("terrain_clearance_m", 0), 0, 5000);
                    // Runs after ApplySpeed and on every call, so the floor follows the vessel's
                    // current lift estimate.
                    SetMinSpeed(v, hold);
                    host.Note(hold.Describe());
                    return ap.Status();
                }
                case "goto": case "flyto":
                {
                    if (onGround) throw new ApiException("The aircraft is on the ground; use mode takeoff first.");
                    // Resolving before AbortProgram means a bad destination throws while the
                    // current program keeps running.
                    Spot spot = Resolve(a, v);
                    ap.AbortProgram("replaced by goto");
                    bool fresh = !hold.Enabled;
                    hold.Engage(v);
                    if (a.Has("altitude_m")) hold.Altitude = a.Num("altitude_m", 0);
                    else if (fresh) hold.Altitude = v.altitude;
                    hold.VerticalSpeed = null;
                    hold.WingsLevel = false;
                    hold.PitchFloor = null;
                    ApplySpeed(a, hold, fresh);
                    SetMinSpeed(v, hold);
                    // Radius defaults to 1500 m and is clamped to 200..50000. Goto leaves the
                    // hold's heading untouched.
                    var prog = new FlyToProgram { TargetLat = spot.Lat, TargetLon = spot.Lon, Label = spot.Label, Radius = OrbitMath.Clamp(a.Num("radius_m", 1500), 200, 50000) };
                    ap.Start(prog);
                    var st = ap.Status();
                    double dist = GroundDistance(v.mainBody, v.latitude, v.longitude, spot.Lat, spot.Lon);
                    st.Add("distance_m", Math.Round(dist));
                    st.Add("bearing", Math.Round(Bearing(v.latitude, v.longitude, spot.Lat, spot.Lon)));
                    // ETA is given only above 20 m/s; 30000 m at 150 m/s gives 200 s.
                    if (v.srfSpeed > 20) st.Add("eta_s", Math.Round(dist / v.srfSpeed));
                    return st;
                }
                case "landing": case "land":
                {
                    if (onGround) throw new ApiException("The aircraft is already on the ground.");
                    // The runway is resolved before a program is started, so an unknown runway
                    // changes nothing.
                    Runway strip = ResolveRunway(a, v);
                    // Glideslope defaults to 4, clamped to 2..10. final_km defaults to 8 and is
                    // clamped to 3..30, then converted to metres (8 → 8000).
                    var prog = new RunwayLandProgram { Strip = strip, Glideslope = OrbitMath.Clamp(a.Num("glideslope", 4), 2, 10), FinalDistance = OrbitMath.Clamp(a.Num("final_km", 8), 3, 30) * 1000 };
                    if (a.Has("approach_speed")) prog.ApproachSpeed = Math.Max(15, a.Num("approach_speed", 0));
                    ap.Start(prog);
                    var st = ap.Status();
                    st.Add("runway", new JObj().Add("name", strip.Name).Add("lat", strip.Lat).Add("lon", strip.Lon).Add("heading", strip.Heading).Add("altitude_m", Math.Round(strip.Altitude)).Add("length_m", strip.Length));
                    st.Add("distance_m", Math.Round(GroundDistance(v.mainBody, v.latitude, v.longitude, strip.Lat, strip.Lon)));
                    return st;
                }
                default:
                    throw new ApiException("mode must be takeoff, cruise, goto, land or off.");
            }
        }

        private static void ApplySpeed(Args a, AircraftHold hold, bool fresh)
        {
            // Speed beats throttle. Throttle clears Speed to null and clamps to 0..1. With neither
            // given, a fresh hold gets the default cruise speed at full throttle, and an engaged
            // hold keeps its settings.
            if (a.Has("speed")) { hold.Speed = Math.Max(15, a.Num("speed", 0)); return; }
            if (a.Has("throttle")) { hold.Speed = null; hold.ThrottleSetting = OrbitMath.Clamp(a.Num("throttle", 0), 0, 1); return; }
            if (fresh) { hold.Speed = TakeoffProgram.DefaultCruise(FlightApi.Active()); hold.ThrottleSetting = 1; }
        }

        private static void SetMinSpeed(Vessel v, AircraftHold hold)
        {
            double vs = Aero.LiftSpeed(v, 10);
            // The floor is 5% above the estimated lift speed, so 60 gives 63. It is 0 when no
            // estimate is available.
            hold.MinSpeed = double.IsNaN(vs) ? 0 : 1.05 * vs;
        }

        // ----------------------------------------------------------------
        // Looking at the ground

        private static object Terrain(Args a)
        {
            // A vessel is used only in the flight scene. Without one, the body argument is
            // required.
            Vessel v = HighLogic.LoadedScene == GameScenes.FLIGHT ? FlightGlobals.ActiveVessel : null;
            CelestialBody body;
            Spot spot;
            if (a.Has("body"))
            {
                // With an explicit body, lat and lon are taken as given: lat is not range-checked
                // and no label is set.
                body = Places.Body(a.Str("body", null));
                if (body == null) throw new ApiException("No body named '" + a.Str("body", null) + "'.");
                if (!a.Has("lat") || !a.Has("lon")) throw new ApiException("Give lat and lon.");
                spot = new Spot { Lat = a.Num("lat", 0), Lon = NormLon(a.Num("lon", 0)) };
            }
            else
            {
                if (v == null) throw new ApiException("Give body, lat and lon (no vessel is being flown).");
                body = v.mainBody;
                // With no location keys, the point directly under the vessel is described.
                spot = HasSpot(a) ? Resolve(a, v) : new Spot { Lat = v.latitude, Lon = NormLon(v.longitude), Label = "under the vessel" };
            }
            if (!body.hasSolidSurface) throw new ApiException(Places.Name(body) + " has no solid surface.");
            var o = new JObj();
            o.Add("body", Places.Name(body));
            o.Add("lat", Math.Round(spot.Lat, 5));
            o.Add("lon", Math.Round(spot.Lon, 5));
            double alt = body.TerrainAltitude(spot.Lat, spot.Lon, true);
            o.Add("terrain_altitude_m", Math.Round(alt, 1));
            // On a body with an ocean, a negative terrain height is reported as the depth of sea.
            if (body.ocean && alt < 0) o.Add("water", "under " + Math.Round(-alt) + " m of sea");
            // Slope: finite differences of the terrain height over a ~30 m ring.
            double dLat = 15 / body.Radius * 180 / Math.PI;
            double north = body.TerrainAltitude(spot.Lat + dLat, spot.Lon, true);
            double south = body.TerrainAltitude(spot.Lat - dLat, spot.Lon, true);
            // The longitude step is scaled by 1/cos(lat) so the east-west offset is also about 15
            // m. The 0.05 floor keeps it finite near the poles, past roughly 87°.
            double dLon = dLat / Math.Max(0.05, Math.Cos(spot.Lat * Math.PI / 180));
            double east = body.TerrainAltitude(spot.Lat, spot.Lon + dLon, true);
            double west = body.TerrainAltitude(spot.Lat, spot.Lon - dLon, true);
            // Central differences over 30 m give the gradient. If north is 3 m higher than south
            // and east equals west, the slope is atan(0.1) ≈ 5.7°, which falls in the "sloping"
            // band.
            double slope = Math.Atan(Math.Sqrt(Math.Pow((north - south) / 30, 2) + Math.Pow((east - west) / 30, 2))) * 180 / Math.PI;
            o.Add("slope_deg", Math.Round(slope, 1));
            o.Add("landing", slope < 5 ? "flat" : slope < 12 ? "sloping: fine for wide landers, risky for tall ones" : "steep: a lander is likely to tip or slide");
            // Any exception from the biome lookup is swallowed, and the reply simply has no biome.
            try
            {
                string biome = ScienceUtil.GetExperimentBiome(body, spot.Lat, spot.Lon);
                if (!string.IsNullOrEmpty(biome)) o.Add("biome", ScienceUtil.GetBiomedisplayName(body, biome));
            }
            catch { }
            // Distance and bearing are added only when the vessel is on the same body as the
            // point.
            if (v != null && body == v.mainBody)
            {
                double dist = GroundDistance(body, v.latitude, v.longitude, spot.Lat, spot.Lon);
                o.Add("distance_m", Math.Round(dist));
                // Within 1 m the bearing is left out.
                if (dist > 1) o.Add("bearing", Math.Round(Bearing(v.latitude, v.longitude, spot.Lat, spot.Lon), 1));
                if (dist < 30000)
                {
                    // The ray starts 3000 m above the terrain, or above sea level where the
                    // terrain lies lower. It points at the body's centre and reaches 6000 m,
                    // hitting only the single layer in the 1 << 15 mask.
                    Vector3d p = body.GetWorldSurfacePosition(spot.Lat, spot.Lon, Math.Max(alt, 0) + 3000);
                    Vector3d dir = (body.position - p).normalized;
                    RaycastHit hit;
                    if (Physics.Raycast(p, dir, out hit, 6000f, 1 << 15))
                    {
                        // The hit height is the start height minus the hit distance. With terrain
                        // at 70 m, the start is at 3070 m, and a hit at 2990 m gives 80 m, i.e.
                        // something standing 10 m above the ground.
                        double asl = Math.Max(alt, 0) + 3000 - hit.distance;
                        // Hits within 0.5 m of the terrain height are treated as bare ground and
                        // not reported.
                        if (Math.Abs(asl - alt) > 0.5)
                        {
                            o.Add("surface_altitude_m", Math.Round(asl, 1));
                            string feature = hit.collider.name;
                            // Walks up the parent chain to the first object carrying PQSCity,
                            // PQSCity2 or UpgradeableObject and names that object. If none is
                            // found, the collider's name alone is used.
                            for (Transform t = hit.collider.transform; t != null; t = t.parent)
                                if (t.GetComponent<PQSCity>() != null || t.GetComponent<PQSCity2>() != null || t.GetComponent<Upgradeables.UpgradeableObject>() != null)
                                { feature = t.name + " (" + hit.collider.name + ")"; break; }
                            o.Add("standing_there", feature);
                        }
                    }
                }
            }
            return o;
        }

        // ----------------------------------------------------------------
        // Driving

        private static object Drive(Args a)
        {
            Vessel v = FlightApi.Active();
            if (!v.IsControllable) throw new ApiException("The vessel is not controllable (no crew, no powered probe core, or no signal).");
            if (!v.Landed) throw new ApiException("The vessel is not standing on the ground (" + v.situation + ").");
            int wheels = 0, motors = 0;
            foreach (Part p in v.parts)
            {
                // Parts with a wheel and parts with an enabled motor are counted separately, so
                // gear-only vessels pass the wheel check and fail the motor check.
                if (p.FindModuleImplementing<ModuleWheelBase>() != null) wheels++;
                var m = p.FindModuleImplementing<ModuleWheels.ModuleWheelMotor>();
                if (m != null && m.motorEnabled) motors++;
            }
            if (wheels == 0) throw new ApiException("This vessel has no wheels.");
            if (motors == 0) throw new ApiException("None of this vessel's wheels has a working motor (landing gear cannot drive). Aircraft taxi with the fly program instead.");
            // The destination is resolved only after the vessel checks pass.
            Spot spot = Resolve(a, v);
            double dist = GroundDistance(v.mainBody, v.latitude, v.longitude, spot.Lat, spot.Lon);
            // Speed defaults to 8 m/s, clamped to 1..40. Stop distance defaults to 25 m for a
            // target vessel and 5 m otherwise, clamped to 2..500.
            var prog = new DriveProgram { TargetLat = spot.Lat, TargetLon = spot.Lon, Label = spot.Label, Speed = OrbitMath.Clamp(a.Num("speed", 8), 1, 40), StopDistance = OrbitMath.Clamp(a.Num("stop_distance_m", a.Has("target") ? 25 : 5), 2, 500) };
            Autopilot.I.Start(prog);
            var o = Autopilot.I.Status();
            o.Add("distance_m", Math.Round(dist));
            o.Add("bearing", Math.Round(Bearing(v.latitude, v.longitude, spot.Lat, spot.Lon)));
            // Over 50 km a time estimate is added; 60000 m at 8 m/s is 125 minutes.
            if (dist > 50000) o.Add("note", "That is " + Math.Round(dist / 1000) + " km: at " + prog.Speed + " m/s it takes about " + Math.Round(dist / prog.Speed / 60) + " minutes of real time (physics warp can be set with warp rate 1-3 on gentle ground).");
            return o;
        }
    }
}
