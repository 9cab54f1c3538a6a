// Stand-in for the game's content side: catalogs filled through R2API, SurvivorDef and UnlockableDef, the
// language table, achievements found from RegisterAchievement attributes, loadout tooltips and RoR2Application.onLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }
    public enum SurvivorIndex
    {
        None = -1
    }
    /// <summary>Everything registered through R2API's ContentAddition, in order (an index is a position here).</summary>
    public static partial class GameContent
    {
        public static readonly List<GameObject> Bodies = new List<GameObject>();
        public static readonly List<GameObject> Masters = new List<GameObject>();
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
        public static readonly List<GameObject> Effects = new List<GameObject>();
        public static readonly List<UnlockableDef> Unlockables = new List<UnlockableDef>();
        public static readonly List<Type> EntityStates = new List<Type>();
        /// <summary>For tests: empties every catalog, the language table, the achievement cache, onLoad and the Wwise stand-in.</summary>
        public static void Reset()
        {
            Bodies.Clear(); Masters.Clear(); Survivors.Clear(); Skills.Clear(); SkillFamilies.Clear();
            Buffs.Clear(); Effects.Clear(); Unlockables.Clear(); EntityStates.Clear();
            Language.strings.Clear();
            AchievementManager.scanned.Clear();
            AchievementManager.defs.Clear();
            RoR2Application.onLoad = null;
            AkSoundEngine.Reset();
        }
    }
    public static partial class RoR2Application
    {
        /// <summary>Raised by the host when the game finishes loading.</summary>
        public static Action onLoad;
        public static void RaiseOnLoad() => onLoad?.Invoke();
    }
    public static partial class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>The text for the token, or the token itself when it has none.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }
    public static partial class BodyCatalog
    {
        /// <summary>The position of a registered prefab; an instance carries its prefab's bodyIndex.</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            int index = GameContent.Bodies.IndexOf(bodyObject);
            if (index >= 0) return (BodyIndex)index;
            var body = bodyObject.GetComponent<CharacterBody>();
            return body ? body.bodyIndex : BodyIndex.None;
        }
        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)GameContent.Bodies.FindIndex(b => b && b.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < GameContent.Bodies.Count ? GameContent.Bodies[(int)bodyIndex] : null;
    }
    public static partial class SurvivorCatalog
    {
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) =>
            body ? GameContent.Survivors.FirstOrDefault(s => s && s.bodyPrefab == body) : null;
    }
    public static partial class UnlockableCatalog
    {
        public static UnlockableDef GetUnlockableDef(string name) =>
            GameContent.Unlockables.FirstOrDefault(u => u && u.cachedName == name);
    }
    public static partial class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);
    }
    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public string name;
            public bool isFolder;
            public Node parent;
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public UnlockableDef unlockableDef;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }
    public partial class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
    }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegisterAchievementAttribute : Attribute
    {
        public readonly string unlockableRewardIdentifier;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier,
            uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
        }
    }
    public partial class AchievementDef
    {
        public string unlockableRewardIdentifier;
        public Type type;
    }
    public static partial class AchievementManager
    {
        internal static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        internal static readonly List<AchievementDef> defs = new List<AchievementDef>();
        /// <summary>
        /// The achievement (from a [RegisterAchievement] class in any loaded assembly) rewarding that
        /// unlockable; null unless the unlockable is registered in the catalog.
        /// </summary>
        public static AchievementDef GetAchievementDefFromUnlockable(string unlockableRewardIdentifier)
        {
            if (!UnlockableCatalog.GetUnlockableDef(unlockableRewardIdentifier)) return null;
            Scan();
            return defs.FirstOrDefault(d => d.unlockableRewardIdentifier == unlockableRewardIdentifier);
        }
        // Reads the attributes of assemblies not seen yet, so assemblies loaded later are found too.
        private static void Scan()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !scanned.Add(assembly)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    var attribute = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                    if (attribute == null) continue;
                    defs.Add(new AchievementDef { unlockableRewardIdentifier = attribute.unlockableRewardIdentifier, type = type });
                }
            }
        }
    }
}

namespace RoR2.Achievements
{
    /// <summary>An achievement tracker; made from AchievementDef.type with Activator.CreateInstance.</summary>
    public abstract partial class BaseAchievement
    {
    }
    public abstract partial class BasePerSurvivorClearGameMonsoonAchievement : BaseAchievement
    {
        /// <summary>The body that must clear the game.</summary>
        public abstract BodyIndex LookUpRequiredBodyIndex();
    }
}

namespace RoR2.UI
{
    /// <summary>A loadout tooltip: title and body tokens, shown as text through Language.</summary>
    public partial class TooltipProvider : MonoBehaviour
    {
        public string titleToken;
        public string bodyToken;
        public string titleText => Language.GetString(titleToken);
        public string bodyText => Language.GetString(bodyToken);
    }
}
