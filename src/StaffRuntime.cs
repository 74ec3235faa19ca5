using UnityEngine;
namespace ChaosPolymorph;
internal static class StaffRuntime
{
    private static float _lastCast = -9999f;
    public static bool IsStaff(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && item.m_shared.m_name == Plugin.StaffToken;
    }
    // the stats are applied per swing, so a config change reaches
    // a staff already in the player's hands.
    public static void ApplyItemStats(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_damages = new HitData.DamageTypes { m_blunt = Mathf.Max(0f, Cfg.ImpactDamage.Value) };
        shared.m_damagesPerLevel = default(HitData.DamageTypes);
        // a positive Velocity overrides the stock cast speed
        if (Cfg.Velocity.Value > 0f)
        {
            shared.m_attack.m_projectileVel = Cfg.Velocity.Value;
            shared.m_attack.m_projectileVelMin = Cfg.Velocity.Value;
        }
    }
    public static float EitrCost(Player p)
    {
        if (Cfg.EitrMode.Value == EitrCostMode.Flat)
            return Mathf.Max(0f, Cfg.EitrFlat.Value);
        return Mathf.Max(Cfg.EitrMinimum.Value, p.GetMaxEitr() * Cfg.EitrPercentOfMax.Value);
    }
    // runs before every swing.
    // false = refuse the swing (cooldown)
    public static bool BeforeAttack(Player p, ItemDrop.ItemData weapon)
    {
        // the hen wand skips the shared cooldown.
        float cooldown = HenStaff.NoCooldown ? 0f : Cfg.CooldownSeconds.Value;
        if (cooldown > 0f && Time.time - _lastCast < cooldown)
        {
            if (Cfg.ShowMessages.Value)
                p.Message(MessageHud.MessageType.TopLeft, string.Format("The chaos is still settling ({0:0.0}s)", cooldown - (Time.time - _lastCast)));
            return false;
        }
        ApplyItemStats(weapon.m_shared);
        weapon.m_shared.m_attack.m_attackEitr = EitrCost(p);
        weapon.m_shared.m_attack.m_projectiles = 1;
        weapon.m_shared.m_attack.m_projectileBursts = 1;
        return true;
    }
    public static void AfterAttackStarted()
    {
        _lastCast = Time.time;
    }
}
