/*
 * Steers an engaged aircraft hold toward a latitude and longitude: each tick it points the hold's
 * heading at the target, reports progress, and finishes on arrival within Radius or once a close
 * pass is behind it. It fails if the hold is off or the vessel is landed or splashed.
 */
using System;

namespace AIBridge.Pilot
{
    /// <summary>
    /// An aircraft flying to a point: the hold's heading is kept on the bearing to it until it
    /// arrives or has passed it.
    /// </summary>
    public sealed class FlyToProgram : Program
    {
        public double TargetLat, TargetLon;
        /// <summary>Within this distance of the named point counts as arrival.</summary>
        public double Radius = 1500;
        public string Label = "the target";
        /// <summary>
        /// Starts at MaxValue so the first tick's distance becomes the closest pass; after that it
        /// only shrinks.
        /// </summary>
        double closest = double.MaxValue;

        public override string Name => "fly to " + Label;

        public override void Tick(Autopilot ap, Vessel v)
        {
            if (!ap.Plane.Enabled) { Fail("the aircraft hold was switched off"); return; }
            if (v.LandedOrSplashed) { Fail("the aircraft is on the ground"); return; }
            double distance = Api.SurfaceApi.GroundDistance(v.mainBody, v.latitude, v.longitude, TargetLat, TargetLon);
            ap.Plane.Heading = Api.SurfaceApi.Bearing(v.latitude, v.longitude, TargetLat, TargetLon);
            Phase = Math.Round(distance / 1000, 1).ToString() + " km to go, " + Math.Round(v.altitude).ToString() + " m, "
                + Math.Round(Aero.Airspeed(v)).ToString() + " m/s airspeed";
            if (distance < closest) closest = distance;
            // Example: closest 2000 m, Radius 1500, now 2450 m; that is more than 2000 + 400, so
            // it finishes as passed. A pass no nearer than 6 km never ends this way.
            if (distance <= Radius || (closest < 6000 && distance > closest + 400))
                Finish("reached " + Label + " (passed " + Math.Round(closest).ToString() + " m from it); " + ap.Plane.Describe());
        }

        public override JObj Detail()
        {
            // Reads the active vessel, not the one passed to Tick, and returns null when there is
            // none.
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return null;
            JObj o = new JObj();
            o.Add("distance_m", Math.Round(Api.SurfaceApi.GroundDistance(v.mainBody, v.latitude, v.longitude, TargetLat, TargetLon)));
            o.Add("altitude_m", Math.Round(v.altitude));
            o.Add("speed", Math.Round(Aero.Airspeed(v), 1));
            o.Add("ground_speed", Math.Round(v.srfSpeed, 1));
            return o;
        }
    }
}
