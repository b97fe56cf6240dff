using System;
using System.Collections.Generic;
using System.IO;
using MechCommander;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The Mercenaries shell: the career its screens work on, the screens by their ids, and the
/// fonts and colours they draw with. A screen's message is the id of the screen to go to, with
/// the sender's id beside it; an id with no screen here goes to the office.
/// </summary>
public static class MercsShell
{
    public const int Quit = 0xC002;
    public const int Launch = 0xC011;
    public const int Registration = 0xC013;
    public const int ArmsDealer = 0xC01E;
    public const int Inventory = 0xC01F;
    /// <summary>The office the contracts and the inventory leave to.</summary>
    public const int Office = 0xC021;
    public const int Contracts = 0xC024;
    public const int News = 0xC026;
    public const int InstantAction = 0xC029;

    /// <summary>The world the instant action screen writes for its mission.</summary>
    const string InstantActionWorld = "RAN0";

    static readonly Dictionary<int, Action<ShellMain, int>> Screens = new Dictionary<int, Action<ShellMain, int>>
    {
        { Registration, MercsRegistration.Open },
        { ArmsDealer, MercsArmsDealer.Open },
        { Inventory, MercsInventory.Open },
        { Contracts, MercsContracts.Open },
        { News, MercsNews.Open },
        { InstantAction, MercsInstantAction.Open },
    };

    static MW2Database s_fontsOf;
    static readonly Dictionary<int, VfxFont> s_fonts = new Dictionary<int, VfxFont>();
    static MW2Database s_shellFix;
    static bool s_shellFixRead;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        s_fontsOf = null;
        s_fonts.Clear();
        s_shellFix?.Dispose();
        s_shellFix = null;
        s_shellFixRead = false;
    }

    public static ShellMessage Message(int id) => (ShellMessage)id;

    /// <summary>The career is taken up where it was saved, or begun; a registered unit starts at
    /// its newspaper, a new one at the registration.</summary>
    public static void Boot(ShellMain shell)
    {
        if (MercsGame.Current == null)
            MercsGame.Current = File.Exists(MercsGame.SaveFile) ? MercsGame.Load(MercsGame.SaveFile) : null;
        if (MercsGame.Current == null)
            MercsGame.Current = new MercsGame();
        // The last mission's wrecks are salvaged.
        if (MercsSalvage.Take(MercsGame.Current) > 0) Save();
        // A contract flown is paid and closed.
        if (MercsContract.Settle(MercsGame.Current)) Save();
        shell.PostMessage(Message(MercsGame.Current.Registered ? News : Registration), ShellMessage.None);
    }

    public static void Dispatch(ShellMain shell, ShellMessage message, ShellMessage wParam)
    {
        int id = (int)message, back = (int)wParam;
        // A shell with nothing on it starts over.
        if (message == ShellMessage.MainMenu || MercsGame.Current == null)
        {
            Boot(shell);
            return;
        }
        if (Screens.TryGetValue(id, out var open))
        {
            MercsGame.Current.PreviousScreen = back;
            open(shell, back);
            return;
        }
        switch (id)
        {
            case Quit:
                Save();
                shell.PostMessage(ShellMessage.Quit, message);
                return;
            case Launch:
                // The instant action flies its own world; the office, the contract taken.
                string world = back == InstantAction ? InstantActionWorld : MercsContract.Launch(MercsGame.Current);
                if (world == null)
                {
                    Debug.LogWarning("MercsShell: no contract with a mission to launch; to the office");
                    id = Office;
                    break;
                }
                Save();
                SimHandoff.Write(world);
                SceneManager.LoadScene(WorldScene.Scene);
                return;
        }
        if (id != Office) Debug.Log(string.Format("MercsShell: 0x{0:x} isn't ported yet; to the office", id));
        MercsGame.Current.PreviousScreen = back;
        shell.Register(ShellRoom.Open(shell, Message(Office)));
    }

    static void Save()
    {
        try
        {
            MercsGame.Current?.Save(MercsGame.SaveFile);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("MercsShell: the career wasn't saved: " + e.Message);
        }
    }

    /// <summary>The font in a database item of the shell's database; null when there is none.</summary>
    public static VfxFont Font(ShellMain shell, int item)
    {
        var database = shell != null ? shell.Database : null;
        if (database == null) return null;
        if (s_fontsOf != database)
        {
            s_fonts.Clear();
            s_fontsOf = database;
        }
        if (!s_fonts.TryGetValue(item, out var font))
        {
            var data = database.GetItem(item);
            // A font holds its height at 8 and its glyph table from 16.
            s_fonts[item] = font = data != null && data.Length > 16 ? new VfxFont(data) : null;
        }
        return font;
    }

    /// <summary>Text colours: the glyphs' ink (1) in the palette entry given, their ground
    /// see-through.</summary>
    public static byte[] Colors(int color)
    {
        var colors = ShellText.IdentityExcept(0, 255);
        colors[1] = (byte)color;
        return colors;
    }

    /// <summary>SHELLFIX.MW2, the reworked screens' own database; null when the install has none.</summary>
    public static MW2Database ShellFix
    {
        get
        {
            if (!s_shellFixRead)
            {
                s_shellFixRead = true;
                string path = GameFiles.Locate(GameFilesManifest.ShellFix);
                s_shellFix = path != null && GameFs.FileExists(path) ? new MW2Database(path) : null;
            }
            return s_shellFix;
        }
    }

    /// <summary>The install carries the reworked screens.</summary>
    public static bool ReworkedLayout => ShellFix != null;

    /// <summary>The Titanium edition's screens place some pictures higher.</summary>
    public static bool TitaniumLayout => GameEditions.IsTitanium(GameFiles.Edition);
}
