/*
 * Builds the character's green and black occult visuals from Unity particle systems and keeps them
 * in step with its state each frame. HoodProfile turns size bounds into a grid of hood points.
 * HoverFlames makes and toggles small flame emitters on bones. JetpackMagic reads the jetpack
 * state, passes the hover flag to the limb glow and hides native jet effects. MagicParticlePalette
 * shadows native emitters under its object with two custom layers and recolors lights, while
 * MistCloud registers a one-shot mist burst. The palette does nothing until both SpellAssets
 * materials exist, and Spawn shows nothing until Register has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates.Mage;
using RoR2;
using UnityEngine;

namespace WarlockMod
{
    /// <summary>
    /// Describes a hood shell by half-width, forward and backward depth, and vertical extent; Rows
    /// and Columns give the grid that Point indexes, 0..6 by 0..12.
    /// </summary>
    internal readonly struct HoodProfile
    {
        internal const int Rows = 7, Columns = 13;
        internal readonly float Width, Front, Back, Bottom, Top;
        internal HoodProfile(float width, float front, float back, float bottom, float top)
        {
            Width = width; Front = front; Back = back; Bottom = bottom; Top = top;
        }
        internal static HoodProfile Fallback { get { return new HoodProfile(0.145f, 0.140f, 0.185f, -0.145f, 0.215f); } }
        /// <summary>
        /// Pads a bounding box outward and clamps each extent to a minimum, so a tiny or empty box
        /// still gives a usable hood. Width is symmetric and taken from the larger side. Example:
        /// minX -0.10 and maxX 0.12 give width 0.132; minY -0.2 gives bottom min(-0.145, -0.24) =
        /// -0.24; maxY 0.05 gives top max(0.10, 0.078) = 0.10.
        /// </summary>
        internal static HoodProfile FromBounds(float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            var width = Math.Max(Math.Abs(minX), Math.Abs(maxX)) + 0.012f;
            return new HoodProfile(Math.Max(0.10f, width), Math.Max(0.10f, maxZ + 0.015f),
                Math.Max(0.12f, -minZ + 0.018f), Math.Min(-0.145f, minY - 0.04f), Math.Max(0.10f, maxY + 0.028f));
        }
        /// <summary>
        /// Maps a grid cell to a point: columns sweep around the head, and rows climb from Bottom
        /// to Top while narrowing toward the apex.
        /// </summary>
        internal void Point(int row, int column, out float x, out float y, out float z)
        {
            // Columns span 60° to 300° in 20° steps, which leaves the 120° arc centered on +Z
            // open. Column 0 is at 60° (sin 0.87, cos 0.5), column 6 is at 180° directly behind,
            // and column 12 is at 300°.
            var angle = (60.0 + 240.0 * column / 12.0) * Math.PI / 180.0;
            float t;
            switch (row)
            {
                case 6: t = 1.00f; break; case 5: t = 0.95f; break; case 4: t = 0.84f; break; case 3: t = 0.70f; break;
                case 2: t = 0.50f; break; case 1: t = 0.25f; break; case 0: t = 0; break; default: t = 1.00f; break;
            }
            // Spread narrows the rings toward the crown. Row 6, and any out-of-range row, gets
            // spread 0 and t 1, so every column collapses to the single apex point (0, Top, 0).
            float spread;
            if (row <= 2) spread = 1.00f;
            else switch (row) { case 5: spread = 0.62f; break; case 4: spread = 0.88f; break; case 3: spread = 0.96f; break; default: spread = 0; break; }
            x = (float)Math.Sin(angle) * Width * spread;
            var dome = (float)Math.Cos(angle);
            // The sign of cos picks the depth: forward-facing angles scale by Front and rear ones
            // by Back. For example, column 6 on row 0 gives z = -Back.
            z = dome * (dome >= 0 ? Front : Back) * spread;
            y = Bottom + (Top - Bottom) * t;
        }
    }

    internal static class HoverFlames
    {
        /// <summary>
        /// Makes a looping emitter that starts stopped; callers start it through SetActive. Dark
        /// wisps use size 0.40, green foot flames 0.30 and other flames 0.25, and start size ranges
        /// from 60% of that, e.g. 0.24 to 0.40.
        /// </summary>
        internal static ParticleSystem Create(Transform bone, bool dark, bool foot)
        {
            var hostObject = new GameObject(dark ? "HoverBlackWisp" : "HoverGreenFlame");
            hostObject.transform.SetParent(bone, false);
            // The new host already counts as a child and was appended last. So more than one child
            // means the bone had a child of its own, GetChild(0) is that child, and the flame sits
            // halfway along the bone.
            if (bone.childCount > 1) hostObject.transform.position = Vector3.Lerp(bone.position, bone.GetChild(0).position, 0.5f);
            // The marker makes MagicParticlePalette pass this emitter to its registry as owned.
            hostObject.AddComponent<OccultOwnedEmitter>();
            var particles = hostObject.AddComponent<ParticleSystem>();
            // Stopping and clearing right after the component is added keeps the emitter silent
            // until something plays it.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.0583333f, 0.1083333f);
            var size = dark ? 0.40f : foot ? 0.30f : 0.25f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startSpeed = 0.04f;
            main.startColor = dark ? new Color(0.002f, 0.005f, 0.003f, 0.85f) : new Color(0.08f, 1.25f, 0.23f, 0.8f);
            main.maxParticles = dark ? 20 : 36;
            var emission = particles.emission; emission.rateOverTime = dark ? 24f : 48f;
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.09f;
            var orbit = particles.velocityOverLifetime; orbit.enabled = true; orbit.space = ParticleSystemSimulationSpace.Local;
            // Orbit and lift are half of the values Layer uses, which keeps these very short-lived
            // flames (about 0.06 to 0.11 s) tight around the bone.
            orbit.orbitalY = 2f; orbit.orbitalX = 0.75f; orbit.y = 0.25f * 0.5f;
            var color = particles.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to 0.85 at 20% of lifetime and falls back to 0, so particles fade
            // in and out rather than popping.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.85f, 0.2f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dark ? SpellAssets.SmokeMaterial : SpellAssets.HexMistMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return particles;
        }
        /// <summary>
        /// Unlike Toggle, stopping here clears live particles at once. A destroyed system is
        /// ignored, and calls that repeat the current state do nothing.
        /// </summary>
        internal static void SetActive(ParticleSystem particles, bool active)
        {
            if (!particles) return;
            if (active && !particles.isEmitting) particles.Play();
            else if (!active && particles.isPlaying) particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    public sealed class JetpackMagic : MonoBehaviour
    {
        private static readonly FieldInfo JetEffectField = typeof(JetpackOn).GetField("jetOnEffect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        private static readonly string[] JetNames = { "JetOn", "JetsOn", "JetOff", "JetsOff" };
        private EntityStateMachine[] machines;
        private bool warned;
        /// <summary>
        /// Until Start runs, machines is null, so hovering stays false and LateUpdate returns right
        /// after hiding the named jets.
        /// </summary>
        private void Start() { machines = GetComponents<EntityStateMachine>(); }
        private void LateUpdate()
        {
            var body = GetComponent<CharacterBody>();
            var modelLocator = body ? body.modelLocator : null;
            var model = modelLocator ? modelLocator.modelTransform : null;
            var hovering = false;
            if (machines != null) foreach (var machine in machines)
            {
                if (machine.state is JetpackOn) { hovering = true; break; }
            }
            var limb = model ? model.GetComponentInChildren<WarlockLimbGlow>(true) : null;
            if (limb) limb.SetHovering(hovering);
            var locator = model ? model.GetComponent<ChildLocator>() : null;
            // The named jet children are hidden every frame, whether or not the jetpack is active.
            if (locator) foreach (var name in JetNames)
            {
                var jet = locator.FindChild(name); if (jet) SuppressNativeFlames.Hide(jet);
            }
            if (machines == null) return;
            foreach (var machine in machines) if (machine.state is JetpackOn jetpack)
            {
                // The jet effect is read by reflection; if that field is missing, JetEffectField is
                // null and the lookup falls back to the JetOn child.
                var jetEffect = JetEffectField?.GetValue(jetpack) as Transform;
                if (!jetEffect && locator) jetEffect = locator.FindChild("JetOn");
                // Only an effect under this body or its model is hidden, and the first match ends
                // the frame's work.
                if (jetEffect && (jetEffect.IsChildOf(transform) || model && jetEffect.IsChildOf(model)))
                {
                    SuppressNativeFlames.Hide(jetEffect); return;
                }
                // The warned flag limits the message to once per component, even if the condition
                // holds on every frame.
                if (!warned) { warned = true; Debug.LogWarning("WARLOCK HOVER MAGIC: active JetpackOn has no effect under its body/owned model; send the current LogOutput.log if exhaust colors remain unchanged."); }
            }
        }
    }

    /// <summary>
    /// Order 11000 runs this LateUpdate after scripts with a lower order, so its hiding and
    /// recoloring land after theirs within each frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class MagicParticlePalette : MonoBehaviour
    {
        /// <summary>
        /// Pairs a native emitter with its two shadow layers and remembers whether its renderer was
        /// enabled, so OnDestroy can restore it.
        /// </summary>
        private sealed class Replacement
        {
            internal ParticleSystem source, green, dark;
            internal ParticleSystemRenderer original;
            internal bool wasEnabled;
        }
        private readonly List<Replacement> effects = new List<Replacement>();
        private readonly List<Light> lights = new List<Light>();
        private readonly List<ParticleSystem> candidates = new List<ParticleSystem>();
        private readonly EmitterRegistry<ParticleSystem> registry = new EmitterRegistry<ParticleSystem>();
        private void LateUpdate()
        {
            if (!SpellAssets.HexMistMaterial || !SpellAssets.SmokeMaterial) return;
            candidates.Clear(); GetComponentsInChildren(true, candidates);
            int discovered = 0;
            foreach (var particles in candidates)
            {
                // The layers made by Layer are children of their source, so later scans find them
                // too; their marker is passed to the registry, whose answer decides whether a
                // record is added.
                bool owned = particles.GetComponent<OccultOwnedEmitter>();
                if (!registry.TryTrack(particles, owned)) continue;
                var renderer = particles.GetComponent<ParticleSystemRenderer>(); if (!renderer) continue;
                effects.Add(new Replacement
                {
                    source = particles, original = renderer, wasEnabled = renderer.enabled,
                    green = Layer(particles.transform, "OccultGreenCurl", SpellAssets.HexMistMaterial, new Color(0.08f, 1.25f, 0.23f, 0.80f), 0.20f),
                    dark = Layer(particles.transform, "OccultBlackWisp", SpellAssets.SmokeMaterial, new Color(0.002f, 0.005f, 0.003f, 0.90f), 0.38f)
                });
                discovered++;
            }
            if (discovered > 0)
                Debug.Log("WARLOCK MAGIC DISCOVERY: root=" + gameObject.name + ", new native emitters=" + discovered + ", tracked=" + effects.Count);
            // Walks backward so that RemoveAt never shifts an unvisited record into the index just
            // handled.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                var record = effects[i];
                // A destroyed source tests false. Its layers were its children and were destroyed
                // with it, so only the bookkeeping is dropped.
                if (!record.source)
                {
                    registry.Forget(record.source);
                    effects.RemoveAt(i);
                    continue;
                }
                // The renderer is disabled again every frame, so one turned back on elsewhere is
                // hidden by the next LateUpdate.
                if (record.original) record.original.enabled = false;
                // The layers emit only while the source is playing and active in the hierarchy.
                var active = record.source.isPlaying && record.source.gameObject.activeInHierarchy;
                Toggle(record.green, active); Toggle(record.dark, active);
            }
            lights.Clear(); GetComponentsInChildren(true, lights);
            // Every light under the object, including inactive ones, is set to green each frame.
            foreach (var candidate in lights) if (candidate) candidate.color = new Color(0.08f, 1f, 0.22f);
        }
        /// <summary>
        /// Stops emission only and lets live particles finish their fade, unlike
        /// HoverFlames.SetActive.
        /// </summary>
        private static void Toggle(ParticleSystem particles, bool active)
        {
            if (!particles) return;
            if (active && !particles.isEmitting) particles.Play();
            else if (!active && particles.isEmitting) particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
        /// <summary>
        /// Builds one shadow layer under the native emitter's transform. Its particles simulate in
        /// world space, so they trail behind when the source moves.
        /// </summary>
        private static ParticleSystem Layer(Transform root, string name, Material material, Color color, float size)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(root, false);
            gameObject.AddComponent<OccultOwnedEmitter>();
            var particles = gameObject.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startSpeed = 0.08f;
            main.startColor = color; main.maxParticles = 24;
            var emission = particles.emission; emission.rateOverTime = 28f;
            var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.09f;
            var orbit = particles.velocityOverLifetime; orbit.enabled = true; orbit.space = ParticleSystemSimulationSpace.Local;
            orbit.orbitalY = 4f; orbit.orbitalX = 1.5f; orbit.y = 0.25f;
            var colorModule = particles.colorOverLifetime; colorModule.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.85f, 0.2f), new GradientAlphaKey(0, 1) });
            colorModule.color = gradient;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            return particles;
        }
        /// <summary>
        /// Restores each native renderer's earlier enabled state and destroys whichever layers
        /// still exist.
        /// </summary>
        private void OnDestroy() { foreach (var record in effects) { if (record.original) record.original.enabled = record.wasEnabled; if (record.green) Destroy(record.green.gameObject); if (record.dark) Destroy(record.dark.gameObject); } }
    }

    public sealed class OccultOwnedEmitter : MonoBehaviour { }

    /// <summary>
    /// Register builds the one-shot mist prefab; Spawn plays it through the effect system.
    /// </summary>
    internal static class MistCloud
    {
        private static GameObject prefab;
        internal static void Register()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "WarlockMistPuff", wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Pixel centers map to -1..1 around the middle. Alpha falls from about 1 at the
                // center to 0 at distance 1 and beyond, so the corners are clear; for example, x
                // 31 gives dx = 31.5/32 - 1 ≈ -0.016.
                var dx = (x + 0.5f) / 32f - 1f; var dy = (y + 0.5f) / 32f - 1f;
                var radius = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                // Noise lowers alpha by at most a quarter, giving the puff a mottled look.
                var noise = 0.75f + 0.25f * Mathf.PerlinNoise(x * 0.13f, y * 0.13f);
                texture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(radius, 1.3f) * noise));
            }
            // No mipmaps are built, and the texture becomes non-readable, so SetPixel cannot be
            // called on it after this point.
            texture.Apply(false, true);
            var material = NativeVfxMaterials.Create("WarlockSilverVioletMist", false);
            material.mainTexture = texture; NativeVfxMaterials.Tint(material, Color.white);
            var template = new GameObject("WarlockMistTemplate");
            try
            {
                // The 1.4 s timer outlasts the particles: the 0.15 s burst window plus the longest
                // 1.1 s lifetime comes to 1.25 s.
                template.AddComponent<EffectComponent>(); template.AddComponent<VFXAttributes>(); template.AddComponent<DestroyOnTimer>().duration = 1.4f;
                var particles = template.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = particles.main; main.loop = false; main.duration = 0.15f; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.1f); main.startSize = new ParticleSystem.MinMaxCurve(1.3f, 2.4f); main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f); main.startColor = new Color(0.19f, 0.36f, 0.25f, 0.85f); main.maxParticles = 48;
                // Emits a single burst of 36 at time zero with no continuous rate, and
                // maxParticles 48 leaves room for the whole burst.
                var emission = particles.emission; emission.rateOverTime = 0f; emission.SetBursts(new[] { new ParticleSystem.Burst(0, 36) });
                var shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.65f;
                var color = particles.colorOverLifetime; color.enabled = true; var gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(0.85f, 0), new GradientAlphaKey(0.6f, 0.35f), new GradientAlphaKey(0, 1) });
                color.color = gradient;
                var renderer = particles.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                // The clone becomes the prefab, and the template is destroyed in finally whether
                // registration succeeds or throws.
                var clone = R2API.PrefabAPI.InstantiateClone(template, "WarlockMistyStepCloud", false);
                // On failure prefab stays unset, so Spawn does nothing.
                if (!R2API.ContentAddition.AddEffect(clone)) throw new InvalidOperationException("Could not register mist effect.");
                prefab = clone;
            }
            finally { UnityEngine.Object.DestroyImmediate(template); }
        }
        internal static void Spawn(Vector3 feet)
        {
            // Spawns one unit above the feet; the last argument sends the effect to other clients
            // as well.
            if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = feet + Vector3.up, scale = 1f }, true);
        }
    }
}
