/*
 * Names the ZDO fields the polymorph reads and writes as stable string hashes, so every peer
 * computes the same integer key. NotSnapshotted holds the polymorph's own bookkeeping plus health,
 * and SkipInSnapshot reports those so a snapshot of a creature's ZDO leaves them out. Equipment
 * lists the gear and appearance keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChaosPolymorph
{
    // ZDO keys used by the polymorph.
    internal static class Keys
    {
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
        /// Unlike the others, these two are unprefixed, so they address the field other code reads
        /// under the plain string.
        /// </summary>
        public static readonly int Tamed = "tamed".GetStableHashCode();
        public static readonly int PanicCenter = "ChaosPolymorph_PanicCenter".GetStableHashCode();
        public static readonly int Health = "health".GetStableHashCode();

        /// <summary>
        /// Tamed is not in this set, so it is kept in snapshots; the HashSet gives constant-time
        /// lookups.
        /// </summary>
        static readonly HashSet<int> NotSnapshotted = new HashSet<int>
        {
            Snapshot, Expire, PendingHealth, AggroUser, AggroId, AggroPending,
            Health, OrigHealth, OrigMax, EntryHealth, PendingHealthAbs, PendingMaxHealth,
            Invulnerable, PanicCenter
        };

        // Equipment and appearance keys.
        public static readonly int[] Equipment = new[]
        {
            "RightItem", "LeftItem", "ChestItem", "LegItem", "HelmetItem", "ShoulderItem",
            "UtilityItem", "TrinketItem", "LeftBackItem", "RightBackItem", "BeardItem", "HairItem",
            "LeftItemVariant", "ShoulderItemVariant", "LeftBackItemVariant",
            "RightItemQuality", "LeftItemQuality", "ShoulderItemQuality", "LeftBackItemQuality",
            "RightBackItemQuality", "ModelIndex"
        }.Select(s => s.GetStableHashCode()).ToArray();

        /// <summary>
        /// Example: SkipInSnapshot(Keys.Expire) is true and SkipInSnapshot(Keys.Tamed) is false.
        /// </summary>
        public static bool SkipInSnapshot(int hash) => NotSnapshotted.Contains(hash);
    }
}
