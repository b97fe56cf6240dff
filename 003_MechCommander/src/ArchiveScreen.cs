/*
 * Shows a campaign's archive text in a page reader and, separately, runs the audio settings dialog
 * with audible previews. ArchiveScreen.Draw sets the campaign's background, starts a shared sound
 * sample and opens an ArchiveReader. Frame polls the reader until it stops returning Archive, then
 * Done tears everything down and posts the next message. AudioDialog.Open builds a six-row dialog
 * whose arrow buttons step values in the live settings and trigger an AudioPreview. That preview
 * lives on its own GameObject until the dialog's close callback shuts it. OK saves the settings;
 * any other result restores the stored ones.
 */
using System.Collections.Generic;
using Demech2;
using MWImporter;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SoundConfig = Demech2.Audio;

public sealed class ArchiveScreen : IShellScreen
{
    /// <summary>
    /// Draw indexes Backgrounds, Names and Buttons by campaign, so only 0 and 1 are valid; any
    /// other value throws IndexOutOfRangeException.
    /// </summary>
    private static readonly int[] Backgrounds = { (int)ArchivedBackgrounds.KeepTheDogsTrained, (int)ArchivedBackgrounds.FullRearmAndRepair };
    private static readonly string[] Names = { "ARCHWO.MW2", "ARCHJF.MW2" };
    /// <summary>
    /// The two layouts differ only in the page buttons, which sit 8 pixels higher in the second,
    /// for example PREV PAGE 372..405 becomes 364..397.
    /// </summary>
    private static readonly MenuButton[][] Buttons =
    {
        new []
        {
            new MenuButton(0, 440, 639, 479, 320, 455, "~EXIT"),
            new MenuButton(405, 372, 479, 405, 449, 354, "~PREV PAGE"),
            new MenuButton(480, 372, 556, 405, 511, 408, "~NEXT PAGE"),
            new MenuButton(67, 358, 120, 410, 92, 408, "~BACK")
        },
        new []
        {
            new MenuButton(0, 440, 639, 479, 320, 455, "~EXIT"),
            new MenuButton(405, 364, 479, 397, 449, 346, "~PREV PAGE"),
            new MenuButton(480, 364, 556, 397, 511, 400, "~NEXT PAGE"),
            new MenuButton(67, 358, 120, 410, 92, 400, "~BACK")
        }
    };
    private const int SoundItem = 103;
    /// <summary>
    /// Static, so it outlives the screen instance: it holds the wParam from the last Draw and is
    /// posted when the reader is backed out of or exited.
    /// </summary>
    private static ShellMessage returnMessage;
    private readonly ShellMain shell;
    private ArchiveReader reader;
    private bool done;

    public static ShellSample Sound { get; private set; }

    private ArchiveScreen( ShellMain shell )
    {
        this.shell = shell;
    }

    /// <summary>
    /// Unity calls this at SubsystemRegistration, so static values from a previous play session do
    /// not leak in when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
    private static void ResetStatics()
    {
        Sound = null;
        returnMessage = ShellMessage.None;
    }

    /// <summary>
    /// Call order matters: the sample and reader are created here, and Frame assumes the reader
    /// exists.
    /// </summary>
    public static ArchiveScreen Draw( ShellMain shell, int campaign, ShellMessage wParam )
    {
        var screen = new ArchiveScreen( shell );
        shell.View.LoadBackground( shell.Database, Backgrounds[campaign] );
        Sound = new ShellSample( shell.gameObject, shell.Database, SoundItem, "Archive" );
        Sound.SetVolume( 50 );
        Sound.Start();
        screen.reader = new ArchiveReader( Names[campaign], shell.BodyFont, 1, true, null, null, Buttons[campaign], 1 );
        returnMessage = wParam;
        return screen;
    }

    public void Frame( float deltaTime )
    {
        // The reader keeps returning Archive while it stays open; any other message means the
        // player left it.
        var message = reader.Run();
        if ( message != ShellMessage.Archive )
        {
            Done( message );
        }
    }

    public void Interrupt( ShellMessage message )
    {
        Done( message );
    }

    private void Done( ShellMessage message )
    {
        if ( done )
        {
            return;
        }

        // Set before teardown so a later Interrupt, or a Frame after Frame, cannot dispose the
        // reader or sample twice or post a second message.
        done = true;
        reader.Dispose();
        Sound?.Dispose();
        Sound = null;
        shell.Unregister( this );
        // Quit is passed on, the reader's own back and exit buttons return to where Draw was
        // called from, and any other message is forwarded unchanged, always with Archive as the
        // source.
        if ( message == ShellMessage.Quit )
        {
            shell.PostMessage( ShellMessage.Quit, ShellMessage.Archive );
        }
        else if ( message == ShellMessage.ReaderBack || message == ShellMessage.ReaderExit )
        {
            shell.PostMessage( returnMessage, ShellMessage.Archive );
        }
        else
        {
            shell.PostMessage( message, ShellMessage.Archive );
        }
    }
}

