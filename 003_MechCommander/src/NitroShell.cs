using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SHELL.C: the shell's own message IDs (SHELL.H), the message dispatch
/// (_ShellProc) and the font table.
/// 
/// A mission result arrives as a plain shell mode number, and the result
/// arms compare against literal constants (_RunMission's
/// SHELLMODE_SCENARIO=4) rather than going through any name table.
/// </summary>
public static class NitroShell
{
    // SHELL.H message IDs.
    public const int Quit = 0xc002;
    public const int Credits = 0xc008;
    public const int MainMenu = 0xc00e;
    public const int Garage = 0xc00f;
    public const int LaunchMission = 0xc010;
    public const int Relaunch = 0xc01c;
    public const int PartsCatalog = 0xc01f;
    public const int InstantMelee = 0xc021;
    public const int Scenario = 0xc024;
    public const int MeleeScores = 0xc025;
    public const int MultiMelee = 0xc026;
    public const int CreditsMovie = 0xc110;

    /// <summary>SHELLMODE_INSTANTMELEE=3.</summary>
    public const int ShellInstantMelee = 3;

    /// <summary>SHELLMODE_SCENARIO=4 — the _RunMission comparison that drives result routing.</summary>
    public const int ShellScenario = 4;

    // Shell database items and music tracks.
    public const int MainMenuBackground = 22;
    public const int MainMenuSprites = 56;
    public const int ClickSound = 74;
    public const int FormClickSound = 75;
    public const int PopupShapes = 30;
    public const int ShellTrack = 10;
    public const int CreditsTrack = 4;

    /// <summary>The shell fonts, loaded on first use from the database items in FontItems.</summary>
    private static VfxFont[] fonts;

    /// <summary>The launch a screen arms for the next LaunchMission message;
    /// it runs once and is then cleared.</summary>
    public static Action<ShellMain> PendingLaunch;

    // The shell the cached voices were loaded for.
    private static ShellMain voiceShell;

