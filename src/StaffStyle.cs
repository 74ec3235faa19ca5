/*
 * Holds the per-staff look and behaviour as two static instances, Ember and Mask, which Get picks
 * by style id. Size, glow, light and default form are read from Cfg through delegates, so a
 * changed config value shows the next time one is called. FormOf reads the form slotted into a
 * staff item. HeldForm reads the form published on a player's ZDO. CanShow filters forms through
 * the matching eligibility check.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph;

/// <summary>
/// The settings that differ between the ember-form and masquerade staves: the topper's
/// colours, whether it lights up and how strongly it glows, how big it stands, and
/// which form a fresh staff starts with.
/// </summary>
internal sealed class StaffStyle
{
    public string Id;
    public string Label;
    public Color Body;
    public Color Glow;
    public Color LightColor;

    /// <summary>Read through delegates, so the current config value is used each time.</summary>
    public Func<float> Size;
    public Func<float> GlowStrength;
    public Func<bool> Light;

    public Func<string> DefaultForm;
    /// <summary>
    /// Given a staff item, returns the form slotted into it.
    /// </summary>
    public Func<ItemDrop.ItemData, string> FormOf;
    /// <summary>
    /// Given a player's ZDO, returns the form the held staff shows. The ember style falls back to
    /// its configured default when the key is unset, and the mask style shows the viking shape
    /// while disguised.
    /// </summary>
    public Func<ZDO, string> HeldForm;
    public Func<string, bool> CanShow;

    /// <summary>
    /// Each style has its own material dictionary, so the two staves never share entries.
    /// </summary>
    public readonly Dictionary<Material, Material> Cache = new();

    /// <summary>
    /// Any id other than "mask", null included, yields the ember style.
    /// </summary>
    public static StaffStyle Get(string id) => id == "mask" ? Mask : Ember;

    public static readonly StaffStyle Ember = new()
    {
        Id = "ember",
        Label = "Ember",
        Body = new Color(0.22f, 0.1f, 0.07f),
        Glow = new Color(1f, 0.38f, 0.08f),
        LightColor = new Color(1f, 0.45f, 0.12f),
        Size = () => Cfg.HenSize.Value,
        GlowStrength = () => Cfg.HenGlow.Value,
        Light = () => Cfg.HenLight.Value,
        DefaultForm = () => Cfg.HenDefaultForm.Value,
        FormOf = HenStaff.FormOf,
        HeldForm = zdo => zdo.GetString(HenStaff.PlayerFormKey, Cfg.HenDefaultForm.Value),
        // Only forms the ember staff may cast are shown.
        CanShow = f => Eligibility.IsEmberFormEligible(f, out _),
    };

    // Dark green body, a cool green glow and light.
    public static readonly StaffStyle Mask = new()
    {
        Id = "mask",
        Label = "Masquerade",
        Body = new Color(0.07f, 0.18f, 0.08f),
        Glow = new Color(0.25f, 1f, 0.3f),
        LightColor = new Color(0.35f, 1f, 0.4f),
        Size = () => Cfg.MaskTopperSize.Value,
        GlowStrength = () => Cfg.MaskGlow.Value,
        Light = () => Cfg.MaskLight.Value,
        DefaultForm = () => Cfg.MaskDefaultForm.Value,
        FormOf = MaskStaff.FormOf,
        // While the disguise is on, the staff shows the player's own shape.
        HeldForm = zdo => !string.IsNullOrEmpty(zdo.GetString(Disguise.Key, ""))
            ? MaskStaff.VikingForm
            : zdo.GetString(MaskStaff.PlayerFormKey, Cfg.MaskDefaultForm.Value),
        // Only forms the disguise may actually take are shown.
        CanShow = f => Eligibility.IsMaskFormEligible(f, out _),
    };
}
