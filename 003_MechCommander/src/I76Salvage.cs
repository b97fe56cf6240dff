/*
 * Three between-mission screens share one base that owns the click sound, the drawn images and a
 * tutorial overlay. Each screen's Frame reads the shell mouse and matches clicks against tables of
 * rectangles: salvage moves parts between paired boxes, the next-mission screen saves the vehicle,
 * and vehicle choice loads a car file. Drawing is all-or-nothing, because Clear drops every image
 * before a redraw. Trip state lives in shared statics, so scroll positions and part lists outlive
 * a screen. Leave tears everything down, unregisters the screen and posts the leave message.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Base of the screens between missions: background, click sound,
/// text and shape images, a tutorial overlay and the button hit test.
/// </summary>
public abstract class I76TripScreen : IShellScreen
{
    /// <summary>
    /// Database item holding the click sample; the constructor reads it once per screen.
    /// </summary>
    protected const int ClickSound = 82;
    /// <summary>
    /// Pixel height of one list row. Draw steps by it and HitRow divides by it, so drawn rows and
    /// clickable rows stay aligned.
    /// </summary>
    protected const int RowStep = 17;

    protected readonly ShellMain Shell;
    private readonly int self;
    private readonly ShellSample click;
    /// <summary>
    /// All text and shape images of the current view. Clear destroys them together, so every redraw
    /// rebuilds the whole screen.
    /// </summary>
    private readonly System.Collections.Generic.List<ShellImage> images = new System.Collections.Generic.List<ShellImage>();
    /// <summary>
    /// Overlay images of the open tutorial page. While this list is non-empty, TutorialFrame
    /// reports a tutorial as up and takes the clicks.
    /// </summary>
    private readonly System.Collections.Generic.List<ShellImage> tutorial = new System.Collections.Generic.List<ShellImage>();
    private System.Action tutorialDone;

    public abstract void Frame(float deltaTime);

    protected I76TripScreen(ShellMain shell, int self, int background)
    {
        Shell = shell;
        this.self = self;
        // When the item is missing, click stays null and both Click and Leave skip it.
        byte[] sample = shell.Database.GetItem(ClickSound);
        if (sample != null)
        {
            click = new ShellSample(shell.gameObject, sample, "I76 trip click", SoundMods.Item(shell.Database, ClickSound));
        }
        shell.View.LoadBackground(shell.Database, background);
    }

    protected void Clear()
    {
        // Destroys each image's game object, skipping null entries, then empties the list so the
        // next drawing starts fresh.
        foreach (ShellImage image in images)
        {
            if (image != null)
            {
                UnityEngine.Object.Destroy(image.gameObject);
            }
        }
        images.Clear();
    }

    protected void Text(int font, int x, int y, string text)
    {
        VfxFont vfx = I76Shell.Font(font);
        if (vfx != null && !string.IsNullOrEmpty(text))
        {
            images.Add(ShellText.AddText(vfx, x, y, text, ShellText.DefaultColors));
        }
    }

    protected void Shape(int item, int frame, int x, int y)
    {
        byte[] bytes = Shell.Database.GetItem(item);
        if (!VfxShape.IsValid(bytes, frame))
        {
            return;
        }
        VfxImage image = VfxShape.Decode(bytes, frame, out _, out _);
        images.Add(ShellImage.Add(Shell.View.Glyphs, image, x, y, string.Format("I76 {0:x}", item)));
    }

    protected void Click()
    {
        if (click != null)
        {
            click.Start();
        }
    }

    /// <summary>
    /// Shows a tutorial page with its shadows over the screen; done runs
    /// once the page is closed, or at once when the page is missing.
    /// </summary>
    protected void Tutorial(int id, Action done)
    {
        byte[] shape = Shell.Database.GetItem(0x24);
        if (!VfxShape.IsValid(shape, id))
        {
            if (done != null)
            {
                done();
            }
            return;
        }
        // Two plain images along the page's bottom and right edges form its shadow. The page
        // itself sits at (179, 194), which TutorialFrame uses as the origin of its close area.
        tutorial.Add(ShellImage.Add(Shell.View.Overlay, new VfxImage(282, 6, 15), 185, 286, "I76 tutorial shadow"));
        tutorial.Add(ShellImage.Add(Shell.View.Overlay, new VfxImage(6, 92, 15), 461, 200, "I76 tutorial shadow"));
        VfxImage image = VfxShape.Decode(shape, id, out _, out _);
        tutorial.Add(ShellImage.Add(Shell.View.Overlay, image, 179, 194, string.Format("I76 tutorial {0:x}", id)));
        tutorialDone = done;
    }

    protected bool TutorialFrame()
    {
        if (tutorial.Count == 0)
        {
            return false;
        }
        ShellMouse mouse = Shell.Mouse;
        if (mouse.LeftPressed)
        {
            // The click is made relative to the page corner; the close area is the open rectangle
            // between these offsets.
            int x = mouse.X - 179;
            int y = mouse.Y - 194;
            if (x > 0x77 && x < 0xA1 && y > 0x3D && y < 0x4D)
            {
                // The page is removed and the callback cleared before it runs, so a callback that
                // opens another tutorial or leaves the screen starts from a clean state.
                CloseTutorial();
                Action done = tutorialDone;
                tutorialDone = null;
                if (done != null)
                {
                    done();
                }
            }
        }
        // Returns true while a page is up, even without a click, so the caller skips its own input
        // for this frame.
        return true;
    }

    private void CloseTutorial()
    {
        foreach (ShellImage image in tutorial)
        {
            if (image != null)
            {
                UnityEngine.Object.Destroy(image.gameObject);
            }
        }
        tutorial.Clear();
    }

    /// <summary>
    /// Each row is id, x1, x2, y1, y2 with exclusive bounds, and the first row containing the point
    /// wins. Example: the salvage Buttons table maps (400, 460) to 12, while (331, 460) misses
    /// because the edge is excluded.
    /// </summary>
    protected static int HitTest(int[,] table, int x, int y)
    {
        for (int b = 0; b < table.GetLength(0); b++)
        {
            if (table[b, 1] < x && x < table[b, 2] && table[b, 3] < y && y < table[b, 4])
            {
                return table[b, 0];
            }
        }
        return -1;
    }

    public void Interrupt(ShellMessage message)
    {
        Leave((int)message);
    }

    protected void Leave(int message)
    {
        // Tutorial and drawn images go first, then the sound; the message is posted only after
        // Unregister.
        CloseTutorial();
        Clear();
        if (click != null)
        {
            click.Dispose();
        }
        Shell.Unregister(this);
        Shell.PostMessage(I76Shell.Message(message), I76Shell.Message(self));
    }
}

/// <summary>
/// Twelve boxes of parts. Boxes 0 to 5 show their whole live list and boxes 6 to 11 scroll.
/// Clicking a part moves it to the paired box in Other: 0–6, 1–8, 2–7, 3–9, 4–10 and 5–11.
/// </summary>
public sealed class I76Salvage : I76TripScreen
{
    /// <summary>
    /// Animation frame (0 to 4) for each of the three repair bar images, picked once per screen so
    /// every redraw uses the same frame.
    /// </summary>
    private readonly int[] barFrame = new int[3];

    private I76Salvage(ShellMain shell) : base(shell, 0xC017, I76Trip.NextMission == 5 ? 30 : 3)
    {
        for (int i = 0; i < 3; i++)
        {
            barFrame[i] = UnityEngine.Random.Range(0, 0x8000) % 5;
        }
        // Read before BuildBoxes, so the tutorial below shows only on the visit that first builds
        // the boxes.
        bool first = !I76Trip.BoxesBuilt;
        I76Trip.BuildBoxes();
        Draw();
        if (I76Trip.Mission == 1 && !I76Trip.BookmarkLoaded)
        {
            I76Shell.PlayVoice(73);
        }
        if (I76Trip.Mission == 4 && first && I76Trip.Result == 1)
        {
            Tutorial(33, null);
        }
    }

    public static I76Salvage Open(ShellMain shell)
    {
        return new I76Salvage(shell);
    }

    /// <summary>
    /// Maps scrolling boxes 6 to 11 to indices 0 to 5 into SalvageScroll and Arrows; fixed boxes
    /// give -1.
    /// </summary>
    private static int ArrowIndex(int box)
    {
        switch (box)
        {
            case 6: return 0;
            case 7: return 1;
            case 8: return 2;
            case 9: return 3;
            case 10: return 4;
            case 11: return 5;
        }
        return -1;
    }

    private void Draw()
    {
        // Rebuilds every image from the box lists; boxes without a list are skipped.
        Clear();
        for (int i = 0; i < Boxes.GetLength(0); i++)
        {
            I76Trip.PtrList list = I76Trip.BoxList(i);
            if (list == null)
            {
                continue;
            }
            int x = Boxes[i, 2] + 2;
            int y = Boxes[i, 4] + 1;
            int arrow = ArrowIndex(i);
            if (arrow < 0)
            {
                // Fixed boxes draw their live parts from the top down, and parts of status 1, 2 or
                // 3 get a marker character before the name.
                string prefix = "";
                foreach (I76Trip.Node node in list.Live())
                {
                    if (node == null || node.Record == null)
                    {
                        continue;
                    }
                    Bar(node, x, y);
                    if (node.Status == 1)
                    {
                        prefix = "{ " + node.Record.Name;
                    }
                    else if (node.Status == 2)
                    {
                        prefix = "| " + node.Record.Name;
                    }
                    else if (node.Status == 3)
                    {
                        prefix = "} " + node.Record.Name;
                    }
                    Text(2, x, y, prefix);
                    y += RowStep;
                }
                continue;
            }
            // Only rows from the saved scroll up to the box's visible row count or the list's end
            // are drawn. Example: box 6 shows 2 rows, so scroll 2 on a list of 5 draws rows 2 and
            // 3.
            int scroll = I76Trip.SalvageScroll[arrow];
            for (int row = scroll; row < scroll + Boxes[i, 1] && row < list.Count; row++)
            {
                // y moves down before each row, so the first scrolled row sits one row below the
                // box top; HitRow subtracts one to match.
                y += RowStep;
                I76Trip.Node node = list[row];
                if (node == null || node.Record == null)
                {
                    continue;
                }
                Bar(node, x, y);
                Text(2, x, y, node.Record.Name);
            }
        }
    }

    /// <summary>
    /// Repair bar of a damaged part, one image per third of its health.
    /// </summary>
    private void Bar(I76Trip.Node node, int x, int y)
    {
        if (node.Health == node.Record.MaxHealth)
        {
            return;
        }
        // Example: MaxHealth 90 gives third 30; health 20 picks the first image, 45 the second and
        // 75 the third.
        double third = node.Record.MaxHealth / 3d;
        int bar = node.Health < third ? 0 : node.Health < third * 2 ? 1 : 2;
        Shape(0x21 + bar, barFrame[bar], x, y);
    }

    /// <summary>
    /// Row under the mouse, -1 when not on one, -2 or -3 when a scroll
    /// arrow moved the list; the scroll is kept inside the list.
    /// </summary>
    private static int HitRow(int box, int x, int y)
    {
        int arrow = ArrowIndex(box);
        if (arrow < 0)
        {
            // Fixed boxes take the row from the offset below the box top; 40 pixels down gives row
            // 2.
            return (y - Boxes[box, 4]) / RowStep;
        }
        I76Trip.PtrList list = I76Trip.BoxList(box);
        // A reference into the shared scroll array, so the changes below persist across redraws
        // and screens.
        ref int scroll = ref I76Trip.SalvageScroll[arrow];
        if (Arrows[arrow, 0] < x && x < Arrows[arrow, 1] && Arrows[arrow, 2] < y && y < Arrows[arrow, 3])
        {
            // Up arrow: at the top, the scroll is restored to 0 and -1 reports nothing to redraw.
            if (--scroll < 0)
            {
                scroll = 0;
                return -1;
            }
            return -3;
        }
        if (Arrows[arrow, 4] < x && x < Arrows[arrow, 5] && Arrows[arrow, 6] < y && y < Arrows[arrow, 7])
        {
            scroll++;
            // Down arrow: the step is undone when fewer rows than the box shows would remain.
            // Example: 10 parts in a 9-row box go from scroll 0 to 1 (-2); the next click tries 2,
            // which leaves 8 rows, so it reverts to 1 (-1).
            if ((list?.Count ?? 0) - scroll < Boxes[box, 1])
            {
                scroll--;
                return -1;
            }
            return -2;
        }
        // Clicks above the up arrow's bottom or below the down arrow's top lie outside the list
        // rows.
        if (y < Arrows[arrow, 3] || y > Arrows[arrow, 6])
        {
            return -1;
        }
        // Example: with scroll 3, a click 20 pixels below the box top gives 3 - 1 + 1 = row 3, the
        // first drawn row.
        return scroll - 1 + ((y - Boxes[box, 4]) / RowStep);
    }

    public override void Frame(float deltaTime)
    {
        if (TutorialFrame())
        {
            return;
        }
        ShellMouse mouse = Shell.Mouse;
        if (!mouse.LeftPressed)
        {
            return;
        }
        int button = HitTest(Buttons, mouse.X, mouse.Y);
        if (button == 12)
        {
            Click();
            Accept();
            return;
        }
        if (button == 13)
        {
            Click();
            I76Options.GoFromTrip(Shell);
            return;
        }
        // The first box containing the pointer wins; boxes are tested in table order.
        for (int i = 0; i < Boxes.GetLength(0); i++)
        {
            if (Boxes[i, 2] < mouse.X && mouse.X < Boxes[i, 3] && Boxes[i, 4] < mouse.Y && mouse.Y < Boxes[i, 5])
            {
                int row = HitRow(i, mouse.X, mouse.Y);
                if (row == -1)
                {
                    return;
                }
                int other = Other[i];
                // Negative scroll codes skip the move but still click and redraw, and a move that
                // MovePart refuses does nothing. The target's scroll flag and visible row count
                // are passed with the move.
                if (row >= 0 && !I76Trip.MovePart(I76Trip.BoxList(i), I76Trip.BoxList(other), row, ArrowIndex(other) >= 0, Boxes[other, 1]))
                {
                    return;
                }
                Click();
                Draw();
                return;
            }
        }
    }

    private void Accept()
    {
        I76Shell.StopVoice(73);
        if (I76Trip.Mission == 1 && !I76Trip.SalvageTaken && !I76Trip.BookmarkLoaded)
        {
            I76Shell.PlayVoice(74);
            // Mission 1 without salvage asks first. Result 0 plays one voice and leaves; any other
            // result plays another and keeps the screen open.
            ShellDialog.ShowMessage("Leave without taking salvage?#Yes|No", result =>
            {
                I76Shell.StopVoice(74);
                if (result != 0)
                {
                    I76Shell.PlayVoice(76);
                    return;
                }
                I76Shell.PlayVoice(75);
                ToGarage();
            });
            return;
        }
        I76Shell.PlayVoice(77);
        ToGarage();
    }

    private void ToGarage()
    {
        if (I76Trip.Mission == 2 && I76Trip.Result == 1 && !I76Trip.Tutorial20Shown)
        {
            // The flag is set before showing, so this tutorial appears only once, and leaving
            // waits until its page is closed.
            I76Trip.Tutorial20Shown = true;
            Tutorial(32, () => Leave(0xC00F));
            return;
        }
        Leave(0xC00F);
    }

    // box, visible rows, x1, x2, y1, y2
    private static readonly int[,] Boxes =
    {
        { 0, 3, 25, 172, 34, 85 },
        { 1, 9, 25, 172, 103, 255 },
        { 2, 11, 173, 318, 51, 238 },
        { 3, 11, 320, 465, 50, 238 },
        { 4, 5, 464, 613, 34, 118 },
        { 5, 4, 469, 613, 136, 203 },
        { 6, 2, 10, 154, 275, 338 },
        { 7, 9, 167, 312, 275, 463 },
        { 8, 5, 10, 154, 344, 457 },
        { 9, 8, 325, 470, 275, 446 },
        { 10, 4, 484, 629, 275, 377 },
        { 11, 2, 484, 629, 378, 443 }
    };

    // the box a clicked part moves to
    private static readonly int[] Other = { 6, 8, 7, 9, 10, 11, 0, 2, 1, 3, 4, 5 };

    // up arrow x1, x2, y1, y2 and down arrow x1, x2, y1, y2 per scrolling list
    private static readonly int[,] Arrows =
    {
        { 10, 28, 275, 291, 10, 28, 326, 338 },
        { 167, 185, 275, 291, 167, 185, 447, 463 },
        { 9, 28, 344, 360, 9, 28, 441, 457 },
        { 325, 344, 275, 291, 325, 344, 430, 446 },
        { 484, 501, 275, 291, 484, 501, 361, 377 },
        { 483, 501, 378, 393, 483, 501, 430, 443 }
    };

    /// <summary>
    /// Rows are id, x1, x2, y1, y2 for HitTest; Frame treats id 12 as accept and 13 as options.
    /// </summary>
    private static readonly int[,] Buttons =
    {
        { 0x0C, 331, 471, 452, 467 },
        { 0x0D, 490, 631, 450, 469 }
    };
}

/// <summary>
/// Step before the next mission. With salvage management on, it builds the part lists when opened,
/// and its first button saves the vehicle and leaves.
/// </summary>
public sealed class I76NextMission : I76TripScreen
{
    /// <summary>
    /// Off when bit 2 of the play options is set.
    /// </summary>
    private static bool SalvageManagement
    {
        get { return (I76Settings.PlayOptions & 2) == 0; }
    }

    private I76NextMission(ShellMain shell) : base(shell, 0xC015, SalvageManagement ? 31 : 29)
    {
        if (SalvageManagement)
        {
            OpenLists();
        }
    }

    public static I76NextMission Open(ShellMain shell)
    {
        return new I76NextMission(shell);
    }

    /// <summary>
    /// Makes the part lists, names slot 0 after the first engine record
    /// whose code has a '4' at index 4, gives parts of status 1 and 3
    /// full health, sorts the trip's parts into the lists (parts of
    /// status 4 only go to the engine list), then reads the repairs.
    /// </summary>
    private static void OpenLists()
    {
        // Lists are created only when null, so lists from an earlier visit are reused and new
        // parts are inserted into them.
        if (I76Trip.ListEngine == null) I76Trip.ListEngine = new I76Trip.PtrList(16);
        if (I76Trip.ListSusp == null) I76Trip.ListSusp = new I76Trip.PtrList(16);
        if (I76Trip.ListBrake == null) I76Trip.ListBrake = new I76Trip.PtrList(16);
        if (I76Trip.ListTires == null) I76Trip.ListTires = new I76Trip.PtrList(100);
        if (I76Trip.ListWeapons == null) I76Trip.ListWeapons = new I76Trip.PtrList(64);
        if (I76Trip.ListSpecials == null) I76Trip.ListSpecials = new I76Trip.PtrList(32);
        I76Catalog.Reload();
        I76Catalog.Record car = null;
        foreach (I76Catalog.Record record in I76Catalog.Records)
        {
            if (record.Type == 2 && record.Code.Length > 4 && record.Code[4] == '4')
            {
                car = record;
                I76Trip.Def.SetSlotName(0, record.Name);
                break;
            }
        }
        foreach (I76Trip.Node node in I76Trip.TripParts)
        {
            // Parts without a record, or named EMPTY in exact case, go into no list.
            if (node.Record == null || node.Record.Name == "EMPTY")
            {
                continue;
            }
            if (node.Status == 1)
            {
                node.Health = node.Record.MaxHealth;
            }
            else if (node.Status == 3)
            {
                // A status 3 part is turned into status 2 as it gets full health.
                node.Status = 2;
                node.Health = node.Record.MaxHealth;
            }
            bool out_ = node.Status == 4;
            // Record types outside this switch go into no list.
            switch (node.Record.Type)
            {
                case 1:
                case 4:
                    if (!out_)
                    {
                        I76Trip.ListBrake.Insert(node);
                    }
                    break;
                case 2:
                    // Engine parts of status 1 take the found record, when there is one, before
                    // insertion.
                    if (node.Status == 1 && car != null)
                    {
                        node.Record = car;
                    }
                    I76Trip.ListEngine.Insert(node);
                    break;
                case 3:
                    if (!out_)
                    {
                        I76Trip.ListSusp.Insert(node);
                    }
                    break;
                case 5:
                    if (!out_)
                    {
                        I76Trip.ListTires.Insert(node);
                    }
                    break;
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                    if (!out_)
                    {
                        I76Trip.ListWeapons.Insert(node);
                    }
                    break;
                case 12:
                case 13:
                    if (!out_)
                    {
                        I76Trip.ListSpecials.Insert(node);
                    }
                    break;
            }
        }
        if (I76Trip.RepairQueue == null)
        {
            I76Trip.RepairQueue = new I76Trip.PtrList(64);
        }
        I76Trip.ReadRepairs();
    }

    public override void Frame(float deltaTime)
    {
        ShellMouse mouse = Shell.Mouse;
        if (!mouse.LeftPressed)
        {
            return;
        }
        int button = HitTest(Buttons, mouse.X, mouse.Y);
        if (button < 0)
        {
            return;
        }
        Click();
        if (button == 1)
        {
            I76Options.GoFromTrip(Shell);
            return;
        }
        // Mission 12 with salvage management keeps the edited lists and writes repairs. Otherwise
        // the vehicle is reloaded from the launch mission's file (mission 7 reads vppt07.vcf) and
        // the catalog fills the lists. Both paths free the lists before leaving.
        if (SalvageManagement && I76Trip.Mission == 12 && I76Trip.ListEngine != null)
        {
            I76Trip.SaveVehscn(false);
            I76Trip.FromVehicleDef();
            I76Trip.WriteRepairsEmptyQueue();
            I76Trip.PartListsFree();
        }
        else
        {
            I76Trip.LoadVcf(string.Format("vppt{0:00}.vcf", I76Trip.MissionAtLaunch));
            I76Catalog.Reload();
            I76Trip.CatalogIntoLists();
            I76Trip.SaveVehscn(false);
            I76Trip.FromVehicleDef();
            I76Trip.PartListsFree();
        }
        Leave(0xC010);
    }

    private static readonly int[,] Buttons =
    {
        { 0, 182, 296, 273, 291 },
        { 1, 308, 447, 273, 291 }
    };
}

public sealed class I76ChooseVehicle : I76TripScreen
{
    /// <summary>
    /// Hotspot under the pointer on the last frame, or -1 for none; the highlight is redrawn only
    /// when this changes.
    /// </summary>
    private int hovered = -1;

    private I76ChooseVehicle(ShellMain shell) : base(shell, 0xC00D, 27)
    {
    }

    public static I76ChooseVehicle Open(ShellMain shell)
    {
        return new I76ChooseVehicle(shell);
    }

    public override void Frame(float deltaTime)
    {
        ShellMouse mouse = Shell.Mouse;
        // Hotspots 1 and 2 overlap, and HitTest's first-match rule gives module 1 there.
        int module = HitTest(Hotspots, mouse.X, mouse.Y);
        if (module != hovered)
        {
            hovered = module;
            Clear();
            // Module 3 has a hotspot and a car but no highlight entry, so hovering over it only
            // clears the old highlight.
            if (module >= 0 && module < Highlights.Length)
            {
                Shape(0x40, module, Highlights[module].Item1, Highlights[module].Item2);
            }
        }
        if (!mouse.LeftPressed)
        {
            return;
        }
        if (module < 0)
        {
            return;
        }
        Click();
        // empty every slot, then load the chosen car
        for (int i = 0; i < I76Trip.Def.SlotCount && i < 30; i++)
        {
            I76Trip.Def.SetSlotName(i, "empty");
        }
        // After the car file loads, the catalog fills the lists, the vehicle is saved and copied
        // from the definition, and the lists are freed.
        I76Trip.LoadVcf(Cars[module]);
        I76Catalog.Reload();
        I76Trip.CatalogIntoLists();
        I76Trip.SaveVehscn(false);
        I76Trip.FromVehicleDef();
        I76Trip.PartListsFree();
        Leave(0xC010);
    }

    // module, x1, x2, y1, y2
    private static readonly int[,] Hotspots =
    {
        { 0, 8, 198, 195, 294 },
        { 1, 191, 386, 195, 305 },
        { 2, 304, 590, 160, 282 },
        { 3, 23, 57, 60, 79 }
    };

    private static readonly string[] Cars = { "vcgcourf.vcf", "vgoonf.vcf", "vstankf.vcf", "vhelif.vcf" };

    private static readonly (int, int)[] Highlights = { (8, 195), (191, 195), (304, 160) };
}
