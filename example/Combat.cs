/*
 * Stages a Warlock against two MageBody monsters and prints Eldritch Blast, Hex and what follows
 * from them. Two handlers on the global damage and death events print every hit and kill while
 * subscribed, so their lines interleave with the Press results. The Warlock fires once, tries Hex
 * during recovery and again after 0.85 s, then keeps blasting MonsterA until it dies or four more
 * shots are spent, and finally casts Hex at empty space. The handlers are removed and all three
 * bodies destroyed at the end.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using WarlockMod;
using Object = UnityEngine.Object;

internal static partial class Example
{
    internal static void Combat()
    {
        Section("Combat: Eldritch Blast, Hex, its bonus damage and death detonation");
        var warlock = Host.Spawn(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("WarlockBody")), Vector3.zero, TeamIndex.Player);
        var mage = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MageBody");
        var first = Host.Spawn(mage, new Vector3(0f, 0f, 6f), TeamIndex.Monster);
        var second = Host.Spawn(mage, new Vector3(1f, 0f, 6f), TeamIndex.Monster);
        first.name = "MonsterA"; second.name = "MonsterB";
        // First throws if no registered buff is named WarlockHex.
        var hex = GameContent.Buffs.First(b => b.name == "WarlockHex");
        Host.Step(0.1f);
        System.Action<DamageReport> onDamage = r => Print("  hit " + r.victim.name + " for " + r.damageDealt + " (" + r.damageInfo.damageColorIndex + "), health now " + r.victim.health);
        System.Action<DamageReport> onDeath = r => Print("  " + r.victim.name + " died, killed by " + r.attacker.name);
        GlobalEventManager.onServerDamageDealt += onDamage;
        GlobalEventManager.onCharacterDeathServer += onDeath;

        Host.AimAt(warlock, first.corePosition);
        Print("Eldritch Blast at MonsterA (health " + first.healthComponent.health + ", warlock damage " + warlock.damage + "): fired " + Host.Press(warlock, SkillSlot.Primary));
        // First throws if no EldritchBeamVisual exists yet; the effect's start and origin are
        // printed as the beam's two ends, with the core position beside them for comparison.
        var beam = Object.FindObjectsOfType<EldritchBeamVisual>().First().GetComponent<EffectComponent>().effectData;
        Print("MonsterA health after: " + first.healthComponent.health + "; beam from " + beam.start + " (muzzle " + warlock.corePosition + ") to " + beam.origin);
        Print("Hex pressed during the Blast's recovery: fired " + Host.Press(warlock, SkillSlot.Secondary));
        Host.Step(0.85f);
        Print("Hex after recovery (hits marked Void are the Hex bonus): fired " + Host.Press(warlock, SkillSlot.Secondary) + "; MonsterA buff " + first.HasBuff(hex)
            + ", hex visuals " + Object.FindObjectsOfType<HexVisual>().Length);
        // Runs shots 2 through 5 at most, each after 1.1 s, and stops as soon as MonsterA is dead,
        // so an early kill skips the remaining presses.
        for (int shot = 2; first.healthComponent.alive && shot < 6; shot++)
        {
            Host.Step(1.1f);
            Print("Blast " + shot + ": fired " + Host.Press(warlock, SkillSlot.Primary));
        }
        // A short step lets a death detonation spawn its visuals and reach MonsterB before they
        // are counted.
        Host.Step(0.1f);
        Print("MonsterA alive " + first.healthComponent.alive + "; MonsterB health " + second.healthComponent.health
            + "; detonation visuals " + Object.FindObjectsOfType<CurseDetonationVisual>().Length);

        Host.Step(8f);
        // Aiming along -z points away from both monsters at z=6, so this Hex has no target; the
        // count of Hex-buffed bodies shows whether anything got it anyway.
        Host.Aim(warlock, -Vector3.forward);
        Print("Hex at empty space: fired " + Host.Press(warlock, SkillSlot.Secondary) + "; bodies with the Hex buff "
            + Object.FindObjectsOfType<CharacterBody>().Count(b => b.HasBuff(hex)) + ", hex visuals " + Object.FindObjectsOfType<HexVisual>().Length);
        // These are static events, so without unsubscribing the handlers would keep printing
        // during the later scenes.
        GlobalEventManager.onServerDamageDealt -= onDamage;
        GlobalEventManager.onCharacterDeathServer -= onDeath;
        Object.Destroy(warlock.gameObject); Object.Destroy(first.gameObject); Object.Destroy(second.gameObject);
        Host.Step(0.1f);
    }
}
