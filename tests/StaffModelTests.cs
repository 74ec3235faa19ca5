using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class StaffModelTests
    {
        [Fact]
        public void ThePlaceholderModelIsFittedOnTheBaseStaffWhoseMeshIsHidden()
        {
            World.Start();
            var prefab = PrefabManager.Instance.GetPrefab("StaffChaosPolymorph");
            var shaft = prefab.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "shaft");
            var model = shaft.transform.Find("ChaosPolymorph_Model");
            Assert.NotNull(model);
            Assert.False(shaft.GetComponent<MeshRenderer>().enabled);
            Assert.True(model.GetComponentInChildren<MeshRenderer>(true).enabled);
            // The box lies along the shaft's length (y), as long as it, with its head at the shaft's head.
            Bounds b = HenModel.BoundsIn(shaft.transform, model.gameObject);
            Assert.Equal(1.8f, b.size.y, 2);
            Assert.Equal(1.5f, b.max.y, 2);
            Assert.True(b.size.x < 0.2f && b.size.z < 0.2f);
            Assert.NotNull(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single());
        }

        [Fact]
        public void AMissingModelFileKeepsTheBaseLookWithAWarning()
        {
            string output = World.Example(new[] { "[6 - Model]", "ModelFile = /no/such/staff.glb" }, "");
            Assert.Contains("Staff model '/no/such/staff.glb' not found; keeping the base staff's look.", output);
            Assert.Contains("Registered StaffChaosPolymorph", output);
        }

        [Fact]
        public void ABrokenModelFileKeepsTheBaseLookThroughTheReadersError()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "not a model at all");
            string output = World.Example(new[] { "[6 - Model]", "ModelFile = " + file }, "");
            File.Delete(file);
            Assert.Contains("Custom staff model failed, using the base staff's look: System.IO.InvalidDataException: not a .glb file", output);
            Assert.Contains("Registered StaffChaosPolymorph", output);
        }
    }
}