public static class AudioDialog
{
    private const int IdOk = 1;
    private const int IdCancel = 2;
    private const int ResultOk = 0;
    private const int ResultCancel = 1;
    /// <summary>
    /// Control ids encode the row: value text is 100 + row, "&lt;" is 200 + row and "&gt;" is 300 +
    /// row, so row 3's "&gt;" button is id 303 and the click handler subtracts the base to recover
    /// 3.
    /// </summary>
    private const int IdWavefront = 400;
    private const int ValueBase = 100;
    private const int PrevBase = 200;
    private const int NextBase = 300;
    private const int Speakers = 0;
    private const int Redbook = 1;
    private const int Midi = 2;
    private const int Effects = 3;
    private const int Cockpit = 4;
    private const int Ui = 5;
    private const int RowCount = 6;
    /// <summary>
    /// One arrow click moves a volume by 0.02, which Percent shows as 2%.
    /// </summary>
    private const float Step = 2f / 100f;

    public static void Open()
    {
        // Restoring first drops any unsaved edits left over from an earlier dialog before the live
        // settings are read.
        AudioConfig.Restore();
        var edit = AudioConfig.Live;
        var modes = AudioConfig.AvailableModes();
        edit.speakerMode = (int)AudioConfig.Wanted( edit );
        var preview = AudioDialog.AudioPreview.Create();
        var template = new ShellDialog.Template
        {
            caption = "AUDIO", x = 103f, y = 60f, width = 220f, height = 141f
        };
        // Rows are 15 units apart, starting at 8, so their tops are 8, 23, 38, 53, 68 and 83,
        // leaving room for the checkbox at 98.
        for ( var slot = 0 ; slot < RowCount ; slot++ )
        {
            var top = 8f + slot * 15f;
            template.Text( -1, RowLabels[slot], 10f, top + 2f, 76f, 10f )
                    .Text( ValueBase + slot, "", 90f, top + 2f, 78f, 10f )
                    .Button( PrevBase + slot, "<", 172f, top, 16f, 12f, false )
                    .Button( NextBase + slot, ">", 192f, top, 16f, 12f, false );
        }
        template.Check( IdWavefront, "Sound &wavefront", 10f, 98f, 160f, 12f )
                .Tip( "If enabled, simulates the speed of sound for all world sounds." )
                .Button( IdOk, "OK", 52f, 121f, 50f, 14f, true )
                .Button( IdCancel, "&Cancel", 118f, 121f, 50f, 14f, false );
        // Read once before the dialog opens; the checkbox is written back to SoundSettings only
        // when OK is pressed.
        var wavefront = SoundSettings.SpeedOfSoundDelay;
        ShellDialog.Open( template,
                          dialog =>
                          {
                              for ( var slot = 0 ; slot < RowCount ; slot++ )
                              {
                                  Show( dialog, edit, slot );
                              }

                              dialog.SetChecked( IdWavefront, wavefront );
                          },
                          ( dialog, id ) =>
                          {
                              switch ( id )
                              {
                                  case IdOk:
                                      // Closing the preview here is harmless even though the close
                                      // callback closes it again, because AudioPreview.Close
                                      // returns early once closed.
                                      preview.Close();
                                      AudioConfig.Save();
                                      SoundSettings.SpeedOfSoundDelay = dialog.IsChecked( IdWavefront );
                                      dialog.End( ResultOk );
                                      return true;
                                  case IdCancel:
                                      dialog.End( ResultCancel );
                                      return true;
                                  default:
                                      // Any other id that is not an arrow button, such as the
                                      // checkbox, is still reported as handled and changes
                                      // nothing.
                                      if ( id >= PrevBase && id < PrevBase + RowCount )
                                      {
                                          Change( dialog, edit, modes, preview, id - PrevBase, -1 );
                                      }
                                      else if ( id >= NextBase && id < NextBase + RowCount )
                                      {
                                          Change( dialog, edit, modes, preview, id - NextBase, 1 );
                                      }

                                      return true;
                              }
                          },
                          result =>
                          {
                              // Every way of closing the dialog other than OK, including Cancel,
                              // restores the stored settings, so the stepped values are discarded.
                              if ( result != ResultOk )
                              {
                                  AudioConfig.Restore();
                              }

                              preview.Close();
                              ShellSample.ApplyUiVolume();
                          } );
    }