    /// <summary>Fonts, voices and the pending launch clear on a fresh play session.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Clearing these caches at subsystem registration keeps fonts, voices and launches from an
        // earlier play session out of the next one when domain reload is off.
        fonts = null;
        voices.Clear();
        voiceShell = null;
        PendingLaunch = null;
    }

    /// <summary>A message code as a ShellMessage.</summary>
    public static ShellMessage Message(int message) => (ShellMessage)message;

    public static VfxFont Font(int index)
    {
        if (fonts == null)
        {
            // Fonts load once. An item the database lacks stays null and is not retried until the
            // statics reset.
            fonts = new VfxFont[FontItems.Length];
            for (int i = 0; i < FontItems.Length; i++)
            {
                byte[] font = ShellMain.Instance?.Database?.GetItem(FontItems[i]);
                if (font != null) fonts[i] = new VfxFont(font);
            }
        }
        // An index out of range returns null rather than throwing.
        return index >= 0 && index < fonts.Length ? fonts[index] : null;
    }
    private static readonly int[] FontItems = { 61, 59, 62, 63, 64 };

    /// <summary>
    /// SHELL.C's startup fullscreen movie: introF01, after which the credits
    /// movie message is posted.
    /// </summary>
    public static void Boot(ShellMain shell)
    {
        NitroSettings.Load();
        // The credits movie message is posted whether the intro movie finishes or is cut short.
        ShellFullscreenVideo.Play(shell, "introf01",
            Message(CreditsMovie), Message(CreditsMovie));
    }

    /// <summary>Voice samples, cached per database item for the current shell.</summary>
    private static readonly Dictionary<int, ShellSample> voices = new Dictionary<int, ShellSample>();

    public static void PlayVoice(int item)
    {
        var voice = Voice(item);
        if (voice == null) return;
        // Always plays at volume 127, whatever the voice volume setting is.
        voice.SetVolume(127);
        voice.Start();
    }

    // Stops a cached voice sample, if the current shell loaded it.
    public static void StopVoice(int item)
    {
        // A voice the current shell never loaded is not in this cache, so there is nothing to
        // stop.
        if (voiceShell != ShellMain.Instance) return;
        if (voices.TryGetValue(item, out var voice))
            voice?.Stop();
    }

    private static ShellSample Voice(int item)
    {
        var shell = ShellMain.Instance;
        if (shell == null || shell.Database == null) return null;
        if (voiceShell != shell)
        {
            // A new shell instance drops every cached sample, because the old ones were built on
            // the old shell's GameObject and database.
            voices.Clear();
            voiceShell = shell;
        }
        if (!voices.TryGetValue(item, out var voice))
        {
            byte[] mes = shell.Database.GetItem(item);
            voice = mes == null ? null : new ShellSample(shell.gameObject, mes,
                string.Format("Nitro voice {0:x}", item), SoundMods.Item(shell.Database, item));
            // A missing item is cached as null, so it is not looked up again for this shell.
            voices[item] = voice;
        }
        return voice;
    }

    /// <summary>RunGame's tail, after a mission returns: unless the game is
    /// exiting or the mission was b01.msn, a scenario result goes back to the
    /// scenario screen and an instant melee result to the melee scores;
    /// everything else goes to the main menu.</summary>
    public static void AfterMission(ShellMain shell, int p_shellResult,
                                    string p_mission, bool p_exitGame, bool p_won)
    {
        // Main menu is the fallback for an exit, for b01.msn, and for any other result mode.
        int destination = MainMenu;
        if (!p_exitGame && !string.Equals(p_mission, "b01.msn",
                                          StringComparison.OrdinalIgnoreCase))
        {
            // SHELLMODE_SCENARIO=4 records a won mission and reopens
            // SCENARIO; =3 rebuilds the arena list and opens the scores.
            if (p_shellResult == ShellScenario)
            {
                // Only a won mission is marked done, but the scenario list is rebuilt either way.
                if (p_won) NitroScenario.MarkDone(p_mission);
                NitroScenario.Init();
                destination = Scenario;
            }
            else if (p_shellResult == 3)
            {
                NitroInstantMelee.BuildArenaList();
                // Net mode 0 sends MultiMelee back to the instant melee screen.
                NitroMainMenu.NetMode = 0;
                destination = MeleeScores;
            }
        }
        // Main menu is passed as the wParam, so the destination screen knows where it came from.
        shell.PostMessage(Message(destination), Message(MainMenu));
    }

    /// <summary>
    /// SHELL.C's _ShellProc: each arm opens its screen or posts the next
    /// message. Everything not ported logs and goes back to wParam, or to the
    /// main menu.
    /// </summary>
    public static bool Dispatch(ShellMain shell, ShellMessage message, ShellMessage wParam)
    {
        // The wParam holds the sender's message id, and the Garage and default arms route on it.
        int m = (int)message, w = (int)wParam;
        switch (m)
        {
            case CreditsMovie: // 0xc110 LAUNCHMOVIE=CREDITF01
                ShellFullscreenVideo.Play(shell, "credf01", Message(MainMenu), Message(MainMenu));
                return true;
            case MainMenu: // 0xc00e
                // Start the shell track unless music is already playing.
                if (!I76Music.Playing)
                    I76Music.Play(ShellTrack, true);
                shell.Register(NitroMainMenu.Open(shell));
                return true;
            case Garage: // 0xc00f
                // From instant melee, or from its parts catalog, the instant
                // melee garage opens; otherwise the scenario garage.
                if (w == InstantMelee || (w == PartsCatalog
                    && NitroInstantMelee.InGarage))
                    shell.Register(NitroInstantMelee.OpenGarage(shell));
                else
                    shell.Register(NitroScenario.OpenGarage(shell));
                return true;
            case LaunchMission: // 0xc010
                // Runs the launch a screen armed; with none armed, back to
                // the main menu.
                var launch = PendingLaunch;
                // Cleared before the launch runs, so a launch that posts LaunchMission again
                // doesn't run itself a second time.
                PendingLaunch = null;
                if (launch != null) launch(shell);
                else shell.PostMessage(Message(MainMenu), message);
                return true;
            case Relaunch: // 0xc01c: MAIN.C's RELAUNCHMISSION hook
                shell.PostMessage(Message(LaunchMission), message);
                return true;
            case Scenario: // 0xc024
                // Net mode 1 here and 0 on InstantMelee decide how MultiMelee is handled.
                NitroMainMenu.NetMode = 1;
                shell.Register(NitroScenario.Open(shell));
                return true;
            case InstantMelee: // 0xc021
                NitroMainMenu.NetMode = 0;
                shell.Register(NitroInstantMelee.Open(shell));
                return true;
            case PartsCatalog: // 0xc01f: SHELLPROC_HAND_VEHICLE_LIST (SETUP.C)
                shell.Register(NitroPartsCatalog.Open(shell));
                return true;
            case MeleeScores: // 0xc025
                shell.Register(NitroMeleeScores.Open(shell));
                return true;
            // When net mode is not 0, MultiMelee falls through to the default arm.
            case MultiMelee when NitroMainMenu.NetMode == 0:
                // With no net mode, multi melee reopens the instant melee screen.
                shell.Register(NitroInstantMelee.Open(shell));
                return true;
            case Quit: // 0xc002
                shell.PostMessage(ShellMessage.Quit, message);
                return true;
            default:
                Debug.Log(string.Format("NitroShell: 0x{0:x} isn't ported yet; back to 0x{1:x}",
                    m, w));
                // Sends the message back to its sender, unless the sender is 0 or the message
                // itself, which would loop; in that case it goes to the main menu.
                shell.PostMessage(Message((w != 0 && w != m) ? w : MainMenu), message);
                return true;
        }
    }
}

