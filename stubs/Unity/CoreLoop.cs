// Stand-in for Unity's player loop, Time, Debug and Screen. The host drives frames through
// PlayerLoop.Step; Reset clears the engine's state between tests.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static float _fixedDebt;

        internal static bool InFrame { get; private set; }

        /// <summary>Raised by Reset so that other stand-ins clear their static state too.</summary>
        public static event Action OnReset;

        /// <summary>One frame: Start, the FixedUpdate steps due, Update, LateUpdate and OnGUI.</summary>
        public static void Step(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.frameCount++;
                Time.time += deltaTime;
                Keyboard.NextFrame();
                Send("Start", b => !b.Started, b => b.Started = true);
                _fixedDebt += deltaTime;
                while (_fixedDebt >= Time.fixedDeltaTime - 1e-6f)
                {
                    _fixedDebt -= Time.fixedDeltaTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Send("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                }

                Time.deltaTime = deltaTime;
                Send("Update");
                Send("LateUpdate");
                GuiHost.BeginFrame();
                Send("OnGUI");
            }
            finally
            {
                InFrame = false;
                Flush();
            }
        }

        /// <summary>Runs frames of the given length until the time has passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += frame) Step(frame);
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            GameObject.All.Clear();
            PendingDestroy.Clear();
            _fixedDebt = 0f;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            Keyboard.Reset();
            GuiHost.Reset();
            OnReset?.Invoke();
        }

        private static void Send(string message, Func<Behaviour, bool> filter = null, Action<Behaviour> before = null)
        {
            // A snapshot, so components added or destroyed by a message wait for the next frame.
            foreach (Behaviour b in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Behaviour>().ToArray())
            {
                if (b.Destroyed || !b.enabled || !b.Awakened || !b.gameObject.activeInHierarchy) continue;
                if (filter != null && !filter(b)) continue;
                if (message != "Start" && !b.Started)
                {
                    b.Started = true;
                    b.Send("Start");
                }

                before?.Invoke(b);
                b.Send(message);
            }

            Flush();
        }

        private static void Flush()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                Object.DestroyImmediate(obj);
            }
        }

        internal static void LoadScene(Scene scene)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null && !go.KeptOnLoad) Object.DestroyImmediate(go);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float time { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a settable fixed default of 1920 by 1080, whereas Unity's Screen.width and
        /// Screen.height are read-only and report the actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning:   Unity] " + message);

        public static void LogError(object message) => Console.WriteLine("[Error  :   Unity] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Error  :   Unity] " + exception);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Unloads every object not kept with DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            var scene = new Scene { name = sceneName };
            // The old objects are destroyed at once and no scene content is loaded, whereas Unity
            // completes a LoadScene call only in the next frame.
            PlayerLoop.LoadScene(scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}
