using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The game picker, on the first start and after Change Game: one button for each install the
/// program finds (the MechWarrior 2 games' remembered folders that hold a complete copy, and the
/// Interstate '76 and Nitro Riders installs), then Install from disc and Quit, in the shell's
/// grey chrome. The one clicked becomes the game in use, remembered in gamefolder.txt, and the
/// shell starts it. Installing asks for the disc (a drive, a folder or an .iso/.cue image),
/// copies the game it holds beside the program, rips its audio tracks and starts that game.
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
    ShellImage shown, status;
    bool closed;

    ShellGamePicker(ShellMain shell, List<Choice> choices)
    {
        this.shell = shell;
        this.choices = choices;
    }

    public IReadOnlyList<Choice> Choices => choices;

    /// <summary>The view position of a row's middle: choice <paramref name="row"/>, then
    /// Install from disc, then Quit.</summary>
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
        int height = TitleHeight + (choices.Count + 2) * RowHeight + Margin;
        var image = new VfxImage(Width, height, ShellChrome.Face);
        ShellChrome.Bevel(image, 0, 0, Width, height);
        string title = choices.Count > 0 ? "CHOOSE A GAME" : "NO GAME FOUND (GAMEFOLDER.TXT)";
        if (font != null)
            ShellChrome.Label(image, font, title, Margin, (TitleHeight - font.Height) / 2, ShellChrome.Text, true);
        var texts = new List<string>();
        for (int row = 0; row <= choices.Count + 1; row++)
        {
            int y = TitleHeight + row * RowHeight;
            ShellChrome.Fill(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4, ShellChrome.ButtonFace);
            ShellChrome.Bevel(image, Margin, y + 2, Width - Margin * 2, RowHeight - 4);
            string text = row < choices.Count ? Label(choices[row]) : row == choices.Count ? "&Install from disc..." : "&Quit";
            if (font != null) ShellChrome.Label(image, font, text, Margin + 8, y + (RowHeight - font.Height) / 2, ShellChrome.Text, true);
            texts.Add(text);
        }
        shown = ShellImage.Add(shell.View.Overlay, image, Left, Top, "Game picker");
        // Without an install's font, the title and the rows are IMGUI labels.
        if (font != null) return;
        ShellGuiLabel.Add(shown.gameObject, Left + Margin, Top + (TitleHeight - 20) / 2, title);
        for (int row = 0; row < texts.Count; row++)
            ShellGuiLabel.Add(shown.gameObject, Left + Margin + 8, Top + TitleHeight + row * RowHeight + (RowHeight - 20) / 2, texts[row]);
    }

    public void Frame(float deltaTime)
    {
        var mouse = shell.Mouse;
        if (!mouse.LeftPressed || mouse.X < Left + Margin || mouse.X >= Left + Width - Margin || mouse.Y < Top + TitleHeight) return;
        int row = (mouse.Y - Top - TitleHeight) / RowHeight;
        if (row < choices.Count) Choose(choices[row]);
        else if (row == choices.Count)
            ShellTextEdit.Begin(shell, font, Left, StatusTop, "", ShellText.DefaultColors, 260, 640 - Left, (result, text) => { if (result == 1 && text.Trim().Length > 0) Install(text.Trim()); });
        else if (row == choices.Count + 1)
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

    /// <summary>The line under the picker where the disc's path is typed and what went wrong is said.</summary>
    int StatusTop => Top + TitleHeight + (choices.Count + 2) * RowHeight + Margin + 4;

    void Say(string text)
    {
        if (status != null) UnityEngine.Object.Destroy(status.gameObject);
        status = ShellText.AddOverlayText(font, Left, StatusTop, text, ShellText.DefaultColors);
    }

    /// <summary>Copies the game on <paramref name="disc"/> into the app folder, its cabinets
    /// unpacked and its CD audio ripped to the game's music folder, and starts it.</summary>
    void Install(string disc)
    {
        // The disc's edition: the first game and edition it is a complete copy of.
        var current = MechWarriorGames.Current;
        Choice? found = null;
        foreach (MechWarriorGame game in MechWarriorGames.All)
            foreach (GameEdition edition in GameEditions.All)
            {
                if (found != null || !MechWarriorGames.OnEdition(game, edition)) continue;
                MechWarriorGames.Current = game;
                if (GameFiles.Check(disc, edition).Count == 0) found = new Choice(game, edition, Path.Combine(GameFiles.AppFolder, DiscInstaller.DefaultFolderName(edition)));
            }
        MechWarriorGames.Current = current;
        if (found == null) { Say("NO GAME FOUND ON " + disc.ToUpperInvariant()); return; }
        var choice = found.Value;
        MechWarriorGames.Current = choice.Game;
        try
        {
            var files = DiscInstaller.Files(disc, choice.Edition);
            if (DiscInstaller.Size(disc, files) > DiscInstaller.FreeSpace(choice.Folder)) throw new IOException("Not enough space for " + choice.Folder);
            var copied = new DiscInstaller.Counter();
            foreach (string file in files)
                DiscInstaller.Copy(Path.Combine(disc, file), Path.Combine(choice.Folder, file), copied, () => false);
            string staging = Path.Combine(Path.GetTempPath(), "MekEngine-cabinets");
            foreach (string first in DiscInstaller.Cabinets(disc))
            {
                var (cabinet, inside) = DiscInstaller.OpenCabinet(disc, first, staging);
                if (cabinet == null) continue;
                foreach (var file in inside) DiscInstaller.Extract(cabinet, file, Path.Combine(choice.Folder, file.path), copied);
            }
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // A drive's audio tracks become the numbered files the game's music is played from.
            var tracks = GameFs.ImageOf(disc) == null ? CdAudio.AudioTracks(disc) : new List<CdAudio.Track>();
            if (tracks.Count > 0)
            {
                string redbook = GameFiles.RedbookFolder.Length > 0 ? GameFiles.RedbookFolder : Path.Combine(choice.Folder, "redbook");
                Directory.CreateDirectory(redbook);
                foreach (var track in tracks) CdAudio.Rip(disc, track, Path.Combine(redbook, "Track" + track.number.ToString("00") + ".wav"), copied, () => false);
                GameFiles.RedbookFolder = redbook;
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            MechWarriorGames.Current = current;
            Say(e.Message.ToUpperInvariant());
            return;
        }
        GameFiles.SelectEdition(choice.Edition);
        GameFiles.SetRoot(choice.Folder);
        Choose(choice);
    }

    public void Interrupt(ShellMessage message) { Close(); }

    void Close()
    {
        if (closed) return;
        closed = true;
        if (shown != null) UnityEngine.Object.Destroy(shown.gameObject);
        if (status != null) UnityEngine.Object.Destroy(status.gameObject);
        shell.Unregister(this);
    }
}
