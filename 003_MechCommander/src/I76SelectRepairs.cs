using System;
using System.Collections.Generic;

/// <summary>Parts repairs roster.</summary>
public sealed class I76SelectRepairs
{
    private ShellMain shell;
    private int baseCost;
    private List<ShellImage> frame;
    private List<ShellImage>[] panes;
    private I76Trip.PtrList marked;

    const int Left = 16;
    const int Top = 96;
    const int Width = 608;
    const int Height = 288;
    const int Frame6 = 6;
    const int RowStep = 17;
    const int Ok = 6;
    const int Cancel = 7;

    /// <summary>Creates the repairs list screen.</summary>
    public I76SelectRepairs(ShellMain shell)
    {
        // Builds the screen at once: shadows, backing picture and every pane; Close must run
        // before the screen is dropped or the drawn images stay on the overlay.
        this.shell = shell;

        frame = new List<ShellImage>();
        panes = new List<ShellImage>[6];
        marked = new I76Trip.PtrList(64);

        // clear any old saved status...
        for (int i = 0, c = I76Trip.TripParts.Count; i < c; i++)
            I76Trip.TripParts[i].SavedStatus = null;

        // the base cost due to time...
        baseCost = I76Trip.SumMarkedCost();

        // on screen dimming...
        frame.Add(ShellImage.Add(shell.View.Overlay,
            new VfxImage(Width, 12, 15), 28, 384, "I76 repairs shadow", null));
        frame.Add(ShellImage.Add(shell.View.Overlay,
            new VfxImage(12, Height, 15), 624, 108, "I76 repairs shadow", null));

        // draw the backing picture...
        byte[] data = shell.Database.GetItem(36);
        // The backing picture is drawn only when item 36 holds a valid frame 6; otherwise the
        // panes are drawn with no picture behind them.
        if (VfxShape.IsValid(data, Frame6))
        {
            VfxImage picture = VfxShape.Decode(data, Frame6, out _, out _);
            frame.Add(ShellImage.Add(shell.View.Overlay,
                picture, Left, Top, "I76 repairs", null));
        }
        // fill the panes with colour coded names...
        for (int i = 0; i < panes.Length; i++)
        {
            panes[i] = new List<ShellImage>();
            DrawPane(i);
        }
    }

    // selects the given pane list...
    static I76Trip.PtrList PaneList(int pane)
    {
        switch (pane)
        {
            case 0: return I76Trip.ListEngine;
            case 1: return I76Trip.ListSpecials;
            case 2: return I76Trip.ListWeapons;
            case 3: return I76Trip.ListTires;
            case 4: return I76Trip.ListBrake;
            case 5: return I76Trip.ListSusp;
        }
        // Pane indices 6 and 7 are the Ok and Cancel buttons, so they have no part list and fall
        // through to null.
        return null;
    }

    // voice played when there's no time left...
    const int NoTimeVoice = 79;

    // redraws the given pane...
    void DrawPane(int pane)
    {
        // clean up any possible old text...
        foreach (ShellImage i in panes[pane])
            if (i != null) UnityEngine.Object.Destroy(i.gameObject);
        // Rebuilt from scratch on every redraw, so each toggle costs one pane, not the whole
        // screen.
        panes[pane].Clear();

        // customized font in use at this screen...
        VfxFont font = I76Shell.Font(2);

        // panes without a list are skipped...
        I76Trip.PtrList pane_list = PaneList(pane);
        if (pane_list == null) return;

        // position of the first row...
        int x = Left + Panes[pane, 1] + 3;
        int y = Top + Panes[pane, 3] + 2;
        string text = "";

        // each part in the pane's list...
        foreach (I76Trip.Node node in pane_list.Live())
        {
            if (node?.Record != null)
            {
                I76Garage.HealthBar(panes[pane], shell, node, x, y, shell.View.Overlay);

                // Text keeps its last value when a status is not 1, 2 or 3, so such a row repeats
                // the previous row's label; before any match it stays empty and no text is drawn.
                if (node.Status == 1) text = "{ " + node.Record.Name;
                else if (node.Status == 2) text = "| " + node.Record.Name;
                else if (node.Status == 3) text = "} " + node.Record.Name;

                if (font != null && text != "")
                    panes[pane].Add(ShellText.AddOverlayText(font, x, y, text, ShellText.DefaultColors));
                // Rows advance only for nodes with a record, and Toggle maps a click to a row as
                // (y - Top - pane top) / 17, so both must count rows the same way.
                y += RowStep;
            }
        }
    }

