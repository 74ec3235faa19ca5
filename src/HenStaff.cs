using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    ///The Ember Hen, a one-handed staff that holds a single creature form. It is a clone of an existing staff so
    ///item icon, hover text and the cast animation work as usual; only the strike is replaced: the attack sends
    ///every eligible creature within the staff's radius the held form for a while.
    internal static class HenStaff
    {
        public const string Prefab = "StaffEmberHen";
        public const string Token  = "$item_staffemberhen";

        ///Shared with the client handler so the two sides never drift apart.
        public const string RPC_HenNova  = "ChaosPolymorph_HenNova";
        public const string RPC_EmberFx  = "ChaosPolymorph_EmberFx";
        public const string RPC_FormPuff = "ChaosPolymorph_FormPuff";

        ///Custom data key carrying the slotted creature.
        public const string ItemFormKey = "ChaosPolymorph_EmberForm";

        ///When set, casts skip the cooldown.
        public static bool NoCooldown;

        /// <summary>
        /// Starts far in the past so the first cast after loading is never blocked by the cooldown.
        /// </summary>
        private static float _lastCast = -9999f;

        public static bool IsStaff(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == Token;
        }

        ///Slotted creature override for this staff, falling back to the configured default.
        public static string FormOf(ItemDrop.ItemData item)
        {
            // An empty or missing slotted form falls back to the configured default, so a fresh
            // staff still has a form.
            return item?.m_customData != null && item.m_customData.TryGetValue(ItemFormKey, out string f) && !string.IsNullOrEmpty(f)
                ? f : Cfg.HenDefaultForm.Value;
        }

        public static void Register()
        {
            if (!Cfg.HenEnabled.Value) return;
            string baseStaff = Cfg.HenBaseStaff.Value;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(baseStaff);
            if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning($"Hen staff: base staff '{baseStaff}' not found; Hen staff not registered.");
                return;
            }

            ItemConfig cfg = new ItemConfig { Name = Token, Description = "$item_staffemberhen_description",
                CraftingStation = Cfg.HenCraftingStation.Value, MinStationLevel = Cfg.HenStationLevel.Value,
                Requirements = Cfg.ParseRequirements(Cfg.HenRecipe.Value) };
            CustomItem ci = new CustomItem(Prefab, baseStaff, cfg);

            ItemDrop.ItemData.SharedData shared = ci.ItemDrop.m_itemData.m_shared;
            // At least 1, so a configured zero or negative quality still leaves a usable item.
            shared.m_maxQuality = Mathf.Max(1, Cfg.HenMaxQuality.Value);
            //The nova replaces the strike, so the base staff's own damage is cleared.
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);

            MakeQuietCast(shared, Cfg.HenCastFrom.Value, baseStaff, "Hen staff");
            try
            {
                // A failed model load is logged and the staff is still registered with the base
                // staff's look.
                HenModel.Apply(ci.ItemPrefab, shared, StaffStyle.Ember);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Ember topper failed, using the plain base staff look: {e}");
            }
            ItemManager.Instance.AddItem(ci);
            Plugin.Log.LogInfo($"Registered StaffEmberHen (cloned from {baseStaff}).");
        }

        ///Gives the staff another staff's cast (a clone of its attack, logged under the label) and strips
        ///everything the attack would spawn or hit on its own, so the staff only casts.
        public static void MakeQuietCast(ItemDrop.ItemData.SharedData shared, string castFrom, string baseStaff, string label)
        {
            //Cast animation source: donated attack block, so the upper body plays the chosen staff's cast. A clone
            //is used so the donor's attack instance is not shared.
            GameObject castPrefab = PrefabManager.Instance.GetPrefab(castFrom);
            Attack castAttack = castPrefab != null ? castPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
            if (castAttack != null)
            {
                // Cloned so changes made below do not alter the donor staff's own attack.
                shared.m_attack = castAttack.Clone();
                Plugin.Log.LogInfo($"{label} uses {castPrefab.name}'s cast animation '{shared.m_attack.m_attackAnimation}'.");
            }
            else
            {
                Plugin.Log.LogWarning($"{label}: cast source '{castFrom}' not found; keeping {baseStaff}'s cast.");
            }

            //Strip everything the attack would spawn or hit on its own, so the staff only casts its own spell.
            Attack currentAttack = shared.m_attack;
            currentAttack.m_spawnOnTrigger = null;
            currentAttack.m_attackProjectile = null;
            currentAttack.m_spawnOnHit = null;
            // One projectile, so the cleared projectile slot is not requested several times per
            // swing.
            currentAttack.m_projectiles = 1;
            shared.m_consumeStatusEffect = null;
            // Set by name through reflection; nothing changes if the field or the enum value does
            // not exist.
            SetEnum(currentAttack, "m_attackType", "None");
            //No status effect of the attack is left on the caster.
            Set(shared, "m_attackStatusEffect", null);
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack.m_spawnOnTrigger = null;
                shared.m_secondaryAttack.m_attackProjectile = null;
                SetEnum(shared.m_secondaryAttack, "m_attackType", "None");
            }
        }

        ///Area of effect for a given quality: base radius plus a geometric series of level bonuses, each at least
        ///the configured minimum.
        ///radius(quality) = base + Σ_{k=1..quality-1} max(min, perLevel * falloff^(k-1))
        public static float Radius(int quality)
        {
            // Quality is clamped to 1..100, so quality 1 gives just the base radius and the loop
            // runs at most 99 times.
            int steps = Math.Max(1, Math.Min(quality, 100));
            float radius = Cfg.HenBaseRadius.Value;
            // Example: base 5, per level 2, falloff 0.5, minimum 0.5 gives 5 + 2 + 1 + 0.5 = 8.5
            // at quality 4.
            for (int k = 1; k < steps; k++)
                radius += Math.Max(Cfg.HenMinRadiusPerLevel.Value,
                    Cfg.HenRadiusPerLevel.Value * (float)Math.Pow(Cfg.HenRadiusFalloff.Value, k - 1));
            return radius;
        }

        public static float EitrCost(Player p)
        {
            if (Cfg.HenEitrMode.Value == EitrCostMode.Flat) return Mathf.Max(0f, Cfg.HenEitrFlat.Value);
            // The percentage is of maximum eitr, with the configured minimum as a floor.
            return Mathf.Max(Cfg.HenEitrMinimum.Value, p.GetMaxEitr() * Cfg.HenEitrPercent.Value);
        }

        ///Refuses the attack while the cooldown runs; otherwise sets this cast's eitr cost.
        public static bool BeforeAttack(Player p, ItemDrop.ItemData weapon)
        {
            float cooldown = NoCooldown ? 0f : Cfg.HenCooldown.Value;
            // Cooldown is measured against the last cast start on this machine, shared by every
            // Hen staff the player holds.
            float remaining = cooldown - (Time.time - _lastCast);
            // A zero cooldown or one already run out never blocks.
            if (cooldown > 0f && remaining > 0f)
            {
                if (Cfg.ShowMessages.Value) p.Message(MessageHud.MessageType.TopLeft, $"The staff is still smouldering ({remaining:0}s)");
                return false;
            }
            // The cost is written onto the shared attack data just before the attack, so it
            // follows the player's current maximum eitr.
            weapon.m_shared.m_attack.m_attackEitr = EitrCost(p);
            return true;
        }

        ///Starts the cooldown.
        public static void AfterAttackStarted()
        {
            // Called when the attack starts, not when the nova lands, so a cancelled swing still
            // counts.
            _lastCast = Time.time;
        }

        ///Sends every eligible creature within the staff's radius the held form and the duration, then plays the
        ///cast effect for everyone.
        public static void Nova(Player caster, ItemDrop.ItemData weapon)
        {
            //Nothing happens until the creature catalog is built.
            if (!CreatureCatalog.EnsureBuilt()) return;
            string form = FormOf(weapon);

            //A form that isn't allowed falls back to the configured default.
            if (!Eligibility.IsEmberFormEligible(form, out string why))
            {
                Caster.Debug($"slotted form {form} is not allowed ({why}); using {Cfg.HenDefaultForm.Value}");
                form = Cfg.HenDefaultForm.Value;
            }

            float radius = Radius(weapon != null ? weapon.m_quality : 1);
            // Duration never goes below half a second.
            float duration = Mathf.Max(0.5f, Cfg.HenSeconds.Value);

            List<Character> targets = Reach.InRange(caster.transform.position, radius);

            int hit = 0;
            foreach (Character target in targets)
            {
                // Preset to "caster" so the skip message names the caster when the first test
                // short-circuits.
                string reason = "caster";
                if (target == caster || !Eligibility.IsValidTarget(target, out reason))
                {
                    // Players and null entries are skipped without a debug line.
                    if (target != null && !(target is Player)) Caster.Debug($"  ember nova skip {Polymorph.CurrentPrefabName(target)}: {reason}");
                    continue;
                }

                ZNetView tview = Access.NView(target);
                // The form is sent to each target's view, so whoever owns that creature applies
                // it.
                tview.InvokeRPC(RPC_HenNova, caster.GetZDOID(), duration, form);
                hit++;
            }
            Caster.Debug($"Ember nova ({form}) r={radius:0.#}m dur={duration}s caught {hit}");

            // Target 0 broadcasts to every peer so all clients show the cast effect.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_EmberFx, form, caster.transform.position, radius);
            if (Cfg.ShowMessages.Value && hit > 0)
                caster.Message(MessageHud.MessageType.TopLeft, hit == 1 ? "1 creature emberized" : $"{hit} creatures emberized");
        }

        //---- client-side cast feedback ----

        public static void HandleEmberFx(long sender, string form, Vector3 pos, float radius)
        {
            if (ZNetScene.instance == null) return;
            Caster.Debug($"ember cast fx received ({form}, r={radius:0.#}, effects={(Cfg.HenCastEffect.Value ? "on" : "off")})");
            if (Cfg.HenCastEffect.Value)
            {
                EmberFx.Burst(pos, radius, true);
                //the hit effect of the configured staff's projectile, scaled for the radius
                GameObject fxStaff = ZNetScene.instance.GetPrefab(Cfg.HenCastEffectFrom.Value);
                GameObject projectile = fxStaff != null ? fxStaff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile : null;
                Projectile proj = projectile != null ? projectile.GetComponent<Projectile>() : null;
                Fx.Play(proj?.m_hitEffects, pos, Quaternion.identity,
                    Mathf.Max(0.5f, radius / 3f) * Cfg.HenCastEffectScale.Value);
            }
            // Sender equal to our session id marks the sound as the local caster's.
            if (Cfg.HenPlaySound.Value) Fx.CreatureSound(form, pos, sender == ZDOMan.GetSessionID());
        }

        public static void HandleFormPuff(long sender, string form, Vector3 pos)
        {
            if (!Cfg.HenCastEffect.Value || ZNetScene.instance == null) return;
            EmberFx.Burst(pos + Vector3.up * 0.5f, 1.2f, false);
            //the creature's own hit effect
            Character donor = ZNetScene.instance.GetPrefab(form)?.GetComponent<Character>();
            if (donor != null) Fx.Play(donor.m_hitEffects, pos + Vector3.up * 0.5f, Quaternion.identity, 1f);
        }

        //---- slotting ----

        ///Maps a held item to the prefab that would become the Hen staff's creature: a configured item gives the
        ///default form, a creature trophy is resolved back to its prefab through the catalog's trophy map.
        public static string FormFromItem(ItemDrop.ItemData dragged)
        {
            if (dragged?.m_shared == null) return null;
            string prefab = dragged.m_dropPrefab != null ? dragged.m_dropPrefab.name : "";
            // Configured items are matched by their drop prefab name and always give the default
            // form, even when they are trophies.
            if (Cfg.ToSet(Cfg.HenEggItems.Value).Contains(prefab)) return Cfg.HenDefaultForm.Value;
            if (dragged.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return null;
            return CreatureCatalog.CreatureForTrophy(dragged.m_shared.m_name);
        }

        ///Slot a dragged item into the Hen staff, returning true if the item names a creature and the drag was handled.
        public static bool TrySlot(Player p, ItemDrop.ItemData staff, ItemDrop.ItemData dragged, Inventory fromInventory)
        {
            string form = FormFromItem(dragged);
            // Null means the item names no creature, so the drag is left for normal handling.
            if (form == null) return false;
            if (!Eligibility.IsEmberFormEligible(form, out string why))
            {
                p.Message(MessageHud.MessageType.Center, $"The staff can't hold that creature ({why}).");
                // Returns true so the refused item is not dropped into the staff slot by the
                // normal drag.
                return true;
            }
            if (form == FormOf(staff)) { p.Message(MessageHud.MessageType.Center, "The staff already holds that creature."); return true; }
            // The dragged item is consumed only after every refusal check.
            fromInventory?.RemoveItem(dragged, 1);
            staff.m_customData[ItemFormKey] = form;
            // The published form is refreshed only when the slotted staff is the one in hand.
            if (p.GetCurrentWeapon() == staff) PublishEquippedForm(p, staff);
            p.Message(MessageHud.MessageType.Center, $"The staff now holds an ember {Pretty(form)}.");
            if (Cfg.HenCastEffect.Value) EmberFx.Burst(p.transform.position + Vector3.up * 1.2f, 0.8f, false);
            if (Cfg.HenPlaySound.Value) Fx.CreatureSound(form, p.transform.position, true);
            Caster.Debug($"slotted {form} into the Ember staff");
            return true;
        }

        ///ZDO key under which the owner publishes the equipped staff's form.
        public static readonly int PlayerFormKey = "ChaosPolymorph_EmberForm".GetStableHashCode();

        ///Publishes the equipped staff's slotted form on the player's ZDO, only while we own it.
        public static void PublishEquippedForm(Player p, ItemDrop.ItemData staff)
        {
            ZNetView nview = Access.NView(p);
            // Only the ZDO owner may write to it; other peers read the form from here.
            if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(PlayerFormKey, FormOf(staff));
        }

        public static string Pretty(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = p != null ? p.GetComponent<Character>() : null;
            // Falls back to the prefab name when the prefab, its name or localization is missing.
            return c != null && !string.IsNullOrEmpty(c.m_name) && Localization.instance != null ? Localization.instance.Localize(c.m_name) : prefab;
        }

        private static void Set(object o, string field, object value)
        {
            AccessTools.Field(o.GetType(), field)?.SetValue(o, value);
        }

        private static void SetEnum(object o, string field, string name)
        {
            System.Reflection.FieldInfo fi = AccessTools.Field(o.GetType(), field);
            // Non-enum fields and unknown names are left untouched rather than throwing.
            if (fi == null || !fi.FieldType.IsEnum) return;
            if (Enum.GetNames(fi.FieldType).Contains(name)) fi.SetValue(o, Enum.Parse(fi.FieldType, name));
        }
    }
}
