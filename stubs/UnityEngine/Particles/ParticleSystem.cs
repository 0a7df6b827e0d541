// Stand-in for the Unity engine: ParticleSystem (modules, Emit, play state; particles move ballistically and expire),
// ParticleSystemRenderer and the particle enums. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is drawn in this stub. ParticleRuntime calls Tick once per frame on each registered
    /// system whose object is active, and Tick applies play-on-awake on the first call, turns
    /// RateOverTime into whole particles through a fractional emission credit, and moves particles
    /// under scaled gravity until their lifetime runs out. The module structs read and write one
    /// shared Settings object. Unlike Unity, the color-over-lifetime, size-over-lifetime and noise
    /// settings are stored but never change the particles.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public bool PlayOnAwake = true, Loop = true;
            public float Duration = 5f;
            public int MaxParticles = 1000;
            public ParticleSystemSimulationSpace SimulationSpace;
            public ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            public MinMaxCurve StartSpeed = 5f, StartSize = 1f, StartLifetime = 5f, GravityModifier = 0f, StartRotation = 0f;
            public MinMaxGradient StartColor = Color.white;
            public bool EmissionEnabled = true;
            public MinMaxCurve RateOverTime = 10f;
            public bool ShapeEnabled = true;
            public bool ColorEnabled;
            public MinMaxGradient ColorOverLifetime = UnityEngine.Color.white;
            public bool SizeEnabled;
            public MinMaxCurve Size = 1f;
            public bool NoiseEnabled;
            public MinMaxCurve NoiseStrength = 1f;
            public float NoiseFrequency = 0.5f, NoiseScrollSpeed;
            public int NoiseOctaves = 1;
            public ParticleSystemNoiseQuality NoiseQuality = ParticleSystemNoiseQuality.High;

            public Settings Clone() => (Settings)MemberwiseClone();
        }

        struct Live
        {
            public Vector3 Position, Velocity;
            public float Size, Lifetime, Remaining, Rotation;
            public Color32 Color;
        }

        Settings m_Settings = new Settings();
        [NonSerialized] readonly List<Live> m_Particles = new List<Live>();
        [NonSerialized] bool m_Playing, m_Emitting, m_Paused, m_StartedOnce;
        [NonSerialized] float m_Time, m_EmitCredit;

        internal override void OnAddedToGameObject() => ParticleRuntime.Register(this);
        internal override void OnRemovedFromGameObject() => ParticleRuntime.Unregister(this);
        internal override void OnCloned(Component source, Dictionary<Object, Object> map) => m_Settings = ((ParticleSystem)source).m_Settings.Clone();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public int particleCount => m_Particles.Count;
        public bool isStopped => !m_Playing && m_Particles.Count == 0;

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.m_Playing) ps.m_Time = 0f;
                ps.m_Playing = true;
                ps.m_Emitting = true;
                ps.m_Paused = false;
                ps.m_StartedOnce = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_Emitting = false;
                ps.m_StartedOnce = true;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_Particles.Clear();
                    ps.m_Playing = false;
                }
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.m_Particles.Clear();
        }

        /// <summary>Emits count particles from the system's settings at its position (shape ignored).</summary>
        public void Emit(int count)
        {
            var s = m_Settings;
            for (int i = 0; i < count; i++)
            {
                // With the shape module enabled, directions are spread uniformly over a whole
                // sphere from a single point, unlike Unity's default cone shape.
                var dir = s.ShapeEnabled ? Random.onUnitSphere : transform.forward;
                // Start speed is sampled at the system's normalized time, but size, lifetime,
                // color and rotation are always sampled at time 0, so their curve modes do not
                // follow system time as they do in Unity.
                Spawn(new Live
                {
                    Position = s.SimulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    Velocity = dir * s.StartSpeed.Evaluate(m_Time / Math.Max(s.Duration, 1e-4f), Random.value),
                    Size = s.StartSize.Evaluate(0f, Random.value),
                    Lifetime = s.StartLifetime.Evaluate(0f, Random.value),
                    Color = s.StartColor.Evaluate(0f, Random.value),
                    Rotation = s.StartRotation.Evaluate(0f, Random.value)
                });
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            var s = m_Settings;
            for (int i = 0; i < count; i++)
                Spawn(new Live
                {
                    Position = emitParams.m_PositionSet ? emitParams.position : (s.SimulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero),
                    Velocity = emitParams.m_VelocitySet ? emitParams.velocity : transform.forward * s.StartSpeed.Evaluate(0f, Random.value),
                    Size = emitParams.m_SizeSet ? emitParams.startSize : s.StartSize.Evaluate(0f, Random.value),
                    Lifetime = emitParams.m_LifetimeSet ? emitParams.startLifetime : s.StartLifetime.Evaluate(0f, Random.value),
                    Color = emitParams.m_ColorSet ? emitParams.startColor : (Color32)s.StartColor.Evaluate(0f, Random.value),
                    Rotation = emitParams.rotation
                });
        }

        void Spawn(Live p)
        {
            if (m_Particles.Count >= m_Settings.MaxParticles || p.Lifetime <= 0f) return;
            p.Remaining = p.Lifetime;
            m_Particles.Add(p);
        }

        /// <summary>One frame of simulation: emission while playing, ballistic motion with gravity, expiry.</summary>
        internal void Tick(float dt)
        {
            if (m_Paused) return;
            var s = m_Settings;
            if (!m_StartedOnce)
            {
                m_StartedOnce = true;
                if (s.PlayOnAwake) Play(false);
            }
            if (m_Playing)
            {
                m_Time += dt;
                if (m_Emitting && s.EmissionEnabled)
                {
                    m_EmitCredit += s.RateOverTime.Evaluate(m_Time / Math.Max(s.Duration, 1e-4f), Random.value) * dt;
                    int n = (int)m_EmitCredit;
                    if (n > 0) { m_EmitCredit -= n; Emit(n); }
                }
                if (!s.Loop && m_Time >= s.Duration) m_Emitting = false;
            }
            Vector3 g = Physics.gravity;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.Remaining -= dt;
                if (p.Remaining <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.Velocity += g * (s.GravityModifier.Evaluate(1f - p.Remaining / p.Lifetime, 0.5f) * dt);
                p.Position += p.Velocity * dt;
                m_Particles[i] = p;
            }
            if (m_Playing && !m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        public struct EmitParams
        {
            Vector3 m_Position, m_Velocity;
            float m_StartSize, m_StartLifetime;
            Color32 m_StartColor;
            internal bool m_PositionSet, m_VelocitySet, m_SizeSet, m_LifetimeSet, m_ColorSet;

            public Vector3 position { get => m_Position; set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_VelocitySet = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; m_SizeSet = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_LifetimeSet = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_ColorSet = true; } }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
                curveMin = curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = colorMax = Color.white;
                gradientMin = null;
                gradientMax = gradient;
            }

            public Color Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    // TwoGradients and RandomColor both sample gradientMax at lerpFactor and
                    // ignore time and gradientMin, whereas Unity blends two gradients evaluated at
                    // time for TwoGradients.
                    default: return gradientMax != null ? gradientMax.Evaluate(lerpFactor) : Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            Settings S => m_System.m_Settings;

            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public bool loop { get => S.Loop; set => S.Loop = value; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.ScalingMode; set => S.ScalingMode = value; }
            public MinMaxCurve startSpeed { get => S.StartSpeed; set => S.StartSpeed = value; }
            public MinMaxCurve startLifetime { get => S.StartLifetime; set => S.StartLifetime = value; }
            public MinMaxCurve gravityModifier { get => S.GravityModifier; set => S.GravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Settings.EmissionEnabled; set => m_System.m_Settings.EmissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Settings.ShapeEnabled; set => m_System.m_Settings.ShapeEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Settings.ColorEnabled; set => m_System.m_Settings.ColorEnabled = value; }
            public MinMaxGradient color { get => m_System.m_Settings.ColorOverLifetime; set => m_System.m_Settings.ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_Settings.SizeEnabled; set => m_System.m_Settings.SizeEnabled = value; }
            public MinMaxCurve size { get => m_System.m_Settings.Size; set => m_System.m_Settings.Size = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem m_System;
            internal NoiseModule(ParticleSystem system) { m_System = system; }
            Settings S => m_System.m_Settings;
            public bool enabled { get => S.NoiseEnabled; set => S.NoiseEnabled = value; }
            public MinMaxCurve strength { get => S.NoiseStrength; set => S.NoiseStrength = value; }
            public float frequency { get => S.NoiseFrequency; set => S.NoiseFrequency = value; }
            /// <summary>
            /// The setter keeps only the curve's constant, so curve and two-constant modes are
            /// lost, unlike Unity, which stores the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve scrollSpeed { get => S.NoiseScrollSpeed; set => S.NoiseScrollSpeed = value.constant; }
            public int octaveCount { get => S.NoiseOctaves; set => S.NoiseOctaves = value; }
            public ParticleSystemNoiseQuality quality { get => S.NoiseQuality; set => S.NoiseQuality = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Mesh mesh { get; set; }
    }

    /// <summary>Ticks every live particle system once per frame.</summary>
    internal static class ParticleRuntime
    {
        static readonly List<ParticleSystem> s_All = new List<ParticleSystem>();

        internal static void Register(ParticleSystem ps) { if (!Object.ContainsRef(s_All, ps)) s_All.Add(ps); }
        internal static void Unregister(ParticleSystem ps) => Object.RemoveRef(s_All, ps);
        internal static void Reset() => s_All.Clear();

        internal static void Advance(float dt)
        {
            foreach (var ps in s_All.ToArray())
                if (ps && ps.gameObject.activeInHierarchy) ps.Tick(dt);
        }
    }
}
