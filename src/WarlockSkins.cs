/*
 * Replaces the skin list of each ModelSkinController under a root with two copies of its first
 * skin. The red default needs no unlock, while the green Eldritch copy is gated by the mastery
 * unlockable. Both copies are checked so that every renderer they reference sits under the skin's
 * bake root.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace WarlockMod {
    internal static class WarlockSkins {
        /// <summary>
        /// Both parameter sets are checked, and a missing set is skipped. The first renderer found
        /// outside the root object throws.
        /// </summary>
        private static void ValidateRoot(SkinDef skin) {
            if (!skin.rootObject) throw new System.InvalidOperationException("Skin has no bake root: " + skin.name);
            foreach (var parameters in new[] { skin.skinDefParams, skin.optimizedSkinDefParams }) {
                if (!parameters || parameters.rendererInfos == null) continue;
                foreach (var renderer in parameters.rendererInfos) {
                    if (renderer.renderer && !renderer.renderer.transform.IsChildOf(skin.rootObject.transform))
                        throw new System.InvalidOperationException("Skin renderer is outside its bake root: " + renderer.renderer.name);
                }
            }
        }

        internal static void Configure(GameObject root) {
            foreach (var model in root.GetComponentsInChildren<ModelSkinController>(true)) {
                // Controllers with no skins or a null first skin are left as they are.
                if (model.skins == null || model.skins.Length == 0 || !model.skins[0]) continue;
                var source = model.skins[0];
                // Instantiate creates new SkinDef objects, so renaming and re-tokening them leaves
                // the source def as it was.
                var red = Object.Instantiate(source); red.name = "WarlockRed_" + root.name;
                red.nameToken = "WARLOCK_SKIN_RED"; red.unlockableDef = null;
                var green = Object.Instantiate(source); green.name = "WarlockGreen_" + root.name;
                green.nameToken = "WARLOCK_SKIN_GREEN"; green.unlockableDef = WarlockMastery.Register();
                ValidateRoot(red); ValidateRoot(green);
                // The source skin is dropped from the list, leaving the red copy at index 0 and
                // the green copy at index 1.
                model.skins = new[] { red, green };
                Debug.Log("WARLOCK SKINS: default and mastery-locked variants, alternate Eldritch uses green trim; root=" + root.name);
            }
            // The skin names are registered even when no controller was configured.
            LanguageAPI.Add("WARLOCK_SKIN_RED", "Default");
            LanguageAPI.Add("WARLOCK_SKIN_GREEN", "Eldritch");
        }
    }
}
