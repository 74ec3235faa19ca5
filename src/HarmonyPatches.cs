/*
 * Hooks game classes so the three staves and the polymorph take effect. It registers network RPCs
 * when a game starts, registers every non-player character with a watcher, and gives each player a
 * Disguise component. Prefix/Postfix pairs on death and drop generation swap in the original
 * prefab's data and restore the form's afterwards, passing the saved value through Harmony's
 * __state. Attack, damage and AI patches send the local player's actions to the held staff. They
 * also skip vanilla code for invulnerable, transformed or panicking creatures. Inventory, equip
 * and tooltip patches let a staff take a dragged item, publish its form and show it.
 */
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    // ---------------------------------------------------------------- propagation
    [HarmonyPatch(typeof(Game), "Start")]
    static class Game_Start_Patch
    {
        static void Postfix()
        {
            // Each name must match the one senders use, and the type parameters fix the argument
            // layout each handler receives.
            ZRoutedRpc.instance.Register<string>(
                KillTracker.RPC_RecordKill, KillTracker.HandleRecordKill);
            ZRoutedRpc.instance.Register<Vector3>(
                Effects.RPC_FX, Effects.Handle);
            ZRoutedRpc.instance.Register<string, Vector3, float>(
                HenStaff.RPC_EmberFx, HenStaff.HandleEmberFx);
            ZRoutedRpc.instance.Register<string, Vector3>(
                HenStaff.RPC_FormPuff, HenStaff.HandleFormPuff);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Invalidating here keeps catalog entries from one scene from being reused in the next.
        /// </summary>
        static void Postfix() => CreatureCatalog.Invalidate();
    }

    // -------------------------------------------------------------- polymorphing

    [HarmonyPatch(typeof(Character), "Awake")]
    static class Character_Awake_Patch
    {
        static void Postfix(Character __instance)
        {
            // Players only get the Disguise component and return early, so they are never
            // registered for polymorphing and never watched.
            if (__instance is Player)
            {
                // The null check keeps a repeated Awake from adding a second component.
                if (__instance.GetComponent<Disguise>() == null)
                    __instance.gameObject.AddComponent<Disguise>();
                return;
            }
            Polymorph.RegisterCharacter(__instance);
            if (__instance.GetComponent<PolymorphWatcher>() == null)
                __instance.gameObject.AddComponent<PolymorphWatcher>();
        }
    }

    // A polymorphed creature's death counts as the original creature's: the
    // kill is credited to the original prefab, and the defeat global key is
    // the original prefab's for the duration of the death.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class Character_OnDeath_Patch
    {
        static void Prefix(Character __instance, out string __state)
        {
            // A null __state tells Postfix nothing was swapped; every early return leaves it null.
            __state = null;
            if (__instance is Player) return;

            ZNetView nview = Access.NView(__instance);
            // Only the owner of the network object credits the kill and swaps the key; other peers
            // pass through untouched.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            // Credit the creature behind the form, not the form.
            string original = Polymorph.GetOriginalPrefabName(__instance);
            // A creature that was never polymorphed has no original name and is credited under its
            // current prefab.
            KillTracker.CreditKill(__instance, original ?? Polymorph.CurrentPrefabName(__instance));

            if (original == null) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(original);
            Character prefabChar = prefab ? prefab.GetComponent<Character>() : null;

            // The form's key is saved with null turned into "", so a non-null state marks that a
            // swap happened; a null key therefore comes back as an empty string.
            __state = __instance.m_defeatSetGlobalKey ?? "";
            // If the original prefab is missing or has no Character, the key becomes empty rather
            // than the form's.
            __instance.m_defeatSetGlobalKey = prefabChar ? prefabChar.m_defeatSetGlobalKey : "";
        }

        static void Postfix(Character __instance, string __state)
        {
            // Restoring after OnDeath keeps the swap limited to the death itself.
            if (__state != null) __instance.m_defeatSetGlobalKey = __state;
        }
    }

    // A polymorphed creature drops the original prefab's table, not the form's.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class CharacterDrop_GenerateDropList_Patch
    {
        static void Prefix(CharacterDrop __instance, out System.Collections.Generic.List<CharacterDrop.Drop> __state)
        {
            // Same pattern as OnDeath: __state holds the form's drop list while GenerateDropList
            // reads the original's.
            __state = null;
            Character character = __instance.GetComponent<Character>();
            string original = character ? Polymorph.GetOriginalPrefabName(character) : null;
            if (original == null) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(original);
            CharacterDrop originalDrop = prefab ? prefab.GetComponent<CharacterDrop>() : null;

            __state = __instance.m_drops;
            // The original prefab's own list object is assigned, not a copy, so nothing here may
            // change it while it is swapped in; a missing original gives an empty table.
            __instance.m_drops = originalDrop ? originalDrop.m_drops
                : new System.Collections.Generic.List<CharacterDrop.Drop>();
        }

        static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<CharacterDrop.Drop> __state)
        {
            if (__state != null) __instance.m_drops = __state;
        }
    }

    // ---------------------------------------------------- the staff's own shot

    [HarmonyPatch(typeof(Projectile), "Setup")]
    static class Projectile_Setup_Patch
    {
        static void Postfix(Projectile __instance)
        {
            // Only projectiles carrying ChaosProjectile get the runtime settings; every other
            // projectile is left alone.
            if (__instance.GetComponent<ChaosProjectile>() != null)
                ProjectileSetup.ApplyRuntime(__instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    static class Projectile_OnHit_Patch
    {
        static void Postfix(Projectile __instance, Collider collider, bool ___m_didHit, bool ___m_didBounce)
        {
            // The private m_didHit and m_didBounce fields are read after OnHit runs, so a miss or
            // a bounce does not detonate.
            if (!___m_didHit || ___m_didBounce) return;
            var chaos = __instance.GetComponent<ChaosProjectile>();
            if (chaos == null) return;
            // The target is the Character above the collider, or null for a hit on anything else;
            // Detonate still runs with a null target.
            Character target = collider ? collider.GetComponentInParent<Character>() : null;
            if (target is Player) target = null; // friendly fire off
            chaos.Detonate(__instance.transform.position, target);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class Humanoid_StartAttack_Patch
    {
        static bool Prefix(Humanoid __instance, ref bool __result, out int __state)
        {
            // __state tells Postfix which staff started the attack: 0 none, 1 polymorph staff, 2
            // hen staff, 3 masquerade staff.
            __state = 0;
            // Only the local player is handled; other players and creatures attack as usual.
            if (!(__instance is Player player) || player != Player.m_localPlayer) return true;

            // Attacking while disguised ends the disguise instead.
            if (!string.IsNullOrEmpty(Disguise.FormOf(player)))
            {
                MaskStaff.EndByAttack(player);
                // Setting __result false and returning false cancels StartAttack and reports
                // failure to its caller.
                __result = false;
                return false;
            }
            // Attacks are refused until Time.time passes MaskStaff.AttackBlockedUntil.
            if (Time.time < MaskStaff.AttackBlockedUntil)
            {
                __result = false;
                return false;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            bool proceed;
            if (StaffRuntime.IsStaff(weapon)) { __state = 1; proceed = StaffRuntime.BeforeAttack(player, weapon); }
            else if (HenStaff.IsStaff(weapon)) { __state = 2; proceed = HenStaff.BeforeAttack(player, weapon); }
            else if (MaskStaff.IsStaff(weapon)) { __state = 3; proceed = MaskStaff.BeforeAttack(player, weapon); }
            else return true;
            // A staff's BeforeAttack can veto the attack; then vanilla StartAttack is skipped and
            // reports false.
            if (proceed) return true;
            __result = false;
            return false;
        }

        static void Postfix(bool __result, int __state)
        {
            // The after-attack hooks run only when the attack really started, so a vetoed or
            // failed attack never reaches them.
            if (!__result) return;
            if (__state == 1) StaffRuntime.AfterAttackStarted();
            else if (__state == 2) HenStaff.AfterAttackStarted();
            else if (__state == 3) MaskStaff.AfterAttackStarted();
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class Attack_OnAttackTrigger_Patch
    {
        static void Postfix(Attack __instance, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            // This runs at the attack's trigger point rather than at StartAttack, so the nova or
            // disguise begins when the swing lands.
            if (!(___m_character is Player player) || player != Player.m_localPlayer) return;
            if (HenStaff.IsStaff(___m_weapon)) HenStaff.Nova(player, ___m_weapon);
            else if (MaskStaff.IsStaff(___m_weapon)) MaskStaff.Begin(player, ___m_weapon);
        }
    }

    // -------------------------------------------------------------- invulnerability

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Character_RPC_Damage_Patch
    {
        /// <summary>
        /// For the local player, a disguise ends on any incoming damage RPC when MaskEndOnHit is
        /// on, and the damage still goes through.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            if (__instance is Player p)
            {
                // Any hit ends the masquerade.
                if (p == Player.m_localPlayer && Cfg.MaskEndOnHit.Value &&
                    !string.IsNullOrEmpty(Disguise.FormOf(p)))
                    MaskStaff.End(p, "The hit knocks your disguise off!");
                return true;
            }
            // Returning false skips RPC_Damage, so an invulnerable creature takes no damage along
            // this path.
            return !Polymorph.IsInvulnerable(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class Character_ApplyDamage_Patch
    {
        // Backstop for damage that does not go through RPC_Damage.
        static bool Prefix(Character __instance) => !Polymorph.IsInvulnerable(__instance);
    }

    // ------------------------------------------------------------------------ death

    // A polymorphed creature at zero health breaks the polymorph instead of
    // dying. Runs at high priority so that it comes before other CheckDeath
    // patches; a Prefix returning false skips the rest. Only the owner acts.
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    [HarmonyPriority(Priority.First)]
    static class Character_CheckDeath_Patch
    {
        static bool Prefix(Character __instance)
        {
            if (!Cfg.DeathBreaksPolymorph.Value || __instance is Player) return true;
            // Creatures already dead or still above zero health are left to vanilla; only one at
            // zero or below and not yet dead is considered.
            if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;

            ZNetView nview = Access.NView(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
            // A creature that is not transformed dies normally.
            if (!Polymorph.IsTransformed(nview.GetZDO())) return true;

            Polymorph.BreakOnDeath(__instance);
            return false;
        }
    }

    // ------------------------------------------------- dragging staffs in the grid

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static class InventoryGui_OnSelectedItem_Patch
    {
        /// <summary>
        /// Reflection handle to the private SetupDragItem; if it is null, the ?. below skips the
        /// call.
        /// </summary>
        static readonly System.Reflection.MethodInfo SetupDragItem =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        // Dropping a dragged item onto a staff lets the staff take it; when the
        // staff does, the drag is cleared and the vanilla handling is skipped.
        static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item,
                           ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory)
        {
            Player player = Player.m_localPlayer;
            // Nothing happens without a drag, or when an item is dropped on itself.
            if (player == null || ___m_dragItem == null || item == null || ___m_dragItem == item)
                return true;

            bool handled;
            if (HenStaff.IsStaff(item)) handled = HenStaff.TrySlot(player, item, ___m_dragItem, ___m_dragInventory);
            else if (MaskStaff.IsStaff(item)) handled = MaskStaff.TrySlot(player, item, ___m_dragItem, ___m_dragInventory);
            else return true;
            // When the staff declines the item, vanilla handles the drop.
            if (!handled) return true;

            SetupDragItem?.Invoke(__instance, new object[] { null, null, 1 });
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    static class Humanoid_EquipItem_Patch
    {
        // Equipping a staff publishes the form it holds.
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful equip by the local player publishes a form.
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer) return;
            if (HenStaff.IsStaff(item)) HenStaff.PublishEquippedForm(p, item);
            else if (MaskStaff.IsStaff(item)) MaskStaff.PublishEquippedForm(p, item);
        }
    }

    // ------------------------------------------------------------------- fear ---

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    static class MonsterAI_UpdateAI_Patch
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // Friendly targets are dropped before every AI update, even when the creature is not
            // panicking.
            DisguiseAI.DropFriendlyTarget(__instance);
            // When Panic.Tick handles this frame, vanilla UpdateAI is skipped and reports true.
            if (!Panic.Tick(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    static class AnimalAI_UpdateAI_Patch
    {
        static bool Prefix(AnimalAI __instance, ref bool __result)
        {
            // Same handling as MonsterAI, for passive animals.
            DisguiseAI.DropFriendlyTarget(__instance);
            if (!Panic.Tick(__instance)) return true;
            __result = true;
            return false;
        }
    }

    // ---------------------------------------------------------------- tooltip

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class ItemData_GetTooltip_Patch
    {
        // The staff's line goes before the tooltip's first blank line, or at
        // the end when there is none.
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // An empty tooltip is left alone.
            if (string.IsNullOrEmpty(__result)) return;
            string line;
            if (HenStaff.IsStaff(item))
                line = "Holds: <color=orange>" + HenStaff.Pretty(HenStaff.FormOf(item)) +
                       "</color>  <color=#999999>(drag a trophy here to change)</color>";
            else if (MaskStaff.IsStaff(item))
                line = "Disguise: <color=#66ff77>" + HenStaff.Pretty(MaskStaff.FormOf(item)) + "</color>  <color=#999999>(drag a trophy here to change)</color>\n" +
                       "Drain: <color=#66ff77>" + Cfg.MaskDrain.Value.ToString("0.#") + "</color> eitr every <color=#66ff77>" +
                       MaskStaff.TickInterval(item.m_quality).ToString("0.0#") + "s</color>";
            else return;

            // Example: "Staff\n\nDamage" becomes "Staff\n\n" + line + "\n\nDamage"; with no blank
            // line, "Staff" becomes "Staff\n" + line.
            int i = __result.IndexOf("\n\n", System.StringComparison.Ordinal);
            __result = i < 0
                ? __result + "\n" + line
                : __result.Substring(0, i) + "\n\n" + line + __result.Substring(i);
        }
    }
}
