/*
 * Deploys, retracts and reads landing gear across all of a vessel's parts by toggling each wheel
 * deployment module's state machine directly, alongside the Gear action group.
 */
namespace AIBridge.Pilot
{
    // Landing gear is driven by a ModuleWheelDeployment FSM, not ModuleAnimateGeneric.
    public static class Gear
    {
        /// <summary>
        /// Sets the Gear action group, then toggles each deployment module whose FSM has started;
        /// returns how many were toggled, 0 when none qualify.
        /// </summary>
        public static int Set(Vessel v, bool down)
        {
            int n = 0;
            v.ActionGroups.SetGroup(KSPActionGroup.Gear, down);
            foreach (Part p in v.parts)
            {
                foreach (PartModule m in p.Modules)
                {
                    var w = m as ModuleWheels.ModuleWheelDeployment;
                    if (w != null && w.fsm != null && w.fsm.Started)
                    {
                        w.ActionToggle(down ? KSPActionType.Activate : KSPActionType.Deactivate);
                        n++;
                    }
                }
            }
            return n;
        }

        public static bool IsDown(Vessel v)
        {
            foreach (Part p in v.parts)
            {
                foreach (PartModule m in p.Modules)
                {
                    var w = m as ModuleWheels.ModuleWheelDeployment;
                    // Reports down unless a started module is in some state other than deployed,
                    // so a vessel with no such modules reports true.
                    if (w != null && w.fsm != null && w.fsm.Started && w.fsm.CurrentState != w.st_deployed) return false;
                }
            }
            return true;
        }
    }
}
