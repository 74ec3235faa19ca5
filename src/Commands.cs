/*
 * Registers five console commands with the Jotunn command manager and implements them: two reports
 * on the local player's shape pool and on eitr costs, and three cheat-flagged testing commands
 * that add shapes to the pool, remove them, or toggle staff cooldowns. The commands read the local
 * player, the creature catalog and the config when they run, and all output goes through Print.
 * Print does nothing when no game console instance exists.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class Commands
    {
        /// <summary>
        /// Nothing here runs until Register is called, and each command becomes available only
        /// after it is added.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new PoolCommand());
            CommandManager.Instance.AddConsoleCommand(new EitrCommand());
            CommandManager.Instance.AddConsoleCommand(new LearnCommand());
            CommandManager.Instance.AddConsoleCommand(new ForgetCommand());
            CommandManager.Instance.AddConsoleCommand(new NoCooldownCommand());
        }

        internal static void Print(string s)
        {
            Console.instance?.Print(s);
        }
    }

    internal class PoolCommand : ConsoleCommand
    {
        public override string Name => "chaospoly_pool";
        public override string Help => "List the shapes your Chaos Polymorph staff can use, with their biome tier.";

        /// <summary>
        /// Refuses to run until a local player exists and the catalog can be built, because tiers
        /// and eligibility come from that catalog.
        /// </summary>
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !CreatureCatalog.EnsureBuilt())
            {
                Commands.Print("Load into a world first.");
                return;
            }
            HashSet<string> kills = KillTracker.GetKills(p);
            HashSet<string> pool = KillTracker.GetPool(p);
            // Sorts by biome tier first and then alphabetically. A name missing from the catalog
            // sorts at Cfg.UnknownTier.
            foreach (string pf in pool.OrderBy(CreatureCatalog.TierOf).ThenBy(x => x))
            {
                CreatureInfo i = CreatureCatalog.Get(pf);
                // A pooled name with no catalog entry is labelled "unknown prefab"; otherwise the
                // entry's eligibility and block reason are shown.
                string usable = i == null ? "unknown prefab"
                    : i.FormEligible ? "usable" : ("blocked: " + i.FormBlockReason);
                // Any pooled shape not recorded as a kill is labelled as trophy-known.
                string src = kills.Contains(pf) ? "killed" : "trophy";
                Commands.Print($"T{CreatureCatalog.TierOf(pf)} {pf} [family {CreatureCatalog.Family(pf)}] ({src}, {usable})");
            }
            Commands.Print($"{pool.Count} shapes known.");
        }
    }

    internal class EitrCommand : ConsoleCommand
    {
        public override string Name => "chaospoly_eitr";
        public override string Help => "Show your max eitr and what one polymorph cast costs right now.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Commands.Print($"Max eitr {p.GetMaxEitr():0}, cast cost {StaffRuntime.EitrCost(p):0} ({Cfg.EitrMode.Value}).");
            // Lists the configured duration for qualities 1 through 6, for example "Q1 …s, Q2 …s",
            // one figure per quality.
            Commands.Print("Duration by quality: " + string.Join(", ", Enumerable.Range(1, 6)
                .Select(q => $"Q{q} {Cfg.DurationForQuality(q):0.#}s")));
        }
    }

    internal class LearnCommand : ConsoleCommand
    {
        public override string Name => "chaospoly_learn";
        public override string Help => "[prefab] Add a shape to your pool (testing).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Get matches case-insensitively, so a typed name in any casing is accepted.
            if (args.Length < 1 || CreatureCatalog.Get(args[0]) == null) { Commands.Print("Unknown creature prefab."); return; }
            // Stores the catalog's own Name instead of the typed argument, so the pool keeps the
            // prefab's exact casing.
            KillTracker.Add(Player.m_localPlayer, CreatureCatalog.Get(args[0]).Name);
            Commands.Print($"Learned {args[0]}.");
        }
    }

    internal class ForgetCommand : ConsoleCommand
    {
        public override string Name => "chaospoly_forget";
        public override string Help => "[prefab|all] Remove killed shapes from your pool (testing). Trophy-known shapes come back unless KnownTrophiesCountAsKills is off.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (args.Length < 1) { Commands.Print("Usage: chaospoly_forget <prefab|all>"); return; }
            // The argument goes to KillTracker.Remove unchanged, and its bool result picks the
            // message.
            bool removed = KillTracker.Remove(Player.m_localPlayer, args[0]);
            Commands.Print(removed ? $"Forgot {args[0]}." : "Nothing to forget.");
        }
    }

    internal class NoCooldownCommand : ConsoleCommand
    {
        public override string Name => "chaospoly_nocooldown";
        public override string Help => "Toggle both staffs' cooldowns off/on for this session (testing).";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Flips a shared static flag, so the setting holds until it is toggled again or the
            // game restarts.
            HenStaff.NoCooldown = !HenStaff.NoCooldown;
            Commands.Print(HenStaff.NoCooldown ? "Staff cooldowns OFF until restart." : "Staff cooldowns back ON.");
        }
    }
}
