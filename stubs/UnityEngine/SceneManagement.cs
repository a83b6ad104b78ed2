// Stand-in for Unity's SceneManager. Scenes are not files here: the player registers a builder
// for each scene name (the code that creates what the scene file would hold) with
// RegisterSceneBuilder, and loading a scene runs it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;

        public bool isLoaded => SceneManager.Info(this)?.loaded ?? false;
        public bool IsValid() => SceneManager.Info(this) != null;

        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Engine.GameObjects.Where(g => g && g.transform.parent == null && g.scene.handle == h).ToArray();
        }
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string name;
            public bool loaded;
        }

        private sealed class LoadOperation : AsyncOperation
        {
            public string sceneName;
            public LoadSceneMode mode;
            public bool unload;
            public Scene target;
            public int framesWaited;
        }

        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        private static readonly List<LoadOperation> operations = new List<LoadOperation>();
        private static int nextHandle = 1;
        private static Scene activeScene;
        private static Scene? buildingScene;

        internal static Scene DontDestroyOnLoadScene { get; private set; }

        internal static Scene SceneForNewObjects => buildingScene ?? activeScene;

        static SceneManager()
        {
            ResetScenes();
        }

        /// <summary>The stand-in's own call: the code that creates the named scene's objects.</summary>
        public static void RegisterSceneBuilder(string sceneName, Action build) => builders[sceneName] = build;

        public static Scene GetSceneByName(string name)
        {
            foreach (var pair in scenes)
            {
                if (pair.Value.loaded && pair.Value.name == name) return new Scene { handle = pair.Key };
            }
            return default;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            activeScene = scene;
            return true;
        }

        /// <summary>Loads over the next frames; progress holds at 0.9 while activation is not allowed.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var operation = new LoadOperation { sceneName = sceneName, mode = mode };
            operations.Add(operation);
            return operation;
        }

        /// <summary>Loads the scene now (the player's first scene).</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene is built during the call, so its objects exist when LoadScene returns,
            // while Unity completes a LoadScene in the next frame.
            Build(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded) return null;
            var operation = new LoadOperation { unload = true, target = scene };
            operations.Add(operation);
            return operation;
        }

        internal static SceneInfo Info(Scene scene) => scenes.TryGetValue(scene.handle, out SceneInfo info) ? info : null;

        internal static void ProcessOperations()
        {
            foreach (LoadOperation op in operations.ToList())
            {
                if (op.unload)
                {
                    operations.Remove(op);
                    Unload(op.target);
                    op.Complete();
                    continue;
                }
                if (op.framesWaited++ == 0)
                {
                    op.progress = 0.9f;
                    continue;
                }
                if (!op.allowSceneActivation) continue;
                operations.Remove(op);
                Build(op.sceneName, op.mode);
                op.Complete();
            }
        }

        private static void Build(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (int handle in scenes.Keys.ToList())
                {
                    if (handle != DontDestroyOnLoadScene.handle) Unload(new Scene { handle = handle });
                }
            }
            var scene = new Scene { handle = nextHandle++ };
            scenes[scene.handle] = new SceneInfo { name = sceneName, loaded = true };
            if (mode == LoadSceneMode.Single || !activeScene.isLoaded) activeScene = scene;

            buildingScene = scene;
            Engine.BeginDeferAwake();
            try
            {
                builders[sceneName]();
            }
            finally
            {
                buildingScene = null;
                Engine.EndDeferAwake();
            }
        }

        private static void Unload(Scene scene)
        {
            foreach (GameObject go in scene.GetRootGameObjects()) Engine.DestroyImmediately(go);
            scenes.Remove(scene.handle);
            if (activeScene.handle == scene.handle) activeScene = new Scene { handle = scenes.Keys.FirstOrDefault(h => h != DontDestroyOnLoadScene.handle) };
        }

        internal static void ResetScenes()
        {
            scenes.Clear();
            operations.Clear();
            DontDestroyOnLoadScene = new Scene { handle = nextHandle++ };
            scenes[DontDestroyOnLoadScene.handle] = new SceneInfo { name = "DontDestroyOnLoad", loaded = true };
            activeScene = default;
        }
    }
}
