// Stand-in for the game's data: the vanilla prefabs that the plug-in's default settings name
// (staves and their projectiles, effects, the Hen, recipe items, crafting stations), a handful of
// creatures to act on, the player, and a spawn list giving biomes. The art is plain boxes; the
// staves' meshes are unreadable, as the game's are.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ItemDrop.ItemData;

internal static class VanillaPrefabs
{
    static readonly Dictionary<string, GameObject> s_all = new Dictionary<string, GameObject>();
    static GameObject s_root;
    static readonly Shader Lit = new Shader("Custom/Creature", "_Color", "_EmissionColor", "_MainTex", "_BumpMap", "_EmissionMap");
    static readonly Shader Wood = new Shader("Custom/Piece", "_Color", "_MainTex", "_BumpMap");
    static readonly Shader ParticleShader = new Shader("Particles/Standard Unlit", "_Color", "_MainTex");

    internal static GameObject Get(string name) => name != null && s_all.TryGetValue(name, out var g) ? g : null;
    internal static IEnumerable<GameObject> All => s_all.Values;

    static GameObject Make(string name, bool net)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (net) go.AddComponent<ZNetView>();
        s_all[name] = go;
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>A box with its own normals and uvs on each face.</summary>
    internal static Mesh Box(string name, Vector3 size, Vector3 center, bool readable)
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        Vector3 h = size * 0.5f;
        foreach (var (normal, u, w) in new[] {
            (Vector3.right, Vector3.forward, Vector3.up), (-Vector3.right, Vector3.up, Vector3.forward),
            (Vector3.up, Vector3.right, Vector3.forward), (-Vector3.up, Vector3.forward, Vector3.right),
            (Vector3.forward, Vector3.up, Vector3.right), (-Vector3.forward, Vector3.right, Vector3.up) })
        {
            int b = v.Count;
            foreach (var (a, c) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                Vector3 p = normal + u * a + w * c;
                v.Add(center + new Vector3(p.x * h.x, p.y * h.y, p.z * h.z));
                n.Add(normal);
                uv.Add(new Vector2((a + 1f) / 2f, (c + 1f) / 2f));
            }
            t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
        if (!readable) mesh.UploadMeshData(true);
        return mesh;
    }

    static Material Mat(Shader shader, string name, Color color)
    {
        var m = new Material(shader) { name = name };
        m.SetColor("_Color", color);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        m.SetTexture("_MainTex", new Texture2D(64, 64) { name = name + "_d" });
        return m;
    }

    static T Part<T>(GameObject parent, string name, Mesh mesh, Material mat, Vector3 at) where T : Renderer
    {
        var go = Child(parent, name, at);
        if (typeof(T) == typeof(MeshRenderer)) go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<T>();
        if (r is SkinnedMeshRenderer s) s.sharedMesh = mesh;
        r.sharedMaterial = mat;
        return r;
    }

