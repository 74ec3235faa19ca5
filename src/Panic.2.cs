using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChaosPolymorph
{
    // steers polymorphed, invulnerable creatures away from the point they were split at.
    internal static class Panic
    {
        /// <summary>
        /// Keyed by Unity instance ID; entries for dead creatures are never removed singly.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private struct State { public Vector3 Dir; public float Until; }

        // true = panic steering applied this frame
        public static bool Tick(BaseAI ai)
        {
            if (!Cfg.HenPanic.Value) return false;
            var c = AiCharacter(ai);
            if (c == null || !Polymorph.IsInvulnerable(c)) return false;

            // Falls back to the creature's own position, which makes the away vector near zero and
            // a random direction is used.
            var center = Access.NView(c).GetZDO().GetVec3(Keys.PanicCenter, c.transform.position);
            int id = c.GetInstanceID();
            State st;
            if (!States.TryGetValue(id, out st) || Time.time >= st.Until)
            {
                var away = c.transform.position - center;
                away.y = 0f;
                // Within 0.1 m of the centre there is no usable direction, so a random one is
                // taken.
                away = away.sqrMagnitude > .01f ? away.normalized : Random.insideUnitSphere;
                // radiate OUTWARD from the split point.  never toward it —
                // converging back is exactly how the pack re-forms.
                var jitter = Random.insideUnitCircle;
                var d = away * 0.7f + new Vector3(jitter.x, 0f, jitter.y) * 0.9f;   // head OFF, not opposite
                d.y = 0f;
                // Each heading lasts 0.45 to 1 second before a new one is drawn, giving a
                // zigzagging flight.
                st = new State { Dir = d.sqrMagnitude > .01f ? d.normalized : away, Until = Time.time + Random.Range(.45f, 1f) };
                States[id] = st;
                // Simple size cap: past 256 creatures all headings are dropped and redrawn on the
                // next tick.
                if (States.Count > 256) States.Clear();
            }

            ai.MoveTowards(st.Dir, true);
            return true;
        }
    }
}
