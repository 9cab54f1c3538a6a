// Stand-in for the Unity engine's particle system (ParticleSystem, its modules, ParticleSystemRenderer and enums).
// Nothing is simulated: the system keeps its settings, its play/emit state and a particle count that Emit adds to.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemCurveMode { Curve = 1, TwoConstants = 3 }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public partial class ParticleSystem : Component
    {
        // Module settings live on the system (the module structs are views of it), so Instantiate copies keep them.
        internal bool loop = true, playOnAwake = true, velocityEnabled, colorEnabled, sizeEnabled;
        internal float duration = 5f, shapeRadius = 1f, radiusThickness = 1f, angle = 25f;
        internal int maxParticles = 1000;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, rateOverTime = 10f, rateOverDistance = 0f, sizeOverLifetimeSize = 1f;
        internal MinMaxCurve velY, orbitalX, orbitalY;
        internal MinMaxGradient startColor = Color.white, colorOverLifetimeColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace, velocitySpace;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Burst[] bursts = new Burst[0];

        /// <summary>
        /// Only Play, Stop and scene activation change these flags, so unlike Unity a system that
        /// does not loop never stops by itself once its duration has passed.
        /// </summary>
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public int particleCount { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// AddComponent also adds the renderer.
        internal override void OnAttached()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }
        /// Becoming active in the scene starts a system set to play on awake (the default).
        internal override void OnActivated()
        {
            if (playOnAwake) isPlaying = isEmitting = true;
        }
        ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in Targets(withChildren)) p.isPlaying = p.isEmitting = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Targets(withChildren))
            {
                p.isPlaying = p.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0;
            }
        }
        /// <summary>
        /// Emit only raises a counter capped at maxParticles, and rate or bursts never add to it.
        /// Particles never expire, so unlike Unity, where the count falls as particles reach their
        /// lifetime, the count drops only when Stop is called with StopEmittingAndClear.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(maxParticles, particleCount + Math.Max(0, count));

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scalingMode; set => ps.scalingMode = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.rateOverDistance; set => ps.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public float radiusThickness { get => ps.radiusThickness; set => ps.radiusThickness = value; }
            public float angle { get => ps.angle; set => ps.angle = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.velocityEnabled; set => ps.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocitySpace; set => ps.velocitySpace = value; }
            public MinMaxCurve y { get => ps.velY; set => ps.velY = value; }
            public MinMaxCurve orbitalX { get => ps.orbitalX; set => ps.orbitalX = value; }
            public MinMaxCurve orbitalY { get => ps.orbitalY; set => ps.orbitalY = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetimeColor; set => ps.colorOverLifetimeColor = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.sizeOverLifetimeSize; set => ps.sizeOverLifetimeSize = value; }
        }
    }
}
