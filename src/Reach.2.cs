using System.Collections.Generic;
using UnityEngine;

namespace ChaosPolymorph
{
    // ------------------------------------------------------------------
    // Character.GetCharactersInRange is centre-to-centre: a large creature's
    // collider can reach well past its centre, so it may never be in range.
    // For each candidate we measure the centre distance first, then swap in
    // the closest collider point — without widening the whole net.
    //
    // The list includes the player himself (it is a Character).
    // ------------------------------------------------------------------
    internal static class Reach
    {
        public static List<Character> InRange(Vector3 center, float radius)
        {
            var near = new List<Character>();
            // The 6 m margin lets centres up to 6 m outside the radius be considered; a body whose
            // collider reaches in from farther is still missed.
            Character.GetCharactersInRange(center, radius + 6f, near);

            var result = new List<Character>();
            foreach (var ch in near)
            {
                if (ch == null) continue;
                float d = Vector3.Distance(center, ch.transform.position);
                if (d > radius)
                {
                    // The root collider is preferred; otherwise the first child collider stands
                    // for the whole body.
                    var col = ch.GetComponent<Collider>() ?? ch.GetComponentInChildren<Collider>();
                    // Without an enabled collider, a centre outside the radius excludes the
                    // creature.
                    if (col == null || !col.enabled) continue;
                    d = Vector3.Distance(center, col.ClosestPoint(center));
                }
                if (d <= radius) result.Add(ch);
            }
            return result;
        }
    }
}