    /// <summary>
    /// Snaps to the 0.02 grid while stepping: 0.5 gives Round(25 + 1) * 0.02 = 0.52, and at 1.0
    /// another step gives 1.02, which Clamp01 cuts back to 1.
    /// </summary>
    private static float StepVolume( float value, int step ) => Mathf.Clamp01( Mathf.Round( value / Step + step ) * Step );

    private static void Change( ShellDialog dialog, AudioConfig.Settings edit, List<AudioSpeakerMode> modes,
                                AudioDialog.AudioPreview preview, int row, int step )
    {
        switch ( row )
        {
            case Speakers:
                // An unknown current mode jumps to the last available mode; otherwise the double
                // modulo wraps both ways, for example with 3 modes, index 0 and step -1 gives ((-1
                // % 3) + 3) % 3 = 2.
                var index = modes.IndexOf( (AudioSpeakerMode)edit.speakerMode );
                edit.speakerMode = (int)modes[index < 0 ? modes.Count - 1 : ( ( index + step ) % modes.Count + modes.Count ) % modes.Count];
                break;
            case Redbook:
                edit.redbook = StepVolume( edit.redbook, step );
                preview.Redbook();
                break;
            case Midi:
                edit.midi = StepVolume( edit.midi, step );
                preview.Midi();
                break;
            case Effects:
                edit.effects = StepVolume( edit.effects, step );
                preview.Effect();
                break;
            case Cockpit:
                edit.cockpit = StepVolume( edit.cockpit, step );
                preview.Cockpit();
                break;
            case Ui:
                edit.ui = StepVolume( edit.ui, step );
                // The UI volume is applied at once so the preview and the dialog's own clicks are
                // heard at the new level.
                ShellSample.ApplyUiVolume();
                preview.Ui();
                break;
        }

        Show( dialog, edit, row );
    }

    private static void Show( ShellDialog dialog, AudioConfig.Settings edit, int row )
    {
        // Row 5 and any unexpected row fall to the default arm and show the UI volume.
        var text =
            row switch
            {
                Speakers => AudioConfig.Name( (AudioSpeakerMode)edit.speakerMode ), Redbook => Percent( edit.redbook ),
                Midi => Percent( edit.midi ), Effects => Percent( edit.effects ), Cockpit => Percent( edit.cockpit ),
                _ => Percent( edit.ui )
            };
        dialog.SetText( ValueBase + row, text );
    }

    private static string Percent( float volume )
    {
        // Rounds to the nearest whole percent, so 0.52 becomes "52%".
        return ( Mathf.RoundToInt( volume * 100f ) + "%" );
    }

    private static readonly string[] RowLabels = { "Speaker setup", "Redbook music", "MIDI music", "Sound effects", "Cockpit sounds", "UI sounds" };

    /// <summary>Live preview: every change is heard immediately so the volume is judged by ear rather than a number.</summary>
    internal sealed class AudioPreview : MonoBehaviour
    {
		/// <summary>
		/// Random preview pools: cockpit ids are looked up through SoundIds.Of and world sounds by
		/// name through SoundIds.OfName.
		/// </summary>
		private static readonly int[] CockpitSounds = { 205, 206, 207, 210, 220, 246, 254 };
		private static readonly string[] WorldSounds =
		    { "MECEXPBG", "MECEXPX2", "MECEXPX4", "MECPPCXX", "MECMLASR", "MECSLASR", "MECBLASR", "MECPLASR", "MECGAUNR", "MECMISNR", "MECMGUN1", "MECACAN1" };

        private AudioSource redbook;
        private AudioSource effect;
        private CockpitBus.Voice cockpit;
        private ShellSample ui;
        private IShellSong song;
        /// <summary>
        /// True from the moment a Redbook track is requested, even before its clip has loaded, so
        /// StopSong knows the Redbook source is in use.
        /// </summary>
        private bool songIsRedbook;
        /// <summary>
        /// Checked by the asynchronous clip callback so that a clip arriving after Close is
        /// destroyed rather than played.
        /// </summary>
        private bool closed;

        public static AudioDialog.AudioPreview Create()
        {
            // MWArchive's project file is opened here only when no Prj is loaded yet.
            if ( MWArchive.Instance.Prj == null )
            {
                MWArchive.Instance.Open( GameFiles.Prj );
            }

            var go = new GameObject( "Audio preview" );
            // The preview is kept across scene loads and stays alive until Close destroys its
            // GameObject.
            DontDestroyOnLoad( go );
            var preview = go.AddComponent<AudioDialog.AudioPreview>();
            preview.redbook = Flat( go );
            preview.redbook.loop = true;
            preview.effect = Flat( go );
            return preview;
        }

        /// <summary>
        /// Sources are fully 2D (spatialBlend 0) and do not start on their own, so nothing is heard
        /// until a preview method assigns a clip.
        /// </summary>
        private static AudioSource Flat( GameObject go )
        {
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            return source;
        }