/// <summary>
/// VALIS.H VDF_DEF/WDF_DEF — the shell's view of one vehicle's whole parts
/// catalog in a fixed byte layout. Strings are fixed C char arrays
/// zero-terminated inside their slot.
/// </summary>
public sealed class NitroShellDef
{
    /// <summary>
    /// 2244 bytes is 0x8c4, which is MassAt plus its 4-byte float.
    /// </summary>
    public const int Size = 2244;
    public const int MaxSlots = 30;        // VDF_DEF.slot[0x1e]
    public const int SlotSize = 32;
    public const int NameSize = 30;

    /// <summary>
    /// Thirty 32-byte slots fill 0x40..0x400, which ends exactly where the name table starts.
    /// </summary>
    private const int SlotsAt = 0x40;
    private const int NamesAt = 0x400;     // name[0x1e][0x1e]
    private const int IdsAt = 0x784;       // [slot].iIdentifier, 30 x 4
    private const int DefenseAt = 0x7fc;   // [0x9]
    private const int PoolAt = 0x81c;
    private const int VdfAt = 0x820;       // ".defName"
    private const int VtfAt = 0x82d;       // ".texName"
    private const int AxlesAt = 0x83a;     // axle[3]
    /// <summary>
    /// Holds up to 7 entries of 12 bytes, 0x868..0x8bc, which ends at TotalWeightAt.
    /// </summary>
    private const int HlocCountAt = 0x864; // hardpoint count; entries follow, 12 bytes each
    private const int HlocAt = 0x868;
    private const int TotalWeightAt = 0x8bc;
    private const int MassAt = 0x8c0;

    public readonly byte[] Bytes = new byte[Size];

    private int Int(int at) => BitConverter.ToInt32(Bytes, at);
    private void SetInt(int at, int value) => BitConverter.GetBytes(value).CopyTo(Bytes, at);

    /// <summary>Catalog_Text's fixed-slot reading (CATALOG.CPP): text runs to
    /// the first zero byte, truncated at the slot width.</summary>
    private string Str(int at, int length) => I76Catalog.Text(Bytes, at, length);

    /// <summary>strcpy with the C buffer's zero termination.</summary>
    private void Strcpy(int at, string text, int room)
    {
        var b = System.Text.Encoding.ASCII.GetBytes(text ?? "");
        // One byte is kept for the terminator, so room 30 stores at most 29 characters.
        int length = Math.Min(b.Length, room - 1);
        System.Array.Copy(b, 0, Bytes, at, length);
        Bytes[at + length] = 0;
    }

    public string Name => Str(0, 20);
    public string Variant => Str(20, 20);
    public int Flag38 { get => Int(0x38); set => SetInt(0x38, value); }
    public int SlotCount { get => Int(0x3c); set => SetInt(0x3c, value); }

    public int SlotType(int slot) => Int(SlotsAt + slot * SlotSize);
    public void SetSlotType(int slot, int type) => SetInt(SlotsAt + slot * SlotSize, type);
    public string SlotCode(int slot) => Str(SlotsAt + slot * SlotSize + 4, 16);

    public string SlotName(int slot) => Str(NamesAt + slot * NameSize, NameSize);
    public void SetSlotName(int slot, string name) => Strcpy(NamesAt + slot * NameSize, name, NameSize);

