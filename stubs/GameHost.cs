// Stand-in for the host program (the game's start-up, BepInEx's loader, Jotunn's start) and for the
// game's console, which here are the player's hands: spawn, equip, attack, drag, tooltip, craft,
// hit, hurt, wait and look, beside the commands registered through Jotunn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class GameHost
{
    /// <summary>Every line printed: messages, console prints and the log.</summary>
    public static readonly List<string> Output = new List<string>();
    static bool s_loaded;

    public static void Print(string kind, string text)
    {
        foreach (var l in (text ?? "").Split('\n'))
        {
            string line = "[" + kind + "] " + l.TrimEnd('\r');
            Output.Add(line);
            System.Console.WriteLine(line);
        }
    }

    /// <summary>The first call loads the plug-ins as BepInEx does and raises Jotunn's
    /// vanilla-prefabs event; every call then starts a new world with the local player.</summary>
    public static void Boot(params string[] args)
    {
        if (!s_loaded)
        {
            s_loaded = true;
            if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            VanillaPrefabs.Build();
            var console = new GameObject("_Console");
            UnityEngine.Object.DontDestroyOnLoad(console);
            console.AddComponent<Console>();
            LoadPlugins();
            Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        }
        StartWorld();
    }

    static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        string[] skip = { "System", "Microsoft", "xunit", "testhost", "0Harmony", "Mono.", "NuGet", "Newtonsoft", "Stubs" };
        foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(p => p))
        {
            if (skip.Any(Path.GetFileName(path).StartsWith)) continue;
            Type[] types;
            try { types = Assembly.Load(AssemblyName.GetAssemblyName(path)).GetTypes(); }
            catch (Exception) { continue; }
            foreach (var t in types)
                if (!t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(t);
        }
    }

    /// <summary>Ends the current world and starts a new one, a hundred seconds of game time later.</summary>
    static void StartWorld()
    {
        foreach (var go in Engine.Objects.Where(g => g.transform.parent == null && !Engine.Persistent.Contains(g)).ToList())
            UnityEngine.Object.DestroyImmediate(go);
        Time.time += 100f;
        ZDOMan.instance = new ZDOMan();
        ZNet.instance = new ZNet();
        ZoneSystem.instance = new ZoneSystem();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        var scene = main.AddComponent<ZNetScene>();
        foreach (var p in VanillaPrefabs.All)
        {
            if (p.GetComponent<ItemDrop>() != null) db.m_items.Add(p);
            (p.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(p);
        }
        Jotunn.Managers.ItemManager.Instance.RegisterWithGame(db, scene);
        main.AddComponent<InventoryGui>();
        main.AddComponent<Game>();
        main.SetActive(true);
        Engine.Frame();
    }

    /// <summary>One frame of 0.02 s.</summary>
    public static void Frame() => Engine.Frame();

    public static void Run(float seconds)
    {
        for (int i = 0, n = (int)Math.Round(seconds / Time.fixedDeltaTime); i < n; i++) Engine.Frame();
    }

    /// <summary>A line typed into the game's console; the world then runs one frame.</summary>
    public static void Command(string line)
    {
        Console.instance.TryRunCommand(line);
        Engine.Frame();
    }

    /// <summary>The live objects in the world that carry a T.</summary>
    public static List<T> Live<T>() where T : Component =>
        ZNetScene.instance == null ? new List<T>()
        : ZNetScene.instance.Instances.Select(v => v.GetComponent<T>()).Where(c => c != null).ToList();
}

public class Console : MonoBehaviour
{
    public static Console instance;
    static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>();

    void Awake() => instance = this;

    public void Print(string text) => GameHost.Print("Console", text);

    internal static void AddCommand(string name, string help, Action<string[]> run) => s_commands[name] = run;

