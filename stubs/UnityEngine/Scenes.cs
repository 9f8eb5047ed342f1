// Stand-in for Unity's UnityEngine (SceneManagement), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public class UnityEvent
    {
        event UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void RemoveListener(UnityAction call) => calls -= call;
        public void RemoveAllListeners() => calls = null;
        public void Invoke() => calls?.Invoke();
    }
    public class UnityEvent<T0>
    {
        event UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void RemoveListener(UnityAction<T0> call) => calls -= call;
        public void RemoveAllListeners() => calls = null;
        public void Invoke(T0 a) => calls?.Invoke(a);
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string name; internal int buildIndex; internal bool loaded; internal int handle;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData d) { data = d; }
        public string name { get => data?.name; set { if (data != null) data.name = value; } }
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.loaded;
        public int handle => data?.handle ?? 0;
        public string path => data == null ? "" : "Assets/Scenes/" + data.name + ".unity";
        public bool IsValid() => data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.isAsset && g.sceneData == d && d != null).ToArray();
        }
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> builds = new List<(string, Action)>();
        static readonly List<SceneData> loadedScenes = new List<SceneData>();
        static SceneData active, loading, ddol;
        static int nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// Not part of Unity: registers a build scene at the next build index; build creates its objects.
        public static void AddBuildScene(string name, Action build) => builds.Add((name, build));

        public static int sceneCountInBuildSettings => builds.Count;
        public static int sceneCount => loadedScenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(loadedScenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(loadedScenes.FirstOrDefault(s => s.name == name));
        public static Scene GetSceneByBuildIndex(int index) => new Scene(loadedScenes.FirstOrDefault(s => s.buildIndex == index));

        internal static SceneData DontDestroyScene => ddol ??= new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true, handle = nextHandle++ };

        static SceneData Active
        {
            get
            {
                if (active == null)
                {
                    active = new SceneData { name = "Untitled", buildIndex = -1, loaded = true, handle = nextHandle++ };
                    loadedScenes.Add(active);
                }
                return active;
            }
        }

        internal static SceneData SceneForNewObject() => loading ?? Active;

        public static Scene GetActiveScene() => new Scene(Active);
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scene.data.loaded) return false;
            var old = active; active = scene.data;
            activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            int i = builds.FindIndex(b => b.name == sceneName || System.IO.Path.GetFileNameWithoutExtension(b.name) == sceneName);
            if (i < 0) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings."); return; }
            LoadScene(i, mode);
        }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= builds.Count) { Debug.LogError("Cannot load scene: Invalid scene build index " + sceneBuildIndex); return; }
            if (mode == LoadSceneMode.Single)
            {
                var old = loadedScenes.ToList();
                foreach (var go in Object.Live.OfType<GameObject>().ToArray())
                {
                    if (go.destroyed || go.transform.parent != null || go.isAsset) continue;
                    if (go.sceneData != null && old.Contains(go.sceneData)) Object.Destroy(go);
                }
                foreach (var s in old) { s.loaded = false; loadedScenes.Remove(s); sceneUnloaded?.Invoke(new Scene(s)); }
                active = null;
            }
            var data = new SceneData { name = builds[sceneBuildIndex].name, buildIndex = sceneBuildIndex, loaded = true, handle = nextHandle++ };
            loadedScenes.Add(data);
            var prevActive = active;
            if (mode == LoadSceneMode.Single) { active = data; activeSceneChanged?.Invoke(new Scene(prevActive), new Scene(data)); }
            var prevLoading = loading;
            loading = data;
            try { builds[sceneBuildIndex].build?.Invoke(); }
            catch (Exception e) { EngineLoop.Report(e); }
            finally { loading = prevLoading; }
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneBuildIndex, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = scene.data;
            if (d != null && d.loaded)
            {
                foreach (var go in scene.GetRootGameObjects()) Object.Destroy(go);
                d.loaded = false; loadedScenes.Remove(d);
                if (active == d) active = loadedScenes.FirstOrDefault();
                sceneUnloaded?.Invoke(scene);
            }
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }
}
