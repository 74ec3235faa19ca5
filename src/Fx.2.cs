/*
 * Plays creature effect prefabs while leaving out parts that could deal damage, spawn bodies or be
 * played twice over the network. CreatureSound walks a creature prefab's idle, alerted, hit and
 * death lists in that order and hands each to PlaySounds. It stops at the first list that yields a
 * sound and logs every entry's decision through Caster.Debug. Play applies the same damage and
 * body filter to any effect list without the sound test, and HasAny tells whether a list has any
 * enabled prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class Fx
    {
        public static void CreatureSound(string form, Vector3 pos, bool isCaster)
        {
            // The creature is looked up by its prefab name; with no scene or no prefab, nothing
            // plays.
            GameObject proto = ZNetScene.instance?.GetPrefab(form);
            if (proto == null) { Caster.Debug("sound: no prefab " + form); return; }

            var ai = proto.GetComponent<BaseAI>();
            var ch = proto.GetComponent<Character>();

            var order = new List<KeyValuePair<string, EffectList>>()
            {
                new KeyValuePair<string, EffectList>("idle", ai != null ? ai.m_idleSound : null),
                new KeyValuePair<string, EffectList>("alerted", ai != null ? ai.m_alertedEffects : null),
                new KeyValuePair<string, EffectList>("hit", ch != null ? ch.m_hitEffects : null),
                new KeyValuePair<string, EffectList>("death", ch != null ? ch.m_deathEffects : null),
            };

            var sb = new System.Text.StringBuilder("sound for " + form + ":");
            foreach (var kv in order)
            {
                int n = PlaySounds(kv.Value, pos, isCaster, sb, kv.Key);
                if (n > 0)
                {
                    // the caster plays every component it is safe to, the
                    // receiver every local one.
                    Caster.Debug(sb + " -> played " + kv.Key);
                    return;
                }
            }
            Caster.Debug(sb + " -> nothing playable");
        }

        private static int PlaySounds(EffectList list, Vector3 pos, bool isCaster,
            System.Text.StringBuilder report, string label)
        {
            report.Append(" [" + label + ":");
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
            { report.Append(" empty]"); return 0; }

            int played = 0;
            foreach (var d in list.m_effectPrefabs)
            {
                if (d == null || d.m_prefab == null) { report.Append(" null"); continue; }
                var go = d.m_prefab;
                bool sound = go.GetComponentInChildren<ZSFX>(true) != null
                          || go.GetComponentInChildren<AudioSource>(true) != null;
                bool synced = go.GetComponent<ZNetView>() != null;

                // a character's own hit/death prefab can be unsafe: an Aoe
                // deals knockback and damage, a Ragdoll or Character spawns a body.
                bool unsafeFx = go.GetComponentInChildren<Aoe>(true) != null
                             || go.GetComponentInChildren<Ragdoll>(true) != null
                             || go.GetComponentInChildren<Character>(true) != null;

                // The first matching reason wins, so a disabled entry reads "disabled" even when
                // it is also unsafe. Only an enabled, safe sound that is local, or that runs on
                // the caster, reaches "PLAY".
                string decision =
                    !d.m_enabled ? "disabled" :
                    !sound       ? "not a sound" :
                    unsafeFx     ? "unsafe" :
                    (synced && !isCaster) ? "net (caster plays)" :
                    "PLAY";
                report.Append(" " + go.name + "=" + decision);
                if (decision != "PLAY")
                {
                    // This is reached only on a receiver, for a networked sound the caster
                    // instantiates. Counting it makes the receiver stop at the same list as the
                    // caster instead of falling through to the next one.
                    if (synced && sound && !unsafeFx && d.m_enabled) played++;  // the caster plays it
                    continue;
                }

                // The prefab is spawned unrotated at the given position.
                Object.Instantiate(go, pos, Quaternion.identity);
                played++;
            }
            report.Append("]");
            return played;
        }

        public static bool HasAny(EffectList l)
            => l != null && l.m_effectPrefabs != null &&
               System.Linq.Enumerable.Any(l.m_effectPrefabs,
                   d => d != null && d.m_enabled && d.m_prefab != null);

        // plays the local, harmless parts of any EffectList.
        public static void Play(EffectList list, Vector3 pos, Quaternion rot, float scale)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (var d in list.m_effectPrefabs)
            {
                if (d == null || !d.m_enabled || d.m_prefab == null) continue;
                var go = d.m_prefab;
                // Networked prefabs are skipped outright here, whereas PlaySounds counts them as
                // played by the caster.
                if (go.GetComponent<ZNetView>() != null) continue;                 // networked
                if (go.GetComponentInChildren<Aoe>(true) != null) continue;        // deals knockback+damage
                if (go.GetComponentInChildren<Ragdoll>(true) != null) continue;
                if (go.GetComponentInChildren<Character>(true) != null) continue;
                var fx = Object.Instantiate(go, pos, rot);
                // The spawned copy is scaled only when scale differs from 1; for example, 0.5
                // halves its prefab scale.
                if (!Mathf.Approximately(scale, 1f)) fx.transform.localScale *= scale;
            }
        }
    }
}
