/*
 * BepInEx loads this entry point. Awake binds the config, adds English texts, registers commands
 * and applies every Harmony patch in the assembly. Prefab work waits for Jotunn's vanilla-prefabs
 * event. RegisterContent then clones a base staff and its projectile into the chaos polymorph
 * staff, and registers the hen and masquerade staves. Any setting change clears the config caches
 * and the creature catalog. The attributes require every peer to have the add-on with a matching
 * minor version.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ChaosPolymorph
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lynx.chaospolymorph";
        public const string ModName = "ChaosPolymorph";
        public const string Version = "1.3.0";
        /// <summary>
        /// Only shown in the load log line; Version is the value BepInEx and the network check use.
        /// </summary>
        public const string BuildLabel = "1.3.0";

        /// <summary>
        /// Used when the configured base staff is missing or has no ItemDrop.
        /// </summary>
        public const string FallbackStaff = "StaffClusterbomb";
        public const string StaffPrefab = "StaffChaosPolymorph";
        public const string ProjectilePrefab = "ChaosPolymorph_Projectile";
        public const string StaffToken = "$item_staffchaospolymorph";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        Harmony _harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg.Bind(Config);
            // Clearing both caches on any change keeps values read from them in step with the new
            // config.
            Config.SettingChanged += (_, __) => { Cfg.InvalidateCaches(); CreatureCatalog.Invalidate(); };

            AddLocalization();
            // Prefab lookups need the game's prefabs, which Jotunn provides after Awake.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            Commands.Register();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            Log.LogInfo(ModName + " " + BuildLabel + " loaded");
        }

        static void AddLocalization()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref; keys have no leading $, while item names
            // refer to them with one.
            string lang = "English";
            loc.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_staffchaospolymorph", "Staff of the Chaos Polymorph" },
                { "item_staffemberhen", "Staff of the Ember Hen" },
                { "item_staffemberhen_description",
                  "When the fight turns against you, plant the staff. Everything nearby becomes a harmless, unkillable hen for a few precious seconds." },
                { "item_staffmasquerade", "Staff of the Masquerade" },
                { "item_staffmasquerade_description",
                  "A whittled staff carved with a hundred little faces. Become the creature it holds, until you swing at something or something swings at you. Its own kind won't look twice." },
                { "se_chaospoly_masquerade", "Masquerade" },
                { "se_chaospoly_masquerade_tooltip", "You're in disguise. Eitr drains and won't regenerate. Attacking or getting hit ends it." },
                { "item_staffchaospolymorph_description",
                  "A crooked staff humming with stolen shapes. Its bouncing orb wraps nearby creatures in the form of a beast you have slain before, for a short time." }
            });
        }

        void RegisterContent()
        {
            // Unsubscribing first makes registration run once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;

            string baseName = Cfg.BaseStaff.Value;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            // A prefab without ItemDrop counts as missing, so the fallback is tried.
            if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
            {
                Log.LogWarning("Base staff '" + baseName + "' not found, falling back to " + FallbackStaff + ".");
                baseName = FallbackStaff;
                basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            }
            if (basePrefab == null)
            {
                Log.LogError("Base staff '" + baseName + "' not found, staff not registered.");
                return;
            }

            // The attack's projectile is what gets cloned, so a base staff without one cannot be
            // used.
            Attack baseAttack = basePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            if (baseAttack.m_attackProjectile == null)
            {
                Log.LogError("Base staff has no projectile, staff not registered.");
                return;
            }
            if (Cfg.Verbose.Value)
                ProjectileSetup.DumpFields(baseAttack.m_attackProjectile, baseName + " projectile (original)");

            // Cloning means ConfigurePrefab changes only the new projectile and leaves the base
            // staff's prefab as it was.
            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, baseAttack.m_attackProjectile);
            ProjectileSetup.ConfigurePrefab(projectile);

            var itemConfig = new ItemConfig
            {
                Name = StaffToken,
                Description = "$item_staffchaospolymorph_description",
                CraftingStation = Cfg.CraftingStation.Value,
                MinStationLevel = Cfg.StationLevel.Value,
                Requirements = Cfg.ParseRequirements()
            };

            // The item is cloned from the base staff, then its shared data is edited: one
            // projectile and one burst per attack, and a max quality of at least 1 even when
            // MaxQuality is 0 or negative.
            var customItem = new CustomItem(StaffPrefab, baseName, itemConfig);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = Mathf.Max(1, Cfg.MaxQuality.Value);
            Attack attack = shared.m_attack;
            attack.m_attackProjectile = projectile;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            StaffRuntime.ApplyItemStats(shared);

            // A model failure is caught so the staff still registers with the base look.
            try { StaffModel.Apply(customItem.ItemPrefab, shared); }
            catch (System.Exception e) { Log.LogWarning("Custom staff model failed, using the base staff's look: " + e); }

            ItemManager.Instance.AddItem(customItem);
            Log.LogInfo("Registered " + StaffPrefab + " (cloned from " + baseName + ").");

            // Each staff's registration is caught on its own, so one failure does not stop the
            // other.
            try { HenStaff.Register(); }
            catch (System.Exception e) { Log.LogError("Hen staff registration failed: " + e); }

            try { MaskStaff.Register(); }
            catch (System.Exception e) { Log.LogError("Masquerade staff registration failed: " + e); }
        }
    }
}
