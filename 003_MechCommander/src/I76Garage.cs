using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using I76CheatWarningAsk = NitroCheatWarningAsk;
using I76ListPopup = NitroListPopup;
using I76TutorialPopup = NitroTutorialPopup;

/// <summary>The I76 garage, in both tunes: the car building page and the trip's
/// garage. The two tunes share the layout and the part, weapon and special lists,
/// and keep nothing of each other's.</summary>
public sealed class I76Garage : IShellScreen
{
    const int Background = 2;
    const int TripBackground = 1;
    const int Shapes = 36;
    const int ArrowFrame = 14;
    /// <summary>The click played with every new mouse press.</summary>
    const int ClickSound = 82;
    const int RowStep = 17;

    /// <summary>The garage supervisor's voice: played when the trip's garage opens in
    /// the first mission, unless the trip resumes a saved game.</summary>
    public const int TutorialVoice = 78;

    const int TimeBar = 63;
    const int RepairX0 = 450;
    const int RepairY0 = 48;
    const int RepairRows = 10;

    /// <summary>The question asked before leaving the first mission's garage.</summary>
    const string FieldReady =
        "Groove, anything still in 'Field Salvage' gotta be left behind. You okay with that?";

    readonly ShellMain shell;
    readonly I76Vehicles.Car car;
    readonly int variantNumber;     //the variant opened
    readonly int returnMessage;     //what to close with

    readonly System.Action<int> saved;   //told the number the variant was saved as
    readonly I76VehicleDef def;
    //the trip's garage rather than the car building page
    readonly bool trip;
    readonly string originalVariant;
    readonly ShellSample click;
    readonly byte[] shapes;   //the page's arrows

    I76ListPopup popup;
    I76SelectRepairs repairs;
    I76CheatWarningAsk ask;   //the field salvage question before leaving
    I76TutorialPopup tutorial;

    bool dirty;
    bool renamed;
    bool editing;
    float repeat;

    static int arrowScroll;                 //the row at the list's top; resets with the page
    static int weaponFirst;
    static int tireFirst;

    /// <summary>Up and down the repair list's scrollbar.</summary>
    const int ArrowX0 = 450;
    const int ArrowX1 = 468;
    const int UpY0 = 48;
    const int UpY1 = 64;
    const int DownY0 = 235;
    const int DownY1 = 264;
    /// <summary>The first and the last row of the repair list's hit area.</summary>
    const int RowsTop = 64;
    const int RowsBottom = 235;

    int heldCell;       //the defense arrow that keeps repeating while the button is down
    int heldSign;
    readonly List<ShellImage> images = new List<ShellImage>();

    I76Garage(ShellMain shell) //the trip's garage
    {
        this.shell = shell;
        trip = true;
        returnMessage = 49168;
        shapes = shell.Database.GetItem(Shapes);
        byte[] sample = shell.Database.GetItem(ClickSound);
        if (sample != null)
            click = new ShellSample(shell.gameObject, sample, "I76 garage click", SoundMods.Item(shell.Database, ClickSound));
    }

    public static I76Garage OpenTrip(ShellMain shell)
    {
        // The garage lists are set up before the first redraw reads them.
        I76Trip.GarageInit();

        I76Garage screen = new I76Garage(shell);
        shell.View.LoadBackground(shell.Database, TripBackground);
        screen.Redraw();
        // The tutorial voice is skipped when the trip was resumed from a bookmark.
        if (I76Trip.Mission == 1 && !I76Trip.BookmarkLoaded)
            I76Shell.PlayVoice(TutorialVoice);
        return screen;
    }

    I76Garage(ShellMain shell, I76Vehicles.Car car, int variantNumber, int returnMessage, System.Action<int> saved)
    {
        this.shell = shell;
        this.car = car;
        this.variantNumber = variantNumber;
        this.returnMessage = returnMessage;
        this.saved = saved;

        // A variant that cannot be read opens as an empty definition, so the page always has a
        // def.
        def = I76VehicleDef.Read(I76Vehicles.ReadVcf(car, variantNumber)) ?? new I76VehicleDef();
        // Kept so a declined rename can put the old name back.
        originalVariant = def.Variant;

        shapes = shell.Database.GetItem(Shapes);
        byte[] sample = shell.Database.GetItem(ClickSound);
        if (sample != null)
            click = new ShellSample(shell.gameObject, sample, "I76 garage click", SoundMods.Item(shell.Database, ClickSound));
    }

    public static I76Garage Open(ShellMain shell, I76Vehicles.Car car, int variantNumber,
                                 int returnMessage, System.Action<int> saved)
    {
        I76Garage screen = new I76Garage(shell, car, variantNumber, returnMessage, saved);
        shell.View.LoadBackground(shell.Database, Background);
        screen.Redraw();
        return screen;
    }

    void Clear()
    {
        foreach (ShellImage image in images)
            if (image != null)
                UnityEngine.Object.Destroy(image.gameObject);
        images.Clear();
    }

    void Text(int font, int x, int y, string text)
    {
        VfxFont lettering = I76Shell.Font(font);
        if (lettering == null || string.IsNullOrEmpty(text)) return;
        images.Add(ShellText.AddText(lettering, x, y, text, ShellText.DefaultColors));
    }

    void Shape(byte[] table, int frame, int x, int y, string name)
    {
        if (!VfxShape.IsValid(table, frame)) return;
        images.Add(ShellImage.Add(shell.View.Glyphs, VfxShape.Decode(table, frame, out _, out _), x, y, name));
    }

    /// <summary>The variant's weapon mounts and its dropper mounts.</summary>
    List<I76VehicleDef.Mount> Weapons => def.Mounts.FindAll(m => !m.IsDropper);
    List<I76VehicleDef.Mount> Droppers => def.Mounts.FindAll(m => m.IsDropper);

    /// <summary>Engine, suspension, brakes and the four tires, in the page's row
    /// order; FR FL RR RL.</summary>
    I76Catalog.Record[] Parts
    {
        get
        {
            int[] tires = def.TireRows();
            // Rows 0-2 are engine, suspension and brakes; rows 3-6 are the four tires.
            I76Catalog.Record[] parts = new I76Catalog.Record[7];
            parts[0] = def.Engine;
            parts[1] = def.Suspension;
            parts[2] = def.Brakes;
            for (int i = 0; i < 4; i++)
                parts[3 + i] = tires[i] < 0 ? null : def.Tires[tires[i]];
            return parts;
        }
    }

