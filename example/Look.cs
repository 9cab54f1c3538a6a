/*
 * Spawns a Warlock at x=-40 and prints its costume, its hover flames, its two skins and its
 * character-select display. One SkinnedMeshRenderer is kept through the hover and skin checks, so
 * skin changes are seen through its shared material. Trim reads a pixel from that material's
 * texture, and Flames summarizes the hover particles and the jet child for a given state. The body
 * is destroyed before the loadout display opens, and the display's emitters, lights, skins and
 * tooltips are read from the object Host.OpenLoadout returns.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using WarlockMod;

internal static partial class Example
{
    internal static void Look()
    {
        Section("Costume: the Warlock spawns dressed");
        var prefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("WarlockBody"));
        var body = Host.Spawn(prefab, new Vector3(-40f, 0f, 0f), TeamIndex.Player);
        Host.Step(0.1f);
        var model = body.modelLocator.modelTransform;
        Print("renderers: " + string.Join(", ", model.GetComponent<CharacterModel>().baseRendererInfos
            .Select(i => i.renderer.transform.parent.name + "/" + i.renderer.name + "=" + i.renderer.sharedMaterial.name)));
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
        // The triangles array holds three indices per triangle, so a length of 3000 prints 1000.
        Print("robe mesh: " + skin.sharedMesh.name + " (" + skin.sharedMesh.triangles.Length / 3 + " triangles)");

        Section("Suspension: holding jump in the air");
        // Cleared by hand so the body counts as airborne when Host.Hover holds jump.
        body.characterMotor.isGrounded = false;
        // The returned state is what Flames prints as the Jet machine's state.
        var state = Host.Hover(body, true);
        Host.Step(1f);
        Print("hovering " + Flames(model, state));
        state = Host.Hover(body, false);
        Host.Step(0.1f);
        Print("landed " + Flames(model, state));

        Section("Skins: choosing Eldritch and back");
        // Index 1 first, then back to 0, so the last line shows the look after returning to the
        // first skin.
        foreach (int index in new[] { 1, 0 })
        {
            var chosen = Host.ChooseSkin(body.gameObject, index);
            Host.Step(0.05f);
            // skin was fetched before the change, so reading its sharedMaterial again shows what
            // the chosen skin put on that same renderer.
            Print(Language.GetString(chosen.nameToken) + ": robe " + skin.sharedMaterial.name + ", trim " + Trim(skin.sharedMaterial));
        }
        Object.Destroy(body.gameObject);

        Section("Selection display and loadout");
        var loadout = Host.OpenLoadout(SurvivorCatalog.FindSurvivorDefFromBody(prefab));
        Host.Step(0.05f);
        var display = loadout.display;
        // Emitters carrying an OccultOwnedEmitter are skipped here. They are listed instead as
        // layers under the native emitter that contains them, with the playing ones marked.
        foreach (var native in display.GetComponentsInChildren<ParticleSystem>(true).Where(p => !p.GetComponent<OccultOwnedEmitter>()))
            Print("native emitter " + native.name + ": renderer " + (native.GetComponent<ParticleSystemRenderer>().enabled ? "shown" : "hidden") + ", layers "
                + string.Join(" + ", native.GetComponentsInChildren<OccultOwnedEmitter>(true).Select(o => o.name + (o.GetComponent<ParticleSystem>().isPlaying ? " (playing)" : ""))));
        Print("lights: " + string.Join(", ", display.GetComponentsInChildren<Light>(true).Select(l => l.name + " " + l.color)));
        foreach (var s in display.GetComponentInChildren<ModelSkinController>().skins)
        {
            // First throws if a skin has no tooltip whose title token equals its name token.
            var tip = loadout.tooltips.First(t => t.titleToken == s.nameToken);
            Print("skin " + Language.GetString(s.nameToken) + ": " + (s.unlockableDef ? "locked by " + s.unlockableDef.cachedName : "unlocked")
                + ", tooltip \"" + tip.titleText + "\" / \"" + tip.bodyText + "\"");
        }
        // Both indices are cast to int so the two numbers can be compared on one line.
        Print("mastery achievement counts for body index " + (int)Host.MasteryRequiredBodyIndex("Skins.Warlock.Mastery")
            + " (WarlockBody is " + (int)BodyCatalog.FindBodyIndex("WarlockBody") + ")");
        Object.Destroy(display);
        Host.Step(0.02f);
    }

    static string Flames(Transform model, EntityStates.EntityState state)
    {
        // Only particle systems named Hover… count, inactive ones included, so the total stays
        // fixed and only the playing count changes between states.
        var flames = model.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("Hover")).ToArray();
        // FindChild gives null when there is no JetOn child, and the next line then throws.
        var jet = model.GetComponent<ChildLocator>().FindChild("JetOn");
        return "(Jet machine " + state.GetType().Name + "): limb flames playing " + flames.Count(p => p.isPlaying) + "/" + flames.Length
            + "; native jet " + (jet.gameObject.activeInHierarchy ? "on" : "off") + ", its renderer shown " + jet.GetComponent<ParticleSystemRenderer>().enabled
            + ", light " + jet.GetComponent<Light>().enabled;
    }

    // The copies are no longer readable: read the trim row back the game's way (Blit, ReadPixels).
    static string Trim(Material material)
    {
        var source = material.GetTexture("_MainTex");
        // Blit leaves rt as the active render target, which is what ReadPixels reads; active is
        // cleared before the temporary is released.
        var rt = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, rt);
        var copy = new Texture2D(source.width, source.height);
        // ReadPixels fills the CPU-side copy, so GetPixel can read it without Apply, which only
        // uploads to the GPU.
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(rt);
        // Texture coordinates start at the lower left, so (0, 3) is the first pixel of the fourth
        // row from the bottom.
        return source.name + " " + copy.GetPixel(0, 3);
    }
}