    public int HardpointId(int slot) => Int(IdsAt + slot * 4);
    public void SetHardpointId(int slot, int id) => SetInt(IdsAt + slot * 4, id);

    public int Defense(int i) => Int(DefenseAt + i * 4);
    public void SetDefense(int i, int value) => SetInt(DefenseAt + i * 4, value);
    public int Pool { get => Int(PoolAt); set => SetInt(PoolAt, value); }

    public string Vdf => Str(VdfAt, 13);
    public string Vtf => Str(VtfAt, 13);
    public string Axle(int pair) => Str(AxlesAt + pair * 13, 13);

    public int HlocCount => Int(HlocCountAt);
    public (int id, int sub, int type) Hloc(int k) =>
        (Int(HlocAt + k * 12), Int(HlocAt + k * 12 + 4), Int(HlocAt + k * 12 + 8));

    public float TotalWeight
    {
        get => BitConverter.ToSingle(Bytes, TotalWeightAt);
        set { BitConverter.GetBytes(value).CopyTo(Bytes, TotalWeightAt); }
    }
    public float Mass => BitConverter.ToSingle(Bytes, MassAt);

    /// <summary>Copies one 32-byte slot record into another buffer.</summary>
    public void CopySlot(int slot, byte[] to, int at) =>
        System.Array.Copy(Bytes, SlotsAt + slot * SlotSize, to, at, SlotSize);

    public static bool InSlots(int slot) => slot >= 0 && slot < MaxSlots;

    public void CopyFrom(byte[] data, int at) => System.Array.Copy(data, at, Bytes, 0, Size);

    private static readonly string[] WheelCodes =
    { "WHL FR", "WHL FL", "WHL MR", "WHL ML", "WHL BR", "WHL BL" };

    private static readonly string[] SpecialNames =
    { null, "Radar Jammer", "NitrousOxide", "Blower", "X-Aust Brake",
      "Structo Bmpr", "Curb Feelers", "Mud Flaps", "Heated Seats",
      "Cup Holders", "Dashboard Mary", "Tire Covers" };

    private sealed class HlocEntry
    {
        public int Id, Sub, Type;
        public ushort X, Y;
        public string Name = "", Gdf = "";
    }

