using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The game picker, on the first start and after Change Game: one button for each install the
/// program finds (the MechWarrior 2 games' remembered folders that hold a complete copy, and the
/// Interstate '76 and Nitro Riders installs), then Quit, in the shell's grey chrome. The one
/// clicked becomes the game in use, remembered in gamefolder.txt, and the shell starts it.
/// </summary>
public sealed class ShellGamePicker : IShellScreen
{
    public const int Left = 170, Top = 90, Width = 300, TitleHeight = 30, RowHeight = 24, Margin = 10;

    public readonly struct Choice
    {
        public readonly MechWarriorGame Game;
        public readonly GameEdition Edition;
        /// <summary>The install folder; null for one found only in the registry.</summary>
        public readonly string Folder;
        public Choice(MechWarriorGame game, GameEdition edition, string folder) { Game = game; Edition = edition; Folder = folder; }
    }

    readonly ShellMain shell;
    readonly List<Choice> choices;
    VfxFont font;
    ShellImage shown;
    bool closed;

    ShellGamePicker(ShellMain shell, List<Choice> choices)
    {
        this.shell = shell;
        this.choices = choices;
    }

    public IReadOnlyList<Choice> Choices => choices;

    /// <summary>The view position of a row's middle: choice <paramref name="row"/>, or Quit
    /// after the last.</summary>
    public static Vector2Int RowCentre(int row)
    {
        return new Vector2Int(Left + Width / 2, Top + TitleHeight + row * RowHeight + RowHeight / 2);
    }

    public static ShellGamePicker Open(ShellMain shell)
    {
        var picker = new ShellGamePicker(shell, Find());
        picker.font = picker.FindFont();
        picker.Draw();
        return picker;
    }

    /// <summary>The installs there are. An Interstate '76 or Nitro Riders folder named in
    /// gamefolder.txt is checked first; the registry (which only Windows has) only without one.</summary>
    static List<Choice> Find()
    {
        var found = new List<Choice>();
        var current = MechWarriorGames.Current;
        foreach (var (game, edition, folder) in GameFiles.SavedInstalls())
        {
            // Each install is checked for its own game's files.
            MechWarriorGames.Current = game;
            if (GameFiles.Check(folder, edition).Count == 0) found.Add(new Choice(game, edition, folder));
        }
        MechWarriorGames.Current = current;
        string i76 = GameFiles.I76Folder;
        if (I76Files.Check(i76).Count == 0) found.Add(new Choice(MechWarriorGame.Interstate76, GameFiles.Edition, i76));
        else if (OperatingSystem.IsWindows() && I76Files.Valid) found.Add(new Choice(MechWarriorGame.Interstate76, GameFiles.Edition, null));
        string nitro = GameFiles.NitroFolder;
        if (NitroFiles.Check(nitro).Count == 0) found.Add(new Choice(MechWarriorGame.Interstate76Nitro, GameFiles.Edition, nitro));
        else if (OperatingSystem.IsWindows() && NitroFiles.Valid) found.Add(new Choice(MechWarriorGame.Interstate76Nitro, GameFiles.Edition, null));
        return found;
    }

    static string Label(Choice choice)
    {
        switch (choice.Game)
        {
            case MechWarriorGame.Interstate76: return "Interstate '76";
            case MechWarriorGame.Interstate76Nitro: return "Interstate '76 Nitro Riders";
            case MechWarriorGame.GBL: return "Ghost Bear's Legacy (" + GameEditions.Key(choice.Edition) + ")";
            case MechWarriorGame.Mercs: return "Mercenaries (" + GameEditions.Key(choice.Edition) + ")";
            default: return "MechWarrior 2 (" + GameEditions.Key(choice.Edition) + ")";
        }
    }

    /// <summary>No game is open yet, so the picker borrows a font from an install's database.</summary>
    VfxFont FindFont()
    {
        foreach (var choice in choices)
        {
            if (choice.Folder == null) continue;
            string path = choice.Game == MechWarriorGame.Interstate76 ? Path.Combine(choice.Folder, GameFilesManifest.Database)
                : choice.Game == MechWarriorGame.Interstate76Nitro ? Path.Combine(choice.Folder, NitroFiles.DatabaseName)
                : GameFiles.LocateIn(choice.Folder, choice.Edition, GameFilesManifest.Database);
            if (path == null || !GameFs.FileExists(path)) continue;
            using (var database = new MW2Database(path))
            {
                var fonts = ShellMain.FindFonts(database, 1);
                if (fonts.Count > 0) return fonts[0];
            }
        }
        return null;
    }

    void Draw()
    {
        int height = TitleHeight + (choices.Count + 1) * RowHeight + Margin;
        var image = new VfxImage(Width, height, ShellChrome.Face);
        ShellChrome.Bevel(image, 0, 0, Width, height);
        if (font != null)
            ShellChrome.Label(image, font, choices.Count > 0 ? "CHOOSE A GAME" : "NO GAME FOUND (GAMEFOLDER.TXT)", Margin, (TitleHeight - font.Height) / 2, ShellChrome.Text, true);
        for (int row = 0; row <= choices.Count; row++)
        {
            int y = TitleHeight + row * RowHeight;
            ShellChrome.Fill(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4, ShellChrome.ButtonFace);
            ShellChrome.Bevel(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4);
            string text = row < choices.Count ? Label(choices[row]) : "&Quit";
            if (font != null) ShellChrome.Label(image, font, text, Margin + 8, y + (RowHeight - font.Height) / 2, ShellChrome.Text, true);
        }
        shown = ShellImage.Add(shell.View.Overlay, image, Left, Top, "Game picker");
    }

    public void Frame(float deltaTime)
    {
        var mouse = shell.Mouse;
        if (!mouse.LeftPressed || mouse.X < Left + Margin || mouse.X >= Left + Width - Margin || mouse.Y < Top + TitleHeight) return;
        int row = (mouse.Y - Top - TitleHeight) / RowHeight;
        if (row < choices.Count) Choose(choices[row]);
        else if (row == choices.Count)
        {
            Close();
            shell.PostMessage(ShellMessage.Quit, ShellMessage.None);
        }
    }

    /// <summary>The game in use from now on, remembered as the last one played.</summary>
    internal void Choose(Choice choice)
    {
        Close();
        MechWarriorGames.Current = choice.Game;
        if (choice.Game == MechWarriorGame.Interstate76)
        {
            if (choice.Folder != null) I76Files.SetInstall(choice.Folder);
        }
        else if (choice.Game == MechWarriorGame.Interstate76Nitro)
        {
            if (choice.Folder != null) NitroFiles.SetInstall(choice.Folder);
        }
        // Selecting records the game as well as the edition; Interstate '76's keep the edition.
        GameFiles.SelectEdition(choice.Edition);
        shell.StartGame();
    }

    public void Interrupt(ShellMessage message) { Close(); }

    void Close()
    {
        if (closed) return;
        closed = true;
        if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
        shell.Unregister(this);
    }
}
