/*
 * Returns the characters within a sphere, measured to each one's collider surface when its pivot
 * lies outside the radius.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class Reach
    {
        /// <summary>Characters within a sphere, judged by how close each one *is* — not how deep its pivot sits.</summary>
        public static List<Character> InRange(Vector3 center, float radius)
        {
            var raw = new List<Character>();
            // The 6 m margin gathers characters whose pivot lies beyond the radius, so the
            // collider test below can still admit them; a pivot farther than radius + 6 is never
            // tested.
            Character.GetCharactersInRange(center, radius + 6f, raw);

            var result = new List<Character>();
            foreach (var c in raw)
            {
                if (c == null) continue;

                // A tall creature's pivot can sit well away from its body. The pivot is only a
                // fallback; when a collider is available we judge by its closest point.
                var d = Vector3.Distance(center, c.transform.position);
                if (d > radius)
                {
                    // The character's own collider is tried first, then any child collider; a
                    // missing or disabled collider leaves the pivot's verdict.
                    var col = c.GetComponent<Collider>() ?? c.GetComponentInChildren<Collider>();
                    if (col == null || !col.enabled) continue;
                    // For example, with radius 5, a pivot at 7 m but a collider surface at 4.5 m
                    // counts as in range.
                    d = Vector3.Distance(center, col.ClosestPoint(center));
                }

                if (d <= radius) result.Add(c);
            }

            return result;
        }
    }
}
