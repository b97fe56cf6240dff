using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// The instant-melee setup screen: pick an arena, the player's vehicle and variant, and the
/// opposing drivers, then enter the arena.
public sealed class NitroInstantMelee : IShellScreen
{
    /// The screen's backdrop frame.
    private const int Background = 20;
    /// The car picture library - left photo at (229, 79), right photo at (229, 301).
    private const int CarPictures = 54;
    /// The click sound item.
    private const int ClickSound = 75;
    /// Row pitch of the name, arena and parts lists.
    private const int RowStep = 17;
    /// Arena rows the list shows at once.
    private const int VisibleArenas = 6;
    /// Largest driver roster.
    private const int MostDrivers = 8;
    /// Hold-to-repeat interval of the arrows.
    private const float Repeat = 0.15f;
    /// Shell messages this screen posts.
    private const int TitleMessage = 49166;
    private const int GarageMessage = 49167;
    private const int CarsMessage = 49185;
    /// The world launch mode of a melee.
    private const int LaunchMode = 3;
    /// Driver roster - the player first.
    private static List<Driver> drivers;
    /// The opposing-driver name pool.
    private static List<string> namePool;
    /// The driver being picked for - 0 being the player.
    private static int driverSel;
    /// The shown vehicle, by vehicle list order.
    private static int carIndex;
    /// First make shown by the make popup.
    private static int makeFirst;
    /// First shown arena.
    private static int scroll;
    /// Whether the arena list and the saved answers have been read.
    private static bool loaded;
    /// Resolved definition per vehicle, kept between entries.
    private static NitroShellDef[] defs;
    /// Variant each definition was resolved for.
    private static int[] defVariants;
    /// Whether the garage overlays this screen.
    public static bool InGarage;
    /// Size of the player's saved answers file.
    private const int UserMelSize = 140;
    /// One opponent record on disk.
    private const int RecordSize = 235;
    private readonly ShellMain shell;
    private readonly ShellSample click;
    private readonly byte[] pictures;
    private NitroListPopup popup;
    private VariantPopup variantPopup;
    /// Arrow hold timer.
    private float repeat;
    /// Held arrow button (hotspot id, or -1 for none).
    private int held =  - 1;
    /// The Rename box is being run.
    private bool editing;
    private static NitroListPopup.Layout MakeModel => new NitroListPopup.Layout { X = 206, Y = 122, Width = 229, Height = 236, RowsX = 22, RowsY = 48, Shown = 9, Frame = 6, Buttons = NitroListPopup.MakeButtons };

    private static List<NitroVehicles.Car> Cars => NitroVehicles.Cars;

    /// Resets every screen static at play-mode entry (Domain Reload off leaves them).
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => ResetDefaults();

    /// The defaults: car 0, variant 1, the "Unknown" driver and a two-driver roster, no arena.
    public static void ResetDefaults()
    {
        drivers = null;
        namePool = null;
        defs = null;
        defVariants = null;
        driverSel = 0;
        scroll = 0;
        makeFirst = 0;
        carIndex = 0;
        variant = 1;
        savedCount = 2;
        arena =  - 1;
        youSelected = true;
        driverName = "Unknown";
        loaded = false;
        InGarage = false;
    }

    /// The missions and addon folders' arenas, then the saved answers.
    public static void BuildArenaList()
    {
        ResetDefaults();
        Arenas.Clear();
        AddArenas(I76Files.Missions, "Missing Description");
        AddArenas(I76Files.Addon, "Unknown");
        if (Arenas.Count > 0)
            arena = 0;
        // The saved answers override the arena picked just above; Open clamps an out-of-range
        // arena back to 0.
        byte[] mel = ReadUserMel();
        arena = BitConverter.ToInt32(mel, 8);
        carIndex = BitConverter.ToInt32(mel, 12);
        variant = BitConverter.ToInt32(mel, 16);
        // Background is the offset 20 here, the roster size field, not the backdrop frame number.
        savedCount = BitConverter.ToInt32(mel, Background);
        // The name field is 32 bytes at offset 24, matching the Array.Clear and PutText in
        // SaveUserMel.
        driverName = I76Catalog.Text(mel, 24, 32);
        if (carIndex < 0 || carIndex >= Cars.Count)
            carIndex = 0;
        if (variant < 1)
            variant = 1;
        drivers = new List<Driver> { new Driver { Car = carIndex, Variant = variant, Name = driverName } };
        driverSel = 0;
        youSelected = true;
        loaded = true;
    }

    private static void AddArenas(String p_folder, String p_fallback)
    {
        if (String.IsNullOrEmpty(p_folder) || !Directory.Exists(p_folder))
            return;
        string[] files = Directory.GetFiles(p_folder, "*.cbt");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (String path in files)
        {
            String title = ArenaName(path);
            Arenas.Add((String.IsNullOrEmpty(title) ? p_fallback : title, Path.GetFileName(path)));
        }
    }

