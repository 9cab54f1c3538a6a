using RoR2.UI;
using UnityEngine;

namespace WarlockMod
{
    /// <summary>
    /// Gives every active Eldritch skin tooltip in the loadout the mastery requirement as its body.
    /// </summary>
    public sealed class WarlockSkinTooltip : MonoBehaviour
    {
        private static GameObject instance;

        /// <summary>
        /// One hidden object survives scene loads; a second Install keeps the first.
        /// </summary>
        internal static void Install()
        {
            if (instance) return;
            instance = new GameObject("WarlockSkinTooltip") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(instance);
            instance.AddComponent<WarlockSkinTooltip>();
        }

        internal static void Shutdown()
        {
            if (instance) Destroy(instance);
            instance = null;
        }

        private void LateUpdate()
        {
            foreach (TooltipProvider tooltip in FindObjectsOfType<TooltipProvider>())
                if (tooltip.titleToken == "WARLOCK_SKIN_GREEN") tooltip.bodyToken = "WARLOCK_MASTERY";
        }
    }
}
