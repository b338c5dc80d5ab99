/*
 * Creates the single BridgeHost object as soon as the game starts, unless one already exists.
 */
using UnityEngine;

namespace AIBridge
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class AIBridgeBootstrap : MonoBehaviour
    {
        void Awake()
        {
            // BridgeHost.Awake sets Instance, so this check stops a second host from being made.
            if (BridgeHost.Instance == null)
            {
                var obj = new GameObject("AIBridge");
                obj.AddComponent<BridgeHost>();
            }
        }
    }
}
