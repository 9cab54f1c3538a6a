/*
 * Each frame, once the model lists its renderers, swaps the character's materials for recoloured
 * copies, builds a cowl mesh on the head bone plus sigil and rim renderers, and appends those to
 * the CharacterModel so it manages them with the body. ApplyAppearance does the copying and
 * building, then ApplySkinPalette swaps red-dominant colours to green while skin index 1 is
 * selected, going back through a reverse lookup when it is not. Without a CharacterModel, the
 * renderer-only path recolours skinned renderers directly. Every generated material, texture and
 * mesh goes into resources and is destroyed with the component.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace WarlockMod;
/// <summary>
/// Dresses the existing survivor body once its renderers are available. The body itself is unchanged for combat and the source model is never mutated.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class WarlockAppearance : MonoBehaviour {
    /// <summary>
    /// Null when the object has no CharacterModel, which routes ApplyAppearance to the
    /// renderer-only path.
    /// </summary>
    private CharacterModel model;
    /// <summary>
    /// Maps an original material to its Warlock copy, so each original is copied once however many
    /// renderers share it.
    /// </summary>
    private readonly Dictionary<Material, Material> materialCopies = new();
    /// <summary>
    /// Holds materials this component created: copies, green variants, the cowl cloth and glyph
    /// masks. Being in this set marks a material as already converted and lets Palette turn it
    /// green.
    /// </summary>
    private readonly HashSet<Material> ownedMaterials = new();
    /// <summary>
    /// Everything created at runtime that OnDestroy must destroy.
    /// </summary>
    private readonly List<UnityEngine.Object> resources = new();
    /// <summary>
    /// The cloned renderer array assigned to the model; a reference comparison with the model's
    /// current array shows when something has replaced it.
    /// </summary>
    private CharacterModel.RendererInfo[] privateInfos;
    /// <summary>
    /// Generated cowl, rim and sigil renderers, which the copy loop skips and which are appended to
    /// the model's renderer list.
    /// </summary>
    private readonly List<Renderer> additions = new();
    /// <summary>
    /// The material each addition should show in the current palette, rewritten by
    /// ApplySkinPalette.
    /// </summary>
    private readonly Dictionary<Renderer, Material> additionDefaults = new();
    /// <summary>
    /// Maps a red-palette material to its green variant.
    /// </summary>
    private readonly Dictionary<Material, Material> greenCopies = new();
    /// <summary>
    /// Maps a green variant back to its red-palette material, so Palette always starts from the red
    /// version however often the skin switches.
    /// </summary>
    private readonly Dictionary<Material, Material> redOriginals = new();
    /// <summary>
    /// Set once the cowl and sigils exist, so they are built only once.
    /// </summary>
    private bool built;
    private bool loggedActive;
    private ModelSkinController skinController;
    private bool GreenSelected {
        get {
            // Searches this object, then its parents, then inactive children; while none is found,
            // the search repeats on every call.
            if (!skinController) skinController = GetComponent<ModelSkinController>() ?? GetComponentInParent<ModelSkinController>() ?? GetComponentInChildren<ModelSkinController>(true);
            // Skin index 1 selects the green palette; a missing controller means red.
            return skinController && skinController.currentSkinIndex == 1;
        }
    }

    private void Awake() { model = GetComponent<CharacterModel>(); }
    /// <summary>
    /// Runs every frame, so materials that other code reassigns are swapped back; on any exception
    /// the component disables itself and all further updates stop.
    /// </summary>
    private void LateUpdate() {
        try { ApplyAppearance(); ApplySkinPalette(); }
        catch (System.Exception exception) { enabled = false; Debug.LogWarning("Warlock costume disabled after error; base survivor retained: " + exception); }
    }

    private void ApplyAppearance() {
        if (!model) { ApplyDisplayOnly(); return; }
        CharacterModel.RendererInfo[] infos = model.baseRendererInfos;
        if (infos == null || infos.Length == 0) return;
        // The model's array is cloned and replaced, so the edits below never write into an array
        // that other code may hold; after that the references match and no new clone is made until
        // something assigns another array.
        if (infos != privateInfos) {
            privateInfos = (CharacterModel.RendererInfo[])infos.Clone();
            model.baseRendererInfos = privateInfos;
        }
        for (int index = 0; index < privateInfos.Length; index++) {
            CharacterModel.RendererInfo info = privateInfos[index];
            if (!info.renderer) continue;
            // Entries that point at renderers outside this hierarchy are redirected to a local
            // renderer with the same name and type, or skipped when none exists.
            if (!info.renderer.transform.IsChildOf(transform)) {
                Renderer localRenderer = FindLocalRenderer(info.renderer);
                if (!localRenderer) continue;
                info.renderer = localRenderer;
                privateInfos[index] = info;
            }
            if (additions.Contains(info.renderer)) continue;
            // Prefers the listed default material and falls back to what the renderer currently
            // shows.
            Material original = info.defaultMaterial ? info.defaultMaterial : info.renderer.sharedMaterial;
            if (!original) continue;
            // An owned default means this slot is already converted; if the renderer now shows an
            // unconverted original, it goes back to that original's copy, which the variable named
            // source holds.
            if (ownedMaterials.Contains(original)) {
                Material current = info.renderer.sharedMaterial;
                if (current && materialCopies.TryGetValue(current, out Material source)) info.renderer.sharedMaterial = source;
                continue;
            }
            Material warlockMaterial = CopyMaterial(original);
            info.defaultMaterial = warlockMaterial;
            privateInfos[index] = info;
            // The renderer is switched only when it shows the original, so a different material
            // now on it is left in place.
            if (info.renderer.sharedMaterial == original) info.renderer.sharedMaterial = warlockMaterial;
        }
        // Building waits for a body skin with bones; the template prefers that skin's converted
        // default over its shared material.
        if (!built) {
            SkinnedMeshRenderer skin = SelectBodySkin();
            if (skin && skin.bones != null && skin.bones.Length > 0) {
                Material template = skin.sharedMaterial;
                foreach (CharacterModel.RendererInfo info in privateInfos)
                    if (info.renderer == skin && info.defaultMaterial) { template = info.defaultMaterial; break; }
                if (template) { BuildCowlAndSigils(skin, template); built = true; }
            }
        }
        // The limb glow component is added once, after the cowl exists.
        if (built && !GetComponent<WarlockLimbGlow>()) gameObject.AddComponent<WarlockLimbGlow>();
        RegisterAdditions();
        if (!loggedActive && built) { Debug.Log("WARLOCK COSTUME ACTIVE: model=" + gameObject.name + ", ownedMaterials=" + materialCopies.Count + ", cosmeticRenderers=" + additions.Count); loggedActive = true; }
    }

    /// <summary>
    /// Returns the material to show for the current palette: the red version when green is off,
    /// otherwise a cached or new green copy. Materials not created here pass through unchanged,
    /// except the curse material.
    /// </summary>
    private Material Palette(Material material) {
        if (!material) return material;
        if (redOriginals.TryGetValue(material, out Material redOriginal)) material = redOriginal;
        if (!GreenSelected) return material;
        if (greenCopies.TryGetValue(material, out Material existing)) return existing;
        if (!ownedMaterials.Contains(material) && material != SpellAssets.CurseMaterial) return material;

        Material green = new Material(material) { name = "WarlockGreen_" + material.name };
        resources.Add(green);
        ownedMaterials.Add(green);
        greenCopies[material] = green;
        redOriginals[green] = material;
        // Every colour property the shader has goes through GreenRed.
        foreach (string colorName in new[] { "_Color", "_TintColor", "_EmColor", "_EmissionColor" })
            if (green.HasProperty(colorName)) green.SetColor(colorName, GreenRed(green.GetColor(colorName)));

        // The main texture is copied at no more than 512 pixels per side before each pixel goes
        // through GreenRed; for example, 1024 by 300 becomes 512 by 300.
        if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex")) {
            Texture source = material.GetTexture("_MainTex");
            int width = Mathf.Clamp(source.width, 1, 512), height = Mathf.Clamp(source.height, 1, 512);
            RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The finally block restores the previous active render texture and releases the
            // temporary one, even if the readback fails.
            RenderTexture previous = RenderTexture.active;
            try {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                Texture2D greenTexture = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "WarlockGreenTrim" };
                greenTexture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                Color[] pixels = greenTexture.GetPixels();
                for (int index = 0; index < pixels.Length; index++) pixels[index] = GreenRed(pixels[index]);
                greenTexture.SetPixels(pixels);
                greenTexture.wrapMode = source.wrapMode;
                greenTexture.filterMode = source.filterMode;
                greenTexture.Apply(true, true);
                resources.Add(greenTexture);
                green.SetTexture("_MainTex", greenTexture);
            } finally {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
        return green;
    }

    /// <summary>
    /// Swaps red and green only when red exceeds both other channels by more than 20 percent. For
    /// example, (0.6, 0.2, 0.1) becomes (0.2, 0.6, 0.1), while (0.5, 0.45, 0.1) stays as it is
    /// because 0.5 is not above 0.54.
    /// </summary>
    private static Color GreenRed(Color color) => color.r > color.g * 1.20f && color.r > color.b * 1.20f
        ? new Color(color.g, color.r, color.b, color.a)
        : color;

    /// <summary>
    /// Runs after ApplyAppearance each frame and updates the model defaults, the additions and,
    /// when there is no model, the skinned renderers.
    /// </summary>
    private void ApplySkinPalette() {
        if (model && model.baseRendererInfos != null)
            for (int index = 0; index < model.baseRendererInfos.Length; index++) {
                CharacterModel.RendererInfo info = model.baseRendererInfos[index];
                Material original = info.defaultMaterial, palette = Palette(original);
                if (palette == original) continue;
                info.defaultMaterial = palette;
                model.baseRendererInfos[index] = info;
                // The live material changes only if it shows the old default, an owned material or
                // the curse material, so any other material placed on the renderer stays.
                if (info.renderer && (info.renderer.sharedMaterial == original || ownedMaterials.Contains(info.renderer.sharedMaterial) || info.renderer.sharedMaterial == SpellAssets.CurseMaterial))
                    info.renderer.sharedMaterial = palette;
            }
        foreach (Renderer renderer in additions)
            if (renderer) {
                // Palette first maps the stored material back through redOriginals, so repeated
                // calls do not stack recolours.
                Material palette = Palette(additionDefaults[renderer]);
                additionDefaults[renderer] = palette;
                if (renderer.sharedMaterial == SpellAssets.CurseMaterial || ownedMaterials.Contains(renderer.sharedMaterial)) renderer.sharedMaterial = palette;
            }
        // Without a model there is no renderer list, so skinned renderers that show owned
        // materials are switched directly.
        if (!model) foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (ownedMaterials.Contains(skin.sharedMaterial)) skin.sharedMaterial = Palette(skin.sharedMaterial);
    }

    /// <summary>
    /// Returns the first child, inactive ones included, whose name and exact renderer type match;
    /// with duplicates, the earliest child wins.
    /// </summary>
    private Renderer FindLocalRenderer(Renderer source) {
        foreach (Renderer candidate in GetComponentsInChildren<Renderer>(true))
            if (candidate.name == source.name && candidate.GetType() == source.GetType()) return candidate;
        return null;
    }

    /// <summary>
    /// Renderer-only path: every skinned renderer gets a converted copy and the body skin gets the
    /// cowl, but the additions are never registered anywhere.
    /// </summary>
    private void ApplyDisplayOnly() {
        SkinnedMeshRenderer skin = SelectBodySkin();
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            Material original = renderer.sharedMaterial;
            if (original && !ownedMaterials.Contains(original)) renderer.sharedMaterial = CopyMaterial(original);
            if (!built && renderer == skin && renderer.bones != null && renderer.bones.Length > 0 && renderer.sharedMaterial) {
                BuildCowlAndSigils(renderer, renderer.sharedMaterial);
                built = true;
            }
        }
        if (built && !GetComponent<WarlockLimbGlow>()) gameObject.AddComponent<WarlockLimbGlow>();
        if (!loggedActive && built) { Debug.Log("WARLOCK COSTUME ACTIVE: renderer-only display=" + gameObject.name); loggedActive = true; }
    }

    /// <summary>
    /// Picks the skinned renderer with the most vertices among those bound to a bone matching head.
    /// The strict comparison keeps the first on ties, and null comes back when no renderer
    /// qualifies.
    /// </summary>
    private SkinnedMeshRenderer SelectBodySkin() {
        SkinnedMeshRenderer selected = null;
        int best = -1;
        foreach (SkinnedMeshRenderer candidate in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (candidate.sharedMesh && candidate.sharedMesh.vertexCount > best && FindBone(candidate, "head")) {
                selected = candidate;
                best = candidate.sharedMesh.vertexCount;
            }
        return selected;
    }

    /// <summary>
    /// Copies are cached per original. A textured copy gets a white tint so the recoloured texture
    /// shows unchanged; with no texture, or when Recolor throws, the flat dark fallback tint is
    /// used instead.
    /// </summary>
    private Material CopyMaterial(Material original) {
        if (materialCopies.TryGetValue(original, out Material existing)) return existing;
        Material material = new Material(original) { name = "Warlock_" + original.name };
        materialCopies.Add(original, material);
        ownedMaterials.Add(material);
        resources.Add(material);
        bool textured = false;
        Texture source = original.HasProperty("_MainTex") ? original.GetTexture("_MainTex") : null;
        if (source) {
            try {
                material.SetTexture("_MainTex", Recolor(source));
                textured = true;
            } catch (System.Exception exception) { Debug.LogWarning("Warlock robe recolor fell back to tint: " + exception.Message); }
        }
        Color fallbackTint = new Color(0.08f, 0.12f, 0.08f);
        Color tint = textured ? Color.white : fallbackTint;
        SetColor(material, "_Color", tint); SetColor(material, "_TintColor", tint);
        DisableClothEmission(material);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.2f);
        return material;
    }

    /// <summary>
    /// Scales the texture to no more than 512 per side through a temporary render texture, reads it
    /// back and maps every pixel to a two-tone ink while keeping its alpha. On failure the partial
    /// texture is destroyed and the exception is rethrown for CopyMaterial to handle.
    /// </summary>
    private Texture2D Recolor(Texture source) {
        int width = Mathf.Clamp(source.width, 1, 512), height = Mathf.Clamp(source.height, 1, 512);
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        Texture2D result = null;
        try {
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            result = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "WarlockRuntimePalette_" + source.name };
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            Color[] pixels = result.GetPixels();
            Color bodyInk = new Color(0.025f, 0.028f, 0.026f), bandInk = new Color(0.15f, 0.17f, 0.15f);
            Color red = new Color(0.55f, 0.018f, 0.035f), bloodInk = new Color(0.16f, 0.006f, 0.014f);
            for (int index = 0; index < pixels.Length; index++) {
                Color pixel = pixels[index];
                // Weighted luminance; for example, (0.8, 0.6, 0.2) gives 0.24 + 0.354 + 0.022 =
                // 0.616.
                float luminance = Mathf.Clamp01(pixel.r * 0.30f + pixel.g * 0.59f + pixel.b * 0.11f);
                // Warm pixels, with red above 1.2 times blue, green above 1.05 times blue and
                // luminance above 0.35, blend from bloodInk to red, and the 0.616 example passes
                // all three tests. All other pixels blend from bodyInk to bandInk, so mid grey 0.5
                // lands halfway.
                Color mapped = pixel.r > pixel.b * 1.2f && pixel.g > pixel.b * 1.05f && luminance > 0.35f
                              ? Color.Lerp(bloodInk, red, luminance)
                              : Color.Lerp(bodyInk, bandInk, luminance);
                mapped.a = pixel.a;
                pixels[index] = mapped;
            }
            result.SetPixels(pixels);
            result.wrapMode = source.wrapMode;
            result.filterMode = source.filterMode;
            result.Apply(true, true);
            resources.Add(result);
            return result;
        }
        catch {
            if (result) Destroy(result);
            throw;
        }
        finally {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>
    /// Builds the cowl on the head bone, then a rim line and chest and back sigils if a curse
    /// material exists; a missing head skips only the cowl and its rim.
    /// </summary>
    private void BuildCowlAndSigils(SkinnedMeshRenderer skin, Material template) {
        Transform head = FindBone(skin, "head");
        // Falls back from chest to spine2, then to spine.
        Transform chest = FindBone(skin, "chest") ?? FindBone(skin, "spine2") ?? FindBone(skin, "spine");
        if (head) {
            GameObject cowl = Anchor("WarlockFittedCowl", head, Vector3.zero);
            Debug.Log("WARLOCK BODY SKIN: renderer=" + skin.name + ", mesh=" + skin.sharedMesh.name + ", vertices=" + skin.sharedMesh.vertexCount);
            HoodProfile fit = FitHood(skin, head, cowl.transform);
            Mesh mesh = CowlMesh(fit);
            cowl.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = cowl.AddComponent<MeshRenderer>();
            Material material = new Material(template) { name = "WarlockCowlCloth" };
            // Fit the costume's own palette instead of clothing its signature character in the host survivor's colours.
            Texture2D palette = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A 2 by 2 texture replaces the template's main texture, and clearing the normal map
            // and its strength keeps the template's surface detail from showing through.
            palette.SetPixels(new[] { new Color(0.025f, 0.008f, 0.009f), new Color(0.050f, 0.010f, 0.014f), new Color(0.050f, 0.010f, 0.014f), new Color(0.025f, 0.008f, 0.009f) });
            // The second argument makes the texture non-readable after upload.
            palette.Apply(false, true);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", palette);
            if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);
            DisableClothEmission(material);
            renderer.sharedMaterial = material;
            TrackRenderer(renderer);
            // Marked as owned so ApplySkinPalette can turn the cowl green.
            ownedMaterials.Add(material);
            resources.Add(material);
            resources.Add(palette);
            resources.Add(mesh);
            if (SpellAssets.CurseMaterial) {
                LineRenderer rim = MakeRuneLine(cowl.transform, "RedCowlRim", 14, false);
                Vector3[] points = new Vector3[14];
                // The rim's points run along column 0 in row order, then back along column 12 in
                // reverse row order, forming one unlooped line.
                for (int row = 0; row < HoodProfile.Rows; row++) points[row] = HoodPoint(row, 0, fit);
                for (int row = 0; row < HoodProfile.Rows; row++) points[HoodProfile.Rows + row] = HoodPoint(6 - row, 12, fit);
                rim.SetPositions(points);
                TrackRenderer(rim);
            }
        } else Debug.LogWarning("Warlock cowl: no head bone found on this skin.");
        if (chest && SpellAssets.CurseMaterial) {
            AddSigil(chest, new Vector3(0f, 0.030f, 0.23f), "ChestPactSigil", 0.14f);
            AddSigil(chest, new Vector3(0f, 0.030f, -0.25f), "BackPactSigil", 0.23f);
        }
    }

    /// <summary>
    /// Matches the token case-insensitively after removing underscores and dots, so Spine_2 matches
    /// spine2. Only bones under this object count, and the first match in the skin's bone order
    /// wins.
    /// </summary>
    private Transform FindBone(SkinnedMeshRenderer skin, string token) {
        foreach (Transform bone in skin.bones)
            if (bone && bone.IsChildOf(transform) && bone.name.Replace("_", "").Replace(".", "").IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0) return bone;
        return null;
    }

    private GameObject Anchor(string name, Transform bone, Vector3 offset) {
        GameObject go = new GameObject(name);
        go.transform.SetParent(bone, false);
        // The offset is rotated by the character's rotation, not the bone's, and the anchor takes
        // the character's orientation.
        go.transform.position = bone.position + transform.TransformDirection(offset);
        go.transform.rotation = transform.rotation;
        Vector3 lossy = bone.lossyScale;
        // Generated accessories are authored in character-local units. Removing the character's scale
        // makes the cowl follow the head and torso without copying the skeleton's orientation axes.
        go.transform.localScale = new Vector3(1f / Mathf.Max(.001f, Mathf.Abs(lossy.x)), 1f / Mathf.Max(.001f, Mathf.Abs(lossy.y)), 1f / Mathf.Max(.001f, Mathf.Abs(lossy.z)));
        return go;
    }

    /// <summary>
    /// Bakes the skin in its current pose, moves each vertex into the anchor's space and grows a
    /// box over the head vertices. At least 8 are required, otherwise the fixed fallback profile is
    /// returned; the baked mesh is destroyed in every case.
    /// </summary>
    private HoodProfile FitHood(SkinnedMeshRenderer skin, Transform head, Transform anchor) {
        Mesh baked = null;
        try {
            Mesh sourceMesh = skin.sharedMesh;
            baked = new Mesh();
            skin.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            Debug.Log("WARLOCK HOOD BAKE: renderer=" + skin.name + ", vertices=" + vertices.Length + ", baked bounds=" + baked.bounds + ", anchor scale=" + anchor.lossyScale);
            // Bone weights come only from a readable source mesh.
            BoneWeight[] weights = sourceMesh && sourceMesh.isReadable ? sourceMesh.boneWeights : null;
            Transform[] bones = skin.bones;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            int count = 0;
            for (int index = 0; index < vertices.Length; index++) {
                Vector3 point = anchor.InverseTransformPoint(skin.transform.TransformPoint(vertices[index]));
                // Prefer skinning ownership when exposed. Otherwise use a strictly spatial
                // head/jaw region so collar, shoulders and body mass never broaden the hood.
                if (weights != null && weights.Length == vertices.Length) {
                    BoneWeight weight = weights[index];
                    float headInfluence = HeadWeight(bones, head, weight.boneIndex0, weight.weight0)
                                        + HeadWeight(bones, head, weight.boneIndex1, weight.weight1)
                                        + HeadWeight(bones, head, weight.boneIndex2, weight.weight2)
                                        + HeadWeight(bones, head, weight.boneIndex3, weight.weight3);
                    // A vertex is kept when bones at or under the head carry at least half its
                    // weight; for example, 0.3 on the head plus 0.25 on a child bone gives 0.55.
                    if (headInfluence < 0.5f) continue;
                } else if (point.y < -0.045f || point.y > 0.300f || Mathf.Abs(point.x) > 0.220f
                           || point.z < -0.280f || point.z > 0.240f) {
                    continue;
                }
                // The first accepted point seeds a zero-size box, because growing the default box
                // would drag the origin into the bounds.
                if (count++ == 0) bounds = new Bounds(point, Vector3.zero);
                else bounds.Encapsulate(point);
            }
            if (count >= 8) {
                var fit = HoodProfile.FromBounds(bounds.min.x, bounds.max.x, bounds.min.y,
                                                 bounds.max.y, bounds.min.z, bounds.max.z);
                Debug.Log("WARLOCK HOOD FIT: source=" + (weights != null ? "baked head weights" : "baked spatial head region") + ", vertices=" + count + ", bounds=" + bounds + ", width=" + (fit.Width * 2f) + ", crown=" + fit.Top);
                return fit;
            }
        } catch (System.Exception exception) {
            Debug.LogWarning("Warlock hood baked fitting unavailable: " + exception.Message);
        } finally { if (baked) Destroy(baked); }
        Debug.Log("WARLOCK HOOD FIT: collar-reaching rounded fallback, width=0.29m, bottom=-0.145m, crown=0.215m.");
        return HoodProfile.Fallback;
    }

    /// <summary>
    /// Counts the weight only when the index is valid and its bone is the head or one of its
    /// descendants.
    /// </summary>
    private static float HeadWeight(Transform[] bones, Transform head, int index, float weight)
        => index < 0 || index >= bones.Length || !bones[index] || (bones[index] != head && !bones[index].IsChildOf(head)) ? 0f : weight;

    private static Vector3 HoodPoint(int row, int column, HoodProfile fit) {
        fit.Point(row, column, out float x, out float y, out float z);
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Builds two shells from the same grid of points, each with 6 by 12 quads of two triangles.
    /// The second shell uses the opposite winding, so it faces the other way.
    /// </summary>
    private static Mesh CowlMesh(HoodProfile fit) {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        for (int shell = 0; shell < 2; shell++) {
            int offset = vertices.Count;
            for (int row = 0; row < HoodProfile.Rows; row++) for (int column = 0; column < HoodProfile.Columns; column++) {
                    vertices.Add(HoodPoint(row, column, fit)); uvs.Add(new Vector2(column / 12f, row / 6f));
                }
            for (int row = 0; row < 6; row++) for (int column = 0; column < 12; column++) {
                    // a is the current point, b the next column, c the same column in the next
                    // row, and d the point diagonal to a.
                    int a = offset + row * HoodProfile.Columns + column, b = a + 1, c = a + HoodProfile.Columns, d = c + 1;
                    // Front and back are two distinct cloth shells joined at the side seams.
                    if (shell == 0) triangles.AddRange(new[] { a, c, b, b, c, d });
                    else triangles.AddRange(new[] { a, b, c, b, d, c });
                }
        }
        Mesh mesh = new Mesh { name = "WarlockOriginalCowl" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// The sigil's line width is 2.5 percent of its size, so 0.14 gives 0.0035; its mesh is kept in
    /// resources so it is destroyed later.
    /// </summary>
    private void AddSigil(Transform bone, Vector3 offset, string name, float size) {
        MeshRenderer renderer = OccultSigil.Create(Anchor(name, bone, offset).transform, SpellAssets.CurseMaterial, size, size * 0.025f, out Mesh mesh);
        TrackRenderer(renderer); resources.Add(mesh);
    }

    /// <summary>
    /// Positions are in local space, so the line moves with its parent; shadows are off.
    /// </summary>
    private static LineRenderer MakeRuneLine(Transform parent, string name, int count, bool loop) {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        LineRenderer line = obj.AddComponent<LineRenderer>();
        line.sharedMaterial = SpellAssets.CurseMaterial;
        line.useWorldSpace = false; line.positionCount = count; line.loop = loop;
        line.startWidth = line.endWidth = 0.014f;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    /// <summary>
    /// Materials named WarlockGlyphMask become owned so they can turn green, and the renderer's
    /// current material is stored as its default.
    /// </summary>
    private void TrackRenderer(Renderer renderer) { if (renderer.sharedMaterial && renderer.sharedMaterial.name == "WarlockGlyphMask") ownedMaterials.Add(renderer.sharedMaterial); additions.Add(renderer); additionDefaults[renderer] = renderer.sharedMaterial; }

    /// <summary>
    /// Appends each addition that is not already listed, growing the array one slot at a time;
    /// storing the result in privateInfos stops ApplyAppearance from cloning it again next frame.
    /// It is reached only when a model exists, because ApplyAppearance returns earlier otherwise.
    /// </summary>
    private void RegisterAdditions() {
        if (additions.Count == 0) return;
        var infos = model.baseRendererInfos;
        foreach (Renderer renderer in additions) {
            bool exists = false;
            for (int index = 0; index < infos.Length; index++) if (infos[index].renderer == renderer) { exists = true; break; }
            if (exists) continue;
            System.Array.Resize(ref infos, infos.Length + 1);
            infos[infos.Length - 1] = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = additionDefaults[renderer], defaultShadowCastingMode = renderer.shadowCastingMode, ignoreOverlays = false };
        }
        privateInfos = infos;
        model.baseRendererInfos = infos;
    }

    // Some survivor visual variants ship without their body/head emission texture. Explicitly remove
    // only this copied material's fallback glow so handmade rune masks can no longer flare white.
    private static void DisableClothEmission(Material material) {
        // Each change applies only where the shader has the property, except the keyword, which is
        // disabled in every case.
        SetColor(material, "_EmColor", Color.black);
        SetColor(material, "_EmissionColor", Color.black);
        if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
        if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", Texture2D.blackTexture);
        if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.blackTexture);
        material.DisableKeyword("_EMISSION");
    }

    /// <summary>
    /// A missing property is skipped without error.
    /// </summary>
    private static void SetColor(Material material, string name, Color color) { if (material.HasProperty(name)) material.SetColor(name, color); }

    /// <summary>
    /// Destroys every generated material, texture and mesh that is still alive.
    /// </summary>
    private void OnDestroy() { foreach (var resource in resources) if (resource) Destroy(resource); }
}
