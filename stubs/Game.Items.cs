// Stand-in for the game's items, attacks, projectiles, effects, status effects, inventory and
// object database (global namespace). Plain behaviour, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotal() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotal();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>Removes an effect after its timeout.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    void Awake() => Destroy(gameObject, m_timeout);
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Projectile;
    public string m_attackAnimation = "";
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the eitr, or refuses when the attacker has too little.</summary>
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackEitr > 0f && character is Player p)
        {
            if (p.GetEitr() < m_attackEitr)
            {
                p.Message(MessageHud.MessageType.Center, "Not enough eitr");
                return false;
            }
            p.UseEitr(m_attackEitr);
        }
        return true;
    }

    /// <summary>The swing lands: what the attack spawns appears, and its projectiles leave from
    /// the chest, forward.</summary>
    internal void OnAttackTrigger()
    {
        Transform t = m_character.transform;
        if (m_spawnOnTrigger != null) UnityEngine.Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
        if (m_attackProjectile == null) return;
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages };
        hit.SetAttacker(m_character);
        Vector3 origin = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        for (int b = 0; b < m_projectileBursts; b++)
            for (int i = 0; i < m_projectiles; i++)
            {
                var go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, t.rotation);
                go.GetComponent<Projectile>()?.Setup(m_character, t.forward * m_projectileVel, 0f, hit.Clone(), m_weapon, null);
            }
    }
}

public class Projectile : MonoBehaviour
{
    public float m_aoe;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.2f;
    public bool m_bounce;
    public bool m_bounceOnWater;
    public int m_maxBounces = 99;
    public float m_bouncePower = 0.5f;
    public float m_bounceRoughness = 0.3f;
    public float m_minBounceVel = 0.2f;
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTtl;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    [NonSerialized] Character m_owner;
    [NonSerialized] ItemDrop.ItemData m_weapon;
    [NonSerialized] HitData m_damage;
    [NonSerialized] Vector3 m_vel;
    [NonSerialized] int m_bounceCount;
    [NonSerialized] bool m_didHit;
    [NonSerialized] bool m_didBounce;
    [NonSerialized] ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_weapon = item;
    }

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, to = from + m_vel * dt;
        var characters = Character.s_characters.ToList();
        for (int s = 1; s <= 4; s++)
        {
            Vector3 p = Vector3.Lerp(from, to, s / 4f);
            foreach (var c in characters)
            {
                if (c == m_owner || c.IsDead()) continue;
                var col = c.GetComponent<Collider>();
                if (col != null && col.enabled && Vector3.Distance(p, col.ClosestPoint(p)) <= m_rayRadius)
                {
                    transform.position = p;
                    OnHit(col, p, false, -m_vel.normalized);
                    return;
                }
            }
        }
        transform.position = to;
        if (to.y <= 0f)
        {
            transform.position = new Vector3(to.x, 0f, to.z);
            OnHit(null, transform.position, false, Vector3.up);
            if (m_didHit) return;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            if (m_spawnOnTtl && m_spawnOnHit != null) Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>A hit on a character, or on the ground when collider is null. The ground bounces
    /// the projectile while bounces are left.</summary>
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = false;
        m_didBounce = false;
        Character target = collider ? collider.GetComponentInParent<Character>() : null;
        if (target == null && m_bounce && m_bounceCount < m_maxBounces && m_vel.magnitude > m_minBounceVel)
        {
            m_vel = (m_vel - normal * (2f * Vector3.Dot(m_vel, normal))) * m_bouncePower;
            m_bounceCount++;
            m_didBounce = true;
            return;
        }
        m_didHit = true;
        if (m_damage != null && m_damage.GetTotalDamage() > 0f)
        {
            var victims = new List<Character>();
            if (m_aoe > 0f) Character.GetCharactersInRange(hitPoint, m_aoe, victims);
            else if (target != null) victims.Add(target);
            foreach (var v in victims)
            {
                if (v == m_owner) continue;
                var hit = m_damage.Clone();
                hit.m_point = hitPoint;
                v.Damage(hit);
            }
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        if (m_randomSpawnOnHit.Count > 0)
            Instantiate(m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)], hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        [NonSerialized] public bool m_equipped;

        /// <summary>A new item of the same kind: its own stack and custom data, the kind's shared data.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            c.m_equipped = false;
            return c;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Tool;

        /// <summary>The description, a blank line, then the stats.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            var loc = Localization.instance;
            var s = new System.Text.StringBuilder(loc.Localize(item.m_shared.m_description));
            s.Append("\n\n");
            s.Append("Quality: " + qualityLevel);
            if (item.m_shared.m_maxStackSize > 1) s.Append("\nStack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize);
            float dmg = item.m_shared.m_damages.GetTotal();
            if (dmg > 0f) s.Append("\nDamage: " + dmg.ToString("0.#"));
            if (item.m_shared.m_attack.m_attackEitr > 0f) s.Append("\nEitr: " + item.m_shared.m_attack.m_attackEitr.ToString("0.#"));
            return s.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    internal Action<ItemDrop.ItemData> m_onAdded;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory.ToList();
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItem(string name) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name || i.m_dropPrefab != null && i.m_dropPrefab.name == name);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = item.m_shared.m_maxStackSize > 1
            ? m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize) : null;
        if (stack != null) stack.m_stack += item.m_stack;
        else m_inventory.Add(item);
        m_onAdded?.Invoke(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public float m_eitrRegenMultiplier = 1f;
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var have = m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
        if (have != null) return have;
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (se == null) return null;
        var copy = UnityEngine.Object.Instantiate(se);
        copy.name = se.name;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) =>
        m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects.ToList();

    internal float EitrRegenMultiplier() =>
        m_statusEffects.OfType<SE_Stats>().Aggregate(1f, (m, s) => m * s.m_eitrRegenMultiplier);
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
    public Recipe GetRecipe(string itemPrefab) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == itemPrefab);
}
