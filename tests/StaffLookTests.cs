using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ChaosPolymorph.Tests
{
    public class StaffLookTests
    {
        static Transform Part(GameObject staff, string name) => staff.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        static void AssertTopper(GameObject staff, StaffStyle style, float size)
        {
            var shaft = Part(staff, "shaft");
            Assert.Equal("StaffShield_shaft_readback_trimmed", shaft.GetComponent<MeshFilter>().sharedMesh.name);
            // Trimmed by 22% of its 1.8 m at the head end (y 1.5).
            Assert.Equal(1.104f, shaft.GetComponent<MeshFilter>().sharedMesh.bounds.max.y, 3);
            Assert.False(Part(staff, "crystal").GetComponent<MeshRenderer>().enabled);
            Assert.All(staff.GetComponentsInChildren<ParticleSystemRenderer>(true), r => Assert.False(r.enabled));
            var topper = shaft.Find("EmberTopper");
            Assert.Equal(1.104f, topper.localPosition.y, 3);
            Assert.Equal(style.Id, topper.GetComponent<EmberTopper>().StyleId);
            var creature = topper.Find("EmberCreature");
            Assert.True(creature.GetComponentsInChildren<Component>(true).All(c => c is Transform || c is Animator || c is Renderer || c is MeshFilter || c is Light));
            Assert.Equal(size, HenModel.MaxC(HenModel.BoundsIn(topper, creature.gameObject).size), 3);
            var mat = creature.GetComponentInChildren<Renderer>().sharedMaterial;
            Assert.Equal("ChaosPolymorph_Ember", mat.name);
            Assert.Equal(style.Body, mat.GetColor("_Color"));
            Assert.Equal(style.LightColor, creature.Find("EmberGlow").GetComponent<Light>().color);
            Assert.All(staff.GetComponentsInChildren<Light>(true).Where(l => l.name != "EmberGlow"), l => Assert.False(l.enabled));
        }

        [Fact]
        public void TheEmberStaffIsATrimmedRodWithTheHenOnTop()
        {
            World.Start();
            var staff = PrefabManager.Instance.GetPrefab("StaffEmberHen");
            AssertTopper(staff, StaffStyle.Ember, 1.8f * 0.22f);
            Assert.NotNull(staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single());
            // The base staff keeps its own look.
            Assert.True(Part(PrefabManager.Instance.GetPrefab("StaffShield"), "crystal").GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void TheMasqueradeStaffIsGreenAndItsIconIsTheEffectsToo()
        {
            World.Start();
            var staff = PrefabManager.Instance.GetPrefab("StaffMasquerade");
            AssertTopper(staff, StaffStyle.Mask, 1.8f * 0.22f);
            Assert.Same(staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single(), MaskStaff.SE.m_icon);
        }

        [Fact]
        public void WithoutReadableMeshDataAPlainWoodenShaftStandsIn()
        {
            World.Start();
            var staff = PrefabManager.Instance.CreateClonedPrefab("StaffTestNoData", PrefabManager.Instance.GetPrefab("StaffShield"));
            var filter = Part(staff, "shaft").GetComponent<MeshFilter>();
            var blank = new Mesh { vertices = new Vector3[24] };
            blank.SetTriangles(Enumerable.Range(0, 24).ToArray(), 0);
            blank.bounds = filter.sharedMesh.bounds;
            blank.UploadMeshData(true);
            filter.sharedMesh = blank;
            HenModel.Apply(staff, staff.GetComponent<ItemDrop>().m_itemData.m_shared, StaffStyle.Ember);
            Assert.Equal("ChaosPolymorph_PlainShaft", filter.sharedMesh.name);
            Assert.Equal("ChaosPolymorph_PlainShaft", filter.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.NotNull(filter.transform.Find("EmberTopper/EmberCreature"));
        }

        [Fact]
        public void TheTopperFollowsTheFormOnTheGroundAndInTheHand()
        {
            World.Start();
            var lying = Object.Instantiate(PrefabManager.Instance.GetPrefab("StaffEmberHen"), new Vector3(5f, 0f, 0f), Quaternion.identity);
            lying.GetComponent<ItemDrop>().m_itemData.m_customData[HenStaff.ItemFormKey] = "Boar";
            World.Run("spawn StaffEmberHen", "equip StaffEmberHen", "wait 0.6");
            Assert.Equal("Boar", lying.GetComponentInChildren<EmberTopper>().Form);
            EmberTopper InHand() => World.Player.transform.Find("Visual/Armature/Hand_R").GetComponentInChildren<EmberTopper>();
            Assert.Equal("Hen", InHand().Form);
            World.Run("spawn TrophyDeer", "drag TrophyDeer StaffEmberHen", "wait 0.6");
            Assert.Equal("Deer", InHand().Form);
            World.Zdo(World.Player).Set(HenStaff.PlayerFormKey, "Troll");
            World.Run("wait 0.6");
            Assert.Equal("Deer", InHand().Form);

            World.Run("spawn StaffMasquerade", "equip StaffMasquerade", "wait 0.6");
            Assert.Equal("Hen", InHand().Form);
            World.Run("attack", "wait 0.6");
            Assert.Equal(MaskStaff.VikingForm, InHand().Form);
        }

        [Fact]
        public void WithoutGraphicsTheStavesKeepTheirLookAndNoBodyIsBuilt()
        {
            string output = World.Example(new[] { "[5 - Behaviour]", "VerboseLogging = true" },
                "spawn StaffMasquerade\nspawn TrophyBoar\ndrag TrophyBoar StaffMasquerade\nequip StaffMasquerade\nattack\nlook\n", "-nographics");
            Assert.DoesNotContain("staff model", output);
            Assert.Contains("You are a Boar.", output);
            Assert.Contains("effects [Masquerade]", output);
            Assert.DoesNotContain("disguise Boar: size", output);
        }

        [Fact]
        public void TrimmingKeepsTheFootSideAndSplitsCrossingTriangles()
        {
            var mesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 2f, 0f) } };
            mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            var kept = HenModel.TrimMesh(mesh, 1, 1f, true);
            Assert.Equal(4, kept.vertexCount);
            Assert.Equal(6, kept.GetTriangles(0).Length);
            Assert.Equal(1f, kept.bounds.max.y, 4);
            Assert.Equal(0f, kept.bounds.min.y, 4);
            var head = HenModel.TrimMesh(mesh, 1, 1f, false);
            Assert.Equal(3, head.GetTriangles(0).Length);
            Assert.Equal(1f, head.bounds.min.y, 4);
        }

        [Fact]
        public void ReadBackDecodesEachFormatAndRefusesNonTriangles()
        {
            var comp = typeof(MeshReadback).GetMethod("Comp", BindingFlags.NonPublic | BindingFlags.Static);
            float Decode(byte[] d, VertexAttributeFormat f) => (float)comp.Invoke(null, new object[] { d, 0, f, 0 });
            Assert.Equal(1.5f, Decode(System.BitConverter.GetBytes(1.5f), VertexAttributeFormat.Float32));
            Assert.Equal(-2f, Decode(System.BitConverter.GetBytes((System.Half)(-2f)), VertexAttributeFormat.Float16));
            Assert.Equal(-1f, Decode(System.BitConverter.GetBytes((short)-32768), VertexAttributeFormat.SNorm16));
            Assert.Equal(1f, Decode(System.BitConverter.GetBytes((ushort)65535), VertexAttributeFormat.UNorm16));
            Assert.Equal(-1f, Decode(new byte[] { 0x80 }, VertexAttributeFormat.SNorm8));
            Assert.Equal(51f / 255f, Decode(new byte[] { 51 }, VertexAttributeFormat.UNorm8));

            var lines = new Mesh { vertices = new[] { Vector3.zero, Vector3.one } };
            lines.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
            lines.UploadMeshData(true);
            Assert.Null(MeshReadback.ReadableCopy(lines, out string how));
            Assert.Equal("GPU read-back: non-triangle submesh", how);
        }

        [Fact]
        public void BoundsAreMeasuredInTheAnchorsSpace()
        {
            var anchor = new GameObject("anchor").transform;
            anchor.position = new Vector3(5f, 0f, 0f);
            anchor.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            anchor.localScale = Vector3.one * 2f;
            var box = new GameObject("box");
            box.transform.position = new Vector3(5f, 1f, 0f);
            box.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(1f, 2f, 4f));
            box.AddComponent<MeshRenderer>();
            var off = new GameObject("off");
            off.transform.SetParent(box.transform, false);
            off.AddComponent<MeshFilter>().sharedMesh = BoxMesh(Vector3.one * 50f);
            off.AddComponent<MeshRenderer>().enabled = false;
            Bounds b = HenModel.BoundsIn(anchor, box);
            Assert.Equal(2f, b.size.x, 4);
            Assert.Equal(1f, b.size.y, 4);
            Assert.Equal(0.5f, b.size.z, 4);
            Assert.Equal(0.5f, b.center.y, 4);
            Object.DestroyImmediate(anchor.gameObject);
            Object.DestroyImmediate(box);
        }

        static Mesh BoxMesh(Vector3 size)
        {
            var m = new Mesh();
            Vector3 h = size * 0.5f;
            m.vertices = new[] { -h, h };
            m.RecalculateBounds();
            return m;
        }
    }
}
