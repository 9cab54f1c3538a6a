using System.Linq;
using RoR2;
using RoR2.UI;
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
        var infos = model.GetComponent<CharacterModel>().baseRendererInfos;
        Print("renderer materials: " + string.Join(", ", infos.Select(i => i.renderer.name + "=" + i.renderer.sharedMaterial.name)));
        var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
        Print("robe mesh on the renderer: " + skin.sharedMesh.name + " (" + skin.sharedMesh.triangles.Length / 3 + " triangles)");

        Section("Suspension: holding jump in the air");
        body.characterMotor.isGrounded = false;
        var state = Host.Hover(body, true);
        Host.Step(1f);
        Print("hover " + Flames(model, state));
        state = Host.Hover(body, false);
        Host.Step(0.1f);
        Print("landed " + Flames(model, state));

        Section("Skins: choosing Eldritch and back");
        foreach (int index in new[] { 1, 0 })
        {
            var chosen = Host.ChooseSkin(body.gameObject, index);
            Host.Step(0.05f);
            Print(Language.GetString(chosen.nameToken) + ": robe " + skin.sharedMaterial.name + ", trim " + Trim(skin.sharedMaterial));
        }
        Object.Destroy(body.gameObject);

        Section("Selection display and loadout");
        var loadout = Host.OpenLoadout(SurvivorCatalog.FindSurvivorDefFromBody(prefab));
        Host.Step(0.05f);
        var display = loadout.display;
        Print("emitters: " + string.Join(", ", display.GetComponentsInChildren<ParticleSystem>(true)
            .Select(p => p.name + (p.GetComponent<ParticleSystemRenderer>().enabled ? "" : " (hidden)"))));
        Print("lights: " + string.Join(", ", display.GetComponentsInChildren<Light>(true).Select(l => l.name + " " + l.color)));
        var skins = display.GetComponentInChildren<ModelSkinController>().skins;
        foreach (var s in skins)
        {
            var tip = loadout.tooltips.First(t => t.titleToken == s.nameToken);
            Print("skin " + Language.GetString(s.nameToken) + ": " + (s.unlockableDef ? "locked by " + s.unlockableDef.cachedName : "unlocked")
                + ", tooltip \"" + tip.titleText + "\" / \"" + tip.bodyText + "\"");
        }
        Print("mastery achievement counts for body index " + (int)Host.MasteryRequiredBodyIndex("Skins.Warlock.Mastery")
            + " (WarlockBody is " + (int)BodyCatalog.FindBodyIndex("WarlockBody") + ")");
        Object.Destroy(display);
        Host.Step(0.02f);
    }

    static string Flames(Transform model, EntityStates.EntityState state)
    {
        var flames = model.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name.StartsWith("Hover"));
        var jet = model.GetComponent<ChildLocator>().FindChild("JetOn");
        return "(Jet machine " + state.GetType().Name + "): limb flames playing " + flames.Count(p => p.isPlaying) + "/" + flames.Count()
            + ", native jet " + (jet.gameObject.activeInHierarchy ? "active" : "inactive") + ", jet renderers shown "
            + jet.GetComponentsInChildren<ParticleSystemRenderer>(true).Count(r => r.enabled) + ", jet light on " + jet.GetComponentInChildren<Light>(true).enabled;
    }

    static string Trim(Material material)
    {
        var texture = (Texture2D)material.GetTexture("_MainTex");
        return texture.name + " " + texture.GetPixel(0, 0);
    }
}
