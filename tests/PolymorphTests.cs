using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class PolymorphTests
    {
        static readonly int RightItem = "RightItem".GetStableHashCode();

        static List<string> Cast() => World.Run("attack", "wait 0.5");

        static void Arm(string target, int count, params string[] shapes)
        {
            World.Start();
            World.Run($"spawn {target} {count}", "spawn StaffChaosPolymorph", "equip StaffChaosPolymorph");
            foreach (var s in shapes) World.Run("chaospoly_learn " + s);
        }

        [Fact]
        public void TheCastPaysItsEitrAndACooldownRefusesTheNext()
        {
            Arm("Greydwarf", 1, "Boar");
            Cast();
            Assert.InRange(World.Player.GetEitr(), 40f, 43f);
            using (World.Set(Cfg.EitrMode, EitrCostMode.Flat))
            {
                Cast();
                Assert.InRange(World.Player.GetEitr(), 2f, 6f);
                using (World.Set(Cfg.CooldownSeconds, 30f))
                    Assert.Contains(Cast(), l => l.StartsWith("[TopLeft] The chaos is still settling ("));
            }
            using (World.Set(Cfg.EitrPercentOfMax, 0.1f))
                Assert.Equal(20f, StaffRuntime.EitrCost(World.Player));
        }

        [Fact]
        public void TheBurstGivesEveryTargetAFormAndANewBody()
        {
            Arm("Greydwarf", 3, "Boar");
            var ids = World.Creatures("Greydwarf").Select(c => World.Zdo(c).m_uid).ToList();
            var output = Cast();
            Assert.Contains("[TopLeft] 3 creatures polymorphed", output);
            Assert.Equal(3, World.InScene("vfx_odin_despawn"));
            Assert.Empty(World.Creatures("Greydwarf"));
            var boars = World.Creatures("Boar");
            Assert.Equal(ids.OrderBy(i => i.ID), boars.Select(b => World.Zdo(b).m_uid).OrderBy(i => i.ID));
            foreach (var b in boars)
            {
                var zdo = World.Zdo(b);
                Assert.True(Polymorph.IsTransformed(zdo));
                Assert.Equal("Greydwarf", Polymorph.GetOriginalPrefabName(b));
                // Pool: the original's health and max.
                Assert.Equal((40f, 40f), (b.GetHealth(), b.GetMaxHealth()));
                Assert.Equal(0, zdo.GetInt(RightItem, -1));
                Assert.Same(World.Player, World.Target(b));
            }
        }

        [Fact]
        public void WithNoUsableShapeTheChaosSaysSo()
        {
            Arm("Greydwarf", 1, "Greydwarf", "Deathsquito");
            Assert.Contains("[TopLeft] The chaos has no shapes to borrow. Slay more creatures.", Cast());
            Assert.Single(World.Creatures("Greydwarf"));
        }

        [Fact]
        public void TheOriginalComesBackWhenTheTimeRunsOut()
        {
            Arm("Greydwarf", 1, "Boar");
            Cast();
            World.Zdo(World.Creatures("Boar").Single()).Set(1234, 5f);
            World.Run("wait 3");
            // A second request for the form it wears (as a peer may send) only pushes the clock.
            var boar = World.Creatures("Boar").Single();
            Access.NView(boar).InvokeRPC(Polymorph.RPC_Polymorph, "Boar", World.Player.GetZDOID(), 5f);
            World.Run("wait 4");
            Assert.Same(boar, World.Creatures("Boar").Single());
            World.Run("wait 2");
            var back = World.Creatures("Greydwarf").Single();
            var zdo = World.Zdo(back);
            Assert.False(Polymorph.IsTransformed(zdo));
            // A value the temporary body added is gone.
            Assert.Equal(-1f, zdo.GetFloat(1234, -1f));
            Assert.Equal((40f, 40f), (back.GetHealth(), back.GetMaxHealth()));
            Assert.Same(World.Player, World.Target(back));
        }

        [Fact]
        public void AKillingBlowTurnsItBackAndTheOriginalDies()
        {
            Arm("Greydwarf", 1, "Boar");
            Cast();
            World.Run("hit Boar 1000", "wait 0.5");
            Assert.Empty(World.Creatures("Boar"));
            Assert.Empty(World.Creatures("Greydwarf"));
            Assert.Contains("Greydwarf", KillTracker.GetKills(World.Player));
            var drops = GameHost.Live<ItemDrop>().Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
            Assert.Contains("TrophyGreydwarf", drops);
            Assert.DoesNotContain("RawMeat", drops);
        }

        [Fact]
        public void WithoutDeathBreakingTheBodyDiesAsTheOriginal()
        {
            using (World.Set(Cfg.DeathBreaksPolymorph, false))
            {
                Arm("Greydwarf", 1, "Boar");
                var prefab = PrefabOf("Greydwarf");
                prefab.m_defeatSetGlobalKey = "defeated_greydwarf";
                try
                {
                    Cast();
                    World.Run("hit Boar 1000", "wait 0.1");
                }
                finally { prefab.m_defeatSetGlobalKey = ""; }
            }
            Assert.Empty(World.Creatures("Boar"));
            Assert.Equal(new[] { "Boar", "Greydwarf" }, KillTracker.GetKills(World.Player).OrderBy(k => k));
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_greydwarf"));
            var drops = GameHost.Live<ItemDrop>().Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
            Assert.Contains("Resin", drops);
            Assert.DoesNotContain("RawMeat", drops);
            Assert.Equal("", PrefabOf("Boar").m_defeatSetGlobalKey);
        }

        static Character PrefabOf(string name) => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name).GetComponent<Character>();

        [Theory]
        [InlineData("Pool", "20/40", "20/40", "16/40")]
        [InlineData("Borrowed", "20/40", "5/10", "19/40")]
        [InlineData("Percent", "20/40", "5/10", "16/40")]
        public void HealthCarriesAsTheModelSays(string model, string before, string worn, string after)
        {
            var mode = System.Enum.Parse<HealthCarryMode>(model);
            using (World.Set(Cfg.HealthMode, mode))
            {
                Arm("Greydwarf", 1, "Boar");
                World.Run("hit Greydwarf 20");
                Assert.Equal(before, Health(World.Creatures("Greydwarf").Single()));
                Cast();
                Assert.Equal(worn, Health(World.Creatures("Boar").Single()));
                World.Run(mode == HealthCarryMode.Pool ? "hit Boar 4" : "hit Boar 1", "wait 6");
                Assert.Equal(after, Health(World.Creatures("Greydwarf").Single()));
            }
        }

        static string Health(Character c) => $"{c.GetHealth():0.#}/{c.GetMaxHealth():0.#}";

        [Fact]
        public void ACreaturePolymorphedTwiceStillComesBackAsItself()
        {
            using (World.Set(Cfg.EitrMode, EitrCostMode.Flat))
            using (World.Set(Cfg.EitrFlat, 5f))
            {
                Arm("Greydwarf", 1, "Skeleton", "Troll");
                Cast();
                string first = Utils.GetPrefabName(GameHost.Live<Character>().Single(c => !(c is Player)).gameObject);
                Cast();
                var second = GameHost.Live<Character>().Single(c => !(c is Player));
                Assert.NotEqual(first, Utils.GetPrefabName(second.gameObject));
                Assert.Equal("Greydwarf", Polymorph.GetOriginalPrefabName(second));
                World.Run("wait 6");
                Assert.Single(World.Creatures("Greydwarf"));
            }
        }

        [Fact]
        public void AMissingOriginalLeavesTheFormInPlaceWithAWarning()
        {
            Arm("Greydwarf", 1, "Boar");
            Cast();
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write("NoLongerInstalled".GetStableHashCode());
            World.Zdo(World.Creatures("Boar").Single()).Set(Keys.Snapshot, pkg.GetArray());
            var output = World.Run("wait 6");
            Assert.Contains("[Warning:ChaosPolymorph] Can't revert Boar: original prefab is missing (mod removed?). It stays in its current form.", output);
            Assert.False(Polymorph.IsTransformed(World.Zdo(World.Creatures("Boar").Single())));
        }

        [Fact]
        public void TheFuseBurstsTheOrbInFlight()
        {
            using (World.Set(Cfg.FuseSeconds, 0.05f))
            using (World.Set(Cfg.Verbose, true))
            {
                // The orb would fly over a Neck's head; the fuse bursts it close by.
                Arm("Neck", 1, "Boar");
                var output = World.Run("attack", "wait 0.1");
                Assert.Contains(output, l => l.Contains("[debug] Burst at") && l.Contains("direct=none"));
                Assert.Single(World.Creatures("Boar"));
                Assert.Empty(GameHost.Live<Projectile>());
            }
        }

        [Fact]
        public void TheOrbFliesAsConfiguredAndBouncesOffTheGround()
        {
            using (World.Set(Cfg.MaxBounces, 1))
            using (World.Set(Cfg.Gravity, 20f))
            using (World.Set(Cfg.BlastRadius, 6f))
            {
                Arm("Greydwarf", 0, "Boar");
                World.Run("attack");
                var orb = GameHost.Live<Projectile>().Single();
                Assert.Equal("ChaosPolymorph_Projectile", Utils.GetPrefabName(orb.gameObject));
                Assert.Equal((6f, true, 1, 20f), (orb.m_aoe, orb.m_bounce, orb.m_maxBounces, orb.m_gravity));
                // It falls 1.5 m in about 0.39 s, and bounces instead of bursting.
                World.Run("wait 0.5");
                Assert.Same(orb, GameHost.Live<Projectile>().Single());
                World.Run("wait 1");
                Assert.Empty(GameHost.Live<Projectile>());
            }
        }

        [Fact]
        public void WeaponsStayWhenTheSettingSays()
        {
            using (World.Set(Cfg.LetThemKeepTheirWeapons, true))
            {
                Arm("Greydwarf", 1, "Boar");
                Cast();
                Assert.Equal(-1, World.Zdo(World.Creatures("Boar").Single()).GetInt(RightItem, -1));
            }
        }

        [Fact]
        public void TargetsExcludePlayersTheTameSummonsTheExcludedAndWaterCreatures()
        {
            World.StartWithOddBoars();
            World.Run("spawn Boar", "spawn Boar_Test_Summon", "spawn Serpent");
            string Why(Character c) => Eligibility.IsValidTarget(c, out var why) ? null : why;
            var boar = World.Creatures("Boar").Single();
            Assert.Null(Why(boar));
            Assert.Equal("player", Why(World.Player));
            Assert.Equal("timed summon", Why(World.Creatures("Boar_Test_Summon").Single()));
            Assert.Equal("excluded in config", Why(World.Creatures("Serpent").Single()));
            using (World.Set(Cfg.ExcludedTargets, ""))
                Assert.Equal("water creature", Why(World.Creatures("Serpent").Single()));
            World.Zdo(boar).Set(Keys.Tamed, true);
            Assert.Equal("tamed", Why(boar));
        }

        [Fact]
        public void ARefusedTargetIsSkippedWithItsReason()
        {
            using (World.Set(Cfg.Verbose, true))
            {
                Arm("Eikthyr", 1, "Boar");
                var output = Cast();
                Assert.Contains(output, l => l.Contains("[debug]   skip Eikthyr: boss"));
                Assert.Single(World.Creatures("Eikthyr"));
            }
        }
    }
}
