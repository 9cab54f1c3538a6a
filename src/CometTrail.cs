/*
 * Attaches a wake to a moving object. Start creates a separate, unparented root holding two
 * world-simulated particle layers and a trail ribbon, all sized from the object's scale. Every
 * LateUpdate estimates speed from the distance moved since the previous frame, sets particle and
 * ribbon lifetimes from it, and moves the root to the object. OnDestroy removes the root, since it
 * is not a child of the object.
 */
namespace WarlockMod
{
    using UnityEngine;

    /// <summary>Keeps the fixed-length wake in world space behind the main shot.</summary>
    public sealed class CometTrail : MonoBehaviour
    {
        /// <summary>
        /// Not parented to this object, so the wake's rotation and scale never follow the shot;
        /// only its position is copied each frame.
        /// </summary>
        private GameObject trailRoot;
        private ParticleSystem green;
        private ParticleSystem smoke;
        private TrailRenderer ribbon;
        private Vector3 previous;
        private float diameter;

        private void Start()
        {
            var scale = transform.lossyScale;
            // Wake size follows the largest absolute scale axis, with a floor of 0.1. For example,
            // a scale of 0.5 gives a diameter of 1.8 × 0.5 = 0.9.
            diameter = Mathf.Max(0.1f, 1.8f * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            trailRoot = new GameObject("WorldSpaceCometWake");
            // Seeding previous here keeps the first speed estimate from measuring the distance
            // from the origin.
            trailRoot.transform.position = previous = transform.position;
            green = Layer(false);
            smoke = Layer(true);

            var streak = new GameObject("BrightGreenCometStreak");
            streak.transform.SetParent(trailRoot.transform, false);
            ribbon = streak.AddComponent<TrailRenderer>();
            ribbon.sharedMaterial = SpellAssets.HexMistMaterial;
            ribbon.startWidth = diameter * 0.4f;
            ribbon.endWidth = 0f;
            ribbon.time = .2f;
            // The ribbon adds a point only after moving 8% of the diameter, so point density
            // scales with the wake's size.
            ribbon.minVertexDistance = diameter * 0.08f;
            ribbon.startColor = new Color(.12f, 3f, .4f, .9f);
            ribbon.endColor = new Color(0.02f, 0.6f, 0.1f, 0f);
            ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ribbon.receiveShadows = false;
        }

        private ParticleSystem Layer(bool dark)
        {
            var node = new GameObject(dark ? "CometBlackSmokeWake" : "CometGreenFlameWake");
            node.transform.SetParent(trailRoot.transform, false);
            // Points the cone's local z axis at world up. The root never rotates, so the cone
            // always emits upward.
            node.transform.rotation = Quaternion.LookRotation(Vector3.up);
            var particles = node.AddComponent<ParticleSystem>();
            // Emission is stopped and existing particles cleared while the module settings are
            // changed; Play at the end restarts it.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = 0.2f;
            // Launch speed and size are multiples of the diameter, so a larger shot gets a
            // proportionally larger wake.
            main.startSpeed = new ParticleSystem.MinMaxCurve(diameter * 2f, diameter * 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(diameter * (dark ? .3f : .15f), diameter * (dark ? .6f : .4f));
            main.maxParticles = dark ? 80 : 160;
            main.startColor = dark ? new Color(0.002f, 0.004f, 0.002f, 0.8f) : new Color(0.08f, 3f, 0.25f, 0.95f);
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = diameter * 0.12f;
            var emission = particles.emission;
            emission.rateOverTime = dark ? 100 : 200;
            // Per-unit emission falls as size grows. With a diameter of 1.8, the green layer emits
            // 8 / 1.8 ≈ 4.4 particles per unit travelled and the smoke layer about 2.2.
            emission.rateOverDistance = (dark ? 4f : 8f) / diameter;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.9f, 0), new GradientAlphaKey(0, 1) });
            var colour = particles.colorOverLifetime;
            colour.enabled = true;
            colour.color = gradient;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dark ? SpellAssets.SmokeMaterial : SpellAssets.HexMistMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = dark ? 1.5f : 3f;
            renderer.velocityScale = .08f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
            return particles;
        }

        private void LateUpdate()
        {
            if (!trailRoot)
            {
                return;
            }

            // Speed is the frame's displacement divided by deltaTime, which is floored at 0.001 to
            // avoid dividing by zero on a paused frame.
            var speed = Vector3.Distance(previous, transform.position) / Mathf.Max(.001f, Time.deltaTime);
            // With a diameter of 1.8, a speed of 60 gives 12.6 / 60 = 0.21 s. A speed of 10 gives
            // 1.26, which clamps to 0.35. The divisor is never below 1.
            var duration = Mathf.Clamp(diameter * 7f / Mathf.Max(1f, speed), .06f, .35f);
            var greenMain = green.main;
            greenMain.startLifetime = new ParticleSystem.MinMaxCurve(duration * .6f, duration);
            var smokeMain = smoke.main;
            smokeMain.startLifetime = duration;
            ribbon.time = duration;
            // Moving the root drags the ribbon's head along, while the world-simulated particles
            // stay where they were emitted.
            trailRoot.transform.position = previous = transform.position;
        }

        private void OnDestroy()
        {
            if (trailRoot)
            {
                // Destroy is deferred to the end of the frame, so the root is deactivated first to
                // hide the wake at once.
                trailRoot.SetActive(false);
                UnityEngine.Object.Destroy(trailRoot);
            }
        }
    }
}
