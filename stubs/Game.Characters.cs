// Stand-in for the game's characters, creature AI, the player, and the world's start (global
// namespace). Health lives in the character's ZDO; damage goes Damage -> RPC_Damage ->
// ApplyDamage -> CheckDeath -> OnDeath. The owner runs each creature's AI every FixedUpdate; no
// creature attacks by itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

public class SpawnSystem
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class Localization
{
    public static Localization instance = new Localization();
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    internal void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token with its English text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? "" : System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public class Tameable : MonoBehaviour { public bool m_startsTamed; }
public class Growup : MonoBehaviour { }
public class CharacterTimedDestruction : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
            if (d.m_prefab != null && UnityEngine.Random.value <= d.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        return list;
    }

    /// <summary>The drops fall where the creature died.</summary>
    internal void OnDeath()
    {
        foreach (var kv in GenerateDropList())
        {
            var go = Instantiate(kv.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            go.GetComponent<ItemDrop>().m_itemData.m_stack = kv.Value;
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    [NonSerialized] GameObject m_rightItemInstance;

    /// <summary>The item's "attach" model goes into the right hand.</summary>
    internal void SetRightItem(ItemDrop.ItemData item)
    {
        if (m_rightItemInstance != null) DestroyImmediate(m_rightItemInstance);
        m_rightItemInstance = null;
        GameObject prefab = item?.m_dropPrefab;
        if (prefab == null || m_rightHand == null) return;
        Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
        m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand, false);
    }

    internal GameObject RightItemInstance => m_rightItemInstance;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    internal static readonly List<Character> s_characters = new List<Character>();
    internal static readonly int s_health = "health".GetStableHashCode();
    internal static readonly int s_maxHealth = "max_health".GetStableHashCode();
    internal static readonly int s_tamed = "tamed".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;
    public float m_health = 10f;
    public string m_defeatSetGlobalKey = "";
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    [SerializeField] bool m_tamed;
    [NonSerialized] ZNetView m_nview;
    [NonSerialized] GameObject m_visual;
    [NonSerialized] Animator m_animator;
    [NonSerialized] BaseAI m_baseAI;
    [NonSerialized] HitData m_lastHit;
    [NonSerialized] internal bool m_aiCannotTargetOthers;
    [NonSerialized] bool m_dead;
    [NonSerialized] SEMan m_seman;

    void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_visual = transform.Find("Visual")?.gameObject;
        m_animator = m_visual != null ? m_visual.GetComponentInChildren<Animator>(true) : null;
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan();
        Setup();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (!m_nview.IsOwner()) return;
        // Each body starts with its own max health and keeps the health its ZDO already holds.
        float health = m_nview.GetZDO().GetFloat(s_health, -1f);
        SetMaxHealth(m_health);
        if (health < 0f) SetHealth(m_health);
    }

    internal virtual void Setup() { }

    void OnDestroy() => s_characters.Remove(this);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c);
    }

    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_tamed, m_tamed) : m_tamed;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealth, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_health, GetMaxHealth()) : m_health;

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void SetHealth(float health) => m_nview.GetZDO().Set(s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity);
        m_baseAI?.OnDamaged(damage, hit.GetAttacker());
        CheckDeath();
    }

    void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        if (this is Player p) { p.Message(MessageHud.MessageType.Center, "You died"); return; }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    [NonSerialized] VisEquipment m_visEquipment;
    [NonSerialized] internal readonly Inventory m_inventory = new Inventory();
    [NonSerialized] ItemDrop.ItemData m_rightItem;

    internal override void Setup() => m_visEquipment = GetComponent<VisEquipment>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsWeapon()) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        m_visEquipment?.SetRightItem(item);
        return true;
    }

    /// <summary>A left click: the weapon's attack starts, and its trigger follows.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        var attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        attack.OnAttackTrigger();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_eitrRegen = 2f;
    [NonSerialized] readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] float m_eitr = 100f;
    [NonSerialized] float m_queuedAttackTimer;

    internal override void Setup()
    {
        base.Setup();
        m_inventory.m_onAdded = item => m_knownMaterial.Add(item.m_shared.m_name);
    }

    void OnDestroy()
    {
        s_characters.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    void FixedUpdate()
    {
        m_queuedAttackTimer = Math.Max(0f, m_queuedAttackTimer - Time.fixedDeltaTime);
        if (!IsDead()) m_eitr = Math.Min(GetMaxEitr(), m_eitr + m_eitrRegen * GetSEMan().EitrRegenMultiplier() * Time.fixedDeltaTime);
    }

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public float GetMaxEitr() => 100f;
    public float GetEitr() => m_eitr;
    public void UseEitr(float amount) => m_eitr = Math.Max(0f, m_eitr - amount);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        GameHost.Print(type.ToString(), Localization.instance.Localize(msg));
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public float m_viewRange = 30f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    [NonSerialized] protected Character m_character;
    [NonSerialized] ZNetView m_nview;
    [NonSerialized] internal bool m_alerted;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_character != null && !m_character.IsDead())
            UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    internal virtual Character Target => null;

    /// <summary>Enemies are the two sides: the players (with the tamed) against everyone else.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool pa = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool pb = b.m_faction == Character.Faction.Players || b.IsTamed();
        return pa != pb;
    }

    protected Character FindEnemy()
    {
        if (m_character.m_aiCannotTargetOthers) return null;
        Character best = null;
        float bestDist = m_viewRange;
        foreach (var c in Character.s_characters)
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist) { best = c; bestDist = d; }
        }
        return best;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        dir = dir.normalized;
        transform.position += dir * ((run ? m_runSpeed : m_walkSpeed) * Time.fixedDeltaTime);
        transform.rotation = Quaternion.FromToRotation(Vector3.forward, dir);
    }

    public void Alert()
    {
        if (m_alerted) return;
        m_alerted = true;
        m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    internal virtual void OnDamaged(float damage, Character attacker) => Alert();
}

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
    [NonSerialized] Character m_targetCreature;
    [NonSerialized] GameObject m_targetStatic;

    internal override Character Target => m_targetCreature;

    protected override bool UpdateAI(float dt)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_character.m_aiCannotTargetOthers)) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature == null) return true;
        Vector3 d = m_targetCreature.transform.position - transform.position;
        if (d.magnitude > 1.5f) MoveTowards(d, true);
        return true;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character && !m_character.m_aiCannotTargetOthers) m_targetCreature = attacker;
    }
}

