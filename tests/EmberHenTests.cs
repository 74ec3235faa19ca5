using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class EmberHenTests
    {
        static void Arm(string target, int count)
        {
            World.Start();
            World.Run($"spawn {target} {count}", "spawn StaffEmberHen", "equip StaffEmberHen");
        }

        [Fact]
        public void TheNovaTurnsEveryoneAroundIntoHarmlessFleeingHens()
        {
            Arm("Boar", 3);
            int sparks = World.InScene("vfx_HitSparks");
            var output = World.Run("attack");
            Assert.Contains("[TopLeft] 3 creatures emberized", output);
            Assert.InRange(World.Player.GetEitr(), 50f, 51f);
            Assert.Empty(World.Creatures("Boar"));
            var hens = World.Creatures("Hen");
            Assert.Equal(3, hens.Count);
            // the ring, and a puff where each one changes
            Assert.Equal(4, World.InScene("ChaosPolymorph_EmberBurst"));
            Assert.Equal(1, World.InScene("vfx_fireball_staff_explosion"));
            Assert.Equal(1, World.InScene("sfx_hen_idle"));
            Assert.Equal(3, World.InScene("vfx_HitSparks") - sparks);

            float Spread() => hens.Sum(h => Vector3.Distance(h.transform.position, World.Player.transform.position));
            float before = Spread();
            World.Run("hit Hen 100", "wait 1");
            // They run from the caster, each its own way.
            Assert.True(Spread() > before + 6f);
            foreach (var hen in hens)
            {
                Assert.Equal(10f, hen.GetHealth());
                Assert.True(hen.IsTamed());
                Assert.Null(World.Target(hen));
            }
            Assert.Contains(World.Run("attack"), l => l.StartsWith("[TopLeft] The staff is still smouldering (4"));
            World.Run("wait 3.5");
            Assert.Equal(3, World.Creatures("Boar").Count);
        }

        [Fact]
        public void WithoutPanicTheHenStands()
        {
            using (World.Set(Cfg.HenPanic, false))
            {
                Arm("Boar", 1);
                World.Run("attack", "wait 0.3");
                var hen = World.Creatures("Hen").Single();
                Vector3 at = hen.transform.position;
                World.Run("wait 1");
                Assert.Equal(at, hen.transform.position);
            }
        }

        [Fact]
        public void AHeldFormThatIsNoLongerAllowedFallsBackToTheDefault()
        {
            Arm("Greydwarf", 1);
            World.Item("StaffEmberHen").m_customData[HenStaff.ItemFormKey] = "Troll";
            World.Run("attack");
            Assert.Single(World.Creatures("Hen"));
        }

        [Fact]
        public void ATrophySlotsItsCreatureAndRefusalsKeepIt()
        {
            Arm("Boar", 0);
            World.Run("spawn TrophyBoar 2", "spawn TrophyTroll", "spawn Wood");
            Assert.Contains("[Center] The staff now holds an ember Boar.", World.Run("drag TrophyBoar StaffEmberHen"));
            Assert.Equal("Boar", HenStaff.FormOf(World.Item("StaffEmberHen")));
            Assert.Equal(1, World.Item("TrophyBoar").m_stack);
            Assert.Contains("[Center] The staff already holds that creature.", World.Run("drag TrophyBoar StaffEmberHen"));
            Assert.Contains("[Center] The staff can't hold that creature (too big (4.5m)).", World.Run("drag TrophyTroll StaffEmberHen"));
            Assert.Equal(1, World.Item("TrophyBoar").m_stack);
            Assert.NotNull(World.Item("TrophyTroll"));
            World.Run("drag Wood StaffEmberHen");
            Assert.NotNull(World.Item("Wood"));
            Assert.Equal("Boar", HenStaff.FormOf(World.Item("StaffEmberHen")));
            World.Run("spawn ChickenEgg", "drag ChickenEgg StaffEmberHen");
            Assert.Equal("Hen", HenStaff.FormOf(World.Item("StaffEmberHen")));
            Assert.Null(World.Item("ChickenEgg"));
        }

        [Fact]
        public void TheHeldStaffsFormIsPublishedOnThePlayer()
        {
            Arm("Boar", 0);
            var zdo = World.Zdo(World.Player);
            Assert.Equal("Hen", zdo.GetString(HenStaff.PlayerFormKey, ""));
            World.Run("spawn TrophyDeer", "drag TrophyDeer StaffEmberHen");
            Assert.Equal("Deer", zdo.GetString(HenStaff.PlayerFormKey, ""));
        }

        [Fact]
        public void TheTooltipNamesTheHeldCreatureBeforeTheStats()
        {
            Arm("Boar", 0);
            var item = World.Item("StaffEmberHen");
            Assert.Equal(Localization.instance.Localize("$item_staffemberhen_description") +
                         "\n\nHolds: <color=orange>Hen</color>  <color=#999999>(drag a trophy here to change)</color>\n\nQuality: 1",
                         ItemDrop.ItemData.GetTooltip(item, 1, false, 0f, -1, false).Split("\nEitr")[0]);
        }

        [Fact]
        public void RadiusGrowsWithQualityByAFallingStep()
        {
            World.Start();
            Assert.Equal(4f, HenStaff.Radius(1));
            Assert.Equal(5.4f, HenStaff.Radius(2), 3);
            Assert.Equal(6.59f, HenStaff.Radius(3), 3);
            using (World.Set(Cfg.HenRadiusFalloff, 0.1f))
                Assert.Equal(5.4f + 0.25f, HenStaff.Radius(3), 3);
        }

        [Fact]
        public void EmberFormsRefuseBossesFlyersWaterBabiesSummonsTheInvisibleTheBigAndTheExcluded()
        {
            World.StartWithOddBoars();
            string Why(string form) => Eligibility.IsEmberFormEligible(form, out var why) ? null : why;
            Assert.Null(Why("Boar"));
            Assert.Equal("boss", Why("Eikthyr"));
            Assert.Equal("flyer", Why("Deathsquito"));
            Assert.Equal("water creature", Why("Serpent"));
            Assert.Equal("baby", Why("Boar_Test_Baby"));
            Assert.Equal("summon", Why("Boar_Test_Summon"));
            Assert.Equal("no visual", Why("Boar_Test_Ghost"));
            Assert.Equal("too big (4.5m)", Why("Troll"));
            using (World.Set(Cfg.HenExcludedForms, "Bo*"))
                Assert.Equal("excluded in config", Why("Boar"));
        }
    }
}
