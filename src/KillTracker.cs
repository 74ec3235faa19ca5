/*
 * Keeps each player's set of killed creature prefab names as one sorted, comma-joined string in
 * Player.m_customData, read back as a case-insensitive set. CreditKill runs where the dead
 * Character's last hit is known. It finds the attacking Player and sends a routed RPC with the
 * prefab to the owner of that player's ZDO. HandleRecordKill then adds the prefab to the local
 * player's set there. GetPool combines recorded kills with creatures whose trophy is known, when
 * that option is on.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>The form pool: creatures you've actually killed, per player (player custom data).</summary>
    internal static class KillTracker
    {
        public const string RPC_RecordKill = "ChaosPolymorph_RecordKill";
        private const string DataKey = "ChaosPolymorph_Kills";

        //              ═══ read ═══

        public static HashSet<string> GetKills(Player p)
        {
            // Case-insensitive, so "Boar" and "boar" are one entry and Add will not store a
            // case-only duplicate.
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (p != null && p.m_customData.TryGetValue(DataKey, out var raw) && !string.IsNullOrEmpty(raw))
                foreach (var n in raw.Split(',')) if (n.Length > 0) set.Add(n);
            return set;
        }

        private static void Save(Player p, HashSet<string> set)
            => p.m_customData[DataKey] = string.Join(",", set.OrderBy(x => x));

        //              ═══ write ═══

        public static bool Add(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return false;
            var set = GetKills(p);
            // False means nothing changed and nothing was written.
            if (!set.Add(prefab)) return false;          // already known
            Save(p, set);
            return true;
        }

        public static bool Remove(Player p, string prefab)
        {
            var set = GetKills(p);
            // "all" reports whether anything was there and then empties the set. With {Boar, Deer}
            // it returns true and saves an empty string.
            bool removed = prefab == "all" ? set.Count > 0 : set.Remove(prefab);
            if (prefab == "all") set.Clear();
            Save(p, set);
            return removed;
        }

        //              ═══ the pool (prefab ids) ═══

        /// <summary>
        /// The selectable pool — prefab ids. Recorded kills, plus — when enabled — every creature
        /// whose trophy the player already knows. See KnownTrophiesCountAsKills.
        /// </summary>
        public static HashSet<string> GetPool(Player p)
        {
            var set = GetKills(p);
            // Known trophies add the catalog name to this fresh set only; the additions are never
            // saved as kills.
            if (Cfg.KnownTrophiesCountAsKills.Value && p != null)
                foreach (var info in CreatureCatalog.All)
                    if (info.TrophyToken != null && p.IsMaterialKnown(info.TrophyToken))
                        set.Add(info.Name);
            return set;
        }

        //              ═══ the RPC (on the killer's client) ═══

        public static void HandleRecordKill(long sender, string prefab)
        {
            // routed to the owner of the killer's ZDO, so the local player is the killer
            var p = Player.m_localPlayer;
            // Prefabs missing from CreatureCatalog are ignored.
            if (p == null || CreatureCatalog.Get(prefab) == null) return;
            // The message shows only for newly added, FormEligible creatures; ineligible ones are
            // still recorded, silently.
            if (Add(p, prefab) && Cfg.ShowMessages.Value && CreatureCatalog.Get(prefab).FormEligible)
                p.Message(MessageHud.MessageType.TopLeft, "Chaos learns a new shape: " + prefab, 0, null);
        }

        /// <summary>
        /// Sends the kill to the client that owns the killing player, if the last hit came from a player.
        /// </summary>
        public static void CreditKill(Character dead, string creditPrefab)
        {
            // No last hit, or an attacker that is not a Player, means no one is credited.
            var hit = Access.LastHit(dead);
            if (hit == null) return;
            var killer = hit.GetAttacker() as Player;
            if (killer == null) return;
            var nv = Access.NView(killer);
            if (nv == null || !nv.IsValid()) return;
            long owner = nv.GetZDO().GetOwner();
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RPC_RecordKill, creditPrefab);
        }
    }
}
