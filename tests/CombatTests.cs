/*
 * Checks Warlock combat against Mage bodies spawned on the monster team: Eldritch Blast damage,
 * beam and cooldown; Hex targeting by angle to the crosshair; the Hex damage bonus for the caster;
 * and chained Hex detonations on kills. Arena boots a short Hex (0.5 s cooldown, 2 s duration) and
 * sets crit to zero, so every damage figure is exact. The last test drives CurseDetonations
 * directly. It shows that nested detonations are queued instead of run recursively, that
 * duplicates are dropped, and that the queue can still be used after a callback throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WarlockMod.Tests;

public sealed class CombatTests : HostTest
{
    private CharacterBody warlock;
    private WarlockTracker Tracker => warlock.GetComponent<WarlockTracker>();

    /// <summary>Boots with a short Hex, spawns the Warlock (no crits) at the origin facing +z.</summary>
    private void Arena()
    {
        Boot("[Hex]", "Cooldown seconds = 0.5", "Duration seconds = 2");
        warlock = Host.Spawn(WarlockPrefab, Vector3.zero, TeamIndex.Player);
        warlock.crit = 0f;
        Host.Step(0.1f);
    }

    private HealthComponent Monster(float x, float z, float health = 110f)
    {
        var body = Host.Spawn(MagePrefab, new Vector3(x, 0f, z), TeamIndex.Monster);
        // Health is set after spawning, so each monster starts at a known value: 110 unless
        // another is given.
        body.healthComponent.health = health;
        return body.healthComponent;
    }

    /// <summary>
    /// A plain hit from the given attacker, applied at the victim's core position.
    /// </summary>
    private void Hit(HealthComponent victim, GameObject attacker, float damage) =>
        victim.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, position = victim.body.corePosition });

    [Fact]
    public void EldritchBlastHitsTheAimedEnemyBeamFromMuzzleToHitCooldownAfterRecovery()
    {
        Arena();
        var behind = Monster(0f, -10f);
        var target = Monster(0f, 6f);
        Host.Step(0.1f);
        Ray aim = Host.AimAt(warlock, target.body.corePosition);

        Assert.True(Host.Press(warlock, SkillSlot.Primary));

        Assert.Equal(110f - warlock.damage * Plugin.BlastDamage.Value, target.health, 3);
        Assert.Equal(110f, behind.health);
        var wisps = Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "OccultImpactWisps").ToArray();
        Assert.Equal(2, wisps.Length);
        Assert.All(wisps, p => Assert.True(p.isPlaying));
        var beam = Object.FindObjectsOfType<EldritchBeamVisual>().Single().GetComponent<EffectComponent>().effectData;
        Assert.Equal(aim.origin, beam.start);
        // The beam ends where the 0.4 m bullet meets the 0.4 m hurtbox, 6 m ahead.
        Assert.Equal(5.2f, beam.origin.z, 2);
        // A zero cross product puts the beam's end point on the aim ray.
        Assert.Equal(0f, Vector3.Cross(aim.direction, beam.origin - beam.start).magnitude, 3);
        // Recovery 0.8 s, then the 0.25 s recharge.
        Host.Step(0.85f);
        // 0.85 s is past the 0.8 s recovery but short of 0.8 + 0.25 = 1.05 s, so this press fails.
        // Another 0.3 s brings the total to 1.15 s, and the next press succeeds.
        Assert.False(Host.Press(warlock, SkillSlot.Primary));
        Host.Step(0.3f);
        Assert.True(Host.Press(warlock, SkillSlot.Primary));
    }

    [Fact]
    public void HexWaitsForTheBlastBonusOnHitsKillDetonatesOnNeighbour()
    {
        Arena();
        var first = Monster(0f, 6f);
        var second = Monster(1f, 6f);
        Host.Step(0.1f);
        Host.AimAt(warlock, first.body.corePosition);
        Host.Press(warlock, SkillSlot.Primary);
        // Hex is refused while the Blast's recovery still runs and accepted after 0.85 s.
        Assert.False(Host.Press(warlock, SkillSlot.Secondary));
        Host.Step(0.85f);

        Assert.True(Host.Press(warlock, SkillSlot.Secondary));

        Assert.True(first.body.HasBuff(Plugin.HexBuff));
        Assert.Single(Object.FindObjectsOfType<HexVisual>());
        float hit = warlock.damage * Plugin.BlastDamage.Value, before = first.health;
        Host.Step(0.4f);
        Host.Press(warlock, SkillSlot.Primary);
        Assert.Equal(before - hit * (1f + Plugin.HexBonus.Value), first.health, 3);
        // At 1.5 s after the Hex, still inside its 2 s duration, the next Blast kills the first
        // monster. Its detonation hits the neighbour 1 m away for HexDeathDamage and leaves the
        // caster unharmed.
        Host.Step(1.1f);
        Host.Press(warlock, SkillSlot.Primary);
        Assert.False(first.alive);
        Assert.Equal(110f - warlock.damage * Plugin.HexDeathDamage.Value, second.health, 3);
        Assert.Equal(110f, warlock.healthComponent.health);
    }

    [Fact]
    public void HexMarksTheEnemyNearestTheCrosshairNotBehindAWallOrBeyond12Degrees()
    {
        Arena();
        // nine is nearer than five but further from the crosshair.
        var walled = Monster(0f, 10f);
        // nine lies 9 degrees off the aim at about 10.1 m; five lies 5 degrees off at about 14.1
        // m. The smaller angle must win over the shorter distance.
        var nine = Monster(10f * MathF.Tan(9f * MathF.PI / 180f), 10f);
        var five = Monster(14f * MathF.Tan(5f * MathF.PI / 180f), 14f);
        // wide sits about 14 degrees off the -x aim used later, beyond the 12 degree limit.
        var wide = Monster(-10f, 10f * MathF.Tan(14f * MathF.PI / 180f));
        // A thin wall at z 5 blocks the line to walled, which lies straight on the crosshair.
        Host.Wall(new Vector3(0f, 1f, 5f), new Vector3(0.4f, 3f, 0.2f));
        Host.Step(0.1f);

        Host.Aim(warlock, new Vector3(0f, 0.2f, 10f));
        Assert.True(Host.Press(warlock, SkillSlot.Secondary));
        Assert.Equal(new[] { five }, Tracker.targets);
        Assert.True(five.body.HasBuff(Plugin.HexBuff));
        Assert.False(walled.body.HasBuff(Plugin.HexBuff) || nine.body.HasBuff(Plugin.HexBuff));

        // Aiming -x: the only enemy near the crosshair is 14 degrees off, so nobody is marked.
        Host.Step(1f);
        Host.Aim(warlock, new Vector3(-10f, 0.2f, 0f));
        Assert.True(Host.Press(warlock, SkillSlot.Secondary));
        Assert.DoesNotContain(wide, Tracker.targets);
        Assert.False(wide.body.HasBuff(Plugin.HexBuff));
    }

    [Fact]
    public void HexBonusOnlyForTheCastersHitsOnTheHexedTargetWhileTheHexRuns()
    {
        Arena();
        var hexed = Monster(0f, 6f);
        var other = Monster(5f, 6f);
        var stranger = Monster(-5f, 6f).gameObject;
        Host.Step(0.1f);
        Tracker.Mark(new[] { hexed });
        int reports = 0;
        Action<DamageReport> count = r => reports++;
        // onServerDamageDealt is static, so the handler is removed in finally even when an
        // assertion fails.
        GlobalEventManager.onServerDamageDealt += count;
        try
        {
            Hit(hexed, warlock.gameObject, 20f);
            Assert.Equal(110f - 20f * (1f + Plugin.HexBonus.Value), hexed.health, 3);
            // One caster hit on the hexed target raises two server damage reports.
            Assert.Equal(2, reports);
            Hit(hexed, stranger, 20f);
            Hit(other, warlock.gameObject, 20f);
            // The stranger's 20 lands without the bonus: 110 - 20(1 + bonus) - 20 = 110 - 20(2 +
            // bonus). The caster's hit on the unmarked monster also lands without it.
            Assert.Equal(110f - 20f * (2f + Plugin.HexBonus.Value), hexed.health, 3);
            Assert.Equal(90f, other.health, 3);
            Host.Step(Plugin.HexDuration.Value + 0.1f);
            float before = hexed.health;
            Hit(hexed, warlock.gameObject, 20f);
            Assert.Equal(before - 20f, hexed.health, 3);
        }
        finally { GlobalEventManager.onServerDamageDealt -= count; }
    }

    [Fact]
    public void HexDetonationChainsThroughHexedNeighboursNotForOthersKillsOrAfterExpiry()
    {
        Arena();
        float blast = warlock.damage * Plugin.HexDeathDamage.Value;
        // A kill by the caster detonates; the hexed neighbour dies to it and detonates in turn.
        var a = Monster(0f, 6f, 1f);
        var b = Monster(2f, 6f, 1f);
        var c = Monster(10f, 6f);
        Host.Step(0.1f);
        Tracker.Mark(new[] { a, b });
        Hit(a, warlock.gameObject, 5f);
        Assert.False(b.alive);
        Assert.Equal(110f - blast, c.health, 3);
        Assert.Equal(110f, warlock.healthComponent.health);

        // Killed by someone else: no detonation.
        var d = Monster(0f, -20f, 1f);
        var near = Monster(1f, -20f);
        Host.Step(0.1f);
        Tracker.Mark(new[] { d });
        Hit(d, near.gameObject, 5f);
        Assert.Equal(110f, near.health);

        // Killed by the caster after the Hex ran out: no detonation.
        var e = Monster(0f, 20f, 1f);
        var close = Monster(1f, 20f);
        Host.Step(0.1f);
        Tracker.Mark(new[] { e });
        Host.Step(Plugin.HexDuration.Value + 0.1f);
        Hit(e, warlock.gameObject, 5f);
        Assert.False(e.alive);
        Assert.Equal(110f, close.health);
    }

    [Fact]
    public void CurseDetonationsQueuesNestedDetonationsAndRecoversAfterAThrow()
    {
        // Victims are plain ints. cursed holds the ones still marked, and detonate records the
        // call order and the deepest nesting.
        var detonations = new CurseDetonations<int>();
        var cursed = new HashSet<int> { 1, 2, 3, 4, 5 };
        var order = new List<int>();
        int depth = 0, deepest = 0;
        Action<int> detonate = null;
        detonate = victim =>
        {
            deepest = Math.Max(deepest, ++depth);
            order.Add(victim);
            if (victim == 1)
            {
                // Inside victim 1's detonation, 2 is queued twice and 3 is queued with false.
                detonations.TryQueue(2, cursed, true, detonate);
                detonations.TryQueue(2, cursed, true, detonate);
                detonations.TryQueue(3, cursed, false, detonate);
            }
            depth--;
        };
        detonations.TryQueue(1, cursed, true, detonate);
        // Only 1 and 2 ran, each once, and a deepest of 1 shows that 2 waited for 1 to finish
        // rather than nesting. 3, queued with false, stays cursed with 4 and 5, while 1 and 2 have
        // been removed.
        Assert.Equal(new[] { 1, 2 }, order);
        Assert.Equal(1, deepest);
        Assert.Equal(new[] { 3, 4, 5 }, cursed.OrderBy(v => v));

        Assert.Throws<InvalidOperationException>(() => detonations.TryQueue(3, cursed, true, v =>
        {
            // The throwing callback queues 4 before it throws; the exception must still reach the
            // caller.
            detonations.TryQueue(4, cursed, true, detonate);
            throw new InvalidOperationException();
        }));
        detonations.TryQueue(5, cursed, true, detonate);
        // After the throw, 4 never ran and a fresh TryQueue(5) runs at once, so the queue was left
        // empty and idle.
        Assert.Equal(new[] { 1, 2, 5 }, order);
    }
}
