using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class MasqueradeTests
    {
        static string Worn => World.Zdo(World.Player).GetString(Disguise.Key, "");
        static Transform Body => World.Player.transform.Find("ChaosPolymorph_Disguise");

        static void Wear(string trophy, params string[] spawn)
        {
            World.Start();
            foreach (var s in spawn) World.Run("spawn " + s);
            World.Run("spawn StaffMasquerade", "spawn " + trophy, "drag " + trophy + " StaffMasquerade", "equip StaffMasquerade");
        }

        [Fact]
        public void TheCastPutsTheCreaturesBodyOnThePlayer()
        {
            Wear("TrophyBoar");
            var output = World.Run("attack");
            Assert.Contains("[TopLeft] You are a Boar. Attack, or get hit, to change back.", output);
            Assert.Equal("Boar", Worn);
            Assert.InRange(World.Player.GetEitr(), 90f, 90.1f);
            Assert.Contains(World.Player.GetSEMan().GetStatusEffects(), s => s.m_name == "$se_chaospoly_masquerade");
            Assert.NotNull(Body);
            Assert.True(Body.GetComponentsInChildren<Renderer>(true).All(r => !r.forceRenderingOff));
            Assert.True(World.Player.transform.Find("Visual").GetComponentsInChildren<Renderer>(true).All(r => r.forceRenderingOff));
            int speed = Animator.StringToHash("forward_speed");
            World.Player.transform.Find("Visual").GetComponent<Animator>().SetFloat(speed, 3f);
            GameHost.Frame();
            Assert.Equal(3f, Body.GetComponent<Animator>().GetFloat(speed));
        }

        [Fact]
        public void AHumanoidFormHoldsTheStaffAndABigOneIsShrunk()
        {
            Wear("TrophyGreydwarf");
            World.Run("attack");
            Assert.Equal(1, Body.Find("Armature/Hand_R").childCount);
            World.Run("wait 2", "attack", "wait 2", "spawn TrophyTroll", "drag TrophyTroll StaffMasquerade", "attack");
            Assert.Equal("Troll", Worn);
            Assert.Equal(1.9f, HenModel.BoundsIn(World.Player.transform, Body.gameObject).size.y, 2);
        }

        [Fact]
        public void TheVikingFormAndTheCooldownRefuseTheCast()
        {
            Wear("TrophyBoar");
            World.Item("StaffMasquerade").m_customData[MaskStaff.ItemFormKey] = MaskStaff.VikingForm;
            Assert.Contains("[Center] Slot a creature's trophy into the staff first.", World.Run("attack"));
            World.Item("StaffMasquerade").m_customData[MaskStaff.ItemFormKey] = "Boar";
            World.Run("attack", "wait 1.2", "attack", "attack");
            Assert.Equal("", Worn);
            World.Run("wait 1.5", "attack");
            Assert.Equal("Boar", Worn);
        }

        [Fact]
        public void EitrDrainsWithoutRegenerationUntilItRunsOut()
        {
            Wear("TrophyBoar");
            World.Run("attack", "wait 3.5");
            Assert.InRange(World.Player.GetEitr(), 87f, 87.1f);
            using (World.Set(Cfg.MaskDrain, 40f))
            {
                var output = World.Run("wait 3");
                Assert.Contains("[TopLeft] Your eitr runs out and the disguise falls away.", output);
                Assert.Equal("", Worn);
                Assert.Null(Body);
                Assert.Empty(World.Player.GetSEMan().GetStatusEffects());
                Assert.True(World.Player.transform.Find("Visual").GetComponentsInChildren<Renderer>(true).All(r => !r.forceRenderingOff));
            }
        }

        [Fact]
        public void ItsOwnKindIgnoresThePlayerOthersDoNot()
        {
            Wear("TrophyBoar", "Boar", "Greydwarf");
            World.Run("attack", "wait 0.5");
            Assert.Null(World.Target(World.Creatures("Boar").Single()));
            Assert.Same(World.Player, World.Target(World.Creatures("Greydwarf").Single()));
            Assert.False(BaseAI.IsEnemy(World.Creatures("Boar").Single(), World.Player));
        }

        [Fact]
        public void AnAttackEndsItAndLocksAttacksBriefly()
        {
            using var quick = World.Set(Cfg.MaskToggleCooldown, 0f);
            Wear("TrophyBoar", "Boar");
            World.Run("attack", "wait 0.5");
            int alerted = World.InScene("sfx_boar_alerted");
            Assert.Contains("[TopLeft] You shake off the disguise.", World.Run("attack"));
            Assert.Equal(alerted + 1, World.InScene("sfx_boar_alerted"));
            World.Run("attack");
            Assert.Equal("", Worn);
            World.Run("wait 1", "attack");
            Assert.Equal("Boar", Worn);
        }

        [Fact]
        public void AHitEndsItUnlessSetOtherwiseAndDeathEndsItSilently()
        {
            Wear("TrophyBoar", "Greydwarf");
            World.Run("attack");
            Assert.Contains("[TopLeft] The hit knocks your disguise off!", World.Run("hurt 1"));
            Assert.Equal("", Worn);
            using (World.Set(Cfg.MaskEndOnHit, false))
            {
                World.Run("wait 2", "attack", "hurt 1");
                Assert.Equal("Boar", Worn);
                var output = World.Run("hurt 100", "wait 0.1");
                Assert.Equal("", Worn);
                Assert.DoesNotContain(output, l => l.StartsWith("[TopLeft]"));
            }
        }

        [Fact]
        public void SlottingAndTheTooltipFollowTheMasqueradeRules()
        {
            Wear("TrophyEikthyr");
            Assert.Equal("Eikthyr", MaskStaff.FormOf(World.Item("StaffMasquerade")));
            Assert.Contains("[Center] The staff can't hold that creature (flyer).", World.Run("spawn TrophyDeathquito", "drag TrophyDeathquito StaffMasquerade"));
            string tip = ItemDrop.ItemData.GetTooltip(World.Item("StaffMasquerade"), 1, false, 0f, -1, false);
            Assert.Contains("\n\nDisguise: <color=#66ff77>Eikthyr</color>  <color=#999999>(drag a trophy here to change)</color>\n" +
                            "Drain: <color=#66ff77>1</color> eitr every <color=#66ff77>1.0s</color>\n\nQuality: 1", tip);
        }

        [Fact]
        public void TheDrainTickLengthensWithQuality()
        {
            World.Start();
            Assert.Equal(1f, MaskStaff.TickInterval(1));
            Assert.Equal(1.5f, MaskStaff.TickInterval(2), 3);
            Assert.Equal(1.9f, MaskStaff.TickInterval(3), 3);
            using (World.Set(Cfg.MaskTickSeconds, -5f))
                Assert.Equal(0.1f, MaskStaff.TickInterval(1));
        }

        [Fact]
        public void MaskFormsFollowTheirOwnSettings()
        {
            World.StartWithOddBoars();
            string Why(string form) => Eligibility.IsMaskFormEligible(form, out var why) ? null : why;
            Assert.Null(Why("Eikthyr"));
            Assert.Null(Why("Troll"));
            Assert.Null(Why(MaskStaff.VikingForm));
            Assert.Equal("flyer", Why("Deathsquito"));
            Assert.Equal("water creature", Why("Serpent"));
            Assert.Equal("baby", Why("Boar_Test_Baby"));
            Assert.Equal("summon", Why("Boar_Test_Summon"));
            Assert.Equal("no visual", Why("Boar_Test_Ghost"));
            Assert.Equal("unknown creature", Why("Wood"));
            using (World.Set(Cfg.MaskAllowBosses, false))
            using (World.Set(Cfg.MaskExcludeFlyers, false))
            using (World.Set(Cfg.MaskExcludedForms, "Boar"))
            {
                Assert.Equal("boss", Why("Eikthyr"));
                Assert.Null(Why("Deathsquito"));
                Assert.Equal("excluded in config", Why("Boar"));
            }
        }

        [Fact]
        public void TheSizeCapShrinksByTheTighterLimit()
        {
            Wear("TrophyEikthyr");
            World.Run("attack");
            // 3 m high and 3 m long against 1.9 and 2.4: the height decides.
            Bounds b = HenModel.BoundsIn(World.Player.transform, Body.gameObject);
            Assert.Equal(1.9f, b.size.y, 2);
            Assert.Equal(1.9f, b.size.z, 2);
            using (World.Set(Cfg.MaskMaxLength, 1.2f))
            {
                World.Run("wait 2", "attack", "wait 2", "attack");
                b = HenModel.BoundsIn(World.Player.transform, Body.gameObject);
                Assert.Equal(1.2f, b.size.z, 2);
            }
        }
    }
}
