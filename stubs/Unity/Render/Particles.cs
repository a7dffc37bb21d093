// Stand-in for UnityEngine's ParticleSystem (settings kept, particles counted, not drawn), its modules, renderer, Gradient and AnimationCurve.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemShapeType { Sphere, Cone, Circle }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class AnimationCurve
    {
        /// <summary>
        /// A new curve here runs from 0 at time 0 to 1 at time 1, whereas a new Unity
        /// AnimationCurve has no keys and evaluates to 0.
        /// </summary>
        public float[] times = { 0f, 1f }, values = { 0f, 1f };
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve { times = new[] { t0, t1 }, values = new[] { v0, v1 } };
        /// <summary>
        /// Keys are joined by straight lines here, ignoring key tangents, so this agrees with Unity
        /// only for curves built by Linear or with straight-line tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (t <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (t <= times[i]) return Mathf.Lerp(values[i - 1], values[i], Mathf.InverseLerp(times[i - 1], times[i], t));
            return values[values.Length - 1];
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f, maxParticleSize = 0.5f;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float c) : this(c, c) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve c) : this(multiplier, multiplier) { curveMultiplier = multiplier; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
            internal float Pick() => Random.Range(constantMin, constantMax);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) : this(c, c) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient g) : this(Color.white) { gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct Burst { public float time; public int count; public Burst(float _time, short _count) { time = _time; count = _count; } }
        public struct EmitParams { public float startSize; public bool applyShapeToPosition; }

        // Settings, written through by the module structs below.
        public bool loop = true, playOnAwake = true;
        /// <summary>
        /// startSpeedMultiplier is a separate field here that startSpeed never sees, while in Unity
        /// it scales the start speed and, for a constant, is that constant.
        /// </summary>
        public float duration = 5f, gravityModifier, startSpeedMultiplier = 1f;
        /// <summary>
        /// Only startLifetime reaches the simulation here; speed, size, rotation, color, gravity
        /// and every module but emission are stored and never read, unlike Unity, which moves,
        /// sizes and colors each particle.
        /// </summary>
        public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
        public MinMaxGradient startColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace;
        public int maxParticles = 1000;
        public bool emissionEnabled = true; public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0];
        public bool shapeEnabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f; public Vector3 shapeRotation;
        public bool velocityEnabled; public ParticleSystemSimulationSpace velocitySpace; public MinMaxCurve velX, velY, velZ, radial, orbitalY;
        public bool noiseEnabled; public float noiseStrength = 1f, noiseFrequency = 0.5f, noiseScrollSpeed;
        public bool colorEnabled; public MinMaxGradient colorOverLifetimeColor = Color.white;
        public bool sizeEnabled; public MinMaxCurve sizeOverLifetimeSize = 1f;
        public bool limitEnabled; public float drag;

        // Simulation: each live particle's remaining lifetime.
        readonly List<float> life = new();
        float time, acc; bool playing, paused;
        public int particleCount => life.Count;
        public bool isPlaying => playing;

        // A new system gets its renderer at once and plays; live systems are stepped after each frame.
        internal override void Added()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            playing = playOnAwake;
        }
        static ParticleSystem() => EngineLoop.PostFrame += () => { foreach (var p in FindObjectsOfType<ParticleSystem>()) p.Step(Time.deltaTime); };

        void Step(float dt)
        {
            for (int i = life.Count - 1; i >= 0; i--) if ((life[i] -= dt) <= 0f) life.RemoveAt(i);
            if (!playing) return;
            float t0 = loop ? time % duration : time; time += dt;
            if (emissionEnabled && (loop || t0 < duration))
            {
                // The rate is always the midpoint of constantMin and constantMax here, and the
                // curve is never evaluated, while Unity evaluates the curve when one is set.
                acc += (rateOverTime.constantMin + rateOverTime.constantMax) * 0.5f * dt;
                int n = (int)acc; acc -= n; Emit(n);
                foreach (var b in bursts) if (b.time >= t0 && b.time < t0 + dt) Emit(b.count);
            }
            if (!loop && time >= duration && life.Count == 0) playing = false;
        }

        public void Emit(int count) { for (int i = 0; i < count && life.Count < maxParticles; i++) life.Add(startLifetime.Pick()); }
        /// <summary>
        /// The EmitParams are ignored here, so startSize and the other overrides do not apply,
        /// unlike Unity.
        /// </summary>
        public void Emit(EmitParams p, int count) => Emit(count);
        /// <summary>
        /// withChildren is ignored here, as it is in Stop, while Unity also plays or stops child
        /// particle systems.
        /// </summary>
        public void Play(bool withChildren = true) { if (!playing && !paused) { time = 0f; acc = 0f; } playing = true; paused = false; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) life.Clear();
        }
        // Like Unity, Simulate leaves the system paused.
        public void Simulate(float t, bool withChildren, bool restart)
        {
            if (restart) { life.Clear(); time = 0f; }
            playing = true; Step(t); playing = false; paused = true;
        }

        public MainModule main => new MainModule { p = this };
        public EmissionModule emission => new EmissionModule { p = this };
        public ShapeModule shape => new ShapeModule { p = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { p = this };
        public NoiseModule noise => new NoiseModule { p = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { p = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { p = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { p = this };

        public struct MainModule
        {
            internal ParticleSystem p;
            public bool loop { get => p.loop; set => p.loop = value; }
            public bool playOnAwake { get => p.playOnAwake; set => p.playOnAwake = value; }
            public float duration { get => p.duration; set => p.duration = value; }
            public float gravityModifier { get => p.gravityModifier; set => p.gravityModifier = value; }
            public float startSpeedMultiplier { get => p.startSpeedMultiplier; set => p.startSpeedMultiplier = value; }
            public MinMaxCurve startLifetime { get => p.startLifetime; set => p.startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.startSpeed; set => p.startSpeed = value; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value; }
            public MinMaxCurve startRotation { get => p.startRotation; set => p.startRotation = value; }
            public MinMaxGradient startColor { get => p.startColor; set => p.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.simulationSpace; set => p.simulationSpace = value; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.emissionEnabled; set => p.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => p.rateOverTime; set => p.rateOverTime = value; }
            public void SetBursts(Burst[] b) => p.bursts = (Burst[])b.Clone();
        }
        public struct ShapeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.shapeEnabled; set => p.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => p.shapeType; set => p.shapeType = value; }
            public float radius { get => p.radius; set => p.radius = value; }
            public float radiusThickness { get => p.radiusThickness; set => p.radiusThickness = value; }
            public Vector3 rotation { get => p.shapeRotation; set => p.shapeRotation = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.velocityEnabled; set => p.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => p.velocitySpace; set => p.velocitySpace = value; }
            public MinMaxCurve x { get => p.velX; set => p.velX = value; }
            public MinMaxCurve y { get => p.velY; set => p.velY = value; }
            public MinMaxCurve z { get => p.velZ; set => p.velZ = value; }
            public MinMaxCurve radial { get => p.radial; set => p.radial = value; }
            public MinMaxCurve orbitalY { get => p.orbitalY; set => p.orbitalY = value; }
        }
        public struct NoiseModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.noiseEnabled; set => p.noiseEnabled = value; }
            public float strength { get => p.noiseStrength; set => p.noiseStrength = value; }
            public float frequency { get => p.noiseFrequency; set => p.noiseFrequency = value; }
            public float scrollSpeed { get => p.noiseScrollSpeed; set => p.noiseScrollSpeed = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.colorEnabled; set => p.colorEnabled = value; }
            public MinMaxGradient color { get => p.colorOverLifetimeColor; set => p.colorOverLifetimeColor = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.sizeEnabled; set => p.sizeEnabled = value; }
            public MinMaxCurve size { get => p.sizeOverLifetimeSize; set => p.sizeOverLifetimeSize = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem p;
            public bool enabled { get => p.limitEnabled; set => p.limitEnabled = value; }
            public float drag { get => p.drag; set => p.drag = value; }
        }
    }
}
