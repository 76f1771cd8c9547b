// Stand-in for UnityEngine.ParticleSystem (with its module structs), ParticleSystemRenderer, ParticleSystemForceField,
// Gradient and the particle enums. Settings are plain data; emitted particles are only counted.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) { colorMin = color; colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = Color.white; colorMax = Color.white; this.gradient = gradient; }

            public Color color { get { return colorMax; } set { colorMin = value; colorMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time;
            public short minCount;
            public short maxCount;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.minCount = minCount;
                this.maxCount = maxCount;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // The modules are views on the system's settings, as in Unity: a copy of the struct changes the system.
        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        [Serializable]
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
        }

        [Serializable]
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
        }

        [Serializable]
        internal sealed class ToggleData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public struct MainModule
        {
            internal MainData d;

            public float duration { get { return d.duration; } set { d.duration = value; } }
            public bool loop { get { return d.loop; } set { d.loop = value; } }
            public bool playOnAwake { get { return d.playOnAwake; } set { d.playOnAwake = value; } }
            public int maxParticles { get { return d.maxParticles; } set { d.maxParticles = value; } }
            public MinMaxCurve startLifetime { get { return d.startLifetime; } set { d.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return d.startSpeed; } set { d.startSpeed = value; } }
            public MinMaxCurve startSize { get { return d.startSize; } set { d.startSize = value; } }
            public MinMaxGradient startColor { get { return d.startColor; } set { d.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return d.gravityModifier; } set { d.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return d.simulationSpace; } set { d.simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            internal EmissionData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public MinMaxCurve rateOverTime { get { return d.rateOverTime; } set { d.rateOverTime = value; } }
            public float rateOverTimeMultiplier { get { return d.rateOverTime.constantMax; } set { d.rateOverTime.constantMax = value; } }
            public float rateOverDistanceMultiplier { get { return d.rateOverDistance.constantMax; } set { d.rateOverDistance.constantMax = value; } }

            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            internal ShapeData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return d.shapeType; } set { d.shapeType = value; } }
            public float radius { get { return d.radius; } set { d.radius = value; } }
            public float radiusThickness { get { return d.radiusThickness; } set { d.radiusThickness = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            internal ToggleData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
            public MinMaxGradient color { get { return d.color; } set { d.color = value; } }
        }

        /// <summary>
        /// Unlike Unity's module, only enabled is exposed. Turning it on changes nothing, since no
        /// particles are simulated.
        /// </summary>
        public struct CollisionModule
        {
            internal ToggleData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct SubEmittersModule
        {
            internal ToggleData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct LightsModule
        {
            internal ToggleData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        public struct TriggerModule
        {
            internal ToggleData d;

            public bool enabled { get { return d.enabled; } set { d.enabled = value; } }
        }

        private MainData m_Main = new MainData();
        private EmissionData m_Emission = new EmissionData();
        private ShapeData m_Shape = new ShapeData();
        private ToggleData m_ColorOverLifetime = new ToggleData();
        private ToggleData m_Collision = new ToggleData();
        private ToggleData m_SubEmitters = new ToggleData();
        private ToggleData m_Lights = new ToggleData();
        private ToggleData m_Trigger = new ToggleData();
        private bool m_Playing;

        public MainModule main => new MainModule { d = m_Main };
        public EmissionModule emission => new EmissionModule { d = m_Emission };
        public ShapeModule shape => new ShapeModule { d = m_Shape };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = m_ColorOverLifetime };
        public CollisionModule collision => new CollisionModule { d = m_Collision };
        public SubEmittersModule subEmitters => new SubEmittersModule { d = m_SubEmitters };
        public LightsModule lights => new LightsModule { d = m_Lights };
        public TriggerModule trigger => new TriggerModule { d = m_Trigger };

        /// <summary>
        /// Playing is only a flag here. Unlike Unity, a playing system emits nothing over time, and
        /// rateOverTime, bursts and duration never raise particleCount or end playback.
        /// </summary>
        public bool isPlaying => m_Playing;
        public int particleCount { get; private set; }

        private void Awake()
        {
            m_Playing = m_Main.playOnAwake;
        }

        public void Play(bool withChildren)
        {
            m_Playing = true;
            if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.m_Playing = true;
        }

        public void Play() => Play(true);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                p.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// Unity spawns particles that age and die after their start lifetime. This stub only
        /// raises a counter capped at maxParticles and ignores emitParams; the count drops only
        /// through Clear or a Stop that clears. With maxParticles 1000 and a count of 990, Emit(20)
        /// gives 1000.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Math.Min(particleCount + count, m_Main.maxParticles);

        public void Emit(int count) => particleCount = Math.Min(particleCount + count, m_Main.maxParticles);

        /// <summary>
        /// Unity's parameterless Clear also clears child systems; this one resets only its own
        /// count.
        /// </summary>
        public void Clear() => particleCount = 0;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
    }
}
