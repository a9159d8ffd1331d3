// Stand-in for the Unity engine: the player loop (Engine), coroutines, cloning, time, input, scenes, PlayerPrefs, Application, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs the game's code as Unity's player loop would, without rendering: Boot calls startup
    /// methods, and each Frame advances time and input, then calls Start, Update, coroutines,
    /// Invoke timers, OnGUI, end-of-frame coroutines, deferred destroys and any scene load asked
    /// for during it. Objects, scenes, timers and coroutines live in the static lists of Engine,
    /// and Instantiate copies a hierarchy field by field.
    /// </summary>
    internal class SceneData
    {
        static int lastHandle;
        public string name;
        public int handle = ++lastHandle;
        public SceneData(string name) { this.name = name; }
    }

    // What a host uses to drive the engine (stand-in only).
    public static class Engine
    {
        public static float FrameTime = 1f / 30f;
        public static Action<string> Print = Console.WriteLine;

        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static SceneData active = new SceneData("Init");
        internal static readonly SceneData ddol = new SceneData("DontDestroyOnLoad");
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Pending> invokes = new List<Pending>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static string pendingScene;
        internal static bool inFrame;

        internal class Pending { public MonoBehaviour owner; public string method; public float at; }

        public static void Boot(Assembly game, string dataPath, string version)
        {
            Application.persistentDataPath = dataPath.Replace('\\', '/');
            Application.version = version;
            var calls = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (Type t in game.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null) calls.Add((a.loadType, m));
                }
            // Startup methods marked BeforeSceneLoad run first and all others after, in one pass;
            // Unity runs SubsystemRegistration and AfterAssembliesLoaded methods before
            // BeforeSceneLoad ones.
            foreach (var c in calls.OrderBy(c => c.Item1 == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1))
            {
                try { c.Item2.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        public static IEnumerable<GameObject> Live()
        {
            var list = new List<GameObject>();
            foreach (GameObject g in all) if (g.IsLive) list.Add(g);
            return list;
        }

        public static void Frame()
        {
            inFrame = true;
            Time.Advance();
            Input.NextFrame();
            // Start before the first Update
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.awoken && !mb.started && mb.enabled && Ok(mb))
                {
                    mb.started = true;
                    if (Call(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.enabled && Ok(mb)) Call(mb, "Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && !(co.wait is WaitForEndOfFrame) && Ready(co)) Step(co);
            foreach (Pending p in invokes.ToArray())
            {
                if (!Object.Alive(p.owner)) { invokes.Remove(p); continue; }
                if (Time.time < p.at) continue;
                invokes.Remove(p);
                if (p.owner.go.activeInHierarchy) Call(p.owner, p.method);
            }
            GUIRecord.BeginFrame();
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && mb.enabled && Ok(mb) && Find(mb.GetType(), "OnGUI") != null)
                {
                    GUIRecord.Begin();
                    Call(mb, "OnGUI");
                }
            GUIRecord.EndFrame();
            // End of frame
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.wait is WaitForEndOfFrame) Step(co);
            coroutines.RemoveAll(c => c.done);
            foreach (Object d in destroyQueue.ToArray())
            {
                destroyQueue.Remove(d);
                Kill(d);
            }
            all.RemoveAll(g => g.destroyed);
            inFrame = false;
            if (pendingScene != null)
            {
                string s = pendingScene;
                pendingScene = null;
                LoadNow(s);
            }
        }

        static bool Ok(MonoBehaviour mb) { return !mb.destroyed && mb.go.IsLive && mb.go.activeInHierarchy; }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject g in Live())
                if (g.activeInHierarchy) list.AddRange(g.comps.OfType<MonoBehaviour>());
            return list;
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            MethodInfo m;
            if (methods.TryGetValue((type, name), out m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = m;
            return m;
        }

        // Calls a message method by reflection, as the engine does; exceptions are logged.
        internal static object Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        internal static void Awake(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null || mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        // Awake on every not yet awoken behaviour of a live object active in the hierarchy, and its children.
        internal static void Wake(GameObject g)
        {
            if (!g.IsLive || !g.activeInHierarchy) return;
            foreach (Component c in g.comps.ToArray()) if (!c.destroyed && g.activeInHierarchy) Awake(c);
            foreach (Transform t in g.tr.children.ToArray()) Wake(t.go);
        }

        static bool Ready(Coroutine co)
        {
            object w = co.wait;
            if (w is Coroutine c) return c.done;
            if (w is AsyncOperation op) return op.isDone;
            if (w is WaitForSeconds s) return Time.time >= co.until;
            return Time.frameCount > co.frame;
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (!Object.Alive(co.owner) || !co.owner.go.activeInHierarchy) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator inner) { co.stack.Push(inner); continue; }
                co.wait = y;
                co.frame = Time.frameCount;
                if (y is WaitForSeconds s) co.until = Time.time + s.seconds;
                return;
            }
        }

        internal static void Kill(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject g)
            {
                if (g.tr.parentT != null) g.tr.parentT.children.Remove(g.tr);
                KillTree(g);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.awoken) Call(mb, "OnDestroy");
                c.destroyed = true;
                c.go.comps.Remove(c);
            }
            else o.destroyed = true;
        }

        static void KillTree(GameObject g)
        {
            foreach (Component c in g.comps.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
            foreach (Component c in g.comps) c.destroyed = true;
            g.destroyed = true;
            foreach (Transform t in g.tr.children.ToArray()) KillTree(t.go);
        }

        internal static void LoadScene(string name)
        {
            // A load asked for during a frame happens at that frame's end, and one asked for
            // outside a frame happens at once; Unity finishes it in the next frame.
            if (inFrame) pendingScene = name;
            else LoadNow(name);
        }

        static void LoadNow(string name)
        {
            foreach (GameObject g in all.ToArray())
                if (!g.destroyed && g.tr.parentT == null && g.home != null && g.home != ddol) Kill(g);
            all.RemoveAll(g => g.destroyed);
            active = new SceneData(name);
            Time.timeSinceLevelLoad = 0f;
            Action build;
            if (!scenes.TryGetValue(name, out build)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered."); return; }
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static bool NeedsRect(Type t)
        {
            return typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) || typeof(Canvas).IsAssignableFrom(t);
        }

        public static bool ClickUI(GameObject go)
        {
            var b = go == null ? null : go.GetComponent<UI.Button>();
            if (b == null || !go.IsLive || !go.activeInHierarchy || !b.enabled || !b.interactable) return false;
            Canvas canvas = go.GetComponentInParent<Canvas>();
            if (canvas == null || !HasRaycaster(canvas)) return false;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && Camera.allCameras.Any(c => c.eventMask == 0)) return false;
            foreach (Canvas other in Object.FindObjectsOfType<Canvas>())
            {
                if (other == canvas || !other.enabled || other.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay && other.sortingOrder <= canvas.sortingOrder) continue;
                if (!HasRaycaster(other)) continue;
                foreach (UI.Image img in other.GetComponentsInChildren<UI.Image>(false))
                {
                    var rt = img.rectTransform;
                    if (img.enabled && img.raycastTarget && rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one) return false;
                }
            }
            b.onClick.Invoke();
            return true;
        }

        static bool HasRaycaster(Canvas c)
        {
            var r = c.GetComponent<UI.GraphicRaycaster>();
            return r != null && r.enabled;
        }

        // Instantiate: clones a whole hierarchy with its components.
        internal static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null)
            {
                var o = (Object)Shallow(original);
                o.id = NextId();
                o.name = original.name + "(Clone)";
                return o;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, map);
            foreach (object v in map.Values.ToArray())
                if (v is Component c && !(c is Transform))
                    for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            object val = f.GetValue(c), nv = CopyValue(val, map, 0);
                            if (!ReferenceEquals(val, nv)) f.SetValue(c, nv);
                        }
            if (parent != null)
            {
                copy.tr.parentT = parent;
                parent.children.Add(copy.tr);
                if (stays)
                {
                    copy.tr.position = src.tr.position;
                    copy.tr.rotation = src.tr.rotation;
                }
            }
            else
            {
                copy.home = active;
                copy.tr.localPosition = src.tr.position;
                copy.tr.localRotation = src.tr.rotation;
            }
            if (pos.HasValue)
            {
                copy.tr.position = pos.Value;
                copy.tr.rotation = rot.Value;
            }
            copy.name = src.name + "(Clone)";
            Wake(copy);
            return original is Component ? (Object)map[original] : copy;
        }

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object Shallow(object o) { return memberwise.Invoke(o, null); }
        static int NextId() { return ++Object.lastId; }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, null, src.tr is RectTransform);
            g.active = src.active;
            g.hideFlags = src.hideFlags;
            map[src] = g;
            map[src.tr] = g.tr;
            g.tr.localPosition = src.tr.localPosition;
            g.tr.localRotation = src.tr.localRotation;
            g.tr.localScale = src.tr.localScale;
            if (src.tr is RectTransform sr && g.tr is RectTransform gr)
            {
                gr.anchorMin = sr.anchorMin; gr.anchorMax = sr.anchorMax; gr.offsetMin = sr.offsetMin;
                gr.offsetMax = sr.offsetMax; gr.sizeDelta = sr.sizeDelta;
            }
            foreach (Component c in src.comps)
            {
                if (c is Transform) continue;
                var k = (Component)Shallow(c);
                k.id = NextId();
                k.go = g;
                k.destroyed = false;
                if (k is MonoBehaviour mb) mb.awoken = mb.started = false;
                g.comps.Add(k);
                map[c] = k;
            }
            foreach (Transform t in src.tr.children)
            {
                GameObject child = CopyTree(t.go, map);
                child.tr.parentT = g.tr;
                g.tr.children.Add(child.tr);
            }
            return g;
        }

        // Objects inside the cloned hierarchy map to their copies; lists, arrays, events and
        // [Serializable] plain objects are copied so the clone doesn't share them with the original.
        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            object m;
            if (map.TryGetValue(v, out m)) return m;
            Type t = v.GetType();
            if (v is Object || v is string || t.IsValueType || v is Delegate || v is Type || v is MemberInfo || depth > 8) return v;
            if (v is UnityEventBase e) return e.Copy();
            if (v is Array a)
            {
                var n = (Array)a.Clone();
                if (a.Rank == 1 && !t.GetElementType().IsValueType)
                    for (int i = 0; i < n.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)v) n.Add(CopyValue(x, map, depth + 1));
                return n;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object n = Shallow(v);
                map[v] = n;
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal object wait;
        internal int frame;
        internal float until;
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        /// <summary>
        /// Each frame adds the fixed Engine.FrameTime, scaled by timeScale for time and deltaTime;
        /// Unity measures real elapsed time, so realtimeSinceStartup here follows frames, not the
        /// clock. At 1/30 s and timeScale 0.5, time grows by about 0.0167 per frame.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            deltaTime = Engine.FrameTime * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            unscaledTime += Engine.FrameTime;
            realtimeSinceStartup += Engine.FrameTime;
        }
    }

    public static partial class Input
    {
        static readonly List<KeyCode> queued = new List<KeyCode>();
        static readonly List<KeyCode> down = new List<KeyCode>();

        public static void Press(KeyCode key) { queued.Add(key); }
        internal static void NextFrame()
        {
            down.Clear();
            down.AddRange(queued);
            queued.Clear();
        }
        internal static KeyCode FirstDown { get { return down.Count > 0 ? down[0] : KeyCode.None; } }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// True only in the frame the key was pressed, same as GetKeyDown; Unity's GetKey stays
        /// true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return down.Contains(key); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, int> Int { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, string> String { get; set; } = new Dictionary<string, string>();
        }
        static Store store;
        static string storeFile;
        static string File { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

        static Store S
        {
            get
            {
                // The data folder is the host's to pick, so a new one starts a new store.
                if (store != null && storeFile == File) return store;
                store = null;
                storeFile = File;
                try { store = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
                return store ?? (store = new Store());
            }
        }
        static void Clear(string key) { S.Int.Remove(key); S.String.Remove(key); }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { int v; return S.Int.TryGetValue(key, out v) ? v : defaultValue; }
        /// <summary>
        /// Every Set writes the whole store to playerprefs.json under persistentDataPath at once;
        /// Unity keeps changes in memory until Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { Clear(key); S.Int[key] = value; Save(); }
        public static string GetString(string key, string defaultValue) { string v; return S.String.TryGetValue(key, out v) ? v : defaultValue; }
        public static void SetString(string key, string value) { Clear(key); S.String[key] = value ?? ""; Save(); }
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(S));
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-data").Replace('\\', '/');
        public static string version { get; internal set; } = "1.0";
        /// <summary>
        /// Prints the address instead of opening a browser as Unity does.
        /// </summary>
        public static void OpenURL(string url) { Engine.Print("OpenURL " + url); }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 screen, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output, warnings and errors marked only by a prefix, rather than
        /// to Unity's console.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneData d;
        internal Scene(SceneData d) { this.d = d; }
        public string name { get { return d == null ? null : d.name; } }
        public int handle { get { return d == null ? 0 : d.handle; } }
        public bool IsValid() { return d != null; }
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (GameObject g in Engine.all) if (!g.destroyed && g.tr.parentT == null && g.home == d && d != null) list.Add(g);
            return list.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.d == b.d; }
        public static bool operator !=(Scene a, Scene b) { return a.d != b.d; }
        public override bool Equals(object o) { return o is Scene s && s.d == d; }
        public override int GetHashCode() { return handle; }
    }

    public static partial class SceneManager
    {
        public static void RegisterScene(string name, Action build) { Engine.scenes[name] = build; }
        public static Scene GetActiveScene() { return new Scene(Engine.active); }
        public static void LoadScene(string sceneName) { Engine.LoadScene(sceneName); }
    }
}
