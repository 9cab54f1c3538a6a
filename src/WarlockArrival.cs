/*
 * Gives the Warlock body its own arrival sequence. Install clones the game's survivor pod prefab,
 * strips all of its renderers, attaches NativeCometRig and sets the clone as the body's preferred
 * pod. The pod's own state machine still runs the flight and landing, while the rig draws a small
 * black comet and, on landing, shows a ground glyph and a particle burst. When the passenger
 * exits, the authority copy gets NativeMaterializeTrigger, which hides the model and starts
 * WarlockMaterialize on the Body machine; that state freezes movement, locks the Weapon machine
 * and raises the model out of the ground over two seconds. WarlockLimbGlow separately hides
 * jetpack geometry and shows limb flames while hovering.
 */
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WarlockMod {
    internal static class WarlockArrival {
        // Native pod with every inherited renderer removed.
        internal static void Install(CharacterBody body) {
            // Both custom states are registered with the content system, and if either
            // registration fails Install throws before the pod prefab is touched, so
            // preferredPodPrefab is left unchanged.
            ContentAddition.AddEntityState(typeof(WarlockMaterialize), out bool materializeAdded);
            ContentAddition.AddEntityState(typeof(MaterializeWeaponLock), out bool weaponLockAdded);
            if (!materializeAdded || !weaponLockAdded) {
                throw new System.InvalidOperationException("Materialization states unavailable");
            }
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            if (!source) {
                throw new System.InvalidOperationException("Native pod rig unavailable");
            }
            // With network registration on, the clone is a separate networked prefab, so the stock
            // survivor pod used by other bodies keeps its renderers.
            GameObject rig = PrefabAPI.InstantiateClone(source, "WarlockNativeCometRig", true);
            NativeCometRig cometRig = rig.AddComponent<NativeCometRig>();
            var original = rig.GetComponent<SurvivorPodController>();
            // The fallback anchor is the pod controller's camera bone, or the rig root if there is
            // none; the loop below replaces it with the largest mesh's transform when one exists.
            cometRig.anchor = original && original.cameraBone ? original.cameraBone : rig.transform;
            var renderers = rig.GetComponentsInChildren<Renderer>(true);
            // Renderers are ranked by squared bounds diagonal: bounds of 2×2×1 give 9 and beat
            // 1×1×1, which gives 3.
            float largest = 0f;
            foreach (var renderer in renderers) {
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                    renderer.bounds.size.sqrMagnitude > largest) {
                    largest = renderer.bounds.size.sqrMagnitude;
                    cometRig.anchor = renderer.transform;
                }
            }
            // Every renderer, including particle and line renderers, is removed at once from the
            // prefab. Only the Renderer components go, so the chosen anchor transform stays behind
            // for the comet to follow.
            foreach (var renderer in renderers) Object.DestroyImmediate(renderer);
            var animators = rig.GetComponentsInChildren<Animator>(true);
            // With no renderers left, an animator using visibility-based culling would stop
            // updating, which would freeze the bones the anchor and camera follow.
            foreach (var animator in animators)
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var seat = rig.GetComponent<VehicleSeat>();
            if (!seat) throw new System.InvalidOperationException("Native seat unavailable");
            seat.exitVehicleContextString = "WARLOCK_MATERIALIZE";
            LanguageAPI.Add("WARLOCK_MATERIALIZE", "Materialize");
            // The game now spawns this rendererless rig for the body's arrival in place of the
            // stock pod.
            body.preferredPodPrefab = rig;
        }
    }

    // Replays the real pod lifecycle (doorseal, launch, free fall and landing)
    // around a rendererless animation, camera and audio anchor.
    public sealed class NativeCometRig : MonoBehaviour {
        /// <summary>
        /// Install sets this field. Start parents the comet here, or to the rig itself if it is
        /// null.
        /// </summary>
        [SerializeField] internal Transform anchor;
        /// <summary>
        /// The reflection lookup runs once per type. If the field is not found, the handle is null,
        /// LateUpdate never resolves a passenger, and Release returns early.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PassengerField =
            typeof(VehicleSeat).GetField("passengerBodyObject",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
        private VehicleSeat seat;
        private EntityStateMachine machine;
        private GameObject comet;
        private GameObject glyph;
        private GameObject impact;
        private Material core;
        private CharacterBody passenger;
        /// <summary>
        /// Each of these flags flips once. They stop the landing effects and the exit logic from
        /// repeating, and OnDestroy uses them to tell whether the glyph or the impact has already
        /// been handed off.
        /// </summary>
        private bool landed;
        private bool released;

        private void Awake() {
            seat = GetComponent<VehicleSeat>();
            machine = GetComponent<EntityStateMachine>();
            // The listener is removed again in OnDestroy.
            seat.onPassengerExitUnityEvent.AddListener(Release);
        }

        private void Start() {
            comet = new GameObject("NativeAnimatedComet");
            comet.transform.SetParent(anchor ? anchor : transform, false);
            // The root is scaled to 1/6 and the sphere below to 1.8, so the comet is 0.3 units
            // across relative to the anchor's scale.
            comet.transform.localScale = Vector3.one / 6f;
            var outlined = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            outlined.transform.SetParent(comet.transform, false);
            outlined.transform.localScale = Vector3.one * 1.8f;
            var collider = outlined.GetComponent<Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics until then.
            collider.enabled = false;
            Object.Destroy(collider);
            core = NativeVfxMaterials.OpaqueBlack("NativeCometCore");
            outlined.GetComponent<Renderer>().sharedMaterial = core;
            comet.AddComponent<CometTrail>();

            // The glyph is built hidden and unparented. Rotating it 90° about X lays the sigil
            // flat on the ground, and it is only shown at landing.
            glyph = new GameObject("PreparedNativeArrivalGlyph");
            glyph.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            OccultSigil.Create(glyph.transform, SpellAssets.HexSymbolMaterial, 4f, 0.06f, out Mesh _);
            glyph.SetActive(false);
            // The burst is built now but kept inactive. Landing moves it, enables it and plays it.
            impact = ArrivalMagic.PrepareBurst(transform.position);
            impact.SetActive(false);
            Debug.Log("WARLOCK NATIVE COMET 0.1.35: renderer-free native pod camera, animation and audio rig.");
        }

        private void LateUpdate() {
            // The seat may fill its passenger after the rig spawns, so the lookup is retried every
            // frame until a CharacterBody is found.
            if (!passenger && PassengerField != null) {
                var body = PassengerField.GetValue(seat) as GameObject;
                if (body) passenger = body.GetComponent<CharacterBody>();
            }
            // Any of the three post-landing pod states triggers this block, so landing is still
            // caught if an earlier state is skipped. The landed flag keeps it to a single run.
            if (!landed && machine && (machine.state is EntityStates.SurvivorPod.Landed ||
                machine.state is EntityStates.SurvivorPod.PreRelease ||
                machine.state is EntityStates.SurvivorPod.Release)) {
                landed = true;
                if (comet) {
                    comet.SetActive(false);
                    Object.Destroy(comet);
                }
                Vector3 groundPoint = seat.exitPosition ? seat.exitPosition.position : transform.position;
                // The ray starts 4 units above the exit point and reaches 25 units, so it finds
                // world geometry from 4 above to 21 below. On a miss the unadjusted point is used.
                if (Physics.Raycast(groundPoint + Vector3.up * 4f, Vector3.down, out RaycastHit ground, 25f,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                    groundPoint = ground.point;
                }
                if (glyph) {
                    glyph.transform.position = groundPoint + Vector3.up * 0.06f;
                    glyph.SetActive(true);
                }
                if (impact) {
                    impact.transform.position = groundPoint + Vector3.up * 0.5f;
                    impact.SetActive(true);
                    foreach (var particles in impact.GetComponentsInChildren<ParticleSystem>()) {
                        particles.Play();
                        particles.Emit(64);
                    }
                    // After this timed destroy is set, OnDestroy leaves the impact alone because
                    // landed is true.
                    Object.Destroy(impact, 2f);
                }
            }
        }

        private void Release() {
            // This runs from the seat's exit event and needs a passenger already found by
            // LateUpdate. The released flag ignores repeated exits.
            if (released || !passenger) return;
            released = true;
            // Gravity/collision is the native pod state; this layer only adds
            // authority-owned visibility around its natural exit.
            if (passenger.hasEffectiveAuthority) {
                // Only the authority copy adds the trigger and hands it the glyph, which the
                // trigger then places and destroys. Other copies just expire the glyph after the
                // same 2.3 s delay.
                var concealment = passenger.gameObject.AddComponent<NativeMaterializeTrigger>();
                concealment.glyph = glyph;
            } else if (glyph) {
                Object.Destroy(glyph, 2.3f);
            }
        }

        private void OnDestroy() {
            if (seat) seat.onPassengerExitUnityEvent.RemoveListener(Release);
            if (comet) Object.Destroy(comet);
            if (core) Object.Destroy(core);
            // A released glyph now belongs to the trigger or has a timed destroy, and a landed
            // impact already has one, so each is destroyed here only if it was never handed off.
            if (glyph && !released) Object.Destroy(glyph);
            if (impact && !landed) Object.Destroy(impact);
        }
    }

    // Hides Warlock the instant the native pod lets go, independently of
    // which invisibility/materialize state wins afterwards.
    public sealed class NativeMaterializeTrigger : MonoBehaviour {
        /// <summary>
        /// Release assigns this right after AddComponent. Start reads it because Awake has already
        /// run by then.
        /// </summary>
        internal GameObject glyph;
        private CharacterModel model;
        private bool hidden;

        /// <summary>
        /// The model is hidden inside AddComponent itself, so it vanishes in the same frame the
        /// seat lets go. The hidden flag lets OnDestroy remove exactly this one count.
        /// </summary>
        private void Awake() {
            var body = GetComponent<CharacterBody>();
            if (body.modelLocator && body.modelLocator.modelTransform) {
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            }
            if (model) {
                model.invisibilityCount++;
                hidden = true;
            }
        }

        private void Start() {
            var body = GetComponent<CharacterBody>();
            if (glyph) {
                glyph.transform.position = body.footPosition + Vector3.up * 0.06f;
                Object.Destroy(glyph, 2.3f);
            }
            // WarlockMaterialize adds its own invisibility count in OnEnter. Destroying this
            // component then drops only the trigger's count, so the model stays hidden for the
            // length of the state.
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine) machine.SetState(new WarlockMaterialize());
            Object.Destroy(this);
        }

        private void OnDestroy() {
            if (hidden && model) model.invisibilityCount--;
        }
    }

    public sealed class MaterializeWeaponLock : BaseState {
        public override InterruptPriority GetMinimumInterruptPriority() {
            return (InterruptPriority)9;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            var bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Only the authority returns the Weapon machine to its main state, and only once the
            // Body machine has left WarlockMaterialize.
            if (isAuthority && bodyMachine && !(bodyMachine.state is WarlockMaterialize)) {
                outer.SetNextStateToMain();
            }
        }
    }

    public sealed class WarlockMaterialize : BaseState {
        private Transform model;
        /// <summary>
        /// This holds the model's rest position. Update offsets from it and OnExit restores it.
        /// </summary>
        private Vector3 original;
        /// <summary>
        /// These store the motor component's and the inner motor's enabled flags from before the
        /// pause. OnExit restores them only when paused is set.
        /// </summary>
        private bool controllerEnabled;
        private bool motorEnabled;
        private bool paused;
        private bool secondBurst;
        private bool completed;
        private CharacterModel concealed;
        private bool hidden;

        public override InterruptPriority GetMinimumInterruptPriority() {
            return (InterruptPriority)9;
        }

        public override void OnEnter() {
            base.OnEnter();
            if (characterBody.modelLocator) model = characterBody.modelLocator.modelTransform;
            if (model) {
                original = model.localPosition;
                concealed = model.GetComponent<CharacterModel>();
                if (concealed) {
                    // This count is separate from the trigger's, so the model stays hidden however
                    // the two components are ordered.
                    concealed.invisibilityCount++;
                    hidden = true;
                }
            }
            if (NetworkServer.active) {
                // Buffs are applied on the server. The 2.1 s duration covers the two-second state.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 2.1f);
            }
            if (isAuthority) {
                var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                if (weapon) weapon.SetState(new MaterializeWeaponLock());
                // Authority drives movement, so only it zeroes velocity and disables the motor,
                // which holds the body in place while it rises.
                if (characterMotor) {
                    controllerEnabled = characterMotor.enabled;
                    motorEnabled = characterMotor.Motor.enabled;
                    paused = true;
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.enabled = false;
                    characterMotor.Motor.enabled = false;
                }
            }
            // Every copy plays the first burst at the feet. An exception is only logged, so the
            // state still continues.
            try { ArrivalMagic.Burst(characterBody.footPosition); }
            catch (System.Exception exception) {
                Debug.LogWarning("Warlock rise burst unavailable: " + exception.Message);
            }
        }

        public override void Update() {
            base.Update();
            if (!model) return;
            // The offset runs from 2.7 units below the rest position at age 0, to 1.35 below at
            // age 1 (SmoothStep gives 0.5), to zero from age 2 on, where it clamps.
            model.localPosition = original - Vector3.up * 2.7f *
                                   (1f - Mathf.SmoothStep(0f, 1f, age / 2f));
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // The second burst fires once, when fixedAge first reaches 1 s.
            if (!secondBurst && fixedAge >= 1f) {
                secondBurst = true;
                try { ArrivalMagic.Burst(characterBody.footPosition); }
                catch (System.Exception exception) {
                    Debug.LogWarning("Warlock rise burst unavailable: " + exception.Message);
                }
            }
            if (isAuthority && fixedAge >= 2f) {
                // Only an ending driven by this timer sets completed, so the Materialize sound in
                // OnExit plays only for that ending and not for an interruption.
                completed = true;
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit() {
            if (model) model.localPosition = original;
            if (hidden && concealed) concealed.invisibilityCount--;
            if (completed) {
                SpellAudio.Play("Materialize", characterBody.footPosition, 0.7f, gameObject);
            }
            // The motor is restored only where OnEnter paused it, and only to the flags it stored.
            if (paused && characterMotor) {
                characterMotor.enabled = controllerEnabled;
                characterMotor.Motor.enabled = motorEnabled;
            }
            base.OnExit();
        }
    }

    internal static class ArrivalMagic {
        /// <summary>
        /// The prepared burst is played and then destroyed after 2 s, with no handle returned to
        /// the caller.
        /// </summary>
        internal static void Burst(Vector3 at) {
            var root = PrepareBurst(at);
            foreach (var particles in root.GetComponentsInChildren<ParticleSystem>()) {
                particles.Play();
                particles.Emit(64);
            }
            Object.Destroy(root, 2f);
        }

        /// <summary>
        /// Both flame systems are built in burst mode, so they emit nothing until the caller plays
        /// them.
        /// </summary>
        internal static GameObject PrepareBurst(Vector3 at) {
            GameObject root = new GameObject("PreparedMaterializationBurst");
            root.transform.position = at + Vector3.up * 0.5f;
            Flames(root.transform, true, true);
            Flames(root.transform, false, true);
            return root;
        }

        /// <summary>
        /// In burst mode the system does not loop and has zero rate emission, so particles come
        /// only from explicit Emit calls. Otherwise it loops at 70 particles per second and starts
        /// at once.
        /// </summary>
        internal static void Flames(Transform parent, bool dark, bool burst) {
            var go = new GameObject(dark ? "ArrivalBlackSmoke" : "ArrivalGreenFire");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is configured. Only looping flames
            // are started again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = !burst;
            main.playOnAwake = false;
            main.startLifetime = burst ? 1.1f : 0.6f;
            main.startSpeed = burst ? 3.0f : 1.5f;
            main.startSize = dark ? 1.3f : 1.0f;
            // The cap of 80 leaves room for the 64-particle Emit used by the bursts.
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = dark ?
                new Color(0.002f, 0.005f, 0.002f, 0.8f) :
                new Color(0.08f, 1.5f, 0.2f, 0.8f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = burst ? 0.7f : 0.6f;
            var emission = ps.emission;
            emission.rateOverTime = burst ? 0f : 70f;
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            // White colour keys leave the start colour unchanged, while alpha fades from 0.9 to 0
            // over each particle's lifetime.
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f),
                        new GradientAlphaKey(0f, 1f) });
            colour.color = fade;
            var flameRenderer = ps.GetComponent<ParticleSystemRenderer>();
            flameRenderer.sharedMaterial = dark ? SpellAssets.SmokeMaterial : SpellAssets.HexMistMaterial;
            flameRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (!burst) ps.Play();
        }
    }

    /// <summary>
    /// The high execution order runs this LateUpdate after default-order scripts, so its hiding and
    /// flame toggles take effect after theirs.
    /// </summary>
    [DefaultExecutionOrder(12500)]
    public sealed class WarlockLimbGlow : MonoBehaviour {
        private sealed class Glow {
            internal Transform bone; internal ParticleSystem green; internal ParticleSystem dark; internal bool foot;
        }
        private readonly List<Glow> limbs = new List<Glow>();
        /// <summary>
        /// This stores each hidden renderer's enabled state from when it was first seen, and
        /// OnDestroy restores it.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hiddenPack = new Dictionary<Renderer, bool>();
        /// <summary>
        /// This stores each pack bone's original scale, and OnDestroy restores it after the
        /// per-frame zeroing.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> hiddenBones = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<SkinnedMeshRenderer, BackpackMeshCutout> cutouts =
            new Dictionary<SkinnedMeshRenderer, BackpackMeshCutout>();
        private CharacterModel model;
        private bool ready, loggedPack;
        private bool hovering;

        /// <summary>
        /// Flames show only while this flag is set and the model has no invisibility count.
        /// </summary>
        internal void SetHovering(bool active) { hovering = active; }

        private void LateUpdate() {
            // All work waits until the hex material is available.
            if (!SpellAssets.HexSymbolMaterial) return;
            if (!model) model = GetComponent<CharacterModel>();
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The one-time scan normalises bone names by removing underscores and dots and
            // lowercasing. For example, "Hand_L" becomes "handl", which starts with "hand". Flames
            // go on at most two hand bones and two foot bones.
            if (!ready) {
                var handledBones = new HashSet<Transform>();
                int hands = 0, feet = 0;
                foreach (var renderer in renderers) {
                    foreach (var bone in renderer.bones) {
                        // Bones outside this object or shared by several renderers are skipped
                        // after their first visit.
                        if (!bone || !bone.IsChildOf(transform) || !handledBones.Add(bone)) continue;
                        string name = bone.name.Replace("_", "").Replace(".", "").ToLowerInvariant();
                        bool hand = name.StartsWith("hand") || name.EndsWith("hand");
                        bool foot = name.StartsWith("foot") || name.EndsWith("foot");
                        if ((hand && hands < 2) || (foot && feet < 2)) {
                            limbs.Add(new Glow {
                                bone = bone, foot = foot,
                                green = HoverFlames.Create(bone, false, foot),
                                dark = HoverFlames.Create(bone, true, foot)
                            });
                            if (hand) hands++; else feet++;
                        }
                        if (name.StartsWith("jet") || name.Contains("backpack")) {
                            if (!hiddenBones.ContainsKey(bone)) hiddenBones.Add(bone, bone.localScale);
                        }
                    }
                }
                // If no limb bone was found, the scan runs again next frame. Pack bones it already
                // recorded keep their original scale.
                ready = limbs.Count > 0;
                if (ready) Debug.Log("WARLOCK HOVER LIMBS: hands=" + hands + ", feet=" + feet);
            }
            // Renderers are checked every frame, so pack meshes that appear later, for example
            // after a skin change, are hidden too.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
                string name = renderer.name.ToLowerInvariant();
                var skinned = renderer as SkinnedMeshRenderer;
                string mesh = skinned && skinned.sharedMesh ? skinned.sharedMesh.name.ToLowerInvariant() : "";
                if (name.Contains("jet") || name.Contains("backpack") || mesh.Contains("jet") || mesh.Contains("backpack")) {
                    if (!hiddenPack.ContainsKey(renderer)) hiddenPack.Add(renderer, renderer.enabled);
                    renderer.enabled = false;
                }
            }
            foreach (var hidden in hiddenBones) if (hidden.Key) hidden.Key.localScale = Vector3.zero;
            // The diagnostic report is logged once, after the first pass.
            if (!loggedPack) {
                var names = new List<string>();
                foreach (var renderer in renderers) names.Add(renderer.name + ":" +
                    (renderer.sharedMesh ? renderer.sharedMesh.name : "none"));
                Debug.Log("WARLOCK PACK HIDE: renderers=" + hiddenPack.Count + ", bones=" + hiddenBones.Count +
                          ", local meshes=" + string.Join(",", names));
                if (hiddenPack.Count == 0 && hiddenBones.Count == 0)
                    Debug.LogWarning("WARLOCK PACK HIDE: no separate named pack mesh/bone found; integrated geometry needs inspection before removal.");
                loggedPack = true;
            }
            // Each non-cape skinned mesh gets a cutout tied to its chest bone, or to a spine2 bone
            // if there is no chest bone. The cutout is rebuilt when the renderer's mesh changes
            // and refreshed every frame.
            foreach (var renderer in renderers) {
                if (!renderer.sharedMesh || renderer.sharedMesh.name.ToLowerInvariant().Contains("cape")) continue;
                Transform chest = null;
                foreach (var bone in renderer.bones) {
                    if (bone && bone.name.ToLowerInvariant().Contains("chest")) { chest = bone; break; }
                }
                if (!chest) foreach (var bone in renderer.bones) {
                    if (bone && bone.name.ToLowerInvariant().Replace("_", "").Contains("spine2")) { chest = bone; break; }
                }
                if (chest) {
                    if (cutouts.TryGetValue(renderer, out var stale) && !stale.Matches(renderer.sharedMesh)) {
                        stale.Dispose();
                        cutouts.Remove(renderer);
                    }
                    if (!cutouts.TryGetValue(renderer, out var cutout)) {
                        cutout = new BackpackMeshCutout(renderer, transform, chest);
                        cutouts.Add(renderer, cutout);
                    }
                    cutout.Refresh();
                }
            }
            bool visible = hovering && (!model || model.invisibilityCount == 0);
            foreach (var limb in limbs) {
                HoverFlames.SetActive(limb.green, visible);
                HoverFlames.SetActive(limb.dark, visible);
            }
        }

        /// <summary>
        /// Renderer states and bone scales are put back, the flame objects are destroyed and every
        /// cutout is disposed.
        /// </summary>
        private void OnDestroy() {
            foreach (var renderer in hiddenPack) if (renderer.Key) renderer.Key.enabled = renderer.Value;
            foreach (var hidden in hiddenBones) if (hidden.Key) hidden.Key.localScale = hidden.Value;
            foreach (var limb in limbs) {
                if (limb.green) Object.Destroy(limb.green.gameObject);
                if (limb.dark) Object.Destroy(limb.dark.gameObject);
            }
            foreach (var cutout in cutouts.Values) cutout.Dispose();
        }
    }
}