    /// <summary>VCFC/VDFC/WDFC loading (CATALOG.CPP) mounted onto the shell's
    /// own layout: engine, suspension and brakes first, then the wheels,
    /// weapons and specials, followed by armor, weight and mass.</summary>
    public bool LoadVcf(byte[] vcf)
    {
        var s = Read(vcf);
        if (s == null)
        {
            Debug.LogWarning("NitroShellDef: Error loading shell vehicle");
            return false;
        }
        // Size is passed as the room, so these strings are not cut to their slot width and a long
        // one can run into the next field.
        Strcpy(0, s.VdfName, Size);
        Strcpy(20, s.Variant, Size);
        Strcpy(VdfAt, s.Vdf, Size);
        Strcpy(VtfAt, s.Vtf, Size);
        System.Text.Encoding.ASCII.GetBytes("doarmel\0").CopyTo(Bytes, 0x28);
        SetInt(0x38, 1);
        // Slots 0 to 2 are always engine (type 2), suspension (3) and brake (4). Each 32-byte
        // record holds the type at +0, the code at +4, two coordinates at +0x14 and +0x18, and 0
        // at +0x1c.
        SetInt(SlotsAt, 2);
        System.Text.Encoding.ASCII.GetBytes("ENGINE\0").CopyTo(Bytes, SlotsAt + 0x04);
        SetInt(SlotsAt + 0x1c, 0);
        SetInt(SlotsAt + 0x14, BitConverter.ToUInt16(s.Vshl, 0x0d));
        SetInt(SlotsAt + 0x18, BitConverter.ToUInt16(s.Vshl, 0x0f));
        Strcpy(NamesAt, s.EngineName, Size);
        SetInt(SlotsAt + 0x20, 3);
        System.Text.Encoding.ASCII.GetBytes("SUSP\0").CopyTo(Bytes, SlotsAt + 0x24);
        SetInt(SlotsAt + 0x3c, 0);
        SetInt(SlotsAt + 0x34, BitConverter.ToUInt16(s.Vshl, 0x11));
        SetInt(SlotsAt + 0x38, BitConverter.ToUInt16(s.Vshl, 0x13));
        Strcpy(NamesAt + NameSize, s.SuspName, Size);
        SetInt(SlotsAt + 0x40, 4);
        System.Text.Encoding.ASCII.GetBytes("BRAKE\0").CopyTo(Bytes, SlotsAt + 0x44);
        SetInt(SlotsAt + 0x5c, 0);
        SetInt(SlotsAt + 0x54, BitConverter.ToUInt16(s.Vshl, 0x29));
        SetInt(SlotsAt + 0x58, BitConverter.ToUInt16(s.Vshl, 0x2b));
        Strcpy(NamesAt + 2 * NameSize, s.BrakeName, Size);
        // Wheels, weapons and specials follow the three fixed slots from slot 3 on, with no gaps.
        int index = 3;
        for (int i = 0; i < 6; i++)
        {
            int pair = i / 2;
            // A pair with no WDF name contributes no wheel slots. Both sides of the pair are
            // skipped.
            if (string.IsNullOrEmpty(s.PairName[pair])) continue;
            if ((i & 1) == 0)
            {
                var stem = s.PairStem[pair] ?? "";
                if (stem.Length > 8) stem = stem.Substring(0, 8);
                // The .wdf stem is written only once per pair, on the even (right) wheel.
                Strcpy(AxlesAt + pair * 13, stem + ".wdf", Size);
            }
            int box = SlotsAt + index * SlotSize;
            SetInt(box, 5);
            System.Text.Encoding.ASCII.GetBytes(WheelCodes[i] + "\0").CopyTo(Bytes, box + 4);
            // Each wheel has a 0x38-byte WLOC record, and its coordinates sit at +0x34 and +0x36.
            SetInt(box + 0x14, BitConverter.ToUInt16(s.Wloc, i * 0x38 + 0x34));
            SetInt(box + 0x18, BitConverter.ToUInt16(s.Wloc, i * 0x38 + 0x36));
            Strcpy(NamesAt + index * NameSize, s.PairName[pair], Size);
            SetInt(box + 0x1c, 0);
            index++;
        }
        for (int i = 0; i < s.WeaponCount; i++)
        {
            // A weapon past the 7 stored hardpoints gets a blank entry.
            var hloc = i < s.Hlocs.Length ? s.Hlocs[i] : new HlocEntry();
            int box = SlotsAt + index * SlotSize;
            int type;
            if (hloc.Type == I76Hardpoint.Type.Dropper) type = (int)NitroSlotType.Dropper;
            else if (hloc.Type == I76Hardpoint.Type.Handgun)
            {
                if (hloc.Sub == I76Hardpoint.Sub.SeekSpit) type = (int)NitroSlotType.Spitter;
                else if (hloc.Sub == I76Hardpoint.Sub.Mortar) type = (int)NitroSlotType.Mortar;
                else
                {
                    // A handgun hardpoint whose sub is neither seek-spit nor mortar aborts the
                    // whole load and leaves the buffer partly written.
                    Debug.LogError("NitroShellDef: ERROR weapon has handgun class but bad sub");
                    return false;
                }
            }
            else if (hloc.Type == I76Hardpoint.Type.Medium) type = (int)NitroSlotType.WeaponMedium;
            else type = (int)NitroSlotType.Weapon;
            // This bound uses SlotSize (32), not MaxSlots (30).
            if (index < SlotSize)
            {
                SetInt(box, type);
                SetInt(box + 0x14, hloc.X);
                SetInt(box + 0x18, hloc.Y);
            }
            // Only the first 7 hardpoints fit in the HLOC table before the weight field.
            if (i < 7)
            {
                SetInt(HlocAt + i * 12, hloc.Id);
                SetInt(HlocAt + i * 12 + 4, hloc.Sub);
                SetInt(HlocAt + i * 12 + 8, hloc.Type);
            }
            if (index < SlotSize) Strcpy(box + 4, hloc.Name, Size - box - 4);
            SetInt(IdsAt + index * 4, hloc.Id);
            // A weapon with no GDF is named "EMPTY", which ToVehicleDef will not find in the
            // catalog.
            Strcpy(NamesAt + index * NameSize, string.IsNullOrEmpty(hloc.Gdf) ? "EMPTY" : hloc.Gdf, Size);
            if (index < SlotSize) SetInt(box + 0x1c, 0);
            index++;
        }
        SetInt(HlocCountAt, s.WeaponCount);
        // specialBase counts all three specials, while index only moves past the ones that are
        // present, so an empty special blanks the slot after the last one filled.
        int specialBase = index;
        for (int j = 0; j < 3; j++)
        {
            int id = s.Specials[j];
            if (id == 0)
            {
                if (specialBase < SlotSize) { SetInt(SlotsAt + specialBase * SlotSize, 0); Bytes[SlotsAt + specialBase * SlotSize + 4] = 0; }
                if (specialBase < MaxSlots) Bytes[NamesAt + specialBase * NameSize] = 0;
            }
            else
            {
                var name = id > 0 && id < SpecialNames.Length ? SpecialNames[id] : "";
                int box = SlotsAt + index * SlotSize;
                // Type 12 marks a special slot. An unknown id gets an empty name.
                SetInt(box, 12);
                Strcpy(box + 4, name, Size - box - 4);
                SetInt(box + 0x1c, 0);
                Strcpy(NamesAt + index * NameSize, name, Size);
                index++;
            }
            specialBase++;
        }
        SlotCount = index;
        for (int i = 0; i < 9; i++) SetInt(DefenseAt + i * 4, 0);
        // Armor is stored in a reordered layout: source entries 1/2 and 5/6 swap places.
        int[] source = { 0, 2, 1, 3, 4, 6, 5, 7, 8 };
        for (int i = 0; i < 9; i++) SetInt(DefenseAt + source[i] * 4, s.Armor[i]);
        BitConverter.GetBytes(s.Weight).CopyTo(Bytes, TotalWeightAt);
        BitConverter.GetBytes(s.Mass).CopyTo(Bytes, MassAt);
        return true;
    }

