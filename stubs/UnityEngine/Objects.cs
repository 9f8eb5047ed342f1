// Stand-in for Unity's UnityEngine, written for this project: a small plain-C# object model
// (objects, game objects, components, transforms, message dispatch and the frame loop).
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
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId = 0;

        internal bool destroyed;
        int instanceId;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            instanceId = --nextId * 2;
            Live.Add(this);
        }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o && o.instanceId == instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        internal void Reregister()
        {
            instanceId = --nextId * 2;
            destroyed = false;
            Live.Add(this);
        }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            Live.Remove(this);
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            root.isAsset = false;
            root.sceneData = SceneManager.DontDestroyScene;
            GameObject.Sync(root);
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.Reregister();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(srcGo, map);
            foreach (var kv in map.ToList())
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            clone.name = srcGo.name + "(Clone)";
            clone.isAsset = false;
            clone.sceneData = SceneManager.SceneForNewObject();
            var t = clone.transform;
            if (pose.HasValue)
            {
                if (parent != null) t.SetParentRaw(parent);
                t.position = pose.Value.Item1;
                t.rotation = pose.Value.Item2;
            }
            else if (parent != null)
            {
                Vector3 p = t.localPosition; Quaternion r = t.localRotation; Vector3 s = t.localScale;
                t.SetParentRaw(parent);
                if (worldStays) { t.position = p; t.rotation = r; }
            }
            GameObject.Sync(clone);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, noTransform: true);
            go.layer = src.layer; go.tag = src.tag; go.activeSelfRaw = src.activeSelf; go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (var c in src.components)
            {
                Component nc;
                if (c is Transform st)
                {
                    var tr = new Transform(); tr.gameObject = go;
                    tr.localPosition = st.localPosition; tr.localRotation = st.localRotation; tr.localScale = st.localScale;
                    go.transformRef = tr; nc = tr;
                }
                else
                {
                    nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.gameObject = go;
                }
                nc.name = c.name; nc.hideFlags = c.hideFlags;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children.ToList())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentRef = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static readonly HashSet<Type> Skip = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && !Skip.Contains(t); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType == false && false) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).enabledRaw = sb.enabledRaw;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (arr.Rank == 1)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            var vt = v.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var e in (IList)v) list.Add(Remap(e, map));
                return list;
            }
            return v;
        }

        // ---- finding ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        static Object[] FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var o in Live.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null) continue;
                if (!go.InLoadedScene) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                result.Add(o);
            }
            return result.ToArray();
        }
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal bool activeSelfRaw = true;
        internal bool isAsset;
        internal SceneData sceneData;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { sceneData = SceneManager.SceneForNewObject(); }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool noTransform)
        {
            this.name = name;
            if (!noTransform)
            {
                transformRef = new Transform { gameObject = this };
                transformRef.name = name;
                components.Add(transformRef);
            }
        }

        public Transform transform => transformRef;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy => activeSelfRaw && (transformRef.parentRef == null || transformRef.parentRef.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        internal GameObject Root => transformRef.root.gameObject;
        internal SceneData EffectiveScene { get { var r = Root; return r.isAsset ? null : r.sceneData; } }
        internal bool InLoadedScene { get { var s = EffectiveScene; return s != null && s.loaded; } }

        public Scene scene => new Scene(EffectiveScene);

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value) return;
            activeSelfRaw = value;
            Sync(this);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transformRef;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Sync(this, c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object) != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Walk(this, includeInactive).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null && (c as Object) != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = transformRef; t != null; t = t.parentRef)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        static IEnumerable<GameObject> Walk(GameObject g, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) yield break;
            yield return g;
            foreach (var c in g.transformRef.children.ToList())
                foreach (var x in Walk(c.gameObject, includeInactive)) yield return x;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in components.ToList())
                if (c is MonoBehaviour mb) Messages.Call(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null)
        {
            foreach (var g in Walk(this, false)) g.SendMessage(methodName, value);
        }

        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => FindObjectsOfType<GameObject>().Where(g => g.tag == tag).ToArray();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transformRef.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList())
            {
                if (c is Behaviour b && b.enableCalled && c is MonoBehaviour) { b.enableCalled = false; Messages.Call((MonoBehaviour)c, "OnDisable"); }
            }
            foreach (var c in components.ToList())
            {
                if (c is MonoBehaviour mb && mb.awoken) Messages.Call(mb, "OnDestroy");
                c.destroyed = true; Live.Remove(c);
            }
            base.DestroyNow();
            if (transformRef.parentRef != null) transformRef.parentRef.children.Remove(transformRef);
        }

        /// Runs Awake/OnEnable/OnDisable on everything under root whose state changed.
        internal static void Sync(GameObject root, Component only = null)
        {
            if (root.destroyed) return;
            bool live = root.activeInHierarchy && root.EffectiveScene != null;
            var comps = only != null ? new List<Component> { only } : root.components.ToList();
            foreach (var c in comps)
            {
                if (c.destroyed || !(c is MonoBehaviour mb)) continue;
                if (live && !mb.awoken)
                {
                    mb.awoken = true;
                    Messages.Call(mb, "Awake");
                }
                if (mb.destroyed) continue;
                bool shouldEnable = live && mb.enabledRaw && mb.awoken;
                if (shouldEnable && !mb.enableCalled) { mb.enableCalled = true; Messages.Call(mb, "OnEnable"); }
                else if (!shouldEnable && mb.enableCalled) { mb.enableCalled = false; Messages.Call(mb, "OnDisable"); }
            }
            if (only != null) return;
            foreach (var child in root.transformRef.children.ToList()) Sync(child.gameObject);
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject { get => gameObjectRef; internal set => gameObjectRef = value; }
        public Transform transform => gameObjectRef?.transformRef;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
        public void BroadcastMessage(string methodName, object value = null) => gameObject.BroadcastMessage(methodName, value);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enableCalled && this is MonoBehaviour m0) { b.enableCalled = false; Messages.Call(m0, "OnDisable"); }
            if (this is MonoBehaviour mb && mb.awoken) Messages.Call(mb, "OnDestroy");
            base.DestroyNow();
            gameObjectRef?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true;
        internal bool enableCalled;
        public bool enabled
        {
            get => enabledRaw;
            set { if (enabledRaw == value) return; enabledRaw = value; if (gameObject != null) GameObject.Sync(gameObject, this); }
        }
        public bool isActiveAndEnabled => enabledRaw && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        readonly List<(float time, float repeat, string method)> invokes = new List<(float, float, string)>();

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);

        public void Invoke(string methodName, float time) => invokes.Add((Time.time + time, -1f, methodName));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((Time.time + time, repeatRate, methodName));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);

        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var inv = invokes[i];
                if (inv.time > Time.time) continue;
                if (inv.repeat < 0) { invokes.RemoveAt(i); i--; }
                else invokes[i] = (inv.time + Math.Max(inv.repeat, 1e-4f), inv.repeat, inv.method);
                Messages.Call(this, inv.method);
                if (destroyed) return;
            }
        }

        // Coroutines: IEnumerator stepped once per frame after Update; yields of WaitForSeconds wait.
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            coroutines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = Messages.Find(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines.Where(c => c.routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToList()) c.done = true; coroutines.Clear(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine; internal MonoBehaviour owner; internal bool done; internal float waitUntil;
        internal void Step()
        {
            if (done || Time.time < waitUntil) return;
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { done = true; owner.coroutines.Remove(this); EngineLoop.Report(e); return; }
            if (!more) { done = true; owner.coroutines.Remove(this); return; }
            if (routine.Current is WaitForSeconds w) waitUntil = Time.time + w.seconds;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } public RequireComponent(Type t, Type t2) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }

    /// Finds and calls Unity message methods (Awake, Start, Update...) by name, any visibility, up the class chain.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            cache[(type, name)] = m;
            return m;
        }

        internal static void Call(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var ps = m.GetParameters();
                object result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                if (result is IEnumerator e && target is MonoBehaviour mb && (name == "Start")) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException tie) { EngineLoop.Report(tie.InnerException ?? tie); }
            catch (Exception ex) { EngineLoop.Report(ex); }
        }
    }

    /// Not part of Unity: drives one frame of the stand-in engine (Start, Update, coroutines, LateUpdate).
    public static class EngineLoop
    {
        public static void RunFrame(float unscaledDeltaTime)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            Time.deltaTime = unscaledDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += unscaledDeltaTime;
            Time.realtimeSinceStartup += unscaledDeltaTime;
            Time.frameCount++;

            foreach (var mb in Ticking()) if (!mb.started && mb.awoken) { mb.started = true; Messages.Call(mb, "Start"); }
            foreach (var mb in Ticking()) if (mb.started) Messages.Call(mb, "Update");
            foreach (var mb in Ticking()) { mb.RunInvokes(); if (!mb.destroyed) foreach (var c in mb.coroutines.ToList()) c.Step(); }
            foreach (var mb in Ticking()) if (mb.started) Messages.Call(mb, "LateUpdate");
        }

        // A fresh snapshot each phase; each element is rechecked before being called.
        static IEnumerable<MonoBehaviour> Ticking()
        {
            var snapshot = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var mb in snapshot)
            {
                if (mb.destroyed || !mb.enabledRaw) continue;
                var go = mb.gameObject;
                if (go == null || go.destroyed || !go.activeInHierarchy || !go.InLoadedScene) continue;
                yield return mb;
            }
        }

        internal static void Report(Exception e)
        {
            Console.Error.WriteLine(e.ToString());
            Application.RaiseLog(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
        }
    }
}