    void Redraw()
    {
        Clear();
        if (trip)
        {
            TripRedraw();
            return;
        }

        Text(2, 105, 2, def.Name);
        Text(2, 82, RowStep, def.Variant);

        I76Catalog.Record[] parts = Parts;
        for (int i = 0; i < parts.Length; i++)
            Row(106, 39 + i * RowStep, PartLabels[i], parts[i]);

        List<I76VehicleDef.Mount> weapons = Weapons;
        for (int i = 0; i < weapons.Count; i++)
            Row(106, 165 + i * RowStep, "#" + (i + 1) + " " + weapons[i].Place, weapons[i].Weapon);

        List<I76VehicleDef.Mount> droppers = Droppers;
        for (int i = 0; i < droppers.Count; i++)
            Row(106, 250 + i * RowStep, "#" + (i + 1) + " " + droppers[i].Place, droppers[i].Weapon);

        for (int i = 0; i < def.Specials.Length; i++)
            Row(106, 274 + i * RowStep, "Special " + (i + 1), def.Specials[i]);

        if (!trip)
            Text(2, 108, 332, I76Catalog.ByFile(ArrowFrame, def.Vtf)?.Name ?? def.Vtf);

        // defense pool and its total
        for (int i = 0; i < 4; i++)
        {
            int y = 357 + i * RowStep;
            Text(4, 127, y, (def.Defense[i] * 0.1f).ToString("0.0"));
            Text(4, 227, y, (def.Defense[4 + i] * 0.1f).ToString("0.0"));
        }
        Text(4, 135, 424, (def.Pool * 0.1f).ToString("0.0"));
        Text(2, 538, 420, def.TotalWeight() + " LBS");

        DrawDiagram();
    }

    /// <summary>The trip's garage: the parts, weapons, droppers and specials the car
    /// carries, its defense, the diagram and the repair list.</summary>
    void TripRedraw()
    {
        I76ShellDef setup = I76Trip.Def;
        Text(2, 82, 10, setup.Name);

        for (int i = 0; i < 7; i++)
            NodeRow(106, 39 + i * RowStep, PartLabels[i], I76Trip.GarageParts[i]);

        for (int i = 0; i < I76Trip.WeaponLabels.Count; i++)
            NodeRow(106, 165 + i * RowStep, I76Trip.WeaponLabels[i], I76Trip.GarageWeapons[i]);
        // The dropper rows start right under the last weapon row, so their place follows the
        // weapon count.
        int droppers = 165 + I76Trip.WeaponLabels.Count * RowStep;
        for (int i = 0; i < I76Trip.DropperLabels.Count; i++)
            NodeRow(106, droppers + i * RowStep, I76Trip.DropperLabels[i], I76Trip.GarageDroppers[i]);
        for (int i = 0; i < 3; i++)
            NodeRow(106, 274 + i * RowStep, "Special " + (i + 1), I76Trip.GarageSpecials[i]);

        for (int i = 0; i < 4; i++)
        {
            int y = 357 + i * RowStep;
            Text(4, 127, y, (setup.Defense(i) * 0.1f).ToString("0.0"));
            Text(4, 227, y, (setup.Defense(4 + i) * 0.1f).ToString("0.0"));
        }
        Text(4, 135, 424, (setup.Pool * 0.1f).ToString("0.0"));
        Text(2, 538, 420, I76Trip.UpdateTotalWeight() + " LBS");

        Part(I76Trip.GarageParts[2]?.Record, 45, 283, 174, 0);    //brakes
        Part(I76Trip.GarageParts[0]?.Record, 37, 325, 112, 0);    //engine
        Part(I76Trip.GarageParts[1]?.Record, 41, 307, 298, 0);    //suspension
        (int X, int Y)[] tireAt = { (408, 119), (270, 119), (408, 312), (270, 312) };
        for (int tire = 0; tire < 4; tire++)
            Part(I76Trip.GarageParts[3 + tire]?.Record, 49, tireAt[tire].X, tireAt[tire].Y, 4 * tire);

        // weapons: the front ones, then the top ones, then the rear ones
        string[] names = I76Trip.WeaponLabels.ToArray();
        // Counts front and top weapons by their label's ending; every other label counts as rear.
        int front = 0, top = 0;
        foreach (string label in names)
        {
            if (label.EndsWith("Fwd")) front++;
            else if (label.EndsWith("Top")) top++;
        }
        int rear = names.Length - front - top;
        for (int row = 0; row < I76Trip.GarageWeapons.Count; row++)
        {
            WeaponRow(row, front, top, rear, I76Trip.GarageWeapons[row]?.Record, I76Trip.GarageWeapons[row]?.Health ?? 0);
        }
        int drop = 0;
        for (int row = 0; row < I76Trip.GarageDroppers.Count; row++)
            if (I76Trip.GarageDroppers[row]?.Record != null)
                WeaponRow(drop++, 0, 0, 0, I76Trip.GarageDroppers[row].Record, I76Trip.GarageDroppers[row].Health);
        for (int special = 0; special < 3; special++)
            WeaponRow(special, 0, 0, 0, I76Trip.GarageSpecials[special]?.Record, I76Trip.GarageSpecials[special]?.Health ?? 0);

        DrawRepairs();
    }

    /// <summary>A row of the trip's garage with its option arrow.</summary>
    void NodeRow(int x0, int y, string label, I76Trip.Node node)
    {
        Text(4, x0 - 75, y + 4, label);
        if (node?.Record != null)
            Text(2, x0 + 1, y + 2, node.Record.Name);
        Shape(shapes, ArrowFrame, 254, y + 1, "I76 garage arrow");
    }

    /// <summary>The repair queue from the list's scroll on: each row's health bar and
    /// name at 451 and 67 plus 17 a row, and the time bar at 618,48, a frame per two
    /// units of repair time up to sixteen frames.</summary>
    void DrawRepairs()
    {
        int time = 0;
        int first = I76Trip.RepairListScroll;
        I76Trip.PtrList list = I76Trip.RepairQueue;
        if (list == null) return;
        // Draws at most ten rows, starting at the scroll, and stops early when the queue runs out.
        for (int row = 0; row < RepairRows && first + row < list.Count; row++)
        {
            I76Trip.Node node = list[first + row];
            time += I76Trip.RepairCost(node);
            int x = 451, y = 67 + row * RowStep;
            HealthBar(images, shell, node, x, y, null);
            Text(2, x, y, node.Record.Name);
        }
        // Two units of repair time per frame, capped at 32 units. A queue costing 7 shows frame 3,
        // and anything from 32 up shows frame 16.
        Shape(shell.Database.GetItem(TimeBar), Math.Min(time, 32) >> 1, 618, 48, "I76 repair time");
    }

    /// <summary>A part's health bar, picked by thirds of its maximum health; a full
    /// part gets no bar, and the bar's cell is random. The bar lands on the given
    /// layer or on the glyph pool.</summary>
    public static void HealthBar(List<ShellImage> images, ShellMain shell, I76Trip.Node part,
                                 int x, int y, RectTransform layer = null)
    {
        // A full part gets no bar at all, so callers cannot count on one image per node.
        if (part.Health == part.Record.MaxHealth) return;
        double maximum = part.Record.MaxHealth / 3.0;
        // The thirds are taken on a double so a maximum that isn't divisible by three still splits
        // fairly. With maximum 90: health 20 picks shape 33, 45 picks 34, 89 picks 35.
        int shape = part.Health < maximum ? 33 : part.Health < maximum * 2 ? 34 : 35;
        byte[] table = shell.Database.GetItem(shape);
        // Range with int bounds excludes the top, so the cell is 0 to 4.
        int cell = UnityEngine.Random.Range(0, 5);
        if (VfxShape.IsValid(table, cell))
            images.Add(ShellImage.Add(layer ?? shell.View.Glyphs, VfxShape.Decode(table, cell, out _, out _),
                                      x, y, "I76 health"));
    }

