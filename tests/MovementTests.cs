/*
 * Drives a blink utility and a damage-zone special through a test host: each test boots with
 * config lines, lays a floor, spawns bodies, aims, presses a skill slot and advances simulated
 * time in fixed steps. It then checks feet positions, health, buffs, hurtbox state and model
 * invisibility. Stage must run before Spawn, since the host is booted there. The Ritual helper
 * samples the victim's health after every 0.02 s step and timestamps each change, so each list
 * entry is one hit.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace WarlockMod.Tests;

/// <summary>Shadow Step (utility blink) and Ritual (special zone), on a floor whose top is y = 0.</summary>
public class MovementTests : HostTest
{
    private void Stage(params string[] config)
    {
        // Config lines pass as a section header followed by "key = value" settings; an empty call
        // boots with defaults.
        Boot(config);
        Host.Floor(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
    }

    /// <summary>
    /// Crit is zeroed so no hit can crit and change the tick amounts checked later. Health and full
    /// health are both set to 1000, which is the baseline every damage assertion subtracts from.
    /// </summary>
    private CharacterBody Spawn(Vector3 feet, TeamIndex team = TeamIndex.Player, GameObject prefab = null)
    {
        var body = Host.Spawn(prefab ?? WarlockPrefab, feet, team);
        body.crit = 0f;
        body.healthComponent.health = body.healthComponent.fullHealth = 1000f;
        // One 0.02 s step lets the new body settle before it is aimed or pressed.
        Host.Step(0.02f);
        return body;
    }

    private static CharacterModel Model(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<CharacterModel>();

    /// <summary>
    /// True only while the "Weapon" state machine's current state is MistyStep.
    /// </summary>
    private static bool Sliding(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state is MistyStep;

    /// <summary>Visible, hittable, motor on and out of the blink state.</summary>
    private static void AssertRestored(CharacterBody body)
    {
        Assert.Equal(0, Model(body).invisibilityCount);
        Assert.True(body.mainHurtBox.gameObject.activeInHierarchy);
        Assert.True(body.characterMotor.enabled);
        Assert.False(Sliding(body));
    }

    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected + " got " + actual);

    private CharacterBody Step(Vector3 feet, Vector3 direction)
    {
        var body = Spawn(feet);
        Host.Aim(body, direction);
        Assert.True(Host.Press(body, SkillSlot.Utility));
        // 0.7 s is long enough for a full blink to land; the first test checks the landing point
        // after 0.2 + 0.5 s.
        Host.Step(0.7f);
        return body;
    }

    [Fact]
    public void ShadowStepBlinksStepDistanceAlongAimHiddenWhileSlidingCappedAt25()
    {
        Stage("[Misty Step]", "Maximum range metres = 10");
        var body = Spawn(Vector3.zero);
        // (3, 0, 4) normalises to (0.6, 0, 0.8), so a 10 m blink should land at (6, 0, 8).
        Vector3 aim = new Vector3(3f, 0f, 4f).normalized;
        Host.Aim(body, aim);
        Assert.True(Host.Press(body, SkillSlot.Utility));
        var mist = Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == "WarlockMistyStepCloud(Clone)");
        // The cloud appears one metre above the feet, which start at the origin.
        Near(Vector3.up, mist.transform.position);
        Assert.True(mist.isPlaying);
        Host.Step(0.2f);
        Assert.True(Sliding(body));
        Assert.Equal(1, Model(body).invisibilityCount);
        Assert.False(body.mainHurtBox.gameObject.activeInHierarchy);
        Assert.False(body.characterMotor.enabled);
        // Partway through the slide, after 0.2 s, the feet are 2 to 8 m out, so the move is
        // gradual.
        Assert.InRange(body.footPosition.magnitude, 2f, 8f);
        Host.Step(0.5f);
        Near(aim * 10f, body.footPosition);
        AssertRestored(body);

        // The entry holds the setting to its range and the blink to 25 m.
        Plugin.StepDistance.Value = 40f;
        // Starting at (0, 0, -20) and aiming along -x, a requested 40 m blink ends 25 m away at
        // (-25, 0, -20).
        Near(new Vector3(-25f, 0f, -20f), Step(new Vector3(0f, 0f, -20f), -Vector3.right).footPosition);
    }

    [Fact]
    public void ShadowStepCasterDyingMidSlideStopsAndRestoresModelAndHurtboxes()
    {
        Stage();
        var body = Spawn(Vector3.zero);
        Host.Aim(body, Vector3.right);
        Assert.True(Host.Press(body, SkillSlot.Utility));
        Host.Step(0.2f);
        Assert.Equal(1, Model(body).invisibilityCount);
        // Zeroing health kills the caster mid-slide; 0.06 s later everything must be restored.
        body.healthComponent.health = 0f;
        Host.Step(0.06f);
        AssertRestored(body);
        float stopped = body.footPosition.x;
        Assert.InRange(stopped, 5f, 20f);
        Host.Step(0.5f);
        // The position is compared exactly, so any leftover slide motion fails this check.
        Assert.Equal(stopped, body.footPosition.x);
    }

    [Fact]
    public void ShadowStepStopsShortOfWallsAndCurbsLandsOnAimedFloorPointBlankDoesNotMove()
    {
        Stage();
        Host.Wall(new Vector3(0f, 2f, -8f), new Vector3(12f, 4f, 1f)); // face at z = -7.5
        Host.Wall(new Vector3(20.15f, 0.25f, 0f), new Vector3(0.5f, 0.5f, 12f)); // curb below the aim, face at x = 19.9

        var toWall = Step(new Vector3(0f, 0f, -3f), -Vector3.forward);
        // The wall face is at z = -7.5, so the caster must stop at least 0.5 m in front of it.
        Assert.InRange(toWall.footPosition.z, -7.5f + 0.5f, -6.5f);
        AssertRestored(toWall);

        // The aim passes over the curb, so only the slide's sweep stops the capsule.
        var overCurb = Step(new Vector3(15f, 0f, 0f), Vector3.right);
        // 19.9 - 0.48 - 0.08 gives 19.34, allowed within 0.02.
        Assert.Equal(19.9f - 0.48f - 0.08f, overCurb.footPosition.x, 0.02f); // the swept capsule stops Clearance short
        AssertRestored(overCurb);

        var down = Spawn(new Vector3(-20f, 0f, 0f));
        Host.AimAt(down, new Vector3(-14f, 0f, 3f));
        Assert.True(Host.Press(down, SkillSlot.Utility));
        Host.Step(0.7f);
        // The aimed point is on the floor, 6 m along x and 3 m along z. The body lands there
        // lifted 0.08 m.
        Near(new Vector3(-14f, 0.08f, 3f), down.footPosition);

        // This body starts 0.6 m from the wall face and aims into it. The press succeeds, but
        // invisibility never rises and the feet stay within 1 mm.
        var blocked = Spawn(new Vector3(4f, 0f, -6.9f));
        Host.Aim(blocked, -Vector3.forward);
        Assert.True(Host.Press(blocked, SkillSlot.Utility));
        Assert.Equal(0, Model(blocked).invisibilityCount);
        Host.Step(0.04f);
        AssertRestored(blocked);
        Near(new Vector3(4f, 0f, -6.9f), blocked.footPosition, 0.001f);
    }

    /// <summary>Presses Ritual at the floor point, then records (seconds since the press, health) for each hit on victim.</summary>
    private List<(float time, float health)> Ritual(CharacterBody caster, Vector3 point, CharacterBody victim, float seconds, out float zoneGone)
    {
        Host.AimAt(caster, point);
        Assert.True(Host.Press(caster, SkillSlot.Special));
        float start = Time.time, last = victim.healthComponent.health;
        var zone = Object.FindObjectsOfType<HadarZone>().Single();
        Near(point, zone.transform.position);
        var hits = new List<(float, float)>();
        // Stays -1 if the zone outlives the sampling window.
        zoneGone = -1f;
        while (Time.time - start < seconds)
        {
            Host.Step(0.02f);
            // The tuple assignment also updates last, so the next change is measured against this
            // hit.
            if (victim.healthComponent.health != last) hits.Add((Time.time - start, last = victim.healthComponent.health));
            // A destroyed zone compares false through Unity's object check. Only the first such
            // step is recorded.
            if (!zone && zoneGone < 0f) zoneGone = Time.time - start;
        }
        return hits;
    }

    [Fact]
    public void RitualBuildupThenTicksSlowsEnemiesNotAlliesEndsAfterDurationFromEruption()
    {
        Stage("[Hunger of Hadar]", "Duration seconds = 2.2", "Damage coefficient per second = 3", "Expanded radius metres = 5");
        var caster = Spawn(new Vector3(0f, 0f, -12f));
        var inside = Spawn(new Vector3(2f, 0f, 0f), TeamIndex.Monster, MagePrefab);
        var outside = Spawn(new Vector3(7f, 0f, 0f), TeamIndex.Monster, MagePrefab);
        var ally = Spawn(new Vector3(-2f, 0f, 1f), TeamIndex.Player, MagePrefab);

        var hits = Ritual(caster, Vector3.zero, inside, 3.2f, out float gone);

        // 0.5 s buildup, then one tick per 0.5 s of active time: 0.5 + 0.5 ... 0.5 + 2.0.
        Assert.Equal(4, hits.Count);
        // Expected hits are about 1.0, 1.5, 2.0 and 2.5 s after the press.
        for (int i = 0; i < 4; i++) Assert.InRange(hits[i].time, 0.97f + 0.5f * i, 1.03f + 0.5f * i);
        // Each tick deals damage × 3 per second × 0.5 s.
        float tick = caster.damage * 3f * 0.5f;
        Assert.Equal(new[] { 1000f - tick, 1000f - 2 * tick, 1000f - 3 * tick, 1000f - 4 * tick }, hits.Select(h => h.health));
        // 0.5 s buildup plus 2.2 s duration puts removal near 2.7 s.
        Assert.InRange(gone, 2.66f, 2.76f);
        Assert.True(inside.HasBuff(RoR2Content.Buffs.Slow50));
        // The outside mage sits 7 m out, beyond the 5 m radius; the ally is on the caster's team.
        // Neither takes damage or the slow.
        Assert.Equal(1000f, outside.healthComponent.health);
        Assert.Equal(1000f, ally.healthComponent.health);
        Assert.False(outside.HasBuff(RoR2Content.Buffs.Slow50));
        Assert.False(ally.HasBuff(RoR2Content.Buffs.Slow50));
    }

    [Fact]
    public void RitualAttackSpeedWidensRadiusAndQuickensTicksNotTheTickDamage()
    {
        Stage();
        var caster = Spawn(new Vector3(0f, 0f, -12f));
        caster.attackSpeed = 2.5f; // radius 9 x 1.15, ticks every 0.5 / 1.3 s
        // The hurtbox surface is about 9.4 m from the centre: outside 9, inside 10.35.
        var edge = Spawn(new Vector3(9.8f, 0f, 0f), TeamIndex.Monster, MagePrefab);

        var hits = Ritual(caster, Vector3.zero, edge, 2.5f, out _);

        Assert.True(hits.Count >= 4, "hits " + hits.Count);
        // The first hit falls at 0.5 s buildup plus 0.5 / 1.3 ≈ 0.385 s.
        Assert.InRange(hits[0].time, 0.5f + 0.37f, 0.5f + 0.41f);
        // The mean gap between hits must also be about 0.385 s.
        Assert.InRange((hits.Last().time - hits[0].time) / (hits.Count - 1), 0.37f, 0.40f);
        // With default settings the tick is damage × 2 × 0.5, unchanged by attack speed.
        Assert.Equal(1000f - caster.damage * 2f * 0.5f, hits[0].health);
        Assert.True(edge.HasBuff(RoR2Content.Buffs.Slow50));
        // The bonus is capped at speed 3 and ignores NaN.
        Assert.Equal(1.2f, HadarScaling.RadiusMultiplier(9f), 4);
        Assert.Equal(1.4f, HadarScaling.TickRateMultiplier(9f), 4);
        Assert.Equal(1f, HadarScaling.TickRateMultiplier(float.NaN));
    }

    [Fact]
    public void RitualEndsAtOnceWhenItsOwnerDies()
    {
        Stage();
        var caster = Spawn(new Vector3(0f, 0f, -12f));
        var monster = Spawn(new Vector3(2f, 0f, 0f), TeamIndex.Monster, MagePrefab);
        // 1.2 s covers the first tick at about 1.0 s, so the monster has been hit before the
        // caster dies.
        Ritual(caster, Vector3.zero, monster, 1.2f, out _);
        float health = monster.healthComponent.health;
        Assert.True(health < 1000f);
        caster.healthComponent.health = 0f;
        Host.Step(0.04f);
        // Within 0.04 s of the owner dying, no zone object remains.
        Assert.Empty(Object.FindObjectsOfType<HadarZone>());
        Host.Step(1f);
        // A further second with no health change shows no tick fires after the zone is gone.
        Assert.Equal(health, monster.healthComponent.health);
    }
}
