using System;
using System.Collections.Generic;

/// <summary>
/// Pages through text with EXIT, PREV PAGE, NEXT PAGE and BACK buttons (the buttons in that
/// order). The text is either pages laid out by the caller, or entries of an archive file (a
/// database of text items), whose links (\a) open other entries; BACK returns along the entries
/// followed. Run reports Archive while the reader is in use.
/// </summary>
public sealed class ArchiveReader : IDisposable
{
    const int ExitButton = 0, PrevButton = 1, NextButton = 2, BackButton = 3;
    /// <summary>Where an archive entry's text is laid out: clear of the reader's buttons.</summary>
    const int Left = 88, Top = 30, PageWidth = 454, PageHeight = 320;

    readonly VfxFont font;
    readonly bool links;
    readonly byte[] banner;
    readonly ButtonMenu menu;
    readonly MW2Database archive;
    readonly List<ShellPage> made = new List<ShellPage>();
    readonly Stack<int> followed = new Stack<int>();
    List<ShellPage> pages;
    int item, page = -1;

    /// <param name="archiveFile">The archive in the game's folder, or empty for the given pages.</param>
    /// <param name="firstItem">The archive's entry to open first; below 0 for the given pages.</param>
    /// <param name="links">Whether the text's links are followed.</param>
    /// <param name="banner">A picture shown over each page, or null.</param>
    public ArchiveReader(string archiveFile, VfxFont font, int firstItem, bool links, byte[] banner,
        List<ShellPage> pages, MenuButton[] buttons, int count)
    {
        this.font = font;
        this.links = links;
        this.banner = banner;
        menu = new ButtonMenu(font, buttons, count);
        // The buttons past count come up only when there is a page or an entry to go back to.
        for (int i = count; i < buttons.Length; i++)
        {
            menu.AddButton(buttons[i], i);
            menu.DisableButton(i);
        }
        if (!string.IsNullOrEmpty(archiveFile) && firstItem >= 0)
        {
            archive = new MW2Database(GameFiles.Locate(archiveFile));
            Open(firstItem);
        }
        else
        {
            this.pages = pages ?? new List<ShellPage>();
            ShowPage(0);
        }
    }

    /// <summary>An archive entry, laid out anew, from its first page.</summary>
    void Open(int entry)
    {
        Hide();
        foreach (var old in made) old.Dispose();
        made.Clear();
        item = entry;
        TextPages.LayoutTextPages(archive.ReadItemString(entry, 0) ?? "", made, font, ShellText.IdentityExcept(0, 255),
            Left, Top, PageWidth, PageHeight, "");
        if (banner != null) foreach (var each in made) each.SetBanner(banner);
        pages = made;
        page = -1;
        if (followed.Count > 0) menu.EnableButton(BackButton);
        ShowPage(0);
    }

    void ShowPage(int index)
    {
        Hide();
        if (index < 0 || index >= pages.Count) return;
        page = index;
        pages[page].Restart();
        if (page > 0) menu.EnableButton(PrevButton); else menu.DisableButton(PrevButton);
        if (page + 1 < pages.Count) menu.EnableButton(NextButton); else menu.DisableButton(NextButton);
    }

    void Hide()
    {
        if (page >= 0 && page < pages.Count) pages[page].Hide();
        page = -1;
    }

    public ShellMessage Run()
    {
        var shell = ShellMain.Instance;
        var mouse = shell.Mouse;
        if (page >= 0)
        {
            for (int pass = 0; pass < shell.Passes; pass++) pages[page].TypeStep();
            pages[page].Flush();
        }
        int button = menu.HitTest(mouse.X, mouse.Y);
        if (!mouse.LeftPressed) return ShellMessage.Archive;
        switch (button)
        {
            case ExitButton:
                return ShellMessage.ReaderExit;
            case PrevButton:
                ShowPage(page - 1);
                break;
            case NextButton:
                ShowPage(page + 1);
                break;
            case BackButton:
                if (followed.Count == 0) return ShellMessage.ReaderBack;
                Open(followed.Pop());
                break;
            default:
                if (links && archive != null && page >= 0)
                    foreach (var link in pages[page].Links)
                        if (mouse.X >= link.Left && mouse.X < link.Right && mouse.Y >= link.Top && mouse.Y < link.Bottom)
                        {
                            followed.Push(item);
                            Open(link.Id);
                            break;
                        }
                break;
        }
        return ShellMessage.Archive;
    }

    /// <summary>Takes the reader off the screen. Pages the caller gave stay the caller's.</summary>
    public void Dispose()
    {
        Hide();
        menu.Dispose();
        foreach (var each in made) each.Dispose();
        made.Clear();
        archive?.Dispose();
    }
}
