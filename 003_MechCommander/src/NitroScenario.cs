using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public sealed class NitroScenario : IShellScreen
{
    private const int Background = 21; //formtest/scenbkgd.bmp
    private const int CarPictures = 54; //formtest/car_pics.pic - number, front, number, back
    private const int DoneBar = 29; //formtest/donebar.pic

    private sealed class Mission
    {
        public string Title = "";
        public string File = "";
        public int Done;
        public int CarCount;
        public readonly int[] CarA = new int[5]; //recommended vehicle, or -1
        public readonly int[] CarB = new int[5]; //recommended variant, or -1
    }

    private sealed class Char
    {
        public string Name = "";
        public int Count;
        public readonly Mission[] Missions = new Mission[20];
    }
    private const int MaxMissions = 20; //sc_defin.h - MAX_TOTAL_SCENARIOS
    private const int MaxCars = 5; //NUM_SCENARIO_CARS

    /// <summary>chargen.cpp - ParseScenarioFile()</summary>
    public static bool AllDone { get; private set; }

    private static readonly List<Char> chars = new();
    private static int charCount;

    /// <summary>charNum</summary>
    public static int Character;
    /// <summary>mapNum</summary>
    private static int mission;
    /// <summary>carNum</summary>
    private static int carIndex;
    /// <summary>carNumBot</summary>
    private static int scroll;
    /// <summary>The first row the make list showed when it was last closed</summary>
    private static int makeFirst;

    /// <summary>Messages posted to the shell</summary>
    private const int MainMessage = 49166, GarageMessage = 49167, AreaMessage = 49168, ScenarioMessage = 49188;

    /// <summary>chargen.cpp - resetValues()</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        chars.Clear();
        charCount = 0;
        AllDone = false;
        Character = mission = carIndex = scroll = makeFirst = 0;
        variantNumber = 1;
    }

    /// <summary>sc_def_load.cpp - saveFileName</summary>
    private static string ProgressPath
    {
        get { return Path.Combine(NitroFiles.SaveFolder, ProgressName); }
    }

    /// <summary>
    /// Copies the pristine dat into the store when that copy does not exist yet.
    /// Played missions live nowhere else, and the pristine dat lacks them.
    /// </summary>
    private static string Progress()
    {
        string path = ProgressPath;
        try
        {
            // The store copy is made once and never refreshed afterwards. If the game files are
            // invalid or the dat is absent, the path is returned anyway and Parse finds no file
            // and loads nothing.
            if (File.Exists(path) || !NitroFiles.Valid || !File.Exists(NitroFiles.ScenarioDat))
                return path;
            Directory.CreateDirectory(NitroFiles.SaveFolder);
            File.Copy(NitroFiles.ScenarioDat, path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be seeded: {ex.Message}");
        }
        return path;
    }

    /// <summary>chargen.cpp - atoi(), which sscanf(buffer, "%d") and Atoi() parse alike</summary>
    private static int Atoi(string text)
    {
        if (text == null)
            return 0;
        int i = 0, sign = 1, value = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        if (i < text.Length && (text[i] == '+' || text[i] == '-'))
            sign = text[i++] == '-' ? -1 : 1;
        while (i < text.Length && text[i] >= '0' && text[i] <= '9')
            value = value * 10 + (text[i++] - '0');
        return sign * value;
    }

    /// <summary>chargen.cpp - ParseScenarioFile()</summary>
    public static void Parse()
    {
        string path = Progress();
        if (!File.Exists(path))
            return;

        string text;
        try { text = Encoding.ASCII.GetString(File.ReadAllBytes(path)); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be read: {ex.Message}");
            return;
        }

        var tokens = new Tokens(text);
        int person = -1;
        int state = 0;

        string token;
        while ((token = tokens.Next(W)) != null)
        {
            // A '#' token throws away the rest of its line. The tokenizer already stepped past one
            // delimiter, so a '#' right at the end of a line also swallows the whole next line.
            if (token[0] == '#') //a comment
            {
                tokens.Next(L);
                continue;
            }

            // Only the first four letters are compared, case-insensitively, so "CHARACTER" and
            // "char" both open a character. A CHAR seen while a MISS is still awaited (state 1) is
            // ignored.
            if (state == 0 && token.Length >= 4 &&
                string.Compare(token, 0, "CHAR", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string name = tokens.Next(W);
                // If the file ends right after CHAR, no character is added and the loop then ends
                // on the next null token.
                if (name == null)
                    continue;
                person++;
                // The list grows but never shrinks. If a re-parse finds fewer characters, the
                // extra entries stay in chars, but charCount only covers the ones seen this time.
                while (chars.Count <= person)
                    chars.Add(new Char());
                Char current = chars[person];
                current.Name = name.Replace('_', ' ');
                if (current.Name.Length > 31)
                    current.Name = current.Name.Substring(0, 31);
                current.Count = 0;
                state = 1;
            }
            else if (state == 1 && token.Length >= 4 &&
                     string.Compare(token, 0, "MISS", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                Char current = chars[person];
                int count = Atoi(tokens.Next(W));
                // Count keeps the file's value even above 20. Every reader of Missions therefore
                // also bounds its index by MaxMissions.
                current.Count = count; //the count only ever grows, so MAX_TOTAL_SCENARIOS can never overflow
                for (int i = 0; i < count; i++)
                {
                    // The title stops only at commas, tabs and line breaks, so spaces stay inside
                    // it. File, done and car count also stop at spaces.
                    string title = tokens.Next(T);
                    string file = tokens.Next(F);
                    string done = tokens.Next(F);
                    string carCount = tokens.Next(F);
                    // A record missing its title, file or car count is skipped but still counts
                    // toward i. A null done parses as 0, meaning not won.
                    if (title == null || file == null || carCount == null)
                        continue;
                    // Missions past the 20th are parsed into a throwaway object, so their car
                    // tokens are still consumed and the stream stays aligned.
                    Mission sub = i < MaxMissions ? (current.Missions[i] ??= new Mission()) : new Mission();
                    sub.Title = title; //up to 31 characters; the list clips the drawing, not the data
                    sub.File = file; //GetScenarioFileName() - "C:\NITRO\SAVE\" is the only prefix
                    sub.Done = Atoi(done);
                    sub.CarCount = Atoi(carCount); //read up to MAX_NUM_SCENARIO_CARS, compared as NUM_SCENARIO_CARS
                    // Car tokens are read for all CarCount entries so the stream stays aligned,
                    // but only the first five are stored.
                    for (int car = 0; car < sub.CarCount; car++)
                    {
                        string pair = tokens.Next(F);
                        if (pair == null || car >= MaxCars)
                            continue;
                        // A pair such as "12-3" gives car 12 and variant 3. A bare "12" sets only
                        // CarA, so CarB keeps whatever an earlier parse or the default 0 left
                        // there.
                        int dash = pair.IndexOf('-');
                        sub.CarA[car] = Atoi(dash >= 0 ? pair.Substring(0, dash) : pair);
                        if (dash >= 0)
                            sub.CarB[car] = Atoi(pair.Substring(dash + 1));
                    }
                }
                state = 0;
            }
        }
        // charCount is the number of CHAR headers read, which is 0 for an empty file.
        charCount = person + 1;

        AllDone = true;
        // The last character is left out of the AllDone check. Its missions never decide whether
        // the extra character slot in the picker opens.
        for (int c = 0; c < charCount - 1; c++)
        {
            for (int i = 0; i < chars[c].Count && i < MaxMissions; i++)
                if (chars[c].Missions[i] != null && chars[c].Missions[i].Done == 0)
                    AllDone = false;
        }
    }

    /// <summary>sc_def_load.cpp - ResetMissionCompleted(), which wants the file open</summary>
    public static void MarkDone(string mission)
    {
        if (!MissionNumber(mission, out int number))
            return;
        string id = $"p{number:00}.msn";
        string path = Progress();
        try
        {
            if (!File.Exists(path))
                return;
            string text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
            var output = new StringBuilder();
            var tokens = new Tokens(text);
            string line;
            // MarkDone rewrites the file line by line and always appends "\r\n", so any other line
            // endings in the file become CRLF once a mission is marked won.
            while ((line = tokens.Next(L)) != null)
            {
                char[] chars = line.ToCharArray();
                // The id is lower-case and matched against a lowered copy, so "P07.MSN" and
                // "p07.msn" both match; the index still applies to the original line because
                // ToLowerInvariant keeps the length of ASCII text.
                int found = line.ToLowerInvariant().IndexOf(id, StringComparison.Ordinal);
                if (found >= 0)
                {
                    // The done flag is the first digit after the comma that follows the file name.
                    // For "Title,p07.msn, 0, 2" it is the '0', which becomes '1'.
                    int flag = line.IndexOf(',', found);
                    if (flag >= 0)
                    {
                        while (flag < chars.Length && (chars[flag] < '0' || chars[flag] > '9')) flag++;
                        // Only a '0' is turned into '1'. A flag that is already non-zero, or
                        // multi-digit, is left as it stands, so marking the same mission twice
                        // changes nothing.
                        if (flag < chars.Length && chars[flag] == '0') chars[flag] = '1';
                    }
                }
                output.Append(chars).Append(L);
            }
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(output.ToString()));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be updated: {ex.Message}");
            return;
        }
        // Parse appends to the existing chars list and reuses its entries by index, so a re-read
        // updates each character in place rather than duplicating it.
        Parse();
    }

    /// <summary>The p## between letters that replay's "play won a mission" flag needs</summary>
    private static bool MissionNumber(string file, out int number)
    {
        number = 0;
        // Only names starting with a lower-case 'p' followed by digits qualify. "p07x.msn" gives
        // 7, while "p.msn" and "P07.msn" give false and MarkDone does nothing.
        if (string.IsNullOrEmpty(file) || file[0] != 'p')
            return false;
        int i = 1;
        while (i < file.Length && file[i] >= '0' && file[i] <= '9')
            number = number * 10 + (file[i++] - '0');
        // When there is at least one digit, the value is whatever the leading digits spell, with
        // no upper limit. A long digit run overflows int silently.
        return i > 1;
    }

    /// <summary>replay.cpp - the .mel replay.cpp::openUserScenarios() wrote</summary>
    private static string UserMelPath
    {
        get { return Path.Combine(NitroFiles.SaveFolder, UserName); }
    }

    /// <summary>
    /// replay.cpp - GetState() wrote new replayInfo(1, Unknown, 2, Unknown), car 0 included. That .mel held
    /// no edited body parts; these bytes come to the same.
    /// </summary>
    private static byte[] DefaultUserMel()
    {
        var data = new byte[140];
        // Writes a 32-bit little-endian int into the index-th four-byte slot; index 5 is bytes
        // 20-23. The array is 140 bytes, which is 35 slots.
        void Dword(int index, int value) => BitConverter.GetBytes(value).CopyTo(data, index * 4);
        Dword(1, 1);
        Dword(4, 1);
        Dword(5, 2);
        // The names go at bytes 24 and 108, which are slots 6 and 27; the rest of the buffer stays
        // zero.
        Encoding.ASCII.GetBytes("Unknown").CopyTo(data, 24); //replayInfo::replayInfo(), both names
        Dword(14, 1);
        Dword(17, 1);
        Dword(18, 2);
        Encoding.ASCII.GetBytes("Unknown").CopyTo(data, 108);
        return data;
    }

    /// <summary>GetState()</summary>
    private static void LoadUserMel(out int car, out int variant)
    {
        car = 0;
        variant = 1;
        string path = UserMelPath;
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(NitroFiles.SaveFolder);
                File.WriteAllBytes(path, DefaultUserMel()); //recoverState() missing and initialise() followed
            }
            byte[] mel = File.ReadAllBytes(path);
            // A file shorter than eight bytes leaves the defaults: car 0, variant 1.
            if (mel.Length < 8)
                return;
            car = BitConverter.ToInt32(mel, 0);
            variant = BitConverter.ToInt32(mel, 4);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be read: {ex.Message}");
        }
    }

    /// <summary>SetState()</summary>
    private static void SaveUserMel(int car, int variant)
    {
        string path = UserMelPath;
        var mel = new byte[140];
        try
        {
            if (File.Exists(path))
            {
                byte[] existing = File.ReadAllBytes(path);
                // Existing bytes past the first eight are carried over so the rest of the record
                // survives. A shorter file is padded with zeros up to 140.
                Array.Copy(existing, mel, Math.Min(existing.Length, mel.Length));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be read: {ex.Message}");
        }
        BitConverter.GetBytes(car).CopyTo(mel, 0);
        BitConverter.GetBytes(variant).CopyTo(mel, 4);
        try
        {
            Directory.CreateDirectory(NitroFiles.SaveFolder);
            File.WriteAllBytes(path, mel);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroScenario: {path} could not be written: {ex.Message}");
        }
    }

    /// <summary>OpenUserScenarios(), which reads the same .mel</summary>
    public static void Init()
    {
        mission = scroll = 0;
        LoadUserMel(out carIndex, out variantNumber);
        // Four characters are allowed at most, matching the picker's cap of four rows.
        if (Character is < 0 or > 3)
            Character = 0;
    }


    /// <summary>showNitroGarage() pushed onto this form's window, for when the player comes from here</summary>
    public static IShellScreen OpenGarage(ShellMain shell)
    {
        // A car chosen with the garage button wins over the current selection. Open clears
        // garageCar each time the screen is built.
        NitroVehicles.Car car = garageCar ?? Car;
        if (car == null)
        {
            // With no car to show, the garage is skipped and the shell is told so straight away.
            shell.PostMessage(NitroShell.Message(ScenarioMessage), NitroShell.Message(GarageMessage));
            return null;
        }

        return NitroGarage.Open(shell, car, Math.Max(1, variantNumber), ScenarioMessage,
            number => { if (number > 0) variantNumber = number; });
    }

    /// <summary>garagecar.cpp - loadGarageCar()</summary>
    private static NitroVehicles.Car garageCar;


    /// <summary>gmDrawNitroScenario() does the drawing</summary>
    private readonly ShellMain shell;

    /// <summary>scenario.cpp - The selected car's variant</summary>
    private NitroVehicles.Variant variant;

    /// <summary>
    /// Tab 3, Tab 7 and Tab 10 - one popup list at a time. formSYSupdateWindow()ed every frame,
    /// which is how the controls above kept answering under this window's modal loop.
    /// </summary>
    private NitroListPopup popup;

    /// <summary>
    /// Tab 8 - the variant picker.
    /// </summary>
    private VariantPopup variantPopup;

    /// <summary>
    /// I76, when velHit was off. formStandard.cpp's beep() - MessageBeep(MB_OK), and errorsoundPod
    /// whenever sound was on either.
    /// </summary>
    private readonly ShellSample click;

    /// <summary>scenario.cpp - backImages[SCENARIO_FORM_BACK_IMAGES_START] and drawScenarioBackground()</summary>
    private readonly byte[] pictures;
    private readonly byte[] doneBar;

    private NitroScenario(ShellMain shell)
    {
        this.shell = shell;
        pictures = shell.Database.GetItem(CarPictures);
        doneBar = shell.Database.GetItem(DoneBar);
        byte[] clip = shell.Database.GetItem(75);
        if (clip != null)
            click = new ShellSample(shell.gameObject, clip, "Nitro form click", SoundMods.Item(shell.Database, 75));
    }

    public static NitroScenario Open(ShellMain shell)
    {
        var screen = new NitroScenario(shell);
        garageCar = null;
        shell.View.LoadBackground(shell.Database, Background);
        screen.ReloadVariants();
        // The mission list is drawn once here, then again after the names and the vehicle.
        screen.DrawMissionList();
        screen.DrawNames();
        screen.DrawVehicle();
        screen.DrawMissionList();
        return screen;
    }

    
    private static List<NitroVehicles.Car> Cars
    {
        get { return NitroVehicles.ScenarioCars; }
    }

    private static NitroVehicles.Car Car
    {
        // carIndex may be -1 when a mission's recommended car is unset; Car then yields null.
        get { return carIndex < 0 || carIndex >= Cars.Count ? null : Cars[carIndex]; }
    }

    private static Char Current
    {
        get { return Character < 0 || Character >= chars.Count ? null : chars[Character]; }
    }

    private static Mission CurrentMission
    {
        // The current mission is null when the character has fewer missions than the index or the
        // slot was skipped.
        get { return Current == null || mission >= Current.Count || mission >= MaxMissions ? null : Current.Missions[mission]; }
    }

    /// <summary>GetVehicleInfo()</summary>
    private void ReloadVariants()
    {
        // An out-of-range car falls back to the first car. If there are no cars at all, the
        // variant stays null.
        if (Car == null)
            carIndex = 0;
        if (Car == null)
        {
            variant = null;
            return;
        }
        // The variant is clamped to 1..MostVariants, so a -1 or 0 taken from CarB becomes 1.
        variantNumber = Mathf.Clamp(variantNumber, 1, Math.Max(1, Car.MostVariants));
        variant = NitroVehicles.Load(Car, variantNumber);
    }

    /// <summary>tab_9..10, whose text buttons formKillAllScreenImages() could not + formDrawScreenImages() redrew</summary>
    private readonly Dictionary<string, List<ShellImage>> regions = new();

    private void Clear(string region)
    {
        if (!regions.TryGetValue(region, out List<ShellImage> images))
            return;
        foreach (ShellImage image in images)
            if (image != null)
                UnityEngine.Object.Destroy(image.gameObject);
        images.Clear();
    }

    private void Text(string region, int x, int y, string text)
    {
        VfxFont font = NitroShell.Font(2);
        if (font == null || string.IsNullOrEmpty(text))
            return;
        Region(region).Add(ShellText.AddText(font, x, y, text, ShellText.DefaultColors));
    }

    private void Shape(string region, byte[] shapes, int frame, int x, int y)
    {
        if (!VfxShape.IsValid(shapes, frame))
            return;
        ShellImage image = ShellImage.Add(shell.View.Glyphs, VfxShape.Decode(shapes, frame, out int width, out int height), x, y, $"Nitro form {region} {frame}");
        Region(region).Add(image);
    }

    private List<ShellImage> Region(string region)
    {
        if (!regions.TryGetValue(region, out List<ShellImage> images))
            regions[region] = images = new();
        return images;
    }

    /// <summary>slctscen_scenario_tab4_info - the player's name, and 8osa_name again on the opposing page</summary>
    private void DrawNames()
    {
        Clear("names");
        string name = Current?.Name;
        //tab4_info's is the PlayerText font; this loads every button's text in font 2
        Text("names", 12, 45, name);
        Text("names", 288, 58, name);
    }

    /// <summary>slctscen_scenario_tab2_info - tab2_buttontext1-15</summary>
    private void DrawMissionList()
    {
        Clear("list");
        Char current = Current;
        if (current != null)
        {
            //tab2_iconDoneY, tab2_buttonSpacing and mapsBot = scenNum - 6
            int y = 149;
            for (int i = scroll; i < current.Count && i < MaxMissions; i++)
            {
                Mission sub = current.Missions[i];
                if (sub != null)
                {
                    if (sub.Done != 0)
                        Shape("list", doneBar, 5, 15, y); //fillBarComplete - tab2_image3
                    Text("list", 35, y, sub.Title);
                }
                y += RowStep;
            }
            Text("list", 35, 109, CurrentMission?.Title); //tab2_mission's text
        }
        DrawRecommended();
    }

    private const int RowStep = 17;

    /// <summary>slctscen_scenario_tab9_info - the champless brown page's listing</summary>
    private void DrawRecommended()
    {
        Clear("recommended");
        Mission sub = CurrentMission;
        if (sub == null)
            return;

        //tab9_buttontext1..5, or the mission's missing vehicle when scenarioCarNames had no match
        for (int i = 0; i < sub.CarCount && i < MaxCars; i++)
        {
            int car = sub.CarA[i];
            if (car < 0 || car >= Cars.Count)
                continue;
            Text("recommended", 10, 306 + i * RowStep, Cars[car].Name);
        }
    }


    /// <summary>slctscen_scenario_tab4_info, whose champ is two pictures of caridPics[number]</summary>
    private void DrawVehicle()
    {
        Clear("vehicle");
        if (Car != null && pictures != null)
        {
            // Picture numbers above 35 all share picture 36. Each picture has two frames, front
            // and back, so picture 4 uses frames 8 and 9.
            int frame = (Car.Picture > 35 ? 36 : Car.Picture) * 2;
            //236 - grafixOffset, the template's (0,15) - the m_champ origins at 229
            Shape("vehicle", pictures, frame, 229, 79);
            Shape("vehicle", pictures, frame + 1, 229, 301);
        }

        if (variant != null)
        {
            //395+0*TEXT_POSDY_EXT - slctscen_scenario_tab4_data_Vname/_Vdate
            Text("vehicle", 330, 399, variant.Make);
            //415+PLAYER_NAME_POSY_OFFSET+0*TEXT_POSDY_EXT - slctscen_scenario_tab4_data_Vtype
            Text("vehicle", 292, 421, variant.Name);

            //85+0*TEXT_POSDY_EXT - weaponInformation
            for (int i = 0; i < variant.Weapons.Count; i++)
                Text("vehicle", 470, 58 + i * RowStep, variant.Weapons[i]);

            //194+0*TEXT_POSDY_EXT - partInformation
            for (int i = 0; i < variant.Parts.Count; i++)
                Text("vehicle", 470, 177 + i * RowStep, variant.Parts[i]);
        }
    }

    private void Redraw()
    {
        DrawNames();
        DrawVehicle();
        DrawMissionList();
    }


    /// <summary>shell.exe's Nitro2ScenarioForm, its buttonWin table and SetState()</summary>
    private static readonly int[,] Buttons =
    {
        { 0, 200, 215, 44, 58 }, //tab3_buttons1 - the top character picture
        { 1, 31, 216, 150, 270 }, //tab2_buttons1 - the mission list, rows 150-164...267-270
        { 2, 9, 27, 128, 144 }, //tab2_up
        { 3, 9, 27, 250, 268 }, //tab2_down
        { 4, 9, 216, 306, 390 }, //tab9_buttons1 - the recommended vehicles' rows
        { 5, 610, 621, 400, 415 }, //tab4_Vmakebutton1
        { 6, 437, 449, 419, 434 }, //tab7_Vnumbutton1
        { 7, 456, 616, 422, 435 }, //tab7_selectbutt1 - the garage
        { 8, 229, 369, 453, 471 }, //tab4_agreebutt - the mission's area
        { 9, 489, 630, 453, 471 }, //tab4_backbutt
    };

    private static int ButtonAt(int x, int y)
    {
        for (int i = 0; i < Buttons.GetLength(0); i++)
            if (Buttons[i, 1] < x && x < Buttons[i, 2] && Buttons[i, 3] < y && y < Buttons[i, 4])
                return Buttons[i, 0];
        return -1;
    }

    /// <summary>scenario.h</summary>
    private static int variantNumber = 1;

    public void Frame(float deltaTime)
    {
        ShellMouse mouse = shell.Mouse;
        if (variantPopup != null)
        {
            //Tab 8's own loop owned the mouse, and the buttons under it did nothing
            if (variantPopup.Frame(mouse, deltaTime))
                variantPopup = null;
            return;
        }
        if (popup != null)
        {
            //Tab 3, 7 and 10 owned the mouse, and the buttons under them did nothing
            if (popup.Frame(mouse, deltaTime))
                popup = null;
            return;
        }
        if (!mouse.LeftPressed)
            return;
        int id = ButtonAt(mouse.X, mouse.Y);
        if (id >= 0)
            Click(id, mouse);
    }

    private void Click(int id, ShellMouse mouse)
    {
        click?.Start();
        switch (id)
        {
            case 0: //chosePerson()
                popup = new NitroListPopup(shell, new()
                {
                    X = 234, Y = 173, Width = 172, Height = 135, RowsX = 12, RowsY = 29, Shown = 9, Frame = 32,
                    Buttons = new[,]
                    {
                        //tab10_Backbutt - this page's own first button, not Tab 6's
                        { 2, 12, 159, 29, 97 },
                        //tab10_Nobutt
                        { 3, 89, 160, 109, 125 },
                    },
                }, Math.Min(AllDone ? 4 : 3, chars.Count), i => chars[i].Name, 0, PickCharacter, null, RowStep);
                break;

            case 1: //tab2_buttons1 - mapNum = mapsTop + mapsBot + (mouseAt - tab1_win.yTop) / buttonSpacing
                // Rows are 17 pixels apart from y 151, so a click at y 185 selects row 2 plus
                // scroll. Only the six visible rows (offsets 0 to 5) are accepted.
                int pick = (mouse.Y - 151) / RowStep + scroll;
                if (Current == null || pick >= Current.Count || pick - scroll > 5)
                    break;
                mission = pick;
                Clear("list");
                Text("list", 40, 109, CurrentMission?.Title);
                DrawRecommended();
                ReloadVariants();
                Redraw();
                break;

            case 2: //mapsScrollUp
                scroll = Math.Max(scroll - 1, 0);
                DrawMissionList();
                break;

            case 3: //mapsScrollDown
                // The scroll-down button advances one row while missions remain below the six shown.
                if (Current != null && scroll < Math.Min(Current.Count, MaxMissions) - 6)
                    scroll++;
                DrawMissionList();
                break;

            case 4: //tab9_buttons1 - carNum = tab9_scrollBarDone + (mouseAt - tab9_win.yTop) / buttonSpacing
                Mission sub = CurrentMission;
                int car = (mouse.Y - 308) / RowStep;
                if (sub == null || car >= sub.CarCount || car > 5 || car >= MaxCars)
                    break;
                // These may be -1 for an unset entry. ReloadVariants turns car -1 into car 0 and
                // clamps variant -1 to 1.
                carIndex = sub.CarA[car];
                variantNumber = sub.CarB[car];
                ReloadVariants();
                Redraw();
                break;

            case 5: //chosePrevCar() - the same Tab 6 the factory form uses
                NitroListPopup.Layout makes = NitroListPopup.MakeModel;
                makes.Frame = 6;
                popup = new NitroListPopup(shell, makes, Cars.Count,
                    i => Clip(Cars[i].Name, Background), makeFirst, PickCar, null, RowStep);
                break;

            case 6: //chosePrevModel() - Tab 8, the same vehicle all over again
                if (Car != null)
                    variantPopup = new VariantPopup(this, Car);
                break;

            case 7: //tab7_selectbutt1 - goToGarage(), and back through whatever opened this form
                garageCar = Car;
                Leave(GarageMessage, true);
                break;

            case 8: //slctscen_checkForAgreement, agreed
                EnterArea();
                break;

            case 9: //exitformQuestion, agreed - newscreen(MAIN_FORM1), and nothing played
                Init(); //newscreen() went through all of this again before the window went away
                Leave(MainMessage, false);
                break;
        }
    }

    /// <summary>chosePrevCar()'s pick - another car starts on its first variant</summary>
    private void PickCar(int pick)
    {
        // The make list's scroll position is remembered even when the pick is cancelled.
        makeFirst = popup?.First ?? makeFirst;
        if (pick >= 0 && pick != carIndex)
        {
            carIndex = pick;
            // Picking the same car again keeps the current variant.
            variantNumber = 1;
        }
        ReloadVariants();
        Redraw();
    }

    /// <summary>slctscen_scenario_tab10_message3 allows letters, numerals and spaces</summary>
    private static string Clip(string text, int length)
    {
        return text == null || text.Length <= length ? text : text.Substring(0, length);
    }

    /// <summary>chose_person() - canDoMission was never 0 on this screen</summary>
    private void PickCharacter(int pick)
    {
        if (pick != -1)
        {
            Character = pick;
            mission = 0;
            click?.Start();
            Mission sub = CurrentMission;
            if (sub != null)
            {
                // The first recommended car and variant are taken over whenever the new character
                // has a first mission.
                carIndex = sub.CarA[0];
                variantNumber = sub.CarB[0];
            }
            ReloadVariants();
        }
        Redraw();
    }

    /// <summary>
    /// getScenarioInfo() stuffed spc into SPCMessage, which player.c's get_data() then used as the world
    /// to load. The car's .vcf goes along as vehscn.vcf.
    /// </summary>
    private void EnterArea()
    {
        Mission sub = CurrentMission;
        if (sub == null)
            return;

        string scenario = sub.File;
        // Current is not null here, because CurrentMission returned non-null.
        string driver = Current.Name;
        //Tab 4's check was formVehicleFile[...][...][0] == 0 - a vehicle picked; Tab 7's was unchecked
        byte[] vcf = Car != null ? NitroVehicles.ReadVcf(Car, variantNumber) : null;

        NitroShell.PendingLaunch = shell =>
            I76WorldScene.Launch(4, scenario, vcf, "vehscn.vcf", driver, null, null);

        Leave(AreaMessage, true);
    }

    /// <summary>NitroApp</summary>
    public void Interrupt(ShellMessage message)
    {
        Leave((int)message, true);
    }


    /// <summary>All is over, and status() is back in chargen.cpp</summary>
    private void Leave(int message, bool save)
    {
        // Leaving saves the car and variant unless the player backs out to the main screen.
        if (save)
            SaveUserMel(carIndex, variantNumber);
        popup?.Close();
        popup = null;
        variantPopup?.Close();
        variantPopup = null;
        foreach (string region in new List<string>(regions.Keys))
            Clear(region);
        click?.Dispose();
        shell.Unregister(this);
        // The posted message names the target screen, and this screen as its sender.
        shell.PostMessage(NitroShell.Message(message), NitroShell.Message(ScenarioMessage));
    }

    /// <summary>scenario.cpp - ScenarioSelect, which ExitInfoSpCars() copied into SPCarRating/SPCarRatingBot and mission.cpp's 2006</summary>
    private const string ProgressName = "scenario.dat";
    private const string UserName = "nituser.mel";

    /// <summary>
    /// sc_def_load.cpp's delimiters. ',' included so fscanf's dropped leading '"' split the title and the
    /// two numbers; without it "title",file,number.. arrived here as one token, as the data wanted. Line
    /// breaks too, in case a title ended without its comma.
    /// </summary>
    private const string T = ",\r\n\t", F = " ,\r\n\t", L = "\r\n", W = " \r\n\t";

    private sealed class Tokens
    {
        private readonly string text;
        private int at;

        public Tokens(string text)
        {
            this.text = text;
        }

        /// <summary>strtok()</summary>
        public string Next(string delimiters)
        {
            // A NUL ends the text as it would a C string. Repeated delimiters are skipped, so
            // empty fields never come back as tokens.
            while (at < text.Length && text[at] != '\0' && delimiters.IndexOf(text[at]) >= 0)
                at++;
            if (at >= text.Length || text[at] == '\0')
                return null;
            int start = at;
            while (at < text.Length && text[at] != '\0' && delimiters.IndexOf(text[at]) < 0)
                at++;
            string token = text.Substring(start, at - start);
            // The single delimiter that ended the token is consumed here, which is why a '#'
            // comment at a line's end eats the line after it.
            if (at < text.Length && text[at] != '\0')
                at++;
            return token;
        }
    }



    /// <summary>
    /// scenario.cpp's drawScenarioMenu - Tab 8. The first eight variants with At8sTop as the scroll's
    /// `first', subscribed by `number' - 1. The bmp's fuller lists drew nothing in this build.
    /// </summary>
    private sealed class VariantPopup
    {
        private const int Width = 200, Height = 286; //tab8_bwinWidth1/Height1
        private const int RowsX = 12, RowsY = 81, Shown = 8; //tab8_win.xLeft/yTop, buttonsVisible
        private const int X = 220, Y = 97;
        private const int Shadow = 6;
        private const int PanelShapes = 30, Panel = 8;

        //bmp_form_settings' Shup8/Shdw8 and bmp_forms_BVcarSave's Choseitem/Delitem8/addNew/Cancel
        private static readonly int[,] PopupButtons =
        {
            { 0, 22, 33, 64, 73 }, //up8
            { 1, 22, 33, 224, 233 }, //dw8
            { 2, 12, 187, 81, 217 }, //buttons1
            { 3, 65, 136, 238, 254 }, //tab8_Backbutt
            { 4, 12, 83, 259, 275 }, //delete
            { 5, 117, 188, 259, 275 }, //cancel
        };

        private readonly NitroScenario form;
        private readonly NitroVehicles.Car car;
        private readonly List<ShellImage> frame = new(), rows = new();
        private int first;
        private int count;
        private int selected;
        private int result = -1;
        private bool deleted;
        private int held = -1;
        private float wait;
        private NitroTutorialPopup stock;
        private NitroCheatWarningAsk ask;

        private RectTransform Layer
        {
            //FORM_PRIORITY3, over the profession picker this popup opens from
            get { return form.shell.View.Overlay; }
        }

        public VariantPopup(NitroScenario form, NitroVehicles.Car car)
        {
            this.form = form;
            this.car = car;
            count = car.MostVariants;
            selected = variantNumber; //findSelectItemNumber() on the car already chosen
            // This puts the chosen variant as the last visible row; variant 10 with 8 rows shown
            // starts the list at 2.
            first = variantNumber < Shown ? 0 : variantNumber - Shown;
            DrawFrame();
            DrawRows();
        }

        /// <summary>
        /// draw_shadowWin() read `width1' the first time round, before this window's own ever held it,
        /// and drew no right shadow; every later pass drew both.
        /// </summary>
        private void DrawFrame()
        {
            ClearImages(frame);
            frame.Add(ShellImage.Add(Layer, new VfxImage(Width, Shadow, 15), X + Shadow, Y + Height, "Nitro popup shadow"));
            frame.Add(ShellImage.Add(Layer, new VfxImage(Shadow, Height, 15), X + Width, Y + Shadow, "Nitro popup shadow"));

            byte[] panels = form.shell.Database.GetItem(PanelShapes);
            if (VfxShape.IsValid(panels, Panel))
            {
                VfxImage texture = VfxShape.Decode(panels, Panel, out int width, out int height);
                frame.Add(ShellImage.Add(Layer, texture, X, Y, $"Nitro popup {Panel}"));
            }
        }

        /// <summary>
        /// Font 2, the ingame tutorial popup's font. highlight_win() drew nothing over the Variants panel
        /// in this build, for every case it names - sel_num1() and drawScenario()'s own were empty too.
        /// </summary>
        private void DrawRows()
        {
            ClearImages(rows);
            VfxFont font = NitroShell.Font(2);
            if (font == null)
                return;
            int x = X + RowsX, y = Y + RowsY;
            if (selected != -1)
                Row(font, x + 5, y - 45, selected); //tab8_track - shade_color.black=119
            int first = this.first + 1;
            // Rows are numbered from 1, first+1 to first+8, stopping at the count.
            while (first <= this.first + Shown && first <= count)
            {
                Row(font, x, y, first);
                first++;
                y += RowStep;
            }
        }

        private void Row(VfxFont font, int x, int y, int number)
        {
            //toWideString(), which dropped the last byte. ddLeftWin's case 3 goes no further than picking a car.
            string name = NitroVehicles.Load(car, number)?.Name;
            if (!string.IsNullOrEmpty(name))
                rows.Add(ShellText.AddOverlayText(font, x, y, name, ShellText.DefaultColors));
        }

        /// <summary>The dialog's own liveButton[] windows, claimed so the scrollbar behind them got nothing</summary>
        private int Hit(int x, int y)
        {
            for (int i = 0; i < PopupButtons.GetLength(0); i++)
                if (PopupButtons[i, 1] < x && x < PopupButtons[i, 2] && PopupButtons[i, 3] < y && y < PopupButtons[i, 4])
                    return PopupButtons[i, 0];
            return -1;
        }

        /// <summary>scenario.cpp's drawScenario(which * 2)</summary>
        private bool Scroll(int arrow)
        {
            form.click?.Start();
            if (arrow == 0)
            {
                if (first - 1 < 0)
                    return false;
                first--;
            }
            else
            {
                // The list scrolls down only while a full page of eight remains below the top row.
                if (first + 1 + Shown > count)
                    return false;
                first++;
            }
            DrawRows();
            return true;
        }

        public bool Frame(ShellMouse mouse, float deltaTime)
        {
            if (stock != null)
            {
                if (stock.Frame(mouse))
                    stock = null;
                return false;
            }
            if (ask != null)
            {
                int answered = ask.Frame(mouse);
                if (answered < 0)
                    return false;
                ask = null;
                if (answered == 1)
                    Delete();
                //tileWindow(NO_CHANGE) at the end of LBUTTON_UP redrew both formsBackground sweeps and
                //refreshed window 4's listing from the slot this edited or wiped - on every path out. Redrawing
                //what is already there does the same thing to nothing.
                form.Redraw();
                DrawFrame();
                DrawRows();
                return false;
            }
            if (held >= 0)
            {
                //the mouse miss_count mouse_wait() settled, as mission.cpp's were
                if (!mouse.LeftDown)
                {
                    held = -1;
                    return false;
                }
                wait -= deltaTime;
                if (wait > 0f)
                    return false;
                // Holding an arrow repeats the scroll every 0.05 s. The added step keeps leftover
                // time, and a scroll that fails ends the hold.
                wait += 0.05f;
                if (!Scroll(held))
                    held = -1;
                return false;
            }
            if (!mouse.LeftPressed)
                return false;

            int x = mouse.X - X, y = mouse.Y - Y;
            int control = Hit(x, y);
            switch (control)
            {
                case 0:
                case 1: //drawScenario(which * 2), released a line away as often as on it
                    held = control;
                    wait = 0.05f;
                    if (!Scroll(held))
                        held = -1;
                    return false;

                case 2:
                    // Same row arithmetic as the list: y 81 past the popup top is row 1 plus
                    // first.
                    int pick = (mouse.Y - 81 - Y) / RowStep + 1 + first; //(mouseAt.y - tab8_win.yTop) / buttonSpacing
                    form.click?.Start();
                    if (pick <= count)
                    {
                        selected = pick;
                        DrawRows();
                    }
                    return false;

                case 3: //slctscen_checkForAgreement, agreed - exitInfoSpCars() copied variantNumber
                    form.click?.Start();
                    result = selected;
                    Finish();
                    return true;

                // Cancel keeps the old variant unless the one in use was deleted; then it takes
                // the selection, so the number never points at a deleted slot.
                case 5: //cancel - a deleted current variant still hands over the selection
                    form.click?.Start();
                    if (deleted)
                        result = selected;
                    Finish();
                    return true;

                case 4: //deleteButton_ - the stock car's only True press warned and did nothing
                    form.click?.Start();
                    // Stock variants, 1..BaseVariants, cannot be deleted; only add-ons past them
                    // can.
                    if (selected <= car.BaseVariants)
                        stock = new NitroTutorialPopup(form.shell, 34, 119, 61, 42, 16, null);
                    else
                        ask = new NitroCheatWarningAsk(form.shell, "Sure you wanna delete this variant?");
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// addEditedItemsToGarage()'s remove branch, with renameFiles() below it - the shift ran to
        /// MAX_CAR_VARIANTS minus one, past the list's own end.
        /// </summary>
        private void Delete()
        {
            string path = NitroVehicles.AddonPath(car, selected);
            try
            {
                // A missing file stops here, leaving counts and the car definition untouched.
                if (!File.Exists(path))
                    return;
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Debug.LogWarning($"NitroScenario: {path} could not be deleted: {ex.Message}");
                return;
            }

            int last = car.MostVariants;
            int to = selected;
            // Deleting the last variant just lowers the count. Otherwise the later files shift
            // down one number each, so 5 and 6 become 4 and 5 after 4 is deleted.
            if (selected + 1 > last)
            {
                car.MostVariants = last - 1;
            }
            else
            {
                for (int i = selected + 1; i <= last; i++)
                {
                    string from = NitroVehicles.AddonPath(car, i);
                    if (!File.Exists(from))
                        continue;
                    try
                    {
                        File.Move(from, NitroVehicles.AddonPath(car, to));
                        // MostVariants tracks the last slot that moved. A gap or a failed move
                        // leaves it lower than before, and the unmoved files fall outside the
                        // count.
                        car.MostVariants = to;
                        to++;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Debug.LogWarning($"NitroScenario: {from} could not be renamed: {ex.Message}");
                    }
                }
            }
            if (variantNumber == selected)
                deleted = true;

            count = car.MostVariants;
            if (count < selected)
                selected = count;
            // The scroll steps back one row when the list no longer fills the page, and goes to
            // the top once everything fits.
            if (first > 0 && count <= first + Shown)
                first--;
            if (first > 0 && count <= Shown)
                first = 0;
            NitroVehicles.SaveCarDef(car);
        }

        private void Finish()
        {
            Close();
            // The variant is reloaded only when it changed, or when the one in use was deleted and
            // its slot now holds another file.
            if (result != -1 && (result != variantNumber || deleted))
            {
                variantNumber = result;
                form.ReloadVariants(); //ExitInfoSpCars() worked out the number, and SPinfo ignored it
            }
            deleted = false;
            form.Redraw();
        }

        public void Close()
        {
            stock?.Close();
            stock = null;
            ClearImages(frame);
            ClearImages(rows);
        }

        private static void ClearImages(List<ShellImage> images)
        {
            foreach (ShellImage image in images)
                if (image != null)
                    UnityEngine.Object.Destroy(image.gameObject);
            images.Clear();
        }
    }
}
