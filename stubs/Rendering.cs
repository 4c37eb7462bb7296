// Stand-in for the engine's rendering, particles, audio and camera (UnityEngine, UnityEngine.Rendering) and the
// decal library (ThreeEyedGames), written from the plugin's calls; not the real engine. Mostly data holders.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine
{
    public enum LightType
    {
        Point = 2
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();

        /// <summary>Every shader name resolves, to one shared instance per name.</summary>
        public static Shader Find(string name)
        {
            // Unlike Unity, where Shader.Find returns null for a name with no matching shader,
            // this stub always returns a shader. It creates one the first time a name is asked
            // for, or again if the stored one was destroyed.
            if (!_byName.TryGetValue(name, out Shader shader) || !shader)
                _byName[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>Shader properties kept by name so values can be read back; `color` is "_Color".</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
            _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetInt(string name, int value) => _floats[name] = value;
        /// <summary>
        /// Unity answers this from the properties the shader declares. This stub answers true only
        /// for names already written through SetColor, SetFloat or SetInt, plus "_Color", which the
        /// shader constructor sets.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name) || _floats.ContainsKey(name);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < _pixels.Length; i++)
            {
                Color32 c = colors[i];
                _pixels[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
            }
        }

        /// <summary>Pixels live on the CPU side only, so there is nothing to upload.</summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D _texture;
        private Rect _rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { _texture = texture, _rect = rect, name = texture ? texture.name : "" };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            // The pivot, pixelsPerUnit, extrude, meshType and border arguments are dropped here
            // and in the shorter overload. Only the texture, the rect and the texture's name are
            // kept, while Unity builds the sprite from all of them.
            return Create(texture, rect, pivot, pixelsPerUnit);
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Vertex data with submeshes; array getters return copies like the engine's.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };

        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }
        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                if (value >= 0 && _submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        /// <summary>All submeshes' triangles; setting makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set => _submeshes = new List<int[]> { Copy(value) };
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            // Unity rejects a submesh index at or past subMeshCount. This stub instead grows
            // subMeshCount to fit, filling the new slots with empty index arrays; for example,
            // submesh 3 on a one-submesh mesh makes four submeshes.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _submeshes[submesh] = Copy(triangles);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Copies another mesh's data (the stand-in's skinning bake).</summary>
        internal void CopyFrom(Mesh source)
        {
            _vertices = source.vertices;
            _normals = source.normals;
            _uv = source.uv;
            _colors = source.colors;
            _boneWeights = source.boneWeights;
            _bindposes = source.bindposes;
            _submeshes = source._submeshes.ConvertAll(Copy);
        }

        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    }

    /// <summary>sharedMaterial is the first of sharedMaterials.</summary>
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material material
        {
            // Unity's material getter gives the renderer its own instance of the material. Here it
            // returns the shared material itself, so a change through material also reaches every
            // other renderer that uses that material.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public void BakeMesh(Mesh mesh)
        {
            // Unity bakes the mesh as posed by its bones. This stub ignores bones and rootBone and
            // copies the unskinned sharedMesh unchanged; when mesh is null or sharedMesh is
            // missing, nothing is written.
            if (mesh != null && sharedMesh) mesh.CopyFrom(sharedMesh);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    /// <summary>
    /// Settings and a particle count; nothing is simulated. Modules are struct views whose members write
    /// through to their system, so `var main = ps.main; main.loop = false;` takes effect.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private MainData _main = new MainData
        {
            loop = true, playOnAwake = true, duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            gravityModifier = 0f, startColor = new MinMaxGradient(Color.white, Color.white), maxParticles = 1000
        };
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f;
        private ShapeData _shape = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, radiusThickness = 1f };
        private (bool enabled, MinMaxCurve curve) _sizeOverLifetime = (false, 1f);
        private (bool enabled, MinMaxCurve curve) _rotationOverLifetime = (false, 0f);
        private (bool enabled, MinMaxGradient gradient) _colorOverLifetime;
        private LimitData _limit = new LimitData { limit = 1f };
        private bool _playing = true;
        private bool _emitting = true;
        private int _particleCount;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public bool isEmitting => _playing && _emitting;

        public void Emit(int count)
        {
            _particleCount = Math.Min(_main.maxParticles, _particleCount + Math.Max(0, count));
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._particleCount = 0;
                ps._playing = ps._particleCount > 0;
            }
        }

        private struct MainData
        {
            public bool loop, playOnAwake;
            public float duration;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
        }

        private struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float angle, radius, radiusThickness;
        }

        private struct LimitData
        {
            public bool enabled;
            public float dampen;
            public MinMaxCurve limit;
        }

        public struct MinMaxCurve
        {
            private readonly float _min, _max, _multiplier;
            private readonly AnimationCurve _curve;

            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                _min = min;
                _max = max;
                _multiplier = 1f;
                _curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _min = _max = 0f;
                _multiplier = multiplier;
                _curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private readonly Color _min, _max;
            private readonly Gradient _gradient;

            public MinMaxGradient(Color min, Color max)
            {
                _min = min;
                _max = max;
                _gradient = null;
            }

            private MinMaxGradient(Gradient gradient)
            {
                _min = _max = Color.white;
                _gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;

            public bool loop { get => _ps._main.loop; set => _ps._main.loop = value; }
            public bool playOnAwake { get => _ps._main.playOnAwake; set => _ps._main.playOnAwake = value; }
            public float duration { get => _ps._main.duration; set => _ps._main.duration = value; }
            public MinMaxCurve startLifetime { get => _ps._main.startLifetime; set => _ps._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._main.startSpeed; set => _ps._main.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._main.startSize; set => _ps._main.startSize = value; }
            public MinMaxCurve startRotation { get => _ps._main.startRotation; set => _ps._main.startRotation = value; }
            public MinMaxCurve gravityModifier { get => _ps._main.gravityModifier; set => _ps._main.gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps._main.startColor; set => _ps._main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._main.simulationSpace; set => _ps._main.simulationSpace = value; }
            public int maxParticles { get => _ps._main.maxParticles; set => _ps._main.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._shape.enabled; set => _ps._shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shape.shapeType; set => _ps._shape.shapeType = value; }
            public float angle { get => _ps._shape.angle; set => _ps._shape.angle = value; }
            public float radius { get => _ps._shape.radius; set => _ps._shape.radius = value; }
            public float radiusThickness { get => _ps._shape.radiusThickness; set => _ps._shape.radiusThickness = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._sizeOverLifetime.enabled; set => _ps._sizeOverLifetime.enabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime.curve; set => _ps._sizeOverLifetime.curve = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._rotationOverLifetime.enabled; set => _ps._rotationOverLifetime.enabled = value; }
            public MinMaxCurve z { get => _ps._rotationOverLifetime.curve; set => _ps._rotationOverLifetime.curve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._colorOverLifetime.enabled; set => _ps._colorOverLifetime.enabled = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime.gradient; set => _ps._colorOverLifetime.gradient = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._limit.enabled; set => _ps._limit.enabled = value; }
            public float dampen { get => _ps._limit.dampen; set => _ps._limit.dampen = value; }
            public MinMaxCurve limit { get => _ps._limit.limit; set => _ps._limit.limit = value; }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys ?? Array.Empty<Keyframe>();
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Keyframe here holds no tangents, so EaseInOut builds the same two keys as Linear.
            // Unity instead gives these two curves different shapes between the keys.
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    /// <summary>Sample data the host's asset pack fills; nothing is played out loud.</summary>
    public sealed class AudioClip : Object
    {
        private float[] _samples = Array.Empty<float>();
        private int _channels = 1;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The frequency and stream arguments are ignored. A negative length gives zero samples
            // and fewer than one channel counts as one, so the buffer holds lengthSamples times
            // channels floats.
            return new AudioClip
            {
                name = name,
                _channels = Math.Max(1, channels),
                _samples = new float[Math.Max(0, lengthSamples) * Math.Max(1, channels)]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * _channels;
            if (data == null || start < 0 || start >= _samples.Length) return false;
            Array.Copy(data, 0, _samples, start, Math.Min(data.Length, _samples.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>Plays only with a clip, as the engine does.</summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }

    public sealed class Animator : Behaviour
    {
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the real window size, while this stub always reports 1920 by 1080. As a
        /// result, WorldToScreenPoint places its screen centre at (960, 540).
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>A perspective camera (vertical field of view 60 degrees) filling the Screen.</summary>
    public sealed class Camera : Behaviour
    {
        private const float FieldOfView = 60f;
        private static readonly List<Camera> _cameras = new List<Camera>();

        /// <summary>The most recently added camera that is enabled and in the scene.</summary>
        public static Camera main
        {
            get
            {
                // Unity's Camera.main picks an enabled camera tagged MainCamera. This stub ignores
                // tags, first drops destroyed cameras from the list, then scans from the newest to
                // the oldest.
                _cameras.RemoveAll(c => !c);
                for (int i = _cameras.Count - 1; i >= 0; i--)
                {
                    Camera c = _cameras[i];
                    if (c.enabled && c.gameObject.activeInHierarchy) return c;
                }
                return null;
            }
        }

        /// <summary>Pixels from the bottom-left corner; z is the depth along the camera's forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float focal = Screen.height * 0.5f / (float)Math.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + local.x * focal / z, Screen.height * 0.5f + local.y * focal / z, local.z);
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            _cameras.Add(this);
        }

        internal override void OnDetached()
        {
            _cameras.Remove(this);
            base.OnDetached();
        }
    }
}

namespace ThreeEyedGames
{
    /// <summary>Projects its material inside the volume of its transform (data only).</summary>
    public class Decal : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Material Material;
        public float Fade = 1f;
    }
}
