using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// The "Hen" model, ember edition. The staff's own shaft is used: its head is cut off along its length,
    /// and the cut end gets a glowing creature model. The rest of the staff mesh stays untouched.
    /// </summary>
    internal static class HenModel
    {
        /// <summary>
        /// Keyed by source material, so every renderer that shares a material also shares one ember
        /// copy, and each source is converted at most once per session.
        /// </summary>
        private static readonly Dictionary<Material, Material> EmberCache = new Dictionary<Material, Material>();
        public static Material EmberTemplate;     // a Hen material with emission, template for materials without it
        private static GameObject _iconRoot;

        /// <summary>
        /// Returns null for a null source, which leaves empty material slots empty instead of
        /// failing.
        /// </summary>
        public static Material Ember(Material src)
        {
            if (src == null)
            {
                return null;
            }
            // The mat == null test uses Unity's overloaded equality, so a cached copy that has
            // since been destroyed is built again instead of being returned.
            if (!EmberCache.TryGetValue(src, out var mat) || mat == null)
            {
                EmberCache[src] = mat = MakeEmber(src);
            }
            return mat;
        }

        /// <summary>
        /// The staff's own shaft becomes the stake the creature is perched on, and the inventory icon is a
        /// render of the top of the shaft with the creature.
        /// </summary>
        public static void Apply(GameObject itemPrefab, ItemDrop.ItemData.SharedData shared)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return; // no rendering on a headless server
            }
            var log = new StringBuilder("Ember staff model:\n");
            EmberFx.FindMaterial(itemPrefab);
            var hen = PrefabManager.Instance.GetPrefab("Hen");
            // Only a Hen material that has both emission and colour qualifies as the template.
            // MakeEmber falls back to copying the source material when this stays null.
            EmberTemplate = hen != null
                ? hen.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
                     .FirstOrDefault(m => m != null && m.HasProperty("_EmissionColor") && m.HasProperty("_Color"))
                : null;

            if (Cfg.HenHideOriginalEffects.Value)
            {
                foreach (var r in itemPrefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    r.enabled = false;
                }
                foreach (var l in itemPrefab.GetComponentsInChildren<Light>(true))
                {
                    l.enabled = false;
                }
            }

            var meshes = itemPrefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null).ToList();
            if (meshes.Count == 0)
            {
                Plugin.Log.LogWarning("Ember staff base has no mesh renderers.");
                return;
            }
            // The biggest one is the shaft. The smaller parts are hidden when the head is trimmed.
            var headSize = meshes.Max(f => MaxC(f.sharedMesh.bounds.size));

            // Every shaft gets its own topper; the first one is used for the icon.
            var trimCache = new Dictionary<Mesh, Mesh>();
            EmberTopper firstTopper = null;
            MeshFilter firstShaft = null;
            Vector3 firstHead = Vector3.up;
            int firstAxis = 1;
            bool firstHeadPositive = true;
            float firstTop = 0f, firstFoot = 0f;
            foreach (var shaft in meshes)
            {
                var mesh = shaft.sharedMesh;
                var b = mesh.bounds;
                var rend = shaft.GetComponent<MeshRenderer>();
                log.AppendLine($"  base part '{PathOf(shaft.transform, itemPrefab.transform)}' mesh={mesh.name} size={b.size} readable={mesh.isReadable}");
                if (MaxC(b.size) < headSize * 0.6f)
                {
                    if (Cfg.HenTrimHead.Value)
                    {
                        rend.enabled = false; // a smaller part of the staff
                    }
                    continue;
                }

                // The longest axis is the shaft; the head is at the end farther from the origin.
                int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);
                Vector3 axisDir = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
                // The head is the end whose bound lies farther from the local origin. For example,
                // min -0.1 and max 1.9 on y gives a head toward +y, with top 1.9 and foot -0.1.
                bool headPositive = Mathf.Abs(b.max[axis]) >= Mathf.Abs(b.min[axis]);
                var head = headPositive ? axisDir : -axisDir;
                float top = headPositive ? b.max[axis] : b.min[axis];    // tip end (along the shaft)
                float foot = headPositive ? b.min[axis] : b.max[axis];   // the other end
                float shaftLength = b.size[axis];
                float stumpTop = top;    // top of the shaft we keep
                Vector3 topBase;

                if (Cfg.HenTrimHead.Value && Cfg.HenTrimFraction.Value > 0f)
                {
                    // The cut is measured from the tip toward the foot. For example, with top 1.9,
                    // foot -0.1 and a fraction of 0.25, the cut is 1.9 - 2.0 * 0.25 = 1.4. Because
                    // top and foot are signed coordinates, the same formula also holds when the
                    // head points the negative way.
                    float cut = top - (top - foot) * Cfg.HenTrimFraction.Value;
                    if (!trimCache.TryGetValue(mesh, out var trimmed))
                    {
                        var readable = MeshReadback.ReadableCopy(mesh, out string why);
                        log.AppendLine("    mesh data: " + why);
                        trimmed = readable != null ? TrimMesh(readable, axis, cut, headPositive) : null;
                        // This stores null as well, so another part that shares the mesh goes
                        // straight to the fallback shaft.
                        trimCache[mesh] = trimmed; // null is cached too: do not retry a mesh that could not be trimmed
                    }
                    if (trimmed != null)
                    {
                        shaft.sharedMesh = trimmed;
                        log.AppendLine($"    trimmed the head ({Cfg.HenTrimFraction.Value:P0})");
                    }
                    else
                    {
                        // Unreadable or degenerate mesh: fall back to a plain wooden shaft with a wood copy
                        // of the original material.
                        shaft.sharedMesh = PlainShaft(axis, foot, cut, shaftLength * Cfg.HenShaftThickness.Value);
                        rend.sharedMaterials = new[] { WoodMaterial(rend.sharedMaterial) };
                        log.AppendLine("    using a plain wooden shaft instead");
                    }
                    stumpTop = cut;
                }

                // Where the stump is, in shaft-local coordinates: at the cut, onto the kept part.
                topBase = axisDir * stumpTop + head * Cfg.HenHeightOffset.Value * shaftLength;

                var stump = new GameObject("EmberTopper");
                stump.transform.SetParent(shaft.transform, false);
                stump.transform.localPosition = topBase;
                // The right-hand factor is applied first: it turns local up onto the head
                // direction, and the twist then spins the topper around that direction.
                stump.transform.localRotation = Quaternion.AngleAxis(Cfg.HenTwist.Value, head)
                                        * Quaternion.FromToRotation(Vector3.up, head);
                var topper = stump.AddComponent<EmberTopper>();
                topper.TargetSize = shaftLength * Cfg.HenSize.Value;
                topper.Build(Cfg.HenDefaultForm.Value);

                // Only the first qualifying shaft is recorded. The icon is built from this one,
                // even when there are several shafts.
                if (firstTopper == null) // icon: the first shaft's creature, spun and lined up with the shaft
                {
                    firstTopper = topper;
                    firstShaft = shaft;
                    firstHead = head;
                    firstAxis = axis;
                    firstHeadPositive = headPositive;
                    firstTop = stumpTop;
                    firstFoot = foot;
                }
            }

            if (Cfg.HenRenderIcon.Value && firstTopper != null)
            {
                var iconRoot = BuildIconModel(firstTopper, firstShaft, firstHead, firstAxis, firstHeadPositive,
                    firstTop, firstFoot, log);
                // UseCache is off so each call renders the model again instead of returning an
                // earlier sprite. The icon is replaced only once a sprite actually arrives.
                RenderManager.Instance.EnqueueRender(new RenderManager.RenderRequest(iconRoot)
                {
                    Rotation = Quaternion.identity,
                    UseCache = false
                }, sprite =>
                {
                    UnityEngine.Object.Destroy(iconRoot);
                    if (sprite != null)
                    {
                        shared.m_icons = new[] { sprite };
                    }
                });
            }
            if (Cfg.Verbose.Value)
            {
                Plugin.Log.LogInfo(log.ToString());
            }
        }

        /// <summary>
        /// The icon model: the top part of the shaft plus a copy of the creature without its lights, turned so
        /// the creature faces the camera.
        /// </summary>
        private static GameObject BuildIconModel(EmberTopper topper, MeshFilter shaft, Vector3 headDir,
            int axis, bool headPositive, float top, float foot, StringBuilder log)
        {
            // The root is inactive, so icon models parented under it never appear in the scene.
            // DontDestroyOnLoad keeps it alive across scene loads. The root is created once and
            // reused.
            if (_iconRoot == null)
            {
                _iconRoot = new GameObject("ChaosPolymorph_EmberIconRoot");
                _iconRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_iconRoot);
            }
            var icon = new GameObject("ChaosPolymorph_EmberIcon");
            icon.transform.SetParent(_iconRoot.transform, false);

            // Everything is parented to a "frame" that turns the head direction upwards.
            var frame = new GameObject("frame").transform;
            frame.SetParent(icon.transform, false);
            // The shaft here already holds the trimmed or plain mesh. Those are built by this
            // code, so they stay CPU-readable and the test passes; an untrimmed unreadable mesh is
            // skipped and only the creature is shown.
            if (shaft != null && shaft.sharedMesh != null && shaft.sharedMesh.isReadable)
            {
                // Only the top part of the shaft is shown.
                float cut = top - (top - foot) * Mathf.Clamp(Cfg.HenIconShaftShown.Value, 0.02f, 1f);
                // headPositive is inverted here so that TrimMesh keeps the tip side of the cut
                // (the top of the stump) instead of the base.
                var mesh = TrimMesh(shaft.sharedMesh, axis, cut, !headPositive);
                var so = new GameObject("shaft");
                so.transform.SetParent(frame, false);
                so.AddComponent<MeshFilter>().sharedMesh = mesh;
                so.AddComponent<MeshRenderer>().sharedMaterials = shaft.GetComponent<MeshRenderer>().sharedMaterials;
            }

            // A copy of the topper, without its script and lights.
            var iconTop = UnityEngine.Object.Instantiate(topper.gameObject, frame, false);
            iconTop.transform.localPosition = topper.transform.localPosition;
            iconTop.transform.localRotation = topper.transform.localRotation;
            foreach (var script in iconTop.GetComponentsInChildren<EmberTopper>(true))
            {
                // DestroyImmediate is used so the copy is stripped before it is measured and
                // queued for rendering in this same call.
                UnityEngine.Object.DestroyImmediate(script);
            }
            foreach (var light in iconTop.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(light.gameObject);
            }

            // Spin around the shaft axis until the creature's face (its local forward) points along +X,
            // then the usual lean.
            var mirror = Quaternion.FromToRotation(headDir, Vector3.up);
            var face = mirror * (topper.transform.localRotation * Vector3.forward);
            face.y = 0f;
            // When forward runs almost along the shaft, there is no horizontal direction to line
            // up with, so no spin is applied.
            float spin = face.sqrMagnitude > 0.000001f
                ? Vector3.SignedAngle(face.normalized, Vector3.right, Vector3.up)
                : 0f;
            // The right-hand factor is applied first: turn the head up, then spin the face to +X
            // plus the configured extra, then lean around Z.
            frame.localRotation = Quaternion.AngleAxis(Cfg.IconLean.Value, Vector3.forward)
                                * Quaternion.AngleAxis(spin + Cfg.HenIconSpin.Value, Vector3.up)
                                * mirror;
            var iconBounds = BoundsIn(icon.transform, icon);
            // This centres the visible bounds on the icon root, so the render is framed around the
            // model.
            frame.localPosition = -iconBounds.center;
            log.AppendLine($"  icon: top {Cfg.HenIconShaftShown.Value:P0} of the shaft + creature, spin {spin:0}°, lean {Cfg.IconLean.Value:0}°");
            return icon;
        }

        /// <summary>
        /// One creature instance on the anchor, stripped down to transforms, animator, renderers and mesh
        /// filters, fitted to the target size. Every material is Ember()d.
        /// </summary>
        public static GameObject BuildCreature(string form, Transform anchor, float targetSize)
        {
            var src = PrefabManager.Instance.GetPrefab(form);
            var animator = src != null ? src.GetComponentInChildren<Animator>(true) : null;
            if (animator == null)
            {
                return null;
            }
            var clone = UnityEngine.Object.Instantiate(animator.gameObject, anchor, false);
            clone.name = "EmberCreature";
            // The animator's transform is the prefab root's transform times its OWN local transform.
            clone.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * animator.transform.rotation;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localScale = Vector3.one;

            // Keep the most detailed LOD of every LODGroup.
            foreach (var lod in clone.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lod.GetLODs();
                // Renderers listed in LOD 0 stay on even if lower LODs list them too. Everything
                // only in lower LODs is switched off, which also keeps them out of BoundsIn.
                var keep = lods.Length > 0
                    ? new HashSet<Renderer>(lods[0].renderers.Where(r => r != null))
                    : new HashSet<Renderer>();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (var r in lods[i].renderers)
                    {
                        if (r != null && !keep.Contains(r))
                        {
                            r.enabled = false;
                        }
                    }
                }
            }
            // Nothing else of the creature is kept.
            for (int pass = 0; pass < 2; pass++) // twice: some components can only go once those needing them are gone
            {
                foreach (var c in clone.GetComponentsInChildren<Component>(true))
                {
                    // Renderers need their transforms and mesh filters, and the animator drives
                    // the transforms, so these four types are never removed.
                    if (c == null || c is Transform || c is Animator || c is Renderer || c is MeshFilter)
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                    catch
                    {
                        // a component that cannot be removed stays
                    }
                }
            }

            var anim = clone.GetComponent<Animator>();
            if (anim != null)
            {
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                anim.enabled = Cfg.HenAnimated.Value;
            }

            // FIT: the whole creature into the target size, standing on the stake, centred on the shaft.
            var b = BoundsIn(anchor, clone);
            float size = MaxC(b.size);
            // A flat or empty model would divide by zero, so it gets a nominal size of 0.5.
            if (size <= 0.0001f)
            {
                size = 0.5f;
            }
            // For example, a creature 2.0 tall with a target of 0.5 gets a scale of 0.25.
            float scale = targetSize / size;
            clone.transform.localScale = Vector3.one * scale;
            // The bounds centre goes onto the axis horizontally and the lowest point onto the
            // anchor, so the creature stands on the stump rather than being centred on it.
            clone.transform.localPosition = -new Vector3(b.center.x, b.min.y, b.center.z) * scale;

            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                r.sharedMaterials = r.sharedMaterials.Select(Ember).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            if (Cfg.HenLight.Value)
            {
                var lamp = new GameObject("EmberGlow");
                lamp.transform.SetParent(clone.transform, false);
                // The position is set in world space after parenting, so it stays 0.4 of the
                // target size above the anchor whatever scale the clone has.
                lamp.transform.position = anchor.TransformPoint(Vector3.up * targetSize * 0.4f);
                var light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.45f, 0.12f);
                // The range never drops below 0.5, so a tiny creature still lights its
                // surroundings.
                light.range = Mathf.Max(0.5f, targetSize * 3f);
                light.intensity = 1.2f;
                light.shadows = LightShadows.None;
            }

            return clone;
        }

        private static Material MakeEmber(Material src)
        {
            Material mat;
            if (src.HasProperty("_EmissionColor") && src.HasProperty("_Color"))
            {
                // Materials that already support emission are copied directly, so their own
                // textures and normals remain.
                mat = new Material(src); // keeps the real pattern and normals
                mat.name = "ChaosPolymorph_Ember";
            }
            else if (EmberTemplate != null) // Hen's material, with the creature's own texture
            {
                mat = new Material(EmberTemplate);
                mat.name = "ChaosPolymorph_Ember";
                var headTex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                if (mat.HasProperty("_MainTex"))
                {
                    // With no source texture, white is used so that the template's own texture
                    // does not show through.
                    mat.SetTexture("_MainTex", headTex != null ? headTex : (Texture)Texture2D.whiteTexture);
                }
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", null); // the template's normal map does not fit the new texture
                }
            }
            else
            {
                mat = new Material(src);
                mat.name = "ChaosPolymorph_Ember";
            }

            var dark = new Color(0.22f, 0.1f, 0.07f);
            var glow = new Color(1f, 0.38f, 0.08f) * Cfg.HenGlow.Value;
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", dark);
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", glow);
                if (mat.HasProperty("_EmissionMap") && mat.HasProperty("_MainTex"))
                {
                    // Using the main texture as the emission map makes the glow follow the pattern
                    // instead of lighting the surface evenly.
                    mat.SetTexture("_EmissionMap", mat.GetTexture("_MainTex"));
                }
                mat.EnableKeyword("_EMISSION");
                // RealtimeEmissive is set together with the _EMISSION keyword so the emission is
                // treated as live glow.
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            return mat;
        }

        /// <summary>A copy of the shaft's own material as flat old wood, for a trim that failed on the mesh.</summary>
        private static Material WoodMaterial(Material template)
        {
            if (template == null)
            {
                return null;
            }
            var mat = new Material(template);
            mat.name = "ChaosPolymorph_PlainShaft";
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", null);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", new Color(0.36f, 0.24f, 0.14f));
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", Color.black);
            }
            return mat;
        }

        /// <summary>
        /// A ten-sided prism along the axis from <paramref name="from"/> to <paramref name="to"/>, slightly
        /// wider at <paramref name="from"/>: the fallback shaft.
        /// </summary>
        private static Mesh PlainShaft(int axis, float from, float to, float radius)
        {
            // Ring lies in the plane perpendicular to the shaft axis and Along lies on the axis,
            // so the prism works for whichever of the three axes the shaft uses.
            Vector3 Along(float r) { var v = Vector3.zero; v[axis] = r; return v; }
            Vector3 Ring(int t, float r)
            {
                float a = t * Mathf.PI * 2f / 10f;
                float c = Mathf.Cos(a) * r, s = Mathf.Sin(a) * r;
                return axis == 0 ? new Vector3(0f, c, s) : (axis == 1 ? new Vector3(c, 0f, s) : new Vector3(c, s, 0f));
            }
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Eleven rings, 0 to 10: ring 10 repeats ring 0 with u = 1, so the texture wraps
            // without a seam that jumps back to 0.
            for (int i = 0; i <= 10; i++)
            {
                var outward = Ring(i, 1f);
                // The radius is 1.10 at the from end and 0.90 at the to end, a gentle taper toward
                // the cut.
                verts.Add(Along(from) + Ring(i, radius * 1.10f));
                normals.Add(outward);
                uvs.Add(new Vector2(i / 10f, 0f));
                verts.Add(Along(to) + Ring(i, radius * 0.90f));
                normals.Add(outward);
                uvs.Add(new Vector2(i / 10f, 1f));
            }
            for (int i = 0; i < 10; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                // Each quad is emitted in both windings, so it renders from inside and outside
                // whichever way the axis points.
                tris.AddRange(new[] { a, b, c, b, d, c, a, c, b, b, c, d }); // both sides
            }
            var mesh = new Mesh { name = "ChaosPolymorph_PlainShaft" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The staff's own shaft, kept from the base of the shaft up to the CUT along its length: every triangle
        /// is clipped against the plane (no triangle straddling the cut survives whole, so the open end is a
        /// clean planar ring). Local axis <paramref name="axis"/>.
        /// </summary>
        private static Mesh TrimMesh(Mesh src, int axis, float cut, bool headPositive)
        {
            float Side(Vector3 p)
            {
                // Points exactly on the cut count as kept. That makes a kept and a dropped vertex
                // always differ in sign, so Cross never divides by zero.
                return headPositive ? cut - p[axis] : p[axis] - cut; // >= 0 to keep
            }
            var v = src.vertices;
            var n = src.normals;
            var uv = src.uv;
            bool hasN = n != null && n.Length == v.Length;
            bool hasUv = uv != null && uv.Length == v.Length;
            var nv = new List<Vector3>();
            var nn = new List<Vector3>();
            var nuv = new List<Vector2>();
            var subTris = new List<List<int>>();
            // Maps source indices to new ones, so kept vertices are shared across every triangle
            // and submesh that uses them.
            var shared = new Dictionary<int, int>();
            int Shared(int vi)
            {
                if (shared.TryGetValue(vi, out int idx))
                {
                    return idx;
                }
                idx = nv.Count;
                shared[vi] = idx;
                nv.Add(v[vi]);
                nn.Add(hasN ? n[vi] : Vector3.up);
                nuv.Add(hasUv ? uv[vi] : Vector2.zero);
                return idx;
            }
            int Cross(int i, int j)
            {
                float di = Side(v[i]), dj = Side(v[j]);
                // This is the fraction along the edge at which Side is zero. For example, di 0.2
                // and dj -0.6 give t = 0.2 / 0.8 = 0.25.
                float t = di / (di - dj);
                // Cut points are not shared, so each straddling triangle adds its own copies along
                // the open ring.
                nv.Add(Vector3.Lerp(v[i], v[j], t));
                nn.Add(hasN ? Vector3.Lerp(n[i], n[j], t).normalized : Vector3.up);
                nuv.Add(hasUv ? Vector2.Lerp(uv[i], uv[j], t) : Vector2.zero);
                return nv.Count - 1;
            }
            for (int sub = 0; sub < src.subMeshCount; sub++)
            {
                var tris = src.GetTriangles(sub);
                var kept = new List<int>();
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    var t = new[] { tris[k], tris[k + 1], tris[k + 2] };
                    var inside = t.Select(x => Side(v[x]) >= 0f).ToArray();
                    int nIn = inside.Count(x => x);
                    if (nIn == 0)
                    {
                        continue;
                    }
                    if (nIn == 3)
                    {
                        kept.Add(Shared(t[0]));
                        kept.Add(Shared(t[1]));
                        kept.Add(Shared(t[2]));
                        continue;
                    }
                    // Sutherland-Hodgman against one plane: each straddling triangle becomes a triangle or a quad
                    var poly = new List<int>();
                    for (int e = 0; e < 3; e++)
                    {
                        int a = t[e], b = t[(e + 1) % 3];
                        bool ia = inside[e], ib = inside[(e + 1) % 3];
                        if (ia)
                        {
                            poly.Add(Shared(a));
                        }
                        if (ia != ib)
                        {
                            poly.Add(Cross(a, b));
                        }
                    }
                    for (int k2 = 1; k2 + 1 < poly.Count; k2++) // fan (convex: a triangle clipped by a plane)
                    {
                        kept.Add(poly[0]);
                        kept.Add(poly[k2]);
                        kept.Add(poly[k2 + 1]);
                    }
                }
                subTris.Add(kept);
            }
            var mesh = new Mesh { name = src.name + "_trimmed" };
            // 16-bit indices stop at 65535. Above this count the mesh switches to 32-bit indices.
            if (nv.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(nv);
            mesh.SetNormals(nn);
            mesh.SetUVs(0, nuv);
            mesh.subMeshCount = subTris.Count;
            for (int i = 0; i < subTris.Count; i++)
            {
                mesh.SetTriangles(subTris[i], i);
            }
            mesh.RecalculateBounds();
            // Tangents are rebuilt from the new normals and UVs, so normal maps on the trimmed
            // shaft follow the new geometry.
            mesh.RecalculateTangents();
            return mesh;
        }

        private static Bounds BoundsIn(Transform anchor, GameObject copy)
        {
            bool first = false;
            Bounds b = default;
            var worldToLocal = anchor.worldToLocalMatrix;
            foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers (dropped LODs, hidden parts) do not count toward the size.
                if (!r.enabled)
                {
                    continue;
                }
                Mesh mesh;
                if (r is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>();
                    mesh = mf != null ? mf.sharedMesh : null;
                }
                if (mesh == null)
                {
                    continue;
                }
                // This maps from the renderer's space to the anchor's space. All eight corners of
                // each mesh box are transformed, so rotated parts are still fully enclosed.
                var m = worldToLocal * r.transform.localToWorldMatrix;
                var be = mesh.bounds;
                var c = be.center;
                var e = be.extents;
                for (int cx = 0; cx < 8; cx++) // the eight corners of the mesh box
                {
                    var corner = c + new Vector3((cx & 1) == 0 ? -e.x : e.x,
                        (cx & 2) == 0 ? -e.y : e.y, (cx & 4) == 0 ? -e.z : e.z);
                    var p = m.MultiplyPoint3x4(corner);
                    if (!first)
                    {
                        b = new Bounds(p, Vector3.zero);
                        first = true;
                    }
                    else
                    {
                        b.Encapsulate(p);
                    }
                }
            }
            // When no enabled mesh renderer is found, a half-unit box at the origin is returned.
            return first ? b : new Bounds(Vector3.zero, Vector3.one * 0.5f);
        }

        public static float MaxC(Vector3 v) => Mathf.Max(v.x, Mathf.Max(v.y, v.z));

        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            var c = t;
            while (c != null && c != root)
            {
                parts.Add(c.name);
                c = c.parent;
            }
            parts.Reverse();
            // The prefab root itself has an empty path, which is logged as "(root)".
            return parts.Count > 0 ? string.Join("/", parts) : "(root)";
        }
    }
}
