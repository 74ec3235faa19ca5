using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>Register the custom RPCs.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Patch
    {
        /// <summary>
        /// Registered on game start so every peer has these RPC names before any staff effect or
        /// kill report is sent.
        /// </summary>
        private static void Postfix()
        {
            ZRoutedRpc.instance.Register<string>("ChaosPolymorph_RecordKill", KillTracker.HandleRecordKill);
            ZRoutedRpc.instance.Register<Vector3>("ChaosPolymorph_FX", Effects.Handle);
            ZRoutedRpc.instance.Register<string, Vector3, float>("ChaosPolymorph_EmberFx", HenStaff.HandleEmberFx);
            ZRoutedRpc.instance.Register<string, Vector3>("ChaosPolymorph_FormPuff", HenStaff.HandleFormPuff);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix() { CreatureCatalog.Invalidate(); }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Character_Awake_Patch
    {
        private static void Postfix(Character __instance)
        {
            // Players are never tracked or watched; polymorph applies only to creatures.
            if (__instance is Player) return;
            Polymorph.RegisterCharacter(__instance);
            if (__instance.GetComponent<PolymorphWatcher>() == null)
                __instance.gameObject.AddComponent<PolymorphWatcher>();
        }
    }

    // Credit the kill to the original creature and use its defeat key while it dies.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_Patch
    {
        private static void Prefix(Character __instance, out string __state)
        {
            __state = null;
            if (__instance is Player) return;
            var view = Access.NView(__instance);
            // Only the ZDO owner credits the kill and swaps the key, so a death is not counted
            // once per client.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            var orig = Polymorph.GetOriginalPrefabName(__instance);
            // A polymorphed creature is credited as its original kind, not its borrowed shape.
            KillTracker.CreditKill(__instance, orig ?? Polymorph.CurrentPrefabName(__instance));

            if (orig == null) return;
            var origPrefab = ZNetScene.instance.GetPrefab(orig);
            var origChar = origPrefab != null ? origPrefab.GetComponent<Character>() : null;
            // An empty string stands for a null key, so a non-null __state always means the key
            // was swapped and must be restored.
            __state = __instance.m_defeatSetGlobalKey ?? "";
            // The original creature's defeat key is set instead, or none if that prefab has no
            // Character.
            __instance.m_defeatSetGlobalKey = origChar != null ? origChar.m_defeatSetGlobalKey : "";
        }

        private static void Postfix(Character __instance, string __state)
        {
            if (__state != null) __instance.m_defeatSetGlobalKey = __state;
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDrop_GenerateDropList_Patch
    {
        private static void Prefix(CharacterDrop __instance, out System.Collections.Generic.List<CharacterDrop.Drop> __state)
        {
            __state = null;
            var c = __instance.GetComponent<Character>();
            var orig = c != null ? Polymorph.GetOriginalPrefabName(c) : null;
            if (orig == null) return;
            var origPrefab = ZNetScene.instance.GetPrefab(orig);
            var origDrop = origPrefab != null ? origPrefab.GetComponent<CharacterDrop>() : null;
            // Drops are swapped only for this call so loot matches the original creature; Postfix
            // puts the form's own list back.
            __state = __instance.m_drops;
            // An unresolved original prefab gives an empty drop list, not the borrowed form's
            // loot.
            __instance.m_drops = origDrop != null ? origDrop.m_drops : new System.Collections.Generic.List<CharacterDrop.Drop>();
        }

        private static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<CharacterDrop.Drop> __state)
        {
            if (__state != null) __instance.m_drops = __state;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class Projectile_Setup_Patch
    {
        private static void Postfix(Projectile __instance)
        {
            if (__instance.GetComponent<ChaosProjectile>() != null)
                ProjectileSetup.ApplyRuntime(__instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class Projectile_OnHit_Patch
    {
        private static void Postfix(Projectile __instance,
            Collider collider, bool ___m_didHit, bool ___m_didBounce)
        {
            // Bounces and misses do not detonate; only a final hit does.
            if (!___m_didHit || ___m_didBounce) return;
            var chaos = __instance.GetComponent<ChaosProjectile>();
            if (chaos == null) return;
            var enemy = collider != null ? collider.GetComponentInParent<Character>() : null;
            // Hitting a player still detonates, but no player is passed on as the target.
            if (enemy is Player) enemy = null;
            chaos.Detonate(__instance.transform.position, enemy);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class Humanoid_StartAttack_Patch
    {
        // 1 = chaos staff, 2 = ember hen staff
        private static bool Prefix(Humanoid __instance, ref bool __result, out int __state)
        {
            __state = 0;
            // Only the local player's attacks are gated; remote players and creatures run
            // unchanged.
            if (!(__instance is Player p) || p != Player.m_localPlayer) return true;
            var w = p.GetCurrentWeapon();
            bool proceed;
            if (StaffRuntime.IsStaff(w))
            {
                __state = 1;
                proceed = StaffRuntime.BeforeAttack(p, w);
            }
            else if (HenStaff.IsStaff(w))
            {
                __state = 2;
                proceed = HenStaff.BeforeAttack(p, w);
            }
            else return true;
            if (proceed) return true;
            // A blocked attack reports false so the caller treats it as not started.
            __result = false;
            return false;
        }

        private static void Postfix(bool __result, int __state)
        {
            // After-start hooks run only when an attack actually began, including attacks vanilla
            // itself refused.
            if (!__result) return;
            if (__state == 1) StaffRuntime.AfterAttackStarted();
            else if (__state == 2) HenStaff.AfterAttackStarted();
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class Attack_OnAttackTrigger_Patch
    {
        private static void Postfix(Attack __instance, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            if (!HenStaff.IsStaff(___m_weapon)) return;
            if (!(___m_character is Player p) || p != Player.m_localPlayer) return;
            HenStaff.Nova(p, ___m_weapon);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_Patch
    {
        private static bool Prefix(Character __instance)
        {
            // Both damage entry points are blocked for invulnerable characters so no path can
            // reduce their health.
            return !Polymorph.IsInvulnerable(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_Patch
    {
        private static bool Prefix(Character __instance)
        {
            return !Polymorph.IsInvulnerable(__instance);
        }
    }

    /// <summary>
    /// High priority lets this run before other mods' death checks would let the creature die.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CheckDeath"), HarmonyPriority(Priority.High)]
    internal static class Character_CheckDeath_Patch
    {
        private static bool Prefix(Character __instance)
        {
            if (!Cfg.DeathBreaksPolymorph.Value || __instance is Player) return true;
            // Acts only at the moment of death: alive with health left, or already dead, falls
            // through to vanilla.
            if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
            var view = Access.NView(__instance);
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            if (!Polymorph.IsTransformed(view.GetZDO())) return true;
            // A transformed creature at zero health reverts instead of dying, and vanilla death is
            // skipped.
            Polymorph.BreakOnDeath(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryGui_OnSelectedItem_Patch
    {
        private static readonly System.Reflection.MethodInfo SetupDragItem =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        // Dropping a dragged item onto a hen staff lets the staff take it; then the
        // drag is cleared and the default behavior suppressed.
        private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item,
            ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory)
        {
            var player = Player.m_localPlayer;
            // Dropping an item onto itself, or with nothing dragged, keeps vanilla behavior.
            if (player == null || ___m_dragItem == null || item == null || ___m_dragItem == item) return true;
            if (!HenStaff.IsStaff(item)) return true;
            // If the staff refuses the item, vanilla move or swap handling runs.
            if (!HenStaff.TrySlot(player, item, ___m_dragItem, ___m_dragInventory)) return true;
            // Clears the drag so the slotted item is not still held on the cursor.
            SetupDragItem?.Invoke(__instance, new object[] { null, null, 1 });
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Humanoid_EquipItem_Patch
    {
        // Publish the stored form when the local player equips a hen staff.
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result) return;
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;
            if (HenStaff.IsStaff(item)) HenStaff.PublishEquippedForm(p, item);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAI_UpdateAI_Patch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // While panicking, the mod drives the creature and vanilla AI is skipped for that
            // tick.
            if (!Panic.Tick(__instance)) return true;
            // Reported as handled so callers see a normal update.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class AnimalAI_UpdateAI_Patch
    {
        private static bool Prefix(AnimalAI __instance, ref bool __result)
        {
            if (!Panic.Tick(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class ItemData_GetTooltip_Patch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!HenStaff.IsStaff(item) || string.IsNullOrEmpty(__result)) return;
            var extra = "Holds: <color=orange>" + HenStaff.Pretty(HenStaff.FormOf(item))
                + "</color>  <color=#999999>(drag a trophy here to change)</color>";
            // Insert after the first paragraph, or append when there is none.
            var cut = __result.IndexOf("\n\n", System.StringComparison.Ordinal);
            // Example: "Title\n\nStats" becomes "Title\n\nHolds: ...\n\nStats".
            __result = cut >= 0
                ? __result.Substring(0, cut) + "\n\n" + extra + __result.Substring(cut)
                : __result + "\n" + extra;
        }
    }
}
