// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static int lastId;
        internal int id = ++lastId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get { return objName; } set { objName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        public static void Destroy(Object obj) { if (Alive(obj)) Engine.destroyQueue.Add(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Here a child object makes its whole root survive scene loads; Unity only honours
            // this call for root GameObjects, or components on them, and otherwise logs a warning
            // and does nothing.
            GameObject root = go.Root;
            if (root.home != null) root.home = Engine.ddol;
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Engine.Clone(original, null, false, position, rotation); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Engine.Clone(original, null, false, position, rotation); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Clone(original, parent, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Engine.Clone(original, parent, worldPositionStays, null, null); }

        // Live, active scene objects (GameObjects or components of the type).
        static List<Object> Found(Type t)
        {
            var list = new List<Object>();
            foreach (GameObject g in Engine.Live())
            {
                if (!g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) list.Add(g);
                foreach (Component c in g.comps) if (t.IsInstanceOfType(c) && !c.destroyed) list.Add(c);
            }
            return list;
        }
        public static Object[] FindObjectsOfType(Type type) { return Found(type).ToArray(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Found(typeof(T)).Cast<T>().ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)Found(typeof(T)).FirstOrDefault(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true;
        internal SceneData home;     // scene of a root object; null for assets

        public GameObject(string name) : this(name, Engine.active, false) { }
        public GameObject(string name, params Type[] components) : this(name, Engine.active, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, SceneData home, bool rect)
        {
            this.name = name;
            this.home = home;
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            comps.Add(tr);
            Engine.all.Add(this);
        }

        internal GameObject Root { get { return tr.parentT == null ? this : tr.parentT.go.Root; } }
        internal bool IsLive { get { return !destroyed && Root.home != null; } }

        public Transform transform { get { return tr; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (tr.parentT == null || tr.parentT.go.activeInHierarchy); } }
        public Scene scene { get { return new Scene(Root.home); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Engine.Wake(this);
        }

        internal void MakeRect()
        {
            if (tr is RectTransform) return;
            var rt = new RectTransform();
            rt.go = this;
            rt.parentT = tr.parentT;
            rt.children.AddRange(tr.children);
            rt.localPosition = tr.localPosition;
            rt.localRotation = tr.localRotation;
            rt.localScale = tr.localScale;
            foreach (Transform c in rt.children) c.parentT = rt;
            if (rt.parentT != null) rt.parentT.children[rt.parentT.children.IndexOf(tr)] = rt;
            tr.destroyed = true;
            comps[0] = rt;
            tr = rt;
        }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform)) MakeRect();
                return tr;
            }
            if (Engine.NeedsRect(componentType)) MakeRect();
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            if (IsLive && activeInHierarchy) Engine.Awake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T[] GetComponents<T>() { return comps.OfType<T>().ToArray(); }

        internal void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(comps.OfType<T>());
            foreach (Transform c in tr.children) c.go.Collect(list, includeInactive);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        /// <summary>
        /// Inactive objects are searched here as well, unlike Unity, where this overload without
        /// includeInactive returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = tr; t != null; t = t.parentT)
            {
                T c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject g in Engine.Live()) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go == null ? null : go.tr; } }
        public override string name { get { return go == null ? base.name : go.name; } set { if (go != null) go.name = value; else base.name = value; } }

        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this flag here calls nothing, while in Unity enabling or disabling a Behaviour
        /// calls its OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.coroutines.Add(co);
            Engine.Step(co);
            return co;
        }

        public void Invoke(string methodName, float time) { Engine.invokes.Add(new Engine.Pending { owner = this, method = methodName, at = Time.time + time }); }
        public bool IsInvoking(string methodName) { return Engine.invokes.Any(p => p.owner == (object)this && p.method == methodName); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // Plain model: world position = parent's world position + localPosition (parent scale and rotation ignored).
        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT == null ? value : value - parentT.position; }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Euler(value.e - parentT.rotation.e); }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }

        public Transform parent { get { return parentT; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == (object)parentT) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            SceneData home = go.Root.home;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            else go.home = home;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (go.IsLive && go.activeInHierarchy) Engine.Wake(go);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset) { assets[path] = asset; }
        public static GameObject NewPrefab(string path)
        {
            int slash = path.LastIndexOf('/');
            var go = new GameObject(path.Substring(slash + 1), null, false);
            Register(path, go);
            return go;
        }

        public static Object Load(string path)
        {
            Object o;
            return path != null && assets.TryGetValue(path, out o) && Object.Alive(o) ? o : null;
        }
        static T As<T>(Object o) where T : Object
        {
            if (o is T t) return t;
            if (o is GameObject g && typeof(Component).IsAssignableFrom(typeof(T))) return (T)(Object)g.GetComponent(typeof(T));
            return null;
        }
        public static T Load<T>(string path) where T : Object { return As<T>(Load(path)); }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string pre = string.IsNullOrEmpty(path) ? "" : path.TrimEnd('/') + "/";
            var list = new List<T>();
            foreach (var kv in assets)
            {
                if (!kv.Key.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
                if (pre.Length > 0 && kv.Key.IndexOf('/', pre.Length) >= 0) continue;
                T t = Object.Alive(kv.Value) ? As<T>(kv.Value) : null;
                if (t != null) list.Add(t);
            }
            return list.ToArray();
        }

        // Every object, assets (prefabs) included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            // Only GameObjects and their components are found here; Unity also returns other
            // loaded objects such as textures, materials and meshes.
            foreach (GameObject g in Engine.all.ToArray())
            {
                if (g.destroyed) continue;
                if (g is T t) list.Add(t);
                list.AddRange(g.comps.OfType<T>());
            }
            return list.ToArray();
        }
    }
}