    internal void TryRunCommand(string line)
    {
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        var args = parts.Skip(1).ToArray();
        var p = Player.m_localPlayer;
        try
        {
            if (s_commands.TryGetValue(parts[0], out var registered)) registered(args);
            else if (p == null) Print("No player.");
            else switch (parts[0])
            {
                case "spawn": Spawn(p, args[0], args.Length > 1 ? int.Parse(args[1]) : 1); break;
                case "equip": Print(p.EquipItem(Find(p, args[0])) ? "Equipped " + args[0] + "." : "Can't equip " + args[0] + "."); break;
                case "attack": p.StartAttack(null, false); break;
                case "drag": Drag(p, args[0], args[1]); break;
                case "tooltip":
                    var item = Find(p, args[0]);
                    Print(item == null ? "No " + args[0] + "." : ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f, -1, false));
                    break;
                case "craft": Craft(p, args[0]); break;
                case "hit": Hit(p, args[0], args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 10f); break;
                case "hurt": Hurt(p, args.Length > 0 ? float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 5f); break;
                case "wait": GameHost.Run(float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture)); break;
                case "look": Look(p); break;
                default: Print("Unknown command: " + parts[0]); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
        {
            Print("Bad arguments: " + line);
        }
    }

    static ItemDrop.ItemData Find(Player p, string name) =>
        p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);

    static ItemDrop.ItemData NewItem(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        return item;
    }

    void Spawn(Player p, string name, int count)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) { Print("Unknown prefab " + name + "."); return; }
        if (prefab.GetComponent<ItemDrop>() != null)
        {
            for (int i = 0; i < count; i++) p.GetInventory().AddItem(NewItem(prefab));
            Print("Added " + count + " " + name + ".");
            return;
        }
        Transform t = p.transform;
        Vector3 right = Vector3.Cross(Vector3.up, t.forward);
        for (int i = 0; i < count; i++)
            Instantiate(prefab, t.position + t.forward * 3f + right * (i - (count - 1) / 2f), Quaternion.identity);
        Print("Spawned " + count + " " + name + ".");
    }

    void Drag(Player p, string what, string onto)
    {
        var dragged = Find(p, what);
        var target = Find(p, onto);
        if (dragged == null || target == null) { Print("No such items."); return; }
        var gui = InventoryGui.instance;
        gui.OnSelectedItem(p.GetInventory(), dragged, 0);
        gui.OnSelectedItem(p.GetInventory(), target, 0);
    }

    void Craft(Player p, string name)
    {
        var recipe = ObjectDB.instance.GetRecipe(name);
        if (recipe == null) { Print("No recipe for " + name + "."); return; }
        var inv = p.GetInventory();
        var missing = recipe.m_resources.Where(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount).ToList();
        if (missing.Count > 0)
        {
            Print("Can't craft " + name + ", missing: " + string.Join(", ", missing.Select(r => r.m_resItem.name + " " + r.m_amount)) + ".");
            return;
        }
        foreach (var r in recipe.m_resources) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        inv.AddItem(NewItem(recipe.m_item.gameObject));
        Print("Crafted " + name + ".");
    }

    static Character Nearest(Vector3 at, Func<Character, bool> which) =>
        Character.s_characters.Where(c => c && !(c is Player) && !c.IsDead() && which(c))
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

    void Hit(Player p, string prefab, float damage)
    {
        var c = Nearest(p.transform.position, x => Utils.GetPrefabName(x.gameObject) == prefab);
        if (c == null) { Print("No " + prefab + " here."); return; }
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_point = c.transform.position + Vector3.up };
        hit.SetAttacker(p);
        c.Damage(hit);
    }

    void Hurt(Player p, float damage)
    {
        var c = Nearest(p.transform.position, x => true);
        if (c == null) { Print("Nothing here to hurt you."); return; }
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_point = p.transform.position + Vector3.up };
        hit.SetAttacker(c);
        p.Damage(hit);
    }

    void Look(Player p)
    {
        var weapon = p.GetCurrentWeapon();
        var effects = p.GetSEMan().GetStatusEffects().Select(s => Localization.instance.Localize(s.m_name));
        Print($"Player: health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0}, " +
              $"equipped {(weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : "nothing")}, effects [{string.Join(", ", effects)}]");
        foreach (var c in Character.s_characters.Where(c => c && !(c is Player)).OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)))
        {
            var target = c.GetBaseAI()?.Target;
            Print($"{Utils.GetPrefabName(c.gameObject)}: health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#}, " +
                  $"{Vector3.Distance(c.transform.position, p.transform.position):0.0} m, " +
                  $"target {(target != null ? Utils.GetPrefabName(target.gameObject) : "none")}{(c.IsDead() ? ", dead" : "")}");
        }
    }
}