    void Row(int x0, int y, string label, I76Catalog.Record part)
    {
        Text(4, x0 - 75, y + 4, label);
        Text(2, x0 + 1, y + 2, part?.Name ?? "EMPTY");
        Shape(shapes, ArrowFrame, 254, y + 1, "I76 garage arrow");
    }

    // The car diagram: brakes, engine, suspension, the four tires and the mounted
    // weapons, droppers and specials.
    void DrawDiagram()
    {
        Part(def.Brakes, 45, 283, 174, 0);
        Part(def.Engine, 37, 325, 112, 0);
        Part(def.Suspension, 41, 307, 298, 0);

        (int X, int Y)[] at = { (408, 119), (270, 119), (408, 312), (270, 312) };
        I76Catalog.Record[] parts = Parts;
        for (int tire = 0; tire < 4; tire++)
            Part(parts[3 + tire], 49, at[tire].X, at[tire].Y, 4 * tire);

        List<I76VehicleDef.Mount> weapons = Weapons;
        // every front weapon, then every top one, then every rear one
        var ordered = new List<I76VehicleDef.Mount>();
        // Fixes the diagram's order as front, top, rear, whatever order the mounts are stored in.
        ordered.AddRange(weapons.FindAll(m => m.Place == "Fwd"));
        ordered.AddRange(weapons.FindAll(m => m.Place == "Top"));
        ordered.AddRange(weapons.FindAll(m => m.Place == "Rear"));
        int front = weapons.FindAll(m => m.Place == "Fwd").Count;
        int top = weapons.FindAll(m => m.Place == "Top").Count;
        for (int i = 0; i < ordered.Count; i++)
            WeaponRow(i, front, top, ordered.Count - front - top, ordered[i].Weapon, 0);

        List<I76VehicleDef.Mount> droppers = Droppers;
        for (int i = 0; i < droppers.Count; i++)
            WeaponRow(i, 0, 0, 0, droppers[i].Weapon, 0);

        for (int i = 0; i < def.Specials.Length; i++)
            WeaponRow(i, 0, 0, 0, def.Specials[i], 0);
    }

    /// <summary>The picture frame a health value picks: 0 at full health, 1 at two
    /// thirds or above, 2 at a third or above, else 3.</summary>
    static int HealthFrame(int health, int max)
    {
        // Full health is frame 0 only when exactly at maximum. With max 90: 89 gives 1, 59 gives
        // 2, 29 gives 3.
        if (health == max) return 0;
        double maximum = max / 3.0;
        if (health < maximum) return 3;
        return health < maximum * 2 ? 2 : 1;
    }

    /// <summary>One mounted weapon, dropper or special on the diagram, in its health
    /// frame; the rear weapons are turned around.</summary>
    void WeaponRow(int row, int fwd, int top, int rear, I76Catalog.Record part, int health)
    {
        if (part == null || part.Empty) return;
        int cell = HealthFrame(health, part.MaxHealth);
        if (part.Type == 8)     //droppers
        {
            // Droppers and specials also take four frames per item. Item 2 (code number 3) at cell
            // 1 is frame 1+2*4 = 9. A code without a number gives -1 and nothing is drawn.
            int item = Atoi3(part.Code) - 1;
            if (item >= 0 && item < 7 && row < DropperAt.Length)
                Shape(shell.Database.GetItem(57), cell + item * 4, DropperAt[row].X, DropperAt[row].Y, "I76 garage dropper");
            return;
        }
        if (part.Type == 12 || part.Type == 13)    //specials
        {
            int item = Atoi3(part.Code) - 1;
            // Atoi3 returns 0 for a code without digits, so item -1 means no code number.
            if (item == -1) item = Atoi3(part.File) - 1;   //a special without a code number goes by its file name
            if (item >= 0 && item < 10 && row < SpecialAt.Length)
                Shape(shell.Database.GetItem(59), cell + item * 4, SpecialAt[row].X, SpecialAt[row].Y, "I76 garage special");
            return;
        }
        if (part.Type != 6 && part.Type != 7 && part.Type != 9 && part.Type != 10 && part.Type != 11)
            return;

        //the diagram's rows: the front weapons, then the top, then the rear
        bool mirrored = false;
        (int X, int Y) pos;
        // A row is placed by its group. Rows past a group's table of places get (-1, -1) and are
        // not drawn.
        if (row < fwd)
            pos = row < FwdAt.Length ? FwdAt[row] : (-1, -1);
        else if (row < fwd + top)
            pos = row - fwd < TopAt.Length ? TopAt[row - fwd] : (-1, -1);
        else if (row <= fwd + top + rear)
        {
            mirrored = true;
            pos = row - fwd - top < RearAt.Length ? RearAt[row - fwd - top] : (-1, -1);
        }
        else return;
        if (pos.X < 0) return;

        // the code's prefix picks the picture shape, its number the picture
        foreach (var picture in WeaponPictures)
        {
            // Only five-character codes with a known prefix have a picture. Any other weapon draws
            // nothing.
            if (part.Code.Length != 5 || !part.Code.StartsWith(picture.Prefix, StringComparison.Ordinal))
                continue;
            int number = Atoi3(part.Code);
            // A number outside the shape's picture count would pick another weapon's frames or
            // none, so nothing is drawn.
            if (number < 1 || number > picture.Frames) return;
            byte[] table = shell.Database.GetItem(picture.Shape);
            // Each weapon has four health pictures, one after another. Code "slg03" (number 3) at
            // cell 2 gives frame (3-1)*4+2 = 10.
            int frame = (number - 1) * 4 + cell;
            if (!VfxShape.IsValid(table, frame)) return;
            VfxImage shape = VfxShape.Decode(table, frame, out _, out _);
            if (!mirrored)
                images.Add(ShellImage.Add(shell.View.Glyphs, shape, pos.X, pos.Y, "I76 garage weapon"));
            else
            {
                var turned = new VfxImage(shape.Width, shape.Height, -1);
                for (int y = 0; y < shape.Height; y++)
                    for (int x = 0; x < shape.Width; x++)
                        turned.Pixels[(shape.Height - 1 - y) * shape.Width + (shape.Width - 1 - x)] = shape.Pixels[y * shape.Width + x];
                images.Add(ShellImage.Add(shell.View.Glyphs, turned,
                                          pos.X + 16 - (shape.Width - 1), pos.Y + 51 - (shape.Height - 1), "I76 garage weapon"));
            }
            return;
        }
    }

    /// <summary>The number that follows a code's first three characters.</summary>
    static int Atoi3(string s)
    {
        int sum = 0;
        // Reads digits from the fourth character on and stops at the first non-digit. "slg03"
        // gives 3, "slgx" gives 0 and null gives 0.
        for (int i = 3; s != null && i < s.Length && char.IsDigit(s[i]); i++) sum = sum * 10 + (s[i] - '0');
        return sum;
    }

    void Part(I76Catalog.Record part, int firstItem, int x, int y, int frame)
    {
        // Part pictures exist only for numbers 1 to 4, one shape item per number from firstItem
        // on.
        if (part == null || part.Empty || part.Number < 1 || part.Number > 4) return;
        Shape(shell.Database.GetItem(firstItem + part.Number - 1), frame, x, y, "I76 garage part");
    }

