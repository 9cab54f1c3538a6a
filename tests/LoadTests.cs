/*
 * Checks plugin loading: what core registration adds to the game catalogs, the one-time migration
 * of old balance values, clamping of config values, refusal of a second copy, the catalog report
 * after loading finishes, and what shutdown unhooks.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace WarlockMod.Tests;

public sealed class LoadTests : HostTest
{
    [Fact]
    public void LoadRegistersTheSurvivorItsSkillsBuffAndMaster()
    {
        Boot("[Hex]", "Cooldown seconds = 10");
        Assert.True(Logged("WARLOCK CORE REGISTERED"));
        Assert.DoesNotContain(Log, line => line.Contains("failed"));
        var survivor = SurvivorCatalog.FindSurvivorDefFromBody(WarlockPrefab);
        Assert.Equal("WARLOCK_NAME", survivor.displayNameToken);
        Assert.NotNull(survivor.displayPrefab);
        var skills = WarlockPrefab.GetComponent<SkillLocator>();
        SkillDef[] defs = new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(slot => slot.skillDef).ToArray();
        Assert.Equal(new[] { "WarlockEldritchBlast", "WarlockHex", "WarlockMistyStep", "WarlockHadar" }, defs.Select(def => def.skillName));
        // The Hex's 10 comes from the config line above; this boot's config does not set the other
        // three.
        Assert.Equal(new[] { .25f, 10f, 6f, 18f }, defs.Select(def => def.baseRechargeInterval));
        Assert.All(defs, def => Assert.Contains(def, GameContent.Skills));
        Assert.Equal(typeof(EldritchBlast), defs[0].activationState.stateType);
        Assert.Equal("Fire an eldritch bolt for <style=cIsDamage>350% damage</style>.", Language.GetString(defs[0].skillDescriptionToken));
        Assert.StartsWith("Curse an enemy for 8s.", Language.GetString(defs[1].skillDescriptionToken));
        Assert.Contains(Plugin.HexBuff, GameContent.Buffs);
        // The Hex buff reuses the Hex skill's icon object.
        Assert.Same(defs[1].icon, Plugin.HexBuff.iconSprite);
        Assert.Contains(GameContent.Masters, master => master.GetComponent<CharacterMaster>().bodyPrefab == WarlockPrefab);
    }

    [Fact]
    public void BalanceMigrationReplacesOnlyOldStockValuesOnce()
    {
        // Three cases. The old stock 5 is replaced by 3.5 and the marker is written to the file. A
        // custom 4.2 is kept. With the marker already true, even 5 is kept.
        Assert.Equal(3.5f, MigratedBlastDamage("[Eldritch Blast]", "Heavy blast damage coefficient = 5"));
        Assert.Contains("Applied 0.1.28 defaults = true", System.IO.File.ReadAllText(ConfigFile));
        Assert.Equal(4.2f, MigratedBlastDamage("[Eldritch Blast]", "Heavy blast damage coefficient = 4.2"));
        Assert.Equal(5f, MigratedBlastDamage("[Balance]", "Applied 0.1.28 defaults = true", "[Eldritch Blast]", "Heavy blast damage coefficient = 5"));
    }

    private float MigratedBlastDamage(params string[] config)
    {
        // Each call starts a fresh host and plugin, so the next config is read from scratch.
        if (Plugin) Host.Shutdown(Plugin);
        Host.Reset();
        Boot(config);
        return Plugin.BlastDamage.Value;
    }

    [Fact]
    public void ConfigValuesPastTheirRangeAreClamped()
    {
        Boot("[Hex]", "Cooldown seconds = 500", "[Audio]", "Spell volume = -2");
        Assert.Equal(120f, Plugin.HexCooldown.Value);
        Assert.Equal(0f, Plugin.SoundVolume.Value);
    }

    [Fact]
    public void ASecondCopyFailsCoreRegistrationAndSetsUpNoOptionalPart()
    {
        Boot();
        // Clearing the log leaves only the second boot's messages to check.
        Log.Clear();
        var second = Host.Boot<Plugin>();
        Assert.True(Logged("WARLOCK CORE REGISTRATION FAILED"));
        Assert.False(Logged("WARLOCK OPTIONAL READY: effect materials"));
        Host.Shutdown(second);
    }

    [Fact]
    public void CatalogCheckReportsTheRegisteredIndicesOrTheMissingSurvivor()
    {
        Boot();
        Host.FinishLoading();
        // The body index and the survivor index are both 0 here.
        Assert.True(Logged("WARLOCK CATALOG READY 1.0.0: bodyIndex=0, survivorIndex=0, hidden=False"));
        Assert.True(Logged("WARLOCK MASTERY: native Monsoon achievement and Eldritch reward linked."));
        // Emptying the survivor list before a second FinishLoading makes the check report the
        // survivor as missing.
        GameContent.Survivors.Clear();
        Host.FinishLoading();
        Assert.True(Logged("WARLOCK CATALOG MISSING 1.0.0: bodyIndex=0."));
    }

    [Fact]
    public void ShutdownUnhooksOnLoadAndReleasesTheTooltip()
    {
        Boot();
        Assert.Single(Resources.FindObjectsOfTypeAll<WarlockSkinTooltip>());
        Host.Shutdown(Plugin);
        Host.Step(.1f);
        // Shutdown leaves onLoad null, so the later FinishLoading logs nothing at all.
        Assert.Null(RoR2Application.onLoad);
        Assert.Empty(Resources.FindObjectsOfTypeAll<WarlockSkinTooltip>());
        Log.Clear();
        Host.FinishLoading();
        Assert.Empty(Log);
    }
}
