/*
 * Harmony field references into the game's private fields that several files read: a Character's
 * network view and last hit, and the ZNetScene's map from each ZDO to its instance.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ChaosPolymorph
{
    internal static class Access
    {
        public static readonly AccessTools.FieldRef<Character, ZNetView> NView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        public static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        public static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    }
}
