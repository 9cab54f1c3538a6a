// Stand-in for the game's combat and effects: damage info and reports, the global damage and death events,
// bullets, blasts, the crosshair target search, effect spawning, timed destruction and the layer indices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0
    }
    public enum DamageColorIndex
    {
        Default = 0,
        Void = 3
    }
    public enum AttackerFiltering
    {
        NeverHitSelf = 2
    }
    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public bool crit;
        public HurtBox inflictedHurtbox;
        public DamageType damageType;
        public bool rejected;
    }
    public partial class DamageReport
    {
        public HealthComponent victim;
        public GameObject attacker;
        public DamageInfo damageInfo;
        /// <summary>The damage the hit took off (twice the damage on a crit), overkill included.</summary>
        public float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            attacker = damageInfo.attacker;
        }
    }
    public static partial class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }
    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new LayerMask { value = 1 << intVal };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 21 };
        public static partial class CommonMasks
        {
            public static readonly LayerMask bullet = new LayerMask { value = world.mask.value | entityPrecise.mask.value };
        }
    }
    internal static partial class CombatQueries
    {
        /// <summary>Distance to the first world collider along the ray, or the given maximum.</summary>
        internal static float WorldStop(Vector3 origin, Vector3 direction, float maxDistance, out bool hitWorld)
        {
            hitWorld = Physics.Raycast(origin, direction, out RaycastHit hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            return hitWorld ? hit.distance : maxDistance;
        }
        /// <summary>The active hurtboxes whose colliders touch the sphere.</summary>
        internal static IEnumerable<HurtBox> HurtBoxesNear(Vector3 position, float radius)
        {
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = collider ? collider.GetComponent<HurtBox>() : null;
                if (box && box.healthComponent) yield return box;
            }
        }
        internal static TeamIndex TeamOf(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }
    public partial class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet
        }
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public uint bulletCount = 1;
        public float damage = 1f;
        public bool isCrit;
        public float procCoefficient = 1f;
        public float radius;
        public float maxDistance = 200f;
        public float force;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask hitMask;
        public LayerMask stopperMask;
        public bool smartCollision;
        public DamageType damageType;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        /// <summary>
        /// Each bullet goes straight along aimVector: the nearest live hurtbox not of the owner's team that the
        /// ray, thickened by radius, enters before world geometry and maxDistance takes the damage. Spawns the
        /// tracer (start = origin, origin = end point) and the hit effect at the hit point.
        /// </summary>
        public void Fire()
        {
            Vector3 direction = aimVector.normalized;
            TeamIndex ownerTeam = CombatQueries.TeamOf(owner);
            // Every bullet of bulletCount follows the same straight line and deals full damage,
            // because this stub ignores falloffModel, hitMask, stopperMask and smartCollision. The
            // game's BulletAttack uses its masks to choose what the ray hits and what stops it,
            // and lowers damage with distance under DefaultBullet falloff.
            for (uint shot = 0; shot < Math.Max(1u, bulletCount); shot++)
            {
                float stop = CombatQueries.WorldStop(origin, direction, maxDistance, out bool hitWorld);
                HurtBox target = null;
                float best = stop;
                foreach (HurtBox box in CombatQueries.HurtBoxesNear(origin, maxDistance + radius))
                {
                    HealthComponent health = box.healthComponent;
                    if (!health.alive || owner && health.gameObject == owner) continue;
                    if (ownerTeam != TeamIndex.None && CombatQueries.TeamOf(health.gameObject) == ownerTeam) continue;
                    float entry = box.RayEntry(origin, direction, best, radius);
                    if (entry < 0f || target && entry >= best) continue;
                    target = box;
                    best = entry;
                }
                Vector3 end = origin + direction * (target ? best : stop);
                if (tracerEffectPrefab)
                    EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
                if (target)
                {
                    target.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = owner,
                        inflictor = weapon,
                        damage = damage,
                        crit = isCrit,
                        position = end,
                        force = direction * force,
                        procCoefficient = procCoefficient,
                        damageType = damageType,
                        inflictedHurtbox = target
                    });
                }
                if ((target || hitWorld) && hitEffectPrefab)
                    EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = end, rotation = Quaternion.LookRotation(-direction) }, true);
            }
        }
    }
    public partial class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear
        }
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageType damageType;
        public bool crit;
        /// <summary>
        /// Every live body of an enemy team of teamIndex with an active hurtbox within radius takes baseDamage once
        /// (twice it on a crit); the attacker is skipped with AttackerFiltering.NeverHitSelf.
        /// </summary>
        public void Fire()
        {
            // falloffModel is ignored here, so every body in range takes the full baseDamage.
            // Under Linear falloff the game's BlastAttack lowers damage the farther a body is from
            // position.
            TeamMask enemies = TeamMask.GetEnemyTeams(teamIndex);
            HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
            foreach (HurtBox box in CombatQueries.HurtBoxesNear(position, radius).ToList())
            {
                HealthComponent health = box.healthComponent;
                if (!health || !health.alive || !struck.Add(health)) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && health.gameObject == attacker) continue;
                if (!enemies.HasTeam(CombatQueries.TeamOf(health.gameObject))) continue;
                Vector3 away = box.center - position;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    crit = crit,
                    position = box.center,
                    force = away.sqrMagnitude > 0f ? away.normalized * baseForce : Vector3.zero,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    inflictedHurtbox = box
                });
            }
        }
    }
    public partial class BullseyeSearch
    {
        public enum SortMode
        {
            Distance = 1,
            Angle = 2
        }
        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        public TeamMask teamMaskFilter;
        private List<HurtBox> candidates = new List<HurtBox>();
        /// <summary>
        /// Gathers the active main hurtboxes of live bodies whose team is in teamMaskFilter, within distance and
        /// angle of the search ray and, with filterByLoS, with no world collider in between; sorted by sortMode.
        /// </summary>
        public void RefreshCandidates()
        {
            List<(HurtBox box, float distance, float angle)> found = new List<(HurtBox, float, float)>();
            foreach (HealthComponent health in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
            {
                CharacterBody body = health.body;
                HurtBox box = body ? body.mainHurtBox : null;
                if (!health.alive || !box || !box.gameObject.activeInHierarchy) continue;
                if (!teamMaskFilter.HasTeam(CombatQueries.TeamOf(health.gameObject))) continue;
                Vector3 offset = box.center - searchOrigin;
                float distance = offset.magnitude;
                float angle = distance > 0f ? Vector3.Angle(searchDirection, offset) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0f)
                {
                    CombatQueries.WorldStop(searchOrigin, offset / distance, distance, out bool blocked);
                    if (blocked) continue;
                }
                found.Add((box, distance, angle));
            }
            if (sortMode == SortMode.Distance) found.Sort((x, y) => x.distance.CompareTo(y.distance));
            else if (sortMode == SortMode.Angle) found.Sort((x, y) => x.angle.CompareTo(y.angle));
            candidates = found.Select(c => c.box).ToList();
        }
        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(box => !box || box.healthComponent && box.healthComponent.gameObject == gameObject);
        }
        public IEnumerable<HurtBox> GetResults() => candidates;
    }
    public partial class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public float scale = 1f;
        public Quaternion rotation = Quaternion.identity;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }
    public partial class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }
    public partial class VFXAttributes : MonoBehaviour
    {
    }
    /// <summary>Destroys its GameObject once it has been alive for duration seconds of fixed time.</summary>
    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;
        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }
    public static partial class EffectManager
    {
        /// <summary>
        /// Instantiates the effect prefab at data.origin with data.rotation, gives its EffectComponent a copy of
        /// the data, and activates it.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // This stub ignores transmit and only instantiates the effect locally. In the game,
            // transmit makes EffectManager send the effect over the network to clients.
            if (!effectPrefab || effectData == null) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            effect.SetActive(true);
        }
    }
}
