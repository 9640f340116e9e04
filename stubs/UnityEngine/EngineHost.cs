// Stands in for the Unity engine's player loop (driven by the host/tests through EngineHost), Input, Touch, Screen, Application and Handheld.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float time)> Pending = new List<(Object, float)>();
        internal static bool InFrame;
        // The application is in the background: no frame runs until it comes back.
        internal static bool Paused;

        public static event Action OnReset;

        public static void Reset(string persistentDataPath)
        {
            InFrame = Paused = false;
            Pending.Clear();
            foreach (var go in GameObject.Live.Where(g => g.transform.parent == null).ToArray())
            {
                try { Object.DestroyImmediate(go); }
                catch (Exception e) { Debug.LogException(e); }
            }
            GameObject.Live.Clear();
            Behaviours.Clear();
            AnimationDriver.Clear();
            Time.deltaTime = Time.time = Time.realtimeSinceStartup = 0;
            Input.Clear();
            Screen.width = 800;
            Screen.height = 480;
            Screen.sleepTimeout = 0;
            Application.platform = RuntimePlatform.WindowsPlayer;
            Application.targetFrameRate = -1;
            Application.persistentDataPath = persistentDataPath;
            if (!string.IsNullOrEmpty(persistentDataPath)) System.IO.Directory.CreateDirectory(persistentDataPath);
            PlayerPrefs.Load();
            AudioSettings.outputSampleRate = 44100;
            OnReset?.Invoke();
        }

        public static void Frame(float deltaTime)
        {
            if (Paused) return;
            InFrame = true;
            try
            {
                Time.deltaTime = deltaTime;
                foreach (var b in Behaviours.ToArray())
                    if (!b._started && b.isActiveAndEnabled)
                    {
                        b._started = true;
                        b.Send("Start");
                    }
                Flush();
                foreach (var b in Behaviours.ToArray())
                    if (b._started && b.isActiveAndEnabled) b.Send("Update");
                Flush();
                AudioSource.AdvanceAll(Time.deltaTime);
                AnimationDriver.AdvanceAll(Time.deltaTime);
                Flush();
                foreach (var b in Behaviours.ToArray())
                    if (b._started && b.isActiveAndEnabled) b.Send("LateUpdate");
                Flush();
            }
            finally
            {
                InFrame = false;
                Input.EndFrame();
                Time.time += Time.deltaTime;
                Time.realtimeSinceStartup += deltaTime;
            }
        }

        static void Flush()
        {
            foreach (var p in Pending.ToArray())
                if (p.time <= Time.time)
                {
                    Pending.Remove(p);
                    Object.DestroyImmediate(p.obj);
                }
        }

        public static void ApplicationPause(bool paused)
        {
            Paused = paused;
            foreach (var b in Behaviours.ToArray())
                if (!b._destroyed && b.gameObject.activeInHierarchy) b.Send("OnApplicationPause", paused);
        }

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);
        public static void SetMousePosition(Vector3 p) => Input.mousePosition = p;
        public static void SetMouseButton(int button, bool down) => Input.Set(KeyCode.Mouse0 + button, down);
        public static void SetTouches(params Touch[] touches) => Input.touches = touches ?? new Touch[0];
        public static void SetAcceleration(Vector3 a) => Input.acceleration = a;
        public static void SetDeviceOrientation(DeviceOrientation o) => Input.deviceOrientation = o;
        public static void SetScreenSize(int w, int h) { Screen.width = w; Screen.height = h; }
        public static void SetPlatform(RuntimePlatform p) => Application.platform = p;
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; }
        public static Vector3 acceleration { get; internal set; }
        public static DeviceOrientation deviceOrientation { get; internal set; }
        public static Touch[] touches { get; internal set; } = new Touch[0];
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);

        internal static void Set(KeyCode key, bool down)
        {
            if (!down && Held.Remove(key)) Up.Add(key);
            if (down) Held.Add(key);
        }

        internal static void EndFrame() => Up.Clear();

        internal static void Clear()
        {
            Held.Clear();
            EndFrame();
            mousePosition = acceleration = Vector3.zero;
            deviceOrientation = DeviceOrientation.Unknown;
            touches = new Touch[0];
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size stays at 800 by 480 until EngineHost.SetScreenSize or Reset changes it, unlike
        /// Unity, which reports the real window or display size.
        /// </summary>
        public static int width { get; internal set; } = 800;
        public static int height { get; internal set; } = 480;
        public static int sleepTimeout { get; set; }
    }

    public static class Application
    {
        static string _path;
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                {
                    // Creates and returns a per-process folder under the system temp path; Unity
                    // returns a fixed data folder for each application instead.
                    _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-standin-" + Environment.ProcessId);
                    System.IO.Directory.CreateDirectory(_path);
                }
                return _path;
            }
            internal set => _path = value;
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which closes the running player.
        /// </summary>
        public static void Quit() { }
    }

    public static class Handheld
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which vibrates the device.
        /// </summary>
        public static void Vibrate() { }
    }
}
