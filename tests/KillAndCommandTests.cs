using System.Linq;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class KillAndCommandTests
    {
        static string Kills => World.Player.m_customData.TryGetValue("ChaosPolymorph_Kills", out var k) ? k : "";

        [Fact]
        public void AKillIsCreditedOnceWithAMessageForAShape()
        {
            World.Start();
            var first = World.Run("spawn Boar 2", "hit Boar 1000");
            Assert.Equal("Boar", Kills);
            Assert.Contains("[TopLeft] Chaos learns a new shape: Boar", first);
            Assert.DoesNotContain(World.Run("hit Boar 1000"), l => l.Contains("learns"));
            // A boss is not a shape: recorded, silently.
            Assert.DoesNotContain(World.Run("spawn Eikthyr", "hit Eikthyr 1000"), l => l.Contains("learns"));
            Assert.Equal("Boar,Eikthyr", Kills);
        }

        [Fact]
        public void ADeathWithNoPlayerBehindTheLastHitCreditsNobody()
        {
            World.Start();
            World.Run("spawn Deer");
            World.Creatures("Deer").Single().Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
            GameHost.Frame();
            Assert.Empty(World.Creatures("Deer"));
            Assert.Equal("", Kills);
        }

        [Fact]
        public void AKnownTrophyPutsItsCreatureInThePoolButNotInTheKills()
        {
            World.Start();
            World.Run("spawn TrophyNeck");
            Assert.Contains("Neck", KillTracker.GetPool(World.Player));
            Assert.Empty(KillTracker.GetKills(World.Player));
            using (World.Set(Cfg.KnownTrophiesCountAsKills, false))
                Assert.Empty(KillTracker.GetPool(World.Player));
        }

        [Fact]
        public void PoolListsTheShapesByTierThenName()
        {
            World.Start();
            var output = World.Run("chaospoly_learn Greydwarf", "chaospoly_learn Deer", "chaospoly_learn Deathsquito", "spawn TrophyBoar", "chaospoly_pool");
            Assert.Equal(new[]
            {
                "[Console] T1 Boar [family Boar] (trophy, usable)",
                "[Console] T1 Deer [family Deer] (killed, usable)",
                "[Console] T2 Greydwarf [family Greydwarf] (killed, usable)",
                "[Console] T5 Deathsquito [family Deathsquito] (killed, blocked: flying)",
                "[Console] 4 shapes known.",
            }, output.Skip(output.Count - 5));

            var player = World.Player;
            Player.m_localPlayer = null;
            try { Assert.Contains("[Console] Load into a world first.", World.Run("chaospoly_pool")); }
            finally { Player.m_localPlayer = player; }
        }

        [Fact]
        public void EitrShowsTheCastCostInItsModeAndTheDurations()
        {
            World.Start();
            var output = World.Run("chaospoly_eitr");
            Assert.Contains("[Console] Max eitr 100, cast cost 60 (PercentOfMax).", output);
            Assert.Contains("[Console] Duration by quality: Q1 5s, Q2 9.3s, Q3 12.9s, Q4 15.9s, Q5 18.5s, Q6 20.8s", output);
            using (World.Set(Cfg.EitrMode, EitrCostMode.Flat))
                Assert.Contains("[Console] Max eitr 100, cast cost 40 (Flat).", World.Run("chaospoly_eitr"));
        }

        [Fact]
        public void LearnStoresTheCatalogsSpellingAndRefusesUnknownPrefabs()
        {
            World.Start();
            Assert.Contains("[Console] Learned boar.", World.Run("chaospoly_learn boar"));
            Assert.Equal("Boar", Kills);
            Assert.Contains("[Console] Unknown creature prefab.", World.Run("chaospoly_learn Wood"));
            Assert.Contains("[Console] Unknown creature prefab.", World.Run("chaospoly_learn"));
        }

        [Fact]
        public void ForgetRemovesOneOrAll()
        {
            World.Start();
            World.Run("chaospoly_learn Boar", "chaospoly_learn Deer", "chaospoly_learn Neck");
            Assert.Contains("[Console] Forgot Boar.", World.Run("chaospoly_forget Boar"));
            Assert.Contains("[Console] Nothing to forget.", World.Run("chaospoly_forget Boar"));
            Assert.Contains("[Console] Usage: chaospoly_forget <prefab|all>", World.Run("chaospoly_forget"));
            Assert.Contains("[Console] Forgot all.", World.Run("chaospoly_forget all"));
            Assert.Equal("", Kills);
            Assert.Contains("[Console] Nothing to forget.", World.Run("chaospoly_forget all"));
        }

        [Fact]
        public void NoCooldownToggles()
        {
            World.Start();
            bool before = HenStaff.NoCooldown;
            var output = World.Run("chaospoly_nocooldown", "chaospoly_nocooldown");
            Assert.Equal(before, HenStaff.NoCooldown);
            Assert.Contains("[Console] Staff cooldowns OFF until restart.", output);
            Assert.Contains("[Console] Staff cooldowns back ON.", output);
        }

        [Fact]
        public void TiersComeFromConfigThenVanillaThenSpawnsThenHealth()
        {
            World.Start();
            using (World.Set(Cfg.TierOverrides, "Troll:3"))
            {
                CreatureInfo Info(string n) => CreatureCatalog.Get(n);
                Assert.Equal((3, "config"), (Info("Troll").Tier, Info("Troll").TierSource));
                Assert.Equal((1, "vanilla"), (Info("Boar").Tier, Info("Boar").TierSource));
                Assert.Equal((1, "spawns"), (Info("Hen").Tier, Info("Hen").TierSource));
                // An ocean-only spawn gives no tier, so health decides: 800 hp is tier 4.
                Assert.Equal((4, "health"), (Info("Serpent").Tier, Info("Serpent").TierSource));
            }
        }

        [Fact]
        public void FamiliesDropVariantSuffixesButKeepTheFirstPart()
        {
            World.Start();
            Assert.Equal("Greydwarf_Shaman", CreatureCatalog.Family("Greydwarf_Shaman_Frozen"));
            Assert.Equal("Skeleton", CreatureCatalog.Family("Skeleton_Meadows_noarcher"));
            Assert.Equal("Frozen", CreatureCatalog.Family("Frozen_Sleeping"));
        }

        [Fact]
        public void ExclusionListsMatchWholeNamesAndAnchoredWildcards()
        {
            World.Start();
            Assert.True(Cfg.IsExcludedTarget("serpent"));
            Assert.False(Cfg.IsExcludedTarget("SerpentKing"));
            Assert.True(Cfg.IsExcludedTarget("Skeleton_Summoned"));
            Assert.False(Cfg.IsExcludedTarget("Skeleton_Summoned2"));
            Assert.True(Cfg.IsExcludedForm("Aspect_Hunt"));
            Assert.False(Cfg.IsExcludedForm("Boss_Aspect_Hunt"));
            Assert.False(Cfg.IsMaskExcluded("TrollFrost"));
            Assert.True(Cfg.IsEmberExcluded("TrollFrost"));
        }
    }
}
