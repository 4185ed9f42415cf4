// Stand-in for UnityEngine's object model (objects, GameObjects, components, transforms, scenes, lifecycle, events): plain .NET code that lets the toolkit run without the engine.
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>
    /// RequireComponent here takes one type, and AddComponent reads only m_Type0. Unity's attribute
    /// also has constructors for two and three required types (m_Type1, m_Type2).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent(Type type) : Attribute { public Type m_Type0 = type; }

    public class Object : Il2CppSystem.Object
    {
        static int nextId;
        static readonly SortedDictionary<int, Object> live = new();
        [NonSerialized] readonly int id;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        [NonSerialized] HideFlags flags;

        public Object() { id = Interlocked.Increment(ref nextId); lock (live) live[id] = this; }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get => flags; set => flags = value; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        // Every live object in creation order: scene objects, inactive ones and assets alike.
        internal static Object[] All() { lock (live) return live.Values.ToArray(); }
        internal void MarkDestroyed() { destroyed = true; lock (live) live.Remove(id); }

        public static bool operator ==(Object? a, Object? b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : !(b is null || b.destroyed) && ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false);
        public static void Destroy(Object obj) { if (obj != null) StandIn.Game.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            SceneData.Move(go.transform.root.gameObject, SceneData.DontDestroy);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This stub only constructs the instance, allowing non-public constructors, and calls no
        /// messages. Unity's CreateInstance also calls Awake and OnEnable on the new
        /// ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true)!;
    }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new();
        [NonSerialized] internal Transform tr;
        [NonSerialized] internal SceneData? sd; // the scene of a root object; children follow their root
        [NonSerialized] internal bool self = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, SceneData.active, true) { }
        public GameObject(string name, params Il2CppSystem.Type[] components) : this(name, components.Select(t => t.Net).ToArray()) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)), SceneData.active, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect, SceneData? scene, bool attach)
        {
            this.name = name;
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            comps.Add(tr);
            sd = scene;
            if (attach) tr.Siblings.Add(tr);
        }

        public Transform transform => tr;
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (tr.parentT == null || tr.parentT.go.activeInHierarchy);
        public Scene scene => new(tr.root.go.sd);
        // Awake/Update run only for objects active in a loaded scene, never for assets.
        internal bool Live => !destroyed && activeInHierarchy && tr.root.go.sd is { loaded: true };
        public void SetActive(bool value) { if (self != value) { self = value; Lifecycle.Sync(this); } }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("The object has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && tr is not RectTransform) ReplaceTransform();
                return tr;
            }
            if (typeof(MonoBehaviour).IsAssignableFrom(type) && !Il2CppInterop.Runtime.Injection.ClassInjector.Known(type))
                throw new NotSupportedException($"Type {type.FullName} is not registered in Il2Cpp; call ClassInjector.RegisterTypeInIl2Cpp first.");
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (comps.All(c => !need.m_Type0.IsInstanceOfType(c))) AddComponent(need.m_Type0);
            // A type registered with ClassInjector is created through its IntPtr constructor, as Il2CppInterop does.
            var component = (Component)(Il2CppInterop.Runtime.Injection.ClassInjector.Registered(type)
                ? Activator.CreateInstance(type, IntPtr.Zero) : Activator.CreateInstance(type))!;
            component.go = this;
            comps.Add(component);
            Lifecycle.SyncOne(component, Live);
            return component;
        }

        void ReplaceTransform()
        {
            var old = tr;
            var rt = new RectTransform { go = this, parentT = old.parentT, localRotation = old.localRotation, localScale = old.localScale };
            var siblings = old.Siblings;
            siblings[siblings.IndexOf(old)] = rt;
            rt.kids.AddRange(old.kids);
            foreach (var k in rt.kids) k.parentT = rt;
            comps[0] = tr = rt;
            rt.localPosition = old.localPosition;
            old.MarkDestroyed();
        }

        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var k in tr.kids.ToArray())
                foreach (var g in k.go.Walk(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = tr; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) yield return t.go;
        }

        public T GetComponent<T>() where T : class => comps.OfType<T>().FirstOrDefault()!;
        public T[] GetComponents<T>() where T : class => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            Walk(includeInactive).SelectMany(g => g.comps.OfType<T>()).FirstOrDefault()!;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            Walk(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class =>
            Ancestors(includeInactive).SelectMany(g => g.comps.OfType<T>()).FirstOrDefault()!;
        public T[] GetComponentsInParent<T>(bool includeInactive = false) where T : class =>
            Ancestors(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();

    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, enabledCalled, started;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) where T : class => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (go != null) Lifecycle.SyncOne(this, go.Live); }
        }
        public bool isActiveAndEnabled => on && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is ignored, so the IntPtr.Zero that AddComponent passes has no effect. In
        /// Il2CppInterop this constructor binds the managed object to an existing native Il2Cpp
        /// object.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform? parentT;
        [NonSerialized] internal readonly List<Transform> kids = new();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;
        internal Transform() { }

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent { get => parentT!; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        internal List<Transform> Siblings => parentT?.kids ?? SceneData.RootsOf(root.go.sd);
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index) { var s = Siblings; s.Remove(this); s.Insert(Math.Clamp(index, 0, s.Count), this); }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parentT) if (t == parent) return true; return false; }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, lr, ls); return parentT == null ? m : parentT.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.World) rotation = q * rotation; else lr = lr * q;
        }
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            if (parent != null && parent.IsChildOf(this)) throw new InvalidOperationException("A transform can't be parented to its own child.");
            var scene = root.go.sd;
            Vector3 wp = position, ws = lossyScale;
            var wr = rotation;
            Siblings.Remove(this);
            parentT = parent;
            if (parent == null) { go.sd = scene; SceneData.RootsOf(scene).Add(this); }
            else { go.sd = null; parent.kids.Add(this); }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                ls = new(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            Lifecycle.Sync(go);
        }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.All().Where(type.Net.IsInstanceOfType).ToArray());
    }

    public static class Time
    {
        /// <summary>
        /// Each Advance moves unscaledTime on by this fixed 1/30 s and time by 1/30 s times
        /// timeScale, so a timeScale of 0.5 gives 1/60 s per frame. Unity's clocks instead follow
        /// the real duration of each frame.
        /// </summary>
        internal const float Step = 1f / 30;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float scale = 1;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0, value); }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance() { unscaledTime += Step; time += Step * scale; frameCount++; }
    }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920×1080 unless Set changes them. Unity reports the actual window or
        /// display size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        internal static void Set(int w, int h) { width = w; height = h; }
    }

    public static class Application
    {
        /// <summary>
        /// This is always true here. In Unity it follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public static class Debug
    {
        /// <summary>
        /// Only LogError and LogException exist, and both write to this BepInEx log source rather
        /// than to Unity's console and player log.
        /// </summary>
        static readonly BepInEx.Logging.ManualLogSource log = new("Unity Log");
        public static void LogError(object message) => log.LogError(message);
        public static void LogException(Exception exception) => log.LogError(exception);
    }

    // The scene bookkeeping behind the Scene handle: loaded scenes, the active one and their root lists.
    internal sealed class SceneData
    {
        static int nextHandle;
        internal static readonly List<SceneData> scenes = new(); // loaded scenes, DontDestroyOnLoad excluded
        internal static SceneData? active;
        static SceneData? ddol;
        static readonly List<Transform> orphans = new(); // roots that are in no scene (assets, templates)
        internal readonly string name;
        internal readonly int handle = Interlocked.Increment(ref nextHandle);
        internal bool loaded = true;
        internal readonly List<Transform> roots = new();
        internal SceneData(string name) { this.name = name; }
        internal static SceneData DontDestroy => ddol ??= new SceneData("DontDestroyOnLoad");
        internal static void Reset() { scenes.Clear(); active = ddol = null; orphans.Clear(); }
        internal static List<Transform> RootsOf(SceneData? scene) => scene?.roots ?? orphans;
        internal static void Move(GameObject root, SceneData? to)
        {
            if (root.tr.parentT != null) throw new ArgumentException("Only root GameObjects can be moved between scenes.");
            root.tr.Siblings.Remove(root.tr);
            root.sd = to;
            RootsOf(to).Add(root.tr);
            Lifecycle.Sync(root);
        }
    }

    // Unity messages (found by name, any visibility) and the Awake/OnEnable/OnDisable/OnDestroy bookkeeping.
    internal static class Lifecycle
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo?> messages = new();

        internal static MethodInfo? Find(Type type, string name) => messages.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(Component); t = t.BaseType)
                if (t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null) is { } m) return m;
            return null;
        });

        internal static void Call(Component c, string message)
        {
            if (Find(c.GetType(), message) is not { } m) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void SyncOne(Component c, bool live)
        {
            if (c.destroyed) return;
            if (live && !c.awoken) { c.awoken = true; Call(c, "Awake"); if (c.destroyed) return; live = c.go.Live; }
            var on = live && c.awoken && (c is not Behaviour b || b.enabled);
            if (on && !c.enabledCalled) { c.enabledCalled = true; Call(c, "OnEnable"); }
            else if (!on && c.enabledCalled) { c.enabledCalled = false; Call(c, "OnDisable"); }
        }

        internal static void Sync(GameObject root)
        {
            foreach (var g in root.Walk(true).ToList())
                foreach (var c in g.comps.ToArray()) SyncOne(c, g.Live);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject g:
                    var all = g.Walk(true).ToList();
                    foreach (var x in all)
                        foreach (var c in x.comps.ToArray())
                            if (c.enabledCalled) { c.enabledCalled = false; Call(c, "OnDisable"); }
                    foreach (var x in all)
                        foreach (var c in x.comps.ToArray()) { if (c.awoken && !c.destroyed) Call(c, "OnDestroy"); c.MarkDestroyed(); }
                    if (!g.destroyed) g.tr.Siblings.Remove(g.tr);
                    foreach (var x in all) x.MarkDestroyed();
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c.enabledCalled) { c.enabledCalled = false; Call(c, "OnDisable"); }
                    if (c.awoken) Call(c, "OnDestroy");
                    c.go.comps.Remove(c);
                    c.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }
    }

    // Instantiate: clones a hierarchy with its components; references into the hierarchy go to the clones.
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform? parent, bool worldStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is not (GameObject or Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true)!;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var root = Build(source, map);
            foreach (var (from, to) in map) if (from is Component) CopyFields(from, to, map);
            root.name = source.name + "(Clone)";
            if (parent != null) { root.tr.parentT = parent; parent.kids.Add(root.tr); }
            else { root.sd = SceneData.active; SceneData.RootsOf(root.sd).Add(root.tr); }
            if (worldStays) { root.tr.position = source.tr.position; root.tr.rotation = source.tr.rotation; }
            Lifecycle.Sync(root);
            return (T)map[original];
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name, source.tr is RectTransform, null, false)
                { self = source.self, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            map[source] = g;
            foreach (var c in source.comps)
            {
                if (c is Transform) { map[c] = g.tr; continue; }
                var k = (Component)Activator.CreateInstance(c.GetType(), true)!;
                k.go = g;
                g.comps.Add(k);
                map[c] = k;
            }
            foreach (var child in source.tr.kids)
            {
                var cg = Build(child.go, map);
                cg.tr.parentT = g.tr;
                g.tr.kids.Add(cg.tr);
            }
            return g;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(to, Map(f.GetValue(from), map));
        }

        static object? Map(object? value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
                case UnityEventBase e: return Activator.CreateInstance(e.GetType()); // runtime listeners are not copied
                case string or Delegate: return value;
                case Array a:
                    var copy = (Array)a.Clone();
                    for (var i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i), map), i);
                    return copy;
                case StandIn.IRemap r: return r.Remap(x => Map(x, map));
                case IList list when value.GetType() is { IsGenericType: true } lt && lt.GetGenericTypeDefinition() == typeof(List<>):
                    var fresh = (IList)Activator.CreateInstance(lt)!;
                    foreach (var x in list) fresh.Add(Map(x, map));
                    return fresh;
            }
            var type = value.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Namespace != "UnityEngine" && type.Namespace?.StartsWith("System") != true)
                CopyFields(value, value, map); // a boxed struct: remap the references it holds
            return value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData? d;
        internal Scene(SceneData? data) { d = data; }
        public bool IsValid() => d != null;
        public bool isLoaded => d?.loaded == true;
        public string name => d?.name!;
        public int handle => d?.handle ?? 0;
        public GameObject[] GetRootGameObjects() => d == null ? Array.Empty<GameObject>() : d.roots.Select(t => t.gameObject).ToArray();
        public bool Equals(Scene other) => ReferenceEquals(d, other.d);
        public override bool Equals(object? o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new(SceneData.active);
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.d is not { loaded: true } || !SceneData.scenes.Contains(scene.d)) return false;
            SceneData.active = scene.d;
            return true;
        }
        public static int sceneCount => SceneData.scenes.Count;
        public static Scene GetSceneAt(int index) => new(SceneData.scenes[index]);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (scene.d is not { loaded: true }) throw new ArgumentException("The scene is not valid or not loaded.");
            SceneData.Move(go, scene.d);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        /// <summary>
        /// This stub keeps only runtime listeners. Unity's UnityEvent also holds persistent
        /// (serialized) calls, which Invoke runs and RemoveAllListeners leaves in place.
        /// </summary>
        internal readonly List<Delegate> calls = new();
        public void RemoveAllListeners() => calls.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}