    /// The arena's 16-byte title behind the WRLD head.
    private static String ArenaName(String p_path)
    {
        byte[] cbt;
        try
        {
            cbt = File.ReadAllBytes(p_path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroInstantMelee: {p_path}: {ex.Message}");
            return null;
        }
        int head = -1;
        // The loop stops while 8 bytes remain from i, so a match always leaves a full chunk head
        // to read.
        for (int i = 0; i + 8 <= cbt.Length; i++)
            if (cbt[i] == 'W' && cbt[i + 1] == 'R' && cbt[i + 2] == 'L' && cbt[i + 3] == 'D')
            {
                head = i;
                break;
            }
        const int name = 315;
        // The title sits 315 bytes past the 8-byte WRLD chunk head; with head = -1 the sum is
        // meaningless, which the head < 0 test below catches.
        int at = head + 8 + name;
        if (head < 0 || at + 16 > cbt.Length)
            return null;
        return I76Catalog.Text(cbt, at, 16);
    }

    private static String UserMelPath => Path.Combine(NitroFiles.SaveFolder, "nituser.mel");

    /// The default answers file image.
    private static byte[] DefaultUserMel()
    {
        byte[] image = new byte[UserMelSize];
        // Offsets 56 to 139 repeat the head block's layout (1, variant 1, two drivers, "Unknown")
        // 52 bytes further on; only the first block is read and updated here.
        BitConverter.GetBytes(1).CopyTo(image, 4);
        BitConverter.GetBytes(1).CopyTo(image, 16);
        BitConverter.GetBytes(2).CopyTo(image, Background);
        I76Catalog.PutText(image, 24, "Unknown", 32);
        BitConverter.GetBytes(1).CopyTo(image, 56);
        BitConverter.GetBytes(1).CopyTo(image, 68);
        BitConverter.GetBytes(2).CopyTo(image, 72);
        I76Catalog.PutText(image, 108, "Unknown", 32);
        return image;
    }

    /// Reads the answers file; a missing or short file is replaced by the defaults.
    private static byte[] ReadUserMel()
    {
        try
        {
            if (File.Exists(UserMelPath))
            {
                byte[] stored = File.ReadAllBytes(UserMelPath);
                // A longer file is kept as is, so bytes past the 140 this screen uses survive a
                // save.
                if (stored.Length >= UserMelSize)
                    return stored;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroInstantMelee: {UserMelPath} could not be read: {ex.Message}");
        }
        byte[] defaults = DefaultUserMel();
        // A missing or short file is rewritten with the defaults at once, so later reads see a
        // full image.
        WriteFile(UserMelPath, defaults);
        return defaults;
    }

    /// Writes the arena, vehicle, variant, roster size and name into the answers file.
    private static void SaveUserMel()
    {
        // Reading first keeps every field this screen does not set; on a failed read the defaults
        // are rewritten and then overwritten here.
        byte[] image = ReadUserMel();
        BitConverter.GetBytes(arena).CopyTo(image, 8);
        BitConverter.GetBytes(carIndex).CopyTo(image, 12);
        BitConverter.GetBytes(variant).CopyTo(image, 16);
        // Before the roster exists the loaded count is written back unchanged.
        BitConverter.GetBytes(drivers?.Count ?? savedCount).CopyTo(image, Background);
        // Clearing first keeps the tail of a longer old name from showing after a shorter new one.
        Array.Clear(image, 24, 32);
        I76Catalog.PutText(image, 24, driverName, 32);
        WriteFile(UserMelPath, image);
    }

    private static void WriteFile(String p_path, byte[] p_data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p_path));
            File.WriteAllBytes(p_path, p_data);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroInstantMelee: {p_path} could not be written: {ex.Message}");
        }
    }

    /// (Re)resolves one vehicle's definition.
    private static void LoadDef(int p_car, int p_variant)
    {
        if (p_car < 0 || p_car >= Cars.Count)
            return;
        NitroShellDef def = NitroVehicles.Def(Cars[p_car], p_variant);
        // A failed resolve keeps the previous definition and its variant, so defVariants can lag
        // behind the requested variant.
        if (def == null)
            return;
        defs[p_car] = def;
        defVariants[p_car] = p_variant;
    }

    /// Hands a roster card its vehicle's definition.
    private static void CopyDefTo(Driver p_driver)
    {
        // Bounded by defs, not Cars; the two arrays are sized from Cars.Count in Init and match
        // unless the vehicle list changes afterwards.
        if (p_driver.Car < 0 || p_driver.Car >= defs.Length)
            return;
        p_driver.Def = defs[p_driver.Car];
        p_driver.DefVariant = defVariants[p_driver.Car];
    }

    /// Stores a card's definition back as its vehicle's definition.
    private static void CopyDefBack(Driver p_driver)
    {
        // A card with no definition never clears the shared slot.
        if (p_driver.Car < 0 || p_driver.Car >= defs.Length || p_driver.Def == null)
            return;
        defs[p_driver.Car] = p_driver.Def;
        defVariants[p_driver.Car] = p_driver.DefVariant;
    }

    /// The shown variant clamped into the vehicle's variant count and resolved.
    private static void LoadShownVariant()
    {
        if (carIndex < 0 || carIndex >= Cars.Count)
            return;
        // The clamp to MostVariants runs before the raise to 1, so a vehicle with zero variants
        // still ends on variant 1.
        if (variant > Cars[carIndex].MostVariants)
            variant = Cars[carIndex].MostVariants;
        if (variant < 1)
            variant = 1;
        LoadDef(carIndex, variant);
    }

    /// Resolves every vehicle's first variant, then the shown one for the player's card.
    private static void Init()
    {
        // Every vehicle starts resolved at variant 1, so the make popup can name each one and
        // opponents always find a definition.
        defs = new NitroShellDef[Cars.Count];
        defVariants = new int[Cars.Count];
        for (int i = 0; i < Cars.Count; i++)
        {
            defs[i] = NitroVehicles.Def(Cars[i], 1);
            defVariants[i] = 1;
        }
        LoadShownVariant();
        // BuildArenaList must have run first; drivers[0] exists only from there.
        drivers[0].Car = carIndex;
        drivers[0].Variant = variant;
        CopyDefTo(drivers[0]);
    }

    /// Adds a random opponent: a name drawn off the pool and a random car and base variant.
    private static void AddOpponent()
    {
        if (Cars.Count == 0 || namePool.Count < 2)
            return;
        // The draw takes a modulo of Count - 1, so the pool's last name is never drawn; Count must
        // stay at least 2 or the modulo divides by zero.
        String pick = namePool[random.Next() % (namePool.Count - 1)];
        namePool.Remove(pick);
        int car = random.Next() % Cars.Count;
        // Opponents get a variant in 1..BaseVariants only; a vehicle with no base variants still
        // yields variant 1 through the Max guard.
        int num = random.Next() % Math.Max(1, Cars[car].BaseVariants) + 1;
        LoadDef(car, num);
        Driver driver = new Driver { Car = car, Variant = num, Name = pick };
        CopyDefTo(driver);
        drivers.Add(driver);
    }

    private NitroInstantMelee(ShellMain p_shell)
    {
        shell = p_shell;
        pictures = shell.Database.GetItem(CarPictures);
        byte[] sound = shell.Database.GetItem(ClickSound);
        if (sound != null)
            click = new ShellSample(shell.gameObject, sound, "Nitro melee click", SoundMods.Item(shell.Database, ClickSound));
    }

    /// Opens the screen on a shell: loads the backdrop and draws every list.
    public static NitroInstantMelee Open(ShellMain shell)
    {
        if (!loaded)
            BuildArenaList();
        if (defs == null)
            Init();
        // The arena is forced into range on every open; with no arenas it becomes 0, which the
        // draw and launch code test before indexing.
        if (Arenas.Count <= arena || arena < 0)
            arena = 0;
        InGarage = false;
        // First open builds the opposing roster from the saved count.
        if (namePool == null)
        {
            // The pool is a copy, so names taken by opponents leave DriverNames intact for the
            // pool check on removal.
            namePool = new List<String>(DriverNames);
            // A saved count of 0 or of 8 or more falls back to two drivers, the player and one
            // opponent; 1 leaves the player alone.
            int number = savedCount == 0 || savedCount > MostDrivers - 1 ? 2 : savedCount;
            driverSel = 0;
            drivers[0].Name = driverName;
            // Each AddOpponent call takes one name off the pool, so the pool check also bounds the
            // loop when names run out.
            while (drivers.Count < number && namePool.Count >= 2 && Cars.Count > 0)
                AddOpponent();
        }
        NitroInstantMelee screen = new NitroInstantMelee(shell);
        shell.View.LoadBackground(shell.Database, Background);
        screen.DrawAll();
        return screen;
    }

    private readonly Dictionary<String, List<ShellImage>> regions = new Dictionary<String, List<ShellImage>>();

    private void Clear(String region)
    {
        if (!regions.TryGetValue(region, out List<ShellImage> list))
            return;
        foreach (ShellImage image in list)
            if (image != null)
                UnityEngine.Object.Destroy(image.gameObject);
        list.Clear();
    }

    private List<ShellImage> Region(String region)
    {
        if (!regions.TryGetValue(region, out List<ShellImage> list))
            regions[region] = list = new List<ShellImage>();
        return list;
    }

    private void Text(String region, Int32 x, Int32 y, String text)
    {
        VfxFont font = NitroShell.Font(2);
        if (font == null || String.IsNullOrEmpty(text))
            return;
        Region(region).Add(ShellText.AddText(font, x, y, text, ShellText.DefaultColors));
    }

    private void DrawAll()
    {
        DrawVehicle();
        DrawNames();
        DrawArenas();
        DrawDrivers();
    }

    /// The player's name and the shown driver card's name.
    private void DrawNames()
    {
        Clear("names");
        Text("names", 12, 45, driverName);
        if (driverSel < drivers.Count)
            Text("names", 288, 58, drivers[driverSel].Name);
    }

    /// The opponent count and the opposing driver rows, from (20, 338) down.
    private void DrawDrivers()
    {
        Clear("drivers");
        Text("drivers", 173, 288, $"{drivers.Count - 1:00}");
        for (int i = 1; i < drivers.Count; i++)
            Text("drivers", 20, 338 + (i - 1) * RowStep, drivers[i].Name);
    }

    /// The arena list - the chosen arena at (24, 109) and the visible rows from (24, 149).
    private void DrawArenas()
    {
        Clear("arenas");
        if (arena >= 0 && arena < Arenas.Count)
            Text("arenas", 24, 109, Arenas[arena].title);
        for (int i = scroll; i < scroll + VisibleArenas && i < Arenas.Count; i++)
            Text("arenas", 24, 149 + (i - scroll) * RowStep, Arenas[i].title);
    }

    /// The shown vehicle: its two photos, its make and name, its weapon and part rows.
    private void DrawVehicle()
    {
        Clear("vehicle");
        NitroVehicles.Car car = carIndex >= 0 && carIndex < Cars.Count ? Cars[carIndex] : null;
        if (car == null)
            return;
        if (pictures != null)
        {
            // Each car has two frames, left and right photo; pictures past 35 share pair 36,
            // frames 72 and 73. Example: Picture 4 gives frames 8 and 9.
            int photo = ((car.Picture > 35 ? 36 : car.Picture) * 2);
            Picture(photo, 229, 79);
            Picture(photo + 1, 229, 301);
        }
        // The photo and rows follow the variant the definition was resolved for, which can differ
        // from the requested variant after a failed resolve.
        NitroVehicles.Variant shown = NitroVehicles.Load(car, defVariants != null ? defVariants[carIndex] : variant);
        if (shown == null)
            return;
        Text("vehicle", 330, 399, shown.Make);
        Text("vehicle", 292, 421, shown.Name);
        for (int i = 0; i < shown.Weapons.Count; i++)
            Text("vehicle", 470, 58 + i * RowStep, shown.Weapons[i]);
        for (int i = 0; i < shown.Parts.Count; i++)
            Text("vehicle", 470, 177 + i * RowStep, shown.Parts[i]);
    }

    /// One of the vehicle's photos.
    private void Picture(int frame, Int32 x, Int32 y)
    {
        if (!VfxShape.IsValid(pictures, frame))
            return;
        VfxImage image = VfxShape.Decode(pictures, frame, out int dx, out int dy);
        Region("vehicle").Add(ShellImage.Add(shell.View.Glyphs, image, x, y, $"Nitro car {frame}", null));
    }

    // One frame of clicks and arrow holds.
    public void Frame(float deltaTime)
    {
        // While the rename box runs, all clicks and holds go to it.
        if (editing)
            return;
        if (popup != null)
        {
            if (popup.Frame(shell.Mouse, deltaTime))
                popup = null;
            return;
        }
        if (variantPopup != null)
        {
            if (variantPopup.Frame(shell.Mouse, deltaTime))
                variantPopup = null;
            return;
        }
        ShellMouse mouse = shell.Mouse;
        if (held >= 0)
        {
            if (!mouse.LeftDown)
            {
                held = -1;
                return;
            }
            // The interval is subtracted and added back rather than reset, so a long frame catches
            // up by one step, not several.
            repeat -= deltaTime;
            if (repeat <= 0f)
            {
                repeat += Repeat;
                Step(held);
            }
            return;
        }
        if (!mouse.LeftPressed)
            return;
        int hit = HotspotAt(mouse.X, mouse.Y);
        if (hit >= 0)
            Click(hit, mouse);
    }

    private static Int32 HotspotAt(Int32 x, Int32 y)
    {
        for (int i = 0; i < Hotspots.GetLength(0); i++)
            if (Hotspots[i, 1] < x && x < Hotspots[i, 2] && Hotspots[i, 3] < y && y < Hotspots[i, 4])
                return Hotspots[i, 0];
        return -1;
    }

    private void Click(Int32 id, ShellMouse mouse)
    {
        switch (id)
        {
            case 0: // the player's card
                click?.Start();
                SelectYou();
                DrawAll();
                return;
            case 1: // rename
                click?.Start();
                SelectYou();
                DrawAll();
                Rename();
                return;
            case 2: // the arena list - one click picks
                click?.Start();
                // Rows start at y 151; example: y 185 with scroll 2 gives (185-151)/17 + 2 = 4. A
                // click above 151 truncates toward zero into row 0 of the visible list.
                Int32 picked = (mouse.Y - 151) / RowStep + scroll;
                // Rows past the sixth visible row are ignored even inside the hotspot.
                if (picked == arena || picked >= Arenas.Count || picked - scroll >= VisibleArenas)
                    return;
                arena = picked;
                DrawArenas();
                return;
            case 3: // arenas scroll up/down, drivers add/remove
            case 4:
            case 5:
            case 6:
                // Arrows act once at press, then repeat every 0.15 seconds while held, through
                // Frame.
                held = id;
                repeat = Repeat;
                Step(id);
                return;
            case 7: // the opposing driver rows
                // Row 1 is the first opponent at y 338; example: y 372 gives (372-338)/17 + 1 = 3.
                Int32 row = (mouse.Y - 338) / RowStep + 1;
                if (row == driverSel || row >= drivers.Count)
                    return;
                click?.Start();
                driverSel = row;
                Driver driver = drivers[row];
                carIndex = driver.Car;
                variant = driver.Variant;
                LoadDef(carIndex, driver.Variant);
                // With youSelected false, the next garage, launch or player click restores the
                // player's card through SelectYou.
                youSelected = false;
                CopyDefTo(driver);
                DrawAll();
                return;
            case 8: // make
                click?.Start();
                popup = new NitroListPopup(shell, MakeModel, Cars.Count,
                    i => defs[i]?.Name ?? Cars[i].Base, makeFirst, PickMake, null, RowStep);
                return;
            case 9: // variants
                click?.Start();
                if (carIndex < 0 || carIndex >= Cars.Count)
                    return;
                variantPopup = new VariantPopup(this);
                return;
            case 10: // garage
                click?.Start();
                if (!youSelected)
                    SelectYou();
                InGarage = true;
                Leave(GarageMessage);
                return;
            case 11: // enter arena
                click?.Start();
                EnterArena();
                return;
            case 12: // done
                click?.Start();
                Close();
                // Clearing loaded and the pool makes the next Open reread the answers and rebuild
                // the opponents.
                loaded = false;
                namePool = null;
                shell.PostMessage(NitroShell.Message(TitleMessage), NitroShell.Message(CarsMessage));
                return;
        }
    }

    /// The player's card becomes the current driver again - its vehicle and variant shown,
    /// its definition stored back.
    private static void SelectYou()
    {
        youSelected = true;
        driverSel = 0;
        carIndex = drivers[0].Car;
        variant = drivers[0].Variant;
        // The player's card holds the definition, so SelectYou copies it back into the shared slot
        // an opponent's selection may have replaced.
        CopyDefBack(drivers[0]);
    }

    /// The arrows: 3 and 4 scroll the arena list, 5 and 6 add and remove opponents.
    private void Step(Int32 id)
    {
        switch (id)
        {
            case 3:
                if (scroll > 0)
                {
                    click?.Start();
                    scroll--;
                }
                DrawArenas();
                return;
            case 4:
                // The scroll may reach Arenas.Count, leaving the list empty; only the lower bound
                // is limited to zero.
                if (scroll < Arenas.Count && Arenas.Count > VisibleArenas)
                {
                    click?.Start();
                    scroll++;
                }
                DrawArenas();
                return;
            case 5:
                if (drivers.Count < MostDrivers)
                {
                    click?.Start();
                    AddOpponent();
                }
                DrawDrivers();
                return;
            case 6: // the removed card's name returns to the pool; a selected last card moves the
                // selection up one
                if (drivers.Count > 1)
                {
                    click?.Start();
                    String name = drivers[drivers.Count - 1].Name;
                    // Only names from DriverNames return to the pool, so a renamed player name is
                    // never handed to an opponent.
                    if (Array.IndexOf(DriverNames, name) >= 0)
                        namePool.Add(name);
                    // When the selected card is removed, the one above becomes selected and the
                    // whole screen redraws, since the vehicle shown changes.
                    if (driverSel == drivers.Count - 1)
                    {
                        driverSel = drivers.Count - 2;
                        carIndex = drivers[driverSel].Car;
                        variant = drivers[driverSel].Variant;
                        drivers.RemoveAt(drivers.Count - 1);
                        DrawAll();
                        return;
                    }
                    drivers.RemoveAt(drivers.Count - 1);
                }
                DrawDrivers();
                return;
        }
    }

    /// The make picked.
    private void PickMake(Int32 pick)
    {
        // The popup's scroll position is kept for the next time it opens.
        makeFirst = popup?.First ?? makeFirst;
        if (pick >= 0 && pick != carIndex)
        {
            carIndex = pick;
            Driver driver = drivers[driverSel];
            // A new make always starts on variant 1, for whichever card is selected.
            driver.Variant = 1;
            variant = 1;
            LoadShownVariant();
            driver.Car = carIndex;
            CopyDefTo(driver);
        }
        DrawAll();
    }

    /// The variant popup's answer.
    private void PickVariant(Int32 pick, Boolean deleted)
    {
        // The same variant is reloaded after a delete, since the file behind that number may have
        // moved.
        if (pick != -1 && (variant != pick || deleted))
        {
            variant = pick;
            LoadDef(carIndex, variant);
            // A variant pick goes to the selected card, the player's or an opponent's.
            Driver driver = drivers[driverSel];
            driver.Variant = variant;
            driver.Car = carIndex;
            CopyDefTo(driver);
        }
        DrawAll();
    }

    /// The rename box over the player's name.
    private void Rename()
    {
        Clear("names");
        editing = true;
        // The callback restores the card name in all cases, so a cancelled edit redraws the old
        // name.
        ShellTextEdit.Begin(shell, NitroShell.Font(2), 12, 45, driverName, ShellText.DefaultColors, 24, 160, (result, text) =>
        {
            editing = false;
            if (result == 1 && text != null)
                driverName = text;
            drivers[0].Name = driverName;
            driverSel = 0;
            DrawNames();
        });
    }

    /// The garage for the shown vehicle; its chosen variant goes to the current driver's card.
    public static IShellScreen OpenGarage(ShellMain shell)
    {
        // Without a loaded roster or a valid vehicle the garage is skipped and the shell returns
        // to this screen's message.
        if (drivers == null || defs == null || carIndex < 0 || carIndex >= Cars.Count)
        {
            shell.PostMessage(NitroShell.Message(CarsMessage), NitroShell.Message(GarageMessage));
            return null;
        }
        return NitroGarage.Open(shell, Cars[carIndex], variant, CarsMessage, number =>
        {
            variant = number;
            LoadDef(carIndex, number);
            Driver driver = drivers[driverSel];
            driver.Car = carIndex;
            driver.Variant = number;
            CopyDefTo(driver);
        });
    }

    /// The launch: writes the opponents' file and the answers, then starts the world with the
    /// chosen arena and vehicle.
    private void EnterArena()
    {
        // The opponents' file is written before SelectYou, while defs may still hold an opponent's
        // definition; each record uses the card's own Def, so this order does not change it.
        SaveMulticar();
        if (!youSelected)
            SelectYou();
        SaveUserMel();
        Close();
        NitroVehicles.Car car = carIndex >= 0 && carIndex < Cars.Count ? Cars[carIndex] : null;
        // The launch uses the resolved variant number, matching the definition the name comes
        // from.
        int shownVariant = car != null ? defVariants[carIndex] : 1;
        I76WorldHandoff.ScoreName = car != null ? defs[carIndex]?.Name : null;
        String mission = arena >= 0 && arena < Arenas.Count ? Arenas[arena].file : null;
        I76WorldScene.Launch(LaunchMode, mission,
            car != null ? NitroVehicles.ReadVcf(car, shownVariant) : null,
            $"{car?.Base}{shownVariant}.vcf", driverName,
            null, null);
    }

    /// <summary>
    /// The interrupting message is left through with the answers saved, as a garage click is.
    /// </summary>
    public void Interrupt(ShellMessage message) => Leave((Int32)message);

    private void Leave(Int32 message)
    {
        SaveUserMel();
        Close();
        shell.PostMessage(NitroShell.Message(message), NitroShell.Message(CarsMessage));
    }

    private void Close()
    {
        popup?.Close();
        popup = null;
        variantPopup?.Close();
        variantPopup = null;
        // The keys are copied since Clear changes the region lists while they are iterated.
        foreach (String region in new List<String>(regions.Keys))
            Clear(region);
        click?.Dispose();
        shell.Unregister(this);
    }

    // ----- the opposing-driver vehicles file -----

    private static String MulticarPath => Path.Combine(NitroFiles.SaveFolder, "nitmcar.def");

    /// Part type codes.
    private const int TypeHood = 2;
    private const int TypeSpoiler = 3;
    private const int TypeFueltank = 4;
    private const int TypeTire = 5;
    /// Slots read from a definition.
    private const int MaxSlots = 30;
    private static readonly I76Catalog.Record EmptyRecord = new I76Catalog.Record { Name = "Empty", Code = "null", File = "null" };

    /// The catalog records whose type passes the filter, in catalog order.
    private static IEnumerable<I76Catalog.Record> Catalog(Func<Int32, Boolean> type)
    {
        foreach (I76Catalog.Record record in I76Catalog.Records)
            if (type(record.Type))
                yield return record;
    }

    /// The catalog entry of the first slot of the given type, by the slot's name; an EMPTY slot
    /// of the type answers the empty record.
    private static I76Catalog.Record FindPartOfType(NitroShellDef def, int type)
    {
        for (int s = 0; s < def.SlotCount && s < MaxSlots; s++)
        {
            String slot = def.SlotName(s);
            if (def.SlotType(s) == type && slot == "EMPTY")
                return EmptyRecord;
            if (def.SlotType(s) != type)
                continue;
            foreach (I76Catalog.Record record in Catalog(t => t == type))
                if (record.Name == slot)
                    return record;
        }
        return null;
    }

    /// The part's level from its catalog code (a three-letter prefix and a number), less one;
    /// 0 when there is no part.
    private static Int32 Level(I76Catalog.Record part)
    {
        if (part == null)
            return 0;
        String code = part.Code ?? "";
        int level = 0;
        int at = 3;
        // The level is read after the three-character prefix; example: code "hod3" gives 3 - 1 =
        // 2, "hod-2" gives -3, and a code with no digits gives -1.
        bool negative = at < code.Length && code[at] == '-';
        if (negative)
            at++;
        while (at < code.Length && Char.IsDigit(code[at]))
            level = level * 10 + (code[at++] - '0');
        return (negative ? -level : level) - 1;
    }

    /// The tire slots' catalog records, matched by name and by the axle's 7-character file prefix.
    private static List<I76Catalog.Record> CollectTires(NitroShellDef def)
    {
        List<I76Catalog.Record> picked = new List<I76Catalog.Record>();
        // Tire and weapon slots are looked for up to three places past SlotCount, capped at 30.
        int count = Math.Min(def.SlotCount + 3, MaxSlots);
        for (int s = 0; s < count; s++)
        {
            if (def.SlotType(s) != TypeTire)
                continue;
            String slot = def.SlotName(s);
            if (String.Equals(slot, "EMPTY", StringComparison.OrdinalIgnoreCase))
            {
                picked.Add(EmptyRecord);
                continue;
            }
            // The first two tires match the front axle file, later ones the rear axle when it has
            // one.
            String axle = picked.Count < 2 || def.Axle(2) == "" ? def.Axle(0) : def.Axle(2);
            foreach (I76Catalog.Record record in Catalog(t => t == TypeTire))
                if (record.Name == slot && String.Compare(axle, 0, record.File, 0, 7,
                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    picked.Add(record);
                    break;
                }
        }
        return picked;
    }

    /// The weapon slots' catalog records, by name - a record not yet taken preferred.
    private static List<I76Catalog.Record> CollectWeapons(NitroShellDef def)
    {
        List<I76Catalog.Record> picked = new List<I76Catalog.Record>();
        int count = Math.Min(def.SlotCount + 3, MaxSlots);
        for (int s = 0; s < count; s++)
        {
            int type = def.SlotType(s);
            if (type != 11 && type != 8 && type != 6 && type != 7)
                continue;
            String slot = def.SlotName(s);
            if (String.Equals(slot, "EMPTY", StringComparison.OrdinalIgnoreCase))
            {
                picked.Add(EmptyRecord);
                continue;
            }
            I76Catalog.Record first = null;
            I76Catalog.Record second = null;
            foreach (I76Catalog.Record record in Catalog(t => t >= 6 && t <= 11))
                if (record.Name == slot)
                {
                    if (first == null)
                        first = record;
                    // A name shared by several records goes to one not already picked, so a pair
                    // of same-named weapons gets two records; when all are taken the first
                    // repeats.
                    if (!picked.Contains(record))
                    {
                        second = record;
                        break;
                    }
                }
            if (second != null)
                picked.Add(second);
            else if (first != null)
                picked.Add(first);
        }
        return picked;
    }

    /// The opponent count, then one record per opponent.
    private static void SaveMulticar()
    {
        // The file starts with the opponent count, then 235-byte records in roster order, one per
        // opponent.
        List<byte> data = new List<byte>(BitConverter.GetBytes(drivers.Count - 1));
        for (int i = 1; i < drivers.Count; i++)
            data.AddRange(Record(drivers[i].Def));
        WriteFile(MulticarPath, data.ToArray());
    }

    private static byte[] Record(NitroShellDef def)
    {
        byte[] record = new byte[RecordSize];
        // A card with no definition writes an all-zero record, a weapon count of 0.
        if (def == null)
            return record;
        I76Catalog.PutText(record, 106, def.Variant, 16);
        I76Catalog.PutText(record, 122, def.Vdf, 13);
        I76Catalog.PutText(record, 135, def.Vtf, 13);
        BitConverter.GetBytes(Level(FindPartOfType(def, TypeHood))).CopyTo(record, 148);
        BitConverter.GetBytes(Level(FindPartOfType(def, TypeSpoiler))).CopyTo(record, 152);
        BitConverter.GetBytes(Level(FindPartOfType(def, TypeFueltank))).CopyTo(record, 156);
        List<I76Catalog.Record> tires = CollectTires(def);
        I76Catalog.PutText(record, 160, tires.Count > 0 ? tires[0]?.File ?? "null" : "null", 13);
        I76Catalog.PutText(record, 173, "null", 13);
        // The second tire slot is written as "null"; the first and third tires fill the two tire
        // fields.
        I76Catalog.PutText(record, 186,
            tires.Count > 2 ? tires[2]?.File ?? "null" : "null", 13);
        // Thirty-six bytes from the definition at offset 2044 fill the record's tail, 199 to 234.
        Array.Copy(def.Bytes, 2044, record, 199, 36);
        List<I76Catalog.Record> weapons = CollectWeapons(def);
        Int32 written = 0;
        int at = 4;
        // Weapon rows are 17 bytes from offset 4, up to 6 per record before the 106-byte body; the
        // row keeps its place in the weapon list, so skipped entries leave gaps in the indexes.
        for (int i = 0; i < weapons.Count; i++)
        {
            I76Catalog.Record weapon = weapons[i];
            if (weapon == null || weapon.Code == "null")
                continue;
            // The bound is the body's offset, 106, so no weapon row lands in the body's bytes.
            if (at + RowStep > 106)
                break;
            BitConverter.GetBytes(i).CopyTo(record, at);
            I76Catalog.PutText(record, at + 4, weapon.File, 13);
            at += RowStep;
            written++;
        }
        BitConverter.GetBytes(written).CopyTo(record, 0);
        return record;
    }

    /// The opponents' vehicles read back from the file, one vehicle image per record.
    public static List<byte[]> ReadMulticar()
    {
        byte[] data;
        try
        {
            if (!File.Exists(MulticarPath))
            {
                Debug.LogWarning("NitroInstantMelee: Opponent vehicle file not found");
                return null;
            }
            data = File.ReadAllBytes(MulticarPath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroInstantMelee: {MulticarPath} could not be read: {ex.Message}");
            return null;
        }
        List<byte[]> vehicles = new List<byte[]>();
        if (data.Length < 4)
            return vehicles;
        int drivers = BitConverter.ToInt32(data, 0);
        for (int d = 0; d < drivers; d++)
        {
            // A truncated last record is dropped rather than read past the data.
            if (4 + (d + 1) * RecordSize > data.Length)
                break;
            int at = 4 + d * RecordSize;
            // The 129-byte body covers offsets 106 to 234: names, levels, tires and the copied
            // tail.
            byte[] body = new byte[129];
            Array.Copy(data, at + 106, body, 0, body.Length);
            int count = BitConverter.ToInt32(data, at);
            List<(Int32 index, String file)> weapons = new List<(Int32, String)>();
            // The row bound is the record size, not the 106-byte body offset, so a count above 6
            // reads body bytes as rows.
            for (int w = 0; w < count && 4 + (w + 1) * 17 <= RecordSize; w++)
                weapons.Add((BitConverter.ToInt32(data, at + 4 + w * 17),
                    I76Catalog.Text(data, at + 8 + w * 17, 13)));
            vehicles.Add(VcfBytes(body, weapons));
        }
        return vehicles;
    }

    /// A vehicle image: head chunks, the body, three SPEC chunks and the weapons, last to first.
    private static byte[] VcfBytes(byte[] body, List<(Int32 index, String file)> weapons)
    {
        List<byte> data = new List<byte>();
        Chunk(data, "BWD2", new byte[0]);
        Chunk(data, "REV", BitConverter.GetBytes(3));
        Chunk(data, "VCFC", body);
        for (int i = 0; i < 3; i++)
            Chunk(data, "SPEC", BitConverter.GetBytes(0));
        // Weapons are written last to first, and rows with an empty file name are left out.
        for (int w = weapons.Count - 1; w >= 0; w--)
            if (!String.IsNullOrEmpty(weapons[w].file))
            {
                byte[] item = new byte[17];
                BitConverter.GetBytes(weapons[w].index).CopyTo(item, 0);
                I76Catalog.PutText(item, 4, weapons[w].file, 13);
                Chunk(data, "WEPN", item);
            }
        Chunk(data, "EXIT", new byte[0]);
        return data.ToArray();
    }

    private static void Chunk(List<byte> data, String tag, byte[] body)
    {
        byte[] id = new byte[4];
        // Tags shorter than 4 characters are padded with zero bytes, so "REV" becomes R, E, V, 0.
        System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(id, 0);
        data.AddRange(id);
        // The length field counts the 8-byte tag and length head; example: REV's 4-byte body gives
        // 12.
        data.AddRange(BitConverter.GetBytes(body.Length + 8));
        data.AddRange(body);
    }

    // The arenas found: title and file name.
    private static readonly List<(String title, String file)> Arenas = new List<(String title, String file)>();

    // The opposing-driver name pool.
    private static readonly String[] DriverNames = { "Torque Daisy", "Flack Driver", "MacRill III", "Thunder Heads", "Sire Screech", "Griffin Farquar", "The Chef", "Bob Lemon", "Four Banger", "Highboy", "Jane Brain", "Fire Fly", "Nine Ball", "Dr. Wrinkles", "Sin Dee Racer", "Pyre Rider", "Steelwheels", "Buckle Knuckle", "Dualie Dasher", "Mr. Citrus", "Liquid T", "Hell Toupee", "Handsome Devil", "Nightmare Fred", "The Black Watch", "Sigh Clone", "Wolf Raider 1", "Wolf Raider 2", "Wolf Raider 3", "Wolf Raider 5", "Fatboy", "Gasket Head", "Giggler", "Cromax", "Phil Vegas", "Lillian Chill", "Moog Fuel", "Romeo Dare", "Ice Trey", "Radiator Mother", "Blue Llama", "Too Tone", "Adam Sabot", "Brick Baby", "Tar Mack", "Mad Hooper", "James Nicely", "Quillery", "Glytch", "Irv",
        "Wicked", "Redwood", "Zippy" };

    private static readonly Int32[,] Hotspots = {
        // id, X0, X1, Y0, Y1
        {0, 11, 170, 44, 58},
        {1, 173, 213, 46, 57},
        {2, 31, 216, 150, 270},
        {3, 9, 27, 128, 144},
        {4, 9, 27, 250, 268},
        {6, 150, 166, 288, 303},
        {5, 198, 213, 288, 303},
        {7, 9, 215, 335, 454},
        {8, 610, 621, 400, 415},
        {9, 437, 449, 419, 434},
        {10, 456, 616, 422, 435},
        {11, 229, 369, 453, 471},
        {12, 489, 630, 453, 471},
    };

    // ----- the screen's state -----
    private static Int32 variant = 1;
    private static Int32 arena = -1;
    private static Int32 savedCount = 2;
    private static Boolean youSelected = true;
    private static String driverName = "Unknown";
    private static readonly System.Random random = new System.Random();

    private sealed class Driver
    {
        public Int32 Car;
        public Int32 Variant;
        public NitroShellDef Def;
        public String Name = "";
        public Int32 DefVariant = 1;
    }
    // ----- the variant popup -----

    /// The variant list popup: scroll, select, delete an added variant, OK or cancel.
    private sealed class VariantPopup
    {
        private const int Width = 200, Height = 286, X = 220, Y = 97;
        private const Int32 Shown = 8, Frame8 = 8, RowsX = 232, RowsY = 178;
        private const Int32 UpArrow = 0, DownArrow = 1;
        private const String DeleteAsk = "Sure you wanna delete this variant?";

        // id, X0, X1, Y0, Y1 in popup coordinates.
        private static readonly Int32[,] Buttons =
            { { UpArrow, 22, 33, 64, 73 }, { DownArrow, 22, 33, 224, 233 },
              { 2, 12, 187, 81, 217 }, { 3, 65, 136, 238, 254 },
              { 4, 12, 83, 259, 275 }, { 5, 117, 188, 259, 275 } };

        private readonly NitroInstantMelee screen;
        private readonly NitroVehicles.Car car;
        private readonly List<ShellImage> frame = new List<ShellImage>();
        private readonly List<ShellImage> rows = new List<ShellImage>();
        private int first, sel, count;
        private Int32 held = -1;
        private Single wait;
        private Boolean deleted;
        private NitroTutorialPopup tutorial;
        private NitroCheatWarningAsk ask;

        public VariantPopup(NitroInstantMelee screen)
        {
            this.screen = screen;
            car = Cars[carIndex];
            count = car.MostVariants;
            sel = variant;
            // The list opens at the top for variants up to 9, otherwise with the selected variant
            // as the last row; example: variant 12 gives first 4, rows 5 to 12.
            first = sel < Shown + 1 ? 0 : sel - Shown;
            DrawFrame();
            DrawRows();
        }

        /// The shadow panels (226/383, 420/103) and the popup box at (220, 97).
        private void DrawFrame()
        {
            ClearList(frame);
            RectTransform overlay = screen.shell.View.Overlay;
            frame.Add(ShellImage.Add(overlay, new VfxImage(Width, 6, 15), 226, 383, "Nitro popup shadow", null));
            frame.Add(ShellImage.Add(overlay, new VfxImage(6, Height, 15), 420, 103, "Nitro popup shadow", null));
            byte[] kit = screen.shell.Database.GetItem(30);
            if (VfxShape.IsValid(kit, Frame8))
                frame.Add(ShellImage.Add(overlay, VfxShape.Decode(kit, Frame8, out int dx, out int dy),
                    X, Y, $"Nitro popup {Frame8}", null));
        }

        /// The selected variant's name at (237, 133) and the shown variant names from (232, 178).
        private void DrawRows()
        {
            ClearList(rows);
            VfxFont font = NitroShell.Font(2);
            if (font == null)
                return;
            if (sel != -1)
            {
                String now = NitroVehicles.Load(car, sel)?.Name;
                if (!String.IsNullOrEmpty(now))
                    rows.Add(ShellText.AddOverlayText(font, 237, 133, now, ShellText.DefaultColors));
            }
            for (int i = 0; i < Shown && first + i + 1 <= count; i++)
            {
                String name = NitroVehicles.Load(car, first + i + 1)?.Name;
                if (!String.IsNullOrEmpty(name))
                    rows.Add(ShellText.AddOverlayText(font, RowsX, RowsY + i * RowStep, name, ShellText.DefaultColors));
            }
        }

        private static void ClearList(List<ShellImage> images)
        {
            foreach (ShellImage image in images)
                if (image != null)
                    UnityEngine.Object.Destroy(image.gameObject);
            images.Clear();
        }

        /// Which button sits under (x, y) popup coordinates - the first in table order.
        private static Int32 Hit(Int32 x, Int32 y)
        {
            for (int i = 0; i < Buttons.GetLength(0); i++)
                if (Buttons[i, 1] < x && x < Buttons[i, 2] && Buttons[i, 3] < y && y < Buttons[i, 4])
                    return Buttons[i, 0];
            return -1;
        }

        /// One scroll step; false at the list's end, which stops the hold-to-repeat.
        private Boolean Scroll(Int32 arrow)
        {
            screen.click?.Start();
            if (arrow == UpArrow)
            {
                if (first - 1 < 0)
                    return false;
                first--;
            }
            else
            {
                // Scrolling down stops once the last variant is on the bottom row.
                if (first + 1 + Shown > count)
                    return false;
                first++;
            }
            DrawRows();
            return true;
        }

        /// One frame: the tutorial box or the delete question first, then the arrows'
        /// hold-to-repeat and the clicks. True once the popup is finished.
        public Boolean Frame(ShellMouse mouse, Single deltaTime)
        {
            if (tutorial != null)
            {
                if (tutorial.Frame(mouse))
                    tutorial = null;
                return false;
            }
            if (ask != null)
            {
                Int32 answer = ask.Frame(mouse);
                if (answer < 0)
                    return false;
                ask = null;
                if (answer == 1)
                    Delete();
                DrawFrame();
                DrawRows();
                return false;
            }
            if (held >= 0)
            {
                if (!mouse.LeftDown)
                {
                    held = -1;
                    return false;
                }
                wait -= deltaTime;
                if (wait > 0f)
                    return false;
                wait += Repeat;
                if (!Scroll(held))
                    held = -1;
                return false;
            }
            if (!mouse.LeftPressed)
                return false;
            Int32 hit = Hit(mouse.X - X, mouse.Y - Y);
            switch (hit)
            {
                case UpArrow:
                case DownArrow:
                    // The hit test is repeated to give the arrow id, which equals the hit just
                    // found.
                    held = Hit(mouse.X - X, mouse.Y - Y);
                    wait = Repeat;
                    if (!Scroll(held))
                        held = -1;
                    return false;
                case 2: // the variant rows: lines past the last one do nothing
                    // Row lines are 1-based variant numbers; example: y 212 with first 2 gives
                    // (212-178)/17 + 1 + 2 = 5.
                    Int32 line = (mouse.Y - RowsY) / RowStep + 1 + first;
                    screen.click?.Start();
                    if (line <= count)
                        sel = line;
                    DrawRows();
                    return false;
                case 3: // Ok
                    screen.click?.Start();
                    Finish(sel);
                    return true;
                case 4: // Delete: a base variant shows the tutorial, an added one asks first
                    screen.click?.Start();
                    // Base variants, 1 to BaseVariants, cannot be deleted; only added ones reach
                    // the question.
                    if (sel <= car.BaseVariants)
                        tutorial = new NitroTutorialPopup(screen.shell, 34, 119, 61, 42, 16, null);
                    else
                        ask = new NitroCheatWarningAsk(screen.shell, DeleteAsk);
                    return false;
                case 5: // Cancel
                    screen.click?.Start();
                    // After a delete, Cancel still reports the selection so the screen reloads the
                    // renumbered variant.
                    Finish(deleted ? sel : -1);
                    return true;
                default:
                    return false;
            }
        }

        /// Deletes the selected variant file, renames the higher variant files down and saves
        /// the vehicle's variant count.
        private void Delete()
        {
            String path = NitroVehicles.AddonPath(car, sel);
            try
            {
                if (!File.Exists(path))
                    return;
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogWarning($"NitroInstantMelee: {path} could not be deleted: {ex.Message}");
                return;
            }
            int most = car.MostVariants;
            int to = sel;
            // Later variant files move down one number to close the gap; a missing file is skipped
            // without advancing the target number.
            for (int from = sel + 1; from <= most; from++)
            {
                String from_path = NitroVehicles.AddonPath(car, from);
                if (!File.Exists(from_path))
                    continue;
                try
                {
                    File.Move(from_path, NitroVehicles.AddonPath(car, to));
                    // The count follows the last moved file, so a failed move leaves the count at
                    // the last file that did move.
                    car.MostVariants = to;
                    to++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Debug.LogWarning($"NitroInstantMelee: {from_path} could not be renamed: {ex.Message}");
                }
            }
            // Deleting the highest variant moves nothing, so the count drops here instead.
            if (sel + 1 > most)
                car.MostVariants = most - 1;
            // Only the selected card's variant is checked; another card on the deleted variant is
            // not marked.
            if (drivers[driverSel].Variant == sel)
            {
                deleted = true;
            }
            count = car.MostVariants;
            if (count < sel)
                sel = count;
            // The list steps back one row when the shrink leaves room, and resets to the top once
            // every variant fits.
            if (first > 0 && count <= first + Shown)
                first--;
            if (first > 0 && count <= Shown)
                first = 0;
            NitroVehicles.SaveCarDef(car);
        }

        private void Finish(Int32 pick)
        {
            // The flag is read before Close, so PickVariant still learns a delete took place.
            Boolean changed = deleted;
            Close();
            screen.variantPopup = null;
            screen.PickVariant(pick, changed);
        }

        /// Closes the popup and any tutorial or question box over it.
        public void Close()
        {
            tutorial?.Close();
            tutorial = null;
            ask?.Close();
            ask = null;
            ClearList(frame);
            ClearList(rows);
        }
    }
}
