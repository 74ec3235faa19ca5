/*
 * Creates a short ember-coloured flame burst at a position, with a brief orange point light.
 * FindMaterial runs first and caches one recoloured copy of a particle material in _mat, taken
 * from the configured source prefabs or else from the staff. Burst reads that cache; while it is
 * still null, the new renderer keeps its default material. Once a material is cached, FindMaterial
 * returns at once; if none is found, the cache stays null and a later call searches again.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ChaosPolymorph
{
    // ------------------------------------------------------------------
    // A particle material found on a configured prefab or on the staff
    // itself, recoloured ember orange, and the burst that uses it.
    // ------------------------------------------------------------------
    internal static class EmberFx
    {
        /// <summary>
        /// Shared by both methods: set once by FindMaterial and read by every Burst.
        /// </summary>
        private static Material _mat;

        public static void FindMaterial(GameObject baseStaff)
        {
            if (_mat != null) return;

            // Candidates are name/material pairs in priority order: the configured sources in the
            // order Cfg.ToSet yields them, then the staff. Only the first entry is used.
            var pool = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Material>>();
            foreach (var src in Cfg.ToSet(Cfg.HenParticleSources.Value))
            {
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(src);
                // A missing prefab, or one with no particle renderer that has a material, adds
                // nothing.
                var m = prefab != null ? prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)
                    .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null) : null;
                if (m != null) pool.Add(new System.Collections.Generic.KeyValuePair<string, Material>(src, m));
            }
            // the staff's own
            var own = baseStaff.GetComponentsInChildren<ParticleSystemRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null);
            if (own != null) pool.Add(new System.Collections.Generic.KeyValuePair<string, Material>(baseStaff.name, own));

            if (pool.Count == 0)
            {
                Plugin.Log.LogWarning("Ember bursts: no particle material found; only the light flash will show.");
                return;
            }
            var pick = pool[0];
            // The copy is what gets recoloured, so the source prefab's shared material keeps its
            // own colour.
            var mat = new Material(pick.Value);
            mat.name = "ChaosPolymorph_EmberParticles";
            _mat = mat;

            var ember = new Color(1f, .45f, .1f, 1f);
            // Shaders name their tint differently, so each of these properties the shader has gets
            // the ember colour and the rest are skipped.
            foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                if (_mat.HasProperty(prop)) _mat.SetColor(prop, ember);
            Plugin.Log.LogInfo("Ember bursts use the particle material from '" + pick.Key
                + "' (shader " + pick.Value.shader.name + ").");
        }

        public static void Burst(Vector3 pos, float radius, bool ring)
        {
            try
            {
                var go = new GameObject("ChaosPolymorph_EmberBurst");
                go.transform.position = pos + Vector3.up * 0.3f;
                // Turns local Z to world up, so emission points upward and a ring's Circle shape
                // lies flat on the ground.
                go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

                var ps = go.AddComponent<ParticleSystem>();
                // AddComponent starts the system playing, and Unity accepts a new duration only on
                // a stopped system.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                // a flame that LIFTS off the ground, not a splash
                float life = ring ? 1.1f : 0.9f;
                var main = ps.main;
                main.duration = 0.5f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(life * .7f, life);
                // For a ring, the speed is radius over lifetime, so embers reach about the ring's
                // edge: radius 5 and life 1.1 give about 4.1 to 5.7 units per second. A plain
                // burst uses a fixed 1.5 to 4.
                main.startSpeed = ring
                    ? new ParticleSystem.MinMaxCurve(radius / life * .9f, radius / life * 1.25f)
                    : new ParticleSystem.MinMaxCurve(1.5f, 4f);
                main.startSize = new ParticleSystem.MinMaxCurve(ring ? .15f : .1f, ring ? .45f : .3f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .35f, .05f), new Color(1f, .8f, .3f));
                main.gravityModifier = -0.35f;                                       // fire rises
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 500;

                var em = ps.emission;
                em.rateOverTime = 0f;
                // There is one burst at time 0 and no continuous rate: 220 particles for a ring,
                // 60 otherwise, both under the 500 cap.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(ring ? 220 : 60)) });

                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ring ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
                sh.radius = ring ? .4f : .25f;

                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(new[]
                {
                    new GradientColorKey(new Color(1f, .85f, .4f), 0f),
                    new GradientColorKey(new Color(1f, .3f, .05f), .5f),
                    new GradientColorKey(new Color(.3f, .05f, 0f), 1f),
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.8f, .6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                var size = ps.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .2f));

                var r = go.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Billboard;
                if (_mat != null) r.sharedMaterial = _mat;

                ps.Play();
                // The object is destroyed after the particle lifetime plus a margin, so the
                // longest-lived particle has faded first: 1.7 s for a ring, 1.5 s otherwise.
                UnityEngine.Object.Destroy(go, life + .6f);

                // a short warm ground light
                var lg = new GameObject("ChaosPolymorph_EmberFlash");
                lg.transform.position = pos + Vector3.up;
                var light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, .45f, .12f);
                // A ring lights its whole radius plus 3 units; a plain burst uses a fixed 3-unit
                // reach.
                light.range = ring ? radius + 3f : 3f;
                light.intensity = ring ? 4f : 2f;
                light.shadows = LightShadows.None;
                UnityEngine.Object.Destroy(lg, ring ? .25f : .15f);
            }
            catch (Exception e)
            {
                // Any failure is logged and the burst is dropped, so the exception does not reach
                // the caller.
                Plugin.Log.LogWarning("Ember burst failed: " + e.Message);
            }
        }
    }
}
