/*
 * Steers polymorphed, invulnerable creatures away from the point where the spell hit. Tick returns
 * true when it has moved the creature, false when the caller should run the normal AI. The
 * character comes from BaseAI's private m_character through a Harmony field reference, and the
 * centre from the creature's ZDO. Each creature's current bearing and its expiry are held in a
 * static dictionary keyed by Unity instance ID, shared across all creatures.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// Moves an invulnerable polymorphed creature away from its stored panic centre: each run
    /// picks ONE bearing away from the centre with a random left/right wobble, so clustered
    /// animals fan out, and holds it for under a second. No endpoints are computed.
    /// </summary>
    internal static class Panic
    {
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private struct State
        {
            public Vector3 Dir;
            public float Until;
        }

        /// <summary>Pure movement (false -> caller does the creature's normal thinking).</summary>
        public static bool Tick(BaseAI ai)
        {
            if (!Cfg.HenPanic.Value) return false;
            var c = AiCharacter(ai);
            if (c == null || !Polymorph.IsInvulnerable(c)) return false;
            // With no stored centre it falls back to the creature's own position, so the away
            // vector below is zero and a random bearing is used.
            var center = Access.NView(c).GetZDO().GetVec3(Keys.PanicCenter, c.transform.position);
            int id = c.GetInstanceID();
            State st;
            if (!States.TryGetValue(id, out st) || Time.time >= st.Until)
            {
                // ONE bearing per run: away from the centre plus a left/right wobble,
                // so a cluster of animals fans out to different sides.
                var away = c.transform.position - center;
                away.y = 0f;
                // Within 0.1 m of the centre (squared 0.01) there is no usable direction, so a
                // random one is taken; its height is removed when d.y is zeroed below.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Random.insideUnitSphere;
                var wob = Random.insideUnitCircle;
                // The wobble (up to 0.9) can outweigh the away part (0.7). Away (1,0,0) with
                // wobble (0,1) gives (0.7,0,0.9), about 52° to the side.
                var d = away * 0.7f + new Vector3(wob.x, 0f, wob.y) * 0.9f;
                d.y = 0f;
                // each run lasts 0.45-1.0 s
                st = new State { Dir = d.sqrMagnitude > 0.01f ? d.normalized : away, Until = Time.time + Random.Range(0.45f, 1f) };
                States[id] = st;
                // Clearing drops every run, but living creatures simply pick a new bearing on
                // their next Tick.
                if (States.Count > 256) States.Clear();   // dead creatures never Tick again
            }
            ai.MoveTowards(st.Dir, true);
            return true;
        }
    }
}
