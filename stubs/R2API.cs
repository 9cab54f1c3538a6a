// Stand-in for the R2API modding library: PrefabAPI (inactive prefab copies), ContentAddition (registers
// content into the game's catalogs, refusing null or repeats) and LanguageAPI (language tokens).
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class PrefabAPI
    {
        private static GameObject holder;
        /// <summary>
        /// Copies g (Object.Instantiate under a hidden inactive holder, then named), so the copy is
        /// inactive in the hierarchy: not in the scene and its behaviours get no messages until instantiated again.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPIHolder") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return clone;
        }
    }
    public static partial class ContentAddition
    {
        private static readonly ManualLogSource log = new ManualLogSource("R2API.ContentManagement");
        /// <summary>False (with an R2API error) for null or a repeat; otherwise adds it to the list.</summary>
        private static bool Add<T>(List<T> catalog, T content, string kind) where T : class
        {
            if (content == null || content is UnityEngine.Object o && !o)
            {
                log.LogError("Cannot add a null " + kind + ".");
                return false;
            }
            if (catalog.Contains(content))
            {
                log.LogError(kind + " " + Name(content) + " was already added.");
                return false;
            }
            catalog.Add(content);
            return true;
        }
        private static string Name(object content) => content is UnityEngine.Object o ? o.name : content.ToString();
        public static bool AddBody(GameObject bodyPrefab)
        {
            if (!Add(GameContent.Bodies, bodyPrefab, "body prefab")) return false;
            var body = bodyPrefab.GetComponent<CharacterBody>();
            if (body) body.bodyIndex = (BodyIndex)(GameContent.Bodies.Count - 1);
            return true;
        }
        public static bool AddMaster(GameObject masterPrefab) => Add(GameContent.Masters, masterPrefab, "master prefab");
        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            if (!Add(GameContent.Survivors, survivorDef, "SurvivorDef")) return false;
            survivorDef.survivorIndex = (SurvivorIndex)(GameContent.Survivors.Count - 1);
            return true;
        }
        public static bool AddSkillDef(SkillDef skillDef) => Add(GameContent.Skills, skillDef, "SkillDef");
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(GameContent.SkillFamilies, skillFamily, "SkillFamily");
        public static bool AddBuffDef(BuffDef buffDef) => Add(GameContent.Buffs, buffDef, "BuffDef");
        public static bool AddEffect(GameObject effect) => Add(GameContent.Effects, effect, "effect prefab");
        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(GameContent.Unlockables, unlockableDef, "UnlockableDef");
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = Add(GameContent.EntityStates, entityStateType, "entity state type");
            return new SerializableEntityStateType(entityStateType);
        }
    }
    public static partial class LanguageAPI
    {
        /// <summary>Stores the text for the token in the game's language table.</summary>
        public static void Add(string key, string value)
        {
            Language.strings[key] = value;
        }
    }
}
