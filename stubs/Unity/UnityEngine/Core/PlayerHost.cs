// Stand-in for Unity's player loop, driven by the player program: SetPaths and SetScenes (scene names
// by build index, and a builder that makes a named scene's objects), then LoadFirstScene (start-up methods
// in Unity's order around the first load), then RunFrame until it returns false (Application.Quit).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerHost
    {
        static readonly RuntimeInitializeLoadType[] s_beforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        public static bool IsQuitting { get; private set; }

        public static void SetPaths(string p_dataPath, string p_persistentDataPath, string p_streamingAssetsPath)
        {
            Application.dataPath = p_dataPath;
            Application.persistentDataPath = p_persistentDataPath;
            Application.streamingAssetsPath = p_streamingAssetsPath;
            PlayerPrefs.Reload();
        }

        public static void SetScenes(IEnumerable<string> p_names, Action<string> p_build)
        {
            SceneManager.SetScenes(p_names, p_build);
        }

        // The builder of the project's prefabs by Resources path; null for a path it doesn't hold.
        public static void SetPrefabs(Func<string, GameObject> p_build)
        {
            Resources.s_prefabs = p_build;
        }

        // Calls the [RuntimeInitializeOnLoadMethod] static methods of p_type in the assemblies.
        public static void RunInitializers(RuntimeInitializeLoadType p_type, params Assembly[] p_assemblies)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly assembly in p_assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (Type type in types)
                {
                    if (type == null || type.ContainsGenericParameters) continue;
                    foreach (MethodInfo method in type.GetMethods(flags))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || attribute.loadType != p_type || method.GetParameters().Length != 0) continue;
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        public static void LoadFirstScene(string p_scene, params Assembly[] p_assemblies)
        {
            foreach (RuntimeInitializeLoadType type in s_beforeScene) RunInitializers(type, p_assemblies);
            SceneManager.LoadNow(p_scene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad, p_assemblies);
        }

        // One frame: a scene load asked for, Start, Update, coroutines, LateUpdate, OnGUI, the frame's
        // destroys. After Application.Quit: the quitting event, every object destroyed, PlayerPrefs saved.
        public static bool RunFrame()
        {
            if (IsQuitting) return false;
            Time.Advance();
            SceneManager.LoadPending();
            MonoBehaviour.RunStart();
            MonoBehaviour.RunUpdate();
            MonoBehaviour.RunCoroutines();
            MonoBehaviour.RunLateUpdate();
            BeforeOnGUI();
            MonoBehaviour.RunOnGUI();
            Object.FlushDestroyed();
            if (!Application.QuitRequested) return true;
            IsQuitting = true;
            Application.RaiseQuitting();
            foreach (Transform root in Transform.s_roots.ToArray()) root.gameObject.DestroyNow();
            PlayerPrefs.Save();
            return false;
        }

        // Where the IMGUI stand-in sets up the frame's Event.
        static partial void BeforeOnGUI();
    }
}
