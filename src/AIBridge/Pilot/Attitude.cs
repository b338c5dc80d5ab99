using UnityEngine;

namespace AIBridge.Pilot
{
    public enum AttitudeMode
    {
        /// <summary>
        /// Off stays first, so default(AttitudeMode) and any unset field read as Off.
        /// </summary>
        Off,
        Prograde,
        Retrograde,
        Normal,
        AntiNormal,
        RadialOut,
        RadialIn,
        SurfacePrograde,
        SurfaceRetrograde,
        Up, // directly away from the body's center
        Target,
        AntiTarget,
        TargetPrograde,
        TargetRetrograde,
        Maneuver,        // the selected maneuver node's burn vector
        PitchHeading,   // a surface pitch and compass heading, every frame
        Fixed,          // a frame held exactly
    }
}
