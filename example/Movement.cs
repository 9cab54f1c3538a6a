// Shadow Step (utility) and Ritual (special), around x=40: a wall on the floor, blinks toward open floor,
// toward the wall and into it; then a Ritual under two monsters with an ally standing inside.
using RoR2;
using UnityEngine;
using WarlockMod;

internal static partial class Example
{
    internal static void Movement()
    {
        var warlock = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("WarlockBody"));
        var mage = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MageBody");
        // A centre at z=-8 with depth 1 puts the near face at z=-7.5, and height 4 centred at y=2
        // spans y=0 to y=4.
        var wall = Host.Wall(new Vector3(40f, 2f, -8f), new Vector3(12f, 4f, 1f));
        Section("Shadow Step: blink toward the aim (wall face at z=-7.5)");
        Step(warlock, new Vector3(40f, 0f, 0f), Vector3.right, "open floor");
        // From z=-3, aiming along -z leaves 4.5 m to the face at -7.5.
        Step(warlock, new Vector3(40f, 0f, -3f), -Vector3.forward, "wall 4.5 m ahead");
        // Starts 0.6 m from the face (-6.9 against -7.5), so the blink begins almost touching the
        // wall.
        Step(warlock, new Vector3(40f, 0f, -6.9f), -Vector3.forward, "point-blank into the wall");
        Object.Destroy(wall);

        Section("Ritual: a zone under two monsters, an ally inside");
        var caster = Host.Spawn(warlock, new Vector3(40f, 0f, 15f), TeamIndex.Player);
        var a = Host.Spawn(mage, new Vector3(44f, 0f, 26f), TeamIndex.Monster);
        var b = Host.Spawn(mage, new Vector3(47f, 0f, 24f), TeamIndex.Monster);
        var ally = Host.Spawn(warlock, new Vector3(45f, 0f, 27f), TeamIndex.Player);
        Host.Step(0.1f);
        // Aims between the monsters at (44,26) and (47,24), about 1.4 m and 2.2 m from that point;
        // the ally at (45,27) stands 2 m from it.
        Host.AimAt(caster, new Vector3(45f, 0f, 25f));
        Print("press Special: " + Host.Press(caster, SkillSlot.Special));
        Host.Step(0.02f);
        // [0] throws if the press made no HadarZone.
        var zone = Object.FindObjectsOfType<HadarZone>()[0];
        // Every printed t is measured from here.
        float cast = Time.time;
        Print("zone at " + zone.transform.position + "; buildup 0.5 s, ticks every 0.5 s, HadarDuration 6 s (defaults)");
        // With 0.02 s already stepped, the first loop print falls at t≈0.73 and each later one 0.5
        // s on, between the 0.5 s ticks named above rather than on them.
        Host.Step(0.23f);
        // Fifteen 0.5 s steps reach t≈7.73, past 0.5 s buildup plus 6 s duration. The loop ends
        // after the first print that finds the zone gone.
        for (int i = 0; i < 15; i++)
        {
            Host.Step(0.5f);
            // Unity's bool conversion turns false once the zone is destroyed, even though the
            // reference itself is not null.
            bool live = zone;
            Print("t=" + (Time.time - cast).ToString("0.00") + "s zone " + (live ? "up" : "gone") + ", monsters " + a.healthComponent.health + "/"
                + b.healthComponent.health + " hp, Slow50 " + a.HasBuff(RoR2Content.Buffs.Slow50) + "/" + b.HasBuff(RoR2Content.Buffs.Slow50)
                + "; ally " + ally.healthComponent.health + " hp, Slow50 " + ally.HasBuff(RoR2Content.Buffs.Slow50));
            if (!live) break;
        }
        foreach (var body in new[] { caster, a, b, ally }) Object.Destroy(body.gameObject);
        Host.Step(0.02f);
    }

    /// <summary>
    /// Spawns a fresh body for each blink and prints the feet before the press. It then reports
    /// invisibility, hurtbox and Weapon state 0.1 s in, and the final feet and straight-line
    /// distance 0.7 s after the press.
    /// </summary>
    static void Step(GameObject prefab, Vector3 feet, Vector3 direction, string what)
    {
        var body = Host.Spawn(prefab, feet, TeamIndex.Player);
        // One short step after spawning, before the foot position is read as the starting point.
        Host.Step(0.02f);
        Vector3 before = body.footPosition;
        Host.Aim(body, direction);
        Print(what + ": press Utility " + Host.Press(body, SkillSlot.Utility) + ", feet " + before);
        Host.Step(0.1f);
        var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
        Print("  mid-slide: invisibilityCount " + model.invisibilityCount + ", hurtbox active " + body.mainHurtBox.gameObject.activeInHierarchy
            + ", Weapon state " + EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state.GetType().Name);
        Host.Step(0.6f);
        Print("  after: feet " + body.footPosition + ", moved " + Vector3.Distance(before, body.footPosition).ToString("0.00")
            + " m, invisibilityCount " + model.invisibilityCount + ", hurtbox active " + body.mainHurtBox.gameObject.activeInHierarchy);
        Object.Destroy(body.gameObject);
        Host.Step(0.02f);
    }
}
