// Stand-in for the engine's player loop, driven by the host program (the example or a test): one Step
// is one frame at 60 frames a second. Not part of Unity's API.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs the frame loop: each frame runs FixedUpdate (then the physics step) for each 0.02 s of game
    /// time that has passed, then Update, the animators, and LateUpdate; scripts go in
    /// [DefaultExecutionOrder] order, and Start comes before a script's first update. Peer is the client
    /// whose objects are running: each object belongs to the peer that was current when it was made.
    /// </summary>
    public static class Host
    {
        static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        static int fixedSteps;

        /// <summary>The client whose objects are running or being made (0 unless the host sets it).</summary>
        public static int Peer;

        /// <summary>Advances the given number of frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                double now = Time.frameCount / 60.0;
                while ((fixedSteps + 1) * 0.02 <= now + 1e-9)
                {
                    fixedSteps++;
                    Time.time = (float)(fixedSteps * 0.02);
                    Time.deltaTime = Time.fixedDeltaTime;
                    Run("FixedUpdate");
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                Time.time = (float)now;
                Time.deltaTime = 1f / 60f;
                Run("Update");
                foreach (Animator a in Animator.all.ToArray()) if (a && a.gameObject.activeInHierarchy) a.Evaluate();
                Run("LateUpdate");
            }
        }

        /// <summary>Destroys every object in the scene and sets the clock, input and peer back to zero.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (go && !go.asset && go.transform.parent == null) Object.Destroy(go);
            objects.Clear();
            scripts.Clear();
            Animator.all.Clear();
            Physics.Clear();
            Input.Clear();
            Time.frameCount = 0;
            Time.time = 0f;
            fixedSteps = 0;
            Peer = 0;
        }

        internal static void Track(GameObject go) { objects.Add(go); }

        internal static void Add(MonoBehaviour b)
        {
            var attr = (DefaultExecutionOrder)System.Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
            b.order = attr != null ? attr.order : 0;
            int i = scripts.Count;
            while (i > 0 && scripts[i - 1].order > b.order) i--;
            scripts.Insert(i, b);
        }

        static void Run(string message)
        {
            scripts.RemoveAll(s => s.destroyed);
            foreach (MonoBehaviour b in scripts.ToArray())
            {
                if (!b.live || b.destroyed) continue;
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
                if (b.live && !b.destroyed) Send(b, message);
            }
        }

        /// <summary>Calls the script's message of that name, private or not, as the script's peer; an
        /// exception is logged and the loop goes on, as in the engine.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return;
            int peer = Peer;
            Peer = b.gameObject.peer;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            finally { Peer = peer; }
        }

        static MethodInfo Find(System.Type type, string message)
        {
            string key = type.FullName + "." + message;
            MethodInfo m;
            if (messages.TryGetValue(key, out m)) return m;
            for (System.Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, System.Type.EmptyTypes, null);
            messages[key] = m;
            return m;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get { return 0.02f; } }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();

        public static void InitState(int seed) { s_random = new System.Random(seed); }
        /// <summary>A number from min to max, both included.</summary>
        public static float Range(float min, float max) { return min + (max - min) * value; }
        public static float value { get { return (float)(s_random.Next(0, (1 << 24) + 1) / (double)(1 << 24)); } }
    }

    public static class Debug
    {
        public static void Log(object message) { Write("Info   ", message); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogWarning(object message, Object context) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error  ", message); }
        public static void LogError(object message, Object context) { Write("Error  ", message); }

        static void Write(string level, object message)
        {
            System.Console.WriteLine("[" + level + ":   Unity Log] " + message);
        }
    }
}