    private sealed class VcfRead
    {
        public readonly int[] Armor = new int[9];
        public int WeaponCount;
        public float Weight, Mass;
        public readonly byte[] Vshl = new byte[0x2d];
        public readonly byte[] Wloc = new byte[0x150];
        public readonly string[] PairStem = new string[3], PairName = new string[3];
        public readonly float[] PairWeight = new float[3];
        public string EngineName = "", SuspName = "", BrakeName = "";
        public readonly HlocEntry[] Hlocs = { new HlocEntry(), new HlocEntry(), new HlocEntry(),
            new HlocEntry(), new HlocEntry(), new HlocEntry(), new HlocEntry() };
        public int HlocCount;
        public readonly int[] Specials = new int[3];
        public string Variant = "", Vdf = "", Vtf = "", VdfName = "";
    }

    private static VcfRead Read(byte[] vcf)
    {
        if (vcf == null) return null;
        var s = new VcfRead();
        bool sawVcfc = false;
        foreach (var (tag, at, _) in I76Catalog.Chunks(vcf))
        {
            if (tag == "VCFC")
            {
                sawVcfc = true;
                s.Variant = I76Catalog.Text(vcf, at, 0x10);
                s.Vdf = I76Catalog.Text(vcf, at + 0x10, 0x0d);
                s.Vtf = I76Catalog.Text(vcf, at + 0x1d, 0x0d);
                // The armor read stops early on a short file, and any entries it could not read
                // stay 0.
                for (int i = 0; i < 9 && at + 0x5d + i * 4 + 4 <= vcf.Length; i++)
                    s.Armor[i] = BitConverter.ToInt32(vcf, at + 0x5d + i * 4);
                // The vehicle's VDF, then its three WDF axles, from the archive.
                if (!ReadVdf(s, I76Catalog.Archive?.Read(s.Vdf))) return null;
                for (int i = 0; i < 3; i++) ReadWdf(s, i, I76Catalog.Text(vcf, at + 0x36 + i * 13, 0x0d));
                // Weight adds up the VDF mass, each axle pair, then the engine, brakes and
                // suspension; weapon GDF weights are added as WEPN chunks arrive.
                s.Weight += s.PairWeight[0]; s.Weight += s.PairWeight[1]; s.Weight += s.PairWeight[2];
                var e = I76Catalog.Component((int)I76ComponentSlot.Engine, BitConverter.ToInt32(vcf, at + 0x2a));
                var u = I76Catalog.Component((int)I76ComponentSlot.Suspension, BitConverter.ToInt32(vcf, at + 0x2e));
                var b = I76Catalog.Component((int)I76ComponentSlot.Brakes, BitConverter.ToInt32(vcf, at + 0x32));
                s.EngineName = e.Empty ? "" : e.Name;
                s.SuspName = u.Empty ? "" : u.Name;
                s.BrakeName = b.Empty ? "" : b.Name;
                s.Weight += e.Weight; s.Weight += b.Weight; s.Weight += u.Weight;
            }
            else if (tag == "SPEC")
            {
                // SPEC chunks fill the first free special slot, in file order; a fourth one is
                // dropped.
                for (int i = 0; i < 3; i++)
                    if (s.Specials[i] == 0) { s.Specials[i] = BitConverter.ToInt32(vcf, at); break; }
            }
            else if (tag == "WEPN")
            {
                int id = BitConverter.ToInt32(vcf, at);
                int slot = -1;
                // A weapon is matched to a hardpoint by id, which only works if VCFC, and so the
                // VDF's HLOCs, came earlier in the file.
                for (int i = 0; i < s.WeaponCount && i < s.Hlocs.Length; i++)
                    if (s.Hlocs[i].Id == id) { slot = i; break; }
                if (slot < 0) continue;
                var gdf = I76Catalog.Archive?.Read(I76Catalog.Text(vcf, at + 4, 0x0d));
                foreach (var (gt, gat, _) in I76Catalog.Chunks(gdf))
                {
                    if (gt != "GDFC") continue;
                    s.Hlocs[slot].Gdf = I76Catalog.Text(gdf, gat, 0x10);
                    s.Weight += BitConverter.ToSingle(gdf, gat + 0x34);
                    break;
                }
            }
        }
        return sawVcfc ? s : null;
    }