    // left toggles, 6 accepts, 7 discards...
    public bool Frame(ShellMouse mouse)
    {
        if (!mouse.LeftPressed) return false;

        int index = -1;

        // The first pane whose box holds the cursor wins; the boxes of panes 4 and 5 overlap pane
        // 3 in x, so order decides those clicks.
        for (int i = 0; i < Panes.GetLength(0); i++)
        {
            if (Left + Panes[i,1] < mouse.X && mouse.X < Left + Panes[i, 2] &&
                Top + Panes[i,3] < mouse.Y && mouse.Y < Top + Panes[i, 4])
            {
                index = Panes[i,0];
                break;
            }
        }
        if (index != -1)
        {
            switch (index)
            {
                case Ok:
                    // stop the no time voice...
                    I76Shell.StopVoice(NoTimeVoice);

                    // move to the repair queue...
                    if (I76Trip.RepairQueue == null)
                        I76Trip.RepairQueue = new I76Trip.PtrList(64);

                    // Every marked part is queued once, set to status 3 and taken off the car
                    // slots.
                    foreach (I76Trip.Node item in marked.Live())
                    {
                        item.Status = 3;

                        if (I76Trip.RepairQueue.IndexOf(item) == -1)
                            I76Trip.RepairQueue.Insert(item, null);
                        
                        I76Trip.RemoveFromCarSlots(item);
                    }
                    // and remove the un-marked...
                    for (int i = I76Trip.RepairQueue.Count - 1; i >= 0; i--)
                    {
                        if (I76Trip.RepairQueue[i].Status != 3)
                            I76Trip.RepairQueue.Remove(I76Trip.RepairQueue[i]);
                    }
                    Close();
                    return true;

                case Cancel:
                    // stop the no time voice...
                    I76Shell.StopVoice(NoTimeVoice);

                    // discard any selections...
                    foreach (I76Trip.Node item in I76Trip.TripParts)
                    {
                        // Only parts touched on this screen have a saved status, so the rest keep
                        // their current state.
                        if (item.SavedStatus != null)
                            item.Status = item.SavedStatus.GetValueOrDefault();
                    }
                    Close();
                    return true;

                default:
                    // toggles if repairs possible...
                    Toggle(index, mouse.Y);
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Each row is { index, left, right, top, bottom }, offsets from Left and Top; rows 6 and 7 are
    /// the Ok and Cancel buttons.
    /// </summary>
    private static readonly int[,] Panes =
    {
        { 0, 10, 156, 31, 81 },
        { 1, 10, 156, 99, 251 },
        { 2, 157, 303, 49, 234 },
        { 3, 305, 451, 49, 234 },
        { 4, 448, 597, 31, 115 },
        { 5, 451, 597, 134, 200 },
        { 6, 298, 438, 262, 278 },
        { 7, 459, 598, 262, 278 },
    };
    

    // switches status between the 2 repair conditions...
    void Toggle(int pane, int y)
    { 
        I76Trip.PtrList pane_list = PaneList(pane);
        if (pane_list == null) return;

        // row under the cursor...
        int i = (y - Top - Panes[pane, 3]) / RowStep;
        // Example: a click 40 pixels below the pane top gives row 40 / 17 = 2.
        if (i < 0 || i >= pane_list.Count) return;

        I76Trip.Node node = pane_list[i];
        // Parts at full health cannot be toggled.
        if (node.Record.MaxHealth == node.Health) return;

        // total is based on the time per component...
        int total = baseCost;
        // The budget is 32 units; the check runs as the sum grows, so an unmarked part is refused
        // once the running total hits 32, while a marked part can still be turned off.
        foreach (I76Trip.Node item in marked.Live())
        {
            total += I76Trip.RepairCost(item);

            // only marked ones can be turned off...
            if (total >= 32 && node.Status != 3)
            {
                NoTime();
                return;
            }
        }
        if (node.Status == 3) // turn off...
        {
            // A part queued before this screen opened has no saved status; turning it off saves 3
            // and shows it as broken, and a second toggle restores 3.
            if (node.SavedStatus == null)
            {
                node.SavedStatus = node.Status;
                node.Status = 2; // broken spot...
            }
            else
            {
                node.Status = node.SavedStatus.GetValueOrDefault();
                node.SavedStatus = null;
            }
            // A part not in marked was counted in baseCost, so its cost comes off the base
            // instead.
            if (!marked.Remove(node))
            {
                // isn't one of the markers...
                baseCost -= I76Trip.RepairCost(node);
            }   
        }
        else // else turn it on and check if possible...
        {
            // Example: total 28 plus a cost of 5 gives 33, over 32, so the mark is refused.
            if (32 < I76Trip.RepairCost(node) + total)
            {
                NoTime();
                return;
            }
            if (node.SavedStatus == 3)
            {
                // queued before this screen opened, so it goes back to the base...
                node.SavedStatus = null;
                node.Status = 3;
                baseCost += I76Trip.RepairCost(node);
            }
            else
            {
                node.SavedStatus = node.Status;
                node.Status = 3;
                marked.Insert(node, null);
            }
        }
        DrawPane(pane);
    }

    // alerts the user that there's no time to do it...
    static void NoTime()
    {
        // Voice 78 is stopped first so the two voices never overlap.
        I76Shell.StopVoice(78);
        I76Shell.PlayVoice(NoTimeVoice);
    }
    
    public void Close()
    {
        foreach(ShellImage item in frame)
            if (item != null) UnityEngine.Object.Destroy(item.gameObject);
        
        frame.Clear();
        
        foreach (List<ShellImage> draws in panes)
        {
            if (draws != null)
            {
                foreach (ShellImage item in draws)
                    if (item != null) UnityEngine.Object.Destroy(item.gameObject);
                draws.Clear();
            }
        }
        // clears the saved status...
        foreach (I76Trip.Node item in I76Trip.TripParts)
            item.SavedStatus = null;
        // Saved statuses are dropped on both Ok and Cancel, so a reopened screen starts from the
        // committed statuses.
        marked.Clear();
    }
}
