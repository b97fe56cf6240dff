using System.Collections.Generic;

using UnityEngine;

using Demech2;

// Everything the cockpit plays.
//
// One AudioSource per playing sound.  A source whose clip has finished is kept and
// reused for the next one, so there is no cap on voices.
public sealed class CockpitBus : MonoBehaviour
{
	/// <summary>
	/// Clears the static before a scene loads with domain reload off; otherwise s_instance would
	/// keep a destroyed bus from the previous run.
	/// </summary>
	[RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
	static void ResetStatics() => s_instance = null;

	// The seam the move logic speaks through, so Demech2 names no Unity type.
	public sealed class Voice : ISpeechVoice
	{
		/// <summary>
		/// Set to null once the voice finishes, so every member below reads as silent and a stale
		/// voice can no longer touch a source that is being reused.
		/// </summary>
		internal AudioSource source;

		public float Volume { get => source != null ? source.volume : 0f;
							  set { if ( source != null ) { source.volume = value; } } }

		public float Pan { get => source != null ? source.panStereo : 0f;
						   set { if ( source != null ) { source.panStereo = value; } } }

		// A source paused along with the listener still counts as playing.
		public bool IsPlaying => source != null
			&& ( source.isPlaying
			  || ( AudioListener.pause && !source.ignoreListenerPause && source.timeSamples > 0 ) );

		public void Stop() { if ( source != null ) { source.Stop(); } }
	}

	// A voice for a clip, or null when there is none.
	public static Voice Play( AudioClip p_clip, float p_volume, float p_pan = 0, bool p_pausable = true )
	{
		if ( p_clip == null ) { return null; }

		CockpitBus bus = Instance;
		// Finished sources are reused before a new AudioSource is added, so the number of sources
		// only grows to the most voices ever playing at once.
		AudioSource source = bus.idle.Count > 0 ? bus.idle.Pop() : bus.NewSource();
		source.clip = p_clip;

		source.volume = p_volume;
		source.panStereo = p_pan;

		// A voice that is not pausable keeps speaking while the listener is paused.
		source.ignoreListenerPause = !p_pausable;

		// The voice is tracked from this frame on; Update frees it once IsPlaying turns false.
		source.Play();

		Voice voice = new Voice { source = source };
		bus.voices.Add( voice );
		return voice;
	}

	static CockpitBus Instance
	{
		get
		{
			if ( s_instance != null ) { return s_instance; }

			GameObject bus = new GameObject( "CockpitBus" );
			// The bus outlives scene loads, so voices keep playing across them.
			DontDestroyOnLoad( bus );
			return s_instance = bus.AddComponent<CockpitBus>();
		}
	}

	static CockpitBus s_instance;

	readonly List<Voice> voices = new List<Voice>();
	readonly Stack<AudioSource> idle = new Stack<AudioSource>();

	AudioSource NewSource()
	{
		AudioSource source = gameObject.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.loop = false;
		source.spatialBlend = 0;		// the computer's voice, not the world's
		return source;
	}

	void Update()
	{
		// Runs backwards so RemoveAt does not skip the entry after the one removed.
		for ( int i = voices.Count - 1; i >= 0; --i )
		{
			Voice voice = voices[i];
			AudioSource source = voice.source;
			// A voice paused with the listener still reads as playing here, so its source is not
			// taken while it is paused.
			if ( source == null || !voice.IsPlaying )
			{
				voices.RemoveAt( i );
				if ( source != null )
				{
					// The voice is finished; its source is kept and reused.
					voice.source = null;
					source.Stop();
					source.clip = null;
					idle.Push( source );
				}
			}
		}
	}

	void OnDestroy() { if ( s_instance == this ) { s_instance = null; } }
}
