// Stand-in for UnityEngine.SceneManagement, written for this project: build scenes that the
// host registers by name, loaded by index or name, with sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string name; internal int buildIndex; internal bool loaded = true;
    }

    public struct Scene
    {
        readonly SceneData data;
        internal Scene(SceneData d) { data = d; }
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool IsValid() => data != null;
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> builds = new List<(string, Action)>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active, building;
        internal static readonly SceneData Kept = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1 };

        /// <summary>The scene that new game objects join: the one being built, else the active one.</summary>
        internal static SceneData Current => building ?? active;
        internal static bool Building(SceneData scene) => scene == building;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Not part of Unity: adds a build scene at the next index; build creates its objects.</summary>
        public static void AddBuildScene(string name, Action build) => builds.Add((name, build));

        public static int sceneCountInBuildSettings => builds.Count;
        public static Scene GetActiveScene() => new Scene(active);

        /// <summary>
        /// An unknown name throws here, unlike Unity, which logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            int i = builds.FindIndex(b => b.name == sceneName);
            if (i < 0) throw new ArgumentException($"Scene '{sceneName}' is not in the build settings");
            LoadScene(i, mode);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            var (name, build) = builds[sceneBuildIndex];
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Object.Live.OfType<GameObject>().ToArray())
                    if (go.transform.parent == null && loaded.Contains(go.sceneData)) Object.Destroy(go);
                foreach (var s in loaded) s.loaded = false;
                loaded.Clear();
            }
            var data = new SceneData { name = name, buildIndex = sceneBuildIndex };
            loaded.Add(data);
            if (mode == LoadSceneMode.Single || active == null) active = data;
            // The scene is built, its root objects woken and sceneLoaded raised before this call
            // returns, unlike Unity, where LoadScene completes on the next frame.
            building = data;
            try { build(); } finally { building = null; }
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.sceneData == data && g.transform.parent == null).ToArray())
                GameObject.Wake(go);
            sceneLoaded?.Invoke(new Scene(data), mode);
        }
    }
}
