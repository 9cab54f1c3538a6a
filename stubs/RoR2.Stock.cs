// Stand-in for the game's stock assets behind LegacyResourcesAPI: the Mage body, master and display, the
// survivor pod, a tracer and two shaders, built in code once and parked inactive like prefabs.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static GameObject holder;
        /// Unknown paths give null; a cached object destroyed since (e.g. by EngineLoop.Reset) is rebuilt.
        public static T Load<T>(string path) where T : Object
        {
            if (!cache.TryGetValue(path, out var found) || !found)
            {
                found = Build(path);
                if (found) cache[path] = found;
            }
            return found as T;
        }
        /// Forgets every stock object so the next Load builds it again (for tests).
        public static void ClearCache()
        {
            cache.Clear();
            if (holder) Object.DestroyImmediate(holder);
            holder = null;
        }
        /// <summary>
        /// Only these seven paths resolve in this stub, each to an object made in code; the game's
        /// LegacyResourcesAPI.Load reaches every asset under its legacy resource paths, so a path
        /// that loads there can give null here.
        /// </summary>
        static Object Build(string path)
        {
            switch (path)
            {
                case "Prefabs/CharacterBodies/MageBody": return MageBody();
                case "Prefabs/CharacterMasters/MageMonsterMaster": return MageMaster();
                case "Prefabs/CharacterDisplays/MageDisplay": return MageDisplay();
                case "Prefabs/NetworkedObjects/SurvivorPod": return SurvivorPod();
                case "Prefabs/Effects/Tracers/TracerGoldGat": return Tracer();
                case "Shaders/FX/HGCloudRemap":
                    return new Shader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_Cloud1Tex", "_Cloud2Tex", "_RemapTex",
                        "_InvFade", "_Boost", "_AlphaBoost", "_AlphaBias", "_Cutoff", "_Fade", "_CalcTexAlpha", "_DisableRemap",
                        "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull");
                case "Shaders/Deferred/HGStandard":
                    return new Shader("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_NormalTex", "_NormalStrength",
                        "_EmColor", "_EmTex", "_EmPower", "_Smoothness", "_SpecularStrength", "_FresnelPower", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull");
                default: return null;
            }
        }
        /// A new object parked under the hidden inactive holder, so its behaviours get no messages.
        static GameObject Prefab(string name)
        {
            if (!holder)
            {
                holder = new GameObject("StockPrefabs");
                holder.SetActive(false);
            }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }
        static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }
        static GameObject MageBody()
        {
            var go = Prefab("MageBody");
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.8f; capsule.center = Vector3.zero;
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<TeamComponent>();
            var health = go.AddComponent<HealthComponent>();
            health.health = health.fullHealth = 110f;
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = "MAGE_BODY_NAME"; body.subtitleNameToken = "MAGE_BODY_SUBTITLE";
            body.damage = 12f; body.attackSpeed = 1f; body.crit = 1f; body.radius = 0.5f;
            body.bodyColor = new Color(0.97f, 0.55f, 0.36f);
            body.preferredPodPrefab = Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            Machine(go, "Body", typeof(Idle));
            Machine(go, "Weapon", typeof(Idle));
            Machine(go, "Jet", typeof(Idle));
            var skills = go.AddComponent<SkillLocator>();
            // Every skill built here holds one stock and recharges one at a time; in the game
            // Flame Bolt holds two charges, and the utility slot runs Idle here where the game's
            // Snapfreeze has its own entity state.
            skills.primary = Skill(go, "MageBodyFireFirebolt", typeof(EntityStates.Mage.Weapon.FireFireBolt), 1.3f);
            skills.secondary = Skill(go, "MageBodyNovaBomb", typeof(EntityStates.Mage.Weapon.ChargeNovabomb), 5f);
            skills.utility = Skill(go, "MageBodyWall", typeof(Idle), 12f);
            skills.special = Skill(go, "MageBodyFlyUp", typeof(EntityStates.Mage.FlyUpState), 8f);
            skills.passiveSkill = new SkillLocator.PassiveSkill { enabled = false, skillNameToken = "MAGE_PASSIVE_NAME", icon = Icon(new Color(1f, 0.6f, 0.2f)) };
            var model = Model(go.transform, health);
            model.transform.localPosition = new Vector3(0f, -0.9f, 0f);
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            return go;
        }
        static void Machine(GameObject go, string name, System.Type idle)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(idle);
            machine.mainStateType = new SerializableEntityStateType(idle);
        }
        static GenericSkill Skill(GameObject go, string name, System.Type state, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.skillNameToken = name.ToUpperInvariant() + "_NAME";
            def.icon = Icon(new Color(0.9f, 0.3f, 0.1f));
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = "Weapon";
            def.baseMaxStock = def.rechargeStock = def.requiredStock = def.stockToConsume = 1;
            def.baseRechargeInterval = cooldown;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var slot = go.AddComponent<GenericSkill>();
            slot._skillFamily = family;
            return slot;
        }
        /// <summary>
        /// Icons here are flat 4x4 single-colour sprites, all named texMageIcon; the game loads
        /// drawn icon art for each skill and for the passive.
        /// </summary>
        static Sprite Icon(Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "texMageIcon" };
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++) texture.SetPixel(x, y, color);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        }
        /// The Mage model "mdlMage": armature, one skinned robe mesh (robe, head, sleeves, feet and a
        /// separate pack island behind the chest), a jetpack mesh, renderer infos, one skin, a child
        /// locator with the inactive "JetOn" flames and, for a body, a hurtbox on the body's health.
        static GameObject Model(Transform parent, HealthComponent health)
        {
            var model = Child(parent, "mdlMage", Vector3.zero);
            var root = Child(model.transform, "ROOT", Vector3.zero).transform;
            var pelvis = Child(root, "base", new Vector3(0f, 0.9f, 0f)).transform;
            var stomach = Child(pelvis, "stomach", new Vector3(0f, 0.2f, 0f)).transform;
            var chest = Child(stomach, "chest", new Vector3(0f, 0.25f, 0f)).transform;
            var head = Child(chest, "head", new Vector3(0f, 0.25f, 0f)).transform;
            var handL = Child(chest, "hand.l", new Vector3(-0.42f, -0.3f, 0.05f)).transform;
            var handR = Child(chest, "hand.r", new Vector3(0.42f, -0.3f, 0.05f)).transform;
            var footL = Child(pelvis, "foot.l", new Vector3(-0.15f, -0.82f, 0.06f)).transform;
            var footR = Child(pelvis, "foot.r", new Vector3(0.15f, -0.82f, 0.06f)).transform;
            var jet = Child(chest, "jet", new Vector3(0f, -0.05f, -0.3f)).transform;
            var bones = new[] { root, pelvis, stomach, chest, head, handL, handR, footL, footR, jet };
            var shader = Load<Shader>("Shaders/Deferred/HGStandard");
            var robe = new Material(shader) { name = "matMage" };
            robe.SetTexture("_MainTex", RobeTexture());
            robe.SetColor("_Color", Color.white);
            robe.SetColor("_EmColor", new Color(1f, 0.4f, 0.1f));
            var skin = Child(model.transform, "MageMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = MageMesh();
            skin.bones = bones;
            skin.sharedMaterial = robe;
            var jetMesh = Child(jet, "MageJetpackMesh", Vector3.zero);
            var builder = new MeshBuilder();
            builder.Box(Vector3.zero, new Vector3(0.3f, 0.4f, 0.12f), 0);
            jetMesh.AddComponent<MeshFilter>().sharedMesh = builder.Build("mdlMageJetpack");
            var jetRenderer = jetMesh.AddComponent<MeshRenderer>();
            jetRenderer.sharedMaterial = robe;
            var flames = Child(jet, "JetOn", new Vector3(0f, -0.2f, 0f));
            flames.AddComponent<ParticleSystem>();
            flames.AddComponent<Light>().color = new Color(1f, 0.5f, 0.2f);
            flames.SetActive(false);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = skin, defaultMaterial = robe },
                new CharacterModel.RendererInfo { renderer = jetRenderer, defaultMaterial = robe }
            };
            var skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = "skinMageDefault"; skinDef.nameToken = "SKIN_DEFAULT"; skinDef.rootObject = model;
            skinDef.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDef.skinDefParams.rendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            model.AddComponent<ModelSkinController>().skins = new[] { skinDef };
            model.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "JetOn", transform = flames.transform } };
            if (health)
            {
                var group = model.AddComponent<HurtBoxGroup>();
                var box = Child(stomach, "MainHurtbox", Vector3.zero);
                box.layer = LayerIndex.entityPrecise.intVal;
                var collider = box.AddComponent<CapsuleCollider>();
                collider.radius = 0.4f; collider.height = 1.7f;
                var hurtBox = box.AddComponent<HurtBox>();
                hurtBox.healthComponent = health;
                group.hurtBoxes = new[] { hurtBox };
                group.mainHurtBox = hurtBox;
            }
            return model;
        }
        /// Cloth pixels with a band of red trim that the costume's palette can swap to green.
        static Texture2D RobeTexture()
        {
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "texMageDiffuse" };
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    texture.SetPixel(x, y, y < 2 ? new Color(0.8f, 0.12f, 0.1f) : y < 4 ? new Color(0.85f, 0.62f, 0.2f) : new Color(0.75f, 0.75f, 0.78f));
            texture.Apply();
            return texture;
        }
        /// About 200 vertices, each weighted to one bone (indices into the bones array of Model).
        static Mesh MageMesh()
        {
            var b = new MeshBuilder();
            b.Tube(10, new[] { new Vector3(0f, 0.05f, 0f), new Vector3(0f, 0.55f, 0f), new Vector3(0f, 0.95f, 0f), new Vector3(0f, 1.3f, 0f), new Vector3(0f, 1.47f, 0f) },
                new[] { 0.42f, 0.34f, 0.27f, 0.3f, 0.16f }, new[] { 1, 1, 2, 3, 3 });
            b.Tube(8, new[] { new Vector3(0f, 1.5f, 0.01f), new Vector3(0f, 1.62f, 0.01f), new Vector3(0f, 1.8f, 0.01f), new Vector3(0f, 1.93f, 0.01f) },
                new[] { 0.09f, 0.14f, 0.13f, 0.05f }, new[] { 4, 4, 4, 4 });
            for (int side = -1; side <= 1; side += 2)
            {
                b.Tube(6, new[] { new Vector3(0.26f * side, 1.4f, 0f), new Vector3(0.4f * side, 1.12f, 0.04f), new Vector3(0.43f * side, 1.02f, 0.06f) },
                    new[] { 0.08f, 0.07f, 0.05f }, new[] { 3, side < 0 ? 5 : 6, side < 0 ? 5 : 6 });
                b.Box(new Vector3(0.15f * side, 0.06f, 0.1f), new Vector3(0.12f, 0.1f, 0.24f), side < 0 ? 7 : 8);
            }
            // The pack: its own island behind the chest (chest at y 1.35).
            b.Box(new Vector3(0f, 1.32f, -0.28f), new Vector3(0.4f, 0.55f, 0.16f), 3);
            return b.Build("mdlMage");
        }
        sealed partial class MeshBuilder
        {
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            readonly List<int> triangles = new List<int>();
            readonly List<BoneWeight> weights = new List<BoneWeight>();
            int Add(Vector3 point, int bone, float v)
            {
                vertices.Add(point);
                uvs.Add(new Vector2(0.5f, v));
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                return vertices.Count - 1;
            }
            /// A closed tube through the ring centres, capped at both ends.
            internal void Tube(int sides, Vector3[] centres, float[] radii, int[] bones)
            {
                int first = vertices.Count;
                for (int ring = 0; ring < centres.Length; ring++)
                {
                    var axis = (centres[Mathf.Min(ring + 1, centres.Length - 1)] - centres[Mathf.Max(ring - 1, 0)]).normalized;
                    var u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
                    var w = Vector3.Cross(axis, u);
                    for (int i = 0; i < sides; i++)
                    {
                        float angle = i * 2f * Mathf.PI / sides;
                        Add(centres[ring] + (u * Mathf.Cos(angle) + w * Mathf.Sin(angle)) * radii[ring], bones[ring], (float)ring / centres.Length);
                    }
                }
                for (int ring = 0; ring + 1 < centres.Length; ring++)
                    for (int i = 0; i < sides; i++)
                    {
                        int a = first + ring * sides + i, b = first + ring * sides + (i + 1) % sides;
                        triangles.AddRange(new[] { a, b + sides, a + sides, a, b, b + sides });
                    }
                int bottom = Add(centres[0], bones[0], 0f), top = Add(centres[centres.Length - 1], bones[bones.Length - 1], 1f);
                int last = first + (centres.Length - 1) * sides;
                for (int i = 0; i < sides; i++)
                {
                    triangles.AddRange(new[] { bottom, first + (i + 1) % sides, first + i });
                    triangles.AddRange(new[] { top, last + i, last + (i + 1) % sides });
                }
            }
            internal void Box(Vector3 centre, Vector3 size, int bone)
            {
                int first = vertices.Count;
                for (int i = 0; i < 8; i++)
                    Add(centre + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)), bone, i / 8f);
                var faces = new[] { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
                for (int f = 0; f < faces.Length; f += 4)
                    triangles.AddRange(new[] { first + faces[f], first + faces[f + 1], first + faces[f + 2], first + faces[f], first + faces[f + 2], first + faces[f + 3] });
            }
            internal Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.vertices = vertices.ToArray();
                mesh.uv = uvs.ToArray();
                mesh.triangles = triangles.ToArray();
                mesh.boneWeights = weights.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
        static GameObject MageMaster()
        {
            var go = Prefab("MageMonsterMaster");
            go.AddComponent<CharacterMaster>().bodyPrefab = Load<GameObject>("Prefabs/CharacterBodies/MageBody");
            return go;
        }
        static GameObject MageDisplay()
        {
            var go = Prefab("MageDisplay");
            var model = Model(go.transform, null);
            var hand = model.transform.Find("ROOT/base/stomach/chest/hand.r");
            var fire = Child(hand, "HandFire", Vector3.zero);
            fire.AddComponent<ParticleSystem>();
            fire.AddComponent<Light>().color = new Color(1f, 0.55f, 0.2f);
            return go;
        }
        static GameObject SurvivorPod()
        {
            var go = Prefab("SurvivorPod");
            go.AddComponent<Animator>();
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = "Main";
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var seat = go.AddComponent<VehicleSeat>();
            seat.exitPosition = Child(go.transform, "ExitPosition", new Vector3(0f, 1f, 2f)).transform;
            seat.exitVehicleContextString = "POD_EXIT_CONTEXT";
            var controller = go.AddComponent<SurvivorPodController>();
            var pivot = Child(go.transform, "PodPivot", Vector3.zero);
            controller.cameraBone = Child(pivot.transform, "CameraBone", new Vector3(0f, 1.5f, -4f)).transform;
            var shader = Load<Shader>("Shaders/Deferred/HGStandard");
            var metal = new Material(shader) { name = "matPod" };
            var pod = Child(pivot.transform, "PodMesh", new Vector3(0f, 1.2f, 0f));
            var builder = new MeshBuilder();
            builder.Tube(8, new[] { new Vector3(0f, -1.2f, 0f), new Vector3(0f, 0.4f, 0f), new Vector3(0f, 1.2f, 0f) }, new[] { 1.1f, 1.2f, 0.5f }, new[] { 0, 0, 0 });
            pod.AddComponent<MeshFilter>().sharedMesh = builder.Build("mdlPod");
            pod.AddComponent<MeshRenderer>().sharedMaterial = metal;
            var door = Child(pivot.transform, "PodDoor", new Vector3(0f, 1.2f, 1.1f));
            builder = new MeshBuilder();
            builder.Box(Vector3.zero, new Vector3(1f, 1.4f, 0.1f), 0);
            door.AddComponent<MeshFilter>().sharedMesh = builder.Build("mdlPodDoor");
            door.AddComponent<MeshRenderer>().sharedMaterial = metal;
            return go;
        }
        static GameObject Tracer()
        {
            var go = Prefab("TracerGoldGat");
            go.AddComponent<EffectComponent>();
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = new Material(Load<Shader>("Shaders/FX/HGCloudRemap")) { name = "matTracerGold" };
            line.positionCount = 2;
            go.AddComponent<DestroyOnTimer>().duration = 0.3f;
            return go;
        }
    }
}
