using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheExampleLoadsThePluginAndRegistersTheThreeStaves()
        {
            string output = World.Example(new string[0], "look\n");
            Assert.Contains("ChaosPolymorph 1.3.0 loaded", output);
            Assert.Contains("Registered StaffChaosPolymorph (cloned from StaffGreenRoots).", output);
            Assert.Contains("Registered StaffEmberHen (cloned from StaffShield).", output);
            Assert.Contains("Registered StaffMasquerade (cloned from StaffShield).", output);
            Assert.Contains("[Console] Player: health 25/25", output);
        }

        [Fact]
        public void BootRegistersStavesRecipesEffectPatchesCommandsAndTexts()
        {
            World.Start();
            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            foreach (var section in new[] { "1 - Staff", "2 - Eitr", "3 - Projectile v2", "4 - Forms", "5 - Behaviour", "6 - Model",
                                            "7 - Hen Staff", "8 - Hen Staff Model", "9 - Masquerade Staff", "10 - Masquerade Staff Model" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("# Default value: StaffGreenRoots", cfg);

            var recipe = ObjectDB.instance.GetRecipe("StaffMasquerade");
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(new[] { "Wood:10:5", "Flint:6:3", "LeatherScraps:6:3", "Dandelion:4:2" },
                recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_amountPerLevel}"));
            Assert.NotNull(ObjectDB.instance.GetRecipe("StaffEmberHen"));
            Assert.Equal("forge", ObjectDB.instance.GetRecipe("StaffChaosPolymorph").m_craftingStation.name);

            var attack = PrefabManager.Instance.GetPrefab("StaffChaosPolymorph").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            Assert.Equal("ChaosPolymorph_Projectile", attack.m_attackProjectile.name);
            Assert.NotNull(attack.m_attackProjectile.GetComponent<ChaosProjectile>());
            Assert.Null(attack.m_attackProjectile.GetComponent<Projectile>().m_spawnOnHit);
            Assert.NotNull(PrefabManager.Instance.GetPrefab("StaffGreenRoots").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack
                .m_attackProjectile.GetComponent<Projectile>().m_spawnOnHit);

            Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_ChaosPolymorph_Masquerade".GetStableHashCode()));
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.Equal(patchClasses, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));

            var output = World.Run("chaospoly_pool", "chaospoly_eitr", "chaospoly_learn", "chaospoly_forget", "chaospoly_nocooldown", "chaospoly_nocooldown");
            Assert.DoesNotContain(output, l => l.Contains("Unknown command"));
            Assert.Equal("Staff of the Ember Hen", Localization.instance.Localize("$item_staffemberhen"));
            Assert.Equal("Masquerade", Localization.instance.Localize("$se_chaospoly_masquerade"));
        }

        [Fact]
        public void AMissingBaseStaffFallsBackToTheClusterbomb()
        {
            string output = World.Example(new[] { "[1 - Staff]", "BaseStaff = NoSuchStaff" }, "");
            Assert.Contains("Base staff 'NoSuchStaff' not found, falling back to StaffClusterbomb.", output);
            Assert.Contains("Registered StaffChaosPolymorph (cloned from StaffClusterbomb).", output);
        }

        [Fact]
        public void AChangedListSettingCountsOnTheNextCheck()
        {
            World.Start();
            Assert.False(Cfg.IsExcludedTarget("Boar"));
            Assert.Equal(1, CreatureCatalog.TierOf("Boar"));
            using (World.Set(Cfg.ExcludedTargets, Cfg.ExcludedTargets.Value + ",Boar"))
            using (World.Set(Cfg.TierOverrides, "Boar:6"))
            {
                Assert.True(Cfg.IsExcludedTarget("Boar"));
                Assert.Equal(6, CreatureCatalog.TierOf("Boar"));
            }
            Assert.False(Cfg.IsExcludedTarget("Boar"));
        }

        [Fact]
        public void CraftingTakesTheRecipeItemsAndIsRefusedWithoutThem()
        {
            World.Start();
            Assert.Contains(World.Run("craft StaffMasquerade"), l => l.Contains("Can't craft StaffMasquerade"));
            World.Run("spawn Wood 10", "spawn Flint 6", "spawn LeatherScraps 6", "spawn Dandelion 4", "craft StaffMasquerade");
            var items = World.Player.GetInventory().GetAllItems();
            Assert.Contains(items, i => i.m_dropPrefab.name == "StaffMasquerade");
            Assert.DoesNotContain(items, i => i.m_dropPrefab.name == "Wood");
        }
    }
}
