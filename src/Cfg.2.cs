/*
 * Registers every setting for the chaos staff and the hen staff, and turns the string settings
 * into lookups that other code reads. Bind must run first, because every ConfigEntry field stays
 * null until it does and reading `.Value` on a null field throws. Tier weights, tier overrides,
 * target and form exclusions, variant suffixes and effects are parsed lazily on first use and kept
 * in private static fields until InvalidateCaches sets them back to null. The exclusion checks
 * test a fixed pattern list and then the user's list, both through a case-insensitive `*` glob.
 * Recipe strings are parsed into Jotunn RequirementConfig arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace ChaosPolymorph
{
    internal static class Cfg
    {
        public static ConfigEntry<string> BaseStaff, CraftingStation, Recipe;
        public static ConfigEntry<int> StationLevel, MaxQuality;
        public static ConfigEntry<float> BaseSeconds, QualityFalloff, MinSecondsPerLevel, ImpactDamage;
        public static ConfigEntry<EitrCostMode> EitrMode;
        public static ConfigEntry<float> EitrPercentOfMax, EitrMinimum, EitrFlat, CooldownSeconds;
        public static ConfigEntry<float> BlastRadius, Gravity, FuseSeconds, Velocity, BouncePower;
        public static ConfigEntry<int> MaxBounces;
        /// <summary>
        /// These comma-separated strings are read only through the parsing helpers below (Pairs,
        /// ToSet), never as raw text elsewhere in this class.
        /// </summary>
        public static ConfigEntry<string> TierWeights, TierOverrides, ExcludedTargets, ExcludedForms, VariantSuffixes;
        public static ConfigEntry<float> HigherTierMultiplier;
        public static ConfigEntry<int> UnknownTier;
        public static ConfigEntry<bool> ExcludeFlyingForms, ExcludeWaterCreatures, AggroOnTransform, AggroOnRevert;
        public static ConfigEntry<bool> KnownTrophiesCountAsKills, DeathBreaksPolymorph, LetThemKeepTheirWeapons;
        public static ConfigEntry<HealthCarryMode> HealthMode;
        public static ConfigEntry<bool> ShowMessages;
        public static ConfigEntry<string> TransformEffects;
        public static ConfigEntry<bool> Verbose;

        // Hen staff
        public static ConfigEntry<bool> HenEnabled;
        public static ConfigEntry<string> HenBaseStaff, HenCraftingStation, HenRecipe;
        public static ConfigEntry<int> HenStationLevel, HenMaxQuality;
        public static ConfigEntry<float> HenSeconds, HenCooldown, HenBaseRadius, HenRadiusPerLevel, HenRadiusFalloff, HenMinRadiusPerLevel;
        public static ConfigEntry<EitrCostMode> HenEitrMode;
        public static ConfigEntry<string> HenCastFrom, HenDefaultForm, HenEggItems, HenExcludedForms;
        public static ConfigEntry<float> HenMaxFormHeight;
        public static ConfigEntry<float> HenShaftThickness;
        public static ConfigEntry<bool> HenPlaySound, HenPanic;
        public static ConfigEntry<bool> HenCastEffect;
        public static ConfigEntry<string> HenCastEffectFrom, HenParticleSources;
        public static ConfigEntry<float> HenCastEffectScale, HenEitrPercent, HenEitrMinimum, HenEitrFlat;
        public static ConfigEntry<bool> HenTrimHead, HenAnimated, HenLight, HenHideOriginalEffects, HenRenderIcon;
        public static ConfigEntry<float> HenTrimFraction, HenSize, HenHeightOffset, HenTwist, HenGlow, HenIconSpin, HenIconShaftShown;

        // Model
        public static ConfigEntry<string> ModelFile, ModelRotation, ModelOffset;
        public static ConfigEntry<float> ModelScale, ModelTwist;
        public static ConfigEntry<bool> FlipModel, ModelOutline;
        public static ConfigEntry<float> GlowStrength;
        public static ConfigEntry<bool> HideOriginalParts, HideOriginalEffects, RenderIcon;
        public static ConfigEntry<float> IconLean, IconShaftShown, IconSpin;

        /// <summary>
        /// Serves as the default for both ExcludedTargets and ExcludedForms. It contains no `*`, so
        /// each name matches only exactly, ignoring case, once ToSet has split and trimmed it.
        /// </summary>
        public const string DefaultExcluded =
            "Serpent,Leviathan,BonemawSerpent,TrainingDummy,"
            + "Skeleton_Hildir,Fenring_Cultist_Hildir,GoblinBrute_Hildir,GoblinShaman_Hildir,"
            + "Skeleton_Hildir_nochest,Fenring_Cultist_Hildir_nochest,GoblinBruteBros_nochest,"
            + "GoblinShaman_Hildir_nochest,Charred_Melee_Dyrnwyn";

        /// <summary>
        /// ConfigFile identifies an entry by its section and key together. Key names repeated
        /// across sections (BaseStaff, CraftingStation, Recipe, MaxQuality, GlowStrength,
        /// HideOriginalEffects, RenderIcon) are therefore separate settings.
        /// </summary>
        public static void Bind(ConfigFile f)
        {
            BaseStaff = B(f, "1 - Staff", "BaseStaff", "StaffGreenRoots",
                "Vanilla staff whose attack and projectile are cloned. StaffGreenRoots = Staff of the Wild (lobbed orb, roots removed). StaffClusterbomb = Staff of Fracturing. Restart required.");
            CraftingStation = B(f, "1 - Staff", "CraftingStation", "forge", "Crafting station prefab name (forge, piece_workbench, ...). Restart required.");
            StationLevel = B(f, "1 - Staff", "StationLevel", 1, "Minimum station level. Restart required.");
            Recipe = B(f, "1 - Staff", "Recipe", "RoundLog:10:5,Bronze:4:2,SurtlingCore:2:1,AncientSeed:1:1",
                "Comma list of Item:Amount:AmountPerUpgradeLevel. Default is all Black Forest materials. Restart required.");
            // BepInEx clamps values outside an AcceptableValueRange to the range, so a MaxQuality
            // of 0 or 20 in the file is read as 1 or 10.
            MaxQuality = B(f, "1 - Staff", "MaxQuality", 4, "Maximum upgrade level. Restart required.", new AcceptableValueRange<int>(1, 10));

            BaseSeconds = B(f, "1 - Staff", "BaseSeconds", 5f, "Transformation length at quality 1.");
            // Read by DurationForQuality: level i (counting from 0) adds BaseSeconds ×
            // QualityFalloff^i. With the defaults, Q2 = 5 + 4.25 = 9.25 and Q3 adds 3.6125, giving
            // about 12.86.
            QualityFalloff = B(f, "1 - Staff", "QualityFalloff", 0.85f,
                "Each quality level above 1 adds this share of the previous level's bonus (diminishing returns). Defaults: Q2 9.25s, Q3 12.9s, Q4 15.9s, Q5 18.5s. 1 = no falloff.", new AcceptableValueRange<float>(0f, 1f));
            // With the defaults, 5 × 0.85^i first drops below 2 at i = 6 (about 1.89). From the
            // seventh level on, each level adds exactly 2 seconds.
            MinSecondsPerLevel = B(f, "1 - Staff", "MinSecondsPerLevel", 2f, "Floor for what each extra quality level adds, so very high qualities (Forge of Potential) still grow slowly.");
            ImpactDamage = B(f, "1 - Staff", "ImpactDamage", 0f, "Blunt damage dealt by the blast. 0 = pure utility, no damage.");

            EitrMode = B(f, "2 - Eitr", "CostMode", EitrCostMode.PercentOfMax,
                "PercentOfMax: cost is a share of the caster's max eitr (never below Minimum), so it is always castable once you have ANY eitr food from Wizardry/PoV, but it eats most of your pool. Flat: fixed cost.");
            EitrPercentOfMax = B(f, "2 - Eitr", "PercentOfMax", 0.6f, "Share of max eitr used per cast in PercentOfMax mode.", new AcceptableValueRange<float>(0f, 1f));
            EitrMinimum = B(f, "2 - Eitr", "Minimum", 20f, "Lowest possible cost in PercentOfMax mode. Keep this at or below what ONE Black Forest eitr food gives.");
            EitrFlat = B(f, "2 - Eitr", "FlatCost", 40f, "Cost per cast in Flat mode. Use chaospoly_eitr in the console to see your current max eitr.");
            CooldownSeconds = B(f, "2 - Eitr", "CooldownSeconds", 0f, "Optional cooldown between casts. 0 = off.");

            BlastRadius = B(f, "3 - Projectile v2", "BlastRadius", 4f, "Radius of the polymorph burst in metres.");
            MaxBounces = B(f, "3 - Projectile v2", "MaxBounces", 0,
                "0 = burst on the first thing it touches (recommended). Above 0 = bounce that many times off terrain first.");
            BouncePower = B(f, "3 - Projectile v2", "BouncePower", 0.5f, "Velocity kept on each bounce (0-1). Only used when MaxBounces > 0.");
            Gravity = B(f, "3 - Projectile v2", "Gravity", 0f, "Projectile gravity. 0 = keep the base staff's arc.");
            FuseSeconds = B(f, "3 - Projectile v2", "FuseSeconds", 0f, "Burst after this many seconds even if it hasn't hit anything. 0 = burst when the projectile's normal lifetime runs out.");
            Velocity = B(f, "3 - Projectile v2", "Velocity", 0f, "Launch speed. 0 = keep the base staff's value.");

            TierWeights = B(f, "4 - Forms", "TierWeights", "1:12,2:8,3:5,4:3,5:2,6:1.5,7:1,8:1",
                "Biome tier:weight. Tiers: 1 Meadows, 2 Black Forest, 3 Swamp, 4 Mountain, 5 Plains, 6 Mistlands, 7 Ashlands, 8 Deep North. Higher weight = more likely.");
            HigherTierMultiplier = B(f, "4 - Forms", "HigherTierMultiplier", 0.35f,
                "Extra multiplier for forms from a HIGHER tier than the target. 0 = never upgrade a mob.");
            UnknownTier = B(f, "4 - Forms", "UnknownTier", 3, "Tier used for modded creatures the mod can't place.");
            TierOverrides = B(f, "4 - Forms", "TierOverrides", "", "Prefab:Tier overrides for any creature, e.g. 'Troll:3,SomeMonstrumMob:4'.");
            ExcludedTargets = B(f, "4 - Forms", "ExcludedTargets", DefaultExcluded,
                "Extra prefabs that can never be polymorphed; * is a wildcard. Bosses, tamed creatures, summons, Gammeltroll and boss aspects are always immune.");
            ExcludedForms = B(f, "4 - Forms", "ExcludedForms", DefaultExcluded, "Extra prefabs never picked as a new form; * is a wildcard.");
            ExcludeFlyingForms = B(f, "4 - Forms", "ExcludeFlyingForms", true,
                "Never turn something into a flyer (Deathsquito, Drake, Bat, Gjall, Volture...).");
            ExcludeWaterCreatures = B(f, "4 - Forms", "ExcludeWaterCreatures", true, "Water-only creatures can't be targets or forms.");
            KnownTrophiesCountAsKills = B(f, "4 - Forms", "KnownTrophiesCountAsKills", true,
                "Creatures whose trophy you have discovered count as killed, so existing characters start with a pool.");
            VariantSuffixes = B(f, "4 - Forms", "VariantSuffixes", "sleeping,nonsleeping,noarcher,nochest,frozen,meadows,swamps,mountains,deepnorth,aspect",
                "Name parts that mark a variant of the same creature (Skeleton_Meadows_noarcher = Skeleton). Variants count as one shape, and a creature never turns into its own kind, original or current.");

            AggroOnTransform = B(f, "5 - Behaviour", "AggroOnTransform", true, "Transformed creature targets the caster.");
            AggroOnRevert = B(f, "5 - Behaviour", "AggroOnRevert", true, "Creature targets the caster again when it changes back.");
            HealthMode = B(f, "5 - Behaviour", "HealthModel", HealthCarryMode.Pool,
                "Pool: the creature keeps its own health in any body (a 600 HP Troll becomes a 600 HP Skeleton, with the Skeleton's attacks, speed and weaknesses); damage carries 1:1. Borrowed: it gets the borrowed body's health (scaled by %), and damage taken comes off its real health. Weak: killing a Skeleton-Troll only costs the Troll ~40 HP. Percent: health % carries both ways, so killing the borrowed body kills the original. Very strong.");
            DeathBreaksPolymorph = B(f, "5 - Behaviour", "DeathBreaksPolymorph", true,
                "A killing blow on a polymorphed creature turns it back, then the same hit kills the ORIGINAL creature. Other mods (Path of Valheiman XP, Monstrum, CLLC) see a normal kill of the real creature.");
            // Bound with f.Bind directly instead of B, because B can only set IsAdminOnly. This
            // entry also sets Browsable = false, which keeps it out of the configuration manager's
            // list.
            LetThemKeepTheirWeapons = f.Bind("5 - Behaviour", "LetThemKeepTheirWeapons", false,
                new ConfigDescription("Polymorphed creatures keep holding whatever the original was carrying, if the new body doesn't replace it. Skeletons with Troll logs. You're welcome.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // Passing synced = false leaves IsAdminOnly false, so this entry and the others bound
            // with false (messages, logging, cast visuals, model and icon) are not marked
            // admin-only.
            ShowMessages = B(f, "5 - Behaviour", "ShowMessages", true, "Show top-left messages to the caster.", null, false);
            TransformEffects = B(f, "5 - Behaviour", "TransformEffects", "vfx_odin_despawn", "Comma list of effect prefabs played on transform/revert.");
            Verbose = B(f, "5 - Behaviour", "VerboseLogging", false,
                "Detailed log output for troubleshooting: every burst (who was caught, skipped and why), the creature catalog, projectile settings and model fitting. Warnings are always logged.", null, false);

            HenEnabled = B(f, "7 - Hen Staff", "Enabled", true, "Add the Staff of the Ember Hen. Restart required.");
            HenBaseStaff = B(f, "7 - Hen Staff", "BaseStaff", "StaffShield", "Vanilla staff cloned for the cast animation and shaft (StaffShield = Staff of Protection). Restart required.");
            HenCraftingStation = B(f, "7 - Hen Staff", "CraftingStation", "forge", "Crafting station. Restart required.");
            HenStationLevel = B(f, "7 - Hen Staff", "StationLevel", 1, "Minimum station level. Restart required.");
            HenRecipe = B(f, "7 - Hen Staff", "Recipe", "BlackMetal:8:4,LinenThread:6:3,Feathers:10:5",
                "Item:Amount:AmountPerLevel list (Plains materials by default). Restart required.");
            HenMaxQuality = B(f, "7 - Hen Staff", "MaxQuality", 4, "Maximum upgrade level. Restart required.", new AcceptableValueRange<int>(1, 10));
            HenSeconds = B(f, "7 - Hen Staff", "HenSeconds", 4f, "How long creatures stay Hens. Fixed: quality doesn't change it.");
            HenCooldown = B(f, "7 - Hen Staff", "CooldownSeconds", 45f, "Time between casts. Fixed: quality doesn't change it.");
            HenBaseRadius = B(f, "7 - Hen Staff", "BaseRadius", 4f, "Radius around the caster at quality 1, in metres.");
            HenRadiusPerLevel = B(f, "7 - Hen Staff", "RadiusPerLevel", 1.4f, "Extra radius at quality 2; later levels add less (falloff). Defaults: Q2 5.4m, Q3 6.6m, Q4 7.6m.");
            HenRadiusFalloff = B(f, "7 - Hen Staff", "RadiusFalloff", 0.85f, "Each further level adds this share of the previous level's extra radius.", new AcceptableValueRange<float>(0f, 1f));
            HenMinRadiusPerLevel = B(f, "7 - Hen Staff", "MinRadiusPerLevel", 0.25f, "Floor for what each extra level adds (Forge of Potential qualities).");
            HenCastFrom = B(f, "7 - Hen Staff", "CastAnimationFrom", "StaffFireball", "Staff whose (quicker) cast animation is borrowed. StaffFireball = Staff of Embers. Restart required.");
            HenDefaultForm = B(f, "7 - Hen Staff", "DefaultForm", "Hen", "Creature a staff uses before any trophy is slotted.");
            HenEggItems = B(f, "7 - Hen Staff", "EggItems", "ChickenEgg", "Items that slot the default form (eggs) when dragged onto the staff.");
            HenMaxFormHeight = B(f, "7 - Hen Staff", "MaxSlotHeight", 3f,
                "Creatures taller than this (metres, from their body capsule) can't be slotted. Keeps Trolls, Lox and similar out automatically; the refusal message shows a creature's height.");
            HenExcludedForms = B(f, "7 - Hen Staff", "ExcludedForms", "", "Extra creatures that can't be slotted (* wildcards). Bosses, flyers, water creatures, babies and summons are always excluded.");
            HenPlaySound = B(f, "7 - Hen Staff", "PlayCreatureSound", true, "Play the slotted creature's sound on cast.");
            HenPanic = B(f, "7 - Hen Staff", "Panic", true, "Emberized creatures run around like headless chickens, away from where you cast. Off = they just stand around.");
            HenCastEffect = B(f, "7 - Hen Staff", "CastEffect", true, "Show a burst on cast and a puff where each creature changes.", null, false);
            HenCastEffectFrom = B(f, "7 - Hen Staff", "CastEffectFrom", "StaffFireball", "Staff whose projectile explosion is used as the cast burst.", null, false);
            HenCastEffectScale = B(f, "7 - Hen Staff", "CastEffectScale", 1f, "Size multiplier for the cast burst.", null, false);
            HenParticleSources = B(f, "7 - Hen Staff", "ParticleMaterialFrom", "vfx_odin_despawn,vfx_FireAddFuel,vfx_fireball_staff_explosion,fx_Torch_Carried", "Effects (first found wins) whose particle material the ember bursts borrow. Restart required.", null, false);
            HenEitrMode = B(f, "7 - Hen Staff", "EitrCostMode", EitrCostMode.PercentOfMax, "PercentOfMax or Flat, like the Chaos staff.");
            HenEitrPercent = B(f, "7 - Hen Staff", "EitrPercentOfMax", 0.5f, "Share of max eitr per cast in PercentOfMax mode.", new AcceptableValueRange<float>(0f, 1f));
            HenEitrMinimum = B(f, "7 - Hen Staff", "EitrMinimum", 25f, "Lowest cost in PercentOfMax mode.");
            HenEitrFlat = B(f, "7 - Hen Staff", "EitrFlatCost", 50f, "Cost per cast in Flat mode.");

            // Model
            HenTrimHead = B(f, "8 - Hen Staff Model", "TrimOriginalHead", true,
                "Remove Staff of Protection's head so only the shaft remains (only if the game's mesh allows it; otherwise the hen perches on top). Restart required.", null, false);
            // The range and synced arguments are passed by position. The range caps the trim at
            // 60% of the staff's length.
            HenTrimFraction = B(f, "8 - Hen Staff Model", "TrimFraction", 0.22f, "Share of the staff's length trimmed off the head end.", new AcceptableValueRange<float>(0f, 0.6f), false);
            HenShaftThickness = B(f, "8 - Hen Staff Model", "PlainShaftThickness", 0.018f, "Radius of the fallback plain shaft, as a share of the staff's length.", null, false);
            HenSize = B(f, "8 - Hen Staff Model", "HenSize", 0.22f, "Hen size as a share of the staff's length.", null, false);
            HenHeightOffset = B(f, "8 - Hen Staff Model", "HeightOffset", 0f, "Nudge the hen along the staff, as a share of its length (negative = lower).", null, false);
            HenTwist = B(f, "8 - Hen Staff Model", "Twist", 0f, "Degrees to turn the hen around the staff.", null, false);
            HenAnimated = B(f, "8 - Hen Staff Model", "Animated", true, "Let the hen idle-animate on the staff.", null, false);
            HenGlow = B(f, "8 - Hen Staff Model", "GlowStrength", 1.5f, "Ember glow brightness. 0 = off.", null, false);
            HenLight = B(f, "8 - Hen Staff Model", "EmberLight", true, "Small warm light from the hen.", null, false);
            HenHideOriginalEffects = B(f, "8 - Hen Staff Model", "HideOriginalEffects", true, "Hide Staff of Protection's own particles and lights.", null, false);
            HenRenderIcon = B(f, "8 - Hen Staff Model", "RenderIcon", true, "Render a new inventory icon.", null, false);
            HenIconSpin = B(f, "8 - Hen Staff Model", "IconSpin", 0f, "Icon: spin around the staff, in degrees (180 shows the creature's other side).", null, false);
            HenIconShaftShown = B(f, "8 - Hen Staff Model", "IconShaftShare", 0.15f, "Icon: share of the shaft shown below the creature. Lower = more zoomed in on the creature.", new AcceptableValueRange<float>(0.02f, 1f), false);

            ModelFile = B(f, "6 - Model", "ModelFile", "monkey_staff.glb",
                "A .glb next to the DLL (or a full path) used as the staff's look. Empty = keep the base staff's look. All model settings need a restart.", null, false);
            ModelScale = B(f, "6 - Model", "Scale", 1f, "Size multiplier after auto-fitting the model to the base staff's length.", null, false);
            ModelTwist = B(f, "6 - Model", "TwistDegrees", 180f,
                "Degrees to spin the model around its length (which way the face points). 180 suits the bundled monkey staff.", null, false);
            ModelRotation = B(f, "6 - Model", "RotationOffset", "0,0,0", "Extra x,y,z rotation in degrees.", null, false);
            ModelOffset = B(f, "6 - Model", "PositionOffset", "0,0,0", "Extra x,y,z offset in metres, e.g. slide it through your hand.", null, false);
            FlipModel = B(f, "6 - Model", "FlipEnds", false, "Turn the model end-for-end if the head ends up at the bottom.", null, false);
            ModelOutline = B(f, "6 - Model", "Outline", true, "Draw the model's black cartoon-outline shell, if it has one.", null, false);
            GlowStrength = B(f, "6 - Model", "GlowStrength", 2f, "Brightness of the model's glowing parts. 0 = off.", null, false);
            HideOriginalParts = B(f, "6 - Model", "HideOriginalParts", true, "Hide small leftover pieces of the base staff's model.", null, false);
            HideOriginalEffects = B(f, "6 - Model", "HideOriginalEffects", false, "Hide the base staff's particle effects.", null, false);
            RenderIcon = B(f, "6 - Model", "RenderIcon", true, "Render a new inventory icon from the model.", null, false);
            IconLean = B(f, "6 - Model", "IconLean", -20f,
                "Icon: degrees the staff leans from upright. Negative = head leans left (like Staff of the Wild's icon), positive = right.", null, false);
            IconShaftShown = B(f, "6 - Model", "IconShaftShown", 0.35f,
                "Icon: share of the staff's length shown, measured from the head down. Lower = more zoomed in on the head. 1 = whole staff.", new AcceptableValueRange<float>(0.2f, 1f), false);
            IconSpin = B(f, "6 - Model", "IconSpin", 0f,
                "Icon: extra spin around the staff's length, in degrees (180 shows the other side of the head).", null, false);
        }

        /// <summary>
        /// Shared binding helper. T comes from the default value, so `5f` makes a float entry and
        /// `EitrCostMode.PercentOfMax` an enum entry. A null range means no clamping. `synced` is
        /// copied straight into the ConfigurationManagerAttributes IsAdminOnly flag.
        /// </summary>
        private static ConfigEntry<T> B<T>(ConfigFile f, string section, string key, T def, string desc,
            AcceptableValueBase range = null, bool synced = true)
        {
            return f.Bind(section, key, def, new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = synced }));
        }

        /// <summary>
        /// Total duration for a quality, with diminishing returns: every level adds a bit less,
        /// with a floor so very high upgrade counts (Forge of Potential) still grow slowly.
        /// Defaults give 5 / 9.25 / 12.9 / 15.9 / 18.5s.
        /// </summary>
        public static float DurationForQuality(int quality)
        {
            // Clamping to 1..100 means quality 0 or a negative quality still gets the level-1
            // duration. It also stops a huge quality from running the loop more than 100 times.
            int q = Math.Max(1, Math.Min(quality, 100));
            float total = 0f;
            for (int i = 0; i < q; i++)
            {
                // The first pass adds BaseSeconds in full. Pass i adds the larger of the floor and
                // the decayed bonus. Q4 with defaults: 5 + 4.25 + 3.6125 + 3.07 ≈ 15.93. Falloff 1
                // makes every level add BaseSeconds. Falloff 0 makes Math.Pow return 0, so every
                // extra level adds MinSecondsPerLevel.
                total += i == 0
                    ? BaseSeconds.Value
                    : Math.Max(MinSecondsPerLevel.Value, BaseSeconds.Value * (float)Math.Pow(QualityFalloff.Value, i));
            }
            // The 0.5 s floor keeps the result positive when BaseSeconds and MinSecondsPerLevel
            // are set to zero or below.
            return Math.Max(0.5f, total);
        }

        /// <summary>
        /// Null means "not parsed yet". Each lookup below rebuilds its cache from the current
        /// config string on the next call after InvalidateCaches.
        /// </summary>
        private static Dictionary<int, float> _tierWeights;
        private static Dictionary<string, int> _tierOverrides;
        private static HashSet<string> _excludedTargets, _excludedForms, _effects, _variantSuffixes;

        /// <summary>Clears the parsed lists so config edits apply without a restart.</summary>
        public static void InvalidateCaches()
        {
            // HenExcludedForms has no cache here, because IsEmberExcluded reparses it on every
            // call.
            _tierWeights = null;
            _tierOverrides = null;
            _excludedTargets = null;
            _excludedForms = null;
            _effects = null;
            _variantSuffixes = null;
        }

        public static float TierWeight(int tier)
        {
            // Built once from "tier:weight" pairs. A pair whose tier is not an integer or whose
            // weight is not a float is dropped silently. A repeated tier keeps its last weight.
            if (_tierWeights == null)
            {
                _tierWeights = new Dictionary<int, float>();
                foreach (var kv in Pairs(TierWeights.Value))
                {
                    int t; float w;
                    if (int.TryParse(kv.Key, out t) && TryFloat(kv.Value, out w)) _tierWeights[t] = w;
                }
            }
            float weight;
            // Tiers missing from the list weigh 1. With the default string, tier 2 gives 8, tier 6
            // gives 1.5 and tier 9 gives 1.
            return _tierWeights.TryGetValue(tier, out weight) ? weight : 1f;
        }

        public static bool TryTierOverride(string prefab, out int tier)
        {
            if (_tierOverrides == null)
            {
                // Case-insensitive keys, so "troll:3" applies to the prefab Troll. A value that is
                // not an integer drops that pair, and an empty setting yields an empty map, so
                // every lookup returns false.
                _tierOverrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in Pairs(TierOverrides.Value))
                {
                    int t;
                    if (int.TryParse(kv.Value, out t)) _tierOverrides[kv.Key] = t;
                }
            }
            // When the lookup fails, `tier` is set to 0 by TryGetValue, so callers should rely on
            // the return value.
            return _tierOverrides.TryGetValue(prefab, out tier);
        }

        /// <summary>
        /// Applied in all three exclusion checks, on top of the user lists, and cannot be turned
        /// off through config. Entries without `*` must match the whole name. `*_Summoned` matches
        /// any name ending in "_Summoned", and `Aspect_*` matches any name starting with "Aspect_".
        /// </summary>
        public static readonly string[] AlwaysExcluded =
        {
            "TrollFrost",
            "*_Summoned",
            "Summoned*",
            "*_Fader",
            "Aspect_*",
            "*_spiritcaller",
            "DvergerTest",
            "piece_TrainingDummy", "TrainingDummy",
            "BogWitchKvastur",
        };

        public static bool IsEmberExcluded(string prefab)
        {
            // ToSet runs on every call, so edits to HenExcludedForms apply at once without
            // InvalidateCaches, at the cost of reparsing each time.
            return MatchesAny(prefab, AlwaysExcluded) || MatchesAny(prefab, ToSet(HenExcludedForms.Value));
        }

        public static bool IsExcludedTarget(string prefab)
        {
            // The `??` with an assignment inside parses ExcludedTargets on the first call and
            // stores the set in `_excludedTargets`. Later calls reuse it until InvalidateCaches.
            return MatchesAny(prefab, AlwaysExcluded) || MatchesAny(prefab, _excludedTargets ?? (_excludedTargets = ToSet(ExcludedTargets.Value)));
        }

        public static bool IsExcludedForm(string prefab)
        {
            return MatchesAny(prefab, AlwaysExcluded) || MatchesAny(prefab, _excludedForms ?? (_excludedForms = ToSet(ExcludedForms.Value)));
        }

        private static bool MatchesAny(string name, IEnumerable<string> patterns)
        {
            // Stops at the first pattern that matches. The order of patterns only affects speed,
            // not the result.
            foreach (var p in patterns) if (Glob(name, p)) return true;
            return false;
        }

        // * wildcards, case-insensitive, anchored at each end unless that end is a *
        private static bool Glob(string name, string pattern)
        {
            // An empty name or pattern never matches, so a blank entry can't exclude everything.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pattern)) return false;
            // Without a `*`, this is a plain whole-string comparison that ignores case.
            if (pattern.IndexOf('*') < 0) return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);

            // Splitting on `*` leaves empty pieces where a star sits at an end: "*_Fader" becomes
            // ["", "_Fader"] and "Aspect_*" becomes ["Aspect_", ""]. Empty pieces are skipped, so
            // they act as "anything here".
            string[] parts = pattern.Split('*');
            int pos = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p.Length == 0) continue;
                int at = name.IndexOf(p, pos, StringComparison.OrdinalIgnoreCase);
                // The pieces must appear in order, each searched from where the previous one
                // ended. A non-empty first piece must sit at position 0, which anchors the start.
                // Trace "Aspect_*" against "Aspect_Fader": "Aspect_" is found at 0, and the last
                // piece is empty, so it matches.
                if (at < 0 || (i == 0 && at != 0)) return false;
                pos = at + p.Length;
            }
            string last = parts[parts.Length - 1];
            // The end anchor is checked separately. Trace "*_Summoned" against "Troll_Summoned":
            // the first piece is empty and skipped, "_Summoned" is found at 5, and the name ends
            // with it, so it matches. "Troll_Summoned2" would fail here.
            return last.Length == 0 || name.EndsWith(last, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive set of the variant name parts, parsed once and cached like the
        /// exclusion sets.
        /// </summary>
        public static HashSet<string> VariantSuffixSet => _variantSuffixes ?? (_variantSuffixes = ToSet(VariantSuffixes.Value));
        /// <summary>
        /// Exposed as a set, so duplicate effect names in the config collapse to one entry.
        /// </summary>
        public static IEnumerable<string> Effects => _effects ?? (_effects = ToSet(TransformEffects.Value));

        /// <summary>
        /// Uses the chaos staff's Recipe entry. Any other recipe string goes through the overload
        /// below.
        /// </summary>
        public static RequirementConfig[] ParseRequirements() { return ParseRequirements(Recipe.Value); }

        public static RequirementConfig[] ParseRequirements(string recipe)
        {
            var list = new List<RequirementConfig>();
            // A null recipe is treated as empty. Entries are "Item:Amount[:PerLevel]". For
            // example, "Bronze:4:2" gives Bronze with 4 to craft and 2 per upgrade level.
            foreach (string raw in (recipe ?? "").Split(','))
            {
                var p = raw.Trim().Split(':');
                int amount;
                // Skips entries with no amount, an empty item name, or an amount that is not an
                // integer. int.TryParse accepts surrounding spaces, so "Bronze : 4" still parses.
                if (p.Length < 2 || p[0].Length == 0 || !int.TryParse(p[1], out amount)) continue;
                int per = 0;
                // A missing or unparsable third part leaves `per` at 0, because TryParse writes 0
                // when it fails.
                if (p.Length > 2) int.TryParse(p[2], out per);
                // The item name is trimmed again because spaces before a colon survive the split.
                // The fourth argument is Jotunn's recover flag.
                list.Add(new RequirementConfig(p[0].Trim(), amount, per, true));
            }
            // An empty result is still returned, so the item is registered with no cost. The
            // warning is the only sign of it.
            if (list.Count == 0) Plugin.Log.LogWarning("Recipe config parsed to nothing; the staff will be free to craft.");
            return list.ToArray();
        }

        public static HashSet<string> ToSet(string csv)
        {
            // Case-insensitive, with every piece trimmed and empty pieces dropped. A null or empty
            // string gives an empty set, not null.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(csv)) return set;
            foreach (string s in csv.Split(','))
            {
                string t = s.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(string csv)
        {
            // This is a lazy iterator, so the string is split only when the caller loops over the
            // result. It splits on commas and then at the first colon of each part.
            if (string.IsNullOrEmpty(csv)) yield break;
            foreach (string part in csv.Split(','))
            {
                int i = part.IndexOf(':');
                // Parts with no colon, or with the colon first (empty key), are skipped. A part
                // with an empty value such as "3:" is still yielded, and the caller's parse then
                // rejects it.
                if (i <= 0) continue;
                yield return new KeyValuePair<string, string>(part.Substring(0, i).Trim(), part.Substring(i + 1).Trim());
            }
        }

        private static bool TryFloat(string s, out float f)
        {
            // Invariant culture makes "1.5" parse on machines whose locale writes decimals with a
            // comma. NumberStyles.Float also allows exponents and surrounding whitespace.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }
    }
}
