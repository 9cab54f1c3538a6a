/*
 * Draws a beam effect between the effect data's start and origin. Register builds a transparent
 * halo texture and material, assembles a template with two line renderers, and registers a cloned
 * prefab as an effect. On each spawned instance, Update waits for effect data, builds the core
 * mesh once, and then each frame moves a wobbling centre line with an orbiting strand and a
 * rippling mesh around it, fading everything out over Lifetime seconds.
 */
namespace WarlockMod
{
    using R2API;
    using RoR2;
    using UnityEngine;

    /// <summary>Hollow green halo lines around an opaque black twisting mesh.</summary>
    public sealed class EldritchBeamVisual : MonoBehaviour
    {
        /// <summary>
        /// Assigned only by Register; remains null until Register has succeeded.
        /// </summary>
        internal static GameObject Prefab;

        /// <summary>
        /// Public so the values set on the template are copied into the cloned prefab.
        /// </summary>
        public LineRenderer glow, strand;
        public Material blackMaterial;

        private EffectComponent effect;
        private Mesh tube;
        private MeshRenderer tubeRenderer;
        private Vector3[] vertices;
        private Vector3[] normals;
        private float age;

        private const int Rings = 40;
        private const int Sides = 12;
        private const float Lifetime = 0.45f;

        internal static void Register()
        {
            // A one-pixel-wide vertical strip; across the line's width, alpha follows this
            // profile.
            var ring = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (var i = 0; i < 64; i += 1)
            {
                // d is the distance from the strip's centre, from about 0.98 at the edges down to
                // about 0.016 at the middle.
                var d = Mathf.Abs((i + .5f) / 32f - 1f);
                // Alpha peaks at d = 0.55 and is near zero at the centre (about 0.008 at d = 0),
                // which leaves a hollow middle. It is also forced to zero at the outer edge, where
                // (1 − d) × 8 reaches 0.
                var a = Mathf.Exp(-Mathf.Pow((d - .55f) * 4f, 2f)) * Mathf.Clamp01((1 - d) * 8f);
                ring.SetPixel(0, i, new Color(1, 1, 1, a));
            }
            // No mipmaps are regenerated, and the CPU copy is released because the pixels are
            // never read again.
            ring.Apply(false, true);
            var halo = NativeVfxMaterials.Create("WarlockHollowGreenHalo", true);
            halo.mainTexture = ring;
            NativeVfxMaterials.Tint(halo, new Color(0.08f, 1.7f, 0.25f, .85f));

            var template = new GameObject("WarlockBeamTemplate");
            try
            {
                template.AddComponent<EffectComponent>();
                template.AddComponent<VFXAttributes>();
                template.AddComponent<DestroyOnTimer>().duration = Lifetime;
                var visual = template.AddComponent<EldritchBeamVisual>();
                visual.blackMaterial = NativeVfxMaterials.OpaqueBlack("WarlockOpaqueTwistingCore");
                visual.glow = MakeLine(template.transform, "GreenHalo", halo, .9f);
                visual.strand = MakeLine(template.transform, "GreenOrbit", halo, .07f);
                // The clone becomes the registered prefab; false skips network registration.
                Prefab = PrefabAPI.InstantiateClone(template, "WarlockEldritchBeam", false);
                if (!ContentAddition.AddEffect(Prefab))
                {
                    throw new System.InvalidOperationException("Could not register black-core beam.");
                }
            }
            finally
            {
                // The template is destroyed whether or not registration succeeded, so only the
                // clone remains.
                UnityEngine.Object.DestroyImmediate(template);
            }
        }

