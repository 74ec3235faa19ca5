/*
 * Registers the Masquerade staff item and runs the disguise's life cycle. BeforeAttack gates a
 * cast, Begin puts the disguise on through the player's Disguise component, and End takes it off
 * and alerts nearby creatures of the family that was worn. The slotted form lives in each staff
 * item's custom data, and PublishEquippedForm copies it onto the owner's player ZDO so other peers
 * can read it. One shared toggle time, _lastToggle, sets a cooldown across both casts and endings.
 * AttackBlockedUntil holds a lockout after EndByAttack. TrySlot changes a staff's form when a
 * trophy or a configured egg item is dragged onto it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph;

/// <summary>
/// The Masquerade staff. Cast, it puts on a disguise — a borrowed creature body —
/// that drains eitr every few seconds. Creatures of the same family don't treat the
/// wearer as an enemy (see <see cref="DisguiseAI"/>). Attacking ends it; an empty
/// eitr pool ends it.
///
/// The visual side is shared with the ember-form staff via
/// <see cref="HenStaff"/>/<see cref="HenModel"/>; the staff's look comes from
/// <see cref="StaffStyle"/>.
/// </summary>
internal static class MaskStaff
{
    public const string Prefab = "StaffMasquerade";
    public const string Token = "$item_staffmasquerade";

    // The form slotted into THIS staff instance. Falls back to the configured default.
    public const string ItemFormKey = "ChaosPolymorph_MaskForm";

    // The player's own shape: not a form the staff can disguise as.
    public const string VikingForm = "Player";

    // The equipped staff's form, published on the owner's player ZDO.
    public static readonly int PlayerFormKey = "ChaosPolymorph_MaskForm".GetStableHashCode();

    // This staff's burst colour.
    public static readonly Color Green = new(0.35f, 1f, 0.4f, 1f);

    /// <summary>
    /// Set by Register once the status effect is added. It stays null when the staff is disabled or
    /// its base staff is missing, and the Disguise owner methods then skip adding or removing the
    /// effect.
    /// </summary>
    public static StatusEffect SE;

    /// <summary>
    /// Starts far in the past, so the cooldown never holds back the first cast.
    /// </summary>
    private static float _lastToggle = -9999f;

    // Until this time, attacks are blocked after an attack ended the disguise.
    public static float AttackBlockedUntil = -9999f;

    /// <summary>
    /// Gives direct access to the player's private queued-attack timer, which EndByAttack zeroes.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");

    /// <summary>
    /// An attack ends the masquerade. Also blocks attacks for a short lockout and
    /// clears any queued attack, so it doesn't fire the moment the disguise comes off.
    /// </summary>
    public static void EndByAttack(Player p)
    {
        End(p, "You shake off the disguise.");
        // A negative lockout setting becomes zero, which means no lockout at all.
        AttackBlockedUntil = Time.time + Mathf.Max(0f, Cfg.MaskAttackLockout.Value);
        // Any failure writing the timer is swallowed, because the disguise has already ended
        // either way.
        try { QueuedAttack(p) = 0f; }
        catch { }
    }

    public static bool IsStaff(ItemDrop.ItemData item) =>
        item != null && item.m_shared != null && item.m_shared.m_name == Token;

    public static string FormOf(ItemDrop.ItemData item)
    {
        // A missing, null or empty entry falls back to the configured default, so a fresh staff
        // disguises as that form.
        if (item?.m_customData != null && item.m_customData.TryGetValue(ItemFormKey, out string form)
            && !string.IsNullOrEmpty(form))
            return form;
        return Cfg.MaskDefaultForm.Value;
    }

    public static void Register()
    {
        // With the staff disabled, nothing is registered and SE stays null.
        if (!Cfg.MaskEnabled.Value)
            return;
        string baseStaff = Cfg.MaskBaseStaff.Value;
        var basePrefab = PrefabManager.Instance.GetPrefab(baseStaff);
        // The clone needs a base prefab that is an item. Otherwise a warning is logged and nothing
        // is registered.
        if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
        {
            Plugin.Log.LogWarning($"Masquerade staff: base staff '{baseStaff}' not found; staff not registered.");
            return;
        }

        // The status shown while the disguise is on; it stops eitr regeneration.
        var stats = ScriptableObject.CreateInstance<SE_Stats>();
        stats.name = "SE_ChaosPolymorph_Masquerade";
        stats.m_name = "$se_chaospoly_masquerade";
        stats.m_tooltip = "$se_chaospoly_masquerade_tooltip";
        stats.m_ttl = 0f;
        stats.m_eitrRegenMultiplier = 0f;
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(stats, false));
        // SE must be set before HenModel.Apply below, because its callback writes the sprite into
        // SE's icon.
        SE = stats;

        var cfg = new Jotunn.Configs.ItemConfig
        {
            Name = Token,
            Description = "$item_staffmasquerade_description",
            CraftingStation = Cfg.MaskCraftingStation.Value,
            MinStationLevel = Cfg.MaskStationLevel.Value,
            Requirements = Cfg.ParseRequirements(Cfg.MaskRecipe.Value),
        };
        var item = new Jotunn.Entities.CustomItem(Prefab, baseStaff, cfg);
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Kept at 1 or more, whatever the config says.
        shared.m_maxQuality = Mathf.Max(1, Cfg.MaskMaxQuality.Value);

        // No hit damage.
        shared.m_damages = default;
        shared.m_damagesPerLevel = default;

        HenStaff.MakeQuietCast(shared, Cfg.MaskCastFrom.Value, baseStaff, "Masquerade staff");

        // If this fails, the item keeps the cloned base staff's look and is still added below.
        try
        {
            HenModel.Apply(item.ItemPrefab, shared, StaffStyle.Mask,
                sprite => { if (SE != null) SE.m_icon = sprite; });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Masquerade topper failed, using the plain base staff look: {e}");
        }

        ItemManager.Instance.AddItem(item);
        Plugin.Log.LogInfo($"Registered {Prefab} (cloned from {baseStaff}).");
    }

    /// <summary>Seconds between eitr drain ticks: Cfg.MaskTickSeconds plus a falling per-level step for each quality above 1.</summary>
    public static float TickInterval(int quality)
    {
        // Quality is clamped to 1..100 before the loop. With, say, a 2s base, 1s per level,
        // falloff 0.5 and a 0.25s minimum, quality 3 adds 1 (i=1) and then 0.5 (i=2), for 3.5s in
        // all. No step falls below the minimum, so high levels keep adding at least that much.
        int q = Math.Max(1, Math.Min(quality, 100));
        float t = Cfg.MaskTickSeconds.Value;
        for (int i = 1; i < q; i++)
        {
            float step = Cfg.MaskTickPerLevel.Value * (float)Math.Pow(Cfg.MaskTickFalloff.Value, i - 1);
            t += Math.Max(Cfg.MaskMinTickPerLevel.Value, step);
        }
        // The result is never under 0.1s, even with zero or negative settings.
        return Mathf.Max(0.1f, t);
    }

    /// <summary>Gates the cast: respects the toggle cooldown and needs an eligible creature slotted.</summary>
    public static bool BeforeAttack(Player p, ItemDrop.ItemData weapon)
    {
        // The cooldown is measured from _lastToggle, which is refreshed both when a disguise
        // starts and when it ends.
        float cd = HenStaff.NoCooldown ? 0f : Cfg.MaskToggleCooldown.Value;
        if (Time.time - _lastToggle < cd)
            return false;

        string want = FormOf(weapon);
        // VikingForm is refused outright, because it is the player's own shape.
        if (want == VikingForm
            || !Eligibility.IsMaskFormEligible(want, out string why))
        {
            p.Message(MessageHud.MessageType.Center, "Slot a creature's trophy into the staff first.");
            return false;
        }

        // Flat eitr cost for the cast itself.
        weapon.m_shared.m_attack.m_attackEitr = Mathf.Max(0f, Cfg.MaskCastEitr.Value);
        return true;
    }

    /// <summary>
    /// Starts the toggle cooldown from the moment a cast begins.
    /// </summary>
    public static void AfterAttackStarted() => _lastToggle = Time.time;

    /// <summary>Puts the disguise on. <paramref name="weapon"/> supplies which form it wears and its quality.</summary>
    public static void Begin(Player p, ItemDrop.ItemData weapon)
    {
        // Without the creature catalog no form can be resolved, so nothing happens.
        if (!CreatureCatalog.EnsureBuilt())
            return;

        var d = p.GetComponent<Disguise>();
        // If the player is already disguised or has no Disguise component, a second cast does
        // nothing.
        if (d == null || !string.IsNullOrEmpty(Disguise.FormOf(p)))
            return;

        string form = FormOf(weapon);
        // Preset for the VikingForm case. There the eligibility check is short-circuited and never
        // sets why.
        string why = "the viking form";
        if (form == VikingForm
            || !Eligibility.IsMaskFormEligible(form, out why))
        {
            Caster.Debug($"masquerade: {form} not allowed ({why})");
            return;
        }
        // A null weapon counts as quality 1. BeginOwner writes the form to the ZDO, and each
        // peer's Disguise.Update then builds the body.
        d.BeginOwner(form, weapon?.m_quality ?? 1);
        _lastToggle = Time.time;
        if (Cfg.ShowMessages.Value)
            p.Message(MessageHud.MessageType.TopLeft,
                $"You are a {HenStaff.Pretty(form)}. Attack, or get hit, to change back.");
    }

    /// <summary>Takes the disguise off, optionally saying why.</summary>
    public static void End(Player p, string why)
    {
        var d = p != null ? p.GetComponent<Disguise>() : null;
        // There is nothing to end when the player isn't disguised, so repeated calls do nothing.
        if (d == null || string.IsNullOrEmpty(Disguise.FormOf(p)))
            return;

        // Read before EndOwner clears the ZDO key. After that, FormOf returns empty and the family
        // would be lost.
        string family = CreatureCatalog.Family(Disguise.FormOf(p));
        d.EndOwner();
        // Ending also restarts the toggle cooldown, so the staff can't be recast at once.
        _lastToggle = Time.time;
        AlertFooled(p, family);
        if (Cfg.ShowMessages.Value && !string.IsNullOrEmpty(why))
            p.Message(MessageHud.MessageType.TopLeft, why);
        Caster.Debug($"masquerade ended: {why}");
    }

    /// <summary>
    /// Turning back is a reveal: nearby living creatures of the family you wore are
    /// alerted. Only affects AI that this peer runs.
    /// </summary>
    private static void AlertFooled(Player p, string family)
    {
        // A zero or negative radius turns the reveal off.
        float r = Cfg.MaskRevealRadius.Value;
        if (r <= 0f || string.IsNullOrEmpty(family))
            return;

        var list = new List<Character>();
        Character.GetCharactersInRange(p.transform.position, r, list);
        int n = 0;
        foreach (var c in list)
        {
            // Skips players, the dead, and creatures of a different family. Families are compared
            // case-insensitively.
            if (c == null || c is Player || c.IsDead()
                || !string.Equals(CreatureCatalog.Family(Polymorph.CurrentPrefabName(c)), family,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            var ai = c.GetBaseAI();
            if (ai == null) continue;
            ai.Alert();
            n++;
        }
        if (n > 0)
            Caster.Debug($"masquerade: alerted {n} nearby {family}");
    }

    // --- slotting trophies (or configured egg items) into the staff ---

    /// <summary>The creature form a dragged item puts into the staff — configured egg items and trophies only; null for anything else.</summary>
    public static string FormFromItem(ItemDrop.ItemData dragged)
    {
        if (dragged?.m_shared == null)
            return null;
        string prefab = dragged.m_dropPrefab != null ? dragged.m_dropPrefab.name : "";
        // Egg items are matched first, by drop prefab name, so they don't have to be trophies.
        if (Cfg.ToSet(Cfg.MaskEggItems.Value).Contains(prefab))
            return Cfg.MaskDefaultForm.Value; // the staff's default body
        if (dragged.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
            return null;
        // A trophy maps to its creature through the catalog, by the item's name token.
        return CreatureCatalog.CreatureForTrophy(dragged.m_shared.m_name);
    }

    /// <summary>
    /// Returns false only when the dragged item isn't one the staff takes. True means the drag was
    /// dealt with, including refusals that only show a message.
    /// </summary>
    public static bool TrySlot(Player p, ItemDrop.ItemData staff, ItemDrop.ItemData dragged, Inventory fromInventory)
    {
        string form = FormFromItem(dragged);
        if (form == null)
            return false;
        if (!Eligibility.IsMaskFormEligible(form, out string why))
        {
            p.Message(MessageHud.MessageType.Center, "The staff can't hold that creature (" + why + ").");
            return true;
        }
        // Refused before anything is consumed, so slotting the same creature again costs no
        // trophy.
        if (form == FormOf(staff))
        {
            p.Message(MessageHud.MessageType.Center, "The staff already holds that creature.");
            return true;
        }
        // Exactly one item leaves the source inventory. With a null inventory nothing is removed,
        // but the staff still changes.
        fromInventory?.RemoveItem(dragged, 1);
        staff.m_customData[ItemFormKey] = form;
        // The key lives on the item: re-publish when the slotted staff is the one in hand.
        if (p.GetCurrentWeapon() == staff)
            PublishEquippedForm(p, staff);
        p.Message(MessageHud.MessageType.Center, $"The staff now holds a {HenStaff.Pretty(form)} disguise.");
        if (Cfg.MaskCastEffect.Value)
            EmberFx.Burst(p.transform.position + Vector3.up * 1.2f, 0.8f, false, Green);
        if (Cfg.MaskPlaySound.Value)
            Fx.CreatureSound(form, p.transform.position, true);
        Caster.Debug($"slotted {form} into the Masquerade staff");
        return true;
    }

    public static void PublishEquippedForm(Player p, ItemDrop.ItemData staff)
    {
        var nv = Access.NView(p);
        // Only the owner of the player's ZDO writes it. StaffStyle.Mask.HeldForm reads this key on
        // every peer.
        if (nv != null && nv.IsValid() && nv.IsOwner())
            nv.GetZDO().Set(PlayerFormKey, FormOf(staff));
    }
}
