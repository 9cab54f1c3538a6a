// Stand-in for the game's character body parts (CharacterBody, HealthComponent, teams, hurtboxes, model,
// skins, child locator, motors, master, buffs) and the KinematicCharacterController motor.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum TeamIndex
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2
    }
    /// <summary>A set of teams as bits (bit n = TeamIndex n).</summary>
    public partial struct TeamMask
    {
        public int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0) mask |= 1 << (int)team; }
        /// <summary>Every team (Neutral, Player, Monster) except the given one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            TeamMask result = new TeamMask();
            for (TeamIndex t = TeamIndex.Neutral; t <= TeamIndex.Monster; t++)
                if (t != team) result.AddTeam(t);
            return result;
        }
    }
    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
    public partial class BuffDef : ScriptableObject
    {
        public bool isDebuff;
        public bool canStack;
        public bool isHidden;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
    }
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            private static BuffDef slow50, hiddenInvincibility;
            // Made on first use, and made again if a test reset destroyed them.
            public static BuffDef Slow50 => slow50 ? slow50 : slow50 = Make("bdSlow50", true);
            public static BuffDef HiddenInvincibility => hiddenInvincibility ? hiddenInvincibility : hiddenInvincibility = Make("bdHiddenInvincibility", false);
            private static BuffDef Make(string name, bool debuff)
            {
                BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = name;
                buff.isDebuff = debuff;
                buff.isHidden = !debuff;
                return buff;
            }
        }
    }
    /// <summary>The aim the body's states read through BaseState.GetAimRay; the host sets it.</summary>
    public partial class InputBankTest : MonoBehaviour
    {
        public Vector3 aimOrigin;
        public Vector3 aimDirection = Vector3.forward;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
    public partial class CharacterBody : MonoBehaviour
    {
        public float damage = 12f;
        public float attackSpeed = 1f;
        public float crit = 1f;
        public float radius = 1f;
        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public BodyIndex bodyIndex;
        // Made lazily, so a prefab copy never shares a live body's buffs.
        private Dictionary<BuffDef, float> timedBuffs;
        private static readonly System.Random critRandom = new System.Random(1);
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                ModelLocator locator = modelLocator;
                return locator && locator.modelTransform ? locator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            }
        }
        public HurtBox mainHurtBox
        {
            get
            {
                HurtBoxGroup group = hurtBoxGroup;
                return group ? group.mainHurtBox : null;
            }
        }
        public Vector3 corePosition => transform.position;
        /// <summary>Bottom of the body's CapsuleCollider (its transform position when it has none).</summary>
        public Vector3 footPosition
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                if (!capsule) return transform.position;
                Vector3 center = transform.TransformPoint(capsule.center);
                return center - transform.up * (capsule.height * 0.5f * Mathf.Abs(transform.lossyScale.y));
            }
        }
        public bool hasEffectiveAuthority => true;
        /// <summary>True with a chance of <see cref="crit"/> percent.</summary>
        public bool RollCrit() => crit > 0f && critRandom.NextDouble() * 100.0 < crit;
        /// <summary>Nothing turns the model to the aim here, so the timer is not kept.</summary>
        public void SetAimTimer(float duration) { }
        /// <summary>Non-stacking: gives the buff, or extends its timer to the longer duration.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            if (timedBuffs == null) timedBuffs = new Dictionary<BuffDef, float>();
            timedBuffs.TryGetValue(buffDef, out float left);
            timedBuffs[buffDef] = Mathf.Max(left, duration);
        }
        public bool HasBuff(BuffDef buffDef) => buffDef && timedBuffs != null && timedBuffs.ContainsKey(buffDef);
        private void FixedUpdate()
        {
            if (timedBuffs == null || timedBuffs.Count == 0) return;
            foreach (BuffDef buff in new List<BuffDef>(timedBuffs.Keys))
            {
                float left = timedBuffs[buff] - Time.fixedDeltaTime;
                if (left <= 0f) timedBuffs.Remove(buff);
                else timedBuffs[buff] = left;
            }
        }
    }
    public partial class HealthComponent : MonoBehaviour
    {
        public float fullHealth = 100f;
        public float health = 100f;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>
        /// Rejected when dead or while the body has HiddenInvincibility; otherwise loses the damage (twice it on a
        /// crit), raises the server damage event, then the death event once if this hit brought health to zero.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            CharacterBody victimBody = body;
            if (!alive || victimBody && victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
                return;
            }
            float amount = Mathf.Max(0f, damageInfo.damage * (damageInfo.crit ? 2f : 1f));
            health = Mathf.Max(0f, health - amount);
            bool killed = !alive;
            DamageReport report = new DamageReport(damageInfo, this, amount);
            GlobalEventManager.RaiseDamageDealt(report);
            if (killed) GlobalEventManager.RaiseCharacterDeath(report);
        }
    }
    /// <summary>A hittable part of a body: a child GameObject on LayerIndex.entityPrecise with a collider.</summary>
    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        /// <summary>
        /// The hurtbox as a world segment a-b with a radius, read from its SphereCollider or (upright)
        /// CapsuleCollider; without either, a 0.5 radius point at the transform.
        /// </summary>
        internal void GetShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 scale = transform.lossyScale;
            float side = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            SphereCollider sphere = GetComponent<SphereCollider>();
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (sphere)
            {
                a = b = transform.TransformPoint(sphere.center);
                r = sphere.radius * Mathf.Max(side, Mathf.Abs(scale.y));
            }
            else if (capsule)
            {
                Vector3 center = transform.TransformPoint(capsule.center);
                r = capsule.radius * side;
                Vector3 half = transform.up * Mathf.Max(0f, capsule.height * 0.5f * Mathf.Abs(scale.y) - r);
                a = center - half;
                b = center + half;
            }
            else
            {
                a = b = transform.position;
                r = 0.5f;
            }
        }
        internal Vector3 center
        {
            get
            {
                GetShape(out Vector3 a, out Vector3 b, out float _);
                return (a + b) * 0.5f;
            }
        }
        /// <summary>Distance along a unit ray where a ray thickened by <paramref name="extra"/> enters the hurtbox, or -1.</summary>
        internal float RayEntry(Vector3 origin, Vector3 direction, float maxDistance, float extra)
        {
            GetShape(out Vector3 a, out Vector3 b, out float r);
            float reach = r + extra, best = -1f;
            // The segment is sampled as spheres spaced at most one radius apart.
            int samples = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / Mathf.Max(0.05f, r)), 0, 32);
            for (int i = 0; i <= samples; i++)
            {
                Vector3 c = samples == 0 ? a : Vector3.Lerp(a, b, i / (float)samples);
                float along = Vector3.Dot(c - origin, direction);
                float miss = (origin + direction * along - c).sqrMagnitude;
                // Missed, or wholly behind the origin; a ray that starts inside enters at 0.
                if (miss > reach * reach || along + Mathf.Sqrt(reach * reach - miss) < 0f) continue;
                float entry = Mathf.Max(0f, along - Mathf.Sqrt(reach * reach - miss));
                if (entry <= maxDistance && (best < 0f || entry < best)) best = entry;
            }
            return best;
        }
    }
    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
        private int deactivators;
        private bool[] wasActive;
        /// <summary>While above zero the hurtboxes' GameObjects are inactive; back at zero they are restored.</summary>
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                bool before = deactivators > 0;
                deactivators = value;
                if (hurtBoxes == null || before == deactivators > 0) return;
                if (!before) wasActive = new bool[hurtBoxes.Length];
                for (int i = 0; i < hurtBoxes.Length; i++)
                {
                    if (!hurtBoxes[i]) continue;
                    if (!before)
                    {
                        wasActive[i] = hurtBoxes[i].gameObject.activeSelf;
                        hurtBoxes[i].gameObject.SetActive(false);
                    }
                    else if (wasActive == null || i >= wasActive.Length || wasActive[i]) hurtBoxes[i].gameObject.SetActive(true);
                }
            }
        }
    }
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }
    public partial class CharacterModel : MonoBehaviour
    {
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        private int invisibility;
        private List<Renderer> hidden;
        /// <summary>
        /// While above zero the renderers of baseRendererInfos are disabled (again each LateUpdate, so renderers
        /// added meanwhile hide too); back at zero the ones this hid are enabled.
        /// </summary>
        public int invisibilityCount
        {
            get => invisibility;
            set
            {
                invisibility = value;
                if (invisibility > 0) HideRenderers();
                else if (hidden != null)
                {
                    foreach (Renderer r in hidden) if (r) r.enabled = true;
                    hidden = null;
                }
            }
        }
        private void HideRenderers()
        {
            if (hidden == null) hidden = new List<Renderer>();
            if (baseRendererInfos == null) return;
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer || !info.renderer.enabled) continue;
                info.renderer.enabled = false;
                hidden.Add(info.renderer);
            }
        }
        private void LateUpdate() { if (invisibility > 0) HideRenderers(); }
    }
    public partial class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
    }
    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public SkinDefParams optimizedSkinDefParams;
    }
    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex;
        /// <summary>
        /// Selects the skin and puts its default materials on the renderers. Skin renderers are found again under
        /// this model by their child-index path from the skin's rootObject, so a skin made on the stock prefab
        /// applies to every copy.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length) return;
            currentSkinIndex = skinIndex;
            SkinDef skin = skins[skinIndex];
            if (!skin) return;
            SkinDefParams parameters = skin.optimizedSkinDefParams ? skin.optimizedSkinDefParams : skin.skinDefParams;
            if (!parameters || parameters.rendererInfos == null) return;
            foreach (CharacterModel.RendererInfo info in parameters.rendererInfos)
            {
                Renderer target = Resolve(skin.rootObject, info.renderer);
                if (target && info.defaultMaterial) target.sharedMaterial = info.defaultMaterial;
            }
        }
        private Renderer Resolve(GameObject root, Renderer source)
        {
            if (!source || !root || !source.transform.IsChildOf(root.transform)) return source;
            List<int> path = new List<int>();
            for (Transform t = source.transform; t != root.transform; t = t.parent)
            {
                for (int i = 0; i < t.parent.childCount; i++)
                    if (t.parent.GetChild(i) == t) { path.Insert(0, i); break; }
            }
            Transform found = transform;
            foreach (int i in path)
            {
                if (i >= found.childCount) return null;
                found = found.GetChild(i);
            }
            foreach (Renderer candidate in found.GetComponents<Renderer>())
                if (candidate.GetType() == source.GetType()) return candidate;
            return null;
        }
    }
    public partial class ChildLocator : MonoBehaviour
    {
        public partial struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName)
        {
            if (transformPairs == null) return null;
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }
    }
    /// <summary>Holds the body's movement values; it moves nothing by itself.</summary>
    public partial class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public bool isGrounded;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
    }
    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
    }
    public partial class CameraRigController : MonoBehaviour
    {
        /// <summary>There is no camera rig here: the ray is returned unchanged with no extra distance.</summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }
}

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }
    }
}