public class AnimalAI : BaseAI
{
    [NonSerialized] Character m_target;

    internal override Character Target => m_target;

    protected override bool UpdateAI(float dt)
    {
        if (m_target != null && (m_target.IsDead() || m_character.m_aiCannotTargetOthers)) m_target = null;
        if (m_target == null) m_target = FindEnemy();
        if (m_target != null) MoveTowards(transform.position - m_target.transform.position, true);
        return true;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character && !m_character.m_aiCannotTargetOthers) m_target = attacker;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    [NonSerialized] ItemDrop.ItemData m_dragItem;
    [NonSerialized] Inventory m_dragInventory;
    [NonSerialized] int m_dragAmount;

    void Awake() => instance = this;

    internal void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on an inventory slot: with nothing held, it picks the item up; otherwise
    /// the held item is dropped there (a stack of the same kind takes it) and the drag ends.</summary>
    internal void OnSelectedItem(Inventory grid, ItemDrop.ItemData item, int mod)
    {
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, grid, item.m_stack);
            return;
        }
        if (item != null && item != m_dragItem && item.m_shared.m_name == m_dragItem.m_shared.m_name && item.m_shared.m_maxStackSize > 1)
        {
            int move = Math.Min(m_dragAmount, item.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += move;
            m_dragInventory.RemoveItem(m_dragItem, move);
        }
        SetupDragItem(null, null, 1);
    }
}

/// <summary>The world's game object: on start it opens the network and spawns the local player
/// at the origin, facing +z.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Start()
    {
        ZRoutedRpc.instance = new ZRoutedRpc();
        var go = Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
    }
}
