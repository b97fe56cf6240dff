/*
 * Runs the cadet training screen: an intro video plays, then the training buttons and a looping
 * ambience appear and the trainer video replays after long idle stretches. Choosing a course
 * stores its scenario, plays an exit video and, once that ends, posts LaunchSim. Progress is kept
 * in static fields shared by all instances and cleared in Done and ResetStatics. Frame must be
 * called each frame after Draw, and Done runs only once.
 */
using UnityEngine;

public sealed class CadetTrainingScreen : IShellScreen
{
    /// <summary>
    /// Only button 0 exists at first; buttons 1 to 6 are added by Frame once the intro video on
    /// slot 0 has finished.
    /// </summary>
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton( 5, 149, 57, 440, 18, 203, "CLAN HALL" ), new MenuButton( 450, 13, 629, 37, 540, 18, "<~NAV COMPUTER" ),
        new MenuButton( 450, 38, 629, 62, 540, 43, "<~MECH HANDLING" ), new MenuButton( 450, 63, 629, 87, 540, 68, "<~WEAPONS USAGE" ),
        new MenuButton( 450, 88, 629, 112, 540, 93, "<~HUNTING" ), new MenuButton( 450, 113, 629, 137, 540, 118, "<~INSPECTION" ),
        new MenuButton( 450, 138, 629, 162, 540, 143, "<~TRIAL" )
    };
    private static readonly int[] Backgrounds = { (int)ArchivedBackgrounds.IBelieveYouHaveAQueryForMe, (int)ArchivedBackgrounds.SayNoMore };
    /// <summary>
    /// Indexed by campaign and then by button id minus 1, so button 3 in campaign 1 picks
    /// "tnj3SCN1".
    /// </summary>
    public static readonly string[][] TrainingScenarios =
    {
        new[] { "tnw1SCN1", "tnw2SCN1", "tnw3SCN1", "tnw4SCN1", "tnw5SCN1", "tnw6SCN1" },
        new[] { "tnj1SCN1", "tnj2SCN1", "tnj3SCN1", "tnj4SCN1", "tnj5SCN1", "tnj6SCN1" }
    };
    /// <summary>
    /// trainerTake alternates the two trainer takes; the countdown starts at -1 so the first pass
    /// loads IdleCountdown rather than playing a take.
    /// </summary>
    private static int trainerTake;
    private static int trainerIdleCountdown = -1;

    /// <summary>
    /// -1 while no exit video is running; otherwise it holds the value returned by ShellVideo.Play
    /// and is polled with IsPlaying.
    /// </summary>
    private static int trainingExitVideo = -1;
    private static bool trainingButtonsShown;
    private static bool trainingTipsShown;
    private const int AmbienceItem = 76;
    private static ShellSample trainingAmbience;
    private const int IdleCountdown = 20000;
    private readonly ShellMain shell;
    private static ShellMessage trainingMessage;
    private ButtonMenu menu;
    private bool done;

    private CadetTrainingScreen( ShellMain shell )
    {
        this.shell = shell;
    }

    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
    private static void ResetStatics()
    {
        trainerTake = 0;
        trainerIdleCountdown = -1;
        trainingExitVideo = -1;
        trainingButtonsShown = trainingTipsShown = false;
        trainingAmbience = null;
        trainingMessage = ShellMessage.None;
    }

    public static CadetTrainingScreen Draw( ShellMain shell, int campaign, ShellMessage wParam )
    {
        var screen = new CadetTrainingScreen( shell );
        trainingMessage = wParam;
        screen.menu = new ButtonMenu( shell.ButtonFont, Buttons, 1 );
        shell.View.LoadBackground( shell.Database, Backgrounds[campaign] );
        switch ( campaign )
        {
            case 0:
                ShellVideo.Play( 0, "awotrnwn", 453, 0, 66 );
                ShellVideo.Play( 3, "awotrnwa", 72, 224, 2 );
                break;
            case 1:
                ShellVideo.Play( 0, "ajftrnwn", 416, 0, 66 );
                ShellVideo.Play( 3, "ajftrnwa", 72, 224, 2 );
                break;
        }

        return screen;
    }

    public void Frame( float deltaTime )
    {
        var campaign = shell.SelectedCampaign;
        var message = ShellMessage.ScreenFrame;
        // Tips are shown once, only when the screen was entered from the clan hall, and only after
        // the training buttons have appeared.
        if ( shell.QuickTips && !trainingTipsShown && trainingMessage == ShellMessage.ClanHall && trainingButtonsShown )
        {
            ShellDialog.ShowOk( ShellDialog.CadetTrainingTips(), null );
            trainingTipsShown = true;
        }

        if ( !trainingButtonsShown && !ShellVideo.IsPlaying( 0 ) )
        {
            trainingButtonsShown = true;
            for ( var index = 1 ; index < Buttons.Length ; index++ )
            {
                menu.AddButton( Buttons[index], index );
            }

            trainingAmbience = new ShellSample( shell.gameObject, shell.Database, AmbienceItem, "Training" );
            trainingAmbience.SetVolume( 50 );
            trainingAmbience.EnableLoop();
            trainingAmbience.Start();
        }

        // Counts down once per pass while the trainer video is idle. From -1 it reloads to 20000,
        // and when it later reaches 0 a take is played. The first take is "b", since trainerTake
        // starts at 0, and the takes then alternate.
        for ( var index = 0 ; index < shell.Passes && !ShellVideo.IsPlaying( 3 ) ; index++ )
        {
            if ( trainerIdleCountdown == 0 )
            {
                switch ( campaign )
                {
                    case 0:
                        ShellVideo.Play( 3, trainerTake != 0 ? "awotrnwa" : "awotrnwb", 72, 224, 2 );
                        trainerTake = 1 - trainerTake;
                        break;
                    case 1:
                        ShellVideo.Play( 3, trainerTake != 0 ? "ajftrnwa" : "ajftrnwb", 72, 224, 2 );
                        trainerTake = 1 - trainerTake;
                        break;
                }
            }

            // After playing at 0 the decrement gives -1, so the countdown reloads to 20000 for the
            // next idle stretch.
            if ( --trainerIdleCountdown < 0 )
            {
                trainerIdleCountdown = IdleCountdown;
            }
        }

        var mouse = shell.Mouse;
        if ( trainingExitVideo == -1 )
        {
            // The menu is not hit-tested while the exit video runs, so no second course can be
            // chosen.
            var button = menu.HitTest( mouse.X, mouse.Y );
            if ( button == 0 )
            {
                if ( mouse.LeftPressed )
                {
                    message = ShellMessage.ClanHall;
                }
            }
            else if ( button != -1 && mouse.LeftPressed )
            {
                // Button ids 1 to 6 map to scenario indices 0 to 5.
                shell.Scenario = TrainingScenarios[campaign][button - 1];
                MissionBriefingScreen.ShellApplyMissionUiInfo( shell.Scenario, false, false );
                trainingAmbience?.Dispose();
                trainingAmbience = null;
                switch ( campaign )
                {
                    case 0:
                        trainingExitVideo = ShellVideo.Play( 16, "awotrndr", 560, 168, 2 );
                        break;
                    case 1:
                        trainingExitVideo = ShellVideo.Play( 16, "ajftrndr", 540, 168, 2 );
                        break;
                }
            }
        }
        else if ( !ShellVideo.IsPlaying( trainingExitVideo ) )
        {
            // The launch is posted only after the exit video has finished.
            trainingExitVideo = -1;
            message = ShellMessage.LaunchSim;
        }

        if ( message != ShellMessage.ScreenFrame )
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

        // All static progress is reset here so the next visit starts with the intro again.
        done = true;
        ShellVideo.CloseAll();
        menu.Dispose();
        trainingAmbience?.Dispose();
        trainingAmbience = null;
        trainingTipsShown = false;
        trainerTake = 0;
        trainerIdleCountdown = -1;
        trainingButtonsShown = false;
        trainingExitVideo = -1;
        shell.Unregister( this );
        shell.PostMessage( message, ShellMessage.CadetTraining );
    }
}
