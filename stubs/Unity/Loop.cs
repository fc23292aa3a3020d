// Stand-in for Unity's player loop (UnityEngine.Time, Debug) and StandIn.Engine, which runs frames:
// Start, FixedUpdate, Update, Invoke timers, coroutines, LateUpdate, deferred Destroy; and which
// adds, wakes, copies (Instantiate) and destroys objects as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    public static class Time
    {
        static float s_deltaTime;
        /// <summary>
        /// Time.time keeps the frame's time even while FixedUpdate runs in this stub, whereas Unity
        /// returns Time.fixedTime when time is read inside FixedUpdate.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get => inFixedTimeStep ? fixedDeltaTime : s_deltaTime; internal set => s_deltaTime = value; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        /// <summary>
        /// This advances only by the dt passed to each frame, unlike Unity, where
        /// realtimeSinceStartup follows the wall clock whether or not frames run.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Every line logged, for whoever wants to read it back (host, tests).
        public static event Action<string, LogType> Logged;
        static void Write(LogType type, object message)
        {
            string s = message?.ToString() ?? "Null";
            (type == LogType.Log ? System.Console.Out : System.Console.Error).WriteLine("[Unity " + type + "] " + s);
            Logged?.Invoke(s, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored in this stub; Unity uses it to highlight that object when
        /// the message is selected in the Editor console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, message ?? "Assertion failed"); }
    }
}

namespace StandIn
{
    public static class Engine
    {
        /// Raised at the start of each frame, after Time has advanced, and at its very end.
        public static event Action FrameStarted, FrameEnded;
        /// Exceptions thrown by Unity messages, coroutines and invokes (logged and swallowed, as Unity does).
        public static readonly List<Exception> Errors = new List<Exception>();

        [ThreadStatic] internal static GameObject s_making;
        static int s_nextId;
        static readonly List<Object> s_objects = new List<Object>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<(Object obj, float at)> s_doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, bool), MethodInfo> s_methods = new Dictionary<(Type, string, bool), MethodInfo>();

        sealed class Invocation
        {
            public MonoBehaviour m_owner; public string m_method; public float m_at, m_rate;
        }

        /// Every live object (game objects, components, assets), oldest first.
        public static IEnumerable<Object> Objects { get { s_objects.RemoveAll(o => o.m_destroyed); return s_objects.ToArray(); } }

        /// Runs one frame of dt seconds (scaled by Time.timeScale for game time).
        public static void Frame(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            // Nothing caps deltaTime here, so a dt of 1 s with the default step of 0.02 gives 50
            // FixedUpdate calls in one frame; Unity would first clamp deltaTime to
            // Time.maximumDeltaTime, which is a third of a second by default.
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartupAsDouble += dt;
            Time.time += Time.deltaTime;
            FrameStarted?.Invoke();

            s_behaviours.RemoveAll(b => b.m_destroyed);
            foreach (var b in s_behaviours.ToArray())
                if (b.m_live && !b.m_started && !b.m_destroyed)
                {
                    b.m_started = true;
                    if (Call(b, "Start", null) is IEnumerator e) StartCoroutine(b, e);
                }
            Time.inFixedTimeStep = true;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Step();
            }
            Time.inFixedTimeStep = false;
            Each("Update");
            foreach (var inv in s_invokes.ToArray())
            {
                if (inv.m_owner.m_destroyed) { s_invokes.Remove(inv); continue; }
                if (Time.time + 1e-5f < inv.m_at || !s_invokes.Contains(inv)) continue;
                if (inv.m_rate > 0) inv.m_at += inv.m_rate; else s_invokes.Remove(inv);
                if (!Message(inv.m_owner, inv.m_method, null)) Debug.LogError("Trying to Invoke method: " + inv.m_owner.GetType().Name + "." + inv.m_method + " couldn't be called.");
            }
            Resume(false);
            Each("LateUpdate");
            Resume(true);
            foreach (var d in s_doomed.ToArray())
                if (d.at <= Time.time + 1e-5f) { s_doomed.RemoveAll(x => ReferenceEquals(x.obj, d.obj) && x.at == d.at); DestroyNow(d.obj); }
            FrameEnded?.Invoke();
        }

        /// Runs n frames of dt seconds each.
        public static void Frames(int n, float dt = 0.02f) { for (int i = 0; i < n; i++) Frame(dt); }

        /// Forgets every object, timer and coroutine (they then compare equal to null) and sets Time back to 0.
        public static void Reset()
        {
            foreach (var o in s_objects) o.m_destroyed = true;
            s_objects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_invokes.Clear(); s_doomed.Clear(); Errors.Clear();
            Time.frameCount = 0; Time.time = Time.unscaledTime = Time.fixedTime = 0; Time.deltaTime = Time.unscaledDeltaTime = 0;
            Time.realtimeSinceStartupAsDouble = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            UnityEngine.Random.InitState(0);
        }

        static void Each(string message)
        {
            foreach (var b in s_behaviours.ToArray())
                if (b.m_live && b.m_started && !b.m_destroyed) Message(b, message, null);
        }

        internal static void Track(Object o) { o.m_instanceId = ++s_nextId; s_objects.Add(o); }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var o in Objects)
            {
                if (!type.IsInstanceOfType(o)) continue;
                var go = o as GameObject ?? (o as Component)?.m_gameObject;
                if (go == null || includeInactive || go.activeInHierarchy) yield return o;
            }
        }

        // ---------------------------------------------------------------- messages

        // Messages take no argument; one sent with a value may also take one.
        static MethodInfo Method(Type type, string name, bool withArg)
        {
            if (s_methods.TryGetValue((type, name, withArg), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= (withArg ? 1 : 0) && !x.ContainsGenericParameters)
                    .OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            return s_methods[(type, name, withArg)] = m;
        }

        /// Calls a Unity message (any visibility, inherited); returns its result. Exceptions are logged.
        internal static object Call(object target, string name, object arg)
        {
            var m = Method(target.GetType(), name, arg != null);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Report(e.InnerException); return null; }
        }
        internal static bool Message(object target, string name, object arg)
        {
            if (Method(target.GetType(), name, arg != null) == null) return false;
            Call(target, name, arg); return true;
        }
        internal static void Send(GameObject go, string name)
        {
            foreach (var c in go.m_components.ToArray()) if (!c.m_destroyed && c.m_awake) Message(c, name, null);
        }
        static void Report(Exception e) { Errors.Add(e); Debug.LogException(e); }

        // ---------------------------------------------------------------- life cycle

        internal static Component Make(Type type, GameObject go)
        {
            var prev = s_making; s_making = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = go;
                if (c is MonoBehaviour mb) s_behaviours.Add(mb);
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { s_making = prev; }
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go == null) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type); return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && t != type && go.GetComponent(t) == null) AddComponent(go, t);
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(go.m_transform) ? go.m_transform : NewTransform(go, type);
            var c = Make(type, go);
            go.m_components.Add(c);
            if (go.activeInHierarchy) Wake(c);
            return c;
        }

        // A Transform of another kind (RectTransform) takes the old one's place, parent and children.
        static Transform NewTransform(GameObject go, Type type)
        {
            var old = go.m_transform; var t = (Transform)Make(type, go);
            t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (var ch in t.m_children) ch.m_parent = t;
            go.m_components[go.m_components.IndexOf(old)] = t; go.m_transform = t;
            old.m_destroyed = true;
            return t;
        }

        static void Wake(Component c)
        {
            if (c.m_destroyed || !c.m_gameObject.activeInHierarchy) return;
            if (!c.m_awake) { c.m_awake = true; Message(c, "Awake", null); }
            if (c is Behaviour b && b.m_enabled && !b.m_live && !b.m_destroyed && b.m_gameObject.activeInHierarchy)
            {
                b.m_live = true; Message(b, "OnEnable", null);
            }
        }

        static void Sleep(Component c)
        {
            if (!c.m_live) return;
            c.m_live = false;
            Message(c, "OnDisable", null);
        }

        internal static void Activation(GameObject go, bool on)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (on) Wake(c);
                else
                {
                    Sleep(c);
                    if (c is MonoBehaviour mb) StopCoroutines(mb, x => true);
                }
            }
            foreach (var ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf) Activation(ch.m_gameObject, on);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_enabled) Wake(b);
            else Sleep(b);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t <= 0 && s_doomed.Any(d => ReferenceEquals(d.obj, obj))) return;
            s_doomed.Add((obj, Time.time + Math.Max(0, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Activation(go, false);
                    Doom(go);
                    go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                    Gone(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); break;
                case Component c:
                    var need = c.m_gameObject.m_components.FirstOrDefault(o => o != c && !o.m_destroyed && o.GetType()
                        .GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>()
                        .Any(r => new[] { r.m_Type0, r.m_Type1, r.m_Type2 }.Any(x => x != null && x.IsInstanceOfType(c))));
                    if (need != null) { Debug.LogError("Can't remove " + c.GetType().Name + " because " + need.GetType().Name + " depends on it"); return; }
                    Sleep(c);
                    if (c.m_awake) Message(c, "OnDestroy", null);
                    c.m_gameObject.m_components.Remove(c);
                    Forget(c);
                    break;
                default:
                    if (obj is ScriptableObject) { Message(obj, "OnDisable", null); Message(obj, "OnDestroy", null); }
                    obj.m_destroyed = true;
                    break;
            }
        }

        // OnDestroy for a game object's parts, then for those of its children.
        static void Doom(GameObject go)
        {
            foreach (var c in go.m_components.ToArray()) if (c.m_awake && !c.m_destroyed) Message(c, "OnDestroy", null);
            foreach (var ch in go.m_transform.m_children.ToArray()) Doom(ch.m_gameObject);
        }

        static void Gone(GameObject go)
        {
            foreach (var ch in go.m_transform.m_children.ToArray()) Gone(ch.m_gameObject);
            foreach (var c in go.m_components) Forget(c);
            go.m_destroyed = true;
        }

        static void Forget(Component c)
        {
            c.m_destroyed = true; c.m_live = false;
            if (c is MonoBehaviour mb) { StopCoroutines(mb, x => true); CancelInvoke(mb, null); }
        }

        // ---------------------------------------------------------------- Instantiate

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.m_gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (src == null)
            {
                var copy = (Object)CopyPlain(original, map, true);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Message(copy, "Awake", null); Message(copy, "OnEnable", null); }
                return copy;
            }
            var root = Tree(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) Fill(from, (Component)pair.Value, map);
            root.name = src.name + "(Clone)";
            var rt = root.m_transform; var st = src.m_transform;
            if (parent != null) { rt.m_parent = parent; parent.m_children.Add(rt); }
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            if (root.activeInHierarchy) Activation(root, true);
            return (Object)map[original];
        }

        static GameObject Tree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component n;
                if (c is Transform) n = c.GetType() == typeof(Transform) ? go.m_transform : NewTransform(go, c.GetType());
                else { n = Make(c.GetType(), go); go.m_components.Add(n); }
                map[c] = n;
            }
            var st = src.m_transform; var t = go.m_transform;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            foreach (var ch in st.m_children)
            {
                if (ch.m_destroyed) continue;
                var cg = Tree(ch.m_gameObject, map);
                cg.m_transform.m_parent = t; t.m_children.Add(cg.m_transform);
            }
            return go;
        }

        // Engine base classes whose own fields are not copied field by field.
        static readonly Type[] s_bases = { typeof(Object), typeof(Component), typeof(Transform), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        static void Fill(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).m_enabled = b.m_enabled;
            to.hideFlags = from.hideFlags;
            for (var t = from.GetType(); t != null && !s_bases.Contains(t); t = t.BaseType) CopyFields(t, from, to, map);
        }

        // What Unity serializes: public or [SerializeField] fields, not static, readonly or [NonSerialized];
        // the engine's own stand-ins (UnityEngine, TMPro) keep their private data too.
        static void CopyFields(Type t, object from, object to, Dictionary<object, object> map)
        {
            bool engine = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro")) && t.Assembly == typeof(Engine).Assembly;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || engine || f.IsDefined(typeof(SerializeField), false))) continue;
                var v = Copy(f.GetValue(from), map, engine, out bool ok);
                if (ok) f.SetValue(to, v);
            }
        }

        static object Copy(object v, Dictionary<object, object> map, bool engine, out bool ok)
        {
            ok = true;
            if (v == null || v is string || v.GetType().IsValueType) return v;
            // Through this map, a plain [Serializable] object shared by two fields stays shared in
            // the clone, and cycles are kept. Unity instead inlines such objects, so its clone
            // holds separate copies.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object o) return o;
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length); map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, engine, out _), i);
                return n;
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(type); map[v] = l;
                foreach (var e in (IList)v) { var x = Copy(e, map, engine, out bool keep); if (keep) l.Add(x); }
                return l;
            }
            if (engine && v is IDictionary dict)
            {
                var d = (IDictionary)Activator.CreateInstance(type); map[v] = d;
                foreach (DictionaryEntry e in dict) d[e.Key] = Copy(e.Value, map, engine, out _);
                return d;
            }
            bool game = type.Assembly == typeof(Engine).Assembly && (type.Namespace == null || type.Namespace.StartsWith("UnityEngine"));
            if (v is Delegate || v is IEnumerable || !(type.IsDefined(typeof(SerializableAttribute), false) || game)) { ok = false; return null; }
            return CopyPlain(v, map, false);
        }

        // A field-by-field copy of a plain serializable object or an asset.
        static object CopyPlain(object v, Dictionary<object, object> map, bool asset)
        {
            var type = v.GetType();
            var n = asset ? RuntimeHelpers.GetUninitializedObject(type) : (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type));
            map[v] = n;
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) CopyFields(t, v, n, map);
            if (n is Object o) { o.hideFlags = ((Object)v).hideFlags; Track(o); }
            return n;
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner == null || !owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner, m_root = routine, m_method = routine.GetType().Name.Split('>')[0].TrimStart('<') };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in s_coroutines.ToArray())
                if (co.m_owner == (object)owner && which(co)) { co.m_done = true; s_coroutines.Remove(co); }
        }

        // Runs a coroutine on to its next wait.
        static void Step(Coroutine co)
        {
            co.m_wait = null;
            while (!co.m_done)
            {
                var top = co.m_stack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); co.m_done = true; s_coroutines.Remove(co); return; }
                if (co.m_done) return;
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { co.m_done = true; s_coroutines.Remove(co); }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y is WaitForSeconds w ? Time.time + w.m_Seconds : y;
                co.m_frame = Time.frameCount;
                return;
            }
        }

        static void Resume(bool endOfFrame)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed) { co.m_done = true; s_coroutines.Remove(co); continue; }
                // WaitForFixedUpdate has no case of its own, so it resumes after the next frame's
                // Update, like yield null. Unity resumes it after the next FixedUpdate instead.
                bool ready = co.m_wait switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    float until => !endOfFrame && Time.time + 1e-5f >= until && co.m_frame < Time.frameCount,
                    Coroutine other => !endOfFrame && other.m_done,
                    _ => !endOfFrame && co.m_frame < Time.frameCount,
                };
                if (ready) Step(co);
            }
        }

        // ---------------------------------------------------------------- Invoke

        internal static void Invoke(MonoBehaviour owner, string method, float time, float rate) =>
            s_invokes.Add(new Invocation { m_owner = owner, m_method = method, m_at = Time.time + Math.Max(0, time), m_rate = rate });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(i => i.m_owner == (object)owner && (method == null || i.m_method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_invokes.Any(i => i.m_owner == (object)owner && (method == null || i.m_method == method));
    }
}
