using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// Clients and server must run matching minor versions, and the server's config values always
    /// override client settings.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Minor)]
    [SynchronizationMode(Jotunn.Utils.AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lynx.chaospolymorph";
        public const string ModName = "ChaosPolymorph";
        public const string Version = "1.2.0";

        public const string FallbackStaff = "StaffClusterbomb";
        public const string StaffPrefab = "StaffChaosPolymorph";
        public const string ProjectilePrefab = "ChaosPolymorph_Projectile";
        public const string StaffToken = "$item_staffchaospolymorph";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg.Bind(Config);
            // Any config edit drops cached parsed settings and the creature list so they are
            // rebuilt from the new values on next use.
            Config.SettingChanged += delegate { Cfg.InvalidateCaches(); CreatureCatalog.Invalidate(); };

            AddLocalization();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            Commands.Register();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll();

            Log.LogInfo(ModName + " " + Version + " loaded");
        }

        private static void AddLocalization()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var english = "English";
            loc.AddTranslation(ref english, new Dictionary<string, string>
            {
                { "item_staffchaospolymorph", "Staff of the Chaos Polymorph" },
                { "item_staffchaospolymorph_description",
                    "A crooked staff humming with stolen shapes. Its bouncing orb wraps nearby creatures in " +
                    "the form of a beast you have slain before, for a short time." },
                { "item_staffemberhen", "Staff of the Ember Hen" },
                { "item_staffemberhen_description",
                    "When the fight turns against you, plant the staff. Everything nearby becomes a harmless, " +
                    "unkillable hen for a few precious seconds." },
            });
        }

        private void RegisterContent()
        {
            // Unsubscribes first so the staff is registered only once, even if vanilla prefabs
            // become available again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;

            var baseName = Cfg.BaseStaff.Value;
            var basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            // A configured name that exists but has no ItemDrop is treated as missing, since the
            // item data and attack come from that component.
            if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
            {
                Log.LogWarning("Base staff '" + baseName + "' not found, falling back to " + FallbackStaff + ".");
                baseName = FallbackStaff;
                basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            }

            // Also reached when the fallback staff itself is missing; nothing is registered then.
            if (basePrefab == null)
            {
                Log.LogError("Base staff '" + baseName + "' not found, staff not registered.");
                return;
            }

            var attack = basePrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            if (attack.m_attackProjectile == null)
            {
                Log.LogError("Base staff has no projectile, staff not registered.");
                return;
            }

            if (Cfg.Verbose.Value)
                ProjectileSetup.DumpFields(attack.m_attackProjectile, baseName + " projectile (original)");

            // The projectile is cloned rather than edited, so the base staff keeps its original
            // projectile.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, attack.m_attackProjectile);
            ProjectileSetup.ConfigurePrefab(prefab);

            var itemConfig = new ItemConfig
            {
                Name = StaffToken,
                Description = "$item_staffchaospolymorph_description",
                CraftingStation = Cfg.CraftingStation.Value,
                MinStationLevel = Cfg.StationLevel.Value,
                Requirements = Cfg.ParseRequirements()
            };

            var item = new CustomItem(StaffPrefab, baseName, itemConfig);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = Mathf.Max(1, Cfg.MaxQuality.Value);

            var staffAttack = shared.m_attack;
            staffAttack.m_attackProjectile = prefab;
            // Forced to a single orb per attack, whatever spread or burst the base staff used.
            staffAttack.m_projectiles = 1;
            staffAttack.m_projectileBursts = 1;

            StaffRuntime.ApplyItemStats(shared);

            // A failed model swap is not fatal; the cloned base staff's look remains and
            // registration continues.
            try { StaffModel.Apply(item.ItemPrefab, shared); }
            catch (Exception e) { Log.LogWarning("Custom staff model failed, using the base staff's look: " + e); }

            ItemManager.Instance.AddItem(item);
            Log.LogInfo("Registered " + StaffPrefab + " (cloned from " + baseName + ").");

            // Hen staff failures are caught so they cannot undo the chaos staff registered above.
            try { HenStaff.Register(); }
            catch (Exception e) { Log.LogError("Hen staff registration failed: " + e); }
        }
    }
}
