/*
 * Loads and saves two rosters: the vehicle roster with each car's variants, and a fixed roster of
 * twenty pilot records. NitroVehicles reads a fixed-layout car definition file from the save
 * folder. When that file is absent it first writes a default built from a table in this class.
 * While loading it counts extra numbered .vcf files in the addon folder and rewrites the file if
 * the stored count differs. Each variant's .vcf is looked for in the addon folder first and then
 * in an archive that is opened on first use, and is parsed into names, weapons and parts. The car
 * lists, the archive and the specials list are kept in statics that are cleared when Unity
 * registers subsystems. PilotRoster loads 60-byte pilot records in place, picks the current pilot
 * by clan and writes all twenty back as one block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// "VEHICLES" screen roster: Components/nitro/vehicles.pas. It reads nitcar.def / nitscar.def and the cars' .vcf files (addon folder, or the archive's own).
/// </summary>
public static class NitroVehicles
{
    /// <summary>
    /// One roster entry. Picture, MostVariants, BaseVariants and at most 15 bytes of Base are
    /// stored in the def file; Name and Scenario are filled in after loading.
    /// </summary>
    public sealed class Car
    {
        public int Picture;
        /// <summary>
        /// Highest variant number a player can pick. It is the base count plus any addon files
        /// numbered on from it without a gap.
        /// </summary>
        public int MostVariants;
        public int BaseVariants;
        public string Base;
        public string Name;
        public bool Scenario;
    }

    /// <summary>
    /// Display summary of one variant, built by Load.
    /// </summary>
    public sealed class Variant
    {
        public string Name = "";
        public string Make = "";
        public readonly List<string> Weapons = new List<string>();

        /// <summary>
        /// Holds three entries for slot types 2, 3 and 4, in that order, then up to four optical
        /// entries.
        /// </summary>
        public readonly List<string> Parts = new List<string>();
    }

    /// <summary>
    /// Null until Cars is first read. After that the same list is returned, so changes to its Car
    /// objects last until a save writes them out.
    /// </summary>
    private static List<Car> cars;
    private static List<Car> scenarioCars;
    /// <summary>
    /// Archive opened from zfsPath. It is reopened when I76Files.Zfs names a different path.
    /// </summary>
    private static I76Zfs zfs;
    private static string zfsPath;

    /// <summary>
    /// Runs before the first scene loads. It clears every cache and disposes the archive, so
    /// nothing from an earlier play session carries over when statics outlive it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        scenarioCars = null;
        cars = null;
        zfs?.Dispose();
        zfs = null;
        zfsPath = null;
        specialsCatalog = null;
        specials = null;
    }

    private static I76Zfs Archive
    {
        get
        {
            string path = I76Files.Zfs;
            // The cache is reused only if an archive is actually open for the same path. A failed
            // open leaves zfs null, so the next access tries again.
            if (zfs != null && zfsPath == path) return zfs;
            zfs?.Dispose();
            zfs = null;
            // The old archive is disposed before the new one is opened. If the open fails, the
            // error is logged and null is returned.
            zfsPath = path;
            try { zfs = new I76Zfs(path); }
            catch (Exception ex) { Debug.LogError("NitroVehicles: " + path + " could not be opened: " + ex.Message); }
            return zfs;
        }
    }

    public static List<Car> Cars { get { return cars ?? (cars = LoadCarDef(false)); } }
    public static List<Car> ScenarioCars { get { return scenarioCars ?? (scenarioCars = LoadCarDef(true)); } }

    private static string CarDefPath(bool scenario)
    {
        return Path.Combine(NitroFiles.SaveFolder, scenario ? "nitscar.def" : "nitcar.def");
    }

    /// <summary>
    /// Layout: a 4-byte count, then one 28-byte record per car. Each record holds three Int32s in
    /// BitConverter's byte order (picture, most variants, base variants), then a 16-byte
    /// zero-terminated base name.
    /// </summary>
    private static List<Car> LoadCarDef(bool scenario)
    {
        List<Car> list = new List<Car>();
        string path = CarDefPath(scenario);
        byte[] data;
        try
        {
            // Writes the default file when none exists. Write only logs failures, so the next line
            // falls back to the in-memory default when the file still isn't there.
            if (!File.Exists(path)) Write(path, DefaultCarDef(scenario));
            data = File.Exists(path) ? File.ReadAllBytes(path) : DefaultCarDef(scenario);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            Debug.LogError("NitroVehicles: " + path + " could not be read: " + ex.Message);
            data = DefaultCarDef(scenario);
        }

        bool changed = false;
        // A file shorter than 4 bytes gives a count of 0 and so an empty list.
        int count = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
        // The loop stops at the stored count or at the last complete record, whichever comes
        // first. For example, a 60-byte file claiming 3 cars yields 2, since 4 + 3 * 28 = 88 > 60.
        for (int i = 0; i < count && 4 + (i + 1) * 28 <= data.Length; i++)
        {
            int at = 4 + i * 28;
            Car car = new Car
            {
                Picture = BitConverter.ToInt32(data, at),
                MostVariants = BitConverter.ToInt32(data, at + 4),
                BaseVariants = BitConverter.ToInt32(data, at + 8),
                Base = Text(data, at + 12, 16),
                Scenario = scenario,
            };
            // Addon variants are numbered on from the base ones.
            int variants = car.BaseVariants;
            while (File.Exists(AddonPath(car, variants + 1))) variants++;
            // Example: with BaseVariants 3 and addon files vastryd4.vcf and vastryd5.vcf present,
            // variants ends at 5. A missing vastryd4.vcf would stop the count at 3 even if
            // vastryd5.vcf exists.
            if (variants != car.MostVariants)
            {
                car.MostVariants = variants;
                changed = true;
            }
            // The display name is the make from variant 1. It falls back to Base when that .vcf
            // can't be read or parsed.
            car.Name = Load(car, 1)?.Make ?? car.Base;
            list.Add(car);
        }

        // The file is rewritten only when at least one stored variant count was corrected.
        if (changed) Write(path, Bytes(list));
        return list;
    }

    /// <summary>
    /// Builds the default def bytes from DefaultCars, with MostVariants equal to BaseVariants. For
    /// the scenario list, names in NotScenario are left out.
    /// </summary>
    private static byte[] DefaultCarDef(bool scenario)
    {
        List<Car> cars = new List<Car>();
        foreach ((string name, int index, int variants) in DefaultCars)
        {
            if (scenario && Array.IndexOf(NotScenario, name) >= 0) continue;
            cars.Add(new Car { Picture = index, MostVariants = variants, BaseVariants = variants, Base = name });
        }
        return Bytes(cars);
    }

    private static byte[] Bytes(List<Car> list)
    {
        byte[] data = new byte[4 + list.Count * 28];
        BitConverter.GetBytes(list.Count).CopyTo(data, 0);
        for (int i = 0; i < list.Count; i++)
        {
            Car car = list[i];
            int at = 4 + i * 28;
            BitConverter.GetBytes(car.Picture).CopyTo(data, at);
            BitConverter.GetBytes(car.MostVariants).CopyTo(data, at + 4);
            BitConverter.GetBytes(car.BaseVariants).CopyTo(data, at + 8);
            byte[] name = System.Text.Encoding.ASCII.GetBytes(car.Base ?? "");
            // At most 15 name bytes are copied, so the 16th byte of the name field stays zero and
            // Text always finds a terminator. Longer names are cut.
            Array.Copy(name, 0, data, at + 12, Math.Min(name.Length, 15));
        }
        return data;
    }

    /// <summary>
    /// Creates the folder before writing. I/O and permission failures are only logged, so callers
    /// carry on with their in-memory data.
    /// </summary>
    private static void Write(string path, byte[] data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("NitroVehicles: " + path + " could not be written: " + ex.Message);
        }
    }

    /// <summary>Rewrites nitcar.def, or nitscar.def for a scenario car.</summary>
    public static void SaveCarDef(Car car)
    {
        // A null car counts as a non-scenario car, so the regular list is written.
        bool scenario = car != null && car.Scenario;
        List<Car> list = scenario ? scenarioCars : cars;
        // A list that was never loaded is skipped rather than written out as empty.
        if (list != null) Write(CarDefPath(scenario), Bytes(list));
    }

    /// <summary>Rewrites every loaded car list.</summary>
    public static void SaveCarDef()
    {
        if (cars != null) Write(CarDefPath(false), Bytes(cars));
        if (scenarioCars != null) Write(CarDefPath(true), Bytes(scenarioCars));
    }

    // vbuild.pas:119-131.
    public static readonly string[] SpecialNames = {
        "Radar Jammer", "NitrousOxide", "Blower", "X-Aust Brake", "Structo Bmpr",
        "Curb Feelers", "Mud Flaps", "Heated Seats", "Cup Holders", "Dashboard Mary", "Tire Covers",
    };

    // vbuild.pas:143-192 special.def, I76.pas:1110-1128 specwrite.
    private static List<I76Catalog.Record> specials;
    /// <summary>
    /// The catalog list that specials was built from. When I76Catalog.Records returns a different
    /// list instance, specials is rebuilt.
    /// </summary>
    private static List<I76Catalog.Record> specialsCatalog;

    public static List<I76Catalog.Record> Specials
    {
        get
        {
            List<I76Catalog.Record> catalog = I76Catalog.Records;
            if (specials != null && specialsCatalog == catalog) return specials;
            specialsCatalog = catalog;
            specials = new List<I76Catalog.Record>();
            for (int i = 0; i < SpecialNames.Length; i++)
            {
                // Positions 0 to 10 map to files spc01 to spc11. A file missing from the catalog
                // gets a type-13 placeholder with the matching name and MaxHealth 10.
                string spc = string.Format("spc{0:00}", i + 1);
                specials.Add(I76Catalog.ByFile(13, spc) ?? new I76Catalog.Record { Name = SpecialNames[i], Type = 13, File = spc, MaxHealth = 10 });
            }
            return specials;
        }
    }

    /// <summary>Reads a variant's definition; its SPEC chunks are indices into <see cref="Specials"/>.</summary>
    public static I76VehicleDef ReadDef(Car car, int number)
    {
        // The .vcf is parsed once as a whole definition, then scanned again for SPEC chunks.
        byte[] vcf = ReadVcf(car, number);
        I76VehicleDef def = I76VehicleDef.Read(vcf);
        if (def == null) return null;

        int count = 0;
        foreach ((string id, int at, int length) in I76Catalog.Chunks(vcf))
        {
            // Only the first three SPEC chunks fill def.Specials. Any further ones are ignored.
            if (id != "SPEC" || count >= 3) continue;
            int index = BitConverter.ToInt32(vcf, at);
            // Indices are 1-based. For example, 2 picks Specials[1], the spc02 record; 0 or any
            // value beyond the list gives an empty type-13 record.
            def.Specials[count++] = index >= 1 && index <= Specials.Count ? Specials[index - 1] : I76Catalog.Empty(13);
        }
        return def;
    }

    /// <summary>
    /// Returns a 13-byte text field from the first VCFC chunk at least 137 bytes long, at offset 54
    /// + pair * 13; pair 1 reads from offset 67. Returns "" when no such chunk exists.
    /// </summary>
    public static string VcfAxle(byte[] vcf, int pair)
    {
        foreach ((string id, int at, int length) in I76Catalog.Chunks(vcf))
            if (id == "VCFC" && length >= 137)
                return I76Catalog.Text(vcf, at + 54 + pair * 13, 13);
        return "";
    }

    public static string AddonFolder { get { return Path.Combine(NitroFiles.SaveFolder, "addon"); } }

    public static string AddonPath(Car car, int number)
    {
        // For example, Base "vcvan" with number 2 gives addon/vcvan2.vcf under the save folder.
        return Path.Combine(AddonFolder, string.Format("{0}{1}.vcf", car.Base, number));
    }

    public static byte[] ReadVcf(Car car, int number)
    {
        string file = string.Format("{0}{1}.vcf", car.Base, number);
        string path = AddonPath(car, number);
        try
        {
            // An addon file takes precedence over the archive copy of the same name.
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A read failure is only logged, and the archive copy is tried instead.
            Debug.LogWarning("NitroVehicles: " + path + " could not be read: " + ex.Message);
        }
        I76Zfs a = Archive;
        // Returns null when the archive can't be opened.
        return a == null ? null : a.Read(file);
    }

    public static NitroShellDef Def(Car car, int number)
    {
        byte[] vcf = ReadVcf(car, number);
        if (vcf == null) return null;
        NitroShellDef def = new NitroShellDef();
        // Null when the .vcf is missing or LoadVcf rejects it.
        return def.LoadVcf(vcf) ? def : null;
    }

    public static Variant Load(Car car, int number)
    {
        NitroShellDef def = Def(car, number);
        if (def == null) return null;

        Variant variant = new Variant { Name = def.Variant, Make = def.Name };
        // Scans SlotCount + 3 slots, capped at 30. For example, 10 slots scans 13, and 28 slots
        // scans 30.
        int slotCount = Math.Min(def.SlotCount + 3, 30);
        for (int slot = 0; slot < slotCount; slot++)
        {
            int type = def.SlotType(slot);
            // Slot types 11, 8, 6 and 7 are listed as weapons. Slots named EMPTY, in any letter
            // case, are left out.
            if (type is 11 or 8 or 6 or 7)
            {
                string part = def.SlotName(slot);
                if (!string.Equals(part, "EMPTY", StringComparison.OrdinalIgnoreCase)) variant.Weapons.Add(part);
            }
        }

        // Adds one entry per type, or "" when the definition has no slot of that type.
        foreach (int type in new[] { 2, 3, 4 }) variant.Parts.Add(FindPartOfType(def, type));

        // The four optical addons.
        int opticals = 0;
        // Takes the first four slots of type 5. An EMPTY slot still takes a place and is shown as
        // "Empty".
        for (int slot = 0; slot < slotCount && opticals < 4; slot++)
            if (def.SlotType(slot) == 5)
            {
                string part = def.SlotName(slot);
                variant.Parts.Add(string.Equals(part, "EMPTY", StringComparison.OrdinalIgnoreCase) ? "Empty" : part);
                opticals++;
            }

        return variant;
    }

    /// <summary>
    /// The first slot of the type wins. This scan covers only SlotCount slots, capped at 30,
    /// without the three extra that Load scans.
    /// </summary>
    private static string FindPartOfType(NitroShellDef def, int type)
    {
        for (int slot = 0; slot < def.SlotCount && slot < 30; slot++)
        {
            string name = def.SlotName(slot);
            // An EMPTY slot of the type shows as Empty.
            if (def.SlotType(slot) == type && name == "EMPTY") return "Empty";
            if (def.SlotType(slot) == type) return name;
        }
        return "";
    }

    // nitscar.def, components/nitro/vbuild.pas:111-117.
    private static readonly (string Name, int Index, int Variants)[] DefaultCars =
    {
        ("vagrapl", 0, 1),  ("valepre", 1, 4),  ("vastryd", 2, 3),  ("vazamz", 3, 3),
        ("vccameo", 4, 4),  ("vchacnd", 5, 2),  ("vcgcour", 6, 3),  ("vcmanta", 7, 4),
        ("vcroyal", 8, 4),  ("vcpolic", 9, 3),  ("vcvan", 10, 4),   ("vdlight", 11, 4),
        ("vdrampg", 12, 2), ("vdstag", 13, 3),  ("vfcoupe", 14, 3), ("vfdclyd", 15, 3),
        ("vfpalmn", 16, 4), ("vfratlr", 17, 3), ("vfypony", 18, 3), ("vgoon", 19, 3),
        ("vjdread", 20, 1), ("vjsovrn", 21, 3), ("vleoprd", 22, 2), ("vmcargo", 23, 4),
        ("vmload", 24, 3),  ("vxmilk", 25, 3),  ("vmxmarx", 26, 3), ("vpjrabt", 27, 3),
        ("vppirna", 28, 4), ("vrmarsh", 29, 2), ("vsvan", 10, 1),   ("vavikea", 30, 3),
        ("vwclown", 31, 1), ("vwfwolf", 32, 2), ("vxamblc", 33, 1), ("vxbus", 34, 2), ("vxhears", 35, 1),
    };

    /// <summary>
    /// Cars left out of the default scenario list.
    /// </summary>
    private static readonly string[] NotScenario = { "vagrapl", "vmcargo", "vmload", "vxmilk", "vmxmarx", "vxbus" };

    /// <summary>
    /// Reads ASCII up to the first zero byte, the field length or the end of the data, whichever
    /// comes first.
    /// </summary>
    private static string Text(byte[] data, int at, int length)
    {
        int n = at;
        while (n < data.Length && n < at + length && data[n] != 0) n++;
        return Encoding.ASCII.GetString(data, at, n - at);
    }
}


/// <summary>
/// One pilot's 60-byte record in the career roster file.
/// </summary>
public sealed class PilotRecord
{
    /// <summary>
    /// Layout: ten Int32s at offsets 0 to 39, then the callsign at 40. Up to 16 callsign bytes are
    /// read but at most 15 are written, and bytes 56 to 59 are neither read nor written.
    /// </summary>
    public const int Size = 60;
    private const int CallsignLength = 16;

    public int InUse, Active, Clan, Mission, Rank, Honor, Kills, Hits, ShotsFired, Unk0x24;
    public ShellImage Glyph;
    public string Callsign = "";

    public void Read(byte[] data, int at)
    {
        InUse = BitConverter.ToInt32(data, at);
        Active = BitConverter.ToInt32(data, at + 4);
        Clan = BitConverter.ToInt32(data, at + 8);
        Mission = BitConverter.ToInt32(data, at + 12);
        Rank = BitConverter.ToInt32(data, at + 16);
        Honor = BitConverter.ToInt32(data, at + 20);
        Kills = BitConverter.ToInt32(data, at + 24);
        Hits = BitConverter.ToInt32(data, at + 28);
        ShotsFired = BitConverter.ToInt32(data, at + 32);
        Unk0x24 = BitConverter.ToInt32(data, at + 36);
        int length = 0;
        while (length < CallsignLength && data[at + 40 + length] != 0) length++;
        Callsign = System.Text.Encoding.ASCII.GetString(data, at + 40, length);
    }

    /// <summary>
    /// Bytes past the copied callsign are left as they were, so the target needs to be zeroed
    /// beforehand. Save passes a new array.
    /// </summary>
    public void Write(byte[] data, int at)
    {
        int[] values = { InUse, Active, Clan, Mission, Rank, Honor, Kills, Hits, ShotsFired, Unk0x24 };
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(data, at + i * 4);
        byte[] name = System.Text.Encoding.ASCII.GetBytes(Callsign ?? "");
        Array.Copy(name, 0, data, at + 40, Math.Min(name.Length, 15));
    }
}

public static class PilotRoster
{
    public const int Count = 20;
    public static PilotRecord CurrentPilot;
    public static bool NewPilotRegistered;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        CurrentPilot = null;
        NewPilotRegistered = false;
    }

    private static PilotRecord[] NewRoster()
    {
        PilotRecord[] roster = new PilotRecord[Count];
        for (int i = 0; i < Count; i++) roster[i] = new PilotRecord();
        return roster;
    }

    /// <summary>
    /// The array and its records stay the same objects for the whole session. Load overwrites their
    /// fields in place, so a held reference such as CurrentPilot stays valid.
    /// </summary>
    public static readonly PilotRecord[] Pilots = NewRoster();

    public static readonly string[] RankNames =
    {
        "Mechwarrior",
        "Star Commander",
        "Nova Commander",
        "Star Captain",
        "Nova Captain",
        "Star Colonel",
        "Nova Colonel",
        "Galaxy Commander",
        "Khan",
        null,
    };

    public static void Load()
    {
        // The player's career file is used first, then the install copy. ReadFile returns null for
        // a missing or unreadable file, so either can fall through.
        byte[] roster = ReadFile(GameFiles.PilotRoster) ?? ReadFile(GameFiles.InstallPilotRoster);
        if (roster == null)
        {
            // No roster yet: blank pilots, the first half in clan 0 and the rest in clan 1.
            for (int i = 0; i < Count; i++)
            {
                PilotRecord pilot = Pilots[i];
                pilot.InUse = 0;
                pilot.Active = 0;
                // Records 0 to 9 go to clan 0 and records 10 to 19 to clan 1.
                pilot.Clan = i < 10 ? 0 : 1;
                pilot.Mission = pilot.Rank = pilot.Honor = pilot.Kills = pilot.Hits = pilot.ShotsFired = pilot.Unk0x24 = 0;
                pilot.Callsign = "";
            }
        }
        else
        {
            // A short file updates only its complete records. Later records keep whatever values
            // they had before.
            for (int i = 0; i < Count && (i + 1) * PilotRecord.Size <= roster.Length; i++) Pilots[i].Read(roster, i * PilotRecord.Size);
        }
        // Glyph is not in the file, so it is cleared on every load.
        foreach (PilotRecord pilot in Pilots) pilot.Glyph = null;
    }

    /// <summary>
    /// Always writes all twenty records, and only to the player's career file.
    /// </summary>
    public static void Save()
    {
        byte[] roster = new byte[Count * PilotRecord.Size];
        for (int i = 0; i < Count; i++) Pilots[i].Write(roster, i * PilotRecord.Size);
        try
        {
            File.WriteAllBytes(GameFiles.PilotRoster, roster);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("PilotRoster: Error Writing Career File " + GameFiles.PilotRoster + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the roster when a clan is chosen; the clan's active pilot becomes the current one. A
    /// roster with no pilot of the clan (a new install's) enrols the clan's first free record at
    /// the trek's start, as no New Allegiance screen is there to do it.
    /// </summary>
    public static void ChooseClan(int clan)
    {
        Load();
        // The first record that is in use, active and in the clan wins.
        CurrentPilot = Array.Find(Pilots, p => p.InUse != 0 && p.Active != 0 && p.Clan == clan);
        if (CurrentPilot != null) return;
        // Otherwise the first unused record in the clan is enrolled at mission 0, with its other
        // fields left as loaded. If no record qualifies, CurrentPilot stays null. None of this is
        // saved here.
        CurrentPilot = Array.Find(Pilots, p => p.InUse == 0 && p.Clan == clan);
        if (CurrentPilot == null) return;
        CurrentPilot.InUse = CurrentPilot.Active = 1;
        CurrentPilot.Mission = 0;
    }

    private static byte[] ReadFile(string path)
    {
        try
        {
            return GameFs.FileExists(path) ? GameFs.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    #region Catalog

    /// <summary>
    /// One campaign step. Scenario is null for the closing Retired entry, and Trial marks the trial
    /// steps.
    /// </summary>
    public readonly struct Mission
    {
        public readonly string Scenario;
        public readonly bool Trial;
        public readonly string Title;
        public Mission(string scenario, bool trial, string title) { Scenario = scenario; Trial = trial; Title = title; }
    }

    /// <summary>The campaign treks (xinit.pas:1301-1370).</summary>
    public static readonly Mission[][] CampaignMissions =
    {
        // Pilot 1 (xinit.pas:1304-1320).
        new[]
        {
            new Mission("yellSCN1", false, "Pyre Light"),       new Mission("oranSCN1", false, "Flame Tongue "),
            new Mission("tealSCN1", false, "Blade Splint"),     new Mission("taupSCN1", false, "Temper Edge"),
            new Mission("jennSCN1", true,  "Trial 1"),          new Mission("sablSCN1", false, "Sable Flame"),
            new Mission("greySCN1", false, "Burning Chrome"),   new Mission("browSCN1", false, "Scorching Sand"),
            new Mission("amy_SCN1", true,  "Trial 2"),          new Mission("silvSCN1", false, "Silver Staff"),
            new Mission("aquaSCN1", false, "Aquiline Fire"),    new Mission("kim_SCN1", true,  "Trial 3"),
            new Mission("cyanSCN1", false, "Cold Crescent"),    new Mission("maroSCN1", false, "Velvet Hammer"),
            new Mission("goldSCN1", false, "Golden Spade"),     new Mission("irenSCN1", true,  "Trial 4"),
            new Mission(null,       false, "Retired"),
        },
        // Pilot 2 (xinit.pas:1325-1341).
        new[]
        {
            new Mission("pinkSCN1", false, "Silent Thunder"),   new Mission("greeSCN1", false, "Arkham Bridge"),
            new Mission("red_SCN1", false, "Mirror Cage"),      new Mission("fuchSCN1", false, "Bone Machine"),
            new Mission("cindSCN1", true,  "Trial 1"),          new Mission("rustSCN1", false, "Bouk Obelisk"),
            new Mission("umbeSCN1", false, "Umber Wall"),       new Mission("tan_SCN1", false, "Rogue Chariot"),
            new Mission("heidSCN1", true,  "Trial 2"),          new Mission("plumSCN1", false, "Plum Wine"),
            new Mission("whitSCN1", false, "Rust Heart"),       new Mission("jillSCN1", true,  "Trial 3"),
            new Mission("puceSCN1", false, "Armor Veil"),       new Mission("blonSCN1", false, "Iron Piston"),
            new Mission("bronSCN1", false, "Bronze Anvil"),     new Mission("marySCN1", true,  "Trial 4"),
            new Mission(null,       false, "Retired"),
        },
    };

    #endregion
}
