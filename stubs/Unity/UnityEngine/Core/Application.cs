// Stand-in for Unity: UnityEngine.Application. The player sets the paths (PlayerHost.SetPaths);
// Quit asks PlayerHost to end the frame loop.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class Application
    {
        static string s_dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Data");
        static string s_persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        static string s_streamingAssetsPath = Path.Combine(s_dataPath, "StreamingAssets");

        public static string dataPath { get { return s_dataPath; } internal set { s_dataPath = value; } }
        public static string persistentDataPath { get { return s_persistentDataPath; } internal set { s_persistentDataPath = value; } }
        public static string streamingAssetsPath { get { return s_streamingAssetsPath; } internal set { s_streamingAssetsPath = value; } }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// Fixed at true in this stub; in Unity it turns false when the player window loses focus.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        public static event Action quitting;

        internal static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            QuitRequested = true;
        }

        internal static void RaiseQuitting()
        {
            quitting?.Invoke();
        }
    }
}
