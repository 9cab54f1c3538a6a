/*
 * Registers a playable survivor cloned from the game's Mage body at plugin start-up, with skill
 * numbers taken from config. It also holds small helpers for a ritual charge-up visual, ritual
 * timing and sigil-mask pixel runs. Awake binds and migrates config values, then Register builds
 * the body, four skills, a hex debuff, an AI master and a survivor definition, throwing through
 * Require whenever R2API rejects content. Only after that core succeeds does Awake hook a
 * catalogue check and attempt cosmetic and audio features, each wrapped by TryOptional so a
 * failure is logged without losing the character.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace WarlockMod
{
    /// <summary>
    /// BepInEx plugin entry point. The three hard dependencies stop the loader from starting it
    /// unless the R2API content, prefab and language modules are present, because Register calls
    /// all three.
    /// </summary>
    [BepInPlugin(Guid, "Warlock", "1.0.0")]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.warlock.survivor";
        /// <summary>
        /// Static config entries shared across the assembly. Register reads them once to build
        /// cooldowns and description text.
        /// </summary>
        internal static ConfigEntry<float> BlastDamage, HexCooldown, HexDuration, HexBonus, StepCooldown, StepDistance,
            BlastCooldown, BlastRecovery, BlastRadius, HexDeathDamage, HexDeathRadius, HadarCooldown, HadarDuration, HadarRadius, HadarDps;
        /// <summary>
        /// Created and registered inside Register, after the skills. It stays null if Register
        /// throws before that point.
        /// </summary>
        internal static BuffDef HexBuff;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> NativeAudio;
        internal static ConfigEntry<bool> WindowsAudio;
        /// <summary>
        /// Set only after R2API accepts the body. VerifyCatalog looks the body up by this
        /// reference.
        /// </summary>
        GameObject registeredBody;

        void Awake()
        {
            // Migration helper that replaces a value only when it still roughly equals the old
            // stock default, so user edits survive. Example: a stored BlastDamage of 5 becomes
            // 3.5, while 6 stays 6.
            void Upgrade(ConfigEntry<float> entry, float oldValue, float newValue)
            {
                if (Mathf.Approximately(entry.Value, oldValue)) entry.Value = newValue;
            }
            BlastDamage = Number("Eldritch Blast", "Heavy blast damage coefficient", 3.5f, .1f, 20f);
            BlastCooldown = Number("Eldritch Blast", "Recharge seconds", .25f, .05f, 5f);
            BlastRecovery = Number("Eldritch Blast", "Cast recovery seconds", .8f, .1f, 5f);
            BlastRadius = Number("Eldritch Blast", "Hit radius metres", .4f, .1f, 2f);
            HexDeathDamage = Number("Hex", "Death explosion damage coefficient", 3f, .1f, 20f);
            HexDeathRadius = Number("Hex", "Death explosion radius metres", 9f, 1f, 25f);
            HexCooldown = Number("Hex", "Cooldown seconds", 8f, .5f, 120f);
            HexDuration = Number("Hex", "Duration seconds", 8f, .5f, 120f);
            HexBonus = Number("Hex", "Bonus damage fraction", .25f, 0f, 5f);
            StepCooldown = Number("Misty Step", "Cooldown seconds", 6f, .5f, 120f);
            StepDistance = Number("Misty Step", "Maximum range metres", 25f, 1f, 25f);
            HadarCooldown = Number("Hunger of Hadar", "Cooldown seconds", 18f, 1f, 180f);
            HadarDuration = Number("Hunger of Hadar", "Duration seconds", 6f, 1f, 30f);
            HadarRadius = Number("Hunger of Hadar", "Expanded radius metres", 9f, 1f, 30f);
            HadarDps = Number("Hunger of Hadar", "Damage coefficient per second", 2f, .1f, 20f);
            // This flag is persisted in the config file. Once it is true, the migration block is
            // skipped on every later launch.
            var balanceVersion = Config.Bind("Balance", "Applied 0.1.28 defaults", false, "One-time migration of previous stock tuning; preserves custom values.");
            if (!balanceVersion.Value)
            {
                Upgrade(BlastDamage, 5f, 3.5f); Upgrade(BlastRadius, .7f, .4f);
                Upgrade(HexBonus, .3f, .25f); Upgrade(HexDeathRadius, 12f, 9f);
                Upgrade(HadarRadius, 11.5f, 9f); balanceVersion.Value = true;
            }
            SoundVolume = Number("Audio", "Spell volume", .55f, 0f, 1f);
            WindowsAudio = Config.Bind("Audio", "Use Windows custom WAV playback", true, "Play original custom WAVs through Windows audio. Takes priority over the older Wwise/Unity paths. Uses Spell volume; game effects volume does not control this backend.");
            NativeAudio = Config.Bind("Audio", "Use native game audio", true, "Use RoR2 Wwise events. Disable only to test the embedded Unity audio path.");
            // Runs before Register, whose portrait and skill icon lookups go through
            // SpellAssets.Icon.
            TryOptional("custom icons", SpellAssets.InitializeIcons);

            try
            {
                // Any exception here, including a rejection raised by Require, lands in the catch
                // below. The catch logs and returns, so no optional presentation feature is
                // attempted.
                Register();
                // Subscribed only after Register succeeds, so the catalogue check always has a
                // registered body to look up.
                RoR2Application.onLoad += VerifyCatalog;
                Logger.LogInfo("WARLOCK CORE REGISTERED 1.0.0: body, skills and survivor accepted by R2API.");
            }
            catch (Exception e) { Logger.LogError("WARLOCK CORE REGISTRATION FAILED 1.0.0: " + e); return; }

            // Presentation is strictly optional: missing Unity/Wwise hooks must never
            // remove the character or its catalogue registration.
            TryOptional("effect materials", SpellAssets.InitializeMaterials);
            TryOptional("glyph shader warmup", OccultSigil.WarmShaders);
            TryOptional("Eldritch skin tooltip", WarlockSkinTooltip.Install);
            // Windows playback wins when it is enabled. Otherwise the embedded Unity path is
            // initialised only when native audio is off. With native audio on, nothing is
            // initialised and only the choice is logged.
            if (WindowsAudio.Value) Logger.LogInfo("WARLOCK AUDIO BACKEND: Windows custom WAV playback");
            else if (!NativeAudio.Value) TryOptional("spell audio", SpellAudio.Initialize);
            else Logger.LogInfo("WARLOCK AUDIO BACKEND: native RoR2 Wwise");
            TryOptional("Eldritch beam", EldritchBeamVisual.Register);
            TryOptional("occult hit effect", OccultImpact.Register);
            TryOptional("Misty Step cloud", MistCloud.Register);
        }

        /// <summary>
        /// Runs one initialiser and turns any exception into a warning, so the caller goes on to
        /// the next feature. Used both in Awake and inside Register.
        /// </summary>
        void TryOptional(string feature, Action initialize)
        {
            try { initialize(); Logger.LogInfo("WARLOCK OPTIONAL READY: " + feature); }
            catch (Exception e) { Logger.LogWarning("Warlock optional " + feature + " failed; core survivor retained. " + e); }
        }

        /// <summary>
        /// Runs on RoR2Application.onLoad, once the catalogues are built, and only logs. A missing
        /// SurvivorDef is reported as an error together with whatever body index was found, and
        /// exceptions are caught so the check cannot break game loading.
        /// </summary>
        void VerifyCatalog()
        {
            try
            {
                WarlockMastery.Verify();
                var bodyIndex = BodyCatalog.FindBodyIndex(registeredBody);
                var survivor = SurvivorCatalog.FindSurvivorDefFromBody(registeredBody);
                if (!survivor)
                    Logger.LogError("WARLOCK CATALOG MISSING 1.0.0: bodyIndex=" + bodyIndex + ". Send this complete LogOutput.log.");
                else
                    Logger.LogInfo("WARLOCK CATALOG READY 1.0.0: bodyIndex=" + bodyIndex + ", survivorIndex=" + survivor.survivorIndex + ", hidden=" + survivor.hidden);
            }
            catch (Exception e) { Logger.LogError("Warlock catalogue verification failed: " + e); }
        }
        /// <summary>
        /// Removes the onLoad subscription and asks the helper systems to release their resources
        /// when the plugin object is destroyed.
        /// </summary>
        void OnDestroy() { RoR2Application.onLoad -= VerifyCatalog; SpellAudio.Shutdown(); OccultSigil.Shutdown(); WarlockMastery.Shutdown(); WarlockSkinTooltip.Shutdown(); }

        /// <summary>
        /// Binds a float limited to min..max, which BepInEx clamps to. Because Register reads these
        /// values once at start-up, edits apply only on the next launch.
        /// </summary>
        ConfigEntry<float> Number(string section, string key, float value, float min, float max)
            => Config.Bind(section, key, value, new ConfigDescription("Applied on next game launch.", new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Builds the core content in a fixed order: body, skills, hex buff, body registration,
        /// master, survivor, then cosmetics and text. A Require failure throws out of the method
        /// and leaves all later content unregistered.
        /// </summary>
        void Register()
        {
            var original = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MageBody");
            if (!original) throw new InvalidOperationException("MageBody not found; check installed RoR2 version.");
            // The third argument registers the clone for networking, which a playable body needs
            // in multiplayer.
            var body = R2API.PrefabAPI.InstantiateClone(original, "WarlockBody", true);
            var cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = "WARLOCK_NAME";
            // Cosmetic setup is optional. On failure only a warning is logged and the plain cloned
            // body is kept.
            TryOptional("Warlock skin choices", () => WarlockSkins.Configure(body));
            TryOptional("comet arrival", () => WarlockArrival.Install(cb));
            cb.subtitleNameToken = "WARLOCK_SUBTITLE";
            cb.bodyColor = new Color(.12f, .5f, .18f);
            // The portrait is replaced only when a sprite comes back. Otherwise the cloned Mage
            // portrait stays.
            var portrait = SpellAssets.Icon("Portrait", null);
            if (portrait) cb.portraitIcon = portrait.texture;
            body.AddComponent<WarlockTracker>();
            var skills = body.GetComponent<SkillLocator>();
            // The passive entry is read out, edited and assigned back so the changes reach the
            // locator.
            var suspension = skills.passiveSkill;
            suspension.enabled = true;
            suspension.skillNameToken = "WARLOCK_SUSPENSION_NAME";
            suspension.skillDescriptionToken = "WARLOCK_SUSPENSION_DESCRIPTION";
            suspension.keywordToken = "";
            suspension.icon = SpellAssets.Icon("Suspension", suspension.icon);
            skills.passiveSkill = suspension;
            // Damage is shown as a whole percentage. The default 3.5 becomes "350% damage" through
            // the {0:0} format.
            SetSkill(skills.primary, "EldritchBlast", "Eldritch Blast", string.Format("Fire an eldritch bolt for <style=cIsDamage>{0:0}% damage</style>.", BlastDamage.Value * 100f),
                typeof(EldritchBlast), BlastCooldown.Value, false);
            // With default config this reads 8s, 25% bonus damage, 300% damage and a 9m radius.
            SetSkill(skills.secondary, "Hex", "Hex", string.Format("Curse an enemy for {0:0.#}s. Your attacks deal <style=cIsDamage>{1:0}% bonus damage</style> to cursed targets. Your kills on cursed enemies erupt for <style=cIsDamage>{2:0}% damage</style> in a {3:0.#}m radius.",
                HexDuration.Value, HexBonus.Value * 100f, HexDeathDamage.Value * 100f, HexDeathRadius.Value),
                typeof(CastHex), HexCooldown.Value, true);
            // The displayed range is capped at 25 m, which matches the config maximum.
            SetSkill(skills.utility, "MistyStep", "Shadow Step", string.Format("Rush as a cloud of shadows to your aimed location, up to {0:0.#}m away.", Mathf.Min(25f, StepDistance.Value)),
                typeof(MistyStep), StepCooldown.Value, true);
            SetSkill(skills.special, "Hadar", "Ritual", string.Format("Create a cursed zone with {0:0.#}m radius for {1:0.#}s, slowing enemies and dealing <style=cIsDamage>{2:0}% base damage per second</style>.",
                HadarRadius.Value, HadarDuration.Value, HadarDps.Value * 100f),
                typeof(CastHadar), HadarCooldown.Value, true);

            // A hidden, non-stacking debuff tinted with the body colour.
            HexBuff = ScriptableObject.CreateInstance<BuffDef>();
            HexBuff.name = "WarlockHex";
            HexBuff.isDebuff = true;
            HexBuff.canStack = false;
            HexBuff.isHidden = true;
            HexBuff.buffColor = cb.bodyColor;
            // Reads the secondary slot's family after SetSkill replaced it, so this is the Hex
            // skill's icon. Moving this above the SetSkill calls would pick up the Mage's icon
            // instead.
            HexBuff.iconSprite = skills.secondary.skillFamily.variants[0].skillDef.icon;
            Require(ContentAddition.AddBuffDef(HexBuff), "Hex buff");

            Require(ContentAddition.AddBody(body), "WarlockBody");
            registeredBody = body;
            // The AI master clone is skipped silently when the Mage master prefab cannot be
            // loaded. Pointing its bodyPrefab at the new body makes that master spawn the Warlock.
            var mageMaster = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MageMonsterMaster");
            if (mageMaster)
            {
                var master = R2API.PrefabAPI.InstantiateClone(mageMaster, "WarlockMonsterMaster", true);
                master.GetComponent<CharacterMaster>().bodyPrefab = body;
                Require(ContentAddition.AddMaster(master), "WarlockMonsterMaster");
            }

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Warlock";
            survivor.cachedName = "Warlock";
            survivor.bodyPrefab = body;
            // The Mage display is assigned first, so the survivor keeps a working selection model
            // if cloning it fails.
            var displaySource = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/MageDisplay");
            if (displaySource)
            {
                survivor.displayPrefab = displaySource;
                TryOptional("selection display clone", () =>
                    survivor.displayPrefab = R2API.PrefabAPI.InstantiateClone(displaySource, "WarlockDisplay", false));
            }
            survivor.displayNameToken = "WARLOCK_NAME";
            survivor.descriptionToken = "WARLOCK_DESCRIPTION";
            survivor.outroFlavorToken = "WARLOCK_OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = "WARLOCK_FAILURE";
            survivor.primaryColor = cb.bodyColor;
            // The sort position orders the survivor on character select. hidden false and no
            // unlockable make it selectable from the start.
            survivor.desiredSortPosition = 100f;
            survivor.hidden = false;
            survivor.unlockableDef = null;
            Require(ContentAddition.AddSurvivorDef(survivor), "Warlock survivor");
            TryOptional("glyph mesh warmup", OccultSigil.Warmup);
            TryOptional("body costume", () => AddWarlockAppearance(body));
            TryOptional("hover magic", () => body.AddComponent<JetpackMagic>());
            // The inequality holds only when the clone succeeded, so the shared Mage display
            // prefab itself is never modified.
            if (survivor.displayPrefab && survivor.displayPrefab != displaySource)
            {
                // Character select previews this prefab, not the character body.
                TryOptional("selection skin choices", () => WarlockSkins.Configure(survivor.displayPrefab));
                TryOptional("selection costume", () => AddWarlockAppearance(survivor.displayPrefab));
                TryOptional("selection hand effects", () => survivor.displayPrefab.AddComponent<MagicParticlePalette>());
            }

            // Adds the tokens for name, subtitle, description, passive and endings used above. The
            // skill tokens are added inside SetSkill.
            LanguageAPI.Add("WARLOCK_NAME", "Warlock");
            LanguageAPI.Add("WARLOCK_SUBTITLE", "Bound to the Beyond");
            LanguageAPI.Add("WARLOCK_DESCRIPTION",
                "The Warlock is a practitioner of the dark arts.\n\nDevastate, slow, and curse enemies with your spells.\n\n<!> Focus on enemies affected by your hex for maximum damage.\n\n<!> Shadow step may allow you to remain airborne, but also leaves you exposed.");
            LanguageAPI.Add("WARLOCK_SUSPENSION_NAME", "Suspension");
            LanguageAPI.Add("WARLOCK_SUSPENSION_DESCRIPTION", "Slow your descent with dark energies. [Press space in the air to hover].");
            LanguageAPI.Add("WARLOCK_OUTRO", "...and so they left, with a new soul bound to their will.");
            LanguageAPI.Add("WARLOCK_FAILURE", "...and so they vanished, claimed by a higher force.");
        }

        /// <summary>
        /// Adds a WarlockAppearance to every CharacterModel under root, including inactive ones,
        /// that lacks one. Repeated calls therefore never stack duplicates.
        /// </summary>
        static void AddWarlockAppearance(GameObject root)
        {
            var models = root.GetComponentsInChildren<CharacterModel>(true);
            foreach (var model in models)
                if (!model.GetComponent<WarlockAppearance>())
                    model.gameObject.AddComponent<WarlockAppearance>();
            // Fallback for a root with no CharacterModel but with a skinned mesh: the component
            // goes on the root itself.
            if (models.Length == 0 && root.GetComponentInChildren<SkinnedMeshRenderer>(true))
                root.AddComponent<WarlockAppearance>();
            Debug.Log("WARLOCK COSTUME ATTACHED: root=" + root.name + ", characterModels=" + models.Length);
        }

        /// <summary>
        /// Turns a false R2API result into an exception, so Register stops at the first rejected
        /// piece of content.
        /// </summary>
        static void Require(bool accepted, string content)
        {
            if (!accepted) throw new InvalidOperationException("R2API rejected " + content + "; inspect the earlier R2API error.");
        }

        /// <summary>
        /// Replaces a slot's skill family with a one-variant family built from the given state and
        /// cooldown. Tokens derive from id: "Hex" gives "WARLOCK_HEX" and "WARLOCK_HEX_DESC".
        /// </summary>
        static void SetSkill(GenericSkill slot, string id, string title, string text, Type state, float cooldown, bool press)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.skillName = "Warlock" + id;
            skill.name = skill.skillName;
            skill.skillNameToken = "WARLOCK_" + id.ToUpperInvariant();
            skill.skillDescriptionToken = skill.skillNameToken + "_DESC";
            // The fallback icon comes from the slot's current family, so it must be read before
            // that family is replaced further down.
            skill.icon = SpellAssets.Icon(id, slot.skillFamily.variants[0].skillDef.icon);
            // Registers the entity state type. If added is false, R2API did not accept it and the
            // skill could not run.
            skill.activationState = ContentAddition.AddEntityState(state, out bool added);
            if (!added) throw new InvalidOperationException("Could not register " + state.FullName);
            // All four skills use the Weapon state machine.
            skill.activationStateMachineName = "Weapon";
            skill.interruptPriority = InterruptPriority.Skill;
            // One charge per skill, restored one at a time after each recharge interval.
            skill.baseMaxStock = 1;
            skill.baseRechargeInterval = cooldown;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true;
            // Only Eldritch Blast delays its recharge until its state ends, so its short cooldown
            // counts from the end of the cast rather than from activation.
            skill.beginSkillCooldownOnSkillEnd = id == "EldritchBlast";
            // True for the three non-primary skills, which then need a fresh key press; the
            // primary is passed false.
            skill.mustKeyPress = press;
            skill.cancelSprintingOnActivation = true;
            skill.isCombatSkill = true;
            Require(ContentAddition.AddSkillDef(skill), skill.skillName);
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = skill.skillName + "Family";
            family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
            // The family is set on the _skillFamily field through reflection, searching public and
            // non-public instance fields. If the field is missing, registration stops with
            // MissingFieldException.
            var field = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException("GenericSkill._skillFamily");
            field.SetValue(slot, family);
            // Registered only after being attached to the slot; a rejection here still aborts
            // Register.
            Require(ContentAddition.AddSkillFamily(family), skill.skillName + " family");
            LanguageAPI.Add(skill.skillNameToken, title);
            LanguageAPI.Add(skill.skillDescriptionToken, text);
        }
    }


    /// <summary>
    /// Build-up visual centred one unit above its parent: a dark translucent sphere, a green
    /// particle aura and twelve waving line tendrils that grow over RitualTimeline.Buildup.
    /// </summary>
    public sealed class RitualBuildup : MonoBehaviour
    {
        Material black;
        Transform orb;
        /// <summary>
        /// Update spreads the tendrils over directions according to their index.
        /// </summary>
        readonly LineRenderer[] tendrils = new LineRenderer[12];
        /// <summary>
        /// Seconds since the first Update. It drives both the growth factor and the wobble.
        /// </summary>
        float age;

        /// <summary>
        /// Creates the holder under parent with local placement kept. The component builds its
        /// visuals later, in Start.
        /// </summary>
        internal static GameObject Create(Transform parent)
        {
            var go = new GameObject("RitualHalfSecondBuildup");
            go.transform.SetParent(parent, false);
            go.AddComponent<RitualBuildup>();
            return go;
        }

        void Start()
        {
            // This material is created per instance, so OnDestroy destroys it. The shared
            // SpellAssets materials below are left alone.
            black = NativeVfxMaterials.Create("RitualBuildupTranslucentOrb", false);
            NativeVfxMaterials.Tint(black, new Color(.004f, .04f, .008f, .28f));
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.transform.SetParent(transform, false);
            var collider = sphere.GetComponent<Collider>();
            // The collider is disabled at once because Destroy only takes effect at the end of the
            // frame, which keeps the sphere purely visual.
            collider.enabled = false; UnityEngine.Object.Destroy(collider);
            orb = sphere.transform;
            orb.localPosition = Vector3.up;
            // A starting scale of about 2.17, which Update overwrites every frame.
            orb.localScale = Vector3.one * 3.25f * (2f / 3f);
            var orbRenderer = sphere.GetComponent<Renderer>();
            orbRenderer.sharedMaterial = black;
            orbRenderer.shadowCastingMode = ShadowCastingMode.Off;

            var aura = new GameObject("GreenBuildupAura");
            aura.transform.SetParent(transform, false);
            aura.transform.localPosition = Vector3.up;
            var particles = aura.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured. It then plays with an
            // immediate burst of 20 particles, so the aura does not start empty.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true; main.startLifetime = .25f; main.startSpeed = .35f;
            main.startSize = 2.75f / 3f;
            main.startColor = new Color(.08f, 1.8f, .2f, .65f); main.maxParticles = 32;
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 3.25f / 3f;
            var emission = particles.emission; emission.rateOverTime = 110f;
            var auraRenderer = particles.GetComponent<ParticleSystemRenderer>();
            auraRenderer.sharedMaterial = SpellAssets.HexMistMaterial;
            auraRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particles.Play(); particles.Emit(20);
            for (int i = 0; i < tendrils.Length; i++)
            {
                var g = new GameObject("CentralBuildupTendril");
                g.transform.SetParent(transform, false);
                var l = g.AddComponent<LineRenderer>();
                l.useWorldSpace = false; l.positionCount = 20;
                l.sharedMaterial = SpellAssets.HexSymbolMaterial;
                l.widthMultiplier = .045f; l.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
                l.shadowCastingMode = ShadowCastingMode.Off;
                tendrils[i] = l;
            }
            // Starts a looping charge sound attached to this object.
            SpellAudio.Loop("HadarCharge", gameObject, .4f);
        }

        /// <summary>
        /// The growth factor f ramps from 0 to 1 over the build-up: at an age of 0.25 s, f is 0.5.
        /// </summary>
        void Update()
        {
            age += Time.deltaTime;
            float f = Mathf.Clamp01(age / RitualTimeline.Buildup);
            // The orb grows from about 1.83 to 2.17 in scale, with a fast pulse of ±0.05.
            if (orb) orb.localScale = Vector3.one * (5.5f / 3f + (1f / 3f) * f + .05f * Mathf.Sin(age * 50f));
            for (int i = 0; i < tendrils.Length; i++)
            {
                if (!tendrils[i]) continue;
                // y steps evenly from top to bottom: i=0 gives 1 - 1/12 ≈ 0.917 and i=11 gives
                // about -0.917. ground scales the horizontal part so that d has unit length.
                float y = 1 - 2f * (i + .5f) / tendrils.Length;
                float r = i * 2.39996323f, ground = Mathf.Sqrt(1 - y * y);
                var d = new Vector3(Mathf.Cos(r) * ground, y, Mathf.Sin(r) * ground);
                // Sideways axis for the wave. It is normalised because the cross product shrinks
                // as d nears vertical.
                var side = Vector3.Cross(d, Vector3.up).normalized;
                for (int p = 0; p < 20; p++)
                {
                    float t = p / 19f;
                    // Tendril length grows from about 1.42 to 2.08 as f goes from 0 to 1.
                    Vector3 rise = d * t * (4.25f / 3f + 2f / 3f * f);
                    // sin(t·π) is zero at t=0 and t=1, so both ends stay fixed and the travelling
                    // wave bends only the middle, by at most 0.16.
                    tendrils[i].SetPosition(p, Vector3.up + rise + side * (Mathf.Sin(t * 12f - age * 14f + i) * .16f * Mathf.Sin(t * Mathf.PI)));
                }
            }
        }

        void OnDestroy()
        {
            if (black) UnityEngine.Object.Destroy(black);
        }
    }

    /// <summary>
    /// Splits accumulated time into a fixed build-up phase followed by active ritual time.
    /// </summary>
    internal sealed class RitualTimeline
    {
        /// <summary>
        /// Same half second over which RitualBuildup grows its visuals.
        /// </summary>
        internal const float Buildup = .5f;
        float total;

        internal bool Active => total >= Buildup;
        internal float ActiveElapsed => Math.Max(0, total - Buildup);

        // Returns the active ritual time actually granted by this tick.
        internal float Advance(float delta)
        {
            // Negative deltas are ignored. Example: with total 0.4 and delta 0.3, total becomes
            // 0.7 and ActiveElapsed goes from 0 to 0.2, so 0.2 is returned. A following delta of
            // 0.1 returns the full 0.1.
            float before = ActiveElapsed;
            total += Math.Max(0, delta);
            return ActiveElapsed - before;
        }
    }

    /// <summary>
    /// Classifies sigil texture pixels as ink and compresses an alpha mask into per-row runs.
    /// </summary>
    internal static class SigilMaskRuns
    {
        /// <summary>
        /// Example: r 200, g 100, b 50 at full alpha near the centre counts as ink, because 200
        /// exceeds both 130 and 75.
        /// </summary>
        internal static bool IsInk(byte r, byte g, byte b, byte a, int x, int y, int width, int height)
        {
            // u and v are pixel-centre coordinates in the 0..1 range. nx and ny remap them to
            // -1..1 for the ellipse test. For a width of 64, x=0 gives u ≈ 0.008, which falls
            // inside the excluded margin.
            float u = (x + .5f) / width, v = (y + .5f) / height;
            float nx = (u - .5f) * 2f, ny = (v - .5f) * 2f;
            // Low-alpha pixels, the border margin and the corners outside the inner ellipse are not ink.
            if (a < 96 || u < .04f || u > .96f || v < .04f || v > .96f || nx * nx + ny * ny > .94f) return false;
            // Only saturated red or saturated green pixels count as ink.
            return (r >= 85 && r > g * 1.3f && r > b * 1.5f)
                || (g >= 85 && g > r * 1.2f && g > b * 1.3f);
        }

        // Collects horizontal runs of ink per row as { start, end, row }.
        internal static List<int[]> Build(byte[] alpha, int width, int height)
        {
            // Rejects non-positive sizes and any buffer whose length is not width times height.
            if (width <= 0 || height <= 0 || alpha.Length != width * height) throw new ArgumentException("Invalid sigil mask dimensions");
            var runs = new List<int[]>();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Uses the same alpha threshold of 96 as IsInk.
                    if (alpha[y * width + x] < 96) continue;
                    // Scans to the end of the run, so end is exclusive. The for increment then
                    // steps past the pixel that ended the run, which is below the threshold
                    // anyway. Example: a row with alpha 0,120,200,10 yields {1,3,y}.
                    int first = x; while (x < width && alpha[y * width + x] >= 96) x++;
                    if (x > first) runs.Add(new[] { first, x, y });
                }
            // The list is empty when no pixel reaches the threshold.
            return runs;
        }
    }
}
