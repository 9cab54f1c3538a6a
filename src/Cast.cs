/*
 * Defines the Warlock's spell states and the scene objects they create. Each cast ends after a
 * short duration. Eldritch Blast fires one hitscan bullet from the authority instance. Hex picks
 * the enemy closest to the crosshair on the server and hands it to WarlockTracker. The Hadar cast
 * drops a server-side HadarZone at the aimed ground point, and that zone then damages and slows
 * enemies once per interval. SuppressNativeFlames blanks particles and lights under an object
 * every frame, and TravellingMist builds two looping smoke layers that follow a position until
 * Finish is called.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WarlockMod;

/// <summary>
/// Base for every cast: it keeps the aim pose for 2 seconds, asks for PrioritySkill interruption,
/// and returns to the main state once fixedAge reaches duration.
/// </summary>
public abstract class Cast : BaseSkillState
{
    /// <summary>
    /// Default length in seconds. Subclasses may overwrite it in OnEnter, because FixedUpdate reads
    /// it only after OnEnter has run.
    /// </summary>
    protected float duration = .35f;

    public override void OnEnter()
    {
        base.OnEnter();
        characterBody.SetAimTimer(2f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Only the authority instance ends the state, so the end is decided in one place.
        if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
    {
        return InterruptPriority.PrioritySkill;
    }
}

public sealed class EldritchBlast : Cast
{
    public override void OnEnter()
    {
        base.OnEnter();
        // The length is scaled by attack speed, with a floor of 0.1 on the divisor. For example, a
        // recovery of 0.5 at attack speed 2 gives 0.25 s, and attack speed 0 gives 0.5 / 0.1 = 5
        // s. It is set before the authority check so every instance ends at the same time.
        duration = Plugin.BlastRecovery.Value / Mathf.Max(.1f, attackSpeedStat);
        // Only the authority fires the bullet and plays the sound, so the shot happens once.
        if (!isAuthority) return;
        Ray aim = GetAimRay();
        SpellAudio.Play("Blast", characterBody.corePosition, .7f, gameObject);
        // One bullet with no falloff keeps full damage out to 120 m. Because stopperMask equals
        // hitMask, the bullet stops at the first thing it hits.
        new BulletAttack
        {
            owner = gameObject,
            weapon = gameObject,
            origin = aim.origin,
            aimVector = aim.direction,
            bulletCount = 1,
            damage = damageStat * Plugin.BlastDamage.Value,
            isCrit = RollCrit(),
            procCoefficient = 1f,
            radius = Plugin.BlastRadius.Value,
            maxDistance = 120f,
            force = 350f,
            falloffModel = BulletAttack.FalloffModel.None,
            hitMask = LayerIndex.CommonMasks.bullet,
            stopperMask = LayerIndex.CommonMasks.bullet,
            smartCollision = true,
            damageType = DamageType.Generic,
            tracerEffectPrefab = EldritchBeamVisual.Prefab ? EldritchBeamVisual.Prefab
                : LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerGoldGat"),
            hitEffectPrefab = OccultImpact.Prefab
        }.Fire();
    }
}

public sealed class CastHex : Cast
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (!NetworkServer.active) return; // the server owns and applies the debuff.
        Ray aim = GetAimRay();
        // Looks for enemies of the caster's team within 100 m and 12 degrees of the aim, in line
        // of sight. Results are sorted by angle, so the first result is the one nearest the
        // crosshair.
        BullseyeSearch search = new BullseyeSearch
        {
            viewer = characterBody,
            searchOrigin = aim.origin,
            searchDirection = aim.direction,
            maxDistanceFilter = 100f,
            maxAngleFilter = 12f,
            filterByLoS = true,
            sortMode = BullseyeSearch.SortMode.Angle,
            teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam())
        };
        search.RefreshCandidates();
        // Removes the caster from the candidates.
        search.FilterOutGameObject(gameObject);
        HurtBox target = search.GetResults().FirstOrDefault();
        // With no living target, the cast does nothing: no mark and no sound.
        if (!target || !target.healthComponent || !target.healthComponent.alive) return;
        // Mark clears the previous hex first, so the caster holds at most one hexed target from
        // this cast.
        gameObject.GetComponent<WarlockTracker>().Mark(new[] { target.healthComponent });
        SpellAudio.Play("Hex", characterBody.corePosition, 1f, gameObject);
    }
}

// Ritual is a ground area of effect, not a aimed projectile.
public sealed class CastHadar : Cast
{
    public override void OnEnter()
    {
        base.OnEnter();
        Ray aim = GetAimRay();
        // The default point is 60 m along the aim. A hit on world geometry within that range moves
        // the point to the hit.
        Vector3 point = aim.GetPoint(60f);
        if (Physics.Raycast(aim, out RaycastHit hit, 60f, RoR2.LayerIndex.world.mask,
            QueryTriggerInteraction.Ignore)) point = hit.point;
        if (!NetworkServer.active) return; // server owns the actual Hadar field.
        GameObject zone = new GameObject("WarlockHadarZone") { transform = { position = point } };
        HadarZone h = zone.AddComponent<HadarZone>();
        h.owner = characterBody;
        h.damage = damageStat;
        // For example, a base tick multiplier of 2 halves the interval from 0.5 s to 0.25 s.
        h.radius = Plugin.HadarRadius.Value * HadarScaling.RadiusMultiplier(attackSpeedStat);
        h.interval = HadarZone.BaseInterval / HadarScaling.TickRateMultiplier(attackSpeedStat);
        h.team = GetTeam();
    }
}

/// <summary>
/// Server-only ground field. It shows a buildup until its timeline becomes active, then erupts
/// once. After that it deals one blast and one slow pass per interval until HadarDuration has
/// passed since activation.
/// </summary>
public sealed class HadarZone : MonoBehaviour
{
    internal CharacterBody owner;
    internal float damage;
    internal TeamIndex team;
    /// <summary>
    /// Time carried toward the next damage tick.
    /// </summary>
    private float tick;
    private GameObject buildup;
    private bool erupted;
    private HadarVisual prepared;
    private readonly RitualTimeline timeline = new RitualTimeline();
    internal float radius;
    internal float interval;
    internal const float BaseInterval = .5f;

    private void Start()
    {
        // Non-server copies remove themselves at once.
        if (!NetworkServer.active) { Destroy(gameObject); return; }
        buildup = RitualBuildup.Create(transform);
        StartCoroutine(PrepareField());
    }

    private System.Collections.IEnumerator PrepareField()
    {
        // Waits one frame before building the hidden visual. If that fails, the failure is logged
        // and prepared stays null, so the eruption creates the visual itself instead.
        yield return null;
        try { prepared = HadarVisual.Create(gameObject, radius, true); }
        catch (System.Exception error)
        {
            Debug.LogWarning("Warlock prepared Ritual visual unavailable: " + error.Message);
        }
    }

    private void FixedUpdate()
    {
        // The field ends as soon as its owner is gone or dead.
        if (!NetworkServer.active || !owner || !owner.healthComponent.alive)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // Advance returns the time that counts toward ticks. Until the timeline is active, the
        // field does nothing more.
        float dt = timeline.Advance(Time.fixedDeltaTime);
        if (!timeline.Active) return;
        // The eruption runs once. It removes the buildup, reveals or creates the visual, and
        // starts the looping sound.
        if (!erupted)
        {
            erupted = true;
            if (buildup) Destroy(buildup);
            SpellAudio.Play("HadarCast", transform.position, .9f, owner.gameObject);
            try
            {
                if (prepared) prepared.Reveal();
                else HadarVisual.Create(gameObject, radius, false);
            }
            catch (System.Exception error)
            {
                Debug.LogWarning("Warlock Ritual visual unavailable: " + error.Message);
            }
            SpellAudio.Loop("HadarLoop", gameObject, .16f);
        }
        if (timeline.ActiveElapsed > Plugin.HadarDuration.Value) { Destroy(gameObject); return; }
        tick += dt;
        if (tick < interval) return;
        // Subtracting the interval, rather than resetting to zero, keeps the leftover time. At
        // most one blast happens per FixedUpdate.
        tick -= interval;
        new BlastAttack
        {
            attacker = owner.gameObject,
            inflictor = gameObject,
            teamIndex = team,
            position = transform.position,
            radius = radius,
            baseDamage = damage * Plugin.HadarDps.Value * BaseInterval,
            baseForce = 0f,
            procCoefficient = .2f,
            falloffModel = BlastAttack.FalloffModel.None,
            attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageType = DamageType.Generic,
            crit = owner.RollCrit()
        }.Fire();
        // One body can own several hurtbox colliders. The set makes sure each body is handled once
        // per tick.
        HashSet<CharacterBody> slowed = new HashSet<CharacterBody>();
        foreach (UnityEngine.Collider hit in Physics.OverlapSphere(transform.position,
            radius, RoR2.LayerIndex.entityPrecise.mask))
        {
            HurtBox box = hit.GetComponent<HurtBox>();
            var victim = box && box.healthComponent ? box.healthComponent.body : null;
            if (!victim || !slowed.Add(victim)) continue;
            if (!TeamMask.GetEnemyTeams(team).HasTeam(victim.teamComponent.teamIndex)) continue;
            // The 0.75 s slow is renewed on every tick while the enemy stays inside.
            victim.AddTimedBuff(RoR2Content.Buffs.Slow50, .75f);
        }
    }
}

/// <summary>
/// The high execution order makes this LateUpdate run after most others. Each frame it disables
/// every particle renderer and light under the object, including inactive ones.
/// </summary>
[DefaultExecutionOrder(12000)]
public sealed class SuppressNativeFlames : MonoBehaviour
{
    private void LateUpdate() { Hide(transform); }
    internal static void Hide(Transform root)
    {
        foreach (var r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
            r.enabled = false;
        foreach (var light in root.GetComponentsInChildren<Light>(true))
            light.enabled = false;
    }
}

/// <summary>
/// Two-layer world-space smoke puff placed 1 unit above a given foot position.
/// </summary>
public sealed class TravellingMist : MonoBehaviour
{
    private ParticleSystem dark, green;

    internal static TravellingMist Create(Vector3 feet)
    {
        // Returns null when either material is missing, so callers must check the result.
        if (!SpellAssets.SmokeMaterial || !SpellAssets.HexMistMaterial) return null;
        var m = new GameObject("WarlockTravellingMist") { transform = { position = feet + Vector3.up } }.AddComponent<TravellingMist>();
        m.dark = m.Layer("BlackCloud", SpellAssets.SmokeMaterial, new Color(.002f, .007f, .003f, .9f), 1.8f);
        m.green = m.Layer("GreenWisps", SpellAssets.HexMistMaterial, new Color(.1f, 1.1f, .24f, .6f), 1.1f);
        return m;
    }

    private ParticleSystem Layer(string name, Material material, Color color, float size)
    {
        var go = new GameObject(name); go.transform.SetParent(transform, false);
        // A new system starts playing by default, so it is stopped and cleared before its modules
        // are set. It is played again at the end.
        var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // World simulation space leaves emitted particles where they were born, so moving the
        // object draws a trail.
        var main = ps.main; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.18f, .35f);
        main.startSize = new ParticleSystem.MinMaxCurve(size * .65f, size);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.1f, .45f); main.startColor = color;
        main.maxParticles = 64;
        var emission = ps.emission; emission.rateOverTime = 120f;
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .35f;
        var colour = ps.colorOverLifetime; colour.enabled = true;
        var gradient = new Gradient();
        // Alpha fades from 0.85 to 0.6 at 35% of a particle's life, then to 0.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(.85f, 0), new GradientAlphaKey(.6f, .35f), new GradientAlphaKey(0, 1) });
        colour.color = gradient;
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // An initial burst of 10 particles makes the mist visible on the first frame.
        ps.Play(); ps.Emit(10); return ps;
    }

    internal void Move(Vector3 feet) { transform.position = feet + Vector3.up; }
    /// <summary>
    /// Stops new emission but lets live particles finish. The 0.4 s delay is longer than the 0.35 s
    /// maximum lifetime.
    /// </summary>
    internal void Finish()
    {
        if (dark) dark.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        if (green) green.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        Destroy(gameObject, .4f);
    }
}
