/*
 * Edits one variant of a car on a shell screen and saves it as an add-on file. The constructor
 * loads the definition and axle data, sorts the mounts into weapon and dropper rows, and sizes a
 * per-instance hotspot table from their counts; Open then loads the background and draws. Each
 * Frame call gives input to only one layer, in this order: text edit, tutorial popup, yes/no
 * question, list picker, and then the screen's own hotspots. Edits change def and then rebuild
 * every image through Redraw. Done validates, asks and saves; Leave closes every layer and posts
 * the return messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The garage screen that edits one variant of a car: parts, weapons,
/// droppers, specials, paint and armor, with the part pictures drawn over the
/// car diagram. Pickers, questions and tutorial popups open atop it.
/// </summary>
public sealed class NitroGarage : IShellScreen {

    const int Background = 1;
    const int ArrowFrame = 13;
    const int ClickSound = 75;

    /// <summary>
    /// Vertical spacing of list rows, in pixels. Redraw, Click and Table all rely on it, so each
    /// row's hit area and its drawn text stay lined up.
    /// </summary>
    const int RowStep = 17;
    const int CarPictures = 55;
    const int EngineItem = 31;
    const int SuspensionItem = 35;
    const int BrakeItem = 39;
    const int WheelItem = 43;
    const int DropperItem = 51;
    const int SpecialItem = 53;
    const int WeaponsY0 = 165;

    const int Cancel = 4;
    const int DefenseBox = 5;
    const int Catalog = 6;
    const int RenameBox = 7;
    const int DoneBox = 8;
    const int PaintArrow = 9;

    const int LabelFont = 4;
    const int ValueFont = 2;

    /// <summary>
    /// Picture position for each forward-mount index. Forward rows beyond this table get no picture
    /// on the diagram.
    /// </summary>
    static readonly (int X, int Y)[] FwdAt = {
        (305, 52),
        (395, 52),
        (336, 52),
    };

    static readonly (int X, int Y)[] TopAt = {
        (316, 229),
        (372, 229),
    };

    /// <summary>Picture position per rear-mount index.</summary>
    static readonly (int X, int Y)[] RearAt = {
        (400, 382),
        (297, 382),
        (0, 0),
        (331, 382),
    };

    /// <summary>Picture position per dropper row.</summary>
    static readonly (int X, int Y)[] DropperAt = {
        (331, 382),
        (331, 405),
    };

    static readonly (int X, int Y)[] SpecialAt = {
        (403, 191),
        (403, 226),
        (403, 260),
    };

    /// <summary>
    /// Code prefix, first database item and frame count for each weapon family. Weapon checks a
    /// record's code against each prefix in turn.
    /// </summary>
    static readonly (string Prefix, int Item, int Frames)[] WeaponPictures = {
        ("slg", 47, 7), ("spp", 48, 4), ("flm", 49, 4), ("mor", 50, 4),
    };

    /// <summary>
    /// File-name prefixes that are left out of the pickers. A variant whose name starts with "natk"
    /// uses the shorter weapon list.
    /// </summary>
    static readonly string[] DropperExcluded = { "gceracer" };
    static readonly string[] NatkExcluded =
        { "gh45", "gtktank", "gtptank", "tthowitz" };
    static readonly string[] WeaponExcluded = {
        "gh45", "gtktank", "gtptank", "tthowitz",
        "gchades", "tchades", "gscherub", "tscherub",
        "tm125mg", "tm125lmg", "gfpyro", "tfpyro",
    };

    /// <summary>Sort order of the weapon families.</summary>
    internal static int Rank(string code) {
        // Rank falls through in this order, so any code without one of the four prefixes sorts
        // last, as 4.
        if (code.StartsWith("slg")) return 0;
        if (code.StartsWith("spp")) return 1;
        if (code.StartsWith("flm")) return 2;
        return code.StartsWith("mor") ? 3 : 4;
    }

    readonly ShellMain shell;
    readonly NitroVehicles.Car car;
    readonly int variantNumber;
    readonly int returnMessage;
    readonly Action<int> saved;
    readonly I76VehicleDef def;
    /// <summary>
    /// A copy of Hotspots whose weapon and dropper bands are resized by Table for this car.
    /// </summary>
    readonly int[,] hotspots;
    readonly string[] axles = new string[2];
    readonly List<I76VehicleDef.Mount> weaponRows = new List<I76VehicleDef.Mount>();
    readonly List<I76VehicleDef.Mount> dropperRows = new List<I76VehicleDef.Mount>();
    /// <summary>Row labels in the order Fwd, Top, Rear.</summary>
    readonly List<string> weaponLabels = new List<string>();
    readonly List<string> dropperLabels = new List<string>();
    readonly ShellSample click;
    readonly byte[] shapes;
    /// <summary>
    /// Every text and shape drawn on the screen. Clear destroys them, so each Redraw starts from
    /// nothing.
    /// </summary>
    readonly List<ShellImage> images = new List<ShellImage>();

    /// <summary>
    /// Open overlays. Frame serves only the first one that is set, and Leave closes all of them.
    /// </summary>
    NitroListPopup popup;
    NitroCheatWarningAsk ask;
    Action askYes;
    NitroTutorialPopup tutorial;
    Action afterTutorial;

    /// <summary>
    /// editing pauses Frame while the name is typed; renamed sends Done down the path that saves
    /// under the new name.
    /// </summary>
    bool dirty, renamed, editing;
    /// <summary>Real time toward the 0.1s auto-repeat.</summary>
    float repeat;
    /// <summary>The armor cell held down, and the direction it is stepped in.</summary>
    int heldCell;
    int heldSign;

    /// <summary>
    /// Each row holds id, x0, x1, y0, y1. Bounds are exclusive, and the first match wins in
    /// HotspotAt.
    /// </summary>
    static readonly int[,] Hotspots = {
        { 0, 106, 263, 39, 156 },
        { 1, 106, 266, 165, 165 },
        { 2, 106, 266, 165, 165 },
        { 3, 106, 263, 274, 323 },
        { 4, 492, 630, 450, 469 },
        { 5, 106, 265, 353, 436 },
        { 6, 170, 309, 451, 468 },
        { 7, 309, 359, 20, 32 },
        { 8, 330, 469, 451, 468 },
        { 9, 251, 266, 330, 348 },
    };

    // x0, x1, y0, y1 of each armor row's buttons
    static readonly int[,] Minus = {
        { 108, 117, 355, 366 },
        { 108, 117, 373, 382 },
        { 108, 117, 390, 400 },
        { 108, 117, 406, 416 },
    };

    static readonly int[,] Plus = {
        { 152, 161, 355, 366 },
        { 152, 161, 372, 382 },
        { 152, 161, 390, 400 },
        { 152, 161, 406, 416 },
    };

    static readonly string[] PartLabels =
        { "Engine", "Suspension", "Brakes", "Tire FR", "Tire FL", "Tire RR", "Tire RL" };

    /// <summary>
    /// The order matters here: the definition must be loaded before BuildWeaponSlotLabels, and the
    /// row counts must be known before Table sizes the panels.
    /// </summary>
    NitroGarage(ShellMain shell, NitroVehicles.Car car, int variantNumber,
        int returnMessage, Action<int> saved) {
        this.shell = shell;
        this.car = car;
        this.variantNumber = variantNumber;
        this.returnMessage = returnMessage;
        this.saved = saved;
        // Without a car, vcf is null and def is a fresh empty definition, so the screen can still
        // draw.
        byte[] vcf = car != null ? NitroVehicles.ReadVcf(car, variantNumber) : null;
        I76VehicleDef loaded = car != null ? NitroVehicles.ReadDef(car, variantNumber) : null;
        def = loaded ?? new I76VehicleDef();
        // The axle strings come from VCF indices 0 and 2, and TirePopup uses them to filter the
        // tire picker.
        axles[0] = NitroVehicles.VcfAxle(vcf, 0);
        axles[1] = NitroVehicles.VcfAxle(vcf, 2);

        BuildWeaponSlotLabels();

        hotspots = Table();

        // Item 30 holds the arrow shapes drawn on every row.
        shapes = shell.Database.GetItem(30);
        byte[] soundData = shell.Database.GetItem(ClickSound);
        if (soundData != null)
            click = new ShellSample(shell.gameObject, soundData, "Nitro garage click",
                SoundMods.Item(shell.Database, ClickSound));
    }

    /// <summary>
    /// Builds the screen, loads its background and does the first draw. The caller is expected to
    /// drive Frame from then on.
    /// </summary>
    public static NitroGarage Open(ShellMain shell, NitroVehicles.Car car, int variantNumber,
        int returnMessage, Action<int> saved) {

        var garage = new NitroGarage(shell, car, variantNumber, returnMessage, saved);
        shell.View.LoadBackground(shell.Database, Background);
        garage.Redraw();
        return garage;
    }

    /// <summary>
    /// Sorts the mounts into forward, top and rear weapon rows and dropper
    /// rows, and labels each row.
    /// </summary>
    void BuildWeaponSlotLabels() {
        var fwd = new List<I76VehicleDef.Mount>();
        var top = new List<I76VehicleDef.Mount>();
        var rear = new List<I76VehicleDef.Mount>();
        // Types 1 and 3 go to the top rows, types 2 and 5 split by Sub into forward (1) or rear
        // (2), and type 4 goes to the dropper rows. Any other mount is left out.
        foreach (var mount in def.Mounts) {
            if (mount.Type == 1 || mount.Type == 3)
                top.Add(mount);
            else if ((mount.Type == 2 || mount.Type == 5) && mount.Sub == 1)
                fwd.Add(mount);
            else if ((mount.Type == 2 || mount.Type == 5) && mount.Sub == 2)
                rear.Add(mount);
            else if (mount.Type == 4)
                dropperRows.Add(mount);
        }
        // Labels are added in the same fwd, top, rear order as weaponRows, so index i of both
        // lists names the same mount.
        for (int i = 0; i < fwd.Count; i++) weaponLabels.Add($"#{i + 1} Fwd");
        for (int i = 0; i < top.Count; i++) weaponLabels.Add($"#{i + 1} Top");
        for (int i = 0; i < rear.Count; i++) weaponLabels.Add($"#{i + 1} Rear");
        for (int i = 0; i < dropperRows.Count; i++) dropperLabels.Add($"#{i + 1} Dropper");

        weaponRows.AddRange(fwd);
        weaponRows.AddRange(top);
        weaponRows.AddRange(rear);
    }

    /// <summary>Rows grow the panel: WeaponsY0 + lines * 17.</summary>
    int[,] Table() {
        // The copy leaves the shared static table untouched between garage instances.
        var table = (int[,])Hotspots.Clone();
        // For example, three weapon rows give 165 + 3*17 = 216. That becomes the bottom of the
        // weapon band and the top of the dropper band, and with two droppers the dropper band ends
        // at 250.
        int weaponsY = WeaponsY0 + weaponRows.Count * RowStep;
        table[1, 4] = weaponsY;
        table[2, 3] = weaponsY;
        table[2, 4] = weaponsY + dropperRows.Count * RowStep;
        return table;
    }

    /// <summary>
    /// The dropper rows start where the weapon band ends.
    /// </summary>
    int DroppersY0 => hotspots[2, 3];

    void Clear() {
        foreach (var image in images)
            if (image != null) UnityEngine.Object.Destroy(image.gameObject);
        images.Clear();
    }

    /// <summary>
    /// Fonts that are missing and empty strings are skipped, so no empty image enters the list.
    /// </summary>
    void Text(int font, int x, int y, string text) {
        var fonts = NitroShell.Font(font);
        if (fonts != null && !string.IsNullOrEmpty(text))
            images.Add(ShellText.AddText(fonts, x, y, text, ShellText.DefaultColors));
    }

    /// <summary>
    /// Frames that fail validation are skipped quietly. The decoded origin is ignored and the shape
    /// is placed at x, y.
    /// </summary>
    void Shape(byte[] table, int frame, int x, int y, string name) {
        if (!VfxShape.IsValid(table, frame)) return;
        var image = VfxShape.Decode(table, frame, out int x0, out int y0);
        images.Add(ShellImage.Add(shell.View.Glyphs, image, x, y, name, null));
    }

    I76Catalog.Record[] Parts {
        get {
            // There are seven slots: engine, suspension, brakes, then four tires taken from the
            // rows TireRows gives. A negative row leaves that tire slot null.
            int[] rows = def.TireRows();
            var parts = new I76Catalog.Record[] { def.Engine, def.Suspension, def.Brakes, null, null, null, null };
            for (int i = 0; i < 4; i++)
                parts[3 + i] = rows[i] < 0 ? null : def.Tires[rows[i]];
            return parts;
        }
    }

    void Redraw() {
        Clear();

        // Car pictures are capped at frame 36.
        if (car != null)
            Shape(shell.Database.GetItem(CarPictures), Math.Min(car.Picture, 36), 450, 70, "Nitro garage car");

        // The part rows start at y 39 and step 17, in the PartLabels order. Click case 0 reverses
        // this mapping.
        var parts = Parts;
        for (int i = 0; i < parts.Length; i++)
            Row(BrakeItem + i * RowStep, PartLabels[i], parts[i]);

        for (int i = 0; i < weaponRows.Count; i++)
            Row(WeaponsY0 + i * RowStep, weaponLabels[i], weaponRows[i].Weapon);
        for (int i = 0; i < dropperRows.Count; i++)
            Row(DroppersY0 + i * RowStep, dropperLabels[i], dropperRows[i].Weapon);

        Text(LabelFont, EngineItem, 255, "Hand");
        // The fixed ".45 CAL" line is drawn only when the dropper band ends at y 250 or above it,
        // so it does not overlap a taller panel.
        if (hotspots[2, 4] + 1 <= 251)
            Text(ValueFont, 108, 251, ".45 CAL");
        for (int i = 0; i < def.Specials.Length; i++)
            Row(274 + i * RowStep, $"Special {i + 1}", def.Specials[i]);

        Shape(shapes, ArrowFrame, 254, 332, "Nitro garage arrow");
        // The paint name is looked up from the current file name. An unknown file prints nothing.
        Text(ValueFont, 108, 332, I76Catalog.ByFile(14, def.Vtf)?.Name ?? "");

        // The eight armor values are shown in two columns of four, scaled by 0.1. For example, a
        // stored 1500 shows as 150.0.
        for (int i = 0; i < 4; i++) {
            int y = 357 + i * RowStep;
            Text(LabelFont, 127, y, (def.Defense[i] * 0.1f).ToString("0.0"));
            Text(LabelFont, 227, y, (def.Defense[4 + i] * 0.1f).ToString("0.0"));
        }
        Text(LabelFont, 135, 424, (def.Pool * 0.1f).ToString("0.0"));
        Text(ValueFont, 105, 2, def.Name);
        Text(ValueFont, 82, 17, def.Variant);
        Text(ValueFont, 538, 420, $"{def.TotalWeight()} LBS");
        DrawDiagram();
    }

    /// <summary>
    /// Draws one row as its label, the part name or "EMPTY" when there is none, and the arrow that
    /// opens its picker.
    /// </summary>
    void Row(int y, string label, I76Catalog.Record part) {
        Text(LabelFont, EngineItem, y + 4, label);
        Text(ValueFont, 107, y + 2, part?.Name ?? "EMPTY");
        Shape(shapes, ArrowFrame, 254, y + 1, "Nitro garage arrow");
    }

    /// <summary>Part and weapon pictures at fixed positions on the diagram.</summary>
    void DrawDiagram() {
        // Items 39, 31 and 35 are used as the first picture items here, while Part adds the part's
        // number to choose one of four.
        Part(def.Brakes, BrakeItem, 283, 174, 0);
        Part(def.Engine, EngineItem, 325, 112, 0);
        Part(def.Suspension, SuspensionItem, 307, 298, 0);

        var tireAt = new (int X, int Y)[] {
            (408, 119), (270, 119), (408, 312), (270, 312),
        };
        // Each tire uses frame 4*i of the wheel item, so all four wheels share one picture item.
        var parts = Parts;
        for (int i = 0; i < 4; i++)
            Part(parts[3 + i], WheelItem, tireAt[i].X, tireAt[i].Y, frame: 4 * i);

        // The counts come back from the labels. Weapon uses them to tell which band a row index
        // falls in.
        int fwd = weaponLabels.Count(l => l.EndsWith("Fwd"));
        int top = weaponLabels.Count(l => l.EndsWith("Top"));
        int rear = weaponLabels.Count - fwd - top;
        for (int i = 0; i < weaponRows.Count; i++)
            Weapon(i, fwd, top, rear, weaponRows[i].Weapon);
        // Droppers and specials are passed zero counts, because Weapon sends them to their own
        // branches by Type before it looks at any band.
        for (int i = 0; i < dropperRows.Count; i++)
            Weapon(i, 0, 0, 0, dropperRows[i].Weapon);

        for (int i = 0; i < def.Specials.Length; i++)
            Weapon(i, 0, 0, 0, def.Specials[i]);
    }

    void Weapon(int row, int fwd, int top, int rear, I76Catalog.Record part) {
        // Null and empty records draw nothing.
        if (part == null || part.Empty) return;

        // For droppers, the digits after the third character choose the picture. For example, a
        // code with 02 there gives frame 1, drawn from frame 4 of item 51 at the dropper row's
        // position.
        if (part.Type == 8) {  // dropper
            int frame = Atoi3(part.Code) - 1;
            if (frame >= 0 && frame < 7 && row < DropperAt.Length)
                Shape(shell.Database.GetItem(DropperItem), frame * 4,
                    DropperAt[row].X, DropperAt[row].Y, "Nitro garage dropper");
            return;
        }

        // For specials, the frame comes from the code's digits, or from the file's digits when the
        // code has none. Only eleven pictures and three positions exist.
        if (part.Type == 12 || part.Type == 13) {
            int frame = Atoi3(part.Code) - 1;
            if (frame < 0) frame = Atoi3(part.File) - 1;
            if (frame >= 0 && frame < 11 && row < SpecialAt.Length)
                Shape(shell.Database.GetItem(SpecialItem), frame * 4,
                    SpecialAt[row].X, SpecialAt[row].Y, "Nitro garage special");
            return;
        }

        // Only the weapon types that WeaponPool lists get a mount picture.
        if (part.Type != 6 && part.Type != 7 && part.Type != 9 && part.Type != 10 && part.Type != 11) return;

        // The row is placed in the forward, top or rear band by comparing it with the band counts,
        // and then indexed within that band.
        bool rearRow = false;
        int px, py;
        if (row < fwd) {
            if (row >= FwdAt.Length) return;
            (px, py) = FwdAt[row];
        } else if (row < fwd + top) {
            if (row - fwd >= TopAt.Length) return;
            (px, py) = TopAt[row - fwd];
        } else if (row <= fwd + top + rear) {
            rearRow = true;
            if (row - fwd - top >= RearAt.Length) return;
            (px, py) = RearAt[row - fwd - top];
        } else return;
        if (px < 0) return;

        // A code must be exactly five characters with a family prefix. The number in it, from 1 to
        // the family's frame count, chooses frame (n-1)*4.
        foreach (var entry in WeaponPictures) {
            if (part.Code.Length != 5 || !part.Code.StartsWith(entry.Prefix, StringComparison.Ordinal)) continue;
            int frame = Atoi3(part.Code);
            if (frame < 1 || frame > entry.Frames) return;
            byte[] table = shell.Database.GetItem(entry.Item);
            int index = (frame - 1) * 4;
            if (!VfxShape.IsValid(table, index)) return;
            var image = VfxShape.Decode(table, index, out int x0, out int y0);
            if (!rearRow)
                images.Add(ShellImage.Add(shell.View.Glyphs, image, px, py, "Nitro garage weapon", null));
            else {
                // Rear weapons are reversed on both axes, and they are anchored from the far
                // corner of the image, so they face backwards.
                var flipped = new VfxImage(image.Width, image.Height, -1);
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                        flipped.Pixels[(image.Height - 1 - y) * image.Width + image.Width - 1 - x] = image.Pixels[y * image.Width + x];
                images.Add(ShellImage.Add(shell.View.Glyphs, flipped,
                    px + 16 - (image.Width - 1), py + DropperItem - (image.Height - 1), "Nitro garage weapon", null));
            }
            return;
        }
    }

    /// <summary>
    /// Reads the run of decimal digits that starts at index 3 and stops at the first non-digit. It
    /// returns 0 for null, short or digitless strings, and callers treat that 0 as "no picture".
    /// </summary>
    static int Atoi3(string s) {
        int value = 0;
        for (int i = 3; s != null && i < s.Length && char.IsDigit(s[i]); i++)
            value = value * 10 + (s[i] - '0');
        return value;
    }

    /// <summary>
    /// Part numbers 1 to 4 choose one of four consecutive items after firstItem. Other numbers draw
    /// nothing.
    /// </summary>
    void Part(I76Catalog.Record part, int firstItem, int x, int y, int frame) {
        if (part == null || part.Empty || part.Number < 1 || part.Number > 4) return;
        Shape(shell.Database.GetItem(firstItem + part.Number - 1), frame, x, y, "Nitro garage part");
    }

    // ---- Frame -------------------------------------------------------------

    public void Frame(float deltaTime) {
        // The tutorial is checked before ask, so a tutorial opened by a refusal runs before
        // anything else. Its follow-up action runs only after it has been dismissed.
        if (editing) return;
        if (tutorial != null) {
            if (!tutorial.Frame(shell.Mouse)) return;
            tutorial = null;
            Action next = afterTutorial;
            afterTutorial = null;
            next?.Invoke();
            return;
        }
        if (ask != null) {
            int result = ask.Frame(shell.Mouse);
            if (result < 0) return;
            ask = null;
            var yes = askYes;
            askYes = null;
            if (result == 1) yes?.Invoke();
            else Redraw();
            return;
        }
        // While a picker is open, the picker gets all input until it reports that it has closed.
        if (popup != null) { if (popup.Frame(shell.Mouse, deltaTime)) popup = null; return; }

        ShellMouse mouse = shell.Mouse;
        if (mouse.LeftDown && !mouse.LeftPressed) {
            // A held button repeats every 0.1s.
            repeat += deltaTime;
            // A held button steps once when it is pressed and again after each 0.1 s of holding.
            // Only the armor buttons set heldSign, so other held clicks do not repeat.
            if (repeat < 0.1f) return;
            repeat = 0;
            if (heldSign != 0) Step(heldCell, heldSign);
            return;
        }
        // Releasing the button, or pressing it anew, ends any repeat before the new click is
        // handled.
        repeat = 0;
        heldSign = 0;
        if (!mouse.LeftPressed) return;
        int id = HotspotAt(hotspots, mouse.X, mouse.Y);
        if (id < 0) return;

        click?.Start();
        Click(id, mouse.X, mouse.Y);
    }

    /// <summary>
    /// Returns the id stored in the first row whose exclusive box contains the point, or -1 when
    /// none does.
    /// </summary>
    static int HotspotAt(int[,] table, int x, int y) {
        for (int i = 0; i < table.GetLength(0); i++)
            if (table[i, 1] < x && x < table[i, 2] && table[i, 3] < y && y < table[i, 4])
                return table[i, 0];
        return -1;
    }

    void Click(int id, int x, int y) {
        switch (id) {
            case 0: {
                // For example, y 80 gives (80-39)/17 = 2, the brakes row. Rows 3 to 6 are tires.
                // Clicks at x 251 or less are ignored, because the picker opens only from the
                // arrow side.
                int row = (y - BrakeItem) / RowStep;
                if (row < 0 || row > 6 || x <= 251) return;
                if (row >= 3) { TirePopup(row); return; }
                int type = row == 0 ? 2 : row == 1 ? 3 : 4;
                Pick(NitroListPopup.Part(row), Pool(type), picked => {
                    if (row == 0) def.Engine = picked;
                    else if (row == 1) def.Suspension = picked;
                    else def.Brakes = picked;
                });
                return;
            }
            case 1:
            case 2: {
                // The weapon and dropper bands share this code. The y origin and the list depend
                // on which band was hit.
                var rows = id == 1 ? weaponRows : dropperRows;
                int row = (y - (id == 1 ? WeaponsY0 : DroppersY0)) / RowStep;
                if (row < 0 || row >= rows.Count) return;
                var mount = rows[row];
                // A click left of the arrow clears the slot to an empty record of the band's type,
                // and does nothing when the slot is already empty.
                if (x < 254) {
                    if (mount.Weapon == null || mount.Weapon.Empty) return;  // nothing to clear
                    mount.Weapon = I76Catalog.Empty(id == 1 ? 7 : 8);
                    dirty = true;
                    Redraw();
                    return;
                }
                Pick(NitroListPopup.Garage(7),
                     id == 1 ? WeaponPool() : DropperPool(), picked => mount.Weapon = picked);
                return;
            }
            case 3: {
                // The special rows start at y 274. A click left of the arrow clears the row to an
                // empty type-13 record; otherwise SpecialPopup opens.
                int row = (y - 274) / RowStep;
                if (row < 0 || row > 2) return;
                if (x < 254) {
                    if (def.Specials[row] == null || def.Specials[row].Empty) return;
                    def.Specials[row] = I76Catalog.Empty(13);
                    dirty = true;
                    Redraw();
                    return;
                }
                if (x > 251) SpecialPopup(row);
                return;
            }
            case 4: Leave(); break;
            case 5: Defense(x, y); break;
            case 6: Leave(49183); break;
            case 7: Rename(); break;
            case 8: Done(); break;
            case 9: {
                // Only paints whose file name shares its first four characters with the current
                // paint are offered.
                var paints = new List<I76Catalog.Record>();
                foreach (var s in I76Catalog.OfType(14))
                    if (Strnicmp(s.File, def.Vtf, 4))
                        paints.Add(s);
                Pick(NitroListPopup.Paint, paints, p => def.Vtf = p.File);
                return;
            }
        }
    }

    /// <summary>Case-insensitive compare of the first n characters.</summary>
    static bool Strnicmp(string a, string b, int n) {
        // Each string is cut to n characters before the compare, so a string shorter than n must
        // match the other whole. For example, "abc" and "abcd" with n 4 differ.
        a ??= ""; b ??= "";
        return string.Compare(a.Length > n ? a[..n] : a, b.Length > n ? b[..n] : b,
            StringComparison.OrdinalIgnoreCase) == 0;
    }

    // ---- Pickers ----------------------------------------------------------

    List<I76Catalog.Record> Pool(params int[] types) {
        // Empty records and records caught by Excluded are dropped from every picker list.
        var all = new List<I76Catalog.Record>();
        foreach (var record in I76Catalog.OfType(types))
            if (!record.Empty && !Excluded(record)) all.Add(record);
        return all;
    }

    /// <summary>Weapons sorted by family, then by number.</summary>
    List<I76Catalog.Record> WeaponPool() =>
        Pool(6, 7, 9, 10, 11).OrderBy(r => Rank(r.Code ?? "")).ThenBy(r => Atoi3(r.Code)).ToList();

    List<I76Catalog.Record> DropperPool() => Pool(8);

    /// <summary>
    /// Droppers are checked against the dropper list. Weapon types 6, 7 and 9 to 11 are checked
    /// against one of two lists, depending on the variant name, and all other types are never
    /// excluded.
    /// </summary>
    bool Excluded(I76Catalog.Record record) {
        string[] banned;
        if (record.Type == 8) banned = DropperExcluded;
        else if (record.Type is 6 or 7 or >= 9 and <= 11)
            banned = (def.Variant ?? "").StartsWith("natk", StringComparison.OrdinalIgnoreCase)
                ? NatkExcluded : WeaponExcluded;
        else return false;

        string file = record.File ?? "";
        foreach (string prefix in banned)
            if (file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Opens a list picker over choices. A negative index means nothing was picked and leaves def
    /// as it was; otherwise the setter runs, the variant is marked dirty and the screen redraws.
    /// </summary>
    void Pick(NitroListPopup.Layout layout, List<I76Catalog.Record> choices, Action<I76Catalog.Record> picked) {
        popup = new NitroListPopup(shell, layout, choices.Count, i => choices[i].Name, 0, index => {
            if (index < 0) return;
            picked(choices[index]);
            dirty = true;
            Redraw();
        }, null, RowStep);
    }

    void TirePopup(int row) {
        // Each row opens the picker for its axle, and the choice is applied
        // to both tires of it.
        string axle = axles[(row - 3) / 2] ?? "";
        // Only tires whose file matches the axle's first seven characters are offered, and those
        // whose eighth character is '.' are left out.
        var tires = new List<I76Catalog.Record>();
        foreach (var tire in I76Catalog.OfType(5))
            if (!tire.Empty && Strnicmp(axle, tire.File ?? "", 7)
                && !((tire.File ?? "").Length > 7 && (tire.File ?? "")[7] == '.'))
                tires.Add(tire);

        popup = new NitroListPopup(shell, NitroListPopup.Garage(9),
            tires.Count, i => tires[i].Name, 0, index => {
                if (index < 0) return;
                var picked = tires[index];
                // Rows 3/4 and 5/6 form the front and rear pairs. For example, row 6 gives first
                // 5, so both rear tires change.
                int first = row == 4 || row == 6 ? row - 1 : row;
                int[] rows = def.TireRows();
                // A wheel with no tire row is skipped, and dirty is set only when a name actually
                // changes.
                for (int r = first; r <= first + 1; r++)
                    if (rows[r - 3] >= 0 && def.Tires[rows[r - 3]]?.Name != picked.Name) {
                        def.Tires[rows[r - 3]] = picked;
                        dirty = true;
                    }
                Redraw();
            }, null, RowStep);
    }

    /// <summary>Picks a special weapon for one of the three special rows.</summary>
    void SpecialPopup(int row) {
        // The list of specials comes from NitroVehicles, not from I76Catalog, so it is not
        // filtered by Pool.
        var specials = NitroVehicles.Specials;
        popup = new NitroListPopup(shell, NitroListPopup.Part(5), specials.Count,
            i => specials[i].Name, 0, index => {
                if (index < 0) return;
                var picked = specials[index];
                if (picked == null || picked.Name == "Empty") return;  // a slot never holds Empty
                // The picked weapon is first cleared from the row that held it.
                for (int r = 0; r < 3; r++)
                    if (def.Specials[r] != null && string.Equals(def.Specials[r].Name, picked.Name, StringComparison.OrdinalIgnoreCase)) {
                        def.Specials[r] = I76Catalog.Empty(13);
                        break;
                    }
                def.Specials[row] = picked;
                dirty = true;
                Redraw();
            }, null, RowStep);
    }

    /// <summary>
    /// Opens a tutorial popup at a fixed place. next runs only after Frame sees the popup
    /// dismissed, which lets Rename reopen the edit afterwards.
    /// </summary>
    void Tutorial(int id, int width = 42, Action next = null) {
        tutorial = new NitroTutorialPopup(shell, id, 119, 61, width, 16, null);
        afterTutorial = next;
    }

    /// <summary>Yes/no question; yes runs the action.</summary>
    void Ask(string question, Action yes) {
        // Only one question is kept at a time; a new Ask replaces the pending one.
        ask = new NitroCheatWarningAsk(shell, question);
        askYes = yes;
    }

    // ---- Armor cells ------------------------------------------------------

    void Defense(int x, int y) {
        // For example, y 380 gives (380-353)/17 = 1, the second row. Each row has minus and plus
        // buttons for the left column and the same pair shifted by 100 and 146 pixels for the
        // right column, which are cells 4 to 7.
        heldSign = 0;
        int cell = (y - 353) / RowStep;
        if (cell < 4) {
            int found = -1, sign = 0;
            if (Minus[cell, 0] < x && x < Minus[cell, 1] && Minus[cell, 2] < y && y < Minus[cell, 3]) {
                found = cell; sign = -1;
            } else if (Plus[cell, 0] < x && x < Plus[cell, 1] && Plus[cell, 2] < y && y < Plus[cell, 3]) {
                found = cell; sign = 1;
            } else if (Minus[cell, 0] + 100 < x && x < Minus[cell, 1] + 100 && Minus[cell, 2] < y && y < Minus[cell, 3]) {
                found = 4 + cell; sign = -1;
            } else if (Minus[cell, 0] + 146 < x && x < Minus[cell, 1] + 146 && Minus[cell, 2] < y && y < Minus[cell, 3]) {
                found = 4 + cell; sign = 1;
            }
            if (sign == 0) return;
            // The cell and direction are remembered so that Frame can repeat the step while the
            // button is held.
            heldCell = found;
            heldSign = sign;
            Step(found, sign);
            return;
        }

        // Spreads the pool and all armor evenly over the eight cells. For example, a total of 1030
        // gives 128 each, with the remainder 6 added to cell 0, and the pool becomes 0.
        if (185 < x && x < 246 && 422 < y && y < 435) {
            int pool = def.Pool;
            for (int i = 0; i < 8; i++) pool += def.Defense[i];
            for (int i = 0; i < 8; i++) def.Defense[i] = pool / 8;
            def.Defense[0] += pool % 8;
            def.Pool = 0;
            dirty = true;
            Redraw();
        }
    }

    /// <summary>Moves 10 armor points between a cell and the pool.</summary>
    void Step(int cell, int sign) {
        if (sign < 0) {
            // A cell never drops below a 32nd of the total armor.
            int pool = def.Pool;
            for (int i = 0; i < 8; i++) pool += def.Defense[i];
            // For example, with a total of 3200 the floor is 100: a cell at 110 can drop to 100,
            // but a cell at 105 is refused.
            if ((int)(pool * 0.03125) > def.Defense[cell] - 10) return;
            def.Defense[cell] -= 10;
            def.Pool += 10;
        } else {
            // A plus step needs at least 10 points left in the pool, so the pool never goes
            // negative.
            if (def.Pool - 10 < 0) return;
            def.Pool -= 10;
            def.Defense[cell] += 10;
        }
        dirty = true;
        Redraw();
    }

    // ---- Rename, Done, Save, Back ----------------------------------------

    void Rename() {
        Rename(def.Variant);
    }

    void Rename(string backup) {
        // editing makes Frame return at once until the text edit's callback clears it.
        editing = true;
        ShellTextEdit.Begin(shell, NitroShell.Font(ValueFont), 82, 17, backup, ShellText.DefaultColors, 14, 160, (result, text) => {
            editing = false;
            if (result != 1) { Redraw(); return; }
            // A name another variant already uses is refused, and the edit
            // opens again after the tutorial popup.
            for (int n = 1; car != null && n <= car.MostVariants; n++)
                if (string.Equals(NitroVehicles.Def(car, n)?.Variant, text, StringComparison.OrdinalIgnoreCase)) {
                    Redraw();
                    Tutorial(SuspensionItem, 44, () => Rename(backup));
                    return;
                }
            // A new name clears dirty and sets renamed, so Done takes the path that saves under
            // that name.
            def.Variant = text;
            dirty = false;
            renamed = true;
            Redraw();
        });
    }

    /// <summary>Checks the variant before saving; a failed check shows its tutorial popup.</summary>
    bool Validate() {
        // Stores the first failed check as a tutorial id. The checks run in this order: engine,
        // suspension, brakes, tires, then Sub-11 weapons.
        int fire = 0;
        var parts = Parts;
        bool NoTire(int r) => parts[r] == null || parts[r].Empty;
        if (def.Engine == null || def.Engine.Empty) fire = 20;
        else if (def.Suspension == null || def.Suspension.Empty) fire = 21;
        else if (def.Brakes == null || def.Brakes.Empty) fire = 22;
        else {
            // Each axle needs both tires, and both must use the same file as the axle's first
            // wheel.
            for (int axle = 0; axle < 2 && fire == 0; axle++)
                for (int wheel = 3 + axle * 2; wheel < 5 + axle * 2 && fire == 0; wheel++) {
                    if (NoTire(wheel)) fire = 23;
                    else if (!string.Equals(parts[wheel].File, parts[3 + axle * 2].File, StringComparison.OrdinalIgnoreCase))
                        fire = 26;
                }
            // Only one Sub-11 weapon is allowed, and its mount's Id must point at a type-1 mount
            // in def.Mounts.
            bool rearFilled = false;
            foreach (var mount in weaponRows) {
                if (fire != 0) break;
                if (mount.Weapon != null && mount.Weapon.Sub == 11) {
                    if (rearFilled) fire = 25;
                    else if (mount.Id < 0 || mount.Id >= def.Mounts.Count || def.Mounts[mount.Id].Type != 1)
                        fire = 27;
                    rearFilled = true;
                }
            }
        }
        if (fire == 0) return true;
        Tutorial(fire);
        return false;
    }

    void Done() {
        if (!Validate()) return;

        // When there is no new name: an unchanged variant just leaves, a base variant cannot be
        // overwritten and shows tutorial 29, and any other variant is overwritten after a yes.
        if (!renamed) {
            if (!dirty) { Leave(); return; }
            if (car == null || variantNumber <= car.BaseVariants) { Tutorial(29); return; }
            Ask("Overwrite the current variant?", () => SaveAndLeave(variantNumber));
            return;
        }

        // A renamed variant is saved over an existing add-on variant with the same name, or else
        // as a new one.
        if (car == null) return;
        int found = -1;
        for (int n = 0; n < car.MostVariants && found < 0; n++)
            if (car.BaseVariants < n && string.Equals(NitroVehicles.Def(car, n + 1)?.Variant, def.Variant, StringComparison.OrdinalIgnoreCase))
                found = n + 1;
        if (found >= 0) Ask("Overwrite the current variant?", () => SaveAndLeave(found));
        else Ask("Wanna save the new variant?", () => {
            // The variant count is raised and the car definition saved before the new variant is
            // written, so the new number exists.
            car.MostVariants++;
            NitroVehicles.SaveCarDef(car);
            SaveAndLeave(car.MostVariants);
        });
    }

    void SaveAndLeave(int number) {
        // The name-based overrides are applied just before writing, so they are never shown on
        // this screen.
        Overrides();
        var file = NitroVehicles.AddonPath(car, number);
        try {
            Directory.CreateDirectory(NitroVehicles.AddonFolder);
            File.WriteAllBytes(file, def.Write());
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // A failed write is only logged. The saved callback and Leave still run afterwards.
            Debug.LogWarning($"NitroGarage: {file} could not be written: {e.Message}");
        }
        saved?.Invoke(number);
        Leave();
    }

    /// <summary>
    /// Certain variant names of one car swap in a fixed model, paint and armor.
    /// </summary>
    void Overrides() {
        // Only one fixed car name takes part; every other car returns here unchanged.
        string name = def.Name;
        if (!string.Equals(name, "phaedra rattler", StringComparison.OrdinalIgnoreCase)) return;

        // A prefix matches only when the variant is at least as long as the prefix.
        bool Starts(string prefix) => Strnicmp(def.Variant, prefix, prefix.Length) && (def.Variant ?? "").Length >= prefix.Length;

        string vdf, vtf;
        // These two prefixes also change both axles and set all eight armor cells, and they return
        // early. The other prefixes change only the model, the paint and cells 0 and 4.
        if (Starts("knat") || Starts("natk")) {
            def.Vdf = "vstank.vdf";
            def.Vtf = "tank1.vtf";
            def.SetAxle(0, "wctnk_1a.wdf");
            def.SetAxle(2, "wdtnk_1a.wdf");
            int value = Starts("natk") ? 6000 : 1500;
            for (int i = 0; i < 8; i++) def.Defense[i] = value;
            return;
        } else if (Starts("retpocileh")) { vdf = "vuhuey.vdf"; vtf = "huey2.vtf"; }
        else if (Starts("hotair")) { vdf = "vuballon.vdf"; vtf = "balloon1.vtf"; }
        else if (Starts("thetruthishere")) { vdf = "vxufo.vdf"; vtf = "ufo1.vtf"; }
        else return;
        def.Vdf = vdf;
        def.Vtf = vtf;
        def.Defense[0] = 3000;
        def.Defense[4] = 3000;
    }

    public void Interrupt(ShellMessage message) {
        // An outside message closes the screen and passes that message on.
        Leave((int)message);
    }

    void Leave() => Leave(returnMessage);

    /// <param name="message">The Save label leaves with 49183.</param>
    void Leave(int message) {
        // Every open layer is closed before the images are destroyed and the sound released, and
        // only then does the screen unregister.
        popup?.Close();
        popup = null;
        ask?.Close();
        ask = null;
        tutorial?.Close();
        tutorial = null;
        Clear();
        click?.Dispose();
        shell.Unregister(this);
        // The chosen message is posted along with the fixed 49167.
        shell.PostMessage(NitroShell.Message(message), NitroShell.Message(49167));
    }
}
