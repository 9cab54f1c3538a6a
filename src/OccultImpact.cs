/*
 * Register builds a throwaway template in code with two particle layers, clones it into a prefab
 * and registers that prefab as an effect. The template is destroyed in the finally block whether
 * or not registration succeeds. Layer sets up one particle child as a single non-looping burst.
 * Register does nothing when either material is unavailable, leaving Prefab null.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace WarlockMod
{
    /// <summary>A brief dark-green smoke puff with bright green wisps,
    /// registered as an effect that dissolves shortly after it plays.</summary>
    internal static class OccultImpact
    {
        /// <summary>
        /// Null until Register succeeds; callers need to handle a missing effect.
        /// </summary>
        internal static GameObject Prefab;

        internal static void Register()
        {
            if (!SpellAssets.SmokeMaterial || !SpellAssets.HexMistMaterial) return;
            GameObject source = new GameObject("WarlockImpactTemplate");
            try
            {
                source.AddComponent<EffectComponent>();
                source.AddComponent<VFXAttributes>();
                // 0.8 s outlasts the longest particle lifetime of 0.55 s, since the burst fires at
                // time 0.
                source.AddComponent<DestroyOnTimer>().duration = 0.8f;
                // The dark layer uses the larger size, 0.65 versus 0.35; the green layer's green
                // channel of 1.3 goes above 1.
                Layer(source.transform, SpellAssets.SmokeMaterial,
                    new Color(0.003f, 0.007f, 0.003f, 0.9f), 0.65f);
                Layer(source.transform, SpellAssets.HexMistMaterial,
                    new Color(0.08f, 1.3f, 0.2f, 0.8f), 0.35f);
                // The clone becomes the prefab, so the template can be destroyed immediately
                // afterward.
                Prefab = PrefabAPI.InstantiateClone(source, "WarlockOccultImpact", false);
                if (!ContentAddition.AddEffect(Prefab))
                    throw new InvalidOperationException("Could not register occult impact.");
            }
            finally { UnityEngine.Object.DestroyImmediate(source); }
        }

        private static void Layer(Transform root, Material material, Color color, float size)
        {
            GameObject layer = new GameObject("OccultImpactWisps");
            layer.transform.SetParent(root, false);
            ParticleSystem particles = layer.AddComponent<ParticleSystem>();
            // Stopped and cleared straight away, because Unity rejects changing the main module's
            // duration while a system is playing.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule module = particles.main;
            module.loop = false;
            module.duration = 0.1f;
            module.playOnAwake = true;
            // The cap equals the burst count, so the whole burst of 14 fits.
            module.maxParticles = 14;
            module.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
            module.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            module.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            module.startColor = color;
            // World simulation leaves emitted particles where they spawned if the object moves.
            module.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            // No continuous emission; a single burst of 14 at time zero.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 14) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // The colour keys are white, so only alpha changes: it fades from 0.9 to 0 over each
            // particle's lifetime, on top of the start colour.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
