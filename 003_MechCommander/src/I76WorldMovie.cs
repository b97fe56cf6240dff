using System.IO;
using Smacker;
using UnityEngine;

/// <summary>Plays a queued Smacker movie full-screen over the world, with its sound. The
/// session loop calls Step to begin a queued movie and to learn whether one is still
/// playing.</summary>
public sealed class I76WorldMovie : MonoBehaviour
{
	private static string queued;
	private static I76WorldMovie current;

	private SmackerPlayer player;

	private AudioSource sound;

	/// <summary>Queues a movie by name; Step drops its folder and extension before playing it.
	/// A later call replaces a movie that has not begun yet.</summary>
	public static void Queue(string p_name)
	{
		queued = p_name;
	}

	public static bool Playing
	{
		// Counts a queued movie as playing even before Step has begun it.
		get { return current != null || queued != null; }
	}

	/// <summary>Clears the statics so a new play session starts without a queued or playing
	/// movie.</summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		queued = null;
		current = null;
	}

	/// <summary>Begins a queued movie when none is playing, and reports true while one
	/// plays.</summary>
	public static bool Step()
	{
		// Only one movie plays at a time; a movie queued during playback waits until the current
		// one ends.
		if (current == null && queued != null)
		{
			string name = Path.GetFileNameWithoutExtension(queued);
			// Cleared before Begin so a movie that fails to open is dropped rather than retried
			// every Step.
			queued = null;
			Begin(name);
		}
		return current != null;
	}

	/// <summary>Opens the movie file and creates the object that plays it; a movie that
	/// cannot be opened is skipped with a warning.</summary>
	private static void Begin(string name)
	{
		string path = I76Files.Video(name);
		SmackerPlayer play;
		try
		{
			play = new SmackerPlayer(path, false, true);
		}
		catch (System.Exception ex)
		{
			Debug.LogWarning("I76WorldMovie: " + path + " could not be played: " + ex.Message);
			return;
		}
		current = new GameObject("I76 movie " + name).AddComponent<I76WorldMovie>();
		current.player = play;
		// The movie's sound plays from a 2D source on this object
		current.sound = current.gameObject.AddComponent<AudioSource>();
		current.sound.spatialBlend = 0f;
		// Keeps playing while the game's audio listener is paused
		current.sound.ignoreListenerPause = true;
		play.PlayAudio(current.sound);
	}

	private void Update()
	{
		if (player == null)
		{
			return;
		}
		// Unscaled time keeps the movie running while Time.timeScale is zero.
		player.Tick(Time.unscaledDeltaTime);
		if (player.IsFinished == false)
		{
			return;
		}
		// Clearing current here lets the next Step begin a queued movie on the following call.
		player.Dispose();
		player = null;
		current = null;
		Destroy(gameObject);
	}

	private void OnGUI()
	{
		if (player == null || player.Texture == null || Event.current.type != EventType.Repaint)
		{
			return;
		}
		// A negative depth draws this GUI above other OnGUI content.
		GUI.depth = -100;
		// Black fill covers the world behind the letterbox or pillarbox bars.
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);
		float height = Screen.height;
		float width = height * 4f / 3f;
		// A 4:3 frame fitted to the screen height, or to its width when the screen is narrower
		if (width > Screen.width)
		{
			width = Screen.width;
			// For example a 1000x1000 screen gives width 1000 and height 750, centred with 125
			// pixels above and below.
			height = width * 3f / 4f;
		}
		GUI.DrawTexture(new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f,
			width, height), player.Texture, ScaleMode.StretchToFill, false);
	}

	private void OnDestroy()
	{
		player?.Dispose();
		// Only clears current when it still points here, so destroying a stale object leaves a
		// newer movie in place.
		if (current == this)
		{
			current = null;
		}
	}
}
