// Stand-in for Unity: UnityEngine.SceneManagement.SceneManager. A scene is built in code by the
// player's scene table (PlayerHost.SetScenes); LoadScene takes effect at the start of the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public partial class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;

        static readonly List<string> s_names = new List<string>();
        static Action<string> s_build;
        static Scene s_active;
        static int s_lastHandle;
        static string s_pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static int ActiveHandle => s_active.handle;

        internal static void SetScenes(IEnumerable<string> p_names, Action<string> p_build)
        {
            s_names.Clear();
            s_names.AddRange(p_names);
            s_build = p_build;
        }

        public static Scene GetActiveScene()
        {
            // Before the first load, this is the default Scene, which IsValid reports as false,
            // whereas Unity always has a loaded scene active.
            return s_active;
        }

        public static void LoadScene(string sceneName)
        {
            // With no scene table set, any name is accepted here, while Unity logs an error for a
            // scene not in the build settings.
            if (s_names.Count > 0 && !s_names.Contains(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            s_pending = sceneName;
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_names.Count)
            {
                Debug.LogError("Cannot load scene: Invalid scene build index (" + sceneBuildIndex + ").");
                return;
            }
            s_pending = s_names[sceneBuildIndex];
        }

        internal static void LoadPending()
        {
            if (s_pending == null) return;
            string name = s_pending;
            s_pending = null;
            LoadNow(name);
        }

        // Unloads the active scene (its objects; those kept by DontDestroyOnLoad stay), then builds
        // p_name. Objects made before the first scene join it.
        internal static void LoadNow(string p_name)
        {
            Scene old = s_active;
            foreach (Transform root in Transform.s_roots.ToArray())
            {
                GameObject go = root.gameObject;
                if (old.IsValid() && go.m_sceneHandle == old.handle) go.DestroyNow();
            }
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            s_active = new Scene(++s_lastHandle, p_name, s_names.IndexOf(p_name));
            foreach (Transform root in Transform.s_roots)
            {
                if (root.gameObject.m_sceneHandle == 0) root.gameObject.m_sceneHandle = s_active.handle;
            }
            s_build?.Invoke(p_name);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
