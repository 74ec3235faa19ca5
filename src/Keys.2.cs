using System.Collections.Generic;
using System.Linq;

namespace ChaosPolymorph
{
    /// <summary>All persistent ZDO keys used by the mod, precomputed once.</summary>
    internal static class Keys
    {
        /// <summary>
        /// Stable hashes are the same on every client, so these keys match between peers and across
        /// saves.
        /// </summary>
        public static readonly int Snapshot = "ChaosPolymorph_Snapshot".GetStableHashCode();
        public static readonly int Expire = "ChaosPolymorph_Expire".GetStableHashCode();
        public static readonly int PendingHealth = "ChaosPolymorph_PendingHealth".GetStableHashCode();
        public static readonly int AggroUser = "ChaosPolymorph_AggroUser".GetStableHashCode();
        public static readonly int AggroId = "ChaosPolymorph_AggroId".GetStableHashCode();
        public static readonly int AggroPending = "ChaosPolymorph_AggroPending".GetStableHashCode();
        public static readonly int OrigHealth = "ChaosPolymorph_OrigHealth".GetStableHashCode();
        public static readonly int OrigMax = "ChaosPolymorph_OrigMax".GetStableHashCode();
        public static readonly int EntryHealth = "ChaosPolymorph_EntryHealth".GetStableHashCode();
        public static readonly int PendingHealthAbs = "ChaosPolymorph_PendingHealthAbs".GetStableHashCode();
        public static readonly int PendingMaxHealth = "ChaosPolymorph_PendingMaxHealth".GetStableHashCode();
        public static readonly int Invulnerable = "ChaosPolymorph_Invulnerable".GetStableHashCode();
        /// <summary>
        /// Vanilla key names, hashed the same way so the mod reads the game's own values.
        /// </summary>
        public static readonly int Tamed = "tamed".GetStableHashCode();
        public static readonly int PanicCenter = "ChaosPolymorph_PanicCenter".GetStableHashCode();
        public static readonly int Health = "health".GetStableHashCode();

        /// <summary>
        /// Mod bookkeeping and current health are left out of snapshots, so restoring a form never
        /// brings back stale timers, aggro or health.
        /// </summary>
        private static readonly HashSet<int> NotSnapshotted = new HashSet<int>
        {
            Snapshot, Expire, PendingHealth, AggroUser, AggroId, AggroPending, Health,
            OrigHealth, OrigMax, EntryHealth, PendingHealthAbs, PendingMaxHealth, Invulnerable,
            PanicCenter
        };

        public static bool SkipInSnapshot(int hash)
        {
            return NotSnapshotted.Contains(hash);
        }

        /// <summary>
        /// Visual equipment keys for humanoid creatures, hashed once; order does not matter for
        /// lookups.
        /// </summary>
        public static readonly int[] Equipment = new[]
        {
            "RightItem", "LeftItem", "ChestItem", "LegItem", "HelmetItem", "ShoulderItem",
            "UtilityItem", "TrinketItem", "LeftBackItem", "RightBackItem", "BeardItem", "HairItem",
            "LeftItemVariant", "ShoulderItemVariant", "LeftBackItemVariant",
            "RightItemQuality", "LeftItemQuality", "ShoulderItemQuality", "LeftBackItemQuality",
            "RightBackItemQuality", "ModelIndex",
        }.Select(s => s.GetStableHashCode()).ToArray();
    }
}
