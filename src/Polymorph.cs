using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ChaosPolymorph;
internal static class Polymorph
{
    public const string RPC_Polymorph = "ChaosPolymorph_Polymorph";
    // the Character private setters are gone from this Valheim build, so
    // the targeter flag and the AI target fields go in by reflection.
    private static readonly AccessTools.FieldRef<Character, bool> CannotTarget =
        AccessTools.FieldRefAccess<Character, bool>("m_aiCannotTargetOthers");
    private static readonly FieldInfo TargetStaticField =
        AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
    // killing blows that landed while the critter held the temporary body,
    // held until the original wakes up and takes them itself.
    private static readonly Dictionary<ZDOID, PendingKill> PendingKills = new Dictionary<ZDOID, PendingKill>();
    private static readonly HashSet<int> Breaking = new HashSet<int>();
    private struct PendingKill
    {
        public HitData Hit;
        public float Time;
    }
    // OnDamaged is not public on BaseAI, so it is called by reflection.
    private static readonly MethodInfo OnDamagedMethod =
        AccessTools.Method(typeof(BaseAI), "OnDamaged", new Type[] { typeof(float), typeof(Character) });
    private static readonly FieldInfo TargetCreatureField =
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    public static void RegisterCharacter(Character c)
    {
        ZNetView nv = Access.NView(c);
        if (nv == null || !nv.IsValid()) return;
        nv.Register<string, ZDOID, float>(RPC_Polymorph, (sender, form, caster, duration) =>
        {
            HandleRequest(c, form, caster, duration);
        });
        nv.Register<ZDOID, float, string>(HenStaff.RPC_HenNova, (sender, caster, duration, form) =>
        {
            HandleRequest(c, form, caster, duration, true);
        });
    }
    public static string CurrentPrefabName(Character c)
    {
        return Utils.GetPrefabName(c.gameObject);
    }
    public static bool IsTransformed(ZDO zdo)
    {
        var snap = zdo?.GetByteArray(Keys.Snapshot);
        return snap != null && snap.Length > 0;
    }
    // the critter's ORIGINAL look comes from the snapshot, so this also
    // works while the critter is standing in the temporary body
    public static string GetOriginalPrefabName(Character c)
    {
        ZNetView nv = Access.NView(c);
        ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (!IsTransformed(zdo)) return null;
        int originalHash = Snapshot.ReadPrefab(zdo.GetByteArray(Keys.Snapshot));
        GameObject original = originalHash != 0 && ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(originalHash) : null;
        return original != null ? original.name : null;
    }
    // every replica: an armored transformed critter cannot target others.
    // the flag is a plain Character field, so it has to be written
    // by whoever sees the ZDO.
    public static void ApplyPassive(Character c, ZDO zdo)
    {
        if (!zdo.GetBool(Keys.Invulnerable) || !IsTransformed(zdo)) return;
        if (CannotTarget(c)) return;
        CannotTarget(c) = true;
        if (c.GetBaseAI() is MonsterAI monster)
        {
            // drop whatever it was already after
            TargetCreatureField?.SetValue(monster, null);
            TargetStaticField?.SetValue(monster, null);
        }
    }
    // the hit pipeline cannot hurt a transformed critter on any client
    public static bool IsInvulnerable(Character c)
    {
        ZNetView nv = Access.NView(c);
        if (nv == null || !nv.IsValid()) return false;
        ZDO zdo = nv.GetZDO();
        return zdo.GetBool(Keys.Invulnerable) && IsTransformed(zdo);
    }
    private static void HandleRequest(Character c, string form, ZDOID caster, float duration, bool henNova = false)
    {
        ZNetView nv = Access.NView(c);
        if (nv == null || !nv.IsValid() || !nv.IsOwner())
        {
            Caster.Debug($"RPC for {form} reached a non-owner, ignored");
            return;
        }
        // validate again, a malformed request is not to be trusted
        if (!Eligibility.IsValidTarget(c, out string why))
        {
            Caster.Debug($"owner rejected {CurrentPrefabName(c)}: {why}");
            return;
        }
        GameObject formPrefab = ZNetScene.instance.GetPrefab(form);
        var info = CreatureCatalog.Get(form);
        // a hen-nova checks the form by its own rules
        bool eligible = henNova ? Eligibility.IsEmberFormEligible(form, out _)
                                : (info != null && info.FormEligible);
        if (formPrefab == null || info == null || !eligible)
        {
            Caster.Debug($"owner rejected form {form}");
            return;
        }
        Caster.Debug($"owner transforming {CurrentPrefabName(c)} -> {form} for {duration}s");
        ZDO zdo = nv.GetZDO();
        int formHash = formPrefab.name.GetStableHashCode();
        // timed on the server clock, so no client ticks its own.
        long expireTicks = ZNet.instance.GetTime().AddSeconds(Mathf.Max(0.5f, duration)).Ticks;
        // remember the caster; a hen-nova never arms the aggro
        WriteAggro(zdo, caster, Cfg.AggroOnTransform.Value && !henNova);
        // armoring goes on before the body change, so every replica
        // reads the flag when the new instance starts up
        zdo.Set(Keys.Invulnerable, henNova);
        if (henNova)
        {
            // the hen panics away from the caster, or from where it stands
            var casterGo = ZNetScene.instance.FindInstance(caster);
            zdo.Set(Keys.PanicCenter, casterGo != null ? casterGo.transform.position : c.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, HenStaff.RPC_FormPuff, form, c.transform.position);
        }
        // already wearing the new body (repeat hit)? the snapshot,
        // HP carry and equipment clearing are done. just push the clock.
        if (zdo.GetPrefab() == formHash)
        {
            zdo.Set(Keys.Expire, expireTicks);
            return;
        }
        float hpFraction;
        if (!IsTransformed(zdo))
        {
            // first touch: keep the original's state and health
            zdo.Set(Keys.Snapshot, Snapshot.Capture(zdo));
            zdo.Set(Keys.OrigHealth, c.GetHealth());
            zdo.Set(Keys.OrigMax, c.GetMaxHealth());
            hpFraction = HealthFraction(c);
        }
        else if (Cfg.HealthMode.Value != HealthCarryMode.Percent)
        {
            // already transformed, going into another body: the ORIGINAL
            // health is what gets carried, not the worn body's.
            float cur = Mathf.Max(1f, OriginalHealthNow(c, zdo));
            zdo.Set(Keys.OrigHealth, cur);
            float max = zdo.GetFloat(Keys.OrigMax, 0f);
            hpFraction = max > 0f ? Mathf.Clamp01(cur / max) : HealthFraction(c);
        }
        else
        {
            // percent mode carries the pool fraction on the worn body
            hpFraction = HealthFraction(c);
        }
        // the new body counts its entry health afresh
        zdo.Set(Keys.EntryHealth, -1f);
        zdo.Set(Keys.Expire, expireTicks);
        if (Cfg.HealthMode.Value == HealthCarryMode.Pool)
        {
            zdo.Set(Keys.PendingMaxHealth, zdo.GetFloat(Keys.OrigMax, c.GetMaxHealth()));
            zdo.Set(Keys.PendingHealthAbs, zdo.GetFloat(Keys.OrigHealth, c.GetHealth()));
        }
        else
        {
            zdo.Set(Keys.PendingHealth, hpFraction);
        }
        if (!Cfg.LetThemKeepTheirWeapons.Value)
        {
            foreach (int hash in Keys.Equipment)
                zdo.Set(hash, 0);
        }
        // a hen from the nova comes out tame
        if (henNova) zdo.Set(Keys.Tamed, true);
        zdo.SetPrefab(formHash);
        Effects.Broadcast(c.transform.position);
        RebuildInstance(nv);
    }
    // the HP the ORIGINAL body is owed, however many transforms the worn
    // body has had: its stored health minus what the worn body lost
    // since it came in.
    private static float OriginalHealthNow(Character c, ZDO zdo)
    {
        float orig = zdo.GetFloat(Keys.OrigHealth, -1f);
        float entry = zdo.GetFloat(Keys.EntryHealth, -1f);
        if (orig < 0f) return c.GetHealth();
        if (entry < 0f) return orig;
        // lost-HP carry: damage taken by the worn body is the same damage
        // the original owes
        return orig - Mathf.Max(0f, entry - c.GetHealth());
    }
    // called before the killing blow lands, so the worn body never
    // dies wearing the snapshot
    public static void BreakOnDeath(Character c)
    {
        if (!Breaking.Add(c.GetInstanceID())) return;
        Caster.Debug($"killing blow on polymorphed {CurrentPrefabName(c)}: breaking the spell");
        Revert(c, died: true);
    }
    // owner only: put the original back.
    public static void Revert(Character c)
    {
        Revert(c, died: false);
    }
    private static void Revert(Character c, bool died)
    {
        ZNetView nv = Access.NView(c);
        ZDO zdo = nv.GetZDO();
        byte[] snap = zdo.GetByteArray(Keys.Snapshot);
        int originalHash = Snapshot.ReadPrefab(snap);
        if (originalHash == 0 || ZNetScene.instance.GetPrefab(originalHash) == null)
        {
            Plugin.Log.LogWarning($"Can't revert {CurrentPrefabName(c)}: original prefab is missing (mod removed?). It stays in its current form.");
            ClearState(zdo);
            return;
        }
        // HP modes carry the original's health, percent mode carries the fraction
        bool hpBased = Cfg.HealthMode.Value != HealthCarryMode.Percent;
        float fraction = HealthFraction(c);
        float origHp = OriginalHealthNow(c, zdo);
        // in HP modes the spell ends in death when the original's health runs out
        bool finish = hpBased ? origHp <= 0f : died;
        string before = CurrentPrefabName(c);
        if (finish)
        {
            // keep the killing blow: the original wakes up and takes it itself
            var final = Access.LastHit(c);
            PendingKills[zdo.m_uid] = new PendingKill { Hit = final?.Clone(), Time = Time.time };
        }
        string after = ZNetScene.instance.GetPrefab(originalHash).name;
        Caster.Debug(finish
            ? $"reverting {before} -> {after}; the original takes the killing blow"
            : $"reverting {before} -> {after} at " + (hpBased ? $"{origHp:0.#} HP" : $"{fraction:P0}"));
        Snapshot.Restore(zdo, snap);
        ClearState(zdo);
        if (finish || !hpBased)
            zdo.Set(Keys.PendingHealth, finish ? 0f : fraction);
        else
            zdo.Set(Keys.PendingHealthAbs, origHp);
        // the original comes back angry at whoever polymorphed it
        zdo.Set(Keys.AggroPending, !finish && Cfg.AggroOnRevert.Value && zdo.GetLong(Keys.AggroUser) != 0);
        // the health the original wakes up with
        zdo.Set(Keys.Health, finish ? 1f : Mathf.Max(1f, hpBased ? origHp : 1f));
        zdo.SetPrefab(originalHash);
        Effects.Broadcast(c.transform.position);
        RebuildInstance(nv);
    }
    private static void ClearState(ZDO zdo)
    {
        zdo.Set(Keys.Snapshot, Array.Empty<byte>());
        zdo.Set(Keys.Expire, 0L);
        zdo.Set(Keys.OrigHealth, -1f);
        zdo.Set(Keys.OrigMax, -1f);
        zdo.Set(Keys.EntryHealth, -1f);
        zdo.Set(Keys.Invulnerable, false);
    }
    // remembers who polymorphed this critter; the revert side decides
    // whether the angry-original behavior uses it
    private static void WriteAggro(ZDO zdo, ZDOID caster, bool pending)
    {
        zdo.Set(Keys.AggroUser, caster.UserID);
        zdo.Set(Keys.AggroId, (int)caster.ID);
        zdo.Set(Keys.AggroPending, pending);
    }
    private static float HealthFraction(Character c)
    {
        float max = c.GetMaxHealth();
        return max > 0f ? Mathf.Clamp01(c.GetHealth() / max) : 1f;
    }
    // owner only: apply the carried health once the new body has
    // started up with its own defaults
    public static void ProcessPending(Character c, ZDO zdo)
    {
        float maxHealth = zdo.GetFloat(Keys.PendingMaxHealth, -1f);
        if (maxHealth > 0f)
        {
            zdo.Set(Keys.PendingMaxHealth, -1f);
            // the new body takes the original's max health
            c.SetMaxHealth(maxHealth);
        }
        float pending = zdo.GetFloat(Keys.PendingHealth, -1f);
        if (pending >= 0f)
        {
            zdo.Set(Keys.PendingHealth, -1f);
            float max = c.GetMaxHealth();
            c.SetHealth(Mathf.Clamp(max * pending, 1f, max));
        }
        // absolute carry: the body wakes up at the same wounded number
        float pendingAbs = zdo.GetFloat(Keys.PendingHealthAbs, -1f);
        if (pendingAbs >= 0f)
        {
            zdo.Set(Keys.PendingHealthAbs, -1f);
            c.SetHealth(Mathf.Clamp(pendingAbs, 1f, c.GetMaxHealth()));
        }
        // every transform resets the entry health, so the next wear
        // counts its own damage from here
        if (IsTransformed(zdo) && zdo.GetFloat(Keys.EntryHealth, -1f) < 0f)
            zdo.Set(Keys.EntryHealth, c.GetHealth());
        // the revert landed with a killing blow: give the original it
        if (PendingKills.TryGetValue(zdo.m_uid, out var kill))
        {
            PendingKills.Remove(zdo.m_uid);
            zdo.Set(Keys.AggroPending, false);
            if (Time.time - kill.Time < 10f && !c.IsDead())
            {
                HitData hit = kill.Hit ?? new HitData();
                // overwhelms any resistance, so the original dies for real
                hit.m_damage = new HitData.DamageTypes { m_damage = (c.GetHealth() + 1f) * 10f };
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                if (hit.m_point == Vector3.zero) hit.m_point = c.transform.position + Vector3.up;
                Caster.Debug($"finishing original {CurrentPrefabName(c)}");
                c.Damage(hit);
                return;
            }
        }
        // armed by a transform or a revert: fires once the new body is up
        if (zdo.GetBool(Keys.AggroPending))
        {
            zdo.Set(Keys.AggroPending, false);
            var user = new ZDOID(zdo.GetLong(Keys.AggroUser), (uint)zdo.GetInt(Keys.AggroId));
            GameObject go = ZNetScene.instance.FindInstance(user);
            Character caster = go != null ? go.GetComponent<Character>() : null;
            if (caster != null && !caster.IsDead()) Aggro(c, caster);
        }
    }
    // time limit. a dying critter does not step back into its
    // original body.
    public static void CheckExpiry(Character c, ZDO zdo)
    {
        long expire = zdo.GetLong(Keys.Expire);
        if (expire <= 0 || c.IsDead() || !IsTransformed(zdo)) return;
        if (ZNet.instance.GetTime().Ticks >= expire) Revert(c);
    }
    private static void Aggro(Character c, Character caster)
    {
        BaseAI ai = c.GetBaseAI();
        if (ai == null) return;
        try
        {
            // OnDamaged drives the aggro; without it the target field is set directly
            if (OnDamagedMethod != null)
                OnDamagedMethod.Invoke(ai, new object[] { 0f, caster });
            else if (ai is MonsterAI && TargetCreatureField != null)
                TargetCreatureField.SetValue(ai, caster);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Aggro failed: {e.Message}");
        }
    }
    // a critter's body cannot change in place: its components are fixed
    // when the instance is built. throw the instance away and let the
    // world spawn the new body from the ZDO.
    public static void RebuildInstance(ZNetView nv)
    {
        if (nv == null) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return;
        nv.ResetZDO();
        Access.Instances(ZNetScene.instance).Remove(zdo);
        UnityEngine.Object.Destroy(nv.gameObject);
    }
}
