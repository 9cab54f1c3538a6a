// The host's part: what the game and the player do around the mod (boot it through BepInEx, finish
// loading, step frames, place the stage, spawn bodies, aim, press skills, hover, ride the pod, pick skins,
// open the loadout). The example and the tests call it in order and print what comes back.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum SkillSlot
    {
        Primary,
        Secondary,
        Utility,
        Special
    }
    public static partial class Host
    {
        /// BepInEx start-up: creates the plug-in (its Awake runs) and returns it.
        public static T Boot<T>() where T : BaseUnityPlugin => Chainloader.Load<T>();
        /// The game finished loading: raises RoR2Application.onLoad.
        public static void FinishLoading() => RoR2Application.RaiseOnLoad();
        /// Quitting: destroys the plug-in's GameObject (its OnDestroy runs).
        public static void Shutdown(BaseUnityPlugin plugin)
        {
            if (plugin) Object.DestroyImmediate(plugin.gameObject);
        }
        /// A clean slate for the next test: no live objects, empty catalogs and sound bank, stock rebuilt.
        public static void Reset()
        {
            EngineLoop.Reset();
            GameContent.Reset(); // also empties the Wwise stand-in (AkSoundEngine.Reset)
            LegacyResourcesAPI.ClearCache();
        }
        /// Runs frames for that many seconds; returns Time.time.
        public static float Step(float seconds)
        {
            EngineLoop.Run(seconds);
            return Time.time;
        }
        public static Camera CreateCamera(Vector3 position = default)
        {
            var go = new GameObject("Main Camera");
            go.transform.position = position;
            return go.AddComponent<Camera>();
        }
        /// A box of the stage on the world layer, e.g. the floor or a wall.
        public static GameObject Floor(Vector3 center, Vector3 size) => Box("Floor", center, size);
        public static GameObject Wall(Vector3 center, Vector3 size) => Box("Wall", center, size);
        static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }
        /// Instantiates a body prefab with its feet on position, on the team, active.
        public static CharacterBody Spawn(GameObject prefab, Vector3 position, TeamIndex team)
        {
            var source = prefab.GetComponent<CharacterBody>();
            var go = Object.Instantiate(prefab, position + source.transform.position - source.footPosition, Quaternion.identity);
            var body = go.GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            if (!go.activeSelf) go.SetActive(true);
            return body;
        }
        /// Aims along direction from the body's core (and turns the body that way); returns the aim ray.
        public static Ray Aim(CharacterBody body, Vector3 direction)
        {
            var input = body.inputBank;
            input.aimOrigin = body.corePosition;
            input.aimDirection = direction.normalized;
            var flat = new Vector3(direction.x, 0f, direction.z);
            if (flat.sqrMagnitude > 1e-6f) body.transform.rotation = Quaternion.LookRotation(flat);
            return input.GetAimRay();
        }
        public static Ray AimAt(CharacterBody body, Vector3 target) => Aim(body, target - body.corePosition);
        /// The player presses the skill key: true when the skill fired.
        public static bool Press(CharacterBody body, SkillSlot slot)
        {
            var skills = body.skillLocator;
            GenericSkill skill = slot switch
            {
                SkillSlot.Primary => skills.primary,
                SkillSlot.Secondary => skills.secondary,
                SkillSlot.Utility => skills.utility,
                SkillSlot.Special => skills.special,
                _ => null
            };
            return skill && skill.ExecuteIfReady();
        }
        /// Holding jump in the air runs the Mage hover (JetpackOn) on the "Jet" machine; letting go ends it.
        /// Returns the Jet machine's state.
        public static EntityState Hover(CharacterBody body, bool holding)
        {
            var jet = EntityStateMachine.FindByCustomName(body.gameObject, "Jet");
            bool airborne = !body.characterMotor || !body.characterMotor.isGrounded;
            if (holding && airborne && !(jet.state is EntityStates.Mage.JetpackOn)) jet.SetState(new EntityStates.Mage.JetpackOn());
            else if (!holding && jet.state is EntityStates.Mage.JetpackOn) jet.SetState(EntityStateCatalog.InstantiateState(jet.mainStateType.stateType));
            return jet.state;
        }
        /// Picks a skin on the model under modelOwner (a body or a display); returns the skin applied.
        public static SkinDef ChooseSkin(GameObject modelOwner, int index)
        {
            var controller = modelOwner.GetComponentInChildren<ModelSkinController>(true);
            controller.ApplySkin(index);
            return controller.skins[controller.currentSkinIndex];
        }
        public sealed partial class Loadout
        {
            public GameObject display;
            public TooltipProvider[] tooltips;
        }
        /// Character select: shows the survivor's display and one tooltip per skin (title = the skin's name,
        /// body = what unlocks it).
        public static Loadout OpenLoadout(SurvivorDef survivor)
        {
            var display = Object.Instantiate(survivor.displayPrefab);
            if (!display.activeSelf) display.SetActive(true);
            var tooltips = new List<TooltipProvider>();
            var controller = display.GetComponentInChildren<ModelSkinController>(true);
            if (controller && controller.skins != null)
                foreach (var skin in controller.skins)
                {
                    var button = new GameObject("SkinButton_" + skin.name);
                    button.transform.SetParent(display.transform, false);
                    var tooltip = button.AddComponent<TooltipProvider>();
                    tooltip.titleToken = skin.nameToken;
                    tooltip.bodyToken = skin.unlockableDef ? skin.unlockableDef.nameToken : "";
                    tooltips.Add(tooltip);
                }
            return new Loadout { display = display, tooltips = tooltips.ToArray() };
        }
        /// The stage start: the body's pod drops onto the body's spot with the body seated (Descent, riding
        /// inside), lands and opens (Landed, PreRelease, Release). Returns the pod, waiting for Interact.
        /// midFall, if given, sees the pod once halfway down.
        public static GameObject ArriveInPod(CharacterBody body, float height = 30f, float fallSeconds = 1.5f, Action<GameObject> midFall = null)
        {
            Vector3 ground = body.footPosition, seat = body.transform.position - ground;
            var pod = Object.Instantiate(body.preferredPodPrefab, ground + Vector3.up * height, Quaternion.identity);
            if (!pod.activeSelf) pod.SetActive(true);
            pod.GetComponent<VehicleSeat>().AssignPassenger(body.gameObject);
            var machine = EntityStateMachine.FindByCustomName(pod, "Main");
            machine.SetState(new EntityStates.SurvivorPod.Descent());
            for (float t = 0f; t <= fallSeconds; t += 0.02f)
            {
                pod.transform.position = ground + Vector3.up * height * (1f - t / fallSeconds);
                body.transform.position = pod.transform.position + seat;
                EngineLoop.Frame();
                if (midFall != null && t + 0.02f > fallSeconds * 0.5f) { midFall(pod); midFall = null; }
            }
            pod.transform.position = ground;
            body.transform.position = ground + seat;
            machine.SetState(new EntityStates.SurvivorPod.Landed());
            EngineLoop.Run(0.5f);
            machine.SetState(new EntityStates.SurvivorPod.PreRelease());
            EngineLoop.Run(0.5f);
            machine.SetState(new EntityStates.SurvivorPod.Release());
            EngineLoop.Frame();
            return pod;
        }
        /// The player's interact press in the pod: the seat lets the body out at its exit point and raises
        /// its exit event. Returns the exit point.
        public static Vector3 Interact(GameObject pod)
        {
            var seat = pod.GetComponent<VehicleSeat>();
            seat.EjectPassenger();
            EngineLoop.Frame();
            return seat.exitPosition ? seat.exitPosition.position : pod.transform.position;
        }
        /// The body an achievement counts for, asked the way the game does: through the achievement def
        /// bound to the unlockable, its type and LookUpRequiredBodyIndex.
        public static BodyIndex MasteryRequiredBodyIndex(string unlockableName)
        {
            var def = AchievementManager.GetAchievementDefFromUnlockable(unlockableName);
            if (def == null) return BodyIndex.None;
            var achievement = (RoR2.Achievements.BasePerSurvivorClearGameMonsoonAchievement)Activator.CreateInstance(def.type);
            return achievement.LookUpRequiredBodyIndex();
        }
    }
}
