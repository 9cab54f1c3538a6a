/*
 * Loads the Warlock's embedded icon images into sprites and builds its effect materials, including
 * a procedural smoke texture. Results are kept in static fields. Icon returns only the fallback
 * until InitializeIcons has run, and TravellingMist.Create returns null until InitializeMaterials
 * has set both mist materials.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WarlockMod;

/// <summary>Runtime-loaded Warlock presentation resources.</summary>
internal static class SpellAssets
{
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

    internal static Material CurseMaterial;
    internal static Material SmokeMaterial;
    internal static Material HexMistMaterial;
    internal static Material HexSymbolMaterial;
    internal static Material HexRedSymbolMaterial;

    /// <summary>
    /// Reads the whole embedded resource named "Warlock." plus the given name into a byte array,
    /// and throws when it is absent.
    /// </summary>
    internal static byte[] Bytes(string resource)
    {
        using Stream source = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Warlock." + resource)
            ?? throw new System.InvalidOperationException("Missing embedded asset: " + resource);
        using MemoryStream copy = new MemoryStream();
        source.CopyTo(copy);
        return copy.ToArray();
    }

    internal static Sprite Icon(string id, Sprite fallback)
    {
        // Falls back when the id was never loaded or its sprite has been destroyed.
        return icons.TryGetValue(id, out Sprite sprite) && sprite ? sprite : fallback;
    }

    internal static void InitializeIcons()
    {
        foreach (string id in new[] { "EldritchBlast", "Hex", "MistyStep", "Hadar", "Portrait", "Suspension" })
        {
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the image and, with
            // true, drops the CPU-side copy.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(Bytes("icons." + id + ".png"), true))
            {
                // Throwing stops the loop, so icons loaded before the failure stay cached and
                // later ones do not.
                throw new System.InvalidOperationException("Cannot load spell icon: " + id);
            }
            texture.name = "WarlockIcon" + id;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The pivot is centered, at 128 pixels per unit, and the sprite covers the full
            // texture.
            icons[id] = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 128f, 0u, SpriteMeshType.FullRect);
        }
    }

    internal static void InitializeMaterials()
    {
        CurseMaterial = NativeVfxMaterials.Create("WarlockHexRune", true);
        NativeVfxMaterials.Tint(CurseMaterial, new Color(1.45f, 0.025f, 0.04f, 0.8f));
        HexSymbolMaterial = NativeVfxMaterials.Create("WarlockGreenHexSymbol", true);
        NativeVfxMaterials.Tint(HexSymbolMaterial, new Color(0.12f, 1.8f, 0.30f, 0.9f));
        HexRedSymbolMaterial = NativeVfxMaterials.Create("WarlockRedHexSymbol", true);
        NativeVfxMaterials.Tint(HexRedSymbolMaterial, new Color(1.8f, 0.12f, 0.30f, 0.9f));

        Texture2D cloud = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        cloud.name = "WarlockBlackSmoke";
        cloud.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Maps each pixel center to a -1..1 range. Alpha is then radial^1.5 times noise in
                // 0.5..1. A corner pixel has dx = dy ≈ -0.98, a distance of about 1.39, so radial
                // is 0 and the pixel is transparent. The center pixels have alpha close to the
                // noise value.
                float dx = (x + .5f) / 32f - 1f, dy = (y + .5f) / 32f - 1f;
                float radial = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                float noise = .5f + .5f * Mathf.PerlinNoise(x * .12f, y * .12f);
                cloud.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(radial, 1.5f) * noise));
            }
        }
        // Uploads without mipmaps and marks the texture non-readable.
        cloud.Apply(false, true);
        SmokeMaterial = NativeVfxMaterials.Create("WarlockSmoke", false);
        SmokeMaterial.mainTexture = cloud;
        NativeVfxMaterials.Tint(SmokeMaterial, Color.white);
        // The hex mist reuses the same smoke texture, created with the other flag value.
        HexMistMaterial = NativeVfxMaterials.Create("WarlockBrightHexMist", true);
        HexMistMaterial.mainTexture = cloud;
        NativeVfxMaterials.Tint(HexMistMaterial, Color.white);
    }
}
