using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AIBridge.Pilot
{
    // Walking, flying and climbing for one kerbal on EVA, through the kerbal's own state machine.
    // Each physics tick the running program sets a walk target, a jetpack direction and a ladder
    // direction. The control wraps the kerbal's states so that those values feed its normal
    // behaviours.
    public sealed class EvaControl
    {
        /// <summary>
        /// Private members found by name. Each field is null if the kerbal type has no such member,
        /// and every use checks for that.
        /// </summary>
        static readonly BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        static readonly FieldInfo packField = typeof(KerbalEVA).GetField("packTgtRPos", hidden);
        static readonly FieldInfo ladderField = typeof(KerbalEVA).GetField("ladderTgtRPos", hidden);
        static readonly FieldInfo airlockField = typeof(KerbalEVA).GetField("currentAirlockPart", hidden);
        static readonly FieldInfo ladderTriggers = typeof(KerbalEVA).GetField("currentLadderTriggers", hidden);

        public readonly KerbalEVA Eva;

        // Set each tick by the running walk/fly program (null = nothing)
        public Vector3d? WalkTarget;
        public Vector3d Jet;       // world direction at full power (zero = off)
        public int Climb;          // +1 up, -1 down, 0 stop

        /// <summary>
        /// Only one kerbal is controlled at a time.
        /// </summary>
        static EvaControl current;
        readonly Dictionary<KFSMState, KFSMCallback> originals = new Dictionary<KFSMState, KFSMCallback>();

        EvaControl(KerbalEVA eva) { Eva = eva; }

        public static EvaControl For(KerbalEVA eva)
        {
            // For the same kerbal, For returns the existing control. A different kerbal first gets
            // the old kerbal's callbacks restored.
            if (current != null && current.Eva == eva) return current;
            if (current != null) current.Remove();
            current = new EvaControl(eva);
            current.Install();
            return current;
        }

        // Restore the kerbal's own behaviour
        public static void ReleaseAll()
        {
            if (current != null) current.Remove();
            current = null;
        }

        // Wrap the fixed-update callback of every public state, so the input is injected before
        // the state does its work each physics tick.
        void Install()
        {
            // Only public instance fields of type KFSMState are wrapped.
            foreach (System.Reflection.FieldInfo field in typeof(KerbalEVA).GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (field.FieldType != typeof(KFSMState)) continue;
                KFSMState state = field.GetValue(Eva) as KFSMState;
                // Two fields can share one state. The dictionary makes sure it is wrapped only
                // once.
                if (state == null || originals.ContainsKey(state)) continue;
                KFSMCallback original = state.OnFixedUpdate;
                originals[state] = original;
                // Inject runs before the original callback, so the state's own update sees this
                // tick's input.
                state.OnFixedUpdate = delegate
                {
                    Inject();
                    if (original != null) original();
                };
            }
        }

        void Remove()
        {
            // Puts back each original callback, then clears the inputs.
            foreach (KeyValuePair<KFSMState, KFSMCallback> kv in originals) kv.Key.OnFixedUpdate = kv.Value;
            originals.Clear();
            Stop();
        }

        public void Stop() { WalkTarget = null; Jet = Vector3d.zero; Climb = 0; }

        void Inject()
        {
            if (Eva == null) return;
            // Errors are swallowed, so a failed reflection write cannot stop the kerbal's own
            // update.
            try
            {
                if (WalkTarget.HasValue) Eva.SetWaypoint(WalkTarget.Value);
                // Only the direction is written. EvaProgram pulses Jet on and off to set the
                // average thrust.
                if (Jet.sqrMagnitude > 1e-6 && packField != null) packField.SetValue(Eva, (Vector3)Jet.normalized);
                if (Climb != 0 && ladderField != null)
                    ladderField.SetValue(Eva, (Vector3)(Eva.transform.up * Climb));
            }
            catch { }
        }

        public Part HatchInReach
        {
            get { return airlockField != null ? airlockField.GetValue(Eva) as Part : null; }
        }

        public bool LadderInReach
        {
            get
            {
                List<Collider> list = ladderTriggers != null ? ladderTriggers.GetValue(Eva) as List<Collider> : null;
                return list != null && list.Count > 0;
            }
        }

        /// <summary>
        /// "starting" until the state machine has started.
        /// </summary>
        public string State { get { return Eva.fsm != null && Eva.fsm.Started ? Eva.fsm.currentStateName : "starting"; } }

        public bool In(params KFSMState[] states)
        {
            // States are compared by reference with the current state.
            foreach (KFSMState st in states) if (Eva.fsm.CurrentState == st) return true;
            return false;
        }

        // True while the kerbal is on its feet (or swimming) and free to start heading somewhere
        public bool OnGroundAndReady
        {
            get
            {
                return In(Eva.st_idle_gr, Eva.st_idle_b_gr, Eva.st_walk_acd, Eva.st_walk_fps,
                    Eva.st_run_acd, Eva.st_run_fps, Eva.st_bound_gr_acd, Eva.st_bound_gr_fps,
                    Eva.st_bound_fl, Eva.st_swim_idle, Eva.st_swim_fwd, Eva.st_heading_acquire,
                    Eva.st_land);
            }
        }
    }
}
