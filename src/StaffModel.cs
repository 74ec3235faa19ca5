/*
 * Gives the Chaos staff the look of a .glb model, by the "6 - Model" settings. Apply loads the
 * model that ModelFile names through GltfModel, builds one child per part with its own mesh and
 * material, fits the model along the base staff's long axis with its head at the staff's head
 * end, hides the base staff's own meshes, and renders a new inventory icon from the model. A
 * missing file only logs a warning; a file GltfModel can't read throws, and Plugin keeps the base
 * look.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class StaffModel
    {
        // inactive, persistent holder for the icon model
        private static GameObject _iconRoot;

        public static void Apply(GameObject itemPrefab, ItemDrop.ItemData.SharedData shared)
        {
            // Nothing can render here - leave the staff as it was.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            string file = Cfg.ModelFile.Value;
            // An empty setting keeps the base staff's look.
            if (string.IsNullOrWhiteSpace(file)) return;
            // A relative name lies next to the plug-in's DLL.
            string path = Path.IsPathRooted(file) ? file : Path.Combine(Path.GetDirectoryName(typeof(StaffModel).Assembly.Location), file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Staff model '{path}' not found; keeping the base staff's look.");
                return;
            }
            GltfModel model = GltfModel.Load(path);

            var meshes = itemPrefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null).ToList();
            if (meshes.Count == 0)
            {
                Plugin.Log.LogWarning("Chaos staff base has no mesh renderers.");
                return;
            }
            // The longest part is the staff; its longest side is the staff's axis, and its head the
            // end farther from the mesh's own origin, as HenModel takes it.
            MeshFilter staff = meshes.OrderByDescending(f => HenModel.MaxC(f.sharedMesh.bounds.size)).First();
            float reference = HenModel.MaxC(staff.sharedMesh.bounds.size);
            Bounds sb = staff.sharedMesh.bounds;
            int a = Axis(sb.size);
            Vector3 headDir = Dir(a) * (Mathf.Abs(sb.max[a]) >= Mathf.Abs(sb.min[a]) ? 1f : -1f);
            Vector3 staffHead = sb.center + headDir * (sb.size[a] / 2f);
            var template = staff.GetComponent<MeshRenderer>().sharedMaterial;

            // the model's own frame: its longest side, and its head the same way
            var parts = model.Parts.Where(p => Cfg.ModelOutline.Value || !IsOutline(model, p.Material)).ToList();
            Bounds mb = new Bounds(parts.SelectMany(p => p.Positions).DefaultIfEmpty().First(), Vector3.zero);
            foreach (var p in parts.SelectMany(p => p.Positions)) mb.Encapsulate(p);
            int ma = Axis(mb.size);
            Vector3 modelHeadDir = Dir(ma) * (Mathf.Abs(mb.max[ma]) >= Mathf.Abs(mb.min[ma]) ? 1f : -1f);
            if (Cfg.FlipModel.Value) modelHeadDir = -modelHeadDir;
            Vector3 modelHead = mb.center + modelHeadDir * (mb.size[ma] / 2f);

            var root = new GameObject("ChaosPolymorph_Model");
            root.transform.SetParent(staff.transform, false);
            var built = new List<GameObject>();
            foreach (var part in parts)
            {
                var go = new GameObject("part" + built.Count);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = BuildMesh(part, go.name);
                go.AddComponent<MeshRenderer>().sharedMaterial = BuildMaterial(model, part.Material, template);
                built.Add(go);
            }

            // Longest side along the staff's, scaled to its length, head on its head end; then the
            // twist about the length and the configured offsets.
            float scale = sb.size[a] * Cfg.ModelScale.Value / Mathf.Max(0.0001f, mb.size[ma]);
            Quaternion rot = Quaternion.Euler(ParseVector(Cfg.ModelRotation.Value))
                             * Quaternion.AngleAxis(Cfg.ModelTwist.Value, headDir)
                             * Quaternion.FromToRotation(modelHeadDir, headDir);
            root.transform.localRotation = rot;
            root.transform.localScale = Vector3.one * scale;
            root.transform.localPosition = staffHead - rot * (modelHead * scale) + ParseVector(Cfg.ModelOffset.Value);

            // The base staff's own meshes go under the model; its small leftovers and effects as
            // configured.
            foreach (var f in meshes)
                if (HenModel.MaxC(f.sharedMesh.bounds.size) >= reference * 0.6f || Cfg.HideOriginalParts.Value)
                    f.GetComponent<MeshRenderer>().enabled = false;
            if (Cfg.HideOriginalEffects.Value)
            {
                foreach (var ps in itemPrefab.GetComponentsInChildren<ParticleSystemRenderer>(true)) ps.enabled = false;
                foreach (var light in itemPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            }

            if (Cfg.RenderIcon.Value && built.Count > 0)
            {
                GameObject iconModel = BuildIconModel(built, ma, modelHeadDir, modelHead, mb.size[ma]);
                RenderManager.Instance.EnqueueRender(new RenderManager.RenderRequest(iconModel)
                {
                    Rotation = Quaternion.identity,
                    UseCache = false
                }, sprite =>
                {
                    // The model served this render only; a null result leaves the base item's icon
                    // in place.
                    Object.Destroy(iconModel);
                    if (sprite != null) shared.m_icons = new[] { sprite };
                });
            }

            if (Cfg.Verbose.Value)
                Plugin.Log.LogInfo($"Chaos staff model '{path}': {built.Count} of {model.Parts.Count} parts, {model.Materials.Count} materials; " +
                                   $"fitted along the staff's {"xyz"[a]} axis ({sb.size[a]:0.##} m) at scale {scale:0.###}, twist {Cfg.ModelTwist.Value:0}°" +
                                   (Cfg.FlipModel.Value ? ", flipped" : ""));
        }

        // The icon: the head end of the model, IconShaftShown of its length, upright, spun and
        // leaned, under an inactive persistent root.
        private static GameObject BuildIconModel(List<GameObject> parts, int axis, Vector3 headDir, Vector3 head, float length)
        {
            if (_iconRoot == null)
            {
                _iconRoot = new GameObject("ChaosPolymorph_StaffIconRoot");
                _iconRoot.SetActive(false);
                Object.DontDestroyOnLoad(_iconRoot);
            }
            var holder = new GameObject("ChaosPolymorph_StaffIcon");
            holder.transform.SetParent(_iconRoot.transform, false);
            var frame = new GameObject("frame").transform;
            frame.SetParent(holder.transform, false);

            bool headPos = headDir[axis] > 0f;
            float tail = head[axis] - headDir[axis] * length * Mathf.Clamp(Cfg.IconShaftShown.Value, 0.02f, 1f);
            foreach (var part in parts)
            {
                var piece = new GameObject(part.name);
                piece.transform.SetParent(frame, false);
                // The inverted flag keeps the head side of tail.
                piece.AddComponent<MeshFilter>().sharedMesh = HenModel.TrimMesh(part.GetComponent<MeshFilter>().sharedMesh, axis, tail, !headPos);
                piece.AddComponent<MeshRenderer>().sharedMaterials = part.GetComponent<MeshRenderer>().sharedMaterials;
            }

            frame.localRotation = Quaternion.AngleAxis(Cfg.IconLean.Value, Vector3.forward)
                                  * Quaternion.AngleAxis(Cfg.ModelTwist.Value + Cfg.IconSpin.Value, Vector3.up)
                                  * Quaternion.FromToRotation(headDir, Vector3.up);
            frame.localPosition = -HenModel.BoundsIn(holder.transform, holder).center;
            return holder;
        }

        private static Mesh BuildMesh(GltfModel.Part part, string name)
        {
            var mesh = new Mesh { name = "ChaosPolymorph_Staff_" + name };
            if (part.Positions.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(part.Positions);
            mesh.SetUVs(0, part.Uvs);
            mesh.SetTriangles(part.Indices, 0);
            if (part.Normals.Count == part.Positions.Count) mesh.SetNormals(part.Normals);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A copy of the base staff's material with the part's colour, textures and glow.
        private static Material BuildMaterial(GltfModel model, int index, Material template)
        {
            GltfModel.MaterialInfo info = index >= 0 && index < model.Materials.Count ? model.Materials[index] : new GltfModel.MaterialInfo();
            var m = new Material(template) { name = "ChaosPolymorph_" + info.Name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", info.BaseColor);
            Texture2D baseTex = LoadTexture(model, info.BaseTex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", baseTex != null ? baseTex : Texture2D.whiteTexture);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", LoadTexture(model, info.NormalTex));
            if (m.HasProperty("_EmissionColor"))
            {
                // GlowStrength 0 turns the glow off.
                Color glow = Cfg.GlowStrength.Value > 0f ? info.Emissive * (info.EmissiveStrength * Cfg.GlowStrength.Value) : Color.black;
                m.SetColor("_EmissionColor", glow);
                Texture2D emissive = LoadTexture(model, info.EmissiveTex);
                if (m.HasProperty("_EmissionMap") && emissive != null) m.SetTexture("_EmissionMap", emissive);
                if (glow.r + glow.g + glow.b > 0f)
                {
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
            }
            return m;
        }

        private static Texture2D LoadTexture(GltfModel model, int image)
        {
            byte[] bytes = model.Image(image);
            if (bytes == null) return null;
            var tex = new Texture2D(2, 2) { name = "ChaosPolymorph_StaffTex" + image };
            return tex.LoadImage(bytes) ? tex : null;
        }

        // The cartoon outline shell: a black, untextured material.
        private static bool IsOutline(GltfModel model, int index)
        {
            if (index < 0 || index >= model.Materials.Count) return false;
            GltfModel.MaterialInfo m = model.Materials[index];
            return m.BaseTex < 0 && m.BaseColor.r + m.BaseColor.g + m.BaseColor.b < 0.05f;
        }

        private static int Axis(Vector3 s) => s.x >= s.y && s.x >= s.z ? 0 : (s.y >= s.z ? 1 : 2);
        private static Vector3 Dir(int a) => a == 0 ? Vector3.right : (a == 1 ? Vector3.up : Vector3.forward);

        // "x,y,z" with the invariant culture; a missing or bad component counts as 0.
        private static Vector3 ParseVector(string s)
        {
            var v = Vector3.zero;
            string[] parts = (s ?? "").Split(',');
            for (int i = 0; i < 3 && i < parts.Length; i++)
                if (Cfg.TryFloat(parts[i].Trim(), out float f)) v[i] = f;
            return v;
        }
    }
}