        private void Update()
        {
            // Volumes are re-read from the scales every frame, so a playing preview follows a
            // change without being restarted.
            redbook.volume = SoundConfig.MusicScale;
            effect.volume = SoundConfig.EffectsScale;
            if ( cockpit != null )
            {
                cockpit.Volume = SoundConfig.VoiceScale;
            }
        }

        public void Redbook()
        {
            // While a Redbook clip is already playing, further clicks only change the volume and
            // do not switch tracks.
            if ( songIsRedbook && redbook.clip != null )
            {
                return;
            }

            StopSong();
            var paths = new List<string>();
            // Probes track numbers 1 to 99, reusing ValueBase as the bound, and keeps only those
            // for which a path is returned.
            for ( var index = 1 ; index < ValueBase ; index++ )
            {
                var path = RedbookAudio.Track( index );
                if ( path != null )
                {
                    paths.Add( path );
                }
            }

            if ( paths.Count == 0 )
            {
                return;
            }

            songIsRedbook = true;
            // Background music is held while a preview song plays; StopSong releases the hold.
            ShellMain.Instance?.HoldBackgroundMusic( true );
            StartCoroutine( RedbookAudio.LoadClip( paths[Random.Range( 0, paths.Count )],
                                                   clip =>
                                                   {
                                                       if ( clip == null )
                                                       {
                                                           return;
                                                       }

                                                       // The player may have closed the dialog or moved to
                                                       // another preview while the clip loaded; the clip is
                                                       // then destroyed so it is not left unused.
                                                       if ( closed || !songIsRedbook )
                                                       {
                                                           Destroy( clip );
                                                           return;
                                                       }

                                                       redbook.clip = clip;
                                                       redbook.Play();
                                                   } ) );
        }

        public void Midi()
        {
            // A MIDI song is created only once; later clicks keep it playing and just reapply the
            // current volume.
            if ( song == null )
            {
                StopSong();
                var main = ShellMain.Instance;
                var tracks = ShellMain.SongItems();
                if ( main == null || tracks.Count == 0 )
                {
                    return;
                }

                main.HoldBackgroundMusic( true );
                song = main.CreateSong( tracks[Random.Range( 0, tracks.Count )] );
                song?.Start();
            }

            ( song as ShellMidiSequence )?.ApplyCurrentVolume();
        }

        public void Effect()
        {
            StopSong();
            Play( effect, SoundIds.OfName( WorldSounds[Random.Range( 0, WorldSounds.Length )] ) );
        }

        public void Cockpit()
        {
            StopSong();
            // Picks uniformly over both lists: with 7 fixed ids, pick 9 selects
            // MissionSpeech.CockpitLines[2].
            var pickable = CockpitSounds.Length + MissionSpeech.CockpitLines.Length;
            var pick = Random.Range( 0, pickable );
            var id = pick < CockpitSounds.Length ? CockpitSounds[pick] : MissionSpeech.CockpitLines[pick - CockpitSounds.Length];
            // The previous voice is stopped first so repeated clicks do not stack cockpit sounds.
            cockpit?.Stop();
            cockpit = CockpitBus.Play( global::WorldSounds.Clip( SoundIds.Of( id ) ), SoundConfig.VoiceScale, 0f, false );
        }

        public void Ui()
        {
            StopSong();
            var main = ShellMain.Instance;
            if ( main == null )
            {
                return;
            }
            // Each click replaces the previous UI sample so only one plays.
            ui?.Dispose();
            ui = new ShellSample( main.gameObject, main.Database, ShellPage.TypingItem, "Audio preview" );
            ui.SetVolume( 127 );
            ui.Start();
        }

        private static void Play( AudioSource source, int id )
        {
            // A missing clip leaves whatever the source was playing untouched.
            var clip = global::WorldSounds.Clip( id );
            if ( clip == null )
            {
                return;
            }
            
            source.Stop();
            source.clip = clip;
            source.Play();
        }

        private void StopSong()
        {
            // Stops and destroys the runtime-loaded Redbook clip, disposes the MIDI song and
            // releases the music hold, so at most one song preview plays.
            if ( songIsRedbook )
            {
                songIsRedbook = false;
                redbook.Stop();
                if ( redbook.clip != null )
                {
                    Destroy( redbook.clip );
                }

                redbook.clip = null;
            }

            song?.Dispose();
            song = null;
            ShellMain.Instance?.HoldBackgroundMusic( false );
        }

        public void Close()
        {
            // Idempotent, because both the OK handler and the close callback call it.
            if ( closed )
            {
                return;
            }

            closed = true;
            StopSong();
            cockpit?.Stop();
            ui?.Dispose();
            Destroy( gameObject );
        }
    }
}
