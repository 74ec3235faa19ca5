using System.Collections.Generic;
using UnityEngine;

namespace ChaosPolymorph
{
    // The burst itself. Each target is transformed through an RPC on its own
    // ZNetView, so whichever client owns it applies the change.
    internal static class Caster
    {
        /// <summary>
        /// Shared list reused across bursts to avoid allocation; Blast is not reentrant.
        /// </summary>
        static readonly List<Character> Hits = new List<Character>();

        public static void Debug(string msg)
        {
            if (Cfg.Verbose.Value) Plugin.Log.LogInfo("[debug] " + msg);
        }

        public static void Blast(Player caster, Vector3 pos, float duration, Character directHit)
        {
            // The catalog must exist before the pool is used.
            if (!CreatureCatalog.EnsureBuilt()) return;

            var pool = KillTracker.GetPool(caster);

            Hits.Clear();
            Hits.AddRange(Reach.InRange(pos, Cfg.BlastRadius.Value));
            // The direct hit is added once even when the radius search missed it, so it never gets
            // two RPCs.
            if (directHit != null && !Hits.Contains(directHit)) Hits.Add(directHit); // direct hit may lie outside the radius

            Debug($"Burst at {pos} r={Cfg.BlastRadius.Value} dur={duration}s direct={(directHit != null ? Polymorph.CurrentPrefabName(directHit) : "none")} " +
                  $"caught={Hits.Count} pool={pool.Count} [{string.Join(",", pool)}]");

            int caught = 0;
            bool anyEligible = false;
            foreach (var hit in Hits)
            {
                string hitName = hit ? Polymorph.CurrentPrefabName(hit) : "null";
                if (!Eligibility.IsValidTarget(hit, out var why))
                {
                    if (!(hit is Player)) Debug("  skip " + hitName + ": " + why); // players are skipped silently
                    continue;
                }
                anyEligible = true;
                // Forms are picked against the creature's first shape, so a polymorphed creature
                // is not matched against its borrowed one.
                string origin = Polymorph.GetOriginalPrefabName(hit) ?? hitName; // it may already be polymorphed

                // Forms come from the caster's own kill pool.
                string form = CreatureCatalog.PickForm(pool, origin, hitName);
                if (form == null) { Debug("  skip " + hitName + ": no usable form in pool"); continue; }

                Debug($"  {hitName} -> {form} (owner {Access.NView(hit).GetZDO().GetOwner()})");
                // The RPC goes to the target's own network view, so the client that owns the
                // creature applies the change.
                Access.NView(hit).InvokeRPC(Polymorph.RPC_Polymorph, form, caster.GetZDOID(), duration);
                caught++;
            }

            if (!Cfg.ShowMessages.Value) return;
            // The empty-pool message shows only when some target qualified, so a burst on empty
            // ground stays silent.
            if (anyEligible && caught == 0)
                caster.Message(MessageHud.MessageType.TopLeft, "The chaos has no shapes to borrow. Slay more creatures.");
            else if (caught > 0)
                caster.Message(MessageHud.MessageType.TopLeft, caught == 1 ? "1 creature polymorphed" : $"{caught} creatures polymorphed");
        }
    }
}
