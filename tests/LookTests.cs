/*
 * Checks the Warlock's look, both on a spawned body and on the loadout display. It covers a
 * costume added once on top of the Mage model, material copies for the Eldritch skin, and hover
 * flames tied to the jetpack and to invisibility. It also covers the backpack cut on a copied
 * mesh, the mastery-locked skin and its tooltip, and emitter layering on the display. Several
 * tests then remove one of the mod's components and check that the stock state comes back. Others
 * check that the Mage prefab's own mesh and materials were never changed.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;

namespace WarlockMod.Tests;

/// <summary>Hover flames and pack cut, costume, skins/mastery/tooltip, selection display.</summary>
public sealed class LookTests : HostTest
{
    private CharacterBody SpawnWarlock()
    {
        Boot();
        Host.FinishLoading();
        // Spawned away from the origin after loading finishes, then stepped once before any
        // checks.
        var body = Host.Spawn(WarlockPrefab, new Vector3(-40f, 0f, 0f), TeamIndex.Player);
        Host.Step(0.1f);
        return body;
    }

    private static Transform Named(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    /// The trim row, read back through Blit and ReadPixels (the copies drop their CPU pixels).
    private static Color Trim(Material material)
    {
        var source = material.GetTexture("_MainTex");
        // Graphics.Blit leaves rt as the active render target, which ReadPixels reads from; active
        // is cleared afterwards.
        var rt = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, rt);
        var copy = new Texture2D(source.width, source.height);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        RenderTexture.active = null;
        return copy.GetPixel(0, 3);
    }

    [Fact]
    public void CostumeBuildsOnceAndLeavesTheStockMaterialsAlone()
    {
        var body = SpawnWarlock();
        var model = body.modelLocator.modelTransform.gameObject;
        // A repeated attach on the live body must not stack a second costume.
        typeof(Plugin).GetMethod("AddWarlockAppearance", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { body.gameObject });
        Host.Step(0.1f);

        Assert.Single(model.GetComponentsInChildren<WarlockAppearance>(true));
        Assert.Single(model.GetComponentsInChildren<WarlockLimbGlow>(true));
        var cowl = Named(model, "WarlockFittedCowl");
        Assert.Equal("head", cowl.parent.name);
        Assert.NotNull(cowl.Find("RedCowlRim").GetComponent<LineRenderer>());
        Assert.Equal("chest", Named(model, "ChestPactSigil").parent.name);
        Assert.Equal("chest", Named(model, "BackPactSigil").parent.name);
        // The body renders a Warlock_ copy of the Mage material.
        Assert.Equal("Warlock_matMage", model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.name);
        Assert.Equal(6, model.GetComponent<CharacterModel>().baseRendererInfos.Length); // robe, jet, cowl, rim, two sigils

        var stock = MagePrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
        var robe = stock.baseRendererInfos[0].defaultMaterial;
        // The stock Mage model still has two renderer infos, and its original matMage with the
        // stock texture and orange emission.
        Assert.Equal(2, stock.baseRendererInfos.Length);
        Assert.Equal("matMage", robe.name);
        Assert.Same(robe, stock.baseRendererInfos[0].renderer.sharedMaterial);
        Assert.Equal("texMageDiffuse", robe.GetTexture("_MainTex").name);
        Assert.Equal(new Color(1f, 0.4f, 0.1f), robe.GetColor("_EmColor"));
    }

    [Fact]
    public void EldritchSkinGreensOwnedMaterialsAndDefaultRestoresThem()
    {
        var body = SpawnWarlock();
        var model = body.modelLocator.modelTransform.gameObject;
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
        var cowl = Named(model, "WarlockFittedCowl").GetComponent<MeshRenderer>();
        var red = skin.sharedMaterial;
        var redCowl = cowl.sharedMaterial;

        // ChooseSkin returns the chosen skin; index 1 is the green Eldritch skin.
        Assert.Equal("WARLOCK_SKIN_GREEN", Host.ChooseSkin(body.gameObject, 1).nameToken);
        Host.Step(0.05f);
        Assert.Equal(1, model.GetComponent<ModelSkinController>().currentSkinIndex);
        Assert.Equal("WarlockGreen_Warlock_matMage", skin.sharedMaterial.name);
        // Trim reads column 0, row 3: green must be above 0.3 and red below 0.1.
        Assert.True(Trim(skin.sharedMaterial).g > 0.3f && Trim(skin.sharedMaterial).r < 0.1f); // the red trim turned green
        Assert.StartsWith("WarlockGreen_", cowl.sharedMaterial.name);
        Assert.StartsWith("WarlockGreen_", Named(model, "RedCowlRim").GetComponent<LineRenderer>().sharedMaterial.name);

        Assert.Equal("WARLOCK_SKIN_RED", Host.ChooseSkin(body.gameObject, 0).nameToken);
        Host.Step(0.05f);
        // Going back to index 0 restores the very same material objects, not new copies, and puts
        // the rim back on SpellAssets.CurseMaterial.
        Assert.Same(red, skin.sharedMaterial);
        Assert.Same(redCowl, cowl.sharedMaterial);
        Assert.Same(SpellAssets.CurseMaterial, Named(model, "RedCowlRim").GetComponent<LineRenderer>().sharedMaterial);
    }

    [Fact]
    public void LimbFlamesFollowJetpackOnAndHideWhileInvisible()
    {
        var body = SpawnWarlock();
        var model = body.modelLocator.modelTransform;
        var flames = model.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("Hover")).ToArray();
        var jet = model.GetComponent<ChildLocator>().FindChild("JetOn");
        Assert.Equal(8, flames.Length); // green and black on two hands and two feet
        Assert.All(flames, f => Assert.False(f.isPlaying));

        // The body is taken off the ground before the jetpack state is entered.
        body.characterMotor.isGrounded = false;
        Assert.IsType<EntityStates.Mage.JetpackOn>(Host.Hover(body, true));
        Host.Step(0.1f);
        Assert.All(flames, f => Assert.True(f.isPlaying));
        // While the green flames play, the native jet's particle renderers and its light are off.
        Assert.All(jet.GetComponentsInChildren<ParticleSystemRenderer>(true), r => Assert.False(r.enabled));
        Assert.False(jet.GetComponent<Light>().enabled);

        var character = model.GetComponent<CharacterModel>();
        // Raising invisibilityCount stops every flame; lowering it back to 0 restarts them.
        character.invisibilityCount++;
        Host.Step(0.05f);
        Assert.All(flames, f => Assert.False(f.isPlaying));
        character.invisibilityCount--;
        Host.Step(0.05f);
        Assert.All(flames, f => Assert.True(f.isPlaying));

        Host.Hover(body, false);
        Host.Step(0.05f);
        // Leaving the hover stops them again.
        Assert.All(flames, f => Assert.False(f.isPlaying));
    }

    [Fact]
    public void PackIslandIsCutOnAPrivateCopyAndRestoredWithTheGlow()
    {
        var stock = MagePrefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
        // The triangle count is the index count divided by 3.
        int stockTriangles = stock.triangles.Length / 3;
        var model = SpawnWarlock().modelLocator.modelTransform.gameObject;
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
        var jetRenderer = Named(model, "MageJetpackMesh").GetComponent<MeshRenderer>();
        var jetBone = Named(model, "jet");

        Assert.Equal("Warlock_Trimmed_mdlMage", skin.sharedMesh.name);
        Assert.Equal(stockTriangles - 12, skin.sharedMesh.triangles.Length / 3); // only the pack box's 12 triangles
        // The stock mesh keeps all its triangles: the cut went to the Warlock_Trimmed copy.
        Assert.Equal(stockTriangles, stock.triangles.Length / 3);
        Assert.False(jetRenderer.enabled);
        Assert.Equal(Vector3.zero, jetBone.localScale);

        // Removing the glow must give back the stock mesh, the jet renderer and the jet bone's
        // unit scale.
        Object.DestroyImmediate(model.GetComponent<WarlockLimbGlow>());
        Assert.Same(stock, skin.sharedMesh);
        Assert.True(jetRenderer.enabled);
        Assert.Equal(Vector3.one, jetBone.localScale);

        // A mesh that is all pack would lose over 35 % of its triangles: the cut is refused.
        var packOnly = new GameObject("PackOnly").AddComponent<SkinnedMeshRenderer>();
        packOnly.transform.SetParent(model.transform, false);
        packOnly.sharedMesh = Object.Instantiate(stock);
        // The last 36 indices make 12 triangles, the same count as the pack box.
        packOnly.sharedMesh.triangles = stock.triangles.Skip(stock.triangles.Length - 36).ToArray();
        var source = packOnly.sharedMesh;
        // Creating and disposing the cutout leaves the mesh untouched, and the log shows that all
        // 12 triangles were candidates.
        using (new BackpackMeshCutout(packOnly, model.transform, Named(model, "chest")))
            Assert.Same(source, packOnly.sharedMesh);
        Assert.True(Logged("no conservative cut accepted; mesh=mdlMage(Clone), islands="));
        Assert.True(Logged("candidate triangles=12/12"));
    }

    [Fact]
    public void EldritchIsLockedByMasteryBoundToWarlockBody()
    {
        SpawnWarlock();
        var skins = WarlockPrefab.GetComponentInChildren<ModelSkinController>(true).skins;
        Assert.Equal(new[] { "WARLOCK_SKIN_RED", "WARLOCK_SKIN_GREEN" }, skins.Select(s => s.nameToken));
        Assert.Null(skins[0].unlockableDef);
        // Only the green skin is locked, behind the Skins.Warlock.Mastery unlockable found in the
        // catalog.
        Assert.Equal("Skins.Warlock.Mastery", skins[1].unlockableDef.cachedName);
        Assert.Same(skins[1].unlockableDef, UnlockableCatalog.GetUnlockableDef("Skins.Warlock.Mastery"));

        // The mastery requires the Warlock's body index, and that index is a real one, not None.
        Assert.Equal(BodyCatalog.FindBodyIndex("WarlockBody"), Host.MasteryRequiredBodyIndex("Skins.Warlock.Mastery"));
        Assert.NotEqual(BodyIndex.None, Host.MasteryRequiredBodyIndex("Skins.Warlock.Mastery"));
    }

    [Fact]
    public void EldritchTooltipShowsMasteryAndDefaultIsLeftAlone()
    {
        Boot();
        // Install is called again after the one Boot already ran, and still only one tooltip
        // object exists.
        WarlockSkinTooltip.Install(); // a second install keeps the one object
        Assert.Single(Resources.FindObjectsOfTypeAll<WarlockSkinTooltip>());
        var loadout = Host.OpenLoadout(SurvivorCatalog.FindSurvivorDefFromBody(WarlockPrefab));
        Host.Step(0.02f);
        var eldritch = loadout.tooltips.Single(t => t.titleToken == "WARLOCK_SKIN_GREEN");
        var basic = loadout.tooltips.Single(t => t.titleToken == "WARLOCK_SKIN_RED");
        Assert.Equal("WARLOCK_MASTERY", eldritch.bodyToken);
        Assert.StartsWith("Warlock: Mastery", eldritch.bodyText);
        // The red skin gets an empty body token, so its tooltip carries no mastery text.
        Assert.Equal("", basic.bodyToken);
    }

    [Fact]
    public void DisplayLayersEachNativeEmitterOnceAndNeverItsOwn()
    {
        Boot();
        var display = Host.OpenLoadout(SurvivorCatalog.FindSurvivorDefFromBody(WarlockPrefab)).display;
        Host.Step(0.1f);
        var hand = Named(display, "HandFire").GetComponent<ParticleSystem>();
        // An emitter added after the first step must still be found and layered.
        var late = new GameObject("LateEmitter").AddComponent<ParticleSystem>();
        late.transform.SetParent(display.transform, false);
        Host.Step(0.1f);

        Assert.Single(display.GetComponentsInChildren<WarlockAppearance>(true));
        Assert.Single(display.GetComponentsInChildren<Transform>(true), t => t.name == "WarlockFittedCowl");
        foreach (var particles in display.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The layers are the OccultOwnedEmitter children directly under this particle system,
            // sorted by name.
            var layers = particles.GetComponentsInChildren<OccultOwnedEmitter>(true).Where(o => o.transform.parent == particles.transform).Select(o => o.name).OrderBy(n => n);
            // A mod-owned emitter gets no layers of its own. Each native one gets one black wisp
            // and one green curl, and its own renderer is hidden.
            if (particles.GetComponent<OccultOwnedEmitter>()) Assert.Empty(layers);
            else
            {
                Assert.Equal(new[] { "OccultBlackWisp", "OccultGreenCurl" }, layers);
                Assert.False(particles.GetComponent<ParticleSystemRenderer>().enabled);
            }
        }
        Assert.True(Named(hand.gameObject, "OccultGreenCurl").GetComponent<ParticleSystem>().isPlaying);
        Assert.False(Named(Named(display, "JetOn").gameObject, "OccultGreenCurl").GetComponent<ParticleSystem>().isPlaying); // inactive native jet
        // Every light on the display is set to the same green.
        Assert.True(display.GetComponentsInChildren<Light>(true).All(l => l.color == new Color(0.08f, 1f, 0.22f)));
        // The late emitter is reported once, as the single new native emitter.
        Assert.Single(Log, l => l.Contains("new native emitters=1, tracked=3"));

        // Removing the palette re-enables the native renderer and deletes the owned layers.
        Object.DestroyImmediate(display.GetComponent<MagicParticlePalette>());
        Host.Step(0.02f);
        Assert.True(hand.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.Empty(hand.GetComponentsInChildren<OccultOwnedEmitter>(true));
    }
}
