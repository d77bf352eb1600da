// Stand-in for UnityEngine (Unity 6) components: Transform, Camera, Rigidbody, Collider, Renderer, Physics, audio,
// particles, Canvas. Values are held, nothing is simulated, rendered or played. Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Local position/rotation/scale under a parent; world values are composed through the parent chain.
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int index) { return _children[index]; }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t._parent)
                if (ReferenceEquals(t, this)) return; // would make a cycle
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return position + rotation * Vector3.Scale(lossyScale, p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0f ? l.x / s.x : 0f, s.y != 0f ? l.y / s.y : 0f, s.z != 0f ? l.z / s.z : 0f);
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        // Simplified: anchors are taken to sit at the parent's pivot, so this is localPosition's x and y.
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array, or one shorter than four, returns silently here without writing
            // anything. Unity logs an error in that case.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    // Plain perspective camera looking down its transform's forward; the screen is Screen.width x Screen.height.
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }

        // The first live enabled Camera on an active GameObject tagged "MainCamera", else the first such Camera at all.
        public static Camera main
        {
            get
            {
                List<Camera> all = UnityCollect<Camera>(true, false);
                Camera any = null;
                foreach (Camera c in all)
                {
                    if (!c.enabled) continue;
                    if (c.tag == "MainCamera") return c;
                    if (any == null) any = c;
                }
                // This fallback to an enabled camera without the "MainCamera" tag differs from
                // Unity, whose Camera.main gives null when no enabled camera carries that tag.
                return any;
            }
        }

        private float Focal { get { return Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); } }

        // Pixels from the bottom-left; z is the depth along forward (<= 0 when behind, x/y then mirror as in Unity).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            float f = Focal;
            return new Vector3(Screen.width * 0.5f + l.x * f / z, Screen.height * 0.5f + l.y * f / z, l.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float f = Focal;
            Vector3 dir = new Vector3((pos.x - Screen.width * 0.5f) / f, (pos.y - Screen.height * 0.5f) / f, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    // Holds a velocity; AddForce changes it as one fixed step would. No simulation.
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // isKinematic is never checked, so velocity changes even on a kinematic body, where
            // Unity's AddForce has no effect. The change is also visible at once instead of after
            // the next physics step.
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / m); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / m; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself. Unity's material getter gives the renderer its
        /// own instance copy, so edits made through it would not reach other renderers there.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        // Host side (stand-in only): the hits every RaycastAll reports, whatever the ray.
        public static readonly List<RaycastHit> StandInHits = new List<RaycastHit>();

        // StandInHits within maxDistance, minus destroyed/disabled colliders (and triggers when Ignore).
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The ray and layerMask are never read. Unity drops hits on layers outside the mask,
            // but here every entry of StandInHits can be returned whatever its layer.
            List<RaycastHit> l = new List<RaycastHit>();
            foreach (RaycastHit h in StandInHits)
            {
                if (h.distance > maxDistance) continue;
                if (!ReferenceEquals(h.collider, null) && (h.collider == null || !h.collider.enabled)) continue;
                if (h.collider != null && h.collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                l.Add(h);
            }
            return l.ToArray();
        }
    }

    // Samples live in memory; nothing is played.
    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip c = new AudioClip();
            c.name = name;
            c.samples = lengthSamples;
            c.channels = Math.Max(1, channels);
            c.frequency = frequency;
            c._data = new float[Math.Max(0, lengthSamples) * c.channels];
            return c;
        }

        // Copies data in from sample frame offsetSamples (no overloads: reached by reflection).
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, _data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, _data, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop is called, even for a clip that does not loop. Unity's
        /// AudioSource turns it false once the clip has finished.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    // Settings are held; no particles exist.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private float _duration = 5f, _radius = 1f;
        private bool _loop = true;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravityModifier = 0f, _rateOverTime = 10f;
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Burst[] _bursts = new Burst[0];

        public bool isPlaying { get; private set; }
        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public float constant { get { return constantMax; } set { constantMin = constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color) { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }

            public Color color { get { return colorMax; } }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }

            public float duration { get { return p._duration; } set { p._duration = value; } }
            public bool loop { get { return p._loop; } set { p._loop = value; } }
            public MinMaxCurve startLifetime { get { return p._startLifetime; } set { p._startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return p._startSpeed; } set { p._startSpeed = value; } }
            public MinMaxCurve startSize { get { return p._startSize; } set { p._startSize = value; } }
            public MinMaxGradient startColor { get { return p._startColor; } set { p._startColor = value; } }
            public MinMaxCurve gravityModifier { get { return p._gravityModifier; } set { p._gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return p._simulationSpace; } set { p._simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }

            public MinMaxCurve rateOverTime { get { return p._rateOverTime; } set { p._rateOverTime = value; } }
            public int burstCount { get { return p._bursts.Length; } }
            public void SetBursts(Burst[] bursts) { p._bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0]; }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, p._bursts.Length); Array.Copy(p._bursts, bursts, n); return n; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem ps) { p = ps; }

            public ParticleSystemShapeType shapeType { get { return p._shapeType; } set { p._shapeType = value; } }
            public float radius { get { return p._radius; } set { p._radius = value; } }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}
