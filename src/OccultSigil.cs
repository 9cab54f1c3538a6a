/*
 * Turns the embedded glyph artwork into two transparent mask textures and one shared quad, built
 * once by Warmup. Each pixel is classified as ink by SigilMaskRuns.IsInk, and the halo mask is the
 * ink grown by one pixel. Create places a scaled quad under a parent with its own copy of the
 * given material, textured with the mask or the halo. SigilMaterialLifetime destroys that copy
 * along with the quad's object. WarmShaders draws the mask through the material once, and Shutdown
 * destroys the shared assets.
 */
using UnityEngine;

namespace WarlockMod
{
    /// <summary>Destroys the material copy a glyph owns when the glyph
    /// goes away.</summary>
    public sealed class SigilMaterialLifetime : MonoBehaviour
    {
        /// <summary>
        /// The material instance whose lifetime is bound to this object.
        /// </summary>
        internal Material owned;

        private void OnDestroy()
        {
            if (owned) UnityEngine.Object.Destroy(owned);
        }
    }
    internal static class OccultSigil
    {
        /// <summary>
        /// Shared by every glyph; a non-null quad signals that Warmup has finished.
        /// </summary>
        private static Mesh quad;
        private static Texture2D mask;
        private static Texture2D halo;

        internal static void Warmup()
        {
            // quad is assigned last, so if an earlier step throws, the next call runs Warmup
            // again.
            if (quad) return;
            // Starts at 2×2; LoadImage resizes the texture to the image, and the false argument
            // keeps it readable for GetPixels32.
            var source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(source, SpellAssets.Bytes("vfx.HexSigilArtwork.png"), false);
            int width = source.width, height = source.height;
            Color32[] pixels = source.GetPixels32();
            bool[] ink = new bool[pixels.Length];
            for (int i = 0; i < pixels.Length; ++i)
            {
                Color32 px = pixels[i];
                // Maps the flat index to coordinates; with width 100, index 250 is x 50, y 2, with
                // row 0 at the bottom as Unity stores pixels.
                ink[i] = SigilMaskRuns.IsInk(px.r, px.g, px.b, px.a, i % width, i / width, width, height);
            }
            mask = BuildMask(ink, width, height, false);
            halo = BuildMask(ink, width, height, true);
            UnityEngine.Object.Destroy(source);
            quad = new Mesh { name = "WarlockFourVertexGlyph" };
            // Spans −1 to 1, so a holder scale of radius gives a quad 2×radius across.
            quad.vertices = new[] { new Vector3(-1f,-1f,0f), new Vector3(-1f,1f,0f),
                                    new Vector3(1f,-1f,0f), new Vector3(1f,1f,0f) };
            quad.uv = new[] { new Vector2(0f,0f), new Vector2(0f,1f), new Vector2(1f,0f), new Vector2(1f,1f) };
            // Two triangles, 0-2-1 and 1-2-3, covering the four corners.
            quad.triangles = new[] { 0,2,1,1,2,3 };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.RecalculateBounds();
        }

        /// <summary>
        /// With expand, a blank pixel becomes ink if any of its eight neighbours is ink; a single
        /// ink pixel grows into a 3×3 block.
        /// </summary>
        private static Texture2D BuildMask(bool[] ink, int w, int h, bool expand)
        {
            Color32[] pixels = new Color32[ink.Length];
            for (int y = 0; y < h; ++y) for (int x = 0; x < w; ++x)
            {
                bool value = ink[y * w + x];
                if (expand && !value)
                {
                    for (int oy = -1; oy <= 1; ++oy) for (int ox = -1; ox <= 1; ++ox)
                        if (x + ox >= 0 && x + ox < w && y + oy >= 0 && y + oy < h
                            && ink[(y + oy) * w + x + ox]) value = true;
                }
                // Non-ink pixels are fully transparent, so the glyph has no visible border.
                pixels[y * w + x] = value
                    ? new Color32(255, 255, 255, 255)
                    : new Color32(0, 0, 0, 0);
            }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, true)
            { name = "WarlockTransparentGlyphMask", wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            // Builds mipmaps, then marks the texture non-readable, which frees its CPU-side pixel
            // copy.
            texture.Apply(true, true);
            return texture;
        }

        internal static void WarmShaders()
        {
            Warmup();
            Material mark = MaskMaterial(SpellAssets.HexSymbolMaterial, mask);
            // Drawing the mask once through a copy of the glyph material into a 32×32 temporary
            // target makes the GPU use that shader setup before any glyph appears.
            RenderTexture target = RenderTexture.GetTemporary(32, 32);
            RenderTexture previous = RenderTexture.active;
            try { Graphics.Blit(mask, target, mark); }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(target); UnityEngine.Object.Destroy(mark); }
        }

        private static Material MaskMaterial(Material source, Texture texture)
        {
            // Works on a copy, so the shared source material keeps its settings.
            Material material = new Material(source) { name = "WarlockGlyphMask" };
            material.mainTexture = texture;
            if (material.HasProperty("_Cloud1Tex")) material.SetTexture("_Cloud1Tex", texture);
            if (material.HasProperty("_Cloud2Tex")) material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            // Turns on alpha from the texture, so the mask's transparent pixels cut the quad into
            // the glyph shape.
            material.EnableKeyword("CALCTEXALPHA");
            if (material.HasProperty("_CalcTexAlpha")) material.SetFloat("_CalcTexAlpha", 1f);
            return material;
        }

        internal static MeshRenderer Create(Transform parent, Material material,
            float radius, float width, out Mesh mesh)
        {
            Warmup();
            mesh = null;
            var holder = new GameObject("LightweightBorderlessGlyph");
            holder.transform.SetParent(parent, false);
            holder.transform.localScale = Vector3.one * radius;
            holder.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = holder.AddComponent<MeshRenderer>();
            // Ratios up to 0.015 use the exact mask, larger ones the halo. Radius 4 with width
            // 0.05 gives 0.0125, so the mask; width 0.1 gives 0.025, so the halo.
            bool thin = width / radius <= 0.015f;
            renderer.sharedMaterial = MaskMaterial(material, thin ? mask : halo);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The per-glyph material copy is destroyed when this holder is destroyed.
            holder.AddComponent<SigilMaterialLifetime>().owned = renderer.sharedMaterial;
            return renderer;
        }

        internal static void Shutdown()
        {
            // Once destroyed, these fields test false, so a later Warmup rebuilds everything.
            if (quad) UnityEngine.Object.Destroy(quad);
            if (mask) UnityEngine.Object.Destroy(mask);
            if (halo) UnityEngine.Object.Destroy(halo);
        }
    }
}
