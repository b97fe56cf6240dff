/*
 * Shows a mission briefing typed out page by page, with buttons to launch, abort, skip or read the
 * remaining pages as a situation report. Draw builds the briefing file name from the scenario, or
 * uses a fixed name for a qualifying pilot. It loads the pages, keeps the first one as the typed
 * briefing and leaves the rest for an ArchiveReader. Frame alternates between typing the briefing
 * with its menu and running that reader, rebuilding the menu when the reader ends. Done disposes
 * every page and posts the result with Briefing as the source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public sealed class CampaignBriefingScreen : IShellScreen
{
    private const int AbortButton = 0;
    private const int SituationButton = 1;
    private const int LaunchButton = 2;
    private const int SkipButton = 3;
    private static readonly MenuButton[] BriefingButtons = { new MenuButton( 430, 450, 529, 474, 480, 455, "<~ABORT" ), new MenuButton( 110, 450, 209, 474, 160, 455, "<~SITUATION" ), new MenuButton( 270, 450, 369, 474, 320, 455, "<~LAUNCH" ), new MenuButton( 540, 450, 639, 474, 590, 455, "<~SKIP" ) };
    private static readonly int[] Backgrounds = { (int)ArchivedBackgrounds.WeNeedMasakasWhereverHeIs, (int)ArchivedBackgrounds.StraightSensorSweepMoveOut, (int)ArchivedBackgrounds.FinalBriefingOrderlyMovementWestward };
    /// <summary>
    /// Number of briefing buttons per campaign; Draw sets it to 3, hiding SKIP, unless the pilot
    /// has one specific callsign.
    /// </summary>
    private static readonly int[] counts = { 4, 4, 4 };
    private static readonly MenuButton[] SituationButtons = { new MenuButton( 110, 450, 209, 474, 160, 455, "<~EXIT" ), new MenuButton( 270, 450, 369, 474, 320, 455, "<~PREV PAGE" ), new MenuButton( 430, 450, 529, 474, 480, 455, "<~NEXT PAGE" ), new MenuButton( 510, 550, 609, 574, 560, 555, "" ) };
    private readonly ShellMain shell;
    private readonly List<ShellPage> pages = new List<ShellPage>();
    private ShellPage briefingPage;
    private ButtonMenu menu;
    private ArchiveReader situationReader;
    private int campaign;
    private bool done;

    private CampaignBriefingScreen( ShellMain shell )
    {
        this.shell = shell;
    }

    [RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.SubsystemRegistration )]
    private static void ResetStatics()
    {
        for ( var index = 0 ; index < counts.Length ; index++ )
        {
            counts[index] = 4;
        }
    }

    public static CampaignBriefingScreen Draw( ShellMain shell, string scenario, int campaign )
    {
        var screen = new CampaignBriefingScreen( shell )
        {
            campaign = campaign
        };
        int left;
        int bottom;
        int span;
        int pageHeight;
        // Text area per campaign: page height is the top minus bottom, so 400 for campaign 0, 372
        // for campaign 1 and 408 otherwise.
        switch ( campaign )
        {
            case 0:
                left = 88;
                bottom = 30;
                span = 454;
                pageHeight = 430 - bottom;
                break;
            case 1:
                left = 98;
                bottom = 51;
                span = 403;
                pageHeight = 423 - bottom;
                break;
            default:
                left = 88;
                bottom = 30;
                span = 454;
                pageHeight = 438 - bottom;
                break;
        }

        var pilot = PilotRoster.CurrentPilot;
        string briefingName;
        // A pilot at mission 15 with at least colonel rank gets a fixed briefing for campaigns 0
        // and 1 instead of the scenario's own.
        if ( pilot != null && pilot.Mission == 15 && pilot.Rank >= (int)RankId.Colonel )
        {
            if ( campaign == 0 )
            {
                briefingName = "KTWOBRF1";
            }
            else if ( campaign == 1 )
            {
                briefingName = "KTJFBRF1";
            }
            else
            {
                briefingName = "";
            }
        }
        else
        {
            // Takes up to four characters before any '.', pads with '_' and appends BRF1, so
            // "m3.scn" gives "m3__BRF1", uppercased to "M3__BRF1" when loaded.
            var scenarioName = new StringBuilder();
            for ( var index = 0 ; index < 4 && scenario != null && index < scenario.Length && scenario[index] != '.' ; index++ )
            {
                scenarioName.Append( scenario[index] );
            }

            while ( scenarioName.Length < 4 )
            {
                scenarioName.Append( '_' );
            }

            briefingName = scenarioName.ToString() + "BRF1";
        }

        TextPages.LoadTextPages( screen.pages, left, bottom, span, pageHeight, briefingName.ToUpperInvariant(), shell.BodyFont, "" );
        // With no briefing text the screen is skipped: LaunchSim is posted and null is returned
        // instead of a screen.
        if ( screen.pages.Count == 0 )
        {
            shell.PostMessage( ShellMessage.LaunchSim, ShellMessage.Briefing );
            return null;
        }

        // The first page is the typed briefing; only the pages after it are shown as the situation
        // report.
        screen.briefingPage = screen.pages[0];
        shell.View.LoadBackground( shell.Database, Backgrounds[campaign] );
        screen.pages.RemoveAt( 0 );
        ShellKeyboard.Flush();
        if ( pilot == null || pilot.Callsign != "FERRARI" )
        {
            counts[campaign] = 3;
        }
        else
        {
            counts[campaign] = 4;
        }
        screen.menu = new ButtonMenu( shell.BodyFont, BriefingButtons, counts[campaign] );
        // With no remaining pages the situation button is disabled, so the reader is never opened
        // on an empty list.
        if ( screen.pages.Count == 0 )
        {
            screen.menu.DisableButton( SituationButton );
        }

        screen.briefingPage.Restart();
        return screen;
    }

    public void Frame( float deltaTime )
    {
        var message = ShellMessage.ScreenFrame;
        var mouse = shell.Mouse;
        if ( situationReader == null )
        {
            // Typing speed follows shell.Passes, one TypeStep per pass, before the page is
            // flushed.
            for ( var index = 0 ; index < shell.Passes ; index++ )
            {
                briefingPage.TypeStep();
            }

            briefingPage.Flush();
            var button = menu.HitTest( mouse.X, mouse.Y );
            if ( button >= 0 && mouse.LeftPressed )
            {
                switch ( button )
                {
                    case LaunchButton:
                        message = ShellMessage.LaunchSim;
                        break;
                    case AbortButton:
                        message = ShellMessage.ReadyRoom;
                        break;
                    case SkipButton:
                        message = ShellMessage.Debrief;
                        break;
                    case SituationButton:
                        briefingPage.Hide();
                        menu.Dispose();
                        menu = null;
                        // The menu is disposed while the reader is open so its overlays do not sit
                        // over the reader's own buttons.
                        situationReader = new ArchiveReader( "", shell.BodyFont, -1, false, null, pages, SituationButtons, SituationButtons.Length );
                        break;
                }
            }
        }
        else
        {
            var archiveMessage = situationReader.Run();
            if ( archiveMessage == ShellMessage.Quit )
            {
                message = ShellMessage.Quit;
            }

            if ( archiveMessage == ShellMessage.MainMenu )
            {
                message = ShellMessage.MainMenu;
            }

            // Any non-Archive result closes the reader; Quit and MainMenu also end the screen, and
            // everything else returns to the restarted briefing.
            if ( archiveMessage != ShellMessage.Archive )
            {
                situationReader.Dispose();
                situationReader = null;
                menu = new ButtonMenu( shell.ButtonFont, BriefingButtons, counts[campaign] );
                briefingPage.Restart();
            }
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

        // Guarded by done so the pages and menu are disposed only once even if Interrupt follows
        // Frame.
        done = true;
        situationReader?.Dispose();
        situationReader = null;
        briefingPage.Dispose();
        foreach ( var page in pages )
        {
            page.Dispose();
        }

        menu?.Dispose();
        shell.Unregister( this );
        shell.PostMessage( message, ShellMessage.Briefing );
    }
}