    public void Frame(float deltaTime)
    {
        // While the name is being typed, the page takes no input at all.
        if (editing) return;

        // Open popups are served one at a time in this order, and each swallows the frame's input
        // until it closes.
        if (tutorial != null)
        {
            if (tutorial.Frame(shell.Mouse)) tutorial = null;
            return;
        }
        if (ask != null)    //the field salvage question
        {
            int pick = ask.Frame(shell.Mouse);
            if (pick < 0) return;
            ask = null;
            //Yes finishes the trip's garage; No leaves through Ready
            if (pick == 1) TripDone();
            else
            {
                I76Trip.ApplyListsToVehDef();
                Leave(49175);
            }
            return;
        }
        if (repairs != null)
        {
            // The repairs popup can change the queue, so the page is redrawn once it closes.
            if (!repairs.Frame(shell.Mouse)) return;
            repairs = null;
            Redraw();
            return;
        }
        if (popup != null)
        {
            if (popup.Frame(shell.Mouse, deltaTime)) popup = null;
            return;
        }

        var mouse = shell.Mouse;

        // The defense arrows repeat every tenth of a second while the button is held.
        if (mouse.LeftDown && !mouse.LeftPressed)
        {
            repeat += deltaTime;
            if (repeat < 0.1f) return;
            repeat = 0f;
            if (heldSign != 0) Step(heldCell, heldSign);
            return;
        }
        // Letting go ends the repeat, so the next press starts clean.
        repeat = 0f;
        heldSign = 0;
        if (!mouse.LeftPressed) return;

        // The trip page's table is rebuilt each click because its row areas follow the current
        // list lengths.
        int id = HotspotAt(trip ? TripTable() : Hotspots, mouse.X, mouse.Y);
        if (id < 0) return;
        // The click sound plays only when a hit area is struck.
        click?.Start();
        Click(id, mouse.X, mouse.Y);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Statics outlive a scene when domain reload is off. Resetting them at subsystem
        // registration makes each play session start with the lists scrolled to the top.
        tireFirst = 0;
        weaponFirst = 0;
        arrowScroll = 0;
    }

    /// <summary>What a hit reads as: -3 the up arrow, -2 the down arrow, -1 off the list,
    /// else an index into the repair queue.</summary>
    static int RepairListHit(int x, int y)
    {
        if (ArrowX0 < x && x < ArrowX1 && UpY0 < y && y < UpY1)
        {
            // The scroll is decremented before the test. At 0 it would go to -1, so it is put back
            // to 0 and the click counts as off the list.
            if (--arrowScroll >= 0) return -3;
            arrowScroll = 0;
            return -1;
        }
        if (ArrowX0 < x && x < ArrowX1 && DownY0 < y && y < DownY1)
        {
            // Scrolls down only while more rows lie below than the ten shown. A queue of 10 with
            // scroll 0 gives 10-1 = 9 < 10 and no scroll.
            if ((I76Trip.RepairQueue?.Count ?? 0) - (arrowScroll + 1) < RepairRows) return -1;
            arrowScroll++;
            return -2;
        }
        if (y < RowsTop || RowsBottom < y) return -1;
        // Turns the click's height into a queue index from the scroll. Scroll 0 and y 100 give -1
        // + 52/17 = 2.
        return arrowScroll - 1 + (y - 48) / RowStep;
    }

    /// <summary>A click on the repair list: the arrows scroll it, a row is taken out of
    /// the queue and marked for repair.</summary>
    static bool RepairListClick(int x, int y)
    {
        int hit = RepairListHit(x, y);
        if (hit == -3)
        {
            // The trip's own scroll is kept apart from arrowScroll and clamped at 0 the same way.
            if (--I76Trip.RepairListScroll < 0) I76Trip.RepairListScroll = 0;
            return true;
        }
        I76Trip.PtrList queue = I76Trip.RepairQueue;
        if (queue == null) return false;
        if (hit == -2)
        {
            if (queue.Count > I76Trip.RepairListScroll + 1) I76Trip.RepairListScroll++;
            return true;
        }
        // A row index past the queue's end, such as a click below the last row, does nothing.
        if (hit == -1 || hit >= queue.Count) return false;
        I76Trip.Node node = queue[hit];
        // The node is marked for repair and leaves the queue; DrawRepairs only ever shows what is
        // still queued.
        node.Status = 2;
        queue.Remove(node);
        return true;
    }

    /// <summary>The car building page's hit areas: id, x from, x to, y from, y to.</summary>
    static readonly int[,] Hotspots =
    {
        {  0, 106, 263,  39, 156 },   //the parts
        {  1, 106, 266, 165, 248 },   //the weapons
        {  2, 106, 266, 250, 266 },   //the droppers
        {  3, 106, 263, 274, 323 },   //the specials
        {  4, 492, 630, 450, 469 },   // Back
        {  5, 106, 265, 353, 436 },   // Defense
        {  7, 170, 309, 451, 468 },   // Ready
        {  8, 309, 359,  20,  32 },   // Name
        {  9, 330, 469, 451, 468 },   // Done
        { 10, 251, 266, 330, 348 },   // Paint
    };

    /// <summary>The trip page's hit areas.</summary>
    static readonly int[,] TripHotspots =
    {
        {             0, 106, 263,  39, 156 },
        {             1, 106, 266, 165, 248 },   //the weapons
        {             2, 106, 266, 250, 266 },   //the droppers
        {             3, 106, 263, 274, 323 },   //the specials
        {             4, 450, 616,  48, 263 },   //the repair list
        {             5, 106, 265, 353, 436 },   // Defense
        {             7, 170, 309, 451, 468 },   // Ready
        {             9, 330, 469, 451, 468 },   // Done
        {            11, 490, 631, 450, 469 },   // Options
    };

    /// <summary>The trip page's weapon and dropper rows reach as far as their lists;
    /// their hit areas follow.</summary>
    static int[,] TripTable()
    {
        // The table is cloned so the shared static table is never changed by the trip's row
        // counts.
        var table = (int[,])TripHotspots.Clone();
        // The weapon rows end where their labels end, and the dropper rows start there. Three
        // weapon labels and two dropper labels give weapons 165..216 and droppers 216..250.
        int weaponEnd = 165 + I76Trip.WeaponLabels.Count * RowStep;
        for (int row = 0; row < table.GetLength(0); row++)
            if (table[row, 0] == 1)
                table[row, 4] = weaponEnd;
            else if (table[row, 0] == 2)
            {
                table[row, 3] = weaponEnd;
                table[row, 4] = weaponEnd + I76Trip.DropperLabels.Count * RowStep;
            }
        return table;
    }

    /// <summary>The id of the first hit area holding the point, or -1.</summary>
    static int HotspotAt(int[,] table, int x, int y)
    {
        for (int row = 0; row < table.GetLength(0); row++)
            if (table[row, 1] < x && x < table[row, 2] && table[row, 3] < y && y < table[row, 4])
                return table[row, 0];
        return -1;
    }

    /// <summary>The weapon picture shapes by code prefix, with their picture counts.</summary>
    static readonly (string Prefix, int Shape, int Frames)[] WeaponPictures =
    {
        ("slg", 53, 7), ("spp", 54, 4), ("flm", 55, 4), ("mor", 56, 3),
    };

