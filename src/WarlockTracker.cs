/*
 * Keeps one caster's Hex state on the server. Mark replaces the hexed set, sets an expiry time,
 * and attaches a visual and a timed buff. While the hex lasts, this caster's hits on a hexed
 * target deal extra damage. Deaths are handed to a detonation queue that may call Detonate for an
 * area blast. Event subscriptions follow enable and disable, and disabling also clears all marks.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WarlockMod;

// Server-owned Hex state. Cosmetics are derived from it and no client authority
// is involved in marking, damage amplification or removal.
public sealed class WarlockTracker : MonoBehaviour
{
    /// <summary>
    /// The hexed victims. OnDamage checks membership, and OnDeath passes the set to the detonation
    /// queue.
    /// </summary>
    internal readonly HashSet<HealthComponent> targets = new HashSet<HealthComponent>();
    private readonly List<HexVisual> markers = new List<HexVisual>();
    private readonly CurseDetonations<HealthComponent> detonations =
        new CurseDetonations<HealthComponent>();
    /// <summary>
    /// Hex expiry in Time.fixedTime. For example, fixedTime 100 with HexDuration 8 gives 108.
    /// </summary>
    internal float until;
    /// <summary>
    /// Guards against re-entry. The bonus TakeDamage raises onServerDamageDealt again, and without
    /// this guard it would recurse.
    /// </summary>
    private bool applyingBonus;

    private void OnEnable()
    {
        // These are global events, so every tracker sees every damage and death and filters by
        // attacker.
        GlobalEventManager.onServerDamageDealt += OnDamage;
        GlobalEventManager.onCharacterDeathServer += OnDeath;
    }
    private void OnDisable()
    {
        GlobalEventManager.onServerDamageDealt -= OnDamage;
        GlobalEventManager.onCharacterDeathServer -= OnDeath;
        Clear();
    }

    private void Clear()
    {
        foreach (HexVisual marker in markers)
        {
            if (marker) Object.Destroy(marker.gameObject);
        }
        markers.Clear();
        targets.Clear();
    }

    internal void Mark(IEnumerable<HealthComponent> victims)
    {
        Clear();
        until = Time.fixedTime + Plugin.HexDuration.Value;
        foreach (HealthComponent victim in victims)
        {
            // Null, dead and duplicate victims are skipped.
            if (!victim || !victim.alive || !targets.Add(victim)) continue;
            HexVisual visual = HexVisual.Attach(this, victim);
            if (visual) markers.Add(visual);
            victim.body.AddTimedBuff(Plugin.HexBuff, Plugin.HexDuration.Value);
        }
    }

    private void OnDeath(DamageReport report)
    {
        if (!NetworkServer.active || report == null) return;
        // The detonate flag is true only when this caster landed the kill before expiry.
        bool detonate = report.attacker == gameObject && Time.fixedTime < until;
        try
        {
            detonations.TryQueue(report.victim, targets, detonate, Detonate);
        }
        catch (System.Exception error)
        {
            // Failures are logged rather than thrown out of the global death event.
            Debug.LogWarning("Warlock Hex death damage failed: " + error);
        }
    }

    private void Detonate(HealthComponent victim)
    {
        CharacterBody body = GetComponent<CharacterBody>();
        // Nothing happens if the victim or the caster's body or team is gone.
        if (!victim || !victim.body || !body || !body.teamComponent) return;
        Vector3 position = victim.body.corePosition;
        float radius = Plugin.HexDeathRadius.Value;
        new BlastAttack
        {
            attacker = gameObject,
            inflictor = gameObject,
            teamIndex = body.teamComponent.teamIndex,
            position = position,
            radius = radius,
            baseDamage = body.damage * Plugin.HexDeathDamage.Value,
            baseForce = 150f,
            procCoefficient = 0f,
            falloffModel = BlastAttack.FalloffModel.None,
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageType = DamageType.Generic,
            crit = false
        }.Fire();
        // The blast has already fired, so a cosmetic failure is only logged.
        try
        {
            HexDeathExplosion.Spawn(position, radius);
            SpellAudio.Play("HexExplosion", position, 1f, gameObject);
        }
        catch (System.Exception error)
        {
            Debug.LogWarning("Warlock Hex death cosmetic failed: " + error.Message);
        }
    }

    private void OnDamage(DamageReport report)
    {
        if (!NetworkServer.active || applyingBonus || !report.victim || !report.victim.alive) return;
        // The bonus applies only to positive, unrejected hits from this caster on a hexed target
        // before expiry.
        if (Time.fixedTime >= until || report.attacker != gameObject
            || !targets.Contains(report.victim)
            || report.damageInfo.rejected || report.damageDealt <= 0f) return;
        applyingBonus = true;
        try
        {
            report.victim.TakeDamage(new DamageInfo
            {
                attacker = gameObject,
                inflictor = gameObject,
                damage = report.damageInfo.damage * Plugin.HexBonus.Value,
                position = report.damageInfo.position,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Void,
                crit = false,
                inflictedHurtbox = report.damageInfo.inflictedHurtbox
                    ? report.damageInfo.inflictedHurtbox : report.victim.body.mainHurtBox,
                damageType = DamageType.Generic
            });
        }
        finally { applyingBonus = false; }
    }
}
