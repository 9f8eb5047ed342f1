// Stand-in for UnityEngine's object model, written for this project: objects with Unity's
// fake-null, game objects and components, the message calls (Awake, Start, Update, LateUpdate,
// OnDestroy) and the frame loop that the host drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        int id;
        internal bool destroyed;
        string ownName = "";

        public Object() { Enlist(); }

        /// <summary>Gives a new or cloned object its own id and adds it to the live objects.</summary>
        internal void Enlist() { id = ++nextId; Live.Add(this); }

        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o && ReferenceEquals(o, this);

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.Root.sceneData = SceneManager.Kept;
        }

        /// <summary>Clones a game object (or a component's game object) with its children and
        /// the fields of its components; references inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(go, null, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            GameObject.Wake(copy);
            return (T)map[original];
        }

        static GameObject Copy(GameObject go, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(go.name) { layer = go.layer, tag = go.tag, activeSelf = go.activeSelf };
            map[go] = copy;
            map[go.transform] = copy.transform;
            copy.transform.localPosition = go.transform.localPosition;
            copy.transform.localRotation = go.transform.localRotation;
            copy.transform.localScale = go.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in go.components.Where(c => !(c is Transform)))
            {
                var componentCopy = (Component)c.MemberwiseClone();
                componentCopy.Enlist();
                componentCopy.AttachTo(copy);
                map[c] = componentCopy;
            }
            foreach (var child in go.transform.children.ToArray()) Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Live, active objects in loaded scenes.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.Running ?? false).ToArray();
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;

        public GameObject(string name)
        {
            this.name = name;
            sceneData = SceneManager.Current;
            transform = new Transform();
            transform.AttachTo(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(Root.sceneData);

        internal GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;
        internal bool Running => !destroyed && activeInHierarchy && Root.sceneData != null && Root.sceneData.loaded;

        public void SetActive(bool value) { activeSelf = value; if (value) Wake(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is RectTransform rt)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                rt.localScale = transform.localScale;
                rt.SetParent(transform.parent, false);
                foreach (var child in transform.children.ToArray()) child.SetParent(rt, false);
                components.Remove(transform);
                Live.Remove(transform);
                transform = rt;
            }
            c.AttachTo(this);
            if (c is MonoBehaviour mb) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !(c as Object).destroyed);

        /// <summary>Runs Awake on the components of an active hierarchy that have not had it.</summary>
        internal static void Wake(GameObject go)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray()) mb.Wake();
            foreach (var child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;

        internal void AttachTo(GameObject owner)
        {
            gameObject = owner;
            if (this is MonoBehaviour mb) mb.awoken = mb.started = false;
            owner.components.Add(this);
        }

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour mb && mb.awoken) Messages.Call(mb, "OnDestroy");
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Wake()
        {
            // Assets (in no scene) never wake; objects of a scene being built wake once it is in place.
            var scene = gameObject.Root.sceneData;
            if (awoken || destroyed || !gameObject.activeInHierarchy || scene == null || SceneManager.Building(scene)) return;
            awoken = true;
            Messages.Call(this, "Awake");
        }
    }

    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(MonoBehaviour target, string name)
        {
            var key = (target.GetType(), name);
            if (!found.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    /// <summary>Not part of Unity: the player loop that the host drives, one call a frame.</summary>
    public static class EngineLoop
    {
        public static void RunFrame(float unscaledDeltaTime)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            Time.deltaTime = unscaledDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (var mb in Running()) if (!mb.started) { mb.started = true; Messages.Call(mb, "Start"); }
            foreach (var mb in Running()) if (mb.started) Messages.Call(mb, "Update");
            foreach (var mb in Running()) if (mb.started) Messages.Call(mb, "FixedUpdate");
            foreach (var mb in Running()) if (mb.started) Messages.Call(mb, "LateUpdate");
        }

        static IEnumerable<MonoBehaviour> Running() =>
            Object.Live.OfType<MonoBehaviour>().ToArray().Where(mb => !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject.Running);
    }
}