        private static LineRenderer MakeLine(Transform root, string name, Material material, float width)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root, false);
            var line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            // One point per ring, so the lines share the centre positions computed for the mesh.
            line.positionCount = Rings;
            // Width tapers from full at the source to 60% at the target.
            line.widthCurve = AnimationCurve.Linear(0, 1, 1, .6f);
            line.widthMultiplier = width;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 4;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Hidden until Update has effect data to position the points.
            line.enabled = false;
            return line;
        }

        private void BuildTube()
        {
            var node = new GameObject("OpaqueBlackHelix");
            node.transform.SetParent(transform, false);
            tube = new Mesh { name = "WarlockTwistingCoreMesh" };
            tube.MarkDynamic();
            // Two extra slots hold the end apexes that ClosedTube indexes after the ring vertices.
            vertices = new Vector3[Rings * Sides + 2];
            normals = new Vector3[vertices.Length];
            var triangles = BeamTopology.ClosedTube(Rings, Sides);
            // Vertices are assigned before triangles because the mesh rejects indices beyond its
            // current vertex count.
            tube.vertices = vertices;
            tube.triangles = triangles;
            node.AddComponent<MeshFilter>().sharedMesh = tube;
            tubeRenderer = node.AddComponent<MeshRenderer>();
            tubeRenderer.sharedMaterial = blackMaterial;
            tubeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tubeRenderer.receiveShadows = false;
            Debug.Log("WARLOCK BEAM CORE ACTIVE: opaque twisting mesh; hollow green halo.");
        }

        /// <summary>
        /// Each enable restarts the fade from full.
        /// </summary>
        private void OnEnable() { age = 0f; }

        private void Update()
        {
            if (!effect)
            {
                effect = GetComponent<EffectComponent>();
            }
            // Nothing is drawn until the effect data has arrived; the tube is built lazily on the
            // first frame that has it.
            if (!effect || effect.effectData == null)
            {
                return;
            }
            if (!tube)
            {
                BuildTube();
            }

            age += Time.deltaTime;
            var fade = Mathf.Clamp01(1f - age / Lifetime);
            var source = effect.effectData.start;
            var target = effect.effectData.origin;
            var axis = (target - source).normalized;
            // World up is swapped for right when the beam is nearly vertical, so the cross product
            // does not collapse to zero.
            var first = Vector3.Cross(axis, Mathf.Abs(axis.y) > .95f ? Vector3.right : Vector3.up).normalized;
            var second = Vector3.Cross(first, axis);
            // The mesh stays at full radius until fade drops below 0.2, which is after 0.36 s of
            // the 0.45 s lifetime, then shrinks. For example, a fade of 0.1 gives a radius scale
            // of 0.5.
            var appear = Mathf.Min(1f, fade * 5f);
            for (var ring = 0; ring < Rings; ring += 1)
            {
                var t = ring / (Rings - 1f);
                // phase winds 35 radians along the beam and scrolls at 30 radians per second, so
                // the twist appears to travel toward the target.
                var phase = t * 35f - age * 30f;
                // The centre wobbles 0.10 off the straight line, scaled by sin(t·π), so the offset
                // is zero at both ends.
                var center = Vector3.Lerp(source, target, t) + (first * Mathf.Sin(phase) + second * Mathf.Cos(phase)) * 0.10f * Mathf.Sin(t * Mathf.PI);
                glow.SetPosition(ring, center);
                // The strand circles 0.2 from the centre, 1.5 radians ahead of the centre's own
                // wobble.
                strand.SetPosition(ring, center + (first * Mathf.Sin(phase + 1.5f) + second * Mathf.Cos(phase + 1.5f)) * .2f);
                for (var side = 0; side < Sides; side += 1)
                {
                    var a = side * Mathf.PI * 2f / Sides;
                    var axial = first * Mathf.Cos(a) + second * Mathf.Sin(a);
                    // The base radius of 0.13 ripples ±20% in three lobes that turn with phase,
                    // and tapers to 60% at the target.
                    var radius = .13f * (1f + .2f * Mathf.Sin(a * 3f + phase)) * Mathf.Lerp(1f, .6f, t) * appear;
                    var local = ring * Sides + side;
                    // Vertices are computed in world space, then stored in this object's local
                    // space because the mesh is drawn through this transform.
                    vertices[local] = transform.InverseTransformPoint(center + axial * radius);
                    normals[local] = transform.InverseTransformDirection(axial);
                }
            }
            vertices[Rings * Sides] = transform.InverseTransformPoint(source);
            vertices[Rings * Sides + 1] = transform.InverseTransformPoint(target);
            normals[Rings * Sides] = transform.InverseTransformDirection(-axis);
            normals[Rings * Sides + 1] = transform.InverseTransformDirection(axis);
            tube.vertices = vertices;
            tube.normals = normals;
            // Bounds are recalculated every frame because the vertices move, and stale bounds
            // would cull the mesh incorrectly.
            tube.RecalculateBounds();
            tubeRenderer.enabled = fade > 0f;
            var color = new Color(1, 1, 1, fade);
            // Only alpha changes; the colour comes from the halo material's tint.
            glow.startColor = glow.endColor = strand.startColor = strand.endColor = color;
            glow.enabled = strand.enabled = fade > 0f;
        }

        private void OnDisable()
        {
            if (glow)
            {
                glow.enabled = false;
            }
            if (strand)
            {
                strand.enabled = false;
            }
            if (tubeRenderer)
            {
                tubeRenderer.enabled = false;
            }
        }

        /// <summary>
        /// A mesh created at runtime is not freed with its GameObject, so it is destroyed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (tube)
            {
                UnityEngine.Object.Destroy(tube);
            }
        }
    }
}
