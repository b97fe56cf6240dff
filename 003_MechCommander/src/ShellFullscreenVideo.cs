using Smacker;
using UnityEngine;

/// <summary>
/// A Smacker movie over the whole shell, with its sound. When it ends the shell gets one
/// message, when the player cuts it short (a click, Escape, Space or Enter) another, with the
/// movie's name nowhere in it: the messages say where to go.
/// </summary>
public static class ShellFullscreenVideo
{
    static Player current;

    public static bool Playing => current != null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { current = null; }

    /// <summary>Ends the movie with nothing posted.</summary>
    internal static void Stop()
    {
        if (current == null) return;
        current.shell = null;
        Object.Destroy(current.gameObject);
        current = null;
    }

    /// <summary>False, with nothing posted, when the movie can't be played.</summary>
    public static bool Play(ShellMain shell, string smkName, ShellMessage whenDone, ShellMessage whenSkipped)
    {
        string path = MechWarriorGames.IsInterstate76(MechWarriorGames.Current) ? I76Files.Video(smkName) : GameFiles.Video(smkName);
        if (path == null || !GameFs.FileExists(path)) return false;
        SmackerPlayer movie;
        try
        {
            movie = new SmackerPlayer(path, false, true);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("ShellFullscreenVideo: " + path + " could not be played: " + ex.Message);
            return false;
        }
        if (current != null) Object.Destroy(current.gameObject);
        current = new GameObject("Shell movie " + smkName).AddComponent<Player>();
        current.shell = shell;
        current.movie = movie;
        current.whenDone = whenDone;
        current.whenSkipped = whenSkipped;
        var sound = current.gameObject.AddComponent<AudioSource>();
        sound.spatialBlend = 0f;
        movie.PlayAudio(sound);
        return true;
    }

    sealed class Player : MonoBehaviour
    {
        public ShellMain shell;
        public SmackerPlayer movie;
        public ShellMessage whenDone, whenSkipped;

        void Update()
        {
            if (movie == null) return;
            movie.Tick(Time.unscaledDeltaTime);
            var keyboard = CheatCodes.GameKeyboard;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            bool skipped = mouse != null && mouse.leftButton.wasPressedThisFrame
                || keyboard != null && (keyboard.escapeKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame);
            if (!skipped && !movie.IsFinished) return;
            Destroy(gameObject);
            if (shell != null) shell.PostMessage(skipped ? whenSkipped : whenDone, ShellMessage.None);
        }

        void OnGUI()
        {
            if (movie == null || movie.Texture == null || Event.current.type != EventType.Repaint) return;
            GUI.depth = -100;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);
            // Fitted 4:3 into the window, as the shell is.
            float height = Screen.height, width = height * 4f / 3f;
            if (width > Screen.width)
            {
                width = Screen.width;
                height = width * 3f / 4f;
            }
            GUI.DrawTexture(new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), movie.Texture, ScaleMode.StretchToFill, false);
        }

        void OnDestroy()
        {
            movie?.Dispose();
            movie = null;
            if (current == this) current = null;
        }
    }
}
