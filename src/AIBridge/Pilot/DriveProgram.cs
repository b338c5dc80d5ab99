using System;
using AIBridge.Api;
using UnityEngine;

namespace AIBridge.Pilot
{
    /// <summary>Drives a rover over the ground to a spot and stops there: steered along the
    /// bearing to the spot, held at the asked speed with the wheel throttle, slowed near the
    /// spot and stopped on the brakes.</summary>
    public sealed class DriveProgram : Program
    {
        public double TargetLat, TargetLon;
        public string Label;
        public double Speed = 8;
        public double StopDistance = 5;

        readonly GroundSteering steering = new GroundSteering();
        double offGroundSince = -1, stuckSince = -1;
        double distance = double.NaN;

        // Slowing down for the spot at this rate, m/s², so that the brakes have little left to do.
        const double Easing = 0.8;

        public override string Name { get { return "drive"; } }

        public override void Tick(Autopilot ap, Vessel v)
        {
            double now = Planetarium.GetUniversalTime();
            // A bump can lift the wheels for a moment; a rover still off the ground after a
            // few seconds has left it.
            if (!v.Landed)
            {
                if (offGroundSince < 0) offGroundSince = now;
                else if (now - offGroundSince > 3) { Stop(ap, v); Fail("no longer on the ground (" + v.situation + ")"); }
                return;
            }
            offGroundSince = -1;

            distance = SurfaceApi.GroundDistance(v.mainBody, v.latitude, v.longitude, TargetLat, TargetLon);
            // Stays in this branch, braking each tick, and finishes only once it is below 0.3 m/s.
            if (distance <= StopDistance)
            {
                Phase = "stopping, " + Math.Round(distance) + " m from " + Label;
                Stop(ap, v);
                if (v.srfSpeed < 0.3)
                    Finish("stopped " + Math.Round(distance, 1) + " m from " + Label);
                return;
            }

            double bearing = SurfaceApi.Bearing(v.latitude, v.longitude, TargetLat, TargetLon);
            steering.Apply(ap, v, bearing);
            // Speed that can still slow at Easing to the stop circle: 40 m short of it gives
            // sqrt(2 × 0.8 × 40) + 0.5 = 8.5 m/s, then Speed caps it.
            double want = Math.Min(Speed, Math.Sqrt(2 * Easing * (distance - StopDistance)) + 0.5);
            // Slower into a turn: the wheels hold less sideways than forwards.
            if (Math.Abs(steering.Error) > 30) want = Math.Min(want, 3);
            double speed = v.srfSpeed;
            // Gain 0.5: 2 m/s below the wanted speed gives full throttle, and above it gives
            // negative throttle.
            ap.WheelThrottle = (float)OrbitMath.Clamp((want - speed) * 0.5, -1, 1);
            // Brakes only when more than 2 m/s too fast, so the throttle alone handles small
            // overshoots.
            v.ActionGroups.SetGroup(KSPActionGroup.Brakes, speed > want + 2);
            Phase = "driving to " + Label + ", " + Math.Round(distance) + " m, " + Math.Round(speed, 1) + " m/s";

            // Full throttle and no way forward for long enough: stuck.
            if (speed < 0.2 && ap.WheelThrottle > 0.5f)
            {
                if (stuckSince < 0) stuckSince = now;
                else if (now - stuckSince > 15) { Stop(ap, v); Fail("stuck " + Math.Round(distance) + " m from " + Label); }
            }
            else stuckSince = -1;
        }

        void Stop(Autopilot ap, Vessel v)
        {
            ap.WheelThrottle = 0;
            ap.WheelSteer = 0;
            ap.YawOverride = null;
            v.ActionGroups.SetGroup(KSPActionGroup.Brakes, true);
        }

        public override JObj Detail()
        {
            return new JObj().Add("target", Label).Add("distance_m", Math.Round(distance, 1)).Add("speed", Speed);
        }

        public override void OnEnd(Autopilot ap)
        {
            ap.WheelThrottle = null;
            ap.WheelSteer = null;
            ap.YawOverride = null;
        }
    }
}
