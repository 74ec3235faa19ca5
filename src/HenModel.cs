/*
 * Rebuilds a staff item's visuals. Apply measures the item's mesh parts and hides the small ones.
 * It cuts each large part along its longest axis, puts an EmberTopper at the cut, and then builds
 * a separate icon model that RenderManager renders into the item's sprite. TrimMesh does the
 * cutting on a readable mesh copy; PlainShaft and WoodMaterial stand in when no readable data
 * exists. CopyVisual and BuildCreature make a stripped, tinted and scaled copy of a creature's
 * animated model, and Tint caches one MakeTinted material per source in the style's cache.
 * EmberTemplate is set by Apply and read by MakeTinted, so materials tinted before Apply has run
 * are plain copies of their source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    /// <summary>
    /// Turns a copy of the Staff of the Hen into an ember-styled staff:
    ///
    /// 1. hide the base's own particle effects and lights (if configured)
    /// 2. trim the staff down to just the rod where its head is
    /// 3. crown the rod with an ember topper and render a new inventory icon
    /// </summary>
    internal static class HenModel
    {
        // the first Hen material with both a colour and an emission slot, used as the
        // template for materials that lack them
        public static Material EmberTemplate;

        // inactive, persistent holders for the icon models and the creature copies
        private static GameObject _iconRoot;
        private static GameObject _inactiveHolder;

        /// <summary>
        /// A copy of a base-game material in the staff's ember style: a body tint and a
        /// glow taken from its texture. Cached per style.
        /// </summary>
        public static Material Tint(Material src, StaffStyle style)
        {
            // A null slot stays null, so empty material slots on a renderer stay empty after
            // tinting.
            if (src == null) return null;
            // A cached material that has since been destroyed compares equal to null in Unity, so
            // it is rebuilt rather than returned. Each style has its own cache, so two styles
            // never share a tinted copy.
            if (!style.Cache.TryGetValue(src, out Material tinted) || tinted == null)
                style.Cache[src] = tinted = MakeTinted(src, style);
            return tinted;
        }

        /// <summary>
        /// Replace the visible meshes of the copied item with the ember model and set the
        /// inventory icon to a render of it.
        /// </summary>
        public static void Apply(GameObject itemPrefab, ItemDrop.ItemData.SharedData shared, StaffStyle style, Action<Sprite> onIcon = null)
        {
            // Nothing can render here - leave the staff as it was.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // Returns before anything on the prefab is touched, so the effects, meshes and
                // icon all stay as they were.
                return;
            }

            // Collected throughout and written out only at the end, and only when Verbose is on.
            var log = new StringBuilder(style.Label + " staff model:\n");

            EmberFx.FindMaterial(itemPrefab);

            // the ember template: the first Hen material with an emission and a colour slot
            GameObject hen = PrefabManager.Instance.GetPrefab("Hen");
            // Looked up again on every Apply. It is null when there is no Hen prefab or no
            // material with both slots, and MakeTinted then copies each source material as it is.
            EmberTemplate = hen != null
                ? hen.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
                    .FirstOrDefault(m => m != null && m.HasProperty("_EmissionColor") && m.HasProperty("_Color"))
                : null;

            // the base's own particle effects and lights
            if (Cfg.HenHideOriginalEffects.Value)
            {
                // Disabled rather than destroyed. The true argument reaches inactive children as
                // well.
                foreach (var ps in itemPrefab.GetComponentsInChildren<ParticleSystemRenderer>(true)) ps.enabled = false;
                foreach (var light in itemPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            }

            // the visible geometry
            var meshes = itemPrefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null).ToList();
            // Only filters with both a mesh and a MeshRenderer count here, so skinned meshes are
            // never measured or trimmed.
            if (meshes.Count == 0)
            {
                Plugin.Log.LogWarning(style.Label + " staff base has no mesh renderers.");
                return;
            }

            // The longest single side of any part. For example, parts whose longest sides are 2.0
            // and 0.5 give a reference of 2.0.
            float reference = meshes.Max(f => MaxC(f.sharedMesh.bounds.size));

            // one trimmed copy of the base's own mesh, shared by every renderer that uses it
            var trimmedCache = new Dictionary<Mesh, Mesh>();
            // These hold the first large part's values for the icon. The defaults only remain if
            // no part is large enough.
            EmberTopper topper = null;
            MeshFilter shaft = null;
            Vector3 up = Vector3.up;
            int axis = 1;
            bool headPos = true;
            float top = 0f, foot = 0f;

            foreach (var f in meshes)
            {
                Mesh mesh = f.sharedMesh;
                Bounds wb = mesh.bounds;
                var mr = f.GetComponent<MeshRenderer>();
                log.AppendLine($"  base part '{PathOf(f.transform, itemPrefab.transform)}' mesh={mesh.name} size={wb.size} readable={mesh.isReadable}");
                // A part counts as small when its longest side is under 60% of the reference. With
                // a reference of 2.0, a 1.1 part is small and a 1.3 part is kept. Small parts get
                // no topper, even when trimming is off.
                if (MaxC(wb.size) < reference * 0.6f)
                {
                    if (Cfg.HenTrimHead.Value) mr.enabled = false;   // small detached part
                    continue;
                }

                // The index of the longest bounds side; ties prefer x over y and y over z.
                int a = wb.size.x >= wb.size.y && wb.size.x >= wb.size.z ? 0 : (wb.size.y >= wb.size.z ? 1 : 2);
                Vector3 dir = a == 0 ? Vector3.right : (a == 1 ? Vector3.up : Vector3.forward);
                // The head is the end farther from the mesh's own origin. Bounds from -0.2 to 1.8
                // give posHead true, with the head at +1.8.
                bool posHead = Mathf.Abs(wb.max[a]) >= Mathf.Abs(wb.min[a]);
                Vector3 headDir = posHead ? dir : -dir;
                // hTop is the head-end coordinate and hBot the foot-end coordinate along that
                // axis.
                float hTop = posHead ? wb.max[a] : wb.min[a];
                float hBot = posHead ? wb.min[a] : wb.max[a];
                float span = wb.size[a];
                // where the kept rod ends and the topper starts
                float cut = hTop;

                if (Cfg.HenTrimHead.Value && Cfg.HenTrimFraction.Value > 0f)
                {
                    // The fraction is taken of the full length, measured down from the head. With
                    // hTop 1.8, hBot -0.2 and a fraction of 0.25, tCut = 1.8 - 2.0 * 0.25 = 1.3.
                    float tCut = hTop - (hTop - hBot) * Cfg.HenTrimFraction.Value;
                    // A mesh shared by several filters is read back and trimmed once. A failed
                    // readback stores null, so that mesh is not read again and falls to the plain
                    // shaft each time.
                    if (!trimmedCache.TryGetValue(mesh, out Mesh trimmed))
                    {
                        Mesh readable = MeshReadback.ReadableCopy(mesh, out string srcInfo);
                        log.AppendLine("    mesh data: " + srcInfo);
                        // Keeps the foot side of tCut, i.e. the rod without its head.
                        trimmed = readable != null ? TrimMesh(readable, a, tCut, posHead) : null;
                        trimmedCache[mesh] = trimmed;
                    }
                    if (trimmed != null)
                    {
                        f.sharedMesh = trimmed;
                        log.AppendLine($"    trimmed the head ({Cfg.HenTrimFraction.Value:P0})");
                    }
                    else
                    {
                        // no readable mesh data: use a plain shaft instead of trimming
                        f.sharedMesh = PlainShaft(a, hBot, tCut, span * Cfg.HenShaftThickness.Value);
                        // One wood material replaces every slot, because the plain shaft has a
                        // single sub-mesh. It is built from the renderer's first material.
                        mr.sharedMaterials = new Material[] { WoodMaterial(mr.sharedMaterial) };
                        log.AppendLine("    using a plain wooden shaft instead");
                    }
                    // Moves the topper down onto the trimmed end. Without trimming, cut stays at
                    // the original head end.
                    cut = tCut;
                }

                // ...and where the rod ends the ember takes over
                Vector3 topperPos = dir * cut + headDir * Cfg.HenHeightOffset.Value * span;
                var anchor = new GameObject("EmberTopper");
                anchor.transform.SetParent(f.transform, false);
                anchor.transform.localPosition = topperPos;
                // Read right to left: the topper's up is first turned onto headDir, then twisted
                // about headDir by HenTwist degrees.
                anchor.transform.localRotation = Quaternion.AngleAxis(Cfg.HenTwist.Value, headDir)
                                                 * Quaternion.FromToRotation(Vector3.up, headDir);

                var et = anchor.AddComponent<EmberTopper>();
                et.StyleId = style.Id;
                // The topper scales with the part's length, so bigger staves get bigger toppers.
                et.TargetSize = span * style.Size();
                et.Build(style.DefaultForm());

                // Only the first large part drives the icon; later large parts still get their own
                // toppers.
                if (topper == null) { topper = et; up = headDir; shaft = f; axis = a; headPos = posHead; top = cut; foot = hBot; }
            }

            // icon: the ember on what's left of its rod, rendered head-on for the inventory
            if (Cfg.HenRenderIcon.Value && topper != null)
            {
                var iconModel = BuildIconModel(topper, shaft, up, axis, headPos, top, foot, log);
                // Rotation is identity because BuildIconModel has already turned the frame.
                // UseCache is off so each Apply renders afresh.
                RenderManager.Instance.EnqueueRender(new RenderManager.RenderRequest(iconModel)
                {
                    Rotation = Quaternion.identity,
                    UseCache = false
                }, sprite =>
                {
                    // The model served this render only.
                    UnityEngine.Object.Destroy(iconModel);
                    // A null result leaves the base item's icon in place, and onIcon is not
                    // called.
                    if (sprite != null)
                    {
                        shared.m_icons = new[] { sprite };
                        onIcon?.Invoke(sprite);
                    }
                });
            }

            if (Cfg.Verbose.Value) Plugin.Log.LogInfo(log.ToString());
        }

        // The item's model for the icon render: the top of the staff's rod with a copy of
        // the ember topper on it, under an inactive persistent root.
        private static GameObject BuildIconModel(EmberTopper topper, MeshFilter shaft, Vector3 headDir, int axis, bool headPos,
                                                 float top, float foot, StringBuilder log)
        {
            // Created once. Being inactive keeps every model under it out of the world and stops
            // its scripts from running, and DontDestroyOnLoad keeps it across scene loads.
            if (_iconRoot == null)
            {
                _iconRoot = new GameObject("ChaosPolymorph_EmberIconRoot");
                _iconRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_iconRoot);
            }

            var holder = new GameObject("ChaosPolymorph_" + topper.StyleId + "Icon");
            holder.transform.SetParent(_iconRoot.transform, false);

            // everything (rod, topper) in one frame that is turned and leaned as a whole
            var frame = new GameObject("frame").transform;
            frame.SetParent(holder.transform, false);

            // TrimMesh needs vertex data. Meshes built by TrimMesh or PlainShaft qualify; an
            // untrimmed, unreadable base mesh does not, and the icon then shows the topper alone.
            if (shaft != null && shaft.sharedMesh != null && shaft.sharedMesh.isReadable)
            {
                // The shown rod is a fraction of the rod that remains, measured down from its top.
                // With top 1.3, foot -0.2 and 0.3 shown, tail = 1.3 - 1.5 * 0.3 = 0.85. The clamp
                // keeps between 2% and the whole rod.
                float tail = top - (top - foot) * Mathf.Clamp(Cfg.HenIconShaftShown.Value, 0.02f, 1f);
                // The inverted flag keeps the head side of tail, i.e. the piece between tail and
                // the top.
                Mesh shownRod = TrimMesh(shaft.sharedMesh, axis, tail, !headPos);
                var rod = new GameObject("shaft");
                rod.transform.SetParent(frame, false);
                rod.AddComponent<MeshFilter>().sharedMesh = shownRod;
                // The rod sits at the frame's identity pose, so its space matches the shaft
                // filter's local space, where the topper's pose was set.
                rod.AddComponent<MeshRenderer>().sharedMaterials = shaft.GetComponent<MeshRenderer>().sharedMaterials;
            }

            // Instantiated under the inactive root, so the copy never becomes active. Its local
            // pose is copied from the topper's pose relative to the shaft filter, so it lines up
            // with the rod.
            GameObject copy = UnityEngine.Object.Instantiate(topper.gameObject, frame);
            copy.transform.localPosition = topper.transform.localPosition;
            copy.transform.localRotation = topper.transform.localRotation;
            // the copy must not run its own topper behaviour
            foreach (var et in copy.GetComponentsInChildren<EmberTopper>(true)) UnityEngine.Object.DestroyImmediate(et);
            // no lights in the icon model
            foreach (var light in copy.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light.gameObject);

            // the staff axis turned upright, then spun so the topper faces the camera and leaned
            Quaternion align = Quaternion.FromToRotation(headDir, Vector3.up);
            // The topper's forward, expressed in the upright frame and flattened onto the
            // horizontal plane.
            Vector3 heading = align * (topper.transform.localRotation * Vector3.forward);
            heading.y = 0f;
            // The angle turns that heading onto +x; a forward along +z gives 90°. A forward that
            // is almost vertical gives 0 rather than normalising a near-zero vector.
            float face = heading.sqrMagnitude > 1e-6f ? Vector3.SignedAngle(heading.normalized, Vector3.right, Vector3.up) : 0f;
            // Applied right to left: upright first, then the spin about up, then the lean about z.
            frame.localRotation = Quaternion.AngleAxis(Cfg.IconLean.Value, Vector3.forward)
                                  * Quaternion.AngleAxis(face + Cfg.HenIconSpin.Value, Vector3.up) * align;

            // centre the model in the holder
            Bounds wb = BoundsIn(holder.transform, holder);
            // BoundsIn measures in holder space after the rotation, so shifting the frame by the
            // negative centre puts the box's centre on the holder's origin.
            frame.localPosition = -wb.center;

            log.AppendLine($"  icon: top {Cfg.HenIconShaftShown.Value:P0} of the shaft + creature, spin {face:0}°, lean {Cfg.IconLean.Value:0}°");
            return holder;
        }

        // The creature kit: take a copy of the form's animated model, strip it down to
        // transforms, animator, renderers and mesh filters, and attach it to 'anchor'.
        // Returns null when the form has no animator. Returns the source's animator too.
        public static GameObject CopyVisual(string form, Transform anchor, out Animator src)
        {
            // form is a prefab name looked up through PrefabManager.
            GameObject prefab = PrefabManager.Instance.GetPrefab(form);
            // The first Animator anywhere in the prefab, including inactive children. Only that
            // Animator's object and its children are copied, so parts outside it are left out.
            src = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (src == null) return null;

            if (_inactiveHolder == null)
            {
                _inactiveHolder = new GameObject("ChaosPolymorph_InactiveHolder");
                _inactiveHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_inactiveHolder);
            }
            // Because the parent is inactive, the copy never activates here, and its scripts'
            // Awake and OnEnable do not run before they are stripped below.
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, _inactiveHolder.transform, false);
            // Relative to the prefab root, so the model keeps the orientation it has inside the
            // prefab.
            copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * src.transform.rotation;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localScale = Vector3.one;

            // only the first LOD level is kept visible; renderers only in the other levels
            // are switched off so the creature isn't drawn several times over
            foreach (LODGroup g in copy.GetComponentsInChildren<LODGroup>(true))
            {
                // Renderers in level 0 stay on. A renderer listed in both level 0 and level 1 is
                // kept; one listed only in level 1 or later is disabled.
                LOD[] lods = g.GetLODs();
                var keep = lods.Length > 0 ? new HashSet<Renderer>(lods[0].renderers.Where(r => r != null)) : new HashSet<Renderer>();
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null && !keep.Contains(r)) r.enabled = false;
            }

            // everything else is destroyed; a second pass catches components that could
            // only go once the ones depending on them were gone
            for (int pass = 0; pass < 2; pass++)
            {
                // Collected afresh on each pass. Components destroyed earlier in the same pass
                // compare equal to null and are skipped.
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    // Renderer covers SkinnedMeshRenderer too. Transforms stay so the bones remain
                    // for the animator.
                    if (c == null || c is Transform || c is Animator || c is Renderer || c is MeshFilter) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }
            var ca = copy.GetComponent<Animator>();
            if (ca != null)
            {
                // With root motion off, the animation cannot move the copy away from its anchor.
                ca.applyRootMotion = false;
            }

            // If the anchor is active, the copy becomes active with it here, after stripping.
            copy.transform.SetParent(anchor, false);
            copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * src.transform.rotation;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localScale = Vector3.one;
            return copy;
        }

        /// <summary>
        /// The staff's creature as a standalone model: the form's kit, tinted in the style
        /// and scaled to 'targetSize', sitting on 'anchor'. Returns null if no kit could be made.
        /// </summary>
        public static GameObject BuildCreature(string form, Transform anchor, float targetSize, StaffStyle style)
        {
            GameObject copy = CopyVisual(form, anchor, out Animator src);
            if (copy == null) return null;
            copy.name = "EmberCreature";

            var anim = copy.GetComponent<Animator>();
            if (anim != null)
            {
                // When the model is off screen, the Animator skips updating its transforms.
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // With HenAnimated off, the animator is disabled and the model keeps the pose it
                // was copied in.
                anim.enabled = Cfg.HenAnimated.Value;
            }

            // size it on its mesh bounds in the anchor's space
            Bounds wb = BoundsIn(anchor, copy);
            // Scaled by the longest side of the measured box. A creature 0.8 tall with a
            // targetSize of 0.4 gets a scale of 0.5. When nothing is measured, BoundsIn's fallback
            // box gives a size of 0.5.
            float size = MaxC(wb.size);
            // Guards the division below against a near-zero size.
            if (size <= 0.0001f) size = 0.5f;
            float scale = targetSize / size;
            // centred over the anchor, feet on it
            copy.transform.localScale = Vector3.one * scale;
            // The bounds were measured at scale one, so the offset is scaled too. With a centre x
            // of 0.2, a min.y of -0.1 and a scale of 0.5, the copy moves by -0.1 in x and 0.05 in
            // y, which puts its lowest point on the anchor.
            copy.transform.localPosition = -new Vector3(wb.center.x, wb.min.y, wb.center.z) * scale;

            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                // every material swapped for the style's tinted copy
                r.sharedMaterials = r.sharedMaterials.Select(m => Tint(m, style)).ToArray();
                // Tinted materials go on every slot, and no renderer on the creature casts
                // shadows.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            if (style.Light())
            {
                var lgo = new GameObject("EmberGlow");
                lgo.transform.SetParent(copy.transform, false);
                // The world position is taken through the anchor, at 40% of targetSize above it,
                // so it does not depend on the copy's scale. Being parented to the copy, the light
                // moves with it.
                lgo.transform.position = anchor.TransformPoint(Vector3.up * targetSize * 0.4f);
                Light light = lgo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = style.LightColor;
                // The range is never below 0.5; a targetSize of 0.4 gives a range of 1.2.
                light.range = Mathf.Max(0.5f, targetSize * 3f);
                light.intensity = 1.2f;
                light.shadows = LightShadows.None;
            }

            return copy;
        }

        // A material of our own per source material, tinted in the style's body colour and
        // glowing with the style's glow colour through its own texture. Materials that lack
        // a colour or an emission slot are rebuilt from EmberTemplate (when there is one)
        // with the source's main texture on it.
        private static Material MakeTinted(Material src, StaffStyle style)
        {
            Material m;

            // The template is used only when the source lacks a slot and a template exists.
            // Otherwise the source is copied, and the HasProperty checks below skip the slots it
            // lacks.
            if ((!src.HasProperty("_EmissionColor") || !src.HasProperty("_Color")) && EmberTemplate != null)
            {
                m = new Material(EmberTemplate) { name = "ChaosPolymorph_Ember" };
                Texture tex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                // A white texture stands in when the source has none, so the body colour shows at
                // full strength. The template's normal map is cleared because it belongs to the
                // template's own texture.
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex != null ? tex : Texture2D.whiteTexture);
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            }
            else
            {
                m = new Material(src) { name = "ChaosPolymorph_Ember" };
            }

            Color body = style.Body;
            // Glow colour times strength. A glow of (1, 0.5, 0) at strength 2 gives (2, 1, 0),
            // which can exceed 1 in HDR.
            Color glow = style.Glow * style.GlowStrength();
            if (m.HasProperty("_Color")) m.SetColor("_Color", body);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", glow);
                if (m.HasProperty("_EmissionMap") && m.HasProperty("_MainTex"))
                    m.SetTexture("_EmissionMap", m.GetTexture("_MainTex"));
                // The keyword switches emission on in shaders that use it. The flag marks the
                // material as emitting for realtime global illumination.
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            return m;
        }

        // Plain wood for the replacement rod: the template's shader with a white texture,
        // no normal map, a brown colour and no glow.
        private static Material WoodMaterial(Material template)
        {
            // With no template, no material is made and null is returned.
            if (template == null) return null;
            var m = new Material(template) { name = "ChaosPolymorph_PlainShaft" };
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.36f, 0.24f, 0.14f));
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            return m;
        }

        // A replacement rod when the staff's mesh has no readable copy: an open 10-sided
        // tube along 'axis' between 'from' and 'to', slightly tapered, faces on both sides.
        private static Mesh PlainShaft(int axis, float from, float to, float radius)
        {
            // Ten segments give eleven vertex pairs; the last pair repeats the first position with
            // u = 1, so the texture wraps without a seam.
            const int seg = 10;
            Vector3 Along(float p) { var pos = Vector3.zero; pos[axis] = p; return pos; }
            Vector3 Ring(int s, float r)
            {
                float a = s * Mathf.PI * 2f / seg;
                float u = Mathf.Cos(a) * r, w = Mathf.Sin(a) * r;
                // The ring lies in the plane at right angles to axis.
                return axis == 0 ? new Vector3(0f, u, w) : (axis == 1 ? new Vector3(u, 0f, w) : new Vector3(u, w, 0f));
            }
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int s = 0; s <= seg; s++)
            {
                Vector3 normal = Ring(s, 1f);
                // The foot ring is 10% wider and the top ring 10% narrower than radius. A radius
                // of 0.03 gives 0.033 at the foot and 0.027 at the top.
                v.Add(Along(from) + Ring(s, radius * 1.10f)); n.Add(normal); uv.Add(new Vector2(s / (float)seg, 0f));
                v.Add(Along(to) + Ring(s, radius * 0.90f)); n.Add(normal); uv.Add(new Vector2(s / (float)seg, 1f));
            }
            for (int s = 0; s < seg; s++)
            {
                // Vertex 2s is on the foot ring and 2s+1 on the top ring of segment s.
                int i0 = s * 2, i1 = i0 + 1, i2 = i0 + 2, i3 = i0 + 3;
                t.AddRange(new[] { i0, i1, i2, i1, i3, i2 });
                // The same quads with reversed winding, so the open tube is drawn from inside as
                // well.
                t.AddRange(new[] { i0, i2, i1, i1, i2, i3 }); // inside faces
            }
            var mesh = new Mesh { name = "ChaosPolymorph_PlainShaft" };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The kept part of a mesh as a new mesh: triangles fully on the keep side are
        /// copied whole, crossing ones are split at the cut line, one copy of each kept
        /// vertex. 'axis' and 'headPositive' pick which side of which coordinate survives:
        /// the side away from the head. Triangles are copied per sub-mesh.
        /// </summary>
        internal static Mesh TrimMesh(Mesh src, int axis, float cut, bool headPositive)
        {
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            Vector2[] uv = src.uv;
            // Normals and UVs are carried over only when there is one per vertex; otherwise up and
            // zero are filled in.
            bool hasN = n != null && n.Length == v.Length;
            bool hasUv = uv != null && uv.Length == v.Length;
            // >= 0 keeps
            float keepD(Vector3 p) => (headPositive ? (cut - p[axis]) : (p[axis] - cut));

            var nv = new List<Vector3>();
            var nn = new List<Vector3>();
            var nuv = new List<Vector2>();
            var subTris = new List<List<int>>();

            // a vertex kept once even when shared between triangles and sub-meshes
            var shared = new Dictionary<int, int>();
            int KeepVertex(int vi)
            {
                // Maps a source vertex index to its index in the new mesh.
                if (shared.TryGetValue(vi, out int existing)) return existing;
                int i = nv.Count;
                shared[vi] = i;
                nv.Add(v[vi]);
                nn.Add(hasN ? n[vi] : Vector3.up);
                nuv.Add(hasUv ? uv[vi] : Vector2.zero);
                return i;
            }
            int CutPoint(int i, int j)
            {
                float di = keepD(v[i]), dj = keepD(v[j]);
                // di is at least 0 and dj below 0, so the denominator is always positive. With di
                // 0.1 and dj -0.3, u = 0.25. Each call adds a new vertex, so an edge cut by two
                // neighbouring triangles gets two copies of its cut point.
                float u = di / (di - dj);
                nv.Add(Vector3.Lerp(v[i], v[j], u));
                nn.Add(hasN ? Vector3.Lerp(n[i], n[j], u).normalized : Vector3.up);
                nuv.Add(hasUv ? Vector2.Lerp(uv[i], uv[j], u) : Vector2.zero);
                return nv.Count - 1;
            }

            for (int s = 0; s < src.subMeshCount; s++)
            {
                int[] tris = src.GetTriangles(s);
                var keep = new List<int>();
                // The k + 2 bound ignores a trailing incomplete triangle.
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    int a = tris[k], b = tris[k + 1], c = tris[k + 2];
                    bool[] kept = new[] { a, b, c }.Select(x => keepD(v[x]) >= 0f).ToArray();
                    int cnt = kept.Count(x => x);
                    if (cnt == 0) continue;
                    if (cnt == 3) { keep.Add(KeepVertex(a)); keep.Add(KeepVertex(b)); keep.Add(KeepVertex(c)); continue; }
                    // partial: keep the kept corners, add the cut points where edges cross
                    var poly = new List<int>();
                    int[] corners = { a, b, c };
                    // The edges are walked a→b→c→a, emitting each kept corner and then a cut point
                    // wherever an edge crosses, which keeps the original winding. One kept corner
                    // gives a triangle; two give a quad.
                    for (int e = 0; e < 3; e++)
                    {
                        int i = corners[e], j = corners[(e + 1) % 3];
                        bool ki = kept[e], kj = kept[(e + 1) % 3];
                        if (ki) poly.Add(KeepVertex(i));
                        if (ki != kj) poly.Add(CutPoint(i, j));
                    }
                    // fan the (convex) polygon
                    for (int p = 1; p + 1 < poly.Count; p++) { keep.Add(poly[0]); keep.Add(poly[p]); keep.Add(poly[p + 1]); }
                }
                subTris.Add(keep);
            }

            var mesh = new Mesh { name = src.name + "_trimmed" };
            // 16-bit indices stop at 65535, so a vertex count above 65000 switches to 32-bit
            // indices.
            if (nv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(nv);
            mesh.SetNormals(nn);
            mesh.SetUVs(0, nuv);
            // The sub-mesh count matches the source even where a sub-mesh ends up empty, so
            // material slots still line up.
            mesh.subMeshCount = subTris.Count;
            for (int s = 0; s < subTris.Count; s++) mesh.SetTriangles(subTris[s], s);
            mesh.RecalculateBounds();
            // Tangents are rebuilt from the new normals and UVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        // Bounds of the copy's enabled renderers in the anchor's own space, from each
        // mesh's shared bounds transformed corner by corner (position, rotation and scale).
        // Falls back to a half-unit box around the origin when nothing was measured.
        internal static Bounds BoundsIn(Transform anchor, GameObject copy)
        {
            // Marks whether any point has been seen. The box starts at the first point, because
            // growing a default Bounds would always include the origin.
            bool first = false;
            Bounds b = default;
            // anchor <- world <- renderer
            Matrix4x4 toAnchor = anchor.worldToLocalMatrix;
            foreach (var rend in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers, such as those switched off by the LOD pass in CopyVisual,
                // are skipped. An enabled renderer on an inactive object still counts.
                if (!rend.enabled) continue;
                // For skinned meshes, sharedMesh.bounds gives the bind-pose box, not the current
                // pose.
                Mesh mesh = rend is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                                                   : rend.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 m = toAnchor * rend.transform.localToWorldMatrix;
                Vector3 lc = mesh.bounds.center;
                Vector3 le = mesh.bounds.extents;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the low or high side in x, y and z, covering all
                    // eight corners.
                    var corner = lc + new Vector3((i & 1) == 0 ? -le.x : le.x, (i & 2) == 0 ? -le.y : le.y, (i & 4) == 0 ? -le.z : le.z);
                    var p = m.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; } else b.Encapsulate(p);
                }
            }
            if (!first) return new Bounds(Vector3.zero, Vector3.one * 0.5f);
            return b;
        }

        /// <summary>
        /// The largest of the three components; used on bounds sizes.
        /// </summary>
        public static float MaxC(Vector3 v) => Mathf.Max(v.x, Mathf.Max(v.y, v.z));

        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            // Collects names from t up to, but not including, root. A Rod under Model under the
            // root Staff gives "Model/Rod"; root itself gives "(root)".
            while (t != null && t != root) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return parts.Count == 0 ? "(root)" : string.Join("/", parts);
        }

    }
}