    static EffectList Fx(params string[] names) => new EffectList
    {
        m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = Get(n) }).ToArray()
    };

    static void Particles(GameObject go, string name)
    {
        var ps = Child(go, "particles", Vector3.zero);
        ps.AddComponent<ParticleSystem>();
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(ParticleShader, name + "_mat", Color.white);
    }

    static GameObject Effect(string name, bool particles = true, bool sound = false, bool light = false)
    {
        var go = Make(name, false);
        go.AddComponent<TimedDestruction>();
        if (particles) Particles(go, name);
        if (sound) { go.AddComponent<ZSFX>(); go.AddComponent<AudioSource>(); }
        if (light) go.AddComponent<Light>();
        return go;
    }

    static ItemDrop Item(string name, string english, ItemType type, int stack = 50, bool model = true)
    {
        var go = Make(name, true);
        var drop = go.AddComponent<ItemDrop>();
        string token = "item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, english);
        Localization.instance.AddWord(token + "_description", "A " + english.ToLowerInvariant() + ".");
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        if (model)
        {
            var attach = Child(go, "attach", Vector3.zero);
            Part<MeshRenderer>(attach, "model", Box(name, Vector3.one * 0.3f, Vector3.zero, false), Mat(Wood, name, Color.gray), Vector3.zero);
        }
        return drop;
    }

    static GameObject Projectile(string name, float gravity, float aoe, string hitEffect)
    {
        var go = Make(name, true);
        var p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_aoe = aoe;
        p.m_ttl = 6f;
        p.m_hitEffects = Fx(hitEffect);
        Particles(go, name);
        return go;
    }

    static void Staff(string name, string english, GameObject projectile, string animation, Color tint)
    {
        var drop = Item(name, english, ItemType.OneHandedWeapon, 1, false);
        var shared = drop.m_itemData.m_shared;
        shared.m_maxQuality = 4;
        shared.m_damages = new HitData.DamageTypes { m_fire = projectile != null ? 20f : 0f };
        shared.m_attack = new Attack { m_attackProjectile = projectile, m_attackAnimation = animation, m_attackEitr = 15f, m_projectileVel = 25f };
        shared.m_secondaryAttack = new Attack { m_attackAnimation = animation + "_secondary", m_attackType = Attack.AttackType.Area };
        if (projectile == null) shared.m_attack.m_spawnOnTrigger = Get("vfx_staff_shield_cast");
        var attach = Child(drop.gameObject, "attach", Vector3.zero);
        var model = Child(attach, "model", Vector3.zero);
        Part<MeshRenderer>(model, "shaft", Box(name + "_shaft", new Vector3(0.06f, 1.8f, 0.06f), new Vector3(0f, 0.6f, 0f), false), Mat(Wood, name + "_wood", new Color(0.4f, 0.3f, 0.2f)), Vector3.zero);
        Part<MeshRenderer>(model, "crystal", Box(name + "_crystal", Vector3.one * 0.15f, Vector3.zero, false), Mat(Lit, name + "_crystal", tint), new Vector3(0.12f, 1.35f, 0f));
        Particles(attach, name + "_flare");
        Child(attach, "glow", new Vector3(0f, 1.4f, 0f)).AddComponent<Light>().color = tint;
    }

    static void Creature(string name, string english, Character.Faction faction, float health, bool animal, Vector3 size,
        string trophy, string[] drops, bool humanoid = false, Action<GameObject, Character> tweak = null)
    {
        string lower = name.ToLowerInvariant();
        var go = Make(name, true);
        var ch = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        Localization.instance.AddWord("enemy_" + lower, english);
        ch.m_name = "$enemy_" + lower;
        ch.m_faction = faction;
        ch.m_health = health;
        ch.m_hitEffects = Fx("vfx_HitSparks", Effect("sfx_" + lower + "_hit", false, true).name);
        ch.m_deathEffects = Fx("vfx_creature_death", Effect("sfx_" + lower + "_death", false, true).name);
        BaseAI ai = animal ? go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        ai.m_idleSound = Fx(Effect("sfx_" + lower + "_idle", false, true).name);
        ai.m_alertedEffects = Fx(Effect("sfx_" + lower + "_alerted", false, true).name);
        var drop = go.AddComponent<CharacterDrop>();
        foreach (var d in drops.Concat(trophy != null ? new[] { trophy } : new string[0]))
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(d) });
        var cap = go.AddComponent<CapsuleCollider>();
        cap.height = size.y;
        cap.radius = Math.Min(size.x, size.z) / 2f;
        cap.center = new Vector3(0f, size.y / 2f, 0f);
        Visual(go, name, size, humanoid, new Color(0.5f, 0.4f, 0.3f));
        tweak?.Invoke(go, ch);
    }

    static void Visual(GameObject go, string name, Vector3 size, bool humanoid, Color color)
    {
        var visual = Child(go, "Visual", Vector3.zero);
        var anim = visual.AddComponent<Animator>();
        var shared = new[] { ("forward_speed", AnimatorControllerParameterType.Float), ("sideway_speed", AnimatorControllerParameterType.Float),
            ("onGround", AnimatorControllerParameterType.Bool), ("inWater", AnimatorControllerParameterType.Bool), ("attack", AnimatorControllerParameterType.Trigger) };
        var own = go.GetComponent<Player>() != null
            ? new[] { ("crouching", AnimatorControllerParameterType.Bool), ("blocking", AnimatorControllerParameterType.Bool) }
            : new[] { ("alert", AnimatorControllerParameterType.Bool), ("turn_speed", AnimatorControllerParameterType.Float) };
        anim.m_parameters = shared.Concat(own).Select(p => new AnimatorControllerParameter { name = p.Item1, type = p.Item2 }).ToArray();
        var mat = Mat(Lit, name, color);
        var body = Part<SkinnedMeshRenderer>(visual, "Body", Box(name + "_body", size, new Vector3(0f, size.y / 2f, 0f), true), mat, Vector3.zero);
        var lod1 = Part<SkinnedMeshRenderer>(visual, "Body_LOD1", Box(name + "_body_lod1", size, new Vector3(0f, size.y / 2f, 0f), true), mat, Vector3.zero);
        visual.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { body }), new LOD(0.1f, new Renderer[] { lod1 }) });
        if (!humanoid) return;
        var hand = Child(Child(visual, "Armature", Vector3.zero), "Hand_R", new Vector3(size.x * 0.6f, size.y * 0.55f, 0.1f));
        go.AddComponent<VisEquipment>().m_rightHand = hand.transform;
    }

    internal static void Build()
    {
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);

        foreach (var fx in new[] { "vfx_odin_despawn", "vfx_HitSparks", "vfx_creature_death", "vfx_greenroots_hit", "vfx_clusterbomb_hit", "vfx_staff_shield_cast" })
            Effect(fx);
        Effect("vfx_FireAddFuel", sound: true);
        Effect("vfx_fireball_staff_explosion", sound: true, light: true);
        Effect("fx_Torch_Carried", light: true);
        Effect("staff_greenroots_tentaroot", particles: false);
        Effect("staff_clusterbomb_fragment", particles: false);

        foreach (var (item, english) in new[] {
            ("RoundLog", "Core wood"), ("Bronze", "Bronze"), ("SurtlingCore", "Surtling core"), ("AncientSeed", "Ancient seed"),
            ("BlackMetal", "Black metal"), ("LinenThread", "Linen thread"), ("Feathers", "Feathers"), ("Wood", "Wood"),
            ("Flint", "Flint"), ("LeatherScraps", "Leather scraps"), ("Dandelion", "Dandelion"), ("RawMeat", "Boar meat"),
            ("DeerHide", "Deer hide"), ("NeckTail", "Neck tail"), ("Resin", "Resin"), ("BoneFragments", "Bone fragments"),
            ("TrollHide", "Troll hide"), ("SerpentMeat", "Serpent meat"), ("HardAntler", "Hard antler"), ("ChickenEgg", "Egg") })
            Item(item, english, ItemType.Material);
        foreach (var (trophy, english) in new[] {
            ("TrophyBoar", "Boar trophy"), ("TrophyDeer", "Deer trophy"), ("TrophyNeck", "Neck trophy"),
            ("TrophyGreydwarf", "Greydwarf trophy"), ("TrophySkeleton", "Skeleton trophy"), ("TrophyTroll", "Troll trophy"),
            ("TrophyDeathquito", "Deathsquito trophy"), ("TrophySerpent", "Serpent trophy"), ("TrophyEikthyr", "Eikthyr trophy") })
            Item(trophy, english, ItemType.Trophy, 20);

        var roots = Projectile("staff_greenroots_projectile", 5f, 0f, "vfx_greenroots_hit");
        roots.GetComponent<Projectile>().m_spawnOnHit = Get("staff_greenroots_tentaroot");
        var cluster = Projectile("staff_clusterbomb_projectile", 8f, 2f, "vfx_clusterbomb_hit");
        cluster.GetComponent<Projectile>().m_randomSpawnOnHit.Add(Get("staff_clusterbomb_fragment"));
        var fireball = Projectile("staff_fireball_projectile", 2f, 3f, "vfx_fireball_staff_explosion");
        Staff("StaffGreenRoots", "Staff of the wild", roots, "staff_summon", new Color(0.3f, 0.9f, 0.3f));
        Staff("StaffClusterbomb", "Staff of fracturing", cluster, "staff_lightning", new Color(0.6f, 0.3f, 0.9f));
        Staff("StaffFireball", "Staff of embers", fireball, "staff_fireball", new Color(1f, 0.4f, 0.1f));
        Staff("StaffShield", "Staff of protection", null, "staff_shield", new Color(0.3f, 0.6f, 1f));

        foreach (var (station, english) in new[] { ("forge", "Forge"), ("piece_workbench", "Workbench") })
        {
            Localization.instance.AddWord("piece_" + station, english);
            Make(station, true).AddComponent<CraftingStation>().m_name = "$piece_" + station;
        }

        var F = Character.Faction.AnimalsVeg;
        Creature("Boar", "Boar", F, 10f, false, new Vector3(0.7f, 1f, 1.4f), "TrophyBoar", new[] { "RawMeat", "LeatherScraps" });
        Creature("Deer", "Deer", F, 10f, true, new Vector3(0.6f, 1.6f, 1.5f), "TrophyDeer", new[] { "DeerHide" });
        Creature("Neck", "Neck", F, 5f, false, new Vector3(0.5f, 0.8f, 0.9f), "TrophyNeck", new[] { "NeckTail" });
        Creature("Hen", "Hen", F, 10f, true, new Vector3(0.3f, 0.5f, 0.4f), null, new[] { "Feathers" });
        Creature("Greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f, false, new Vector3(0.6f, 1.8f, 0.6f), "TrophyGreydwarf", new[] { "Resin" }, humanoid: true);
        Creature("Skeleton", "Skeleton", Character.Faction.Undead, 40f, false, new Vector3(0.6f, 1.9f, 0.6f), "TrophySkeleton", new[] { "BoneFragments" }, humanoid: true);
        Creature("Troll", "Troll", Character.Faction.ForestMonsters, 600f, false, new Vector3(1.8f, 4.5f, 1.8f), "TrophyTroll", new[] { "TrollHide" });
        Creature("Deathsquito", "Deathsquito", Character.Faction.PlainsMonsters, 10f, false, new Vector3(0.4f, 0.5f, 0.6f), "TrophyDeathquito", new string[0],
            tweak: (go, ch) => ch.m_flying = true);
        Creature("Serpent", "Serpent", Character.Faction.SeaMonsters, 800f, false, new Vector3(1.2f, 1.5f, 6f), "TrophySerpent", new[] { "SerpentMeat" },
            tweak: (go, ch) => go.GetComponent<MonsterAI>().m_avoidLand = true);
        Creature("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, false, new Vector3(1.5f, 3f, 3f), "TrophyEikthyr", new[] { "HardAntler" },
            tweak: (go, ch) => { ch.m_boss = true; ch.m_defeatSetGlobalKey = "defeated_eikthyr"; });

        var player = Make("Player", true);
        var p = player.AddComponent<Player>();
        Localization.instance.AddWord("player", "Viking");
        p.m_name = "$player";
        p.m_faction = Character.Faction.Players;
        p.m_health = 25f;
        p.m_hitEffects = Fx("vfx_HitSparks");
        var pcap = player.AddComponent<CapsuleCollider>();
        pcap.height = 1.8f; pcap.radius = 0.4f; pcap.center = new Vector3(0f, 0.9f, 0f);
        Visual(player, "Player", new Vector3(0.6f, 1.8f, 0.4f), true, new Color(0.8f, 0.6f, 0.5f));

        var spawns = Make("_SpawnSystemList", false).AddComponent<SpawnSystemList>();
        foreach (var (creature, biome) in new[] {
            ("Boar", Heightmap.Biome.Meadows), ("Deer", Heightmap.Biome.Meadows), ("Neck", Heightmap.Biome.Meadows | Heightmap.Biome.Swamp),
            ("Hen", Heightmap.Biome.Meadows), ("Greydwarf", Heightmap.Biome.BlackForest), ("Skeleton", Heightmap.Biome.BlackForest),
            ("Troll", Heightmap.Biome.BlackForest), ("Deathsquito", Heightmap.Biome.Plains), ("Serpent", Heightmap.Biome.Ocean) })
            spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_name = creature, m_prefab = Get(creature), m_biome = biome });
    }
}
