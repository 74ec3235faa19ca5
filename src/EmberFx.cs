/*
 * Makes short-lived ember particle bursts and light flashes in a given colour. FindMaterial has to
 * succeed first. It borrows a particle material from the configured prefabs or the base staff,
 * keeping the original as _baseMat and an ember-coloured copy as _mat. Until then MatFor returns
 * null and bursts keep the ParticleSystem's default material. Each Burst creates a new GameObject
 * with a configured ParticleSystem and schedules its removal, plus a point light lasting a
 * fraction of a second.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ChaosPolymorph
{
    internal static class EmberFx
    {
        /// <summary>The ember flame's own lava colour.</summary>
        public static readonly Color EmberColor = new Color(1f, 0.45f, 0.1f, 1f);
        private static Material _mat;
        private static Material _baseMat;
        /// <summary>
        /// Cache keyed by exact Color equality; each distinct tint creates one Material that stays
        /// cached.
        /// </summary>
        private static readonly Dictionary<Color, Material> Tinted = new Dictionary<Color, Material>();

        /// <summary>The particle material, recoloured per tint and cached.</summary>
        private static Material MatFor(Color c)
        {
            if (_baseMat == null) return null;
            // The ember colour reuses the copy FindMaterial already tinted.
            if (c == EmberColor) return _mat;
            // The m == null test also catches a cached material Unity has destroyed, using Unity's
            // null comparison, and rebuilds it.
            if (!Tinted.TryGetValue(c, out var m) || m == null)
            {
                m = new Material(_baseMat) { name = "ChaosPolymorph_TintParticles" };
                // Shaders name their colour property differently, so every known name that exists
                // on the material is set and the others are skipped.
                foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                    if (m.HasProperty(prop)) m.SetColor(prop, c);
                Tinted[c] = m;
            }
            return m;
        }

        /// <summary>
        /// Borrows a particle material from the configured source prefabs or the base staff —
        /// shaders and textures are the game's own, so nothing is shipped.
        /// </summary>
        public static void FindMaterial(GameObject baseStaff)
        {
            // Once a material is found, later calls do nothing. If none was found, _mat stays null
            // and the next call searches again.
            if (_mat != null) return;

            // the configured sources first, then the base staff's own; the first found wins
            var candidates = new List<KeyValuePair<string, Material>>();
            // Each configured name is looked up through Jotunn's PrefabManager. Unknown names, and
            // prefabs without a particle renderer material, add no candidate.
            foreach (var name in Cfg.ToSet(Cfg.HenParticleSources.Value))
            {
                var src = PrefabManager.Instance.GetPrefab(name);
                var m = src != null
                    ? src.GetComponentsInChildren<ParticleSystemRenderer>(true)
                         .Select(r => r.sharedMaterial).Where(x => x != null).FirstOrDefault()
                    : null;
                if (m != null) candidates.Add(new KeyValuePair<string, Material>(name, m));
            }
            var own = baseStaff.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .Select(r => r.sharedMaterial).Where(x => x != null).FirstOrDefault();
            if (own != null) candidates.Add(new KeyValuePair<string, Material>(baseStaff.name, own));
            if (candidates.Count == 0)
            {
                Plugin.Log.LogWarning("Ember bursts: no particle material found; only the light flash will show.");
                return;
            }
            // List order gives precedence, so the base staff's material is used only when no
            // configured source provides one.
            var pick = candidates[0];
            _baseMat = pick.Value;
            _mat = new Material(pick.Value) { name = "ChaosPolymorph_EmberParticles" };
            foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                if (_mat.HasProperty(prop)) _mat.SetColor(prop, EmberColor);
            Plugin.Log.LogInfo($"Ember bursts use the particle material from '{pick.Key}' (shader {pick.Value.shader.name}).");
        }

        /// <summary>A one-shot, self-cleaning ember burst at a position (ring = the ground shockwave ring; else a small puff).</summary>
        public static void Burst(Vector3 pos, float radius, bool ring)
            => Burst(pos, radius, ring, EmberColor);

        /// <summary>A burst in the staff's own colour.</summary>
        public static void Burst(Vector3 pos, float radius, bool ring, Color tint)
        {
            // Exact colour equality chooses between the fixed lava palette and one derived from
            // the tint.
            bool own = tint == EmberColor;
            // lava colour; particles fade toward darkened embers
            var core = own ? new Color(1f, 0.85f, 0.4f) : Color.Lerp(tint, Color.white, 0.5f);
            var mid = own ? new Color(1f, 0.3f, 0.05f) : tint;
            var far = own ? new Color(0.3f, 0.05f, 0f) : tint * 0.3f;
            try
            {
                var fx = new GameObject("ChaosPolymorph_EmberBurst");
                fx.transform.position = pos + Vector3.up * 0.3f;
                // Rotating -90° about x turns the local XY plane into the world XZ plane, so the
                // Circle shape lies flat on the ground.
                fx.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);     // shape axis = world up
                var ps = fx.AddComponent<ParticleSystem>();
                // A newly added system starts playing with defaults, and its duration cannot be
                // changed while it plays, so it is stopped and cleared first.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                float life = ring ? 1.1f : 0.9f;
                var main = ps.main;
                main.duration = 0.5f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
                // Ring speed is chosen so particles travel roughly the radius during their life.
                // Radius 8 with life 1.1 gives 6.5 to 9.1 m/s.
                main.startSpeed = ring
                    ? new ParticleSystem.MinMaxCurve(radius / life * 0.9f, radius / life * 1.25f)
                    : new ParticleSystem.MinMaxCurve(1.5f, 4f);
                main.startSize = new ParticleSystem.MinMaxCurve(ring ? 0.15f : 0.1f, ring ? 0.45f : 0.3f);
                main.startColor = new ParticleSystem.MinMaxGradient(mid, core);
                // Negative gravity makes the particles rise.
                main.gravityModifier = -0.35f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;  // ring stays put as it rises
                main.maxParticles = 500;

                var emission = ps.emission;
                emission.rateOverTime = 0f;
                // All particles leave in one burst at time 0: 220 for a ring, 60 for a puff, both
                // under the 500 cap.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(ring ? 220 : 60)) });

                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ring ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
                shape.radius = ring ? 0.4f : 0.25f;                          // inside the disc/feet

                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(core, 0f), new GradientColorKey(mid, 0.5f), new GradientColorKey(far, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Particles shrink linearly to 20% of their start size over their life.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

                var pr = fx.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                var mat = MatFor(tint);
                if (mat != null) pr.sharedMaterial = mat;

                ps.Play();
                // Removal comes 0.6 s after the longest lifetime (1.7 s for a ring, 1.5 s for a
                // puff), after the last particles have faded.
                Object.Destroy(fx, life + 0.6f);

                // a brief light flare, so night bursts read in the dark
                var lfx = new GameObject("ChaosPolymorph_EmberFlash")
                    { transform = { position = pos + Vector3.up * 1f } };
                var li = lfx.AddComponent<Light>();
                li.type = LightType.Point;
                li.color = own ? new Color(1f, 0.45f, 0.12f) : tint;
                // The ring's light reaches 3 m beyond the burst radius.
                li.range = ring ? radius + 3f : 3f;
                li.intensity = ring ? 4f : 2f;
                li.shadows = LightShadows.None;
                Object.Destroy(lfx, ring ? 0.25f : 0.15f);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Ember burst failed: " + e.Message);
            }
        }
    }
}
