/*
 * Creates and registers Warlock's mastery unlockable together with its achievement text, and
 * defines the achievement that grants it for clearing on Monsoon. Register caches the def, so the
 * skin setup and any other caller share one instance. Verify logs whether the achievement system
 * linked the unlockable to an achievement.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace WarlockMod
{
    // Only the Eldritch green variant carries this achievement's unlock requirement.
    internal static class WarlockMastery
    {
        /// <summary>
        /// This is the cached def. It is null until the first Register call.
        /// </summary>
        private static UnlockableDef unlock;

        internal static UnlockableDef Register()
        {
            // Later calls return the cached def, so the unlockable is registered only once.
            if (unlock) return unlock;
            unlock = ScriptableObject.CreateInstance<UnlockableDef>();
            unlock.cachedName = "Skins.Warlock.Mastery";
            unlock.nameToken = "WARLOCK_SKIN_GREEN";
            LanguageAPI.Add("WARLOCK_MASTERY", "Warlock: Mastery — Beat the game or obliterate as Warlock on Monsoon or higher.");
            // A failed registration throws, and the cached def is kept so later calls still return
            // it.
            if (!ContentAddition.AddUnlockableDef(unlock))
                throw new System.InvalidOperationException("Warlock mastery unlock registration failed");
            LanguageAPI.Add("ACHIEVEMENT_WARLOCKCLEARGAMEMONSOON_NAME", "Eldritch");
            LanguageAPI.Add("ACHIEVEMENT_WARLOCKCLEARGAMEMONSOON_DESCRIPTION",
                "As Warlock, beat the game or obliterate on Monsoon or higher.");
            return unlock;
        }

        internal static void Verify()
        {
            // The lookup uses the unlockable's name, which must match the cachedName above and the
            // attribute below.
            if (AchievementManager.GetAchievementDefFromUnlockable("Skins.Warlock.Mastery") == null)
                Debug.LogWarning("WARLOCK MASTERY: native achievement association missing; send startup log.");
            else
                Debug.Log("WARLOCK MASTERY: native Monsoon achievement and Eldritch reward linked.");
        }

        internal static void Shutdown()
        {
        }
    }

    /// <summary>
    /// The attribute ties the achievement identifier to the unlockable's cachedName.
    /// </summary>
    [RegisterAchievement("WarlockClearGameMonsoon", "Skins.Warlock.Mastery",
        null, 0, null)]
    public sealed class WarlockMasteryAchievement : RoR2.Achievements.BasePerSurvivorClearGameMonsoonAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex()
        {
            // The inherited achievement logic compares the survivor that cleared the game against
            // this body index.
            return BodyCatalog.FindBodyIndex("WarlockBody");
        }
    }
}