    private static bool ReadVdf(VcfRead s, byte[] vdf)
    {
        if (vdf == null) return false;
        foreach (var (tag, at, len) in I76Catalog.Chunks(vdf))
        {
            if (tag == "VDFC")
            {
                s.VdfName = I76Catalog.Text(vdf, at, 0x10);
                s.WeaponCount = BitConverter.ToInt32(vdf, at + 0x3c);
                // Mass keeps the bare VDF value, while Weight starts there and goes on adding
                // parts.
                s.Mass = s.Weight = BitConverter.ToSingle(vdf, at + 0x30);
            }
            else if (tag == "VSHL") Array.Copy(vdf, at, s.Vshl, 0, Math.Min(s.Vshl.Length, len - 8));
            else if (tag == "WLOC") Array.Copy(vdf, at, s.Wloc, 0, Math.Min(s.Wloc.Length, len - 8));
            else if (tag == "HLOC" && s.HlocCount <= 6)
            {
                var hloc = s.Hlocs[s.HlocCount++];
                hloc.Name = I76Catalog.Text(vdf, at, 0x10);
                hloc.Id = BitConverter.ToInt32(vdf, at + 0x10);
                hloc.Sub = BitConverter.ToInt32(vdf, at + 0x14);
                hloc.Type = BitConverter.ToInt32(vdf, at + 0x18);
                hloc.X = BitConverter.ToUInt16(vdf, at + 0x4c);
                hloc.Y = BitConverter.ToUInt16(vdf, at + 0x4e);
            }
        }
        return true;
    }

    private static void ReadWdf(VcfRead s, int pair, string file)
    {
        // The stem is cut to 8 characters and then at the first dot, so "abcd.wdf" becomes "abcd".
        var stem = file.Length > 8 ? file.Substring(0, 8) : file;
        int dot = stem.IndexOf('.');
        if (dot >= 0) stem = stem.Substring(0, dot);
        var wdf = I76Catalog.Archive?.Read(file);
        foreach (var (tag, at, _) in I76Catalog.Chunks(wdf))
        {
            if (tag != "WDFC") continue;
            s.PairStem[pair] = stem;
            s.PairName[pair] = I76Catalog.Text(wdf, at, 0x10);
            // Doubled, because one WDF covers both wheels of a pair.
            s.PairWeight[pair] = BitConverter.ToSingle(wdf, at + 0x2c) * 2f;
            break;
        }
    }

    /// <summary>
    /// The shell layout for a vehicle def, built by loading the def's own
    /// written VCF bytes; null when there is no def or it fails to load.
    /// </summary>
    public static NitroShellDef From(I76VehicleDef car)
    {
        var basis = new NitroShellDef();
        return car != null && basis.LoadVcf(car.Write()) ? basis : null;
    }

