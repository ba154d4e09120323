// Stand-in for the Unity engine: ParticleSystem with its modules (values stored) and a small simulation (delay, rate and bursts over the duration or looping, particles that move, age and die), ParticleSystemRenderer, enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Circle = 10 }
    public enum ParticleSystemTrailMode { PerParticle = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, Local = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }

    /// <summary>A Component in Unity; a Behaviour here so that the frame loop steps it (it plays on enable, as playOnAwake).</summary>
    public sealed class ParticleSystem : Behaviour
    {
        /// <summary>All module values (serialized, so Instantiate copies a configured system).</summary>
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f;
            public bool startRotation3D;
            /// <summary>
            /// Emit reads only startSizeX, so startSizeY and startSizeZ are stored but never used,
            /// and every particle starts as a cube of the X size. Unity uses the Y and Z curves
            /// when its startSize3D option is on; this stub has no such option.
            /// </summary>
            public MinMaxCurve startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            /// <summary>
            /// Nothing in this stub reads scalingMode, so it is stored only. In Unity it decides
            /// how the transform's scale applies to the particles.
            /// </summary>
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = new Color(1f, 1f, 1f, 1f);
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;
            /// <summary>
            /// The trail settings are only stored. This stub simulates and draws no trails, unlike
            /// Unity's trail module.
            /// </summary>
            public bool trailsEnabled, trailWorldSpace, dieWithParticles = true, inheritParticleColor = true;
            public ParticleSystemTrailMode trailMode = ParticleSystemTrailMode.PerParticle;
            public float trailRatio = 1f;
            public MinMaxCurve widthOverTrail = 1f;
        }

        [SerializeField] Settings m_Settings = new Settings();
        static uint seeds;
        static int systems;
        readonly List<Particle> live = new List<Particle>();
        /// <summary>
        /// Seeded from the count of systems created so far, so emission positions repeat from run
        /// to run. Unity by default gives each system a fresh random seed.
        /// </summary>
        readonly System.Random random = new System.Random(++systems);
        bool playing, paused;
        float systemTime, delayLeft, pendingEmission;

        internal Settings settings => m_Settings;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        public int particleCount => live.Count;

        void Awake() { if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
        void OnEnable() { if (!playing && !paused) Play(false); }
        void Update() { if (!paused) Advance(Time.deltaTime); }

        IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        /// <summary>Resumes a paused system, or starts emitting from time 0 (after the start delay) when stopped.</summary>
        public void Play(bool withChildren = true)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (ps.paused) { ps.paused = false; ps.playing = true; continue; }
                if (ps.playing) continue;
                ps.Restart();
            }
        }

        void Restart()
        {
            playing = true; paused = false; systemTime = 0f; pendingEmission = 0f;
            delayLeft = Math.Max(0f, m_Settings.startDelay.Evaluate(0f));
        }

        /// <summary>Stops emission; StopEmittingAndClear also removes the live particles.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.playing = false; ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.live.Clear();
            }
        }

        /// <summary>Fast-forwards by t seconds (restart: from a cleared system at time 0) and leaves the system paused, as Unity does.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (restart) { ps.live.Clear(); ps.Restart(); }
                else if (!ps.playing) { ps.playing = true; }
                // Advances in fixed steps of 0.02 s. Unity's Simulate steps by default by
                // Time.fixedDeltaTime, so the two agree only while that value is 0.02.
                for (float left = t; left > 0f; left -= 0.02f) ps.Advance(Math.Min(0.02f, left));
                ps.playing = false; ps.paused = true;
            }
        }

        /// <summary>Copies up to particles.Length live particles and returns how many were copied.</summary>
        public int GetParticles(Particle[] particles)
        {
            if (particles == null) return 0;
            int n = Math.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }

        internal IEnumerable<Particle> LiveParticles => live;

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            var s = m_Settings;
            // Existing particles age, move and die.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                Vector3 velocity = p.velocity;
                if (s.velocityEnabled)
                {
                    float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                    velocity += ToSimulationSpace(new Vector3(s.velocityX.Evaluate(age), s.velocityY.Evaluate(age), s.velocityZ.Evaluate(age)), s.velocitySpace);
                }
                p.position += velocity * dt;
                live[i] = p;
            }
            if (!playing) return;
            if (delayLeft > 0f) { delayLeft -= dt; if (delayLeft > 0f) return; dt = -delayLeft; delayLeft = 0f; }
            float duration = Math.Max(0.0001f, s.duration);
            while (dt > 0f)
            {
                if (!s.loop && systemTime >= duration) break;
                float step = Math.Min(dt, duration - systemTime);
                if (step <= 0f) { if (s.loop) { systemTime = 0f; continue; } break; }
                float from = systemTime, to = dt >= duration - systemTime ? duration : systemTime + step;
                pendingEmission += Math.Max(0f, s.rateOverTime.Evaluate(from / duration)) * step;
                int whole = (int)pendingEmission; pendingEmission -= whole;
                Emit(whole);
                foreach (var burst in s.bursts)
                    if (burst.time >= from && (burst.time < to || to >= duration && burst.time <= duration && from < duration))
                        Emit((int)Math.Round(burst.count.Evaluate(0f)));
                dt -= step;
                systemTime = to;
                if (systemTime >= duration && s.loop) systemTime = 0f;
            }
            // A finished non-looping system stops once its last particle is gone.
            if (!s.loop && systemTime >= duration && live.Count == 0) playing = false;
        }

        Vector3 ToSimulationSpace(Vector3 v, ParticleSystemSimulationSpace space)
        {
            bool world = m_Settings.simulationSpace == ParticleSystemSimulationSpace.World;
            if (space == ParticleSystemSimulationSpace.World) return world ? v : transform.InverseTransformDirection(v);
            return world ? transform.TransformDirection(v) : v;
        }

        void Emit(int count)
        {
            var s = m_Settings;
            for (int n = 0; n < count && live.Count < s.maxParticles; n++)
            {
                Vector3 offset = Vector3.zero;
                if (s.shapeEnabled && s.radius > 0f)
                {
                    // A point in the shape: a disc in the XY plane (cone base, circle) or a ball (sphere).
                    double a = random.NextDouble() * Math.PI * 2, r = s.radius * Math.Sqrt(random.NextDouble());
                    // Hemisphere takes the same path as Sphere here and gives points over a whole
                    // ball. Unity emits a hemisphere from one half only.
                    offset = s.shapeType == ParticleSystemShapeType.Sphere || s.shapeType == ParticleSystemShapeType.Hemisphere
                        ? new Vector3((float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() * 2 - 1)).normalized * (float)r
                        : new Vector3((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r), 0f);
                }
                // Velocity always points along +Z at startSpeed, whatever the shape. In Unity,
                // sphere, hemisphere and circle shapes send particles outward from the centre, and
                // a cone spreads them by its angle.
                Vector3 velocity = new Vector3(0f, 0f, 1f) * s.startSpeed.Evaluate(0f);
                bool world = s.simulationSpace == ParticleSystemSimulationSpace.World;
                // Every start value is read at time 0 for each particle. Unity reads start curves
                // at the system's normalized time when the particle is emitted.
                float size = s.startSizeX.Evaluate(0f);
                float life = Math.Max(0.0001f, s.startLifetime.Evaluate(0f));
                // randomSeed counts up from 1 across all systems, whereas Unity gives each
                // particle a random seed.
                live.Add(new Particle
                {
                    position = world ? transform.TransformPoint(offset) : offset,
                    velocity = world ? transform.TransformDirection(velocity) : velocity,
                    startLifetime = life,
                    remainingLifetime = life,
                    startSize3D = new Vector3(size, size, size),
                    startColor = s.startColor.Evaluate(0f),
                    rotation3D = (s.startRotation3D ? new Vector3(s.startRotationX.Evaluate(0f), s.startRotationY.Evaluate(0f), s.startRotationZ.Evaluate(0f)) : new Vector3(0f, 0f, s.startRotationZ.Evaluate(0f))) * Mathf.Rad2Deg,
                    randomSeed = ++seeds,
                });
            }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] ParticleSystemCurveMode m_Mode;
            [SerializeField] float m_ConstantMax, m_CurveMultiplier;
            [SerializeField] AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; m_CurveMultiplier = constant; m_CurveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Mode = ParticleSystemCurveMode.Curve; m_ConstantMax = 0f; m_CurveMultiplier = multiplier; m_CurveMax = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>As in Unity, the constant is the same value as constantMax.</summary>
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            /// <summary>The value at normalized time.</summary>
            internal float Evaluate(float time) => m_Mode == ParticleSystemCurveMode.Curve ? (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier : m_ConstantMax;

            /// <summary>The module "...Multiplier" value: the constant for a constant, else the curve multiplier.</summary>
            internal float Multiplier
            {
                get => m_Mode == ParticleSystemCurveMode.Constant ? m_ConstantMax : m_CurveMultiplier;
                set { if (m_Mode == ParticleSystemCurveMode.Constant) m_ConstantMax = value; else m_CurveMultiplier = value; }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] ParticleSystemGradientMode m_Mode;
            [SerializeField] Color m_ColorMax;
            [SerializeField] Gradient m_GradientMax;

            public MinMaxGradient(Color color) { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; m_GradientMax = null; }
            public MinMaxGradient(Gradient gradient) { m_Mode = ParticleSystemGradientMode.Gradient; m_ColorMax = new Color(1f, 1f, 1f, 1f); m_GradientMax = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            internal Color Evaluate(float time) => m_Mode != ParticleSystemGradientMode.Gradient ? m_ColorMax : m_GradientMax != null ? m_GradientMax.Evaluate(time) : new Color(1f, 1f, 1f, 1f);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] float m_Time;
            [SerializeField] MinMaxCurve m_Count;
            public Burst(float _time, short _count) { m_Time = _time; m_Count = _count; }
            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color startColor { get; set; }
            /// <summary>Degrees.</summary>
            public Vector3 rotation3D { get; set; }
            public uint randomSeed { get; set; }

            /// <summary>The start size (no size-over-lifetime module exists in the stand-in).</summary>
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;

            /// <summary>Start colour times colour over lifetime (when enabled) at the particle's age. Unity returns Color32; Color here.</summary>
            public Color GetCurrentColor(ParticleSystem system)
            {
                var s = system ? system.m_Settings : null;
                if (s == null || !s.colorEnabled) return startColor;
                float age = startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 1f;
                return startColor * s.colorOverLifetime.Evaluate(age);
            }
        }

        /// <summary>Module handles: like Unity's, they write through to the system they came from.</summary>
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            Settings S => system.m_Settings;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            /// <summary>As in Unity, startSize is the same curve as startSizeX.</summary>
            public MinMaxCurve startSize { get => S.startSizeX; set => S.startSizeX = value; }
            public MinMaxCurve startSizeX { get => S.startSizeX; set => S.startSizeX = value; }
            public MinMaxCurve startSizeY { get => S.startSizeY; set => S.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => S.startSizeZ; set => S.startSizeZ = value; }
            public float startSizeXMultiplier { get => S.startSizeX.Multiplier; set { var c = S.startSizeX; c.Multiplier = value; S.startSizeX = c; } }
            public float startSizeYMultiplier { get => S.startSizeY.Multiplier; set { var c = S.startSizeY; c.Multiplier = value; S.startSizeY = c; } }
            public bool startRotation3D { get => S.startRotation3D; set => S.startRotation3D = value; }
            /// <summary>Radians, as in Unity.</summary>
            public MinMaxCurve startRotationX { get => S.startRotationX; set => S.startRotationX = value; }
            public MinMaxCurve startRotationY { get => S.startRotationY; set => S.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => S.startRotationZ; set => S.startRotationZ = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public MinMaxCurve rateOverTime { get => system.m_Settings.rateOverTime; set => system.m_Settings.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => system.m_Settings.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_Settings.shapeEnabled; set => system.m_Settings.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => system.m_Settings.shapeType; set => system.m_Settings.shapeType = value; }
            public float radius { get => system.m_Settings.radius; set => system.m_Settings.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_Settings.colorEnabled; set => system.m_Settings.colorEnabled = value; }
            public MinMaxGradient color { get => system.m_Settings.colorOverLifetime; set => system.m_Settings.colorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_Settings.velocityEnabled; set => system.m_Settings.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => system.m_Settings.velocitySpace; set => system.m_Settings.velocitySpace = value; }
            public MinMaxCurve x { get => system.m_Settings.velocityX; set => system.m_Settings.velocityX = value; }
            public MinMaxCurve y { get => system.m_Settings.velocityY; set => system.m_Settings.velocityY = value; }
            public MinMaxCurve z { get => system.m_Settings.velocityZ; set => system.m_Settings.velocityZ = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_Settings.trailsEnabled; set => system.m_Settings.trailsEnabled = value; }
            public ParticleSystemTrailMode mode { get => system.m_Settings.trailMode; set => system.m_Settings.trailMode = value; }
            public float ratio { get => system.m_Settings.trailRatio; set => system.m_Settings.trailRatio = value; }
            public bool worldSpace { get => system.m_Settings.trailWorldSpace; set => system.m_Settings.trailWorldSpace = value; }
            public bool dieWithParticles { get => system.m_Settings.dieWithParticles; set => system.m_Settings.dieWithParticles = value; }
            public bool inheritParticleColor { get => system.m_Settings.inheritParticleColor; set => system.m_Settings.inheritParticleColor = value; }
            public MinMaxCurve widthOverTrail { get => system.m_Settings.widthOverTrail; set => system.m_Settings.widthOverTrail = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] Mesh m_Mesh;
        [SerializeField] ParticleSystemRenderSpace m_Alignment = ParticleSystemRenderSpace.View;
        [SerializeField] Material m_TrailMaterial;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
        public ParticleSystemRenderSpace alignment { get => m_Alignment; set => m_Alignment = value; }
        public Material trailMaterial { get => m_TrailMaterial; set => m_TrailMaterial = value; }

        /// <summary>Around the live particles' world positions, padded by half the largest particle size.</summary>
        internal override Bounds WorldBounds()
        {
            var system = GetComponent<ParticleSystem>();
            if (!system) return base.WorldBounds();
            bool world = system.settings.simulationSpace == ParticleSystemSimulationSpace.World;
            var points = new List<Vector3>(); float size = 0f;
            foreach (var p in system.LiveParticles)
            {
                points.Add(world ? p.position : transform.TransformPoint(p.position));
                var s = p.startSize3D; size = Math.Max(size, Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))));
            }
            return AroundPoints(points, size * 0.5f);
        }
    }
}
