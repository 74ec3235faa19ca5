/*
 * Declares and binds every setting for the three staves and turns the comma-list settings into
 * parsed, cached lookups. Bind must run before anything else here, because every accessor reads a
 * bound entry's Value. The list settings are parsed on first use into private dictionaries and
 * sets, and those stay in use until InvalidateCaches clears them, so an edited value only counts
 * after that call. Each exclusion check pairs a fixed pattern list with a configurable one and
 * runs both through one case-insensitive wildcard matcher. Recipe strings become Jotunn
 * requirement configs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace ChaosPolymorph
{
    /// <summary>
    /// Static, so every entry and cache below is shared process-wide state; the accessors all read
    /// the entries Bind assigns.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Recipe holds the raw Item:Amount:PerLevel string that the parameterless
        /// ParseRequirements reads.
        /// </summary>
        public static ConfigEntry<string> BaseStaff, CraftingStation, Recipe;
        public static ConfigEntry<int> StationLevel, MaxQuality;
        /// <summary>
        /// BaseSeconds, QualityFalloff and MinSecondsPerLevel are the three inputs of
        /// DurationForQuality.
        /// </summary>
        public static ConfigEntry<float> BaseSeconds, QualityFalloff, MinSecondsPerLevel, ImpactDamage;
        public static ConfigEntry<EitrCostMode> EitrMode;
        public static ConfigEntry<float> EitrPercentOfMax, EitrMinimum, EitrFlat, CooldownSeconds;
        public static ConfigEntry<float> BlastRadius, BouncePower, Gravity, FuseSeconds, Velocity;
        public static ConfigEntry<int> MaxBounces;
        /// <summary>
        /// Raw "tier:weight" text; TierWeight parses it into _tierWeights on first use.
        /// </summary>
        public static ConfigEntry<string> TierWeights;
        public static ConfigEntry<float> HigherTierMultiplier;
        public static ConfigEntry<int> UnknownTier;
        /// <summary>
        /// These strings are read through the cached sets built by ToSet. TierOverrides is read
        /// through the _tierOverrides dictionary instead.
        /// </summary>
        public static ConfigEntry<string> TierOverrides, ExcludedTargets, ExcludedForms, VariantSuffixes;
        public static ConfigEntry<bool> ExcludeFlyingForms, ExcludeWaterCreatures, KnownTrophiesCountAsKills;
        public static ConfigEntry<bool> AggroOnTransform, AggroOnRevert, DeathBreaksPolymorph, LetThemKeepTheirWeapons;
        public static ConfigEntry<HealthCarryMode> HealthMode;
        public static ConfigEntry<bool> ShowMessages;
        public static ConfigEntry<string> TransformEffects;
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<bool> HenEnabled, HenCastEffect, HenPlaySound;
        public static ConfigEntry<string> HenBaseStaff, HenCraftingStation, HenRecipe, HenCastEffectFrom;
        public static ConfigEntry<int> HenStationLevel, HenMaxQuality;
        public static ConfigEntry<float> HenSeconds, HenCooldown, HenBaseRadius, HenRadiusPerLevel, HenRadiusFalloff;
        public static ConfigEntry<float> HenMinRadiusPerLevel;
        public static ConfigEntry<EitrCostMode> HenEitrMode;
        public static ConfigEntry<float> HenEitrPercent, HenEitrMinimum, HenEitrFlat, HenCastEffectScale;
        public static ConfigEntry<string> HenCastFrom, HenDefaultForm, HenEggItems, HenExcludedForms, HenParticleSources;
        public static ConfigEntry<float> HenMaxFormHeight, HenShaftThickness;
        public static ConfigEntry<bool> HenPanic, HenTrimHead, HenAnimated, HenLight, HenHideOriginalEffects, HenRenderIcon;
        public static ConfigEntry<float> HenTrimFraction, HenSize, HenHeightOffset, HenTwist, HenGlow, HenIconSpin, HenIconShaftShown;
        /// <summary>
        /// MaskExcludedForms is not cached: IsMaskExcluded rebuilds its set from the entry on every
        /// call.
        /// </summary>
        public static ConfigEntry<bool> MaskEnabled, MaskSameKind, MaskEndOnHit, MaskAllowBosses, MaskExcludeFlyers, MaskPlaySound, MaskCastEffect;
        public static ConfigEntry<string> MaskBaseStaff, MaskCraftingStation, MaskRecipe, MaskCastFrom, MaskDefaultForm, MaskEggItems, MaskExcludedForms;
        public static ConfigEntry<int> MaskStationLevel, MaskMaxQuality;
        public static ConfigEntry<float> MaskCastEitr, MaskDrain, MaskTickSeconds, MaskTickPerLevel, MaskTickFalloff, MaskMinTickPerLevel;
        public static ConfigEntry<float> MaskMaxHeight, MaskMaxLength, MaskToggleCooldown, MaskAttackLockout, MaskRevealRadius;
        public static ConfigEntry<float> MaskTopperSize, MaskGlow;
        public static ConfigEntry<bool> MaskLight;
        /// <summary>
        /// ModelRotation and ModelOffset hold "x,y,z" text, which StaffModel parses with the invariant
        /// culture.
        /// </summary>
        public static ConfigEntry<string> ModelFile, ModelRotation, ModelOffset;
        public static ConfigEntry<float> ModelScale, ModelTwist, GlowStrength, IconLean, IconShaftShown, IconSpin;
        public static ConfigEntry<bool> FlipModel, ModelOutline, HideOriginalParts, HideOriginalEffects, RenderIcon;
        /// <summary>
        /// Default for both ExcludedTargets and ExcludedForms. They are bound as separate entries,
        /// so editing one leaves the other unchanged.
        /// </summary>
        public const string DefaultExcluded =
            "Serpent,Leviathan,BonemawSerpent,TrainingDummy,Skeleton_Hildir,Fenring_Cultist_Hildir,GoblinBrute_Hildir,GoblinShaman_Hildir,Skeleton_Hildir_nochest,Fenring_Cultist_Hildir_nochest,GoblinBruteBros_nochest,GoblinShaman_Hildir_nochest,Charred_Melee_Dyrnwyn";

        // Always excluded regardless of config; no config can override these.
        public static readonly string[] AlwaysExcluded = {
            "TrollFrost", "*_Summoned", "Summoned*", "*_Fader",
            "Aspect_*", "*_spiritcaller", "DvergerTest",
            "piece_TrainingDummy", "TrainingDummy",
            "BogWitchKvastur"
        };

        /// <summary>
        /// A null cache means it has not been parsed yet. Each is built on first access and reset
        /// to null by InvalidateCaches.
        /// </summary>
        private static Dictionary<int, float> _tierWeights;
        private static Dictionary<string, int> _tierOverrides;
        /// <summary>
        /// _effects and _variantSuffixes are filled lazily by the Effects and VariantSuffixSet
        /// properties, not by methods.
        /// </summary>
        private static HashSet<string> _excludedTargets, _excludedForms, _effects, _variantSuffixes;

        /// <summary>
        /// Assigns every entry above; each accessor dereferences one of them, so nothing else here
        /// may run before this call.
        /// </summary>
        public static void Bind(ConfigFile f)
        {
            // Every B call passes section, key, default and description, plus an optional range.
            // Its synced flag becomes the admin-only attribute.
            BaseStaff = B(f, "1 - Staff", "BaseStaff", "StaffGreenRoots",
                "Vanilla staff whose attack and projectile are cloned. StaffGreenRoots = Staff of the Wild (lobbed orb, roots removed). StaffClusterbomb = Staff of Fracturing. Restart required.", synced: true);
            CraftingStation = B(f, "1 - Staff", "CraftingStation", "forge", "Crafting station prefab name (forge, piece_workbench, ...). Restart required.", synced: true);
            StationLevel = B(f, "1 - Staff", "StationLevel", 1, "Minimum station level. Restart required.", synced: true);
            Recipe = B(f, "1 - Staff", "Recipe", "RoundLog:10:5,Bronze:4:2,SurtlingCore:2:1,AncientSeed:1:1",
                "Comma list of Item:Amount:AmountPerUpgradeLevel. Default is all Black Forest materials. Restart required.", synced: true);
            // The AcceptableValueRange makes BepInEx clamp a configured value into 1–10.
            MaxQuality = B(f, "1 - Staff", "MaxQuality", 4, "Maximum upgrade level. Restart required.",
                new AcceptableValueRange<int>(1, 10), synced: true);

            BaseSeconds = B(f, "1 - Staff", "BaseSeconds", 5f, "Transformation length at quality 1.", synced: true);
            // Traced through DurationForQuality with the defaults: Q2 = 5 + 5×0.85 = 9.25, and Q3
            // adds 5×0.7225 = 3.61 for 12.86.
            QualityFalloff = B(f, "1 - Staff", "QualityFalloff", 0.85f,
                "Each quality level above 1 adds this share of the previous level's bonus (diminishing returns). Defaults: Q2 9.25s, Q3 12.9s, Q4 15.9s, Q5 18.5s. 1 = no falloff.",
                new AcceptableValueRange<float>(0f, 1f), synced: true);
            // With the defaults the curve bonus 5×0.85^i drops below 2 at i = 6 (5×0.377 = 1.89),
            // so from quality 7 on each level adds exactly 2 seconds.
            MinSecondsPerLevel = B(f, "1 - Staff", "MinSecondsPerLevel", 2f,
                "Floor for what each extra quality level adds, so very high qualities (Forge of Potential) still grow slowly.", synced: true);
            ImpactDamage = B(f, "1 - Staff", "ImpactDamage", 0f, "Blunt damage dealt by the blast. 0 = pure utility, no damage.", synced: true);

            EitrMode = B(f, "2 - Eitr", "CostMode", EitrCostMode.PercentOfMax,
                "PercentOfMax: cost is a share of the caster's max eitr (never below Minimum), so it is always castable once you have ANY eitr food from Wizardry/PoV, but it eats most of your pool. Flat: fixed cost.", synced: true);
            // The trailing true is the synced parameter, passed by position after the range.
            EitrPercentOfMax = B(f, "2 - Eitr", "PercentOfMax", 0.6f, "Share of max eitr used per cast in PercentOfMax mode.", new AcceptableValueRange<float>(0f, 1f), true);
            EitrMinimum = B(f, "2 - Eitr", "Minimum", 20f, "Lowest possible cost in PercentOfMax mode. Keep this at or below what ONE Black Forest eitr food gives.", synced: true);
            EitrFlat = B(f, "2 - Eitr", "FlatCost", 40f, "Cost per cast in Flat mode. Use chaospoly_eitr in the console to see your current max eitr.", synced: true);
            CooldownSeconds = B(f, "2 - Eitr", "CooldownSeconds", 0f, "Optional cooldown between casts. 0 = off.", synced: true);

            BlastRadius = B(f, "3 - Projectile v2", "BlastRadius", 4f, "Radius of the polymorph burst in metres.", synced: true);
            MaxBounces = B(f, "3 - Projectile v2", "MaxBounces", 0,
                "0 = burst on the first thing it touches (recommended). Above 0 = bounce that many times off terrain first.", synced: true);
            BouncePower = B(f, "3 - Projectile v2", "BouncePower", 0.5f, "Velocity kept on each bounce (0-1). Only used when MaxBounces > 0.", synced: true);
            Gravity = B(f, "3 - Projectile v2", "Gravity", 0f, "Projectile gravity. 0 = keep the base staff's arc.", synced: true);
            FuseSeconds = B(f, "3 - Projectile v2", "FuseSeconds", 0f, "Burst after this many seconds even if it hasn't hit anything. 0 = burst when the projectile's normal lifetime runs out.", synced: true);
            Velocity = B(f, "3 - Projectile v2", "Velocity", 0f, "Launch speed. 0 = keep the base staff's value.", synced: true);

            // Parsed by TierWeight into tier → weight, e.g. "6:1.5" → 1.5. Floats use the
            // invariant culture, so a dot is always the decimal mark.
            TierWeights = B(f, "4 - Forms", "TierWeights",
                "1:12,2:8,3:5,4:3,5:2,6:1.5,7:1,8:1",
                "Biome tier:weight. Tiers: 1 Meadows, 2 Black Forest, 3 Swamp, 4 Mountain, 5 Plains, 6 Mistlands, 7 Ashlands, 8 Deep North. Higher weight = more likely.", synced: true);
            HigherTierMultiplier = B(f, "4 - Forms", "HigherTierMultiplier", 0.35f,
                "Extra multiplier for forms from a HIGHER tier than the target. 0 = never upgrade a mob.", synced: true);
            UnknownTier = B(f, "4 - Forms", "UnknownTier", 3, "Tier used for modded creatures the mod can't place.", synced: true);
            // Keys are matched case-insensitively in TryTierOverride. A pair whose tier isn't an
            // integer is dropped.
            TierOverrides = B(f, "4 - Forms", "TierOverrides", "", "Prefab:Tier overrides for any creature, e.g. 'Troll:3,SomeMonstrumMob:4'.", synced: true);
            // Checked by IsExcludedTarget only after the AlwaysExcluded patterns have had their
            // turn.
            ExcludedTargets = B(f, "4 - Forms", "ExcludedTargets", DefaultExcluded,
                "Extra prefabs that can never be polymorphed; * is a wildcard. Bosses, tamed creatures, summons, Gammeltroll and boss aspects are always immune.", synced: true);
            ExcludedForms = B(f, "4 - Forms", "ExcludedForms", DefaultExcluded, "Extra prefabs never picked as a new form; * is a wildcard.", synced: true);
            ExcludeFlyingForms = B(f, "4 - Forms", "ExcludeFlyingForms", true, "Never turn something into a flyer (Deathsquito, Drake, Bat, Gjall, Volture...).", synced: true);
            ExcludeWaterCreatures = B(f, "4 - Forms", "ExcludeWaterCreatures", true, "Water-only creatures can't be targets or forms.", synced: true);
            KnownTrophiesCountAsKills = B(f, "4 - Forms", "KnownTrophiesCountAsKills", true, "Creatures whose trophy you have discovered count as killed, so existing characters start with a pool.", synced: true);
            // Exposed as the case-insensitive VariantSuffixSet; blanks are dropped and repeats
            // collapse.
            VariantSuffixes = B(f, "4 - Forms", "VariantSuffixes",
                "sleeping,nonsleeping,noarcher,nochest,frozen,meadows,swamps,mountains,deepnorth,aspect",
                "Name parts that mark a variant of the same creature (Skeleton_Meadows_noarcher = Skeleton). Variants count as one shape, and a creature never turns into its own kind, original or current.", synced: true);

            AggroOnTransform = B(f, "5 - Behaviour", "AggroOnTransform", true, "Transformed creature targets the caster.", synced: true);
            AggroOnRevert = B(f, "5 - Behaviour", "AggroOnRevert", true, "Creature targets the caster again when it changes back.", synced: true);
            HealthMode = B(f, "5 - Behaviour", "HealthModel", HealthCarryMode.Pool,
                "Pool: the creature keeps its own health in any body (a 600 HP Troll becomes a 600 HP Skeleton, with the Skeleton's attacks, speed and weaknesses); damage carries 1:1. Borrowed: it gets the borrowed body's health (scaled by %), and damage taken comes off its real health. Weak: killing a Skeleton-Troll only costs the Troll ~40 HP. Percent: health % carries both ways, so killing the borrowed body kills the original. Very strong.", synced: true);
            DeathBreaksPolymorph = B(f, "5 - Behaviour", "DeathBreaksPolymorph", true,
                "A killing blow on a polymorphed creature turns it back, then the same hit kills the ORIGINAL creature. Other mods (Path of Valheiman XP, Monstrum, CLLC) see a normal kill of the real creature.", synced: true);
            // Bound directly rather than through B so that it can also carry Browsable = false,
            // which keeps it out of the configuration manager's list while staying admin-only.
            LetThemKeepTheirWeapons = f.Bind("5 - Behaviour", "LetThemKeepTheirWeapons", false,
                new ConfigDescription(
                    "Polymorphed creatures keep holding whatever the original was carrying, if the new body doesn't replace it. Skeletons with Troll logs. You're welcome.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // synced false marks the entry as not admin-only, so each player sets it for
            // themselves.
            ShowMessages = B(f, "5 - Behaviour", "ShowMessages", true, "Show top-left messages to the caster.", synced: false);
            // Read through Effects, which trims names, drops blanks and collapses case-insensitive
            // duplicates, so playback order is not the list order.
            TransformEffects = B(f, "5 - Behaviour", "TransformEffects", "vfx_odin_despawn", "Comma list of effect prefabs played on transform/revert.", synced: true);
            Verbose = B(f, "5 - Behaviour", "VerboseLogging", false,
                "Detailed log output for troubleshooting: every burst (who was caught, skipped and why), the creature catalog, projectile settings and model fitting. Warnings are always logged.", synced: false);

            HenEnabled = B(f, "7 - Hen Staff", "Enabled", true, "Add the Staff of the Ember Hen. Restart required.", synced: true);
            HenBaseStaff = B(f, "7 - Hen Staff", "BaseStaff", "StaffShield", "Vanilla staff cloned for the cast animation and shaft (StaffShield = Staff of Protection). Restart required.", synced: true);
            HenCraftingStation = B(f, "7 - Hen Staff", "CraftingStation", "forge", "Crafting station. Restart required.", synced: true);
            HenStationLevel = B(f, "7 - Hen Staff", "StationLevel", 1, "Minimum station level. Restart required.", synced: true);
            HenRecipe = B(f, "7 - Hen Staff", "Recipe", "BlackMetal:8:4,LinenThread:6:3,Feathers:10:5",
                "Item:Amount:AmountPerLevel list (Plains materials by default). Restart required.", synced: true);
            HenMaxQuality = B(f, "7 - Hen Staff", "MaxQuality", 4, "Maximum upgrade level. Restart required.",
                new AcceptableValueRange<int>(1, 10), synced: true);
            HenSeconds = B(f, "7 - Hen Staff", "HenSeconds", 4f, "How long creatures stay Hens. Fixed: quality doesn't change it.", synced: true);
            HenCooldown = B(f, "7 - Hen Staff", "CooldownSeconds", 45f, "Time between casts. Fixed: quality doesn't change it.", synced: true);
            HenBaseRadius = B(f, "7 - Hen Staff", "BaseRadius", 4f, "Radius around the caster at quality 1, in metres.", synced: true);
            // Matches the description's numbers: 4 + 1.4 = 5.4, then 1.4×0.85 = 1.19 → 6.59, then
            // 1.4×0.7225 = 1.01 → 7.6.
            HenRadiusPerLevel = B(f, "7 - Hen Staff", "RadiusPerLevel", 1.4f, "Extra radius at quality 2; later levels add less (falloff). Defaults: Q2 5.4m, Q3 6.6m, Q4 7.6m.", synced: true);
            HenRadiusFalloff = B(f, "7 - Hen Staff", "RadiusFalloff", 0.85f, "Each further level adds this share of the previous level's extra radius.",
                new AcceptableValueRange<float>(0f, 1f), synced: true);
            HenMinRadiusPerLevel = B(f, "7 - Hen Staff", "MinRadiusPerLevel", 0.25f, "Floor for what each extra level adds (Forge of Potential qualities).", synced: true);
            HenCastFrom = B(f, "7 - Hen Staff", "CastAnimationFrom", "StaffFireball", "Staff whose (quicker) cast animation is borrowed. StaffFireball = Staff of Embers. Restart required.", synced: true);
            HenDefaultForm = B(f, "7 - Hen Staff", "DefaultForm", "Hen", "Creature a staff uses before any trophy is slotted.", synced: true);
            HenEggItems = B(f, "7 - Hen Staff", "EggItems", "ChickenEgg", "Items that slot the default form (eggs) when dragged onto the staff.", synced: true);
            HenMaxFormHeight = B(f, "7 - Hen Staff", "MaxSlotHeight", 3f,
                "Creatures taller than this (metres, from their body capsule) can't be slotted. Keeps Trolls, Lox and similar out automatically; the refusal message shows a creature's height.", synced: true);
            HenExcludedForms = B(f, "7 - Hen Staff", "ExcludedForms", "",
                "Extra creatures that can't be slotted (* wildcards). Bosses, flyers, water creatures, babies and summons are always excluded.", synced: true);
            HenPlaySound = B(f, "7 - Hen Staff", "PlayCreatureSound", true, "Play the slotted creature's sound on cast.", synced: true);
            HenPanic = B(f, "7 - Hen Staff", "Panic", true,
                "Emberized creatures run around like headless chickens, away from where you cast. Off = they just stand around.", synced: true);
            HenCastEffect = B(f, "7 - Hen Staff", "CastEffect", true, "Show a burst on cast and a puff where each creature changes.", synced: false);
            HenCastEffectFrom = B(f, "7 - Hen Staff", "CastEffectFrom", "StaffFireball",
                "Staff whose projectile explosion is used as the cast burst.", synced: false);
            HenCastEffectScale = B(f, "7 - Hen Staff", "CastEffectScale", 1f, "Size multiplier for the cast burst.", synced: false);
            HenParticleSources = B(f, "7 - Hen Staff", "ParticleMaterialFrom",
                "vfx_odin_despawn,vfx_FireAddFuel,vfx_fireball_staff_explosion,fx_Torch_Carried",
                "Effects (first found wins) whose particle material the ember bursts borrow. Restart required.", synced: false);
            HenEitrMode = B(f, "7 - Hen Staff", "EitrCostMode", EitrCostMode.PercentOfMax, "PercentOfMax or Flat, like the Chaos staff.", synced: true);
            HenEitrPercent = B(f, "7 - Hen Staff", "EitrPercentOfMax", 0.5f, "Share of max eitr per cast in PercentOfMax mode.",
                new AcceptableValueRange<float>(0f, 1f), synced: true);
            HenEitrMinimum = B(f, "7 - Hen Staff", "EitrMinimum", 25f, "Lowest cost in PercentOfMax mode.", synced: true);
            HenEitrFlat = B(f, "7 - Hen Staff", "EitrFlatCost", 50f, "Cost per cast in Flat mode.", synced: true);

            // ---- 8 - Hen Staff Model ---------------------------------------------
            // All client-side: every player sees their own staff.
            HenTrimHead = B(f, "8 - Hen Staff Model", "TrimOriginalHead", true,
                "Remove Staff of Protection's head so only the shaft remains (only if the game's mesh allows it; otherwise the hen perches on top). Restart required.", synced: false);
            // Range 0–0.6, so even the largest trim leaves 40% of the staff.
            HenTrimFraction = B(f, "8 - Hen Staff Model", "TrimFraction", 0.22f,
                "Share of the staff's length trimmed off the head end.",
                new AcceptableValueRange<float>(0f, 0.6f), synced: false);
            HenShaftThickness = B(f, "8 - Hen Staff Model", "PlainShaftThickness", 0.018f,
                "Radius of the fallback plain shaft, as a share of the staff's length.", synced: false);
            HenSize = B(f, "8 - Hen Staff Model", "HenSize", 0.22f,
                "Hen size as a share of the staff's length.", synced: false);
            HenHeightOffset = B(f, "8 - Hen Staff Model", "HeightOffset", 0f,
                "Nudge the hen along the staff, as a share of its length (negative = lower).", synced: false);
            HenTwist = B(f, "8 - Hen Staff Model", "Twist", 0f, "Degrees to turn the hen around the staff.", synced: false);
            HenAnimated = B(f, "8 - Hen Staff Model", "Animated", true, "Let the hen idle-animate on the staff.", synced: false);
            HenGlow = B(f, "8 - Hen Staff Model", "GlowStrength", 1.5f, "Ember glow brightness. 0 = off.", synced: false);
            HenLight = B(f, "8 - Hen Staff Model", "EmberLight", true, "Small warm light from the hen.", synced: false);
            HenHideOriginalEffects = B(f, "8 - Hen Staff Model", "HideOriginalEffects", true,
                "Hide Staff of Protection's own particles and lights.", synced: false);
            HenRenderIcon = B(f, "8 - Hen Staff Model", "RenderIcon", true, "Render a new inventory icon.", synced: false);
            HenIconSpin = B(f, "8 - Hen Staff Model", "IconSpin", 0f,
                "Icon: spin around the staff, in degrees (180 shows the creature's other side).", synced: false);
            // Lower bound 0.02 keeps a sliver of shaft in the icon.
            HenIconShaftShown = B(f, "8 - Hen Staff Model", "IconShaftShare", 0.15f,
                "Icon: share of the shaft shown below the creature. Lower = more zoomed in on the creature.",
                new AcceptableValueRange<float>(0.02f, 1f), synced: false);

            MaskEnabled = B(f, "9 - Masquerade Staff", "Enabled", true,
                "Add the Staff of the Masquerade (Meadows): turns YOU into the creature it holds. Restart required.", synced: true);
            MaskBaseStaff = B(f, "9 - Masquerade Staff", "BaseStaff", "StaffShield",
                "Vanilla staff cloned for the shaft. Restart required.", synced: true);
            MaskCraftingStation = B(f, "9 - Masquerade Staff", "CraftingStation", "piece_workbench",
                "Crafting station. Restart required.", synced: true);
            MaskStationLevel = B(f, "9 - Masquerade Staff", "StationLevel", 1, "Minimum station level. Restart required.", synced: true);
            MaskRecipe = B(f, "9 - Masquerade Staff", "Recipe", "Wood:10:5,Flint:6:3,LeatherScraps:6:3,Dandelion:4:2",
                "Item:Amount:AmountPerLevel list (Meadows materials by default). Restart required.", synced: true);
            MaskMaxQuality = B(f, "9 - Masquerade Staff", "MaxQuality", 4, "Maximum upgrade level. Restart required.",
                new AcceptableValueRange<int>(1, 10), synced: true);
            MaskCastFrom = B(f, "9 - Masquerade Staff", "CastAnimationFrom", "StaffFireball",
                "Staff whose (quick) cast animation is borrowed. Restart required.", synced: true);
            MaskDefaultForm = B(f, "9 - Masquerade Staff", "DefaultForm", "Hen",
                "Creature a staff holds before any trophy is slotted.", synced: true);
            MaskEggItems = B(f, "9 - Masquerade Staff", "EggItems", "ChickenEgg",
                "Items that slot the default form when dragged onto the staff.", synced: true);
            MaskCastEitr = B(f, "9 - Masquerade Staff", "CastEitr", 10f, "Eitr spent to put the disguise on.", synced: true);
            MaskDrain = B(f, "9 - Masquerade Staff", "DrainPerTick", 1f,
                "Eitr drained each tick while disguised. Eitr doesn't regenerate while disguised. Out of eitr = you change back.", synced: true);
            MaskTickSeconds = B(f, "9 - Masquerade Staff", "TickSeconds", 1f, "Seconds between drain ticks at quality 1.", synced: true);
            // Description arithmetic: 1 + 0.5 = 1.5, then 0.5×0.8 = 0.4 → 1.9, then 0.32 → 2.22.
            MaskTickPerLevel = B(f, "9 - Masquerade Staff", "TickSecondsPerLevel", 0.5f,
                "Extra seconds between ticks at quality 2; later levels add less (falloff). Defaults: Q2 1.5s, Q3 1.9s, Q4 2.2s.", synced: true);
            MaskTickFalloff = B(f, "9 - Masquerade Staff", "TickFalloff", 0.8f,
                "Each further level adds this share of the previous level's extra seconds.",
                new AcceptableValueRange<float>(0f, 1f), synced: true);
            MaskMinTickPerLevel = B(f, "9 - Masquerade Staff", "MinTickSecondsPerLevel", 0.1f,
                "Floor for what each extra level adds (Forge of Potential qualities).", synced: true);
            MaskMaxHeight = B(f, "9 - Masquerade Staff", "MaxDisguiseHeight", 1.9f,
                "Disguises taller than this (metres) are shrunk to fit: pocket Trolls. Smaller creatures keep their real size.", synced: true);
            MaskMaxLength = B(f, "9 - Masquerade Staff", "MaxDisguiseLength", 2.4f,
                "Disguises longer than this (metres) are shrunk to fit: mini Lox.", synced: true);
            MaskSameKind = B(f, "9 - Masquerade Staff", "SameKindIgnoresYou", true,
                "Creatures of the same kind as your disguise don't treat you as an enemy (and stop chasing you). Everything else still does.", synced: true);
            MaskEndOnHit = B(f, "9 - Masquerade Staff", "HitEndsDisguise", true,
                "Taking any damage ends the disguise. Attacking always ends it.", synced: true);
            MaskAllowBosses = B(f, "9 - Masquerade Staff", "AllowBosses", true, "Boss trophies can be slotted (a pocket Eikthyr).", synced: true);
            MaskExcludeFlyers = B(f, "9 - Masquerade Staff", "ExcludeFlyers", true,
                "Flying creatures can't be slotted (they have no walking animations).", synced: true);
            MaskExcludedForms = B(f, "9 - Masquerade Staff", "ExcludedForms", "",
                "Extra creatures that can't be slotted (* wildcards). Water creatures, babies and summons are always excluded.", synced: true);
            MaskAttackLockout = B(f, "9 - Masquerade Staff", "AttackLockout", 1f,
                "Seconds after an attack ends the disguise before you can attack at all, so the click that dropped it (and Valheim's queued retry) does nothing.", synced: true);
            MaskRevealRadius = B(f, "9 - Masquerade Staff", "RevealAlertRadius", 15f,
                "When a disguise ends, creatures of that kind within this many metres become alert to you: no free sneak attacks on the ones you fooled. 0 = off.", synced: true);
            MaskToggleCooldown = B(f, "9 - Masquerade Staff", "ToggleCooldown", 1.5f,
                "Seconds after changing (either way) before the staff can be cast again.", synced: true);
            MaskPlaySound = B(f, "9 - Masquerade Staff", "PlayCreatureSound", true,
                "Play the creature's sound when someone puts on a disguise.", synced: true);
            MaskCastEffect = B(f, "9 - Masquerade Staff", "CastEffect", true, "Green puff when someone changes.", synced: false);

            // Only size, glow and light are separate for this staff; the description points to the
            // Hen model section for the rest.
            MaskTopperSize = B(f, "10 - Masquerade Staff Model", "TopperSize", 0.22f,
                "Creature size on the staff as a share of the staff's length. Trim, twist and icon settings are shared with the Hen staff's model section.", synced: false);
            MaskGlow = B(f, "10 - Masquerade Staff Model", "GlowStrength", 1.2f, "Green glow brightness. 0 = off.", synced: false);
            MaskLight = B(f, "10 - Masquerade Staff Model", "GreenLight", true, "Small green light from the topper.", synced: false);

            // ---- 6 - Model --------------------------------------------------
            // Client-side: each player chooses how THEIR staff looks.
            ModelFile = B(f, "6 - Model", "ModelFile", "monkey_staff.glb",
                "A .glb next to the DLL (or a full path) used as the staff's look. Empty = keep the base staff's look. All model settings need a restart.", synced: false);
            ModelScale = B(f, "6 - Model", "Scale", 1f, "Size multiplier after auto-fitting the model to the base staff's length.", synced: false);
            ModelTwist = B(f, "6 - Model", "TwistDegrees", 180f,
                "Degrees to spin the model around its length (which way the face points). 180 suits the bundled monkey staff.", synced: false);
            ModelRotation = B(f, "6 - Model", "RotationOffset", "0,0,0", "Extra x,y,z rotation in degrees.", synced: false);
            ModelOffset = B(f, "6 - Model", "PositionOffset", "0,0,0", "Extra x,y,z offset in metres, e.g. slide it through your hand.", synced: false);
            FlipModel = B(f, "6 - Model", "FlipEnds", false, "Turn the model end-for-end if the head ends up at the bottom.", synced: false);
            ModelOutline = B(f, "6 - Model", "Outline", true,
                "Draw the model's black cartoon-outline shell, if it has one.", synced: false);
            GlowStrength = B(f, "6 - Model", "GlowStrength", 2f, "Brightness of the model's glowing parts. 0 = off.", synced: false);
            HideOriginalParts = B(f, "6 - Model", "HideOriginalParts", true,
                "Hide small leftover pieces of the base staff's model.", synced: false);
            HideOriginalEffects = B(f, "6 - Model", "HideOriginalEffects", false, "Hide the base staff's particle effects.", synced: false);
            RenderIcon = B(f, "6 - Model", "RenderIcon", true, "Render a new inventory icon from the model.", synced: false);
            IconLean = B(f, "6 - Model", "IconLean", -20f,
                "Icon: degrees the staff leans from upright. Negative = head leans left (like Staff of the Wild's icon), positive = right.", synced: false);
            // Range 0.2–1: at least a fifth of the staff always shows.
            IconShaftShown = B(f, "6 - Model", "IconShaftShown", 0.35f,
                "Icon: share of the staff's length shown, measured from the head down. Lower = more zoomed in on the head. 1 = whole staff.",
                new AcceptableValueRange<float>(0.2f, 1f), synced: false);
            IconSpin = B(f, "6 - Model", "IconSpin", 0f,
                "Icon: extra spin around the staff's length, in degrees (180 shows the other side of the head).", synced: false);
        }

        /// <summary>
        /// Shared binding helper. synced maps straight onto Jotunn's IsAdminOnly attribute, so
        /// every synced entry is admin-only and the others can be set per client.
        /// </summary>
        private static ConfigEntry<T> B<T>(ConfigFile f, string section, string key, T def, string desc,
            AcceptableValueBase range = null, bool synced = true)
        {
            return f.Bind(section, key, def,
                new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = synced }));
        }

        /// <summary>
        /// Adds one term per quality level: the full BaseSeconds for the first, then
        /// BaseSeconds×QualityFalloff^i for level i+1, with each bonus raised to at least
        /// MinSecondsPerLevel. With QualityFalloff 1 every level adds BaseSeconds.
        /// </summary>
        public static float DurationForQuality(int quality)
        {
            // Quality 0 or negative counts as 1. Values above 100 are capped so the loop stays
            // bounded.
            int q = Math.Max(1, Math.Min(quality, 100));
            float total = 0;
            for (int i = 0; i < q; i++)
            {
                // i = 0 is quality 1 and takes BaseSeconds as it stands; later terms shrink
                // geometrically but never fall below the floor.
                total += i == 0
                    ? BaseSeconds.Value
                    : Math.Max(MinSecondsPerLevel.Value, BaseSeconds.Value * (float)Math.Pow(QualityFalloff.Value, i));
            }
            // The result is never under half a second, even if BaseSeconds is set to 0 or
            // negative.
            return Math.Max(0.5f, total);
        }

        /// <summary>
        /// Drops every cached parse so the next lookup re-reads the current entry values. Nothing
        /// here calls it, so without it edited list settings keep their old parsed form.
        /// </summary>
        public static void InvalidateCaches()
        {
            _tierWeights = null; _tierOverrides = null; _excludedTargets = null;
            _excludedForms = null; _effects = null; _variantSuffixes = null;
        }

        /// <summary>
        /// Returns 1 for a tier absent from TierWeights, so an unlisted tier (e.g. 9) is neither
        /// favoured nor dropped.
        /// </summary>
        public static float TierWeight(int tier)
        {
            if (_tierWeights == null)
            {
                _tierWeights = new Dictionary<int, float>();
                // Skips pairs whose tier isn't an integer or whose weight isn't a float. A
                // repeated tier keeps the last weight ("2:8,2:3" → 3).
                foreach (var kv in Pairs(TierWeights.Value))
                    if (int.TryParse(kv.Key, out int t) && TryFloat(kv.Value, out float w))
                        _tierWeights[t] = w;
            }
            return _tierWeights.TryGetValue(tier, out float v) ? v : 1f;
        }

        /// <summary>
        /// Returns false and tier 0 when the prefab has no override. Lookup ignores case, so
        /// "troll:3" overrides "Troll".
        /// </summary>
        public static bool TryTierOverride(string prefab, out int tier)
        {
            if (_tierOverrides == null)
            {
                _tierOverrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // A repeated prefab keeps the last value; "Troll:x" is skipped because x isn't an
                // integer.
                foreach (var kv in Pairs(TierOverrides.Value))
                    if (int.TryParse(kv.Value, out int t)) _tierOverrides[kv.Key] = t;
            }
            return _tierOverrides.TryGetValue(prefab, out tier);
        }

        /// <summary>
        /// A narrower hard list than AlwaysExcluded: it omits TrollFrost, Aspect_* and
        /// BogWitchKvastur, so those stay slottable on the Masquerade staff unless
        /// MaskExcludedForms names them.
        /// </summary>
        private static readonly string[] MaskAlwaysExcluded =
        {
            "*_Summoned","Summoned*","*_Fader","*_spiritcaller","DvergerTest",
            "piece_TrainingDummy","TrainingDummy"
        };

        /// <summary>
        /// Checks the fixed list first, then a freshly built set of MaskExcludedForms. No cache is
        /// involved, so an edit counts at once.
        /// </summary>
        public static bool IsMaskExcluded(string prefab)
        {
            return MatchesAny(prefab, MaskAlwaysExcluded) || MatchesAny(prefab, ToSet(MaskExcludedForms.Value));
        }

        // The Ember Hen staff has its own list (HenExcludedForms), but it honours
        // the same hard bans as the polymorph staff.
        public static bool IsEmberExcluded(string prefab)
        {
            // Like IsMaskExcluded, it rebuilds the HenExcludedForms set on every call rather than
            // caching it.
            return MatchesAny(prefab, AlwaysExcluded) || MatchesAny(prefab, ToSet(HenExcludedForms.Value));
        }

        /// <summary>
        /// The fixed list wins first. ExcludedTargets is then cached in _excludedTargets until
        /// InvalidateCaches.
        /// </summary>
        public static bool IsExcludedTarget(string prefab)
        {
            if (MatchesAny(prefab, AlwaysExcluded)) return true;
            return MatchesAny(prefab, _excludedTargets ?? (_excludedTargets = ToSet(ExcludedTargets.Value)));
        }

        /// <summary>
        /// Same two-stage check as IsExcludedTarget, but against ExcludedForms and its
        /// _excludedForms cache.
        /// </summary>
        public static bool IsExcludedForm(string prefab)
        {
            if (MatchesAny(prefab, AlwaysExcluded)) return true;
            return MatchesAny(prefab, _excludedForms ?? (_excludedForms = ToSet(ExcludedForms.Value)));
        }

        /// <summary>
        /// Tests each pattern with Glob in turn. A HashSet's own lookup can't be used because
        /// wildcard patterns need the per-pattern match.
        /// </summary>
        private static bool MatchesAny(string name, IEnumerable<string> patterns)
        {
            foreach (var p in patterns) if (Glob(name, p)) return true;
            return false;
        }

        // Plain names match exactly. Otherwise `*` globbing (anchored to
        // the ends, case-insensitive) so "Dverger*" and "*_Summoned" both work.
        private static bool Glob(string name, string pattern)
        {
            // A null or empty name, or an empty pattern, never matches.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pattern)) return false;
            if (pattern.IndexOf('*') < 0)
                return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);

            // Splitting on '*' gives the literal pieces: "*_Summoned" → ["", "_Summoned"],
            // "Summoned*" → ["Summoned", ""].
            var parts = pattern.Split('*');
            int from = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                // Empty pieces come from leading, trailing or doubled stars and impose nothing.
                if (p.Length == 0) continue;
                int at = name.IndexOf(p, from, StringComparison.OrdinalIgnoreCase);
                // Pieces must appear in order, each searched after the previous one's end. A
                // non-empty first piece must sit at index 0: "Aspect_*" matches "Aspect_Hunt" but
                // not "Boss_Aspect_Hunt".
                if (at < 0 || (i == 0 && at != 0)) return false;
                from = at + p.Length;
            }
            // A non-empty last piece must end the name; this anchors "*_Summoned" so
            // "Skeleton_Summoned" matches and "Skeleton_Summoned2" does not.
            var last = parts[parts.Length - 1];
            return last.Length == 0 || name.EndsWith(last, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Built on first read and reused until InvalidateCaches.
        /// </summary>
        public static HashSet<string> VariantSuffixSet =>
            _variantSuffixes ?? (_variantSuffixes = ToSet(VariantSuffixes.Value));

        /// <summary>
        /// Cached like VariantSuffixSet.
        /// </summary>
        public static IEnumerable<string> Effects =>
            _effects ?? (_effects = ToSet(TransformEffects.Value));

        /// <summary>
        /// Parses the Chaos staff's own Recipe entry with the shared parser below.
        /// </summary>
        public static RequirementConfig[] ParseRequirements()
        {
            return ParseRequirements(Recipe.Value);
        }

        // The same parser as ParseRequirements(), for any "Item:Amount:PerLevel"
        // string; the Hen staff has its own recipe config.
        public static RequirementConfig[] ParseRequirements(string recipe)
        {
            var list = new List<RequirementConfig>();
            // A null recipe is read as empty, which yields no entries and triggers the warning
            // below.
            foreach (var part in (recipe ?? "").Split(','))
            {
                var p = part.Trim().Split(':');
                // An entry needs a name and an integer amount: "Bronze:4" is kept, "Bronze" or
                // "Bronze:x" is skipped.
                if (p.Length < 2 || p[0].Length == 0 || !int.TryParse(p[1], out int amount)) continue;
                // A missing or unparseable per-level amount becomes 0, because TryParse outputs 0
                // on failure; "RoundLog:10:5" gives 10 plus 5 per level.
                int.TryParse(p.Length > 2 ? p[2] : "0", out int extra);
                // The name is trimmed again, so "Bronze :4" still yields "Bronze".
                list.Add(new RequirementConfig(p[0].Trim(), amount, extra, true));
            }
            // An empty result is still returned after the warning, so the recipe gets no
            // requirements.
            if (list.Count == 0)
                Plugin.Log.LogWarning("Recipe config parsed to nothing; the staff will be free to craft.");
            return list.ToArray();
        }

        /// <summary>
        /// Always returns a set, never null: it is empty for null or empty input. Entries are
        /// trimmed, blanks dropped, and matching ignores case.
        /// </summary>
        public static HashSet<string> ToSet(string csv)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(csv)) return set;
            foreach (var s in csv.Split(','))
            {
                var t = s.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// Splits at the first colon only, so "a:b:c" yields key "a" and value "b:c". That value
        /// then fails the numeric parses in TierWeight and TryTierOverride.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Pairs(string csv)
        {
            if (string.IsNullOrEmpty(csv)) yield break;
            foreach (var part in csv.Split(','))
            {
                int i = part.IndexOf(':');
                // A part with no colon, or one starting with it (i = 0), is skipped.
                if (i > 0) yield return new KeyValuePair<string, string>(part.Substring(0, i).Trim(), part.Substring(i + 1).Trim());
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same on machines whose locale uses a
        /// decimal comma.
        /// </summary>
        internal static bool TryFloat(string s, out float f)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }
    }

    /// <summary>How a cast's eitr cost is worked out: a share of max eitr, or a fixed amount.</summary>
    internal enum EitrCostMode { PercentOfMax, Flat }

    /// <summary>How health carries between bodies (see the HealthModel setting).</summary>
    internal enum HealthCarryMode { Pool, Borrowed, Percent }
}
