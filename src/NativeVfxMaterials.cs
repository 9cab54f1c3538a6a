/*
 * Builds materials from the game's own shaders instead of shipping shaders. Create finds the
 * cloud-remap shader once through a chain of lookups and caches it. It then sets up a transparent
 * material whose colour comes from tint and vertex colour, with white textures in every slot so no
 * texture alters it. OpaqueBlack instead builds an opaque, near-black, non-emissive material on
 * the deferred standard shader. Tint and Set write only properties the shader exposes, so the same
 * calls work across shaders.
 */
using System;
using UnityEngine;
using RoR2;

namespace WarlockMod
{
    internal static class NativeVfxMaterials
    {
        /// <summary>
        /// Cached across calls; stays null when every lookup fails, so the search repeats on the
        /// next call.
        /// </summary>
        private static Shader shader;

        internal static Material Create(string name, bool additive)
        {
            if (!shader)
            {
                // Lookups run in order until one succeeds: the legacy resource path, the shader
                // name, a cloud shader used by a tracer prefab, and finally any loaded shader
                // whose name contains "Cloud Remap".
                shader = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
                if (!shader)
                    shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
                if (!shader)
                {
                    GameObject tracer = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGoldGat");
                    if (tracer)
                    {
                        foreach (Renderer renderer in tracer.GetComponentsInChildren<Renderer>(true))
                        {
                            foreach (Material candidate in renderer.sharedMaterials)
                            {
                                if (candidate && candidate.shader &&
                                    candidate.shader.name.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    shader = candidate.shader;
                                    break;
                                }
                            }
                            // The inner break leaves only the material loop; this one leaves the
                            // renderer loop.
                            if (shader) break;
                        }
                    }
                }
                if (!shader)
                {
                    foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
                    {
                        if (candidate &&
                            candidate.name.IndexOf("Cloud Remap", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            shader = candidate;
                            break;
                        }
                    }
                }
                if (!shader) throw new InvalidOperationException("RoR2 Cloud Remap shader could not be loaded. Send LogOutput.log.");
                UnityEngine.Debug.Log("WARLOCK NATIVE VFX SHADER: " + shader.name + ", supported=" + shader.isSupported);
            }
            // Checked on every call, so an unsupported cached shader makes every call throw.
            if (!shader.isSupported) throw new InvalidOperationException("RoR2 VFX shader reports unsupported on this graphics backend.");
            // Queue 3000 is the standard transparent queue, drawn after opaque geometry.
            Material material = new Material(shader) { name = name, renderQueue = 3000 };
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("DISABLEREMAP");
            material.EnableKeyword("VERTEXCOLOR");
            material.DisableKeyword("DITHER");
            material.DisableKeyword("CALCTEXALPHA");
            Set(material, "_CalcTexAlpha", 0f);
            // Blending takes the source scaled by its alpha plus either the unchanged destination
            // (additive, which only brightens) or the destination scaled by one minus source alpha
            // (ordinary alpha blending).
            Set(material, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            Set(material, "_DstBlend", (float)(additive
                ? UnityEngine.Rendering.BlendMode.One
                : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            // No depth write, so overlapping transparent layers do not hide one another. LessEqual
            // still hides them behind opaque geometry, and culling off draws both faces.
            Set(material, "_ZWrite", 0f);
            Set(material, "_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            Set(material, "_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            Set(material, "_AlphaBoost", 1f);
            Set(material, "_AlphaBias", 0f);
            Set(material, "_Boost", 1f);
            Set(material, "_InvFade", 0f);
            Set(material, "_Fade", 1f);
            Set(material, "_Cutoff", 0f);
            Set(material, "_DisableRemap", 1f);
            // White textures multiply by one, leaving the tint and vertex colours as the only
            // colour sources.
            if (material.HasProperty("_Cloud1Tex")) material.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_Cloud2Tex")) material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", Texture2D.whiteTexture);
            Tint(material, Color.white);
            UnityEngine.Debug.Log("WARLOCK MATERIAL READY: " + name + ", shader=" + shader.name + ", additive=" + additive);
            return material;
        }

        internal static Material OpaqueBlack(string name)
        {
            Shader standard = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!standard) standard = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!standard || !standard.isSupported)
                throw new InvalidOperationException("Native opaque character shader unavailable for black beam core.");
            // Queue 2000 is the standard opaque geometry queue.
            Material material = new Material(standard) { name = name, renderQueue = 2000 };
            material.SetOverrideTag("RenderType", "Opaque");
            // Near-black with full alpha; emission, specular, fresnel and smoothness are zeroed
            // below so lighting adds little to it.
            Tint(material, new Color(0.002f, 0.004f, 0.003f, 1f));
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.blackTexture);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
            Set(material, "_EmPower", 0f);
            Set(material, "_SpecularStrength", 0f);
            Set(material, "_FresnelPower", 0f);
            Set(material, "_Smoothness", 0f);
            // One/Zero blending replaces whatever is behind, and depth write is on, as for
            // ordinary opaque geometry.
            Set(material, "_SrcBlend", 1f);
            Set(material, "_DstBlend", 0f);
            Set(material, "_ZWrite", 1f);
            material.DisableKeyword("DITHER");
            material.DisableKeyword("_EMISSION");
            UnityEngine.Debug.Log("WARLOCK OPAQUE CORE: " + standard.name + ", supported=" + standard.isSupported);
            return material;
        }

        internal static void Tint(Material material, Color tint)
        {
            // Both names are written because different shaders expose the colour under different
            // properties.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
        }

        private static void Set(Material material, string property, float value)
        {
            // Properties the shader lacks are skipped without error.
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }
}
