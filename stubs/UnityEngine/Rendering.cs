// Stand-in for the Unity engine (UnityEngine): renderers, lights, line renderers, particle systems,
// shaders and materials. Nothing is drawn; each keeps the data the mod sets, and particle systems
// follow their durations and particle lifetimes in game time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>The stand-in's render pipeline has every shader the mod asks for.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { name = shader?.name; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }

        /// <summary>Bounds in the object's own space; <see cref="bounds"/> places them in the world.</summary>
        public Bounds localBounds { get; set; }

        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale));
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));

        protected internal override Component Copy()
        {
            var copy = (LineRenderer)base.Copy();
            copy._positions = (Vector3[])_positions.Clone();
            return copy;
        }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        // Settings, with Unity's defaults for a new system.
        private bool _loop = true;
        /// <summary>
        /// Stored but never acted on: nothing in this stub starts a system when it is created,
        /// whereas Unity plays a system that has playOnAwake set as soon as it awakes.
        /// </summary>
        private bool _playOnAwake = true;
        private float _duration = 5f;
        private ParticleSystemSimulationSpace _simulationSpace;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startRotation = 0f, _gravityModifier = 0f;
        private MinMaxGradient _startColor = Color.white;
        private int _maxParticles = 1000;
        private bool _emissionEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _shapeRadius = 1f;

        // State: when emission runs, and when each emitted particle dies (game time).
        private float _emitFrom = float.NaN, _emitUntil = float.NaN;
        private List<float> _deaths = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        /// <summary>
        /// Only particles added by Emit are counted. The emission that Play starts adds none here,
        /// unlike Unity, where particleCount includes every particle the running emission spawns.
        /// </summary>
        public int particleCount => _deaths.Count(d => d > Time.time);
        public bool isEmitting => !float.IsNaN(_emitFrom) && Time.time < _emitUntil;

        protected internal override void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() is null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        protected internal override Component Copy()
        {
            var copy = (ParticleSystem)base.Copy();
            copy._deaths = new List<float>();
            copy._emitFrom = copy._emitUntil = float.NaN;
            return copy;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Emit(int count)
        {
            for (int i = 0; i < count && particleCount < _maxParticles; i++)
                _deaths.Add(Time.time + Random.Range(_startLifetime.constantMin, _startLifetime.constantMax));
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system._emitFrom = Time.time;
                // A looping system emits until Stop. A non-looping one stops after its duration,
                // for example at time 2 with the default duration of 5 it emits until 7.
                system._emitUntil = system._loop ? float.PositiveInfinity : Time.time + system._duration;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (system.isEmitting) system._emitUntil = Time.time;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._deaths.Clear();
            }
        }

        /// <summary>Alive while emitting, while an emitted particle lives, or while the particles born
        /// by the emission (at Unity's default rate, which the mod keeps) before it stopped still live.</summary>
        public bool IsAlive(bool withChildren = true) => Systems(withChildren).Any(s => s.AliveSelf);

        private bool AliveSelf =>
            isEmitting || particleCount > 0 ||
            (!float.IsNaN(_emitFrom) && _emissionEnabled && Time.time < _emitUntil + _startLifetime.constantMax);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>As in Unity, a module is a view: setting a property changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem system) { _s = system; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public float duration => _s._duration;
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve startRotation { get => _s._startRotation; set => _s._startRotation = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public MinMaxCurve gravityModifier { get => _s._gravityModifier; set => _s._gravityModifier = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem system) { _s = system; }
            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem system) { _s = system; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float radius { get => _s._shapeRadius; set => _s._shapeRadius = value; }
        }
    }
}