    /// <summary>
    /// The shell layout back out as an I76VehicleDef: each slot's named part
    /// is looked up in the catalog and mounted by slot type, weapons on
    /// their hardpoints; missing parts become empty records.
    /// </summary>
    public I76VehicleDef ToVehicleDef()
    {
        // Starts from whatever Read(null) gives, or a fresh def, and then overwrites the fields
        // from this layout.
        var vehicle = I76VehicleDef.Read(null) ?? new I76VehicleDef();
        vehicle.Name = Name;
        vehicle.Variant = Variant;
        vehicle.Vdf = Vdf;
        vehicle.Vtf = Vtf;
        // Only Defense 0..7 is copied back; index 8 is not.
        for (int i = 0; i < 8; i++) vehicle.Defense[i] = Defense(i);
        vehicle.Pool = Pool;
        vehicle.Mass = Mass;
        int special = 0;
        // Clamped to MaxSlots so a corrupt SlotCount can't index past the slot table.
        int count = Math.Min(SlotCount, MaxSlots);
        for (int s = 0; s < count; s++)
        {
            // Names match on their first 15 characters only, so two parts that share that prefix
            // resolve to the first one in the catalog.
            var record = ByName(SlotName(s));
            switch (SlotType(s))
            {
                case (int)NitroSlotType.Engine:
                    vehicle.Engine = record ?? I76Catalog.Empty((int)I76ComponentSlot.Engine); break;
                case (int)NitroSlotType.Suspension:
                    vehicle.Suspension = record ?? I76Catalog.Empty((int)I76ComponentSlot.Suspension); break;
                case (int)NitroSlotType.Brake:
                    vehicle.Brakes = record ?? I76Catalog.Empty((int)I76ComponentSlot.Brakes); break;
                case (int)NitroSlotType.Wheel:
                {
                    // A wheel slot whose code is not one of the six wheel codes is skipped.
                    int wheel = Array.IndexOf(WheelCodes, SlotCode(s));
                    if (wheel >= 0) vehicle.Tires[wheel] = record ?? I76Catalog.Empty((int)I76ComponentSlot.Tire);
                    break;
                }
                case (int)NitroSlotType.Special:
                    if (special < vehicle.Specials.Length)
                        vehicle.Specials[special++] = record ?? I76Catalog.Empty((int)I76ComponentSlot.Cosmetic);
                    break;
                default:
                    // Each weapon goes to its hardpoint by identifier; a
                    // hardpoint the vehicle doesn't list yet is added from
                    // the stored hardpoint entries, or made up from the slot.
                    if (SlotType(s) is >= (int)NitroSlotType.Weapon and <= (int)NitroSlotType.WeaponMedium)
                    {
                        int id = HardpointId(s);
                        var mount = vehicle.Mounts.Find(m => m.Id == id);
                        if (mount == null)
                        {
                            int at = -1;
                            // The last matching entry wins if an id appears twice.
                            for (int k = 0; k < Math.Min(HlocCount, 7); k++)
                                if (Hloc(k).id == id) at = k;
                            var (locId, sub, type) = at >= 0 ? Hloc(at)
                                : (id, 0, SlotType(s) == (int)NitroSlotType.Dropper
                                    ? I76Hardpoint.Type.Dropper : 2);
                            mount = new I76VehicleDef.Mount { Id = locId, Sub = sub, Type = type };
                            vehicle.Mounts.Add(mount);
                        }
                        mount.Weapon = record
                            ?? I76Catalog.Empty(mount.IsDropper
                                ? (int)I76ComponentSlot.Ordnance : (int)I76ComponentSlot.Gun);
                    }
                    break;
            }
        }
        // Special slots the layout didn't fill get empty cosmetic records, so none is left null.
        for (int i = 0; i < vehicle.Specials.Length; i++)
            if (vehicle.Specials[i] == null)
                vehicle.Specials[i] = I76Catalog.Empty((int)I76ComponentSlot.Cosmetic);
        return vehicle;
    }

    /// <summary>
    /// The first catalog record whose name matches in its first 15
    /// characters.
    /// </summary>
    private static I76Catalog.Record ByName(string name)
    {
        foreach (var record in I76Catalog.Records)
            if (string.CompareOrdinal(record.Name, 0, name, 0, 15) == 0)
                return record;
        return null;
    }
}
