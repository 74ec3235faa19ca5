/*
 * Keeps creatures of a disguised player's family from targeting that player. It post-processes two
 * BaseAI methods and clears targets the AI has already stored. All three paths ask
 * Disguise.IsFriend, which reads the Active map that Disguise keeps on every peer. Each one
 * returns at once when nobody is disguised.
 */
using HarmonyLib;

namespace ChaosPolymorph;

/// <summary>Reflection into the AI internals the disguise's target-dropping needs.</summary>
internal static class DisguiseAI
{
    /// <summary>
    /// Harmony field refs into private AI state: the AI's own character and the target fields of
    /// monster and animal AIs.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<MonsterAI, Character> MonsterTarget =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget =
        AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");

    public static Character Self(BaseAI ai) => AiCharacter(ai);

    /// <summary>A disguised player is no enemy of its own kind: if this AI was already targeting them, stop.</summary>
    public static void DropFriendlyTarget(BaseAI ai)
    {
        // Nothing to do while nobody is disguised.
        if (Disguise.Active.Count == 0)
            return;
        if (ai is MonsterAI mai)
        {
            // Only a Player target of the same family is cleared; other targets are kept.
            if (MonsterTarget(mai) is Player pl && Disguise.IsFriend(pl, AiCharacter(ai)))
                MonsterTarget(mai) = null;
        }
        else if (ai is AnimalAI aai)
        {
            if (AnimalTarget(aai) is Player pl && Disguise.IsFriend(pl, AiCharacter(ai)))
                AnimalTarget(aai) = null;
        }
    }
}

// While a player wears a disguise, creatures of the same family don't count them as an enemy.
[HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
internal static class BaseAI_IsEnemy_Patch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only ever turns an enemy verdict into a friendly one, never the reverse.
        if (!__result || Disguise.Active.Count == 0)
            return;
        // Both orders are tried, because either argument may be the disguised player.
        if (Disguise.IsFriend(a, b) || Disguise.IsFriend(b, a))
            __result = false;
    }
}

[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
internal static class BaseAI_FindEnemy_Patch
{
    // Also drops a disguised player picked by FindEnemy, for the same family.
    private static void Postfix(BaseAI __instance, ref Character __result)
    {
        // Only a Player result is examined, and nothing changes while nobody is disguised.
        if (__result is Player && Disguise.Active.Count > 0
            && Disguise.IsFriend(__result, DisguiseAI.Self(__instance)))
            __result = null;
    }
}