    void Click(int id, int x, int y)
    {
        if (trip)
        {
            TripClick(id, x, y);
            return;
        }
        switch (id)
        {
            case 0:   //Engine/Suspension/Brakes/Tires
                int row = (y - 39) / RowStep;
                // Only the arrow, right of x 251, opens the list, and only rows 0-6 are parts.
                if (row < 0 || row > 6 || x <= 251) break;
                // Rows 0-2 pick types 2-4; all four tire rows share type 5.
                int type = row == 0 ? 2 : row == 1 ? 3 : row == 2 ? 4 : 5;
                I76Catalog.Record[] parts = Parts;
                if (row >= 3)
                {
                    int slot = def.TireRows()[row - 3];
                    // A tire slot the car lacks cannot be picked.
                    if (slot < 0) break;
                    Pick(I76ListPopup.Garage(10), Choices(parts[row], type),
                         record => def.Tires[slot] = record);
                    break;
                }
                Pick(I76ListPopup.Part(row), Choices(parts[row], type), record =>
                {
                    if (row == 0) def.Engine = record;
                    else if (row == 1) def.Suspension = record;
                    else def.Brakes = record;
                });
                break;

            case 1:   //weapons and droppers
            case 2:
                List<I76VehicleDef.Mount> rows = id == 1 ? Weapons : Droppers;
                int weaponRow = (y - (id == 1 ? 165 : 250)) / RowStep;
                if (weaponRow < 0 || weaponRow >= rows.Count) break;
                I76VehicleDef.Mount mount = rows[weaponRow];
                // Left of the arrow, the mount is emptied with the empty record of its type.
                if (x < 254)
                {
                    mount.Weapon = I76Catalog.Empty(id == 1 ? 7 : 8);
                    dirty = true;
                    Redraw();
                    break;
                }
                Pick(I76ListPopup.Garage(8), Choices(mount.Weapon, id == 1 ? 7 : 8),
                     record => mount.Weapon = record);
                break;

            case 3:   //specials
                int special = (y - 274) / RowStep;
                if (special < 0 || special > 2) break;
                if (x < 254)
                {
                    def.Specials[special] = I76Catalog.Empty(13);
                    dirty = true;
                    Redraw();
                    break;
                }
                Pick(I76ListPopup.Part(5), Choices(def.Specials[special], 13),
                     record => def.Specials[special] = record);
                break;

            case 4:   //Back
                Leave();
                break;

            case 5:   //Defense
                Defense(x, y);
                break;

            case 7:   //Ready
                if (trip)
                {
                    I76Shell.StopVoice(TutorialVoice);
                    Leave(49175);
                    break;
                }
                Leave(49183);
                break;

            case 11:  //Options
                if (trip) I76Options.GoFromTrip(shell);
                break;

            case 8:   //Name
                Rename();
                break;

            case 9:   //Done
                Done();
                break;

            case 10:  //Paint: the paint files of the same chassis
                // Paints are offered for files that share the current paint's first four
                // characters.
                string stem = def.Vtf.Length >= 4 ? def.Vtf.Substring(0, 4) : def.Vtf;
                var arrows = new List<I76Catalog.Record>();
                foreach (I76Catalog.Record art in I76Catalog.OfType(ArrowFrame))
                    if (art.File.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) arrows.Add(art);
                Pick(I76ListPopup.Paint, arrows, record => def.Vtf = record.File);
                break;

            case 6:   // Name label, no hotspot
                break;
        }
    }

    /// <summary>The catalog records of one type that the lists offer, the excluded
    /// ones left out.</summary>
    List<I76Catalog.Record> Choices(I76Catalog.Record current, int type)
    {
        var choices = new List<I76Catalog.Record>();
        foreach (I76Catalog.Record part in I76Catalog.OfType(type))
        {
            if (Excluded(part)) continue;
            choices.Add(part);
        }
        return choices;
    }

