// Stand-in for Jotunn, the modding library: its prefab, item, localization, command and render
// managers, the custom item and status effect wrappers, its configs and the plug-in attributes.
// The RenderManager is a renderer and is not rebuilt: it answers each request with a sprite on a
// blank texture.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { EnforceAdminOnly = strictness; }
        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The plug-in imports this namespace; it calls nothing in it.</summary>
    public static class ObjectExtension { }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public class CustomLocalization
    {
        /// <summary>The game runs in English, so English texts go straight in.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (language != "English") return;
            foreach (var kv in translations) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }

    public class CustomItem
    {
        /// <summary>A clone of the base item under the new name, with the config's name and description.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            var basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            var shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(itemConfig.Name)) shared.m_name = itemConfig.Name;
            if (!string.IsNullOrEmpty(itemConfig.Description)) shared.m_description = itemConfig.Description;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        GameObject m_container;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal IEnumerable<GameObject> Added => m_prefabs.Values;

        public GameObject GetPrefab(string name) =>
            name != null && m_prefabs.TryGetValue(name, out var p) ? p : VanillaPrefabs.Get(name);

        /// <summary>A copy of the base object, kept inactive and out of the world.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            var copy = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            copy.name = name;
            m_prefabs[name] = copy;
            return copy;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        readonly List<CustomItem> m_items = new List<CustomItem>();
        readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item) { m_items.Add(item); return true; }
        public bool AddStatusEffect(CustomStatusEffect statusEffect) { m_statusEffects.Add(statusEffect); return true; }

        /// <summary>A starting world learns the added items, their recipes and status effects.</summary>
        internal void RegisterWithGame(ObjectDB db, ZNetScene scene)
        {
            foreach (var ci in m_items)
            {
                db.m_items.Add(ci.ItemPrefab);
                var cfg = ci.ItemConfig;
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + ci.ItemPrefab.name;
                recipe.m_item = ci.ItemDrop;
                recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(cfg.CraftingStation ?? "")?.GetComponent<CraftingStation>();
                recipe.m_minStationLevel = cfg.MinStationLevel;
                recipe.m_resources = cfg.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                }).Where(r => r.m_resItem != null).ToArray();
                db.m_recipes.Add(recipe);
            }
            foreach (var se in m_statusEffects) db.m_StatusEffects.Add(se.StatusEffect);
            foreach (var p in PrefabManager.Instance.Added)
                if (p.GetComponent<ZNetView>() != null) scene.m_prefabs.Add(p);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public bool AddConsoleCommand(ConsoleCommand cmd)
        {
            Console.AddCommand(cmd.Name, cmd.Help, cmd.Run);
            return true;
        }
    }

    public class RenderManager
    {
        public class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; } = true;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
        }

        public static RenderManager Instance { get; } = new RenderManager();

        public bool EnqueueRender(RenderRequest request, Action<Sprite> callback)
        {
            var tex = new Texture2D(request.Width, request.Height) { name = request.Target.name };
            callback?.Invoke(new Sprite(tex));
            return true;
        }
    }
}
