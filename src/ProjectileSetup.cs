using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    // Configures the thrown orb's cloned prefab:
    //   - removes its stock spawn-on-hit objects (fixed and random),
    //   - applies the configured blast radius, bounces, gravity and fuse.
    internal static class ProjectileSetup
    {
        // Configures the cloned projectile prefab. Every field read/write here goes
        // through reflection so a Valheim version that renamed one degrades to a
        // log line instead of crashing the game.
        public static void ConfigurePrefab(GameObject prefab)
        {
            var p = prefab.GetComponent<Projectile>();
            if (p == null) { Plugin.Log.LogError("Cloned projectile has no Projectile component."); return; }

            // Added only once, so configuring the same prefab twice does not attach a second fuse.
            if (prefab.GetComponent<ChaosProjectile>() == null)
                prefab.AddComponent<ChaosProjectile>();

            // --- unwanted behaviour -------------------------------------------------

            if (Get(p, "m_spawnOnHit") is GameObject wall)
                Plugin.Log.LogInfo($"Removed spawn-on-hit '{wall.name}' from polymorph orb.");
            // Both fields are cleared whether or not a wall was found, so nothing spawns on hit or
            // on expiry.
            Set(p, "m_spawnOnHit", null);
            Set(p, "m_spawnOnTtl", false);

            if (Get(p, "m_randomSpawnOnHit") is System.Collections.Generic.List<GameObject> rnd && rnd.Count > 0)
            {
                Plugin.Log.LogInfo($"Removed {rnd.Count} random spawn-on-hit objects from polymorph orb.");
                // The list is cleared in place on the prefab, so every orb cloned from it carries
                // none.
                rnd.Clear();
            }

            ApplyRuntime(p);
            if (Cfg.Verbose.Value) DumpFields(prefab, "Chaos Polymorph orb (configured)");
        }

        public static void ApplyRuntime(Projectile p)
        {
            // The radius is floored at 0.5, so a zero or negative setting still gives a small
            // blast rather than none.
            p.m_aoe = Mathf.Max(0.5f, Cfg.BlastRadius.Value);

            // Zero or fewer bounces turns bouncing off entirely, and the bounce settings below are
            // then left at the prefab's own values.
            bool bounce = Cfg.MaxBounces.Value > 0;
            Set(p, "m_bounce", bounce);
            if (bounce)
            {
                Set(p, "m_bounceOnWater", false);
                Set(p, "m_maxBounces", Cfg.MaxBounces.Value);
                // Bounce power is clamped to 0..1, so a bounce never gains speed.
                Set(p, "m_bouncePower", Mathf.Clamp01(Cfg.BouncePower.Value));
                Set(p, "m_bounceRoughness", 0.2f);
                Set(p, "m_minBounceVel", 1f);
            }

            // A zero or negative gravity setting keeps the prefab's stock gravity.
            if (Cfg.Gravity.Value > 0f) Set(p, "m_gravity", Cfg.Gravity.Value);

            // TTL backstop only: the fuse normally detonates the orb first.
            if (Cfg.FuseSeconds.Value > 0f)
                Set(p, "m_ttl", Cfg.FuseSeconds.Value + 1f);
        }

        // --- reflection helpers -------------------------------------------------

        static object Get(object o, string field)
            => AccessTools.Field(o.GetType(), field)?.GetValue(o);

        static void Set(object o, string field, object value)
        {
            var f = AccessTools.Field(o.GetType(), field);
            if (f == null) { Plugin.Log.LogDebug($"Projectile field {field} not present in this Valheim version; skipped."); return; }
            // A null value is stored as is; a value of another type is converted, so a bool or int
            // config value can land in a field of a related numeric type. A failed conversion only
            // logs a warning.
            try { f.SetValue(o, value == null || f.FieldType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, f.FieldType)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't set {field}: {e.Message}"); }
        }

        // --- diagnostics --------------------------------------------------------

        // Logs every "m_" field of simple or Unity object type with its value.
        public static void DumpFields(GameObject prefab, string label)
        {
            var p = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (p == null) return;
            var sb = new StringBuilder(label + $" '{prefab.name}':\n");
            foreach (var f in typeof(Projectile).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.Name.StartsWith("m_")) continue;
                var t = f.FieldType;
                if (!(t.IsPrimitive || t.IsEnum || t == typeof(string)
                    || typeof(UnityEngine.Object).IsAssignableFrom(t))) continue;
                var v = f.GetValue(p);
                sb.AppendLine($"  {f.Name} = {(v is UnityEngine.Object u ? (u ? u.name : "null") : v)}");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }

    // Detonates the orb when its fuse runs out and destroys it right after.
    // Only the owner's game instance acts, so other clients don't each fire
    // the burst again.
    public class ChaosProjectile : MonoBehaviour
    {
        static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        static readonly FieldInfo WeaponField = AccessTools.Field(typeof(Projectile), "m_weapon");

        Projectile _projectile;
        ZNetView _nview;
        float _born;
        bool _detonated;

        void Awake()
        {
            _projectile = GetComponent<Projectile>();
            _nview = GetComponent<ZNetView>();
            _born = Time.time;
        }

        void FixedUpdate()
        {
            // Only the owning instance runs the fuse, and only once.
            if (_detonated || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            float fuse = Cfg.FuseSeconds.Value;
            // Without a fuse, the orb bursts when its remaining lifetime drops within two physics
            // steps, just before expiry would remove it.
            bool due = fuse > 0f ? Time.time - _born >= fuse : _projectile.m_ttl <= Time.fixedDeltaTime * 2f;
            if (!due) return;

            var pos = transform.position;
            Detonate(pos);
            // The orb vanishes with the blast.
            _projectile.m_hitEffects.Create(pos, Quaternion.identity);
            // Destroying through the scene removes the networked object for all clients.
            ZNetScene.instance.Destroy(gameObject);
        }

        public void Detonate(Vector3 pos, Character directHit = null)
        {
            // Set before the owner check, so a second call never bursts again even on a client
            // that did nothing.
            if (_detonated) return;
            _detonated = true;

            var owner = OwnerField?.GetValue(_projectile) as Player;
            if (owner == null || owner != Player.m_localPlayer) return; // other clients wait for the RPCs

            var weapon = WeaponField?.GetValue(_projectile) as ItemDrop.ItemData;
            // An orb with no weapon recorded counts as quality 1.
            float duration = Cfg.DurationForQuality(weapon?.m_quality ?? 1);
            Caster.Blast(owner, pos, duration, directHit);
        }
    }
}