    //droppers and weapons whose file starts with an excluded prefix are not offered;
    //the "natk" variants have a shorter weapon list
    bool Excluded(I76Catalog.Record record)
    {
        // Empty records are always offered.
        if (record.Empty) return false;
        string[] excluded;
        if (record.Type == 8) excluded = DropperExcluded;
        else if (record.Type == 6 || record.Type == 7 || record.Type >= 9 && record.Type <= 11)
            excluded = (def.Variant ?? "").StartsWith("natk", StringComparison.OrdinalIgnoreCase) ? NatkExcluded : WeaponExcluded;
        else return false;
        string name = record.File ?? "";
        foreach (string prefix in excluded)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>A list popup over the given choices; the pick is handed on and the
    /// page redrawn.</summary>
    void Pick(I76ListPopup.Layout layout, List<I76Catalog.Record> choices, System.Action<I76Catalog.Record> picked)
    {
        // A missing layout falls back to the make-and-model layout.
        layout = layout ?? I76ListPopup.MakeModel;
        popup = new I76ListPopup(shell, layout, choices.Count, i => choices[i].Name, 0, index =>
            {
                // A negative index is a cancel: nothing changes and the page is not marked dirty.
                if (index < 0) return;
                picked(choices[index]);
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>A node's name with its status mark in front.</summary>
    static string Marked(I76Trip.Node node) =>
        (node.Status == 1 ? "{ " : node.Status == 2 ? "| " : node.Status == 3 ? "} " : "") + node.Record?.Name;

    void TripClick(int id, int x, int y)
    {
        switch (id)
        {
            case 0:
                if (x <= 251) break;
                int row = (y - 39) / RowStep;
                //the page's row slots: 0 engine, 1 suspension, 2 brakes and the
                //four tires below
                if (row == 0) PartPopup(I76Trip.ListEngine, 0);
                else if (row == 1) PartPopup(I76Trip.ListSusp, 1);
                else if (row == 2) PartPopup(I76Trip.ListBrake, 2);
                else if (row >= 3 && row < 7) TirePopup(row);
                break;

            case 1:   //weapons
            case 2:   //droppers
                bool weapons = id == 1;
                int top = weapons ? 165 : 165 + I76Trip.WeaponLabels.Count * RowStep;
                int slot = (y - top) / RowStep;
                I76Trip.PtrList rows = weapons ? I76Trip.GarageWeapons : I76Trip.GarageDroppers;
                if (slot < 0) break;
                if (x < 254)    //left of the arrow: take the part off
                {
                    I76Trip.Node node = rows[slot];
                    if (node == null) break;
                    // The taken-off mark is set even when the slot is already empty.
                    if (weapons) node.Status = 2;
                    // A slot already holding the empty node is left as it is, with no redraw and
                    // no dirty mark.
                    if (node.Record.Code == "null") break;    //already an empty slot
                    rows[slot] = I76Trip.EmptyNode;
                    // The shared empty node's type follows whichever list it was last put into.
                    I76Trip.EmptyNode.Record.Type = weapons ? 7 : 8;
                    dirty = true;
                    Redraw();
                    break;
                }
                if (weapons && rows[slot] == null) break;
                WeaponPopup(rows, weapons ? I76Trip.WeaponPool : I76Trip.DropperPool, slot,
                            weapons ? 7 : 8);
                break;

            case 3:   //specials
                int special = (y - 274) / RowStep;
                if (special < 0 || special > 2) break;
                if (x < 254)
                {
                    I76Trip.Node node = I76Trip.GarageSpecials[special];
                    if (node == null) break;
                    node.Status = 2;
                    if (node.Record.Code == "null") break;
                    I76Trip.GarageSpecials[special] = I76Trip.EmptyNode;
                    I76Trip.EmptyNode.Record.Type = 12;
                    dirty = true;
                    Redraw();
                    break;
                }
                if (x > 251) SpecialPopup(special);
                break;

            case 4:   //the repair list's "More Repairs" button
                // The "More Repairs" button lies inside the repair list's hit area, so it is
                // tested first.
                if (482 <= x && x <= 604 && 241 <= y && y <= 258)
                {
                    repairs = new I76SelectRepairs(shell);
                    break;
                }
                // Only a scroll or a row taken from the queue redraws.
                if (RepairListClick(x, y)) Redraw();
                break;

            case 5:   //Defense
                Defense(x, y);
                break;
            case 7:   //Ready
                I76Shell.StopVoice(TutorialVoice);
                I76Trip.ApplyListsToVehDef();
                Leave(49175);
                break;

            case 9:   //Done
                Done();
                break;

            case 11:  //Options
                I76Options.GoFromTrip(shell);
                break;

            default:  //Name and Paint
                break;
        }
    }

    /// <summary>A part row's popup; the chosen part takes the row and leaves the repair
    /// queue, and the old one is marked taken off.</summary>
    void PartPopup(I76Trip.PtrList list, int row)
    {
        if (list == null) return;
        var nodes = new List<I76Trip.Node>(list.Live());
        popup = new I76ListPopup(shell, I76ListPopup.Part(row), nodes.Count,
                                 i => Marked(nodes[i]), 0, index =>
            {
                if (index < 0) return;
                // The current part is marked taken off before the chosen one takes its row.
                I76Trip.GarageParts[row].Status = 2;    //the old one taken off
                I76Trip.Node node = nodes[index];
                node.Status = 1;
                I76Trip.GarageParts[row] = node;
                // A part that is fitted again leaves the repair queue.
                I76Trip.RepairQueue?.Remove(node);
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>The four tire rows' shared list; a tire picked from another row leaves
    /// that row empty.</summary>
    void TirePopup(int row)
    {
        I76Trip.PtrList pool = I76Trip.ListTires;
        if (pool == null) return;
        var nodes = new List<I76Trip.Node>(pool.Live());
        popup = new I76ListPopup(shell, I76ListPopup.Garage(10), nodes.Count, i => Marked(nodes[i]),
                                 tireFirst, index =>
            {
                // Remembers where the popup was scrolled, so the next tire list opens at the same
                // place. It is read before the cancel test, so a cancel keeps the position too.
                tireFirst = popup != null ? popup.First : tireFirst;
                if (index < 0) return;
                I76Trip.Node node = nodes[index];
                node.Status = 1;
                // One tire node may stand in only one slot. Taking it from another tire row leaves
                // that row with the empty tire.
                for (int slot = 3; slot < 7; slot++)
                    if (ReferenceEquals(I76Trip.GarageParts[slot], node))
                        I76Trip.GarageParts[slot] = I76Trip.EmptyTire;
                // The row's old part is marked taken off before it is replaced.
                I76Trip.GarageParts[row].Status = 2;    //the old one taken off
                I76Trip.GarageParts[row] = node;
                // A fitted part no longer waits for repair here.
                I76Trip.RepairQueue?.Remove(node);
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>A weapon or dropper row's popup over the car's stock; the chosen part
    /// comes out of any other row it stands in, and the old one is marked taken off.</summary>
    void WeaponPopup(I76Trip.PtrList rows, I76Trip.PtrList pool, int row, int emptyType)
    {
        if (pool == null) return;
        var nodes = new List<I76Trip.Node>(pool.Live());
        popup = new I76ListPopup(shell, I76ListPopup.Garage(8), nodes.Count,
            i => Marked(nodes[i]), weaponFirst, index =>
            {
                // Same kept scroll position as the tire list, shared by the weapon and dropper
                // rows.
                weaponFirst = popup != null ? popup.First : weaponFirst;
                if (index < 0) return;
                I76Trip.Node node = nodes[index];
                node.Status = 1;
                // The chosen node is cleared from any other row it already holds, so it is never
                // mounted twice.
                int held = rows.IndexOf(node);
                if (held != -1)
                {
                    // The one shared empty node takes the type of the list it fills, so it is set
                    // just before it is placed.
                    I76Trip.EmptyNode.Record.Type = emptyType;
                    rows[held] = I76Trip.EmptyNode;
                }
                // A weapon row may hold null; only a real node gets the taken-off mark.
                if (rows[row] != null) rows[row].Status = 2;    //the old one taken off
                rows[row] = node;
                I76Trip.RepairQueue?.Remove(node);
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>A special row's popup; the chosen special comes out of the row it stands
    /// in, or a twin of the same name in another row is taken off.</summary>
    void SpecialPopup(int row)
    {
        I76Trip.PtrList pool = I76Trip.ListSpecials;
        if (pool == null) return;
        var nodes = new List<I76Trip.Node>(pool.Live());
        popup = new I76ListPopup(shell, I76ListPopup.Part(5), nodes.Count, i => Marked(nodes[i]), 0,
            index =>
            {
                if (index < 0) return;
                I76Trip.Node node = nodes[index];
                // The empty entry cannot be chosen as a special.
                if (node?.Record == null || node.Record.Name == "Empty") return;
                I76Trip.PtrList rows = I76Trip.GarageSpecials;
                rows[row].Status = 2;
                // If the special is already mounted, it moves. Otherwise a different node of the
                // same name is taken off, so two of one special are never fitted together.
                int held = rows.IndexOf(node);                  //mounted in another row
                if (held != -1)
                {
                    I76Trip.EmptyNode.Record.Type = 12;
                    rows[held] = I76Trip.EmptyNode;
                }
                else
                    for (int slot = 0; slot < 3; slot++)        //a twin in another row
                    {
                        I76Trip.Node other = rows[slot];
                        if (other?.Record == null || !string.Equals(other.Record.Name,
                                                                    node.Record.Name,
                                                                    StringComparison.OrdinalIgnoreCase)) continue;
                        I76Trip.EmptyNode.Record.Type = 12;
                        other.Status = 2;
                        rows[slot] = I76Trip.EmptyNode;
                        break;
                    }
                rows[row] = node;
                node.Status = 1;
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>The trip car's check: engine, suspension and brakes fitted, four tires
    /// matched on each axle, at most one missile weapon on a mount that takes it. A
    /// failure shows its tutorial message.</summary>
    bool TripValidate()
    {
        I76Trip.PtrList parts = I76Trip.GarageParts;
        // A missing record, or code "null", counts as no part fitted.
        bool Bad(int row) => parts[row]?.Record is not { Code: var code } || string.Equals(code, "null", StringComparison.OrdinalIgnoreCase);
        bool NoTire(int slot) => parts[slot]?.Record is not { File: var file } || string.Equals(file, "null", StringComparison.OrdinalIgnoreCase);
        int reason = 0;
        if (Bad(0)) reason = 21;
        else if (Bad(1)) reason = 22;
        else if (Bad(2)) reason = 23;
        else
        {
            for (int axle = 0; axle < 2 && reason == 0; axle++)
            {
                string front = parts[3 + axle * 2]?.Record?.File ?? "";
                // Both tires on an axle must be fitted and share the file of that axle's first
                // tire. Rows 3-4 are the front pair, rows 5-6 the rear.
                for (int tire = 3 + axle * 2; tire < 5 + axle * 2 && reason == 0; tire++)
                    if (NoTire(tire)) reason = 24;
                    else if (!string.Equals(parts[tire].Record.File, front, StringComparison.OrdinalIgnoreCase)) reason = 27;
            }
            bool gotMissile = false;
            for (int row = 0; row < I76Trip.GarageWeapons.Count && reason == 0; row++)
            {
                I76Trip.Node node = I76Trip.GarageWeapons[row];
                if (node?.Record == null || node.Record.Sub != 11) continue;
                // A second missile fails the check at once.
                if (gotMissile) { reason = 26; break; }
                gotMissile = true;
                // A weapon row with no mount id is checked as mount 0.
                int mount = row < I76Trip.WeaponMountIds.Count ? I76Trip.WeaponMountIds[row] : 0;
                // A missile's mount must be one of the first seven and of type 1.
                if (mount < 0 || mount >= 7 || I76Trip.Def.Hloc(mount).Item3 != 1) reason = 28;
            }
        }
        if (reason == 0) return true;
        Tutorial(reason);
        return false;
    }

    /// <summary>The tutorial popup with the given message.</summary>
    void Tutorial(int id)
    {
        tutorial = new I76TutorialPopup(shell, id, 119, 61, 42, 16);
    }

    //The defense values of whichever car the page edits.
    int GetDefense(int i) => trip ? I76Trip.Def.Defense(i) : def.Defense[i];

    void SetDefense(int i, int value) { if (trip) I76Trip.Def.SetDefense(i, value); else def.Defense[i] = value; }

    int Pool
    {
        get => trip ? I76Trip.Def.Pool : def.Pool;
        set { if (trip) I76Trip.Def.Pool = value; else def.Pool = value; }
    }

    /// <summary>The defense rows: the minus and plus arrows of the eight sides, and the
    /// button that spreads the pool and all the sides evenly.</summary>
    void Defense(int x, int y)
    {
        // Any new press on the defense rows first drops the held repeat, so a click that misses
        // every arrow cannot keep repeating an old step.
        heldSign = 0;
        // Rows start at y 353, 17 high. Rows 0-3 are the four side pairs, and anything from row 4
        // down is the spread button's row.
        int arrow = (y - 353) / RowStep;
        if (arrow >= 4)
        {
            if (185 < x && x < 246 && 422 < y && y < 435)    // spread evenly
            {
                int spread = Pool;
                for (int i = 0; i < 8; i++) spread += GetDefense(i);
                // Spreads the whole amount evenly; the pool and the eight sides together keep
                // their total. Pool 30 and sides summing 1000 give 1030/8 = 128 a side.
                for (int i = 0; i < 8; i++) SetDefense(i, spread / 8);
                // The remainder of the division goes to side 0, so nothing is lost: 1030 % 8 = 6
                // makes side 0 hold 134.
                SetDefense(0, GetDefense(0) + spread % 8);
                // Everything now sits on the sides, so the pool is emptied.
                Pool = 0;
                dirty = true;
                Redraw();
            }
            return;
        }

        int cell = -1;
        int sign = 0;
        if (Minus[arrow, 0] < x && x < Minus[arrow, 1] && Minus[arrow, 2] < y && y < Minus[arrow, 3])
        { cell = arrow; sign = -1; }
        else if (Plus[arrow, 0] < x && x < Plus[arrow, 1] && Plus[arrow, 2] < y && y < Plus[arrow, 3])
        { cell = arrow; sign = 1; }
        else if (Minus[arrow, 0] + 100 < x && x < Minus[arrow, 1] + 100 && Minus[arrow, 2] < y && y < Minus[arrow, 3])
        { cell = 4 + arrow; sign = -1; }
        else if (Minus[arrow, 0] + 146 < x && x < Minus[arrow, 1] + 146 && Minus[arrow, 2] < y && y < Minus[arrow, 3])
        { cell = 4 + arrow; sign = 1; }
        if (sign == 0) return;

        // Remembered so the held button repeats the same step in Frame.
        heldCell = cell;
        heldSign = sign;
        Step(cell, sign);
    }

    /// <summary>Moves ten points between the pool and one side; a side keeps at least a
    /// thirty-second of the whole.</summary>
    void Step(int cell, int sign)
    {
        if (sign < 0)
        {
            int total = Pool;
            for (int i = 0; i < 8; i++) total += GetDefense(i);
            // A side may not fall below a thirty-second of the pool plus all sides. With a total
            // of 3200 the floor is 100: a side at 110 may drop to 100, a side at 105 may not.
            if (total / 32 > GetDefense(cell) - 10) return;
            SetDefense(cell, GetDefense(cell) - 10);
            Pool += 10;
        }
        else
        {
            // Raising a side takes ten from the pool, so the pool never goes negative.
            if (Pool - 10 < 0) return;
            Pool -= 10;
            SetDefense(cell, GetDefense(cell) + 10);
        }
        dirty = true;
        Redraw();
    }

    void Rename()
    {
        editing = true;
        ShellTextEdit.Begin(shell, I76Shell.Font(2), 82, RowStep, def.Variant, ShellText.DefaultColors, 15, 160, (result, text) =>
        {
            editing = false;
            // A cancelled edit, an empty name or an unchanged name leaves the variant as it was.
            if (result == 1 && !string.IsNullOrEmpty(text) && text != def.Variant)
            {
                def.Variant = text;
                renamed = true;
            }
            Redraw();
        });
    }

    /// <summary>The car building page's check, with the same reasons as the trip's.</summary>
    bool Validate()
    {
        int reason = 0;
        I76Catalog.Record[] parts = Parts;
        // Parts gives null for a tire slot the car lacks, and that counts as no tire.
        bool NoTire(int row) => parts[row] == null || parts[row].Empty;
        if (def.Engine == null || def.Engine.Empty) reason = 21;
        else if (def.Suspension == null || def.Suspension.Empty) reason = 22;
        else if (def.Brakes == null || def.Brakes.Empty) reason = 23;
        else
        {
            for (int axle = 0; axle < 2 && reason == 0; axle++)
                for (int tire = 3 + axle * 2; tire < 5 + axle * 2 && reason == 0; tire++)
                {
                    if (NoTire(tire)) reason = 24;
                    else if (!string.Equals(parts[tire].File, parts[3 + axle * 2].File, StringComparison.OrdinalIgnoreCase)) reason = 27;
                }
            bool gotMissile = false;
            foreach (I76VehicleDef.Mount mount in def.Mounts)
            {
                if (reason != 0) break;
                if (mount.Weapon == null || mount.Weapon.Sub != 11) continue;
                // The missile checks run in mount order; the first missile found decides reason
                // 28, and any later one gives 26.
                if (gotMissile) reason = 26;
                else if (mount.Type != 1) reason = 28;
                gotMissile = true;
            }
        }
        if (reason == 0) return true;
        Tutorial(reason);
        return false;
    }

    /// <summary>Finishes the trip's garage: the lists go into the car, the state and the
    /// repairs are saved.</summary>
    void TripDone()
    {
        I76Trip.ApplyListsToVehDef();
        // The state is saved for the reconfiguration, and in mission 3 also under the mission-4
        // name.
        I76Trip.SaveState("reconfig.spc");
        if (I76Trip.Mission == 3) I76Trip.SaveState("trip4.spc");
        // The saved car carries the garage's weight, copied in before the vehicle scene is
        // written.
        I76Trip.Def.TotalWeight = I76Trip.GarageTotalWeight;
        I76Trip.SaveVehscn(true);
        I76Trip.WriteRepairs();
        // Boxes are freed only after the repairs are written.
        I76Trip.FreeBoxes();
        Leave(49168);
    }

    void Done()
    {
        // Nothing is saved or closed unless the car passes its check.
        if (trip ? !TripValidate() : !Validate()) return;
        if (trip)
        {
            I76Shell.StopVoice(TutorialVoice);
            // The field salvage question is asked only in the first mission of a trip that was not
            // resumed. Otherwise the garage finishes straight away.
            if (I76Trip.Mission == 1 && !I76Trip.BookmarkLoaded)
            {
                ask = new I76CheatWarningAsk(shell, FieldReady);
                return;
            }
            TripDone();
            return;
        }
        if (!renamed)
        {
            // With no rename and no change, there is nothing to save.
            if (!dirty)
            {
                Leave();
                return;
            }
            // Variants up to the car's base count cannot be overwritten; tutorial message 30 is
            // shown instead.
            if (variantNumber <= car.BaseVariants)
            {
                Tutorial(30);
                return;
            }
            Ask("Overwrite the current variant?", () => SaveAndLeave(variantNumber), null);
            return;
        }
        int found = -1;
        for (int number = 1; number <= car.MostVariants && found < 0; number++)
            if (string.Equals(I76Vehicles.Load(car, number)?.Name, def.Variant, StringComparison.OrdinalIgnoreCase))
                found = number;
        if (found >= 0)
        {
            Ask("Overwrite the current variant?", () => SaveAndLeave(found), null);
            return;
        }
        Ask("Wanna save the new variant?", () =>
        {
            // The count is raised and saved first, so the new variant takes the next number.
            car.MostVariants++;
            I76Vehicles.SaveCarDef();
            SaveAndLeave(car.MostVariants);
        }, () =>
        {
            // Declining the new variant brings back the name the page opened with.
            def.Variant = originalVariant;
            renamed = false;
            Redraw();
        });
    }

    void Ask(string question, System.Action yes, System.Action no)
    {
        ShellDialog.ShowMessage(question + "#Yes|No", result =>
        {
            if (result == 0)
            {
                yes();
                return;
            }
            no?.Invoke();
        });
    }

    void SaveAndLeave(int number)
    {
        Save(number);
        saved?.Invoke(number);
        Leave();
    }

    /// <summary>The special variants of the Rattler get their own body, paint, axles
    /// and armour.</summary>
    void Overrides()
    {
        bool Starts(string prefix) => def.Variant.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        // Only the Rattler has these overrides; every other car is saved as edited.
        if (!string.Equals(def.Name, "phaedra rattler", StringComparison.OrdinalIgnoreCase)) return;
        if (Starts("knat") || Starts("natk"))
        {
            def.Vdf = "vstank.vdf";
            def.Vtf = "tank1.vtf";
            def.SetAxle(0, "wctnk_1a.wdf");
            def.SetAxle(2, "wdtnk_1a.wdf");
            // Every side gets the same armour, 6000 for "natk" and 1500 for "knat", whatever the
            // player shared out.
            int armour = Starts("natk") ? 6000 : 1500;
            for (int i = 0; i < 8; i++) def.Defense[i] = armour;
            return;
        }
        if (Starts("retpocileh"))
        {
            def.Vdf = "vuchuey.vdf";
            def.Vtf = "huey2.vtf";
            def.Defense[0] = 3000;
            def.Defense[4] = 3000;
        }
    }

    void Save(int number)
    {
        // The Rattler overrides are applied to def before writing, so they end up in the saved
        // file and in the page's own copy.
        Overrides();
        string path = I76Vehicles.AddonPath(car, number);
        try
        {
            // The add-on folder may not exist yet. CreateDirectory does nothing when it already
            // does.
            Directory.CreateDirectory(I76Vehicles.AddonFolder);
            File.WriteAllBytes(path, def.Write());
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("I76Garage: " + path + " could not be written: " + e.Message);
        }
    }

    public void Interrupt(ShellMessage message)
    {
        // An outside interrupt leaves with the message's own number in place of the return
        // message.
        Leave((int)message);
    }

    void Leave()
    {
        Leave(returnMessage);
    }

    void Leave(int message)
    {
        // Every popup is closed and every image destroyed before the screen unregisters, so
        // nothing is left on the view.
        popup?.Close();
        popup = null;
        repairs?.Close();
        repairs = null;
        ask?.Close();
        ask = null;
        tutorial?.Close();
        tutorial = null;
        Clear();
        click?.Dispose();
        shell.Unregister(this);
        // Posts the leave message together with 49167.
        shell.PostMessage(I76Shell.Message(message), I76Shell.Message(49167));
    }

    // The arrows' hit areas for the left column of defense rows; the right column's
    // minus arrows sit 100 columns further over, its plus arrows 146.
    static readonly int[,] Minus =
    {
        { 108, 117, 355, 366 }, { 108, 117, 373, 382 }, { 108, 117, 390, 400 }, { 108, 117, 406, 416 },
    };
    static readonly int[,] Plus =
    {
        { 152, 161, 355, 366 }, { 152, 161, 372, 382 }, { 152, 161, 390, 400 }, { 152, 161, 406, 416 },
    };

    static readonly string[] PartLabels = { "Engine", "Suspension", "Brakes", "Tire FR", "Tire FL", "Tire RR", "Tire RL" };
    static readonly string[] Sides = { "FRONT", "RIGHT", "LEFT", "REAR" };

    // where the diagram's weapon, dropper and special pictures go
    static readonly (int X, int Y)[] FwdAt = { (305, 52), (395, 52), (336, 52) };
    static readonly (int X, int Y)[] TopAt = { (316, 229), (372, 229) };
    static readonly (int X, int Y)[] RearAt = { (400, 382), (297, 382), (0, 0), (331, 382) };
    static readonly (int X, int Y)[] DropperAt = { (331, 382), (331, 405) };
    static readonly (int X, int Y)[] SpecialAt = { (403, 191), (403, 226), (403, 260) };

    static readonly string[] DropperExcluded = { "gcal", "gsmo", "gceracer" };
    static readonly string[] NatkExcluded = { "gh45", "gtktank", "gtptank", "tthowitz" };
    static readonly string[] WeaponExcluded =
    {
        "gh45", "gtktank", "gtptank", "tthowitz", "gchades", "tchades", "gscherub", "tscherub",
        "ggchem", "gs4get", "gsball", "tsball", "tm125mg", "tm125lmg", "gfpyro", "tfpyro",
    };
}
