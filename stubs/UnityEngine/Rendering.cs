// Stands in for the Unity engine's rendering types (Camera, Renderer, Mesh, Material, textures, particles, animation); they only keep state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public Rect rect = new Rect(0, 0, 1, 1);

        /// <summary>
        /// When no enabled camera is tagged MainCamera, this falls back to any enabled camera,
        /// while Unity returns null.
        /// </summary>
        public static Camera main =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Camera>()).Where(c => c.enabled)
                .OrderBy(c => c.tag == "MainCamera" ? 0 : 1).FirstOrDefault();

        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);

        // Half extents of the view at distance z in front of the camera.
        Vector2 HalfView(float z)
        {
            var h = z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * pixelWidth / Math.Max(pixelHeight, 1), h);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var half = HalfView(local.z);
            return new Vector3(rect.x * Screen.width + (local.x / half.x + 1) * 0.5f * pixelWidth,
                rect.y * Screen.height + (local.y / half.y + 1) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var half = HalfView(s.z);
            var local = new Vector3(((s.x - rect.x * Screen.width) / pixelWidth * 2 - 1) * half.x,
                ((s.y - rect.y * Screen.height) / pixelHeight * 2 - 1) * half.y, s.z);
            return transform.position + transform.rotation * local;
        }
    }

    public class Renderer : Behaviour
    {
        [NonSerialized] bool _ownMaterials;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set { sharedMaterials = value == null ? new Material[0] : new[] { value }; _ownMaterials = false; }
        }
        // As in Unity, asking for material gives this renderer its own copies.
        public Material[] materials
        {
            get
            {
                if (!_ownMaterials)
                {
                    sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                    _ownMaterials = true;
                }
                // The stored array itself is returned here, so writes into it change the renderer,
                // while Unity returns a new copy of the array on each call.
                return sharedMaterials;
            }
            set { sharedMaterials = value; _ownMaterials = true; }
        }
        public Material material
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            // The shared mesh itself is returned here, and a new one is made only when it is null,
            // while Unity gives the filter its own copy of a shared mesh.
            get => sharedMesh ?? (sharedMesh = new Mesh());
            set => sharedMesh = value;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        /// <summary>
        /// Assigning triangles leaves bounds unchanged here, while Unity recalculates the bounds on
        /// that assignment.
        /// </summary>
        public int[] triangles = new int[0];
        public Bounds bounds;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string property, Color c) => _colors[property] = c;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : Color.white;
    }

    public class Texture2D : Object { }

    public class TextAsset : Object
    {
        byte[] _bytes = new byte[0];
        public TextAsset() { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(string name, byte[] bytes) { this.name = name; _bytes = bytes ?? new byte[0]; }
        public byte[] bytes => _bytes;
        public string text => Encoding.UTF8.GetString(_bytes);
    }

    // Keeps its settings and counts emitted particles; nothing is simulated.
    public class ParticleSystem : Component
    {
        [NonSerialized] bool _playing;
        public bool playOnAwake = true;
        public Color startColor = Color.white;
        public float startSize = 1f;
        public float startSpeed = 5f;
        public float startLifetime = 5f;
        public int particleCount { get; private set; }
        public bool isPlaying => _playing;
        public void Play() => _playing = true;
        public void Stop() => _playing = false;
        public void Clear() => particleCount = 0;
        public void Emit(int count) => particleCount += count;
        internal override void OnEngineEnable() { if (playOnAwake) Play(); }
        internal override void OnEngineDisable() => Stop();
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time;
        public bool enabled;
        public WrapMode wrapMode;
        public float length => clip == null ? 0 : clip.length;
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    // Keeps its states: playing advances the state time each frame and stops at the clip end unless it loops.
    public class Animation : Behaviour, IEnumerable
    {
        public AnimationClip clip;
        public bool playAutomatically = true;
        public WrapMode wrapMode;
        [NonSerialized] List<AnimationState> _states;

        List<AnimationState> States
        {
            get
            {
                if (_states != null) return _states;
                _states = new List<AnimationState>();
                if (clip != null) _states.Add(new AnimationState { name = clip.name, clip = clip, wrapMode = wrapMode });
                return _states;
            }
        }

        public AnimationState this[string name] => States.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => States.ToArray().GetEnumerator();
        public bool isPlaying => States.Any(s => s.enabled);

        public bool Play() => clip != null && Play(clip.name);
        public bool Play(string name)
        {
            var state = this[name];
            if (state == null) return false;
            foreach (var s in States) if (s != state) s.enabled = false;
            state.enabled = true;
            if (state.time >= state.length) state.time = 0;
            AnimationDriver.Ensure(this);
            return true;
        }

        public void Stop()
        {
            foreach (var s in States) { s.enabled = false; s.time = 0; }
        }
        internal void Advance(float dt)
        {
            foreach (var s in States.Where(s => s.enabled))
            {
                s.time += dt;
                var mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                if (s.time >= s.length && mode != WrapMode.Loop && mode != WrapMode.PingPong && mode != WrapMode.ClampForever)
                {
                    s.enabled = false;
                    s.time = 0;
                }
            }
        }

        internal override void OnEngineEnable()
        {
            if (playAutomatically && clip != null) Play();
        }
    }

    static class AnimationDriver
    {
        static readonly HashSet<Animation> Playing = new HashSet<Animation>();
        internal static void Ensure(Animation a) => Playing.Add(a);
        internal static void Clear() => Playing.Clear();
        internal static void AdvanceAll(float dt)
        {
            foreach (var a in Playing.ToArray())
            {
                if (a == null || !a.isPlaying) { Playing.Remove(a); continue; }
                if (a.isActiveAndEnabled) a.Advance(dt);
            }
        }
    }
}
