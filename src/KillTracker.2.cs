/*
 * Keeps, per player, the set of creature prefab names that player has killed, stored as one
 * sorted, comma-joined string under DataKey in the player's custom data. CreditKill runs where the
 * creature dies and routes an RPC to the peer that owns the killer's ZDO. There, HandleRecordKill
 * adds the name to the local player. GetPool widens the set with known trophies when the config
 * allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class KillTracker
    {
        public const string RPC_RecordKill = "ChaosPolymorph_RecordKill";
        private const string DataKey = "ChaosPolymorph_Kills";

        public static HashSet<string> GetKills(Player p)
        {
            // The set is case-insensitive, so "Boar,boar" loads as one entry, and Add("boar")
            // after "Boar" returns false.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (p != null && p.m_customData.TryGetValue(DataKey, out var raw) && !string.IsNullOrEmpty(raw))
                foreach (var x in raw.Split(','))
                    if (x.Length > 0) set.Add(x);
            return set;
        }

        /// <summary>
        /// Sorting makes the stored text independent of the set's order: {Deer, Boar} is saved as
        /// "Boar,Deer".
        /// </summary>
        private static void Save(Player p, HashSet<string> set)
            => p.m_customData[DataKey] = string.Join(",", set.OrderBy(x => x));

        public static bool Add(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return false;
            var set = GetKills(p);
            if (!set.Add(prefab)) return false;
            Save(p, set);
            return true;
        }

        public static bool Remove(Player p, string prefab)
        {
            var set = GetKills(p);
            // "all" reports success if anything was recorded, then empties the set; the result is
            // saved either way.
            bool ok = prefab == "all" ? set.Count > 0 : set.Remove(prefab);
            if (prefab == "all") set.Clear();
            Save(p, set);
            return ok;
        }

        // effective pool = recorded kills, optionally + trophies the player holds
        public static HashSet<string> GetPool(Player p)
        {
            var set = GetKills(p);
            if (Cfg.KnownTrophiesCountAsKills.Value && p != null)
                foreach (var c in CreatureCatalog.All)
                    if (c.TrophyToken != null && p.IsMaterialKnown(c.TrophyToken)) set.Add(c.Name);
            return set;
        }

        // runs on the killer's client: records the kill in the local player's data.
        public static void HandleRecordKill(long sender, string prefab)
        {
            var local = Player.m_localPlayer;
            if (local == null) return;
            // Unknown names are ignored, and the message shows only for a newly added,
            // form-eligible creature.
            if (CreatureCatalog.Get(prefab) == null) return;                            // not one of ours
            if (!Add(local, prefab)) return;                                            // already known
            if (Cfg.ShowMessages.Value && CreatureCatalog.Get(prefab).FormEligible)
                local.Message(MessageHud.MessageType.TopLeft, "Chaos learns a new shape: " + prefab);
        }

        // called where the creature dies
        public static void CreditKill(Character dead, string creditPrefab)
        {
            var player = Access.LastHit(dead)?.GetAttacker() as Player;
            if (player == null) return;
            var nv = Access.NView(player);
            if (nv == null || !nv.IsValid()) return;
            // The RPC is routed to whichever peer owns the killer's ZDO. Kills by non-players, or
            // by players without a valid view, are not credited.
            long owner = nv.GetZDO().GetOwner();
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RPC_RecordKill, creditPrefab);
        }
    }
}
