/*
 * Plays effects at a position while leaving out prefabs that carry gameplay components.
 * CreatureSound looks up a creature prefab in the ZNetScene and tries its idle, alerted, hit and
 * death lists in that order. It stops at the first list where PlaySounds counts a sound, and logs
 * each list's verdicts through Caster.Debug. Both PlaySounds and Play skip prefabs holding an Aoe,
 * Ragdoll or Character. Play also skips every networked prefab, whereas PlaySounds lets only the
 * caster instantiate networked sounds. HasAny reports whether a list has anything enabled to play.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class Fx
    {
        /// <summary>A creature prefab's own sound at a position (first playable of idle -> alerted -> hit -> death).</summary>
        public static void CreatureSound(string form, Vector3 pos, bool isCaster)
        {
            // With no ZNetScene instance the lookup yields null too, and the call only logs and
            // returns.
            var go = ZNetScene.instance?.GetPrefab(form);
            if (go == null)
            {
                Caster.Debug("sound: no prefab " + form);
                return;
            }
            var ai = go.GetComponent<BaseAI>();
            var c = go.GetComponent<Character>();
            // The list order sets the preference. An entry is null when the prefab lacks a BaseAI
            // or Character, and PlaySounds reports such an entry as empty.
            var lists = new List<KeyValuePair<string, EffectList>>
            {
                new KeyValuePair<string, EffectList>("idle", ai != null ? ai.m_idleSound : null),
                new KeyValuePair<string, EffectList>("alerted", ai != null ? ai.m_alertedEffects : null),
                new KeyValuePair<string, EffectList>("hit", c != null ? c.m_hitEffects : null),
                new KeyValuePair<string, EffectList>("death", c != null ? c.m_deathEffects : null),
            };
            // One report grows across all lists, so the success log also shows the verdicts of the
            // lists tried before.
            var report = new StringBuilder("sound for " + form + ":");
            foreach (var kv in lists)
                if (PlaySounds(kv.Value, pos, isCaster, report, kv.Key) > 0)
                {
                    Caster.Debug(report + " -> played " + kv.Key);
                    return;
                }
            Caster.Debug(report + " -> nothing playable");
        }

        /// <summary>
        /// Instantiates the sound prefabs of one list, noting each one's verdict in the report.
        /// Networked sounds are left to the caster but still count as played.
        /// </summary>
        private static int PlaySounds(EffectList list, Vector3 pos, bool isCaster,
                                      StringBuilder report, string label)
        {
            report.Append(" [" + label + ":");
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
            {
                report.Append(" empty]");
                return 0;
            }
            int played = 0;
            foreach (var e in list.m_effectPrefabs)
            {
                if (e == null || e.m_prefab == null)
                {
                    report.Append(" null");
                    continue;
                }
                var p = e.m_prefab;
                // The true argument includes inactive children, so sound components on disabled
                // child objects still count.
                bool hasSfx = p.GetComponentInChildren<ZSFX>(true) != null
                              || p.GetComponentInChildren<AudioSource>(true) != null;
                bool isNet = p.GetComponent<ZNetView>() != null;
                bool isUnsafe = p.GetComponentInChildren<Aoe>(true) != null
                                || p.GetComponentInChildren<Ragdoll>(true) != null
                                || p.GetComponentInChildren<Character>(true) != null;
                // The first failing check wins, in this order: disabled, no audio, unsafe, then
                // networked on a non-caster.
                string verdict = !e.m_enabled ? "disabled"
                                 : !hasSfx ? "not a sound"
                                 : isUnsafe ? "unsafe"
                                 : isNet && !isCaster ? "net (caster plays)" : "PLAY";
                report.Append(" " + p.name + "=" + verdict);
                // A networked sound that would otherwise play is counted on every client.
                // Non-casters therefore stop at the same list as the caster instead of moving on
                // and playing a sound from a later list.
                if (verdict != "PLAY") { if (isNet && hasSfx && !isUnsafe && e.m_enabled) played++; continue; }
                Object.Instantiate(p, pos, Quaternion.identity);
                played++;
            }
            report.Append("]");
            return played;
        }

        /// <summary>Whether a list has any enabled effect with a prefab.</summary>
        public static bool HasAny(EffectList l)
            => l?.m_effectPrefabs != null && l.m_effectPrefabs.Any(d => d != null && d.m_enabled && d.m_prefab != null);

        /// <summary>Plays an effect list at a position — its sounds, particles, and world-fx prefabs.</summary>
        public static void Play(EffectList list, Vector3 pos, Quaternion rot, float scale)
        {
            // A null list, or one without a prefab array, plays nothing.
            if (list?.m_effectPrefabs == null) return;
            foreach (var e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                var prefab = e.m_prefab;
                if (prefab.GetComponent<ZNetView>() != null) continue;            // network prefabs, not one-way fx
                if (prefab.GetComponentInChildren<Aoe>(true) != null) continue;   // carries its own AoE
                // ragdolls and characters are not plain effects
                if (prefab.GetComponentInChildren<Ragdoll>(true) != null) continue;
                if (prefab.GetComponentInChildren<Character>(true) != null) continue;
                var go = Object.Instantiate(prefab, pos, rot);
                // The scale multiplies the prefab's own local scale: scale 2 on a prefab at 0.5
                // gives 1. A scale of about 1 leaves it untouched.
                if (!Mathf.Approximately(scale, 1f)) go.transform.localScale *= scale;
            }
        }
    }
}
