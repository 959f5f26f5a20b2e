// A plain stand-in for the Unity engine: objects, components, transforms, behaviours and their lifecycle,
// coroutines, time, resources and the application. The frame loop that drives them is in PlayerLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }
    public enum CursorLockMode { None, Locked }
    public enum PrimitiveType { Capsule, Cylinder, Cube, Plane, Quad }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, SubsystemRegistration }
    public enum SystemLanguage { English, Russian, Ukrainian }

    public partial class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => id;

        // Unity's rule: a destroyed object compares equal to null and is false.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object o) { if (!Dead(o)) PlayerLoop.doomed.Add(o); }
        public static void Destroy(Object o, float t) { if (!Dead(o)) PlayerLoop.Later(t, () => Destroy(o)); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.Kill(); }
        /// <summary>
        /// An empty body: Unity moves the root object into a scene that is kept when other scenes
        /// load, while this stub has no scene loading for it to survive.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) {}
        internal virtual void Kill() { destroyed = true; }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All())
            {
                if (go.destroyed || inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.comps) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays);

        static Object Copy(Object original, Transform parent, bool stays)
        {
            if (original is GameObject || original is Component)
            {
                GameObject src = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject copy = GameObject.CloneTree(src, map);
                copy.name = src.name + "(Clone)";
                // Without a parent, or keeping its world pose, the copy stands where the original stands.
                if (stays || parent == null)
                {
                    copy.transform.localPosition = src.transform.position;
                    copy.transform.localRotation = src.transform.rotation;
                    copy.transform.localScale = src.transform.lossyScale;
                }
                copy.transform.SetParentQuiet(parent, stays);
                foreach (var pair in map) if (pair.Value is Component c) CopyFields(pair.Key, c, map);
                copy.SetWorld(true);
                return map[original];
            }
            var o = (Object)original.MemberwiseClone();
            o.id = ++nextId;
            o.name = original.name + "(Clone)";
            foreach (var f in Fields(o.GetType(), true)) f.SetValue(o, Duplicate(f.GetValue(o), null));
            return o;
        }

        // The fields a copy takes: all of the engine's own; the serialized ones of the game's scripts.
        static IEnumerable<FieldInfo> Fields(Type t, bool all)
        {
            for (; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (all || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
        }
        static object Duplicate(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a) { var b = (Array)a.Clone(); for (int i = 0; i < b.Length; i++) b.SetValue(Duplicate(b.GetValue(i), map), i); return b; }
            if (v is IList l && v.GetType().IsGenericType) { var n = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) n.Add(Duplicate(x, map)); return n; }
            // Any other value, such as an instance of a plain class or a dictionary, is handed on
            // as the same reference, so the original and its copy share it. Unity gives the copy
            // its own deserialized instance of a [Serializable] class, and leaves fields it cannot
            // serialize at the copy's own initial value.
            return v;
        }
        static void CopyFields(Object from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform) return;
            bool engine = from.GetType().Assembly == typeof(Object).Assembly;
            foreach (var f in Fields(from.GetType(), engine))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)) f.SetValue(to, Duplicate(f.GetValue(from), map));
            if (from is Behaviour fb) ((Behaviour)to).on = fb.on;
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        internal bool inWorld;
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, true) {}
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool world)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            comps.Add(transform);
            inWorld = world;
            roots.Add(this);
        }

        internal static IEnumerable<GameObject> All()
        {
            foreach (var r in roots.ToArray())
                if (r.inWorld)
                    foreach (var t in r.transform.Tree()) yield return t.gameObject;
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null ? inWorld : transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) { if (active == on) return; active = on; Refresh(); }
        internal void Refresh() { foreach (var t in transform.Tree()) foreach (var c in t.gameObject.comps.ToArray()) if (c is Behaviour b) b.Refresh(); }
        internal void SetWorld(bool world) { foreach (var t in transform.Tree()) t.gameObject.inWorld = world; Refresh(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) transform.BecomeRect();
                return transform;
            }
            if (NeedsRect(type) && !(transform is RectTransform)) transform.BecomeRect();
            foreach (RequireComponentAttribute rc in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
                if (GetComponent(rc.type) == null) AddComponent(rc.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            comps.Add(c);
            if (c is Behaviour b) b.Refresh();
            return c;
        }
        static bool NeedsRect(Type t) => typeof(UI.Graphic).IsAssignableFrom(t) || typeof(Canvas).IsAssignableFrom(t) || typeof(UI.CanvasScaler).IsAssignableFrom(t);
        internal void SwapTransform(Transform t) { comps[comps.IndexOf(transform)] = t; transform = t; }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in comps) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Tree(!includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        // A name, or a path from a root ("TVRig/TVScreen"), among the active objects.
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (var go in All())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                var t = go.transform; int i = parts.Length - 1;
                while (i > 0 && t.parent != null && t.parent.name == parts[i - 1]) { t = t.parent; i--; }
                if (i == 0 && (parts.Length == 1 || t.parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Plane and Quad get no collider here, where Unity gives each of them a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>().height = 2f;
            return go;
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { active = src.active, layer = src.layer, tag = src.tag };
            map[src] = go;
            if (src.transform is RectTransform) go.transform.BecomeRect();
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            map[src.transform] = go.transform;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(go);
                go.comps.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform) CloneTree(child.gameObject, map).transform.SetParentQuiet(go.transform, false);
            return go;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            // As in Unity, a parent's OnDestroy still finds its children.
            foreach (var c in comps.ToArray()) if (!(c is Transform)) c.Kill();
            foreach (Transform child in transform) child.gameObject.Kill();
            transform.SetParentQuiet(null, true);
            base.Kill();
            transform.destroyed = true;
            roots.Remove(this);
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject?.transform;
        internal void Attach(GameObject go) { gameObject = go; name = go.name; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal override void Kill()
        {
            if (destroyed) return;
            // Destroying a Transform takes its whole GameObject here. Unity refuses to destroy a
            // Transform, logs an error and leaves the object in place.
            if (this is Transform) { gameObject.Kill(); return; }
            if (this is Behaviour b) b.Die();
            base.Kill();
            gameObject.comps.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool on = true, awake, live;
        public bool enabled { get => on; set { if (on == value) return; on = value; Refresh(); } }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
        internal virtual void Refresh() { live = on && gameObject.activeInHierarchy; }
        internal virtual void Die() {}
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int order;

        internal override void Refresh()
        {
            if (destroyed) return;
            bool act = gameObject.activeInHierarchy;
            if (act && !awake)
            {
                awake = true;
                order = GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;
                PlayerLoop.Add(this);
                Call("Awake");
                if (destroyed) return;
            }
            bool now = act && on;
            if (now == live) return;
            live = now;
            Call(now ? "OnEnable" : "OnDisable");
            if (!act) StopAllCoroutines();
        }
        internal override void Die()
        {
            if (live) { live = false; Call("OnDisable"); }
            StopAllCoroutines();
            if (awake) Call("OnDestroy");
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }
        // Calls a message method if the script has one; an exception is logged and the frame goes on.
        internal void Call(string name)
        {
            var m = Method(GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            return PlayerLoop.Begin(this, routine);
        }
        public void StopCoroutine(Coroutine c) { if (c != null) PlayerLoop.Stop(c); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in PlayerLoop.running.ToArray()) if (c.routine == routine && c.owner == this) PlayerLoop.Stop(c); }
        public void StopAllCoroutines() { foreach (var c in PlayerLoop.running.ToArray()) if (c.owner == this) PlayerLoop.Stop(c); }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is made without any messages. Unity's CreateInstance calls the new object's
        /// Awake and OnEnable, which this stub never does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public partial class TextAsset : Object
    {
        public string text { get; internal set; } = "";
    }

    public partial class Transform : Component, IEnumerable
    {
        Transform up_;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Transform parent { get => up_; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.up_ != null) t = t.up_; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Tree(bool activeOnly = false)
        {
            if (activeOnly && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToArray()) foreach (var t in c.Tree(activeOnly)) yield return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.up_) if (t == p) return true; return false; }
        public void SetAsLastSibling() { if (up_ != null) { up_.children.Remove(this); up_.children.Add(this); } }

        // A child by name, or a path of names ("Furniture/9C_Armchair"), inactive ones included.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            SetParentQuiet(p, worldPositionStays);
            gameObject.Refresh();
        }
        internal void SetParentQuiet(Transform p, bool stays)
        {
            if (p == up_) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            if (up_ != null) up_.children.Remove(this); else GameObject.roots.Remove(gameObject);
            up_ = p;
            if (p != null) p.children.Add(this); else GameObject.roots.Add(gameObject);
            if (!stays) return;
            position = pos; rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            ls = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
        }

        // UI objects hold a RectTransform in the place of their Transform.
        internal void BecomeRect()
        {
            var r = new RectTransform { lp = lp, lr = lr, ls = ls, up_ = up_ };
            r.Attach(gameObject);
            if (up_ != null) up_.children[up_.children.IndexOf(this)] = r;
            foreach (var c in children) { c.up_ = r; r.children.Add(c); }
            children.Clear();
            gameObject.SwapTransform(r);
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.Normalized(); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => up_ != null ? up_.localToWorldMatrix.MultiplyPoint3x4(lp) : lp;
            set => lp = up_ != null ? up_.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => up_ != null ? up_.rotation * lr : lr;
            set => lr = (up_ != null ? Quaternion.Inverse(up_.rotation) * value : value).Normalized();
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => up_ != null ? Vector3.Scale(up_.lossyScale, ls) : ls;
        public Matrix4x4 localToWorldMatrix => up_ != null ? up_.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls) : Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Vector3 p, Vector3 worldUp) { if ((p - position).sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(p - position, worldUp); }
        public void Rotate(Vector3 eulers, Space space = Space.Self) => Rotate(Quaternion.Euler(eulers), space);
        void Rotate(Quaternion q, Space space) { if (space == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
    }

    public partial class RectTransform : Transform {}

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// No smoothing here. Unity's smoothDeltaTime is a smoothed deltaTime, while this gives the
        /// last frame's deltaTime itself.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// This equals the loop's unscaled game time. Unity's realtimeSinceStartup counts real
        /// seconds since the player started, whatever the frames do.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int captureFramerate { get; set; }
    }

    public static partial class Debug
    {
        /// <summary>
        /// Fixed at true here. Unity gives true only in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        internal static void Log(object m) => Console.Error.WriteLine(m);
        public static void LogWarning(object m) => Console.Error.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        internal static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public static partial class Application
    {
        internal static bool quit;
        public static void Quit() { quit = true; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// Fixed at true here. Unity's isFocused follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This is the folder of the running program. A standalone Unity player points dataPath at
        /// its Data folder beside the executable.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>
        /// Always English here, whatever the machine's language. Unity reports the operating
        /// system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Only logs the address to standard error. Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 whatever fullScreen says. Unity reports the current screen or
        /// window size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static bool fullScreen { get; set; } = true;
    }

    // The stand-in draws no picture, so there is no screen to capture.
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string path) {}
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    // Reads the Resources folder that ships beside the game: each file there is an asset named after it, of the
    // type asked for. A TextAsset holds the file's text; any other asset is blank.
    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            // Takes the first file of that name with any extension, whatever type was asked for.
            // Unity returns only an asset of the requested type at that path, or null.
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            return file == null ? null : Asset(file, type);
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (T)Asset(f, typeof(T))).ToArray();
        }
        /// <summary>
        /// Does nothing here. Unity frees the asset's memory, and the asset is loaded again on its
        /// next use.
        /// </summary>
        public static void UnloadAsset(Object asset) {}

        static Object Asset(string file, Type type)
        {
            if (loaded.TryGetValue((file, type), out var o)) return o;
            string name = Path.GetFileNameWithoutExtension(file);
            // A TextAsset holds the file's text, but a prefab comes back as a bare GameObject with
            // only a Transform and outside the world, a texture is one pixel and a clip one
            // sample. Unity loads the saved hierarchy with its components, and the image or sound,
            // from the asset.
            o = type == typeof(TextAsset) ? new TextAsset { text = File.ReadAllText(file) }
                : type == typeof(GameObject) ? new GameObject(name, false)
                : type == typeof(Material) ? new Material(Shader.Find(name))
                : type == typeof(Texture2D) ? new Texture2D(1, 1)
                : type == typeof(AudioClip) ? AudioClip.Create(name, 1, 1, 44100, false)
                : (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return loaded[(file, type)] = o;
        }
    }
}
// Only so that the namespace that src/ names in its using directives is there.
namespace UnityEngine.SceneManagement { public static partial class SceneManager {} }
namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Method)] public class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; } public RuntimeInitializeLoadType loadType; }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrderAttribute : Attribute { public DefaultExecutionOrderAttribute(int order) { this.order = order; } public int order; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponentAttribute : Attribute { public RequireComponentAttribute(Type t) { type = t; } public Type type; }
    /// <summary>
    /// The limits are dropped here. Unity's RangeAttribute keeps them as its min and max fields for
    /// the Inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) {} }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute {}
}
