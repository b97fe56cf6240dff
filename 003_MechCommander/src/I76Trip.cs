/*
 * Keeps the campaign's state between missions in static fields: the current and highest mission,
 * the last result, the vehicle definition Def, the trip's part nodes and the lists the garage
 * shows. Start and Launch hand the saved VCF bytes, nine part healths and a hardpoint-to-health
 * map to I76WorldScene. AfterMission, Route and PostMission take the outcome back, rebuild the
 * part nodes from Def and apply the mission's damage before posting the next shell message.
 * BuildBoxes and GarageInit sort the nodes into car, salvage and garage lists, and
 * ApplyListsToVehDef writes the garage's choices back into Def. Saves are CMP files indexed by
 * savegame.dir, and queued repairs persist in user.rpr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using I76Credits = NitroCredits;

/// <summary>
/// The campaign between missions: mission progress, save bookmarks (files
/// under Application.persistentDataPath/I76/), field salvage, the repair
/// queue and the garage's part lists.
/// </summary>
public static class I76Trip
{
    /// <summary>How a mission ended.</summary>
    public const int Won = 1, Failed = 2, NewTrip = 5, Replay = 7, ToGarage = 8, ExitGame = 10;

    /// <summary>
    /// Route and PostMission branch on this mission number, and AfterMission turns a replay of it
    /// into ToGarage instead of relaunching.
    /// </summary>
    public const int LastMission = 17;

    /// <summary>Where a part node is.</summary>
    public const int InCar = 1, InVan = 2, InRepair = 3, Salvage = 4;

    /// <summary>
    /// Active marks a running campaign: Launch enters the world only while it is set, ExitToGame
    /// does nothing without it, and a Failed route clears it. Load sets BookmarkLoaded; Start and
    /// ResetStatics clear it.
    /// </summary>
    public static bool Active, BookmarkLoaded;

    /// <summary>
    /// The outcome AfterMission last recorded; ExitToGame advances Mission and MissionAtLaunch adds
    /// one only when it equals Won.
    /// </summary>
    public static int ShellEntryResult;

    /// <summary>
    /// MovePart sets SalvageTaken on every successful move; ResetSalvageFlags and ResetStatics
    /// clear both flags.
    /// </summary>
    public static bool SalvageTaken, Tutorial20Shown;
    /// <summary>
    /// Set back to zero by ResetSalvageFlags and ResetStatics.
    /// </summary>
    public static int RepairListScroll;

    /// <summary>
    /// The VCF bytes SaveVcf built for the car; LaunchWorld hands them to the mission and
    /// PostMission loads them back into Def when it returns.
    /// </summary>
    public static byte[] VehscnVcf;

    /// <summary>
    /// The nine part healths WriteVsfFromTrip produced alongside VehscnVcf, handed to the mission
    /// as its starting state.
    /// </summary>
    static int[] vehscnStart;

    /// <summary>
    /// PostMission loads this CMP from the save folder when a mission before the last ends with
    /// ToGarage.
    /// </summary>
    public const string ReconfigFile = "reconfig.spc";
    /// <summary>
    /// Route loads this CMP after a won mission 4 without instant repair, and LoadCmp keeps only
    /// car and van parts when reading a file of this name.
    /// </summary>
    public const string Trip4File = "trip4.spc";

    /// <summary>
    /// Def.SlotCount as FromVehicleDef last copied it; loops over it also stop at 30, the size of
    /// TripSlotBytes and TripSlotNodes.
    /// </summary>
    public static int TripSlotCount;
    /// <summary>
    /// Def.Pool as FromVehicleDef last copied it.
    /// </summary>
    public static int TripPool;

    /// <summary>
    /// The six part lists. CatalogIntoLists fills them with the whole catalog, BuildBoxes replaces
    /// them with the car's sorted parts, ReadRepairs adds user.rpr's nodes and WriteRepairs prunes
    /// them, so what they hold depends on which of these ran last.
    /// </summary>
    public static PtrList ListEngine, ListSusp, ListBrake, ListTires, ListWeapons, ListSpecials;
    /// <summary>
    /// The salvage boxes, created by BuildBoxes and filled by SortIntoBoxes and MovePart; BoxList
    /// numbers them 6 to 11.
    /// </summary>
    public static PtrList SalvEngine, SalvSusp, SalvBrake, SalvTires, SalvWeapons, SalvSpecials;
    /// <summary>
    /// Keeps BuildBoxes from sorting twice until FreeBoxes, ResetSalvageFlags or ResetDataStatics
    /// clears it.
    /// </summary>
    public static bool BoxesBuilt;
    /// <summary>
    /// Nodes queued for repair, in order; WriteRepairs counts how many from the front fit
    /// RepairCapacity, and LoadCmp rebuilds it by matching saved nodes onto trip parts.
    /// </summary>
    public static PtrList RepairQueue;
    /// <summary>
    /// Every node read from user.rpr, or every catalog node CatalogIntoLists made; SaveCmpBytes
    /// writes them after the trip parts.
    /// </summary>
    public static PtrList UserRprNodes;

    /// <summary>The repair budget per mission.</summary>
    public const int RepairCapacity = 32;

    /// <summary>
    /// Offsets into VehscnVsf: nine part healths come first, so weapon ids start at 9, their
    /// healths 30 entries later at 39, and the armor at 70. ReadVehscnVsf also uses 9 as the number
    /// of part healths it copies.
    /// </summary>
    const int VsfWeaponIds = 9;
    const int VsfWeaponHp = 39;
    const int VsfArmor = 70;

    /// <summary>
    /// GarageParts has seven rows (engine, suspension, brake, four tires) and GarageSpecials three;
    /// GarageWeapons is indexed by WeaponRow and GarageDroppers is filled in slot order.
    /// </summary>
    public static PtrList GarageParts, GarageWeapons, GarageDroppers, GarageSpecials;
    /// <summary>
    /// Every weapon-list node, droppers (type 8) in DropperPool and the rest in WeaponPool in
    /// ByWeapon order, including nodes that also sit in a garage row.
    /// </summary>
    public static PtrList WeaponPool, DropperPool;
    /// <summary>
    /// Once set, GarageInit only rechecks the garage rows, and Save writes them into Def before
    /// saving.
    /// </summary>
    public static bool GarageBuilt;
    /// <summary>
    /// The last total UpdateTotalWeight computed.
    /// </summary>
    public static int GarageTotalWeight;

    /// <summary>
    /// Unity calls this at the SubsystemRegistration stage before the first scene loads, so the
    /// static state starts over on each play session even when the script domain is not reloaded.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Active = BookmarkLoaded = false;
        Mission = MaxMission = 1;
        Result = NewTrip;
        ShellEntryResult = RepairListScroll = 0;
        // The readonly collections are cleared in place, as they cannot be replaced.
        FieldSalvage.Clear();
        SalvageTaken = Tutorial20Shown = false;
        VehscnVcf = null;
        vehscnStart = null;
        vehscnWeapons.Clear();
        // Clears Def's bytes, the slot arrays, every list and the garage labels.
        ResetDataStatics();
    }

    public static bool LoadVcf(string file)
    {
        // Reads the named file from the catalog archive into Def; with no archive loaded,
        // Def.LoadVcf receives null.
        return Def.LoadVcf(I76Catalog.Archive?.Read(file));
    }

    /// <summary>Save the current vehicle definition, in both forms, as
    /// VehscnVcf/vehscnStart.</summary>
    public static void SaveVehscn(bool fromGarage)
    {
        // SaveVcf must run first: it refills saveVcfWeaponBytes, which WriteVsfFromTrip reads for
        // empty weapon rows.
        VehscnVcf = SaveVcf();
        // vehscnWeapons is cleared and refilled with hardpoint id to health pairs.
        vehscnStart = WriteVsfFromTrip(fromGarage, vehscnWeapons);
    }

    /// <summary>
    /// A new campaign: mission 1, the starting vehicle, the catalog in the
    /// lists, then straight to the first mission.
    /// </summary>
    public static void Start(ShellMain shell)
    {
        Active = true;
        Mission = MaxMission = 1;
        Result = NewTrip;
        BookmarkLoaded = false;
        // Def gets the starting vehicle before the lists are built, since SaveVehscn looks the
        // car's slot names up in them.
        LoadVcf("vppt01.vcf");
        I76Catalog.Reload();
        // Every catalog record becomes a full-health node, so FirstSlotPart and CollectBySlot find
        // a node for each part the starting car names.
        CatalogIntoLists();
        SaveVehscn(false);
        // Once VehscnVcf and vehscnStart hold the car, the catalog-wide lists are dropped.
        PartListsFree();
        shell.PostMessage(I76Shell.Message(49168), I76Shell.Message(49186));
    }

    /// <summary>
    /// Enter the current mission, after its intro video if it names one.
    /// </summary>
    public static void Launch(ShellMain shell)
    {
        if (Active)
        {
            // Reads the intro name from the mission file; null when it names none.
            var video = Movie(MissionFile, true);
            I76Music.Stop();
            // When Play returns true the video is running and LaunchWorld is not called here; with
            // no video, or when Play returns false, the world starts at once.
            if (video == null || !ShellFullscreenVideo.Play(shell, video, I76Shell.Message(49393), I76Shell.Message(49168)))
            {
                LaunchWorld();
            }
        }
        else
        {
            // Without a started campaign there is no vehicle to hand over, so a message is posted
            // instead of entering a mission.
            Debug.Log("I76Trip: would launch the mission; there is no game yet");
            shell.PostMessage(I76Shell.Message(49166), I76Shell.Message(49168));
        }
    }

    public static void ExitToGame()
    {
        if (!Active) { return; }
        // The trip's parts, the user.rpr nodes and the field salvage are dropped whatever the
        // outcome.
        FreeTripParts();
        FreeUserRprNodes();
        FieldSalvage.Clear();
        // Only a win moves the campaign on: Mission 5 won gives Mission 6, Result NewTrip and
        // MaxMission at least 6.
        if (ShellEntryResult != Won) { return; }
        Mission++;
        Result = NewTrip;
        MaxMission = Math.Max(MaxMission, Mission);
    }

    /// <summary>
    /// The mission to be played next: with Mission 5 and a recorded win, 6; when inactive or not
    /// won, Mission itself.
    /// </summary>
    public static int MissionAtLaunch => !Active || ShellEntryResult != Won ? Mission : Mission + 1;

    /// <summary>
    /// Mission 3 gives t03.msn, Mission 12 gives t12.msn.
    /// </summary>
    static string MissionFile => $"t{Mission:00}.msn";

    public static void LaunchWorld()
    {
        // A new dictionary holds the entries, so the world scene's map is unaffected when
        // SaveVehscn clears and refills vehscnWeapons.
        var weapons = new Dictionary<int, int>(vehscnWeapons);
        // Hands over VehscnVcf under the name vehscn.vcf, the part healths in vehscnStart and the
        // weapon healths by hardpoint id.
        I76WorldScene.Launch(2, MissionFile, VehscnVcf, "vehscn.vcf", null, vehscnStart, weapons);
    }

    /// <summary>The mission's intro or outro video, without its extension;
    /// null when it names none.</summary>
    static string Movie(string mission, bool intro)
    {
        if (string.IsNullOrEmpty(mission)) { return null; }
        // ReadMovies may give null; the null-conditional reads below then yield null too.
        var movies = I76Mission.ReadMovies(I76Files.Mission(mission));
        string movie = intro ? movies?.IntroMovie : movies?.OutroMovie;
        // Drops directory and extension, so movies/intro.avi gives intro; an empty name counts as
        // none.
        return string.IsNullOrEmpty(movie) ? null : Path.GetFileNameWithoutExtension(movie);
    }

    /// <summary>
    /// Back from a mission: a quit ends the game, a replay relaunches it
    /// (the last mission's goes to the garage instead), a win reads the
    /// mission's salvage list and plays its outro, then Route.
    /// </summary>
    public static void AfterMission(ShellMain shell, int outcome, string mission)
    {
        if (outcome == ExitGame)
        {
            // A quit posts Quit as both messages and records no outcome.
            shell.PostMessage(ShellMessage.Quit, ShellMessage.Quit);
            return;
        }
        if (outcome == Replay)
        {
            // A replay relaunches the same Mission, intro included; on the last mission it is
            // handled as ToGarage below.
            if (Mission != LastMission) { Launch(shell); return; }
            outcome = ToGarage;
        }
        // Only a won mission files its salvage list, and mission files starting with t04 in any
        // case are skipped; SalvageAdd then filters each part against the next mission.
        if (outcome == Won && mission != null && !mission.StartsWith("t04", StringComparison.OrdinalIgnoreCase))
        {
            LoadMissionSalvageList(mission);
        }
        // Recorded before the outro so ExitToGame and MissionAtLaunch see the outcome even while
        // the video plays.
        ShellEntryResult = outcome;
        string movie = outcome == Won ? Movie(mission, false) : null;
        // When the outro starts, Route is not called here.
        if (movie != null && ShellFullscreenVideo.Play(shell, movie, I76Shell.Message(49394), I76Shell.Message(49394)))
        { return; }
        Route(shell, outcome);
    }

    public static void Route(ShellMain shell, int result)
    {
        switch (result)
        {
            // A new trip routes straight out without touching Result.
            case NewTrip:
                shell.PostMessage(I76Shell.Message(49166), I76Shell.Message(49166));
                return;
            // A failed mission ends the campaign: with Active false, Launch no longer enters the
            // world and ExitToGame does nothing.
            case Failed:
                Result = Failed;
                Active = false;
                shell.PostMessage(I76Shell.Message(49166), I76Shell.Message(49166));
                return;
            case Won:
                // Winning the last mission stores Won and routes away without PostMission, so no
                // parts are rebuilt.
                if (Mission == LastMission) { Result = Won; shell.PostMessage(I76Shell.Message(49160), I76Shell.Message(49182)); return; }
                // Mission is not advanced yet, so this is a win on mission 4 with the
                // instant-repair bit (2) of PlayOptions clear; the repair file, user.rpr nodes and
                // boxes are cleared and trip4.spc replaces the parts.
                if (Mission == 4 && (I76Settings.PlayOptions & 2) == 0)
                {
                    Result = Won; DeleteRepairs(); FreeUserRprNodes(); ResetSalvageFlags();
                    if (!LoadCmp(Path.Combine(Folder, Trip4File)))
                    {
                        // Without trip4.spc the campaign cannot go on; the dialog's callback
                        // quits.
                        ShellDialog.ShowMessage("You must play trip 3 before trip 4", _ => shell.PostMessage(ShellMessage.Quit, ShellMessage.Quit));
                        return;
                    }
                    shell.PostMessage(I76Shell.Message(49175), I76Shell.Message(49182));
                    return;
                }
                // Other wins clear the salvage state and continue in PostMission; outcomes such as
                // ToGarage reach PostMission without this reset.
                ResetSalvageFlags();
                break;
        }
        PostMission(shell, result);
    }

    public static void PostMission(ShellMain shell, int result)
    {
        // Result is stored first; mission below is the one the car is prepared for, so Mission 12
        // won gives 13 and failed gives 12.
        Result = result;
        int mission = Mission + (Result == Won ? 1 : 0);
        // ToGarage short of the last mission swaps in the reconfig.spc parts instead of rebuilding
        // from VehscnVcf; the message posted depends on whether that file loaded.
        if (Result == ToGarage && Mission != LastMission)
        {
            DeleteRepairs();
            FreeUserRprNodes();
            ResetSalvageFlags();
            bool loaded = LoadCmp(Path.Combine(Folder, ReconfigFile));
            shell.PostMessage(I76Shell.Message(loaded ? 49175 : 49166), I76Shell.Message(49182));
            return;
        }
        // Every branch below rebuilds the parts from VehscnVcf, so the old nodes and catalog state
        // are discarded first.
        TripParts.Clear();
        I76Catalog.Reload();
        Def.Flag38 = 0;
        int outcome;
        // For the last mission the slot nodes keep the zero health FromVehicleDef gives them.
        if (mission == LastMission) { Def.LoadVcf(VehscnVcf); FromVehicleDef(); outcome = 49165; }
        else if ((I76Settings.PlayOptions & 2) != 0)
        { // Instant repair
            Def.LoadVcf(VehscnVcf);
            FromVehicleDef();
            // With instant repair every rebuilt node is set to its record's MaxHealth.
            foreach (var node in TripParts) node.Health = node.Record.MaxHealth;
            outcome = 49173;
        }
        else if (mission == 13)
        {
            // Mission 13 gets the rebuilt car without salvage or mission damage.
            Def.LoadVcf(VehscnVcf);
            FromVehicleDef();
            outcome = 49173;
        }
        else
        {
            // Salvage nodes first, then the mission's healths into VehscnVsf, then the slot nodes,
            // then the damage. ApplyVsfPartDamage must follow both FromVehicleDef, which creates
            // the nodes it writes to, and ReadVehscnVsf, which supplies the values.
            Def.LoadVcf(VehscnVcf);
            // Each FieldSalvage entry becomes a Salvage node; health -1 with Random 1 has
            // AddPartNode draw a random health.
            foreach (var entry in FieldSalvage) { AddPartNode(Salvage, entry.File, entry.Health, entry.Random); }
            ReadVehscnVsf(I76WorldHandoff.PartHealth, I76WorldHandoff.WeaponHealth);
            FromVehicleDef();
            ApplyVsfPartDamage();
            outcome = 49175;
        }
        Debug.Log($"I76Trip: mission {Mission} {(Result == Won ? "won" : "failed")}; to 0x{outcome:x}");
        shell.PostMessage(I76Shell.Message(outcome), I76Shell.Message(49182));
    }

    public static void TripCredits(ShellMain shell)
    {
        // An open options screen is closed before the credits show.
        I76Options.Open?.Close(false);
        new I76Credits(shell, true).Show();
    }

    public static void CreditsEnded(ShellMain shell)
    {
        // The end of the credits deletes user.rpr, dropping any saved repair queue.
        DeleteRepairs();
        shell.PostMessage(I76Shell.Message(49166), I76Shell.Message(49160));
    }

    /// <summary>
    /// Mission after a win, else Mission; unlike MissionAtLaunch this reads Result and ignores
    /// Active.
    /// </summary>
    public static int NextMission => Result == Won ? Mission + 1 : Mission;

    /// <summary>savegame.dir holds one Int32 count, then per entry 60 bytes:
    /// an Int32 mission, the description (32 bytes), the file name (16
    /// bytes) and the Int32 result and options.</summary>
    static string DirectoryPath => Path.Combine(Folder, "savegame.dir");

    /// <summary>
    /// Listable saves, in directory order - savegame.dir's entries whose
    /// CMP is still there.
    /// </summary>
    public static List<Bookmark> Bookmarks()
    {
        var list = new List<Bookmark>();
        try
        {
            // No directory file means no saves, not an error.
            if (!File.Exists(DirectoryPath)) { return list; }
            byte[] data = File.ReadAllBytes(DirectoryPath);
            // A file shorter than four bytes counts as zero entries.
            int count = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
            // Stops at the stated count or at the first entry that would run past the data; 124
            // bytes hold exactly two 60-byte entries, so a truncated file yields the entries that
            // fit.
            for (int i = 0; i < count && 4 + (i + 1) * 60 <= data.Length; i++)
            {
                int at = 4 + i * 60;
                var entry = new Bookmark
                {
                    Mission = BitConverter.ToInt32(data, at),
                    Description = I76Catalog.Text(data, at + 4, 32),
                    File = I76Catalog.Text(data, at + 36, 16),
                    Result = BitConverter.ToInt32(data, at + 52),
                    Options = BitConverter.ToInt32(data, at + 56),
                };
                // Entries whose CMP is gone are left out; since Save rewrites the directory from
                // this list, they disappear at the next save.
                if (File.Exists(CmpPath(entry))) { list.Add(entry); }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"I76Trip: {DirectoryPath} could not be read: {e.Message}");
        }
        return list;
    }

    /// <summary>
    /// A bookmark with File save003 maps to save003.cmp in the save folder.
    /// </summary>
    static string CmpPath(Bookmark entry) => Path.Combine(Folder, entry.File + ".cmp");

    /// <summary>
    /// savegame.dir rewritten from a list.
    /// </summary>
    static void WriteDirectory(List<Bookmark> list)
    {
        // The layout Bookmarks reads: a count, then 60 bytes per entry; the new array is zeroed,
        // so text fields are zero-padded.
        var data = new byte[4 + list.Count * 60];
        BitConverter.GetBytes(list.Count).CopyTo(data, 0);
        for (int i = 0; i < list.Count; i++)
        {
            int at = 4 + i * 60;
            BitConverter.GetBytes(list[i].Mission).CopyTo(data, at);
            // Put keeps each field's last byte zero, so at most 31 description and 15 file-name
            // characters are stored.
            Put(data, at + 4, list[i].Description, 32);
            Put(data, at + 36, list[i].File, 16);
            BitConverter.GetBytes(list[i].Result).CopyTo(data, at + 52);
            BitConverter.GetBytes(list[i].Options).CopyTo(data, at + 56);
        }
        // Write logs and returns false on failure; that result is not used here.
        Write(DirectoryPath, data);
    }

    /// <summary>
    /// Save the game: over the given bookmark's own file, or as a new
    /// saveNNN after the highest number in use.
    /// </summary>
    public static void Save(string description, Bookmark overwrite)
    {
        // The garage's row choices go into Def first so the CMP holds them.
        if (GarageBuilt) { ApplyListsToVehDef(); }
        var list = Bookmarks();
        // An overwrite is matched by file name; if its entry is no longer listed, for example
        // because its CMP was deleted, a new save is made instead.
        var entry = overwrite == null ? null : list.Find(b => b.File == overwrite.File);
        if (entry == null)
        {
            int number = 0;
            // The new number is one above the highest in use: save001 and save004 give save005, an
            // empty list gives save001. Names without a number after save count as 0.
            foreach (var b in list) { number = Math.Max(number, b.Number); }
            entry = new Bookmark { File = $"save{number + 1:000}" };
            list.Add(entry);
        }
        entry.Mission = Mission;
        entry.Result = Result;
        // Only the instant-repair bit of PlayOptions is stored.
        entry.Options = I76Settings.PlayOptions & 2;
        entry.Description = description;
        // The CMP is written before the directory that points at it.
        SaveCmp(CmpPath(entry));
        WriteDirectory(list);
    }

    /// <summary>
    /// Pick the campaign up from a bookmark, then go to the statistics, the
    /// garage or the post-mission path.
    /// </summary>
    public static void Load(ShellMain shell, Bookmark entry)
    {
        // Repair file, user.rpr nodes and box state are cleared before the CMP replaces the parts;
        // LoadCmp's result is not checked.
        DeleteRepairs();
        FreeUserRprNodes();
        ResetSalvageFlags();
        LoadCmp(CmpPath(entry));
        Active = true;
        BookmarkLoaded = true;
        Mission = entry.Mission;
        Result = entry.Result;
        int to;
        // Mission 16 won means the next mission is LastMission, so this takes the same message
        // PostMission posts for that case.
        if (Mission == 16 && Result == Won) { to = 49165; }
        else if ((entry.Options & 2) == 0)
        {
            // A save made without instant repair turns it off in the settings; mission 12 goes to
            // the message PostMission uses on its undamaged paths, others to the one it uses after
            // applying damage.
            I76Settings.PlayOptions &= ~2;
            to = Mission == 12 ? 49173 : 49175;
        }
        else
        {
            // Instant repair
            I76Catalog.Reload();
            // The same steps as Start after its VCF load: the catalog-wide lists yield VehscnVcf
            // and vehscnStart, so the car's parts are captured at full health, and are then freed.
            CatalogIntoLists();
            SaveVehscn(false);
            PartListsFree();
            I76Settings.PlayOptions |= 2;
            to = 49173;
        }
        shell.PostMessage(I76Shell.Message(to), I76Shell.Message(49181));
    }

    public static void SaveState(string file)
    {
        // Route and PostMission later read Trip4File and ReconfigFile back from this same folder.
        SaveCmp(Path.Combine(Folder, file));
    }

    static bool Write(string path, byte[] data)
    {
        try
        {
            // Creates the save folder on first use; an I/O or access error is logged and reported
            // as false.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"I76Trip: {path} could not be written: {e.Message}");
            return false;
        }
    }

    /// <summary>ASCII text into a fixed field, leaving its last byte zero.</summary>
    static void Put(byte[] data, int at, string text, int length)
    {
        // Null writes nothing; characters outside ASCII become '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
        // At most length - 1 bytes are copied, so 40 characters in a 32-byte field keep 31; the
        // field must already be zero for the terminator to hold.
        Array.Copy(bytes, 0, data, at, Math.Min(bytes.Length, length - 1));
    }

    /// <summary>The mission file's kind by its first letter: m 1, t 2, s 3,
    /// else 0.</summary>
    public static int MissionType(string mission)
    {
        if (string.IsNullOrEmpty(mission)) { return 0; }
        // t04.msn gives 2 and S01.msn gives 3, since the letter is lower-cased first.
        switch (char.ToLowerInvariant(mission[0]))
        {
            case 'm': return 1;
            case 't': return 2;
            case 's': return 3;
            default: return 0;
        }
    }

    /// <summary>
    /// Note one piece of field salvage: its kind from the extension or name
    /// prefix, filtered to what the next mission allows, filed after the
    /// last entry of the same kind. False for an unknown kind, or when
    /// instant repair is on.
    /// </summary>
    public static bool SalvageAdd(string name, int hp, int rand)
    {
        // Instant repair keeps no salvage; false tells the caller nothing was noted.
        if ((I76Settings.PlayOptions & 2) != 0 || name == null) { return false; }
        string extension = Path.GetExtension(name);
        string stem = Path.GetFileNameWithoutExtension(name);
        int kind;
        if (string.Equals(extension, ".wdf", StringComparison.OrdinalIgnoreCase)) { kind = 0; }
        else if (string.Equals(extension, ".gdf", StringComparison.OrdinalIgnoreCase)) { kind = 1; }
        else
        {
            // Any other extension is rejected; names without one are classed by their first three
            // letters.
            if (extension != "")
            {
                Debug.LogWarning($"I76Trip: Unknown Salvage type {extension} found");
                return false;
            }
            if (Prefix(stem, "eng")) { kind = 2; }
            else if (Prefix(stem, "sus")) { kind = 3; }
            else if (Prefix(stem, "bra")) { kind = 4; }
            else if (Prefix(stem, "spc")) { kind = 5; }
            else
            {
                Debug.LogWarning($"I76Trip: Unknown Salvage type {stem} found");
                return false;
            }
        }
        if (kind == 0)
        {
            // Weapon names get wauto_0 in place of their first seven characters, so the letter at
            // index 7 meets SalvageTable's weapon rows: xxxxxxxb.wdf becomes wauto_0b.wdf. Names
            // shorter than seven become the same-length start of wauto_0.
            name = name.Length >= 7 ? "wauto_0" + name.Substring(7) : "wauto_0".Substring(0, name.Length);
        }
        // MissionFile always starts with t, so the trip levels of SalvageTable apply, checked
        // against the next mission. A name the table does not match is dropped, yet true is still
        // returned.
        if (!SalvageFilter(ref name, kind, Mission + 1, MissionType(MissionFile))) { return true; }
        // Stored lower-case; hp -1 with Random 1 means AddPartNode draws the health later.
        var entry = new SalvageEntry { File = name.ToLowerInvariant(), Health = hp, Random = rand, Kind = kind };
        // Filed after the last entry of the same kind, so entries stay grouped by kind in the
        // order each kind first appeared.
        int last = FieldSalvage.FindLastIndex(e => e.Kind == kind);
        if (last < 0) { FieldSalvage.Add(entry); }
        else { FieldSalvage.Insert(last + 1, entry); }
        return true;
    }

    /// <summary>
    /// Compares the first three characters ignoring case; strings shorter than three never match.
    /// </summary>
    static bool Prefix(string s, string prefix)
        => s.Length >= 3 && string.Compare(s, 0, prefix, 0, 3, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Match a salvage name against its kind's table and step it down its
    /// group to the best part the mission allows.
    /// </summary>
    static bool SalvageFilter(ref string name, int kind, int mission, int missionType)
    {
        // at is where the part code starts inside name; rows is the kind's table, a run of groups
        // each starting at a row whose First is 1.
        var (at, rows) = SalvageTable[kind];
        int found = 0;
        int i = 0;
        // Walks the rows until one's part matches name at at.
        while (i < rows.Length)
        {
            // A match on the previous pass ends the search.
            if (found != 0) { return true; }
            string part = rows[i].Part;
            int j = i;
            // Prefix match: part.Length characters of name from at, ignoring case.
            if (name.Length >= at && string.Compare(name, at, part, 0, part.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // From the matched row back towards its group's start, the first row whose level
                // for this mission type is at most mission is taken; the loop stops before testing
                // the group's first row.
                for (; j >= 0 && rows[j].First != 1; j--)
                {
                    if (missionType == 2 && rows[j].TLevel <= mission) { found = 1; break; }
                    if (missionType == 3 && rows[j].SLevel <= mission) { found = 1; break; }
                }
                // With no allowed row the group's first row is the fallback: engine code 03 (trip
                // level 9) for next mission 3 fails at 03 and at 02 (level 5), so 01 is used; for
                // mission 6, 02 would be taken. Types other than 2 and 3 always fall back.
                if (found == 0) { found = j >= 0 ? rows[j].First : 0; }
                // The code in name is replaced only when a lower row was chosen; at 0 means the
                // whole name is the code, as in the gadget rows.
                if (found != 0 && i != j && j >= 0)
                {
                    string replacement = rows[j].Part;
                    if (at == 0) { name = replacement; }
                    else
                    {
                        // Splices the replacement in at at, keeping the characters after at plus
                        // the replacement's length: eng03x with at 3 becomes eng02x.
                        name = name.Substring(0, at) + replacement + (name.Length > at + replacement.Length ? name.Substring(at + replacement.Length) : "");
                    }
                }
            }
            // With no match j equals i, so this moves to the next row; after a match the next pass
            // returns at its top.
            i = j + 1;
        }
        // Reached with a match only when the matched row ended the table; otherwise false means no
        // row matched.
        return found != 0;
    }

    /// <summary>The mission's .fsi salvage list, one part per line, # for
    /// comments.</summary>
    public static void LoadMissionSalvageList(string mission)
    {
        // Instant repair keeps no salvage.
        if ((I76Settings.PlayOptions & 2) != 0) { return; }
        // Mission t05.msn reads t05.fsi from the catalog archive; no archive or no such file means
        // no salvage.
        byte[] data = I76Catalog.Archive?.Read(Path.GetFileNameWithoutExtension(mission) + ".fsi");
        if (data == null) { return; }
        string text = Encoding.ASCII.GetString(data);
        int at = 0;
        while (I76Notepad.ReadLine(text, ref at, out string line))
        {
            // Lines starting with # are comments; the rest is cut at the first space, tab,
            // vertical tab or form feed, so trailing text is ignored.
            if (line.StartsWith("#")) { continue; }
            int space = line.IndexOfAny(new[] { ' ', '\t', '\v', '\f' });
            if (space >= 0) { line = line.Substring(0, space); }
            // Health -1 with Random 1 makes AddPartNode draw a random health; an empty line
            // arrives as an empty name and is rejected with a warning.
            SalvageAdd(line, -1, 1);
        }
    }

    /// <summary>
    /// Placeholder nodes named Empty, with code and file null and zero max health. IsEmptyCi, which
    /// ignores case, matches them; the ordinal EMPTY tests do not.
    /// </summary>
    static Node StaticEmpty(int type)
        => new Node { Record = new I76Catalog.Record { Name = "Empty", Code = "null", File = "null", Type = type, MaxHealth = 0 } };

    static void ResetDataStatics()
    {
        // Everything taken from a vehicle or campaign returns to its zero state; the readonly
        // arrays are cleared in place.
        Array.Clear(Def.Bytes, 0, Def.Bytes.Length);
        TripParts.Clear();
        Array.Clear(TripSlotBytes, 0, TripSlotBytes.Length);
        Array.Clear(TripSlotNodes, 0, TripSlotNodes.Length);
        TripSlotCount = 0;
        Array.Clear(TripArmor, 0, TripArmor.Length);
        TripPool = 0;
        ListSpecials = ListWeapons = ListTires = ListBrake = ListSusp = ListEngine = null;
        SalvSpecials = SalvWeapons = SalvTires = SalvBrake = SalvSusp = SalvEngine = null;
        BoxesBuilt = false;
        Array.Clear(SalvageScroll, 0, SalvageScroll.Length);
        UserRprNodes = null;
        RepairQueue = null;
        Array.Clear(VehscnVsf, 0, VehscnVsf.Length);
        DropperPool = WeaponPool = GarageSpecials = GarageDroppers = GarageWeapons = GarageParts = null;
        GarageBuilt = false;
        WeaponLabels.Clear();
        DropperLabels.Clear();
        WeaponMountIds.Clear();
        GarageTotalWeight = 0;
    }

    /// <summary>
    /// All save data lives in an I76 folder under Unity's persistent data path.
    /// </summary>
    static string Folder => Path.Combine(Application.persistentDataPath, "I76");

    /// <summary>
    /// Holds the repair queue and the part lists between garage visits; WriteRepairs and
    /// ReadRepairs share its layout.
    /// </summary>
    static string UserRprPath => Path.Combine(Folder, "user.rpr");

    /// <summary>
    /// A repair's cost multiplier by which third of its life its health is
    /// in: under a third 3, under two-thirds 2, else 1.
    /// </summary>
    public static int RepairTier(Node node)
    {
        // MaxHealth 90 gives a third of 30: health 20 is tier 3, health 30 or 45 tier 2, 60 and
        // above tier 1. With MaxHealth 0 every non-negative health is tier 1.
        double third = node.Record.MaxHealth * (1.0 / 3);
        return node.Health < third ? 3 : (node.Health < third * 2 ? 2 : 1);
    }

    public static int RepairCost(Node node)
    {
        // Types outside RepairCostByType cost nothing; type 2 has unit 4, so at tier 3 it costs
        // 12.
        int type = node.Record.Type;
        int unit = type >= 0 && type < RepairCostByType.Length ? RepairCostByType[type] : 0;
        return unit * RepairTier(node);
    }

    public static void FreeTripParts() => TripParts.Clear();

    /// <summary>
    /// Ordinal match on EMPTY; the Empty placeholders are not matched.
    /// </summary>
    static bool IsEmptyName(Node node) => node.Record != null && node.Record.Name == "EMPTY";

    /// <summary>
    /// The trip's part nodes rebuilt from the vehicle definition: each slot
    /// gets a node for the catalog record whose name matches in its first
    /// 15 characters; armor and pool are copied too.
    /// </summary>
    public static void FromVehicleDef()
    {
        // Def's slot bytes, armor and pool are copied, then one node per slot is appended;
        // TripParts is not cleared here, so callers clear it first.
        TripSlotCount = Def.SlotCount;
        int count = Math.Min(Math.Max(TripSlotCount, 0), 30);
        // Up to 30 slots of 32 bytes; SlotType reads the first Int32 of each.
        for (int i = 0; i < count; i++) { Def.CopySlot(i, TripSlotBytes, i * 32); }
        for (int i = 0; i < 8; i++) { TripArmor[i] = Def.Defense(i); }
        TripPool = Def.Pool;
        var catalog = I76Catalog.Records;
        for (int slot = 0; slot < TripSlotCount && slot < 30; slot++)
        {
            string name = Def.SlotName(slot);
            var record = I76Catalog.PastEnd;
            // The first catalog record whose name matches in its first 15 characters is taken;
            // with none, I76Catalog.PastEnd stands in.
            foreach (var candidate in catalog) { if (Strncmp15(name, candidate.Name)) { record = candidate; break; } }
            // Health starts at zero; ApplyVsfPartDamage or PostMission's instant repair set it
            // afterwards.
            var node = new Node { Record = record, Health = 0, Status = InCar, SlotType = SlotType(slot) };
            TripParts.Add(node);
            TripSlotNodes[slot] = node;
        }
    }

    /// <summary>
    /// Up to 15 characters compared ordinally; shorter names must match to their end, and null
    /// counts as empty.
    /// </summary>
    static bool Strncmp15(string a, string b)
        => string.CompareOrdinal(a ?? "", 0, b ?? "", 0, 15) == 0;

    public static int SlotType(int slot)
    {
        if (slot < 0 || slot >= 30) { return 0; }
        // The first Int32 of the slot's 32 bytes in TripSlotBytes; slots outside 0-29 give 0.
        return BitConverter.ToInt32(TripSlotBytes, slot * 32);
    }

    /// <summary>
    /// Add a part node for the catalog record whose file matches. Salvage
    /// nodes take the given health, or a random one (25/40/20/15 percent
    /// for full, three quarters, a quarter, half), else full; nodes of
    /// kind InVan are full.
    /// </summary>
    public static Node AddPartNode(int kind, string name, int hp, int rand)
    {
        var node = new Node();
        // The node joins TripParts before the search, so an unmatched name still yields a node,
        // with a null record.
        TripParts.Add(node);
        foreach (var candidate in I76Catalog.Records)
        {
            // File names are compared exactly, case included; FieldSalvage names are already
            // lower-case.
            if (candidate.File != name) { continue; }
            node.Record = candidate;
            if (kind == Salvage)
            {
                // An explicit health wins; hp -1 with rand 1 draws one, any other rand gives full
                // health.
                if (hp != -1) { node.Health = hp; }
                else if (rand == 1)
                {
                    // percent is 0-99: 0-4 give full health, 5-29 three quarters, 30-49 a quarter,
                    // 50-99 half, in integer division, so MaxHealth 90 with percent 10 gives 67.
                    int percent = UnityEngine.Random.Range(0, 32768) % 100;
                    int cap = candidate.MaxHealth;
                    node.Health = percent < 5 ? cap
                        : percent < 30 ? cap * 3 / 4
                        : percent < 50 ? cap / 4
                        : cap / 2;
                }
                else { node.Health = candidate.MaxHealth; }
            }
            else if (kind == InVan) { node.Health = candidate.MaxHealth; }
            break;
        }
        // Kinds other than Salvage and InVan leave Status and Health at zero.
        if (kind == Salvage) { node.Status = Salvage; }
        else if (kind == InVan) { node.Status = InVan; }
        if (node.Record == null) { Debug.LogWarning($"I76Trip: salvage {name} isn't in the parts catalog (a NULL record in the original)"); }
        return node;
    }

    /// <summary>
    /// The mission's damage onto the slot nodes: armor, engine, brake,
    /// suspension, the tires in slot order, then the weapons by hardpoint.
    /// </summary>
    public static void ApplyVsfPartDamage()
    {
        // Armor comes from entries 70-77; part healths 0, 1 and 2 go to the first engine (type 2),
        // brake (4) and suspension (3) slots.
        for (int side = 0; side < 8; side++) { TripArmor[side] = VehscnVsf[VsfArmor + side]; }
        int count = TripSlotCount;
        SetSlotHealth(FindSlot(2, 0, count), VehscnVsf[0]);
        SetSlotHealth(FindSlot(4, 0, count), VehscnVsf[1]);
        SetSlotHealth(FindSlot(3, 0, count), VehscnVsf[2]);
        // The first two tire slots take entries 3 and 4.
        int tireFL = FindSlot(5, 0, count); SetSlotHealth(tireFL, VehscnVsf[3]);
        int tireRL = FindSlot(5, tireFL + 1, count); SetSlotHealth(tireRL, VehscnVsf[4]);
        // The third, fourth and fifth tire slots are located; FindSlot returns count for a missing
        // one, which SetSlotHealth ignores.
        int tireF2 = FindSlot(5, tireRL + 1, count), roof2 = FindSlot(5, tireF2 + 1, count);
        int roof = FindSlot(5, roof2 + 1, count);
        // With a fifth tire slot, tires three to six take entries 5 to 8; otherwise tires three
        // and four take 7 and 8, the entries WriteVsfFromTrip fills for a four-tire car.
        if (roof < count)
        {
            SetSlotHealth(tireF2, VehscnVsf[5]); SetSlotHealth(roof2, VehscnVsf[6]);
            SetSlotHealth(roof, VehscnVsf[7]); SetSlotHealth(FindSlot(5, roof + 1, count), VehscnVsf[8]);
        }
        else { SetSlotHealth(tireF2, VehscnVsf[7]); SetSlotHealth(roof2, VehscnVsf[8]); }
        int slot = 0;
        // Skips to the first slot typed 6 to 11.
        for (; slot < count && (SlotType(slot) <= 5 || SlotType(slot) >= 12); slot++) { }
        if (slot >= count) { return; }
        // A weapon slot's health is the entry whose weapon id in 9-38 equals the slot's hardpoint
        // id.
        SetSlotHealth(slot, VehscnVsf[VsfWeaponHp + WeaponIndex(Def.HardpointId(slot), count)]);
        for (int i = slot + 1; i < count; i++)
        {
            int type = SlotType(i);
            // Stops at the first later slot whose type is outside 7-11; a hardpoint id with no
            // matching weapon id leaves that slot alone.
            if (type < 7 || type > 11) { return; }
            int actual = WeaponIndex(Def.HardpointId(i), count);
            if (actual < count) { SetSlotHealth(i, VehscnVsf[VsfWeaponHp + actual]); }
        }
    }

    /// <summary>
    /// Returns count when no slot of the type lies from start on.
    /// </summary>
    static int FindSlot(int type, int start, int count)
    {
        int i = start;
        for (; i < count && SlotType(i) != type; i++) { }
        return i;
    }

    static void SetSlotHealth(int slot, int health)
    {
        // Out-of-range slots and slots without a node are ignored, so FindSlot's count for a
        // missing slot changes nothing.
        if (slot >= 0 && slot < TripSlotCount && slot < 30 && TripSlotNodes[slot] != null)
        { TripSlotNodes[slot].Health = health; }
    }

    /// <summary>The weapon id row's index for a hardpoint, the count's end
    /// otherwise.</summary>
    static int WeaponIndex(int id, int count)
    {
        int i = 0;
        // Linear search of the weapon ids; with count 12 and the id in none of the first 12
        // entries, 12 comes back, which ApplyVsfPartDamage's actual < count test rejects.
        for (; i < count && i < 30 && VehscnVsf[VsfWeaponIds + i] != id; i++) { }
        return Math.Min(i, 30);
    }

    /// <summary>
    /// The mission's part and weapon healths into VehscnVsf.
    /// </summary>
    public static void ReadVehscnVsf(int[] parts, IEnumerable<KeyValuePair<int, int>> weapons)
    {
        if (parts != null)
        {
            // Up to nine part healths are copied; a shorter array leaves the rest as they were.
            for (int n = 0; n < VsfWeaponIds && n < parts.Length; n++) { VehscnVsf[n] = parts[n]; }
        }
        int total = 0;
        if (weapons != null)
        {
            // Pairs go in the order the enumeration gives, at most 30; entries past the last pair
            // keep their earlier values.
            foreach (var kv in weapons)
            {
                if (total >= 30) { break; }
                VehscnVsf[VsfWeaponIds + total] = kv.Key;
                VehscnVsf[VsfWeaponHp + total] = kv.Value;
                total++;
            }
        }
        // Entry 69 keeps its top byte and gets 1 in each of its three low bytes.
        VehscnVsf[69] = (VehscnVsf[69] & unchecked((int)0xff000000)) | 0x00010101;
    }

    static void MakeListsIfNone()
    {
        // Only missing lists are created, so existing contents survive; the capacities are
        // starting sizes, as PtrList grows.
        ListEngine ??= new PtrList(16);
        ListSusp ??= new PtrList(16);
        ListBrake ??= new PtrList(16);
        ListTires ??= new PtrList(100);
        ListWeapons ??= new PtrList(64);
        ListSpecials ??= new PtrList(32);
    }

    /// <summary>The part list a part type is filed in.</summary>
    static PtrList ListOfType(int type) => type switch
    {
        11 or 10 or 9 or 8 or 7 or 6 => ListWeapons,
        1 or 4 => ListBrake,
        2 => ListEngine,
        3 => ListSusp,
        5 => ListTires,
        12 or 13 => ListSpecials,
        _ => null,
    };

    /// <summary>
    /// Every catalog record but EMPTY as a full-health node in its list.
    /// </summary>
    public static void CatalogIntoLists()
    {
        // UserRprNodes is created when missing, and every node made here joins it too.
        if (UserRprNodes == null) { UserRprNodes = new PtrList(256); }
        MakeListsIfNone();
        foreach (var record in I76Catalog.Records)
        {
            // Records named EMPTY, and records whose type has no list, get no node.
            if (record.Name == "EMPTY") { continue; }
            var list = ListOfType(record.Type);
            if (list != null)
            {
                // Full-health InCar nodes, appended in catalog order.
                var node = new Node { Status = InCar, Record = record, Health = record.MaxHealth };
                UserRprNodes.Insert(node);
                list.Insert(node);
            }
        }
    }

    public static void PartListsFree()
    {
        // Drops the six lists and UserRprNodes; the salvage boxes and BoxesBuilt are left as they
        // are.
        ListSpecials = ListWeapons = ListTires = null;
        ListBrake = ListSusp = ListEngine = null;
        UserRprNodes = null;
    }

    public static void FreeUserRprNodes() => UserRprNodes = null;

    public static void FreeBoxes()
    {
        // Unlike PartListsFree this also drops the salvage boxes and clears BoxesBuilt, so the
        // next BuildBoxes sorts again.
        ListSpecials = ListWeapons = ListTires = ListBrake = ListSusp = ListEngine = null;
        SalvSpecials = SalvWeapons = SalvTires = SalvBrake = SalvSusp = SalvEngine = null;
        BoxesBuilt = false;
    }

    /// <summary>
    /// Between missions: salvage flags and scrolls cleared, lists, boxes,
    /// repair queue and garage freed, the empty nodes' healths zeroed.
    /// </summary>
    public static void ResetSalvageFlags()
    {
        SalvageTaken = Tutorial20Shown = false;
        Array.Clear(SalvageScroll, 0, SalvageScroll.Length);
        ListSpecials = ListWeapons = ListTires = ListBrake = ListSusp = ListEngine = null;
        SalvSpecials = SalvWeapons = SalvTires = SalvBrake = SalvSusp = SalvEngine = null;
        BoxesBuilt = false;
        RepairQueue = null;
        DropperPool = WeaponPool = GarageSpecials = GarageDroppers = GarageWeapons = GarageParts = null;
        GarageBuilt = false;
        RepairListScroll = 0;
        // The shared placeholders can sit in several lists and rows at once, so their healths are
        // reset here.
        EmptyEngine.Health = EmptyNode.Health = EmptyBrake.Health = EmptySusp.Health = EmptyTire.Health = 0;
    }

    /// <summary>
    /// Insert order for salvage: by level, then the more damaged first.
    /// </summary>
    static bool BySalvage(Node existing, Node added)
    {
        // PtrList.Insert places the new node before the first existing one this accepts. Higher
        // code numbers (read by Atoi from the fourth character) come first; at the same level a
        // node goes before the first whose health is not above its own, so healths 80 and 30 with
        // 50 added give 80, 50, 30.
        if (Atoi(added.Record.Code, 3) < Atoi(existing.Record.Code, 3)) { return false; }
        return existing.Health <= added.Health;
    }

    /// <summary>
    /// Inserts before the first node not in the car, so InCar nodes stay at the front in arrival
    /// order and others follow in reverse: C1, S1, C2, S2 arriving give C1, C2, S2, S1.
    /// </summary>
    static bool CarFirst(Node existing, Node added) => existing.Status != InCar;

    /// <summary>Insert order for weapons: by weapon class, then like
    /// BySalvage.</summary>
    public static bool ByWeapon(Node existing, Node added)
    {
        // Nodes of a lower class stay ahead, so classes run slg, spp, flm, mor, then the rest;
        // within a class the BySalvage rules apply.
        if (WeaponClass(existing.Record.Code) < WeaponClass(added.Record.Code)) { return false; }
        if (Atoi(added.Record.Code, 3) < Atoi(existing.Record.Code, 3)) { return false; }
        return existing.Health <= added.Health;
    }

    static int WeaponClass(string code)
    {
        // Compares the code's first three letters ignoring case; codes shorter than three, or with
        // another prefix, are class 4.
        foreach (var (prefix, kind) in new[] { ("slg", 0), ("spp", 1), ("flm", 2), ("mor", 3) })
        {
            if (code.Length >= 3 && string.Compare(code, 0, prefix, 0, 3, StringComparison.OrdinalIgnoreCase) == 0) { return kind; }
        }
        return 4;
    }

    static int Atoi(string s, int from)
    {
        // Like C's atoi from index from: leading whitespace, an optional sign, then digits up to
        // the first non-digit, so abc-12x gives -12; a string no longer than from gives 0.
        if (s == null || s.Length <= from) { return 0; }
        int i = from, sign = 1, value = 0;
        for (; i < s.Length && char.IsWhiteSpace(s[i]); i++) { }
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) { sign = s[i++] == '-' ? -1 : 1; }
        while (i < s.Length && s[i] is >= '0' and <= '9') { value = value * 10 + (s[i++] - '0'); }
        return sign * value;
    }

    /// <summary>
    /// The trip's parts sorted into the garage's car and salvage boxes,
    /// then the saved repairs read back.
    /// </summary>
    public static void BuildBoxes()
    {
        // Runs once until BoxesBuilt is cleared.
        if (BoxesBuilt) { return; }
        BoxesBuilt = true;
        // Unlike MakeListsIfNone, the six lists are replaced, so whatever CatalogIntoLists or an
        // earlier ReadRepairs left in them is dropped; a RepairQueue already present is kept.
        ListEngine = new PtrList(4);
        ListSpecials = new PtrList(10);
        ListWeapons = new PtrList(32);
        ListTires = new PtrList(32);
        ListBrake = new PtrList(6);
        ListSusp = new PtrList(6);
        SalvEngine = new PtrList(16);
        SalvWeapons = new PtrList(64);
        SalvSpecials = new PtrList(64);
        SalvTires = new PtrList(64);
        SalvBrake = new PtrList(32);
        SalvSusp = new PtrList(32);
        RepairQueue ??= new PtrList(64);
        // Sorting comes first; ReadRepairs then adds user.rpr's nodes to the same lists and
        // replaces UserRprNodes.
        SortIntoBoxes();
        ReadRepairs();
    }

    /// <summary>
    /// Every node into the car or salvage box its type files under; a
    /// weapon beyond the car box's eleven becomes salvage.
    /// </summary>
    static void SortIntoBoxes()
    {
        foreach (var node in TripParts)
        {
            // Nodes without a record and nodes named EMPTY are skipped.
            if (node.Record == null || IsEmptyName(node)) { continue; }
            bool salvage = node.Status == Salvage;
            switch (node.Record.Type)
            {
                case 1 or 4:
                    (salvage ? SalvBrake : ListBrake).Insert(node, salvage ? BySalvage : CarFirst);
                    continue;
                case 2:
                    (salvage ? SalvEngine : ListEngine).Insert(node, salvage ? BySalvage : CarFirst);
                    continue;
                case 3:
                    (salvage ? SalvSusp : ListSusp).Insert(node, salvage ? BySalvage : CarFirst);
                    continue;
                case 5:
                    // Tires get their record's file set from axle 0's file, with 13 passed when
                    // the file starts with wm113_1 and 7 otherwise.
                    node.Record.StrncpyFile(Def.Axle(0), string.CompareOrdinal(node.Record.File ?? "", 0, "wm113_1", 0, 7) == 0 ? 13 : 7);
                    (salvage ? SalvTires : ListTires).Insert(node, salvage ? BySalvage : CarFirst);
                    continue;
                case 6 or 7 or 8 or 9 or 10 or 11:
                    // The car's weapon box takes eleven; a twelfth car weapon is made Salvage, and
                    // that status stays on the node.
                    if (salvage) { SalvWeapons.Insert(node, ByWeapon); }
                    else if (ListWeapons.Count < 11)
                    { ListWeapons.Insert(node, CarFirst); }
                    else
                    {
                        node.Status = Salvage;
                        SalvWeapons.Insert(node, ByWeapon);
                    }
                    continue;
                case 12 or 13:
                    // Salvage specials are healed to full; damaged InCar specials go into no box,
                    // while other non-salvage specials go into the car box.
                    if (salvage) { node.Health = node.Record.MaxHealth; SalvSpecials.Insert(node, BySalvage); }
                    else if (node.Status == InCar)
                    {
                        if (node.Record.MaxHealth == node.Health) { ListSpecials.Insert(node, CarFirst); }
                    }
                    else { ListSpecials.Insert(node, CarFirst); }
                    continue;
                // Types without a box, such as 0, are skipped.
                default:
                    continue;
            }
        }
    }

    /// <summary>
    /// The boxes by index: 0-5 the car's, 6-11 the salvage's.
    /// </summary>
    public static PtrList BoxList(int box) => box switch
    {
        0 => ListEngine, 1 => ListSpecials, 2 => ListWeapons, 3 => ListTires, 4 => ListBrake, 5 => ListSusp,
        6 => SalvEngine, 7 => SalvWeapons, 8 => SalvSpecials, 9 => SalvTires, 10 => SalvBrake, 11 => SalvSusp,
        _ => null,
    };

    /// <summary>Move a row between boxes: salvage goes into the van, anything
    /// else back to salvage.</summary>
    public static bool MovePart(PtrList from, PtrList to, int row, bool toScrolls, int toRows)
    {
        // Missing lists or an out-of-range row fail without change.
        if (from == null || to == null || row < 0 || row >= from.Count) { return false; }
        // Unless toScrolls is set the target needs room: toRows 4 with 4 nodes already there
        // fails.
        if (!toScrolls && toRows <= to.Count) { return false; }
        var node = from[row];
        if (!from.Remove(node)) { return false; }
        // Salvage moves to the van and is appended; anything else becomes Salvage and is placed in
        // BySalvage order.
        if (node.Status == Salvage) { node.Status = InVan; to.Insert(node); }
        else { node.Status = Salvage; to.Insert(node, BySalvage); }
        // Set for every successful move, in either direction.
        SalvageTaken = true;
        return true;
    }

    public static void DeleteRepairs()
    {
        // A missing file is fine; I/O and access errors are only logged.
        try { if (File.Exists(UserRprPath)) { File.Delete(UserRprPath); } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Debug.LogWarning($"I76Trip: {UserRprPath} could not be deleted: {e.Message}"); }
    }

    /// <summary>
    /// user.rpr: the repair queue's count, how many of it fit the repair
    /// budget, its nodes, then the six lists without what the car and the
    /// queue hold.
    /// </summary>
    public static void WriteRepairs()
    {
        // With no queue, an empty one is written.
        var queue = RepairQueue ?? new PtrList(64);
        int repaired = queue.Count;
        int cost = 0;
        // repaired is how many queue nodes from the front fit the 32-point budget: costs 12, 12
        // and 9 reach 33 at the third, giving 2 with FixRepairOverflow on and 1 with it off; if
        // the budget is never passed, the whole queue counts.
        for (int i = 0; i < queue.Count; i++)
        {
            cost += RepairCost(queue[i]);
            if (RepairCapacity < cost)
            {
                repaired = I76Settings.FixRepairOverflow ? i : i - 1;
                break;
            }
        }
        MakeListsIfNone();
        var data = new List<byte>();
        // Both counts precede the queue's nodes; ReadRepairs reads them in this order.
        data.AddRange(BitConverter.GetBytes(queue.Count));
        data.AddRange(BitConverter.GetBytes(repaired));
        foreach (var node in queue.Live()) { AddNode(data, node); }
        // Nodes in garage rows or in the queue are removed from the live lists themselves before
        // the lists are written, so the lists stay pruned afterwards.
        foreach (var list in new[] { ListEngine, ListSusp, ListBrake, ListTires })
        {
            Prune(list, GarageParts);
            Prune(list, queue);
        }
        Prune(ListWeapons, GarageWeapons);
        Prune(ListWeapons, queue);
        Prune(ListWeapons, GarageDroppers);
        Prune(ListWeapons, queue);
        Prune(ListSpecials, GarageSpecials);
        Prune(ListSpecials, queue);
        // Order engine, suspension, brake, tires, weapons, specials; ReadRepairs reads them in the
        // same order.
        foreach (var list in new[] { ListEngine, ListSusp, ListBrake, ListTires, ListWeapons, ListSpecials }) { AddList(data, list); }
        Write(UserRprPath, data.ToArray());
    }

    static void Prune(PtrList list, PtrList other)
    {
        if (list == null) { return; }
        // Walks backward so a removal does not skip the node after it; a null other removes
        // nothing.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var node = list[i];
            if ((other?.IndexOf(node) ?? -1) != -1) { list.Remove(node); }
        }
    }

    /// <summary>One node's 116 bytes: its 32-byte head, then its
    /// record.</summary>
    static void AddNode(List<byte> data, Node node)
    {
        // 116 bytes: the 32-byte head from Node.Write, then the record from offset 32; a node
        // without a record writes I76Catalog.PastEnd.
        var buffer = new byte[116];
        node.Write(buffer, 0);
        (node.Record ?? I76Catalog.PastEnd).Write(buffer, 32);
        data.AddRange(buffer);
    }

    static void AddList(List<byte> data, PtrList list)
    {
        // A null list is written as a count of zero.
        data.AddRange(BitConverter.GetBytes(list?.Count ?? 0));
        if (list != null) { foreach (var node in list.Live()) { AddNode(data, node); } }
    }

    /// <summary>
    /// user.rpr with an empty repair queue.
    /// </summary>
    public static void WriteRepairsEmptyQueue()
    {
        MakeListsIfNone();
        var data = new List<byte>();
        // Queue count and repaired count are both zero, and the lists are written without pruning.
        data.AddRange(BitConverter.GetBytes(0));
        data.AddRange(BitConverter.GetBytes(0));
        foreach (var list in new[] { ListEngine, ListSusp, ListBrake, ListTires, ListWeapons, ListSpecials }) { AddList(data, list); }
        Write(UserRprPath, data.ToArray());
    }

    /// <summary>user.rpr read back: queued nodes past the repaired count stay
    /// queued, those before it are repaired after a won mission.</summary>
    public static void ReadRepairs()
    {
        // UserRprNodes always starts fresh; the part lists and RepairQueue are kept and added to.
        UserRprNodes = new PtrList(64);
        RepairQueue ??= new PtrList(64);
        MakeListsIfNone();
        // With no file nothing more is read.
        if (!File.Exists(UserRprPath)) { return; }
        byte[] data;
        try { data = File.ReadAllBytes(UserRprPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Debug.LogWarning($"I76Trip: {UserRprPath} could not be read: {e.Message}"); return; }
        int at = 0;
        // total is the queue length, marked how many of its first nodes fit the budget.
        int total = ReadInt(data, ref at);
        int marked = ReadInt(data, ref at);
        for (int i = 0; i < total && at + 116 <= data.Length; i++, at += 116)
        {
            var node = Node.Read(data, at);
            UserRprNodes.Insert(node);
            // From marked on, the node stays queued and is listed under its type: total 3 and
            // marked 2 repair nodes 0 and 1 after a won mission and keep node 2 queued.
            if (marked <= i)
            {
                ListOfType(node.Record.Type)?.Insert(node);
                RepairQueue.Insert(node);
            }
            else
            {
                // Repaired nodes are healed and moved to the van only when Result is Won;
                // otherwise they are listed with their saved health and status.
                if (Result == Won)
                {
                    node.Health = node.Record.MaxHealth; node.Status = InVan;
                }
                ListOfType(node.Record.Type)?.Insert(node);
            }
        }
        // Each list's nodes come back as van parts; a truncated file stops early, and ReadInt
        // gives 0 counts past the end.
        foreach (var list in new[] { ListEngine, ListSusp, ListBrake, ListTires, ListWeapons, ListSpecials })
        {
            int count = ReadInt(data, ref at);
            for (int i = 0; i < count && at + 116 <= data.Length; i++, at += 116)
            {
                var node = Node.Read(data, at);
                node.Status = InVan;
                list.Insert(node);
                UserRprNodes.Insert(node);
            }
        }
    }

    static int ReadInt(byte[] data, ref int at)
    {
        // Past the end it returns 0 and leaves at unchanged.
        if (at + 4 > data.Length) { return 0; }
        int value = BitConverter.ToInt32(data, at);
        at += 4;
        return value;
    }

    /// <summary>
    /// A CMP: the vehicle definition's bytes, the count and nodes of the
    /// trip's parts and of UserRprNodes, then the repair queue's count and
    /// nodes.
    /// </summary>
    public static byte[] SaveCmpBytes()
    {
        // Def's bytes start the CMP; LoadCmp reads them back as its first 2244 bytes.
        var data = new List<byte>(Def.Bytes);
        int count = 0;
        // Nodes named EMPTY in any case, the Empty placeholders too, are not saved; the count
        // covers the rest and every UserRprNodes node.
        foreach (var node in TripParts) { if (!IsEmptyCi(node)) { count++; } }
        if (UserRprNodes != null) { count += UserRprNodes.Count; }
        data.AddRange(BitConverter.GetBytes(count));
        foreach (var node in TripParts) { if (!IsEmptyCi(node)) { AddNode(data, node); } }
        if (UserRprNodes != null) { foreach (var node in UserRprNodes.Live()) { AddNode(data, node); } }
        // The queue follows with its own count; LoadCmp matches these nodes back onto the loaded
        // parts.
        data.AddRange(BitConverter.GetBytes(RepairQueue?.Count ?? 0));
        if (RepairQueue != null) { foreach (var node in RepairQueue.Live()) { AddNode(data, node); } }
        return data.ToArray();
    }

    static bool IsEmptyCi(Node node) => string.Equals(node.Record?.Name, "EMPTY", StringComparison.OrdinalIgnoreCase);

    public static bool SaveCmp(string path) => Write(path, SaveCmpBytes());

    /// <summary>
    /// A CMP read back. The trip 4 file keeps no salvage, repairs its
    /// queued parts and stops after the parts; any other file's repair
    /// queue is matched back onto the parts.
    /// </summary>
    public static bool LoadCmp(string path)
    {
        // Decided by file name, ignoring case, whatever folder the path names.
        bool garage = string.Equals(Path.GetFileName(path), Trip4File, StringComparison.OrdinalIgnoreCase);
        // TripParts is cleared even when the file turns out missing or short.
        FreeTripParts();
        if (!File.Exists(path)) { return false; }
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Debug.LogWarning($"I76Trip: {path} could not be read: {e.Message}"); return false; }
        // Shorter than the 2244-byte vehicle definition means no usable save.
        if (data.Length < 2244) { return false; }
        Def.CopyFrom(data, 0);
        int at = 2244;
        int count = ReadInt(data, ref at);
        // The parts block includes what SaveCmpBytes wrote from UserRprNodes, so those come back
        // as trip parts too; reading stops at the count or at the first node that would run past
        // the data.
        for (int i = 0; i < count && at + 116 <= data.Length; i++, at += 116)
        {
            var node = Node.Read(data, at);
            if (garage)
            {
                // trip4.spc drops salvage and heals parts marked for repair into the van.
                if (node.Status == Salvage) { continue; }
                if (node.Status == InRepair) { node.Health = node.Record.MaxHealth; node.Status = InVan; }
            }
            TripParts.Add(node);
        }
        // trip4.spc's repair queue is not read.
        if (garage) { return true; }
        int marked = ReadInt(data, ref at);
        if (RepairQueue == null) { RepairQueue = new PtrList(64); }
        RepairQueue.Clear();
        for (int i = 0; i < marked && at + 116 <= data.Length; i++, at += 116)
        {
            var node = Node.Read(data, at);
            foreach (var part in TripParts)
            {
                // A saved queue node goes to the first trip part marked InRepair with the same
                // health and record file (case ignored) that is not queued yet; unmatched entries
                // are dropped.
                if (node.Health != part.Health || RepairQueue.IndexOf(part) != -1 || part.Status != InRepair) { continue; }
                if (string.Equals(node.Record.File, part.Record?.File, StringComparison.OrdinalIgnoreCase)) { RepairQueue.Insert(part); break; }
            }
        }
        return true;
    }

    /// <summary>The garage's weapon row labels, forward rows first, then top,
    /// then rear.</summary>
    public static readonly List<string> WeaponLabels = new List<string>();
    /// <summary>The garage's dropper row labels.</summary>
    public static readonly List<string> DropperLabels = new List<string>();
    /// <summary>The hardpoint id of each weapon row, in WeaponLabels'
    /// order.</summary>
    public static readonly List<int> WeaponMountIds = new List<int>();

    /// <summary>
    /// The weapon and dropper row labels and the rows' hardpoint ids, from
    /// the vehicle's hardpoint locations.
    /// </summary>
    public static void BuildWeaponSlotLabels()
    {
        var frontIds = new List<int>();
        var topIds = new List<int>();
        var rearIds = new List<int>();
        WeaponLabels.Clear();
        DropperLabels.Clear();
        int count = Def.HlocCount;
        var fronts = new List<string>();
        var tops = new List<string>();
        var rears = new List<string>();
        // At most seven hardpoint locations are read.
        for (int i = 0; i < count && i < 7; i++)
        {
            var (id, row, space) = Def.Hloc(i);
            switch (space)
            {
                // Locations 1 and 3 are top rows, 2 and 5 front or rear by row 1 or 2 (other rows
                // are ignored), 4 droppers; labels count within their group, so two front mounts
                // and one top give #1 Fwd, #2 Fwd, #1 Top.
                case 1 or 3:
                    tops.Add($"#{tops.Count + 1} Top");
                    topIds.Add(id);
                    break;
                case 2 or 5:
                    if (row == 1) { fronts.Add($"#{fronts.Count + 1} Fwd"); frontIds.Add(id); }
                    else if (row == 2) { rears.Add($"#{rears.Count + 1} Rear"); rearIds.Add(id); }
                    break;
                case 4:
                    // Dropper locations get labels but no entry in WeaponMountIds.
                    DropperLabels.Add($"#{DropperLabels.Count + 1} Dropper");
                    break;
            }
        }
        // Ids go in label order, front then top then rear, so one weapon row number indexes both
        // lists.
        WeaponMountIds.Clear();
        WeaponMountIds.AddRange(frontIds);
        WeaponMountIds.AddRange(topIds);
        WeaponMountIds.AddRange(rearIds);
        WeaponLabels.AddRange(fronts);
        WeaponLabels.AddRange(tops);
        WeaponLabels.AddRange(rears);
    }

    static int WeaponRow(int id)
    {
        // Scans HlocCount rows for the id; a missing id gives the last row, HlocCount - 1, so 4
        // when HlocCount is 5, or -1 when there are no locations.
        int rows = Def.HlocCount;
        int row = 0;
        for (; row < rows; row++)
        { if (row < WeaponMountIds.Count && WeaponMountIds[row] == id) { return row; } }
        return row - 1;
    }

    /// <summary>
    /// The garage's car slots and pools: built the first time, checked
    /// against the lists afterwards.
    /// </summary>
    public static void GarageInit()
    {
        // The lists and queue must exist before garage rows are matched against them.
        MakeListsIfNone();
        if (RepairQueue == null) { RepairQueue = new PtrList(64); }
        // Afterwards the rows are only rechecked and the weapon rows and pools rebuilt.
        if (GarageBuilt) { GarageReinitParts(); BuildGarageWeapons(true); GarageReinitSpecials(); return; }
        GarageBuilt = true;
        // Labels and mount ids come first, since BuildGarageWeapons places weapons by WeaponRow.
        BuildWeaponSlotLabels();
        GarageParts = new PtrList(7);
        GarageWeapons = new PtrList(6);
        GarageDroppers = new PtrList(4);
        GarageSpecials = new PtrList(3);
        BuildGarageParts();
        WeaponPool = new PtrList(64);
        DropperPool = new PtrList(16);
        BuildGarageWeapons(false);
        for (int i = 0; i < 3; i++)
        {
            // The indexer returns null past the list's storage; rows with no special, or one not
            // in the car, get EmptyNode.
            var node = ListSpecials[i];
            GarageSpecials.Insert(node == null || node.Status != InCar ? EmptyNode : node);
        }
    }

    /// <summary>Engine, suspension, brake, then four tires.</summary>
    static void BuildGarageParts()
    {
        GarageParts.Clear();
        // A missing part gets its type's placeholder; FirstSlotPart can also return EmptyNode when
        // an EMPTY slot comes first.
        GarageParts.Insert(FirstSlotPart(2, ListEngine, true) ?? EmptyEngine);
        GarageParts.Insert(FirstSlotPart(3, ListSusp, true) ?? EmptySusp);
        GarageParts.Insert(FirstSlotPart(4, ListBrake, true) ?? EmptyBrake);
        var tires = SlotTires();
        for (int i = 0; i < 4; i++)
        {
            var tire = tires[i];
            // Tire rows are set by index, which leaves Count alone, hence the increment; missing
            // tires and tires with code null become EmptyTire, and Count ends at 7.
            GarageParts[3 + i] = tire == null || string.Equals(tire.Record.Code, "null", StringComparison.OrdinalIgnoreCase) ? EmptyTire : tire;
            GarageParts.Count++;
        }
    }

    static Node FirstSlotPart(int type, PtrList list, bool inCar = true)
    {
        // Slots are walked in order; the first slot named EMPTY, whatever its type, ends the
        // search with EmptyNode.
        for (int count = Def.SlotCount, slot = 0; slot < count && slot < 30; slot++)
        {
            string name = Def.SlotName(slot);
            if (name == "EMPTY") { return EmptyNode; }
            if (Def.SlotType(slot) == type && list != null)
            {
                foreach (var node in list.Live())
                {
                    // With inCar false a node of any status matches.
                    if (node.Record.Name == name && (!inCar || node.Status == InCar)) { return node; }
                }
            }
        }
        return null;
    }

    static PtrList SlotTires()
    {
        var tires = new PtrList(16);
        // Slots up to SlotCount + 3, capped at 30, are checked for type 5.
        for (int count = Def.SlotCount + 3, slot = 0; slot < count && slot < 30; slot++)
        {
            if (Def.SlotType(slot) != 5) { continue; }
            string name = Def.SlotName(slot);
            if (string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase)) { tires.Insert(EmptyNode); }
            if (ListTires == null) { continue; }
            foreach (var node in ListTires.Live())
            {
                // Each tire slot takes a distinct InCar node of the same name, so two slots naming
                // one tire get two nodes; the node's record file is set from axle 0.
                if (node.Record.Name == name && node.Status == InCar && tires.IndexOf(node) == -1)
                {
                    node.Record.StrncpyFile7(Def.Axle(0));
                    tires.Insert(node);
                    break;
                }
            }
        }
        return tires;
    }

    static void BuildGarageWeapons(bool again)
    {
        // A rebuild clears the rows and pools first.
        if (again)
        {
            GarageWeapons.Clear();
            GarageDroppers.Clear();
            WeaponPool.Clear();
            DropperPool.Clear();
        }
        int placed = 0;
        for (int count = Def.SlotCount, slot = 0; slot < count && slot < 30; slot++)
        {
            // Stops once more slots were placed than there are weapon and dropper labels together.
            if (DropperLabels.Count + WeaponLabels.Count < placed) { break; }
            int type = Def.SlotType(slot);
            string name = Def.SlotName(slot);
            // Types 6, 7 and 11 fill weapon rows and 8 droppers; 9 and 10 are not placed here.
            if (type == 11 || type == 6 || type == 7)
            {
                Node found = null;
                if (!string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var node in ListWeapons.Live())
                    {
                        // A rebuild matches names ignoring case, the first build exactly.
                        bool sameName = again ? string.Equals(name, node.Record.Name, StringComparison.OrdinalIgnoreCase) : name == node.Record.Name;
                        if (sameName && GarageWeapons.IndexOf(node) == -1 && node.Status == InCar) { found = node; break; }
                    }
                }
                int row = WeaponRow(Def.HardpointId(slot));
                placed++;
                // The row comes from the slot's hardpoint id; Count grows once per weapon slot
                // whatever row was written.
                if (row >= 0) { GarageWeapons[row] = found ?? EmptyNode; }
                GarageWeapons.Count++;
            }
            else if (type == 8)
            {
                Node found = null;
                if (!string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var node in ListWeapons.Live())
                    {
                        if (name == node.Record.Name && GarageDroppers.IndexOf(node) == -1 && node.Status == InCar) { found = node; break; }
                    }
                }
                // Droppers are appended in slot order.
                GarageDroppers.Insert(found ?? EmptyNode);
                placed++;
            }
        }
        // Every weapon-list node goes into a pool, including those just placed in rows.
        foreach (var node in ListWeapons.Live())
        {
            if (node.Record.Type == 8) { DropperPool.Insert(node); }
            else { WeaponPool.Insert(node, ByWeapon); }
        }
    }

    static void GarageReinitParts()
    {
        // A row whose node has left its list gets that row's typed placeholder.
        if (ListEngine.IndexOf(GarageParts[0]) == -1) { GarageParts[0] = EmptyEngine; }
        if (ListSusp.IndexOf(GarageParts[1]) == -1) { GarageParts[1] = EmptySusp; }
        if (ListBrake.IndexOf(GarageParts[2]) == -1) { GarageParts[2] = EmptyBrake; }
        for (int i = 3; i < 7; i++)
        {
            if (ListTires.IndexOf(GarageParts[i]) == -1) { GarageParts[i] = EmptyTire; }
        }
    }

    static void GarageReinitSpecials()
    {
        for (int i = 0; i < 3; i++)
        {
            // A special row whose node has left ListSpecials gets EmptyNode.
            if (ListSpecials.IndexOf(GarageSpecials[i]) == -1) { GarageSpecials[i] = EmptyNode; }
        }
    }

    /// <summary>Take a node out of whichever car slot holds it.</summary>
    public static void RemoveFromCarSlots(Node node)
    {
        // Only the first row holding the node is cleared; fixed rows get their type's placeholder,
        // other rows EmptyNode. The weapon, dropper and special rows are expected to exist
        // whenever GarageParts does, as GarageInit creates them together.
        if (GarageParts == null) { return; }
        if (ReferenceEquals(GarageParts[0], node)) { GarageParts[0] = EmptyEngine; return; }
        if (ReferenceEquals(GarageParts[1], node)) { GarageParts[1] = EmptySusp; return; }
        if (ReferenceEquals(GarageParts[2], node)) { GarageParts[2] = EmptyBrake; return; }
        for (int i = 3; i < 7; i++)
        {
            if (ReferenceEquals(GarageParts[i], node)) { GarageParts[i] = EmptyTire; return; }
        }
        foreach (var list in new[] { GarageWeapons, GarageDroppers, GarageSpecials })
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], node)) { list[i] = EmptyNode; return; }
            }
        }
    }

    /// <summary>The garage's car slots written back into the vehicle
    /// definition.</summary>
    public static void ApplyListsToVehDef()
    {
        // Without a built garage there is nothing to write.
        if (GarageParts == null) { return; }
        SetSlotByType(2, GarageParts[0], 0, null);
        SetSlotByType(3, GarageParts[1], 0, null);
        SetSlotByType(4, GarageParts[2], 0, null);
        // The four tire rows go to the first tire slot and the three after it.
        for (int i = 0; i < 4; i++) { SetSlotByType(5, GarageParts[3 + i], i, null); }
        int droppers = DropperLabels.Count;
        // Droppers start at the first type 8 slot.
        for (int i = 0; i < droppers; i++) { SetSlotByType(8, GarageDroppers[i], i, null); }
        int count = Def.SlotCount + 3;
        for (int row = 0; row < WeaponLabels.Count; row++)
        {
            var node = GarageWeapons[row];
            if (node == null) { continue; }
            for (int slot = 0; slot < count && slot < 30; slot++)
            {
                if (!IsWeaponType(Def.SlotType(slot))) { continue; }
                // A weapon row lands at row + first weapon-type slot + dropper count: first such
                // slot 7, two droppers and row 1 give slot 10.
                int at = row + slot + droppers;
                if (!I76ShellDef.InSlots(at)) { break; }
                Def.SetSlotName(at, node.Record.Name);
                // The row's mount id becomes the slot's hardpoint id, 0 past the known ids.
                Def.SetHardpointId(at, row < WeaponMountIds.Count ? WeaponMountIds[row] : 0);
                TripSlotNodes[at] = node;
                break;
            }
        }
        for (int i = 0; i < GarageSpecials.Count; i++)
        {
            var node = GarageSpecials[i];
            if (node == null) { continue; }
            for (int slot = 0; slot < count && slot < 30; slot++)
            {
                int type = Def.SlotType(slot);
                // Specials start at the first slot typed 0, 12 or 13 and are retyped 12.
                if (type != 0 && type != 12 && type != 13) { continue; }
                int at = slot + i;
                if (!I76ShellDef.InSlots(at)) { break; }
                Def.SetSlotName(at, node.Record.Name);
                TripSlotNodes[at] = node;
                Def.SetSlotType(at, 12);
                break;
            }
        }
    }

    /// <summary>
    /// Includes droppers (8); types 9 and 10 are not counted.
    /// </summary>
    static bool IsWeaponType(int type) => type == 11 || type == 8 || type == 6 || type == 7;

    static void SetSlotByType(int type, Node node, int offset, Func<int, bool> test)
    {
        if (node == null) { return; }
        // Slots up to SlotCount + 3 are scanned; those at 30 or beyond read as type 0.
        int count = Def.SlotCount + 3;
        int slot = 0;
        for (; slot < count; slot++)
        {
            int slotType = slot < 30 ? Def.SlotType(slot) : 0;
            // The first slot passing test, or of the type, puts the node at slot + offset,
            // provided I76ShellDef.InSlots accepts it.
            if (test != null && test(slotType) || slotType == type)
            {
                int at = slot + offset;
                if (!I76ShellDef.InSlots(at)) { break; }
                Def.SetSlotName(at, node.Record.Name);
                TripSlotNodes[at] = node;
                break;
            }
        }
        // When the slot used lies at or past Def.SlotCount, or none matched and the scan ended at
        // SlotCount + 3, the slot at slot + offset is typed 12.
        if (Def.SlotCount <= slot && I76ShellDef.InSlots(slot + offset)) { Def.SetSlotType(slot + offset, 12); }
    }

    /// <summary>What the parts marked for repair cost.</summary>
    public static int SumMarkedCost()
    {
        int total = 0;
        // Specials are not counted; two InRepair nodes costing 12 and 4 give 16.
        foreach (var list in new[] { ListEngine, ListWeapons, ListTires, ListBrake, ListSusp })
        {
            if (list == null) { continue; }
            foreach (var node in list.Live())
            {
                if (node.Status == InRepair) { total += RepairCost(node); }
            }
        }
        return total;
    }

    /// <summary>The car's weight in pounds: armor, the garage's parts and the
    /// vehicle's own mass.</summary>
    public static int UpdateTotalWeight()
    {
        int armorTotal = 0;
        // Armor counts a tenth of the eight defense values' sum.
        for (int i = 0; i < 8; i++) { armorTotal += Def.Defense(i); }
        double armor = armorTotal * 0.1;
        double parts = 0;
        foreach (var list in new[] { GarageParts, GarageWeapons, GarageDroppers, GarageSpecials })
        {
            if (list == null) { continue; }
            foreach (var node in list.Live())
            {
                if (node?.Record != null) { parts += node.Record.Weight; }
            }
        }
        // Def.Mass is scaled by 2.2046, pounds per kilogram, and the sum truncated: armor 500,
        // parts 300 and mass 1000 give 50 + 300 + 2204.6, stored as 2554.
        GarageTotalWeight = (int)(armor + parts + Def.Mass * 2.2046);
        return GarageTotalWeight;
    }

    /// <summary>The list's node for each slot that passes the test, in slot
    /// order; EMPTY slots give EmptyNode.</summary>
    static PtrList CollectBySlot(Func<int, bool> test, PtrList list)
    {
        var bySlot = new PtrList(16);
        // Slots up to SlotCount + 3, capped at 30, that pass the test are visited in order.
        for (int i = 0, count = Def.SlotCount + 3; i < count && i < 30; i++)
        {
            if (!test(Def.SlotType(i))) { continue; }
            string name = Def.SlotName(i);
            // An EMPTY slot yields EmptyNode, keeping positions aligned.
            if (string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase)) { bySlot.Insert(EmptyNode); continue; }
            if (list == null) { continue; }
            int j = 0;
            // The first node of that name not yet collected is taken; if all are taken the first
            // of that name is reused; with none the slot adds nothing and later entries shift up.
            for (; j < list.Count; j++) { if (list[j].Record.Name == name && bySlot.IndexOf(list[j]) == -1) { bySlot.Insert(list[j]); break; } }
            if (j == list.Count) { for (j = 0; j < list.Count; j++) { if (list[j].Record.Name == name) { bySlot.Insert(list[j]); break; } } }
        }
        return bySlot;
    }

    /// <summary>The vehicle as a VCF file from the part lists.</summary>
    public static byte[] SaveVcf()
    {
        // The 129-byte body: variant (16), VDF (13) and VTF (13) names, engine, suspension and
        // brake levels at 42, 46 and 50, three tire files at 54, 67 and 80, eight armor ints from
        // 93 and the pool at 125.
        var body = new byte[129];
        I76Catalog.PutText(body, 0, Def.Variant, 16);
        I76Catalog.PutText(body, 16, Def.Vdf, 13);
        I76Catalog.PutText(body, 29, Def.Vtf, 13);
        // Levels are code numbers minus one; see Level.
        BitConverter.GetBytes(Level(FirstSlotPart(2, ListEngine, false))).CopyTo(body, 42);   // engine
        BitConverter.GetBytes(Level(FirstSlotPart(3, ListSusp, false))).CopyTo(body, 46);     // suspension
        BitConverter.GetBytes(Level(FirstSlotPart(4, ListBrake, false))).CopyTo(body, 50);    // brake
        // tires[0] and tires[2] are the first and third tire slots' nodes, null if missing.
        var tires = CollectBySlot(t => t == 5, ListTires);
        var lf = tires[0];
        var rf = tires[2];
        string lfFile, rfFile;
        // With no first tire both front names are null; the second is null also when axle 1 has no
        // file.
        if (lf == null) { lfFile = rfFile = "null"; }
        else
        {
            lf.Record.StrncpyFile7(Def.Axle(0));
            lfFile = lf.Record.File;
            if (Def.Axle(1) == "") { rfFile = "null"; }
            else if (rf != null)
            {
                rf.Record.StrncpyFile7(Def.Axle(1));
                rfFile = rf.Record.File;
            }
            else { rfFile = "null"; }
        }
        string rrFile;
        // The third name comes from tires[2] with axle 2's file.
        if (rf == null) { rrFile = "null"; }
        else
        {
            rf.Record.StrncpyFile7(Def.Axle(2));
            rrFile = rf.Record.File;
        }
        I76Catalog.PutText(body, 54, lfFile, 13);
        I76Catalog.PutText(body, 67, rfFile, 13);
        I76Catalog.PutText(body, 80, rrFile, 13);
        for (int d = 0; d < 8; d++) { BitConverter.GetBytes(Def.Defense(d)).CopyTo(body, 93 + d * 4); }
        BitConverter.GetBytes(Def.Pool).CopyTo(body, 125);
        var weapons = new List<(int Slot, string File)>();
        int cursor = 0;
        foreach (var node in CollectBySlot(IsWeaponType, ListWeapons).Live())
        {
            if (node == null || node.Record.Code == "null") { continue; }
            // HardpointByName scans forward from cursor, so two weapons of one name take
            // successive slots.
            weapons.Add((HardpointByName(node.Record.Name, ref cursor), node.Record.File));
        }
        // A vstank vehicle gets gtktank.gdf at hardpoint 1 as its second weapon: one weapon A
        // gives A, gtktank, then an empty entry; A, B gives A, gtktank, B; with three or more the
        // second entry is overwritten.
        if (string.Equals(Def.Vdf, "vstank.vdf", StringComparison.OrdinalIgnoreCase))
        {
            while (weapons.Count < 2) { weapons.Add((0, "")); }
            if (weapons.Count == 2) { weapons.Add(weapons[1]); }
            weapons[1] = (1, "gtktank.gdf");
        }
        // Three specials by slot: the number in the code from its fourth character, or in the file
        // when the code is empty; missing or null gives 0.
        var specials = new int[] { 0, 0, 0 };
        var salvageSpecials = CollectBySlot(t => t is 12 or 13, ListSpecials);
        for (int i = 0; i < 3; i++)
        {
            var node = salvageSpecials[i];
            specials[i] = node == null || node.Record.Code == "null" ? 0
                : node.Record.Code != "" ? Atoi(node.Record.Code, 3)
                : Atoi(node.Record.File, 3);
        }
        // saveVcfWeaponBytes is rebuilt with up to six 17-byte entries, a hardpoint id and a
        // 13-character file; WriteVsfFromTrip reads it for empty weapon rows.
        Array.Clear(saveVcfWeaponBytes, 0, saveVcfWeaponBytes.Length);
        for (int i = 0; i < weapons.Count && i * 17 + 17 <= saveVcfWeaponBytes.Length; i++)
        {
            BitConverter.GetBytes(weapons[i].Slot).CopyTo(saveVcfWeaponBytes, i * 17);
            I76Catalog.PutText(saveVcfWeaponBytes, i * 17 + 4, weapons[i].File, 13);
        }
        return VcfBytes(body, weapons, specials);
    }
    /// <summary>
    /// A code numbered 03 gives level 2; no part gives 0, the same as level 1.
    /// </summary>
    static int Level(Node node) => node != null ? Atoi(node.Record.Code, 3) - 1 : 0;

    /// <summary>The hardpoint id of the next slot from cursor on that holds
    /// the named part.</summary>
    static int HardpointByName(string name, ref int cursor)
    {
        // Slots from cursor to 29, ignoring case; a hit moves cursor past it, a miss gives 0 and
        // leaves cursor.
        for (int i = cursor; i < 30; i++)
        {
            if (string.Equals(name, Def.SlotName(i), StringComparison.OrdinalIgnoreCase))
            {
                cursor = i + 1;
                return Def.HardpointId(i);
            }
        }
        return 0;
    }

    /// <summary>The VCF's chunks: BWD2, REV, VCFC, SPEC per special, WEPN
    /// per weapon (last first), EXIT.</summary>
    public static byte[] VcfBytes(byte[] body, List<(int Slot, string File)> weapons, int[] specials)
    {
        var data = new List<byte>();
        // BWD2 and EXIT carry no body, REV the Int32 3.
        Chunk(data, "BWD2", new byte[0]);
        Chunk(data, "REV", BitConverter.GetBytes(3));
        Chunk(data, "VCFC", body);
        foreach (int special in specials) { Chunk(data, "SPEC", BitConverter.GetBytes(special)); }
        // Weapons are written last to first, skipping entries without a file.
        for (int i = weapons.Count - 1; i >= 0; i--)
        {
            if (string.IsNullOrEmpty(weapons[i].File)) { continue; }
            var weapon = new byte[17];
            BitConverter.GetBytes(weapons[i].Slot).CopyTo(weapon, 0);
            I76Catalog.PutText(weapon, 4, weapons[i].File, 13);
            Chunk(data, "WEPN", weapon);
        }
        Chunk(data, "EXIT", new byte[0]);
        return data.ToArray();
    }

    static void Chunk(List<byte> data, string tag, byte[] body)
    {
        var header = new byte[4];
        // The tag fills a zeroed 4-byte field, so REV gets a trailing zero; the Int32 length
        // counts the 8-byte header, 137 for the 129-byte body.
        Encoding.ASCII.GetBytes(tag).CopyTo(header, 0);
        data.AddRange(header);
        data.AddRange(BitConverter.GetBytes(body.Length + 8));
        data.AddRange(body);
    }

    /// <summary>
    /// The part healths handed to a mission (engine, brake, suspension,
    /// then the tires), and the weapons' healths by hardpoint id into
    /// weapons - from the garage's slots or from the lists.
    /// </summary>
    public static int[] WriteVsfFromTrip(bool fromGarage, Dictionary<int, int> weapons)
    {
        // Reads the Int32 at 12 * s in saveVcfWeaponBytes for an empty weapon row; from s = 9 on
        // that would pass the 104 bytes, so int.MinValue is returned.
        int StaleAt(int s) => 12 * s + 4 > saveVcfWeaponBytes.Length ? int.MinValue : BitConverter.ToInt32(saveVcfWeaponBytes, 12 * s);
        int[] healths = new int[9];
        Node engine, susp, brake;
        // From the garage its fixed rows are used; otherwise the first slot part of each type, in
        // any status.
        if (fromGarage && GarageParts != null)
        {
            engine = GarageParts[0]; susp = GarageParts[1]; brake = GarageParts[2];
        }
        else
        {
            engine = FirstSlotPart(2, ListEngine, false);
            susp = FirstSlotPart(3, ListSusp, false);
            brake = FirstSlotPart(4, ListBrake, false);
        }
        // Order engine, brake, suspension, as ApplyVsfPartDamage reads them; missing parts give 0.
        healths[0] = engine != null ? engine.Health : 0;
        healths[1] = brake != null ? brake.Health : 0;
        healths[2] = susp != null ? susp.Health : 0;
        // Entries 5 and 6 are -1 and the four tires fill 3, 4, 7 and 8, the four-tire layout
        // ApplyVsfPartDamage reads.
        healths[5] = healths[6] = -1;
        var tires = new Node[4];
        if (fromGarage && GarageParts != null)
        { for (int i = 0; i < 4; i++) { tires[i] = GarageParts[3 + i]; } }
        else
        {
            var byAxle = CollectTiresByAxle();
            // With no tires collected all four stay null and give 0; fewer than four leave the
            // rest null.
            if (byAxle.Count != 0) { for (int i = 0; i < 4; i++) { tires[i] = byAxle[i]; } }
        }
        var slotBase = new[] { 0, 1, 4, 5 };
        for (int i = 0; i < 4; i++)
        {
            healths[3 + slotBase[i]] = tires[i] != null ? tires[i].Health : 0;
        }
        var found = new List<(int Id, int Health)>();
        int matchedWeapons = 0;
        int cursor = 0;
        // Garage weapon rows then dropper rows, or the weapon list by slot.
        foreach (var node in fromGarage && GarageWeapons != null ? Concat(GarageWeapons, GarageDroppers) : CollectBySlot(IsWeaponType, ListWeapons).Live())
        {
            // Empty rows keep their position with a stale id from saveVcfWeaponBytes and health
            // -1.
            if (node == null || node.Record.Code == "null") { found.Add((StaleAt(found.Count), -1)); continue; }
            int id = HardpointByName(node.Record.Name, ref cursor);
            found.Add((id, node.Health));
            // matchedWeapons ends just past the last real weapon: rows A, empty, B keep three
            // entries; rows A, empty keep one.
            matchedWeapons = found.Count;
        }
        weapons.Clear();
        // Entries of found are copied up to and including the last real weapon, so placeholder
        // entries for empty rows ahead of real weapons do not push those weapons out.
        for (int i = 0; i < matchedWeapons && i < found.Count; i++)
        {
            // int.MinValue ids are skipped; a repeated id keeps the later health.
            if (found[i].Id != int.MinValue) { weapons[found[i].Id] = found[i].Health; }
        }
        return healths;
    }

    static IEnumerable<Node> Concat(PtrList a, PtrList b)
    {
        // b may be null; a may not.
        foreach (var node in a.Live()) { yield return node; }
        if (b != null) { foreach (var node in b.Live()) { yield return node; } }
    }

    /// <summary>
    /// The tire nodes in slot order, each matched by name and by its axle's
    /// file prefix.
    /// </summary>
    static PtrList CollectTiresByAxle()
    {
        var byAxle = new PtrList(16);
        for (int i = 0, count = Def.SlotCount + 3; i < count && i < 30; i++)
        {
            // Tire slots up to SlotCount + 3, capped at 30.
            if (Def.SlotType(i) != 5) { continue; }
            string name = Def.SlotName(i);
            if (string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase)) { byAxle.Insert(EmptyNode); continue; }
            // A node must match the slot's name, and its file's first seven characters must match
            // axle 0's file for the first two collected, axle 2's afterwards (axle 0 when axle 2
            // is empty). Collected nodes are not excluded, so one node can fill several slots.
            if (ListTires != null) { foreach (var node in ListTires.Live()) { if (node.Record.Name == name
                    && string.Compare(byAxle.Count < 2 || Def.Axle(2) == "" ? Def.Axle(0) : Def.Axle(2), 0, node.Record.File, 0, 7, StringComparison.OrdinalIgnoreCase) == 0) { byAxle.Insert(node); break; } } }
        }
        return byAxle;
    }

    /// <summary>
    /// Numbered from 1; MissionFile formats it as two digits.
    /// </summary>
    public static int Mission = 1;

    /// <summary>
    /// The last outcome, one of the constants above; NewTrip before any mission.
    /// </summary>
    public static int Result = NewTrip;

    /// <summary>
    /// The highest mission reached, raised by ExitToGame.
    /// </summary>
    public static int MaxMission = 1;

    /// <summary>
    /// Salvage noted during the mission, grouped by kind, turned into nodes by PostMission and
    /// cleared by ExitToGame.
    /// </summary>
    public static readonly List<SalvageEntry> FieldSalvage = new List<SalvageEntry>();
    /// <summary>
    /// Hardpoint id to weapon health, refilled by SaveVehscn and copied by LaunchWorld.
    /// </summary>
    static readonly Dictionary<int, int> vehscnWeapons = new Dictionary<int, int>();
    /// <summary>
    /// The vehicle definition every slot read and write goes through.
    /// </summary>
    public static readonly I76ShellDef Def = new I76ShellDef();

    /// <summary>
    /// The trip's part nodes: slot nodes, salvage and loaded parts; the boxes BuildBoxes makes hold
    /// these same objects.
    /// </summary>
    public static readonly List<Node> TripParts = new List<Node>();
    /// <summary>
    /// 30 slots of 32 bytes, copied from Def by FromVehicleDef.
    /// </summary>
    public static readonly byte[] TripSlotBytes = new byte[30 * 32];
    /// <summary>
    /// The node in each slot, set by FromVehicleDef and by the garage write-back.
    /// </summary>
    public static readonly Node[] TripSlotNodes = new Node[30];
    /// <summary>
    /// Eight armor values, from Def and then the mission's damage.
    /// </summary>
    public static readonly int[] TripArmor = new int[8];
    /// <summary>
    /// Six values cleared by ResetSalvageFlags and ResetDataStatics.
    /// </summary>
    public static readonly int[] SalvageScroll = new int[6];
    /// <summary>Indices 0-8 the part healths, 9-38 the weapon ids, 39-68 the
    /// weapon healths, 70-77 the armor.</summary>
    public static readonly int[] VehscnVsf = new int[78];

    /// <summary>Per salvage kind: where the part code starts in the name, and
    /// its groups of parts, each row the lowest trip and s-mission numbers
    /// it is allowed from and whether it starts a group.</summary>
    static readonly (int At, (string Part, int TLevel, int SLevel, int First)[] Rows)[] SalvageTable =
    {
        (7, new[] { ("a", 1, 1, 1), ("b", 3, 1, 0), ("c", 7, 3, 0), ("d", 11, 5, 0) }),
        (0, new[]
        {
            ("gmlight.gdf", 1, 1, 1), ("gmmedium.gdf", 3, 1, 0), ("gclight.gdf", 5, 2, 0), ("gcmedium.gdf", 7, 3, 0),
            ("gmheavy.gdf", 9, 4, 0), ("gcheavy.gdf", 12, 6, 0), ("gchades.gdf", 15, 7, 0),
            ("tmlight.gdf", 7, 3, 1), ("tmmedium.gdf", 7, 3, 0), ("tclight.gdf", 14, 7, 0), ("tcmedium.gdf", 14, 7, 0),
            ("tmheavy.gdf", 9, 4, 0), ("tcheavy.gdf", 14, 7, 0), ("tchades.gdf", 15, 7, 0),
            ("gdumb.gdf", 1, 1, 1), ("gsheat.gdf", 5, 2, 0), ("gsradar.gdf", 10, 5, 0), ("gscherub.gdf", 14, 7, 0),
            ("tdumb.gdf", 9, 4, 1), ("tsheat.gdf", 9, 4, 0), ("tsradar.gdf", 10, 5, 0), ("tscherub.gdf", 14, 7, 0),
            ("gflight.gdf", 2, 1, 1), ("gfmedium.gdf", 4, 2, 0), ("gfheavy.gdf", 8, 4, 0), ("gfpyro.gdf", 12, 6, 0),
            ("tflight.gdf", 14, 7, 1), ("tfmedium.gdf", 14, 7, 0), ("tfheavy.gdf", 14, 7, 0), ("tfpyro.gdf", 14, 7, 0),
            ("ggrenade.gdf", 2, 1, 1), ("gwhiteph.gdf", 6, 3, 0), ("gcluster.gdf", 10, 5, 0), ("gezkill.gdf", 13, 6, 0),
            ("goilslck.gdf", 1, 1, 1), ("gblox.gdf", 4, 2, 0), ("glandmin.gdf", 9, 4, 0), ("gfirdrop.gdf", 13, 6, 0),
            ("gceracer.gdf", 16, 7, 0),
        }),
        (3, new[] { ("01", 1, 1, 1), ("02", 5, 2, 0), ("03", 9, 4, 0), ("04", 13, 6, 0) }),
        (3, new[] { ("01", 1, 1, 1), ("02", 4, 2, 0), ("03", 8, 4, 0), ("04", 12, 6, 0) }),
        (3, new[] { ("01", 1, 1, 1), ("02", 2, 1, 0), ("03", 6, 3, 0), ("04", 10, 5, 0) }),
        (3, new[]
        {
            ("05", 1, 1, 1), ("02", 3, 1, 0), ("04", 5, 2, 0), ("07", 6, 3, 0), ("01", 7, 3, 0),
            ("06", 8, 4, 0), ("09", 10, 5, 0), ("03", 11, 5, 0), ("08", 13, 6, 0),
        }),
    };

    /// <summary>
    /// Shared placeholders: EmptyNode for untyped rows, the others for the garage's fixed engine,
    /// brake, suspension and tire rows; ResetSalvageFlags zeroes their healths.
    /// </summary>
    public static readonly Node EmptyNode = StaticEmpty(0);
    public static readonly Node EmptyEngine = StaticEmpty(2);
    public static readonly Node EmptyBrake = StaticEmpty(4);
    public static readonly Node EmptySusp = StaticEmpty(3);
    public static readonly Node EmptyTire = StaticEmpty(5);

    /// <summary>
    /// Repair cost per part type, indexed by Record.Type; types past the end cost 0 in RepairCost.
    /// </summary>
    static readonly int[] RepairCostByType = { 0, 1, 4, 3, 2, 1, 2, 2, 2, 1, 1, 2, 5, 5, 0, 18 };
    /// <summary>
    /// 104 bytes of 17-byte weapon entries written by SaveVcf.
    /// </summary>
    static readonly byte[] saveVcfWeaponBytes = new byte[104];

    /// <summary>
    /// A savegame.dir entry; Number parses the digits after save, so save012 gives 12 and a name
    /// with no number gives 0.
    /// </summary>
    public sealed class Bookmark
    {
        /// <summary>The number after the file name's "save" prefix.</summary>
        public int Number => File.Length > 4 && int.TryParse(File.AsSpan(4), out int number) ? number : 0;

        public string Description = "";
        public string File = "";
        public int Mission;
        /// <summary>
        /// Options holds only the instant-repair bit when written by Save.
        /// </summary>
        public int Result;

        public int Options;
    }

    /// <summary>One part node: its 32-byte head, followed in files by its
    /// catalog record.</summary>
    public sealed class Node
    {
        public I76Catalog.Record Record;
        /// <summary>
        /// Byte offsets in the head; Node.Write zeroes the head and writes these four, so the other
        /// head bytes are zero in files written here.
        /// </summary>
        public int Health;                 // head +0xc
        public int Status;                 // head +0x10
        public int SlotType;               // head +0x14
        public int Unknown1c;              // head +0x1c

        /// <summary>
        /// Not part of the head, so it does not survive a save.
        /// </summary>
        public int? SavedStatus;

        public const int Size = 32;

        public void Write(byte[] data, int at)
        {
            Array.Clear(data, at, Size);
            BitConverter.GetBytes(Health).CopyTo(data, at + 12);
            BitConverter.GetBytes(Status).CopyTo(data, at + 16);
            BitConverter.GetBytes(SlotType).CopyTo(data, at + 20);
            BitConverter.GetBytes(Unknown1c).CopyTo(data, at + 28);
        }

        /// <summary>
        /// Reads the head fields and the record that follows at offset 32, the layout AddNode
        /// writes.
        /// </summary>
        public static Node Read(byte[] data, int at) => new Node
        {
            Health = BitConverter.ToInt32(data, at + 12),
            Status = BitConverter.ToInt32(data, at + 16),
            SlotType = BitConverter.ToInt32(data, at + 20),
            Unknown1c = BitConverter.ToInt32(data, at + 28),
            Record = I76Catalog.Record.Read(data, at + 32),
        };
    }

    /// <summary>
    /// A growable list of part nodes.
    /// </summary>
    public sealed class PtrList
    {
        /// <summary>
        /// The storage may be longer than Count; slots past Count are null unless the setter wrote
        /// them.
        /// </summary>
        Node[] items;
        public int Count;
        /// <summary>
        /// Capacity is at least 1.
        /// </summary>
        public PtrList(int capacity = 16) { items = new Node[Math.Max(1, capacity)]; }
        public int Capacity => items.Length;

        public Node this[int index]
        {
            // Out-of-range reads give null instead of throwing; reads between Count and the
            // storage's end are allowed.
            get => index < 0 || index >= items.Length ? null : items[index];
            // Writes grow the storage but leave Count alone, so callers that fill rows by index
            // raise Count themselves.
            set { Grow(index + 1); items[index] = value; }
        }

        void Grow(int size)
        {
            // Doubles the storage, or grows straight to size when that is larger.
            if (size > items.Length) { Array.Resize(ref items, Math.Max(size, items.Length * 2)); }
        }

        /// <summary>Insert before the first node the comparer accepts, else at
        /// the end.</summary>
        public void Insert(Node node, Func<Node, Node, bool> before = null)
        {
            // Null nodes are ignored.
            if (node == null) { return; }
            int at = Count;
            if (before != null)
            {
                at = 0;
                // Without a comparer the node goes at the end; with one, before the first existing
                // node it returns true for, else at the end.
                while (at < Count && !before(items[at], node)) { at++; }
            }
            Grow(Count + 1);
            // Shifts the tail one place right to open the gap.
            for (int i = Count; i > at; i--) { items[i] = items[i - 1]; }
            items[at] = node;
            Count++;
        }

        public bool Remove(Node node)
        {
            for (int i = 0; i < Count; i++)
            {
                // Removes by reference, the first occurrence only, shifting later nodes down and
                // nulling the freed last slot.
                if (ReferenceEquals(items[i], node))
                {
                    items[i] = null;
                    for (int j = i; j < Count - 1; j++) { items[j] = items[j + 1]; }
                    items[Count - 1] = null;
                    Count--;
                    return true;
                }
            }
            return false;
        }

        public int IndexOf(Node node)
        {
            // Searches the whole storage by reference, past Count too.
            for (int i = 0; i < items.Length; i++) { if (ReferenceEquals(items[i], node)) { return i; } }
            return -1;
        }

        public void Clear()
        {
            Count = 0;
            // Empties both Count and the storage.
            Array.Clear(items, 0, items.Length);
        }

        /// <summary>The nodes in order.</summary>
        public IEnumerable<Node> Live()
        {
            // Yields entries up to Count, null ones included.
            for (int i = 0; i < Count; i++) { yield return items[i]; }
        }
    }

    /// <summary>
    /// One FieldSalvage entry; Kind is SalvageAdd's kind from 0 to 5, used to keep entries grouped.
    /// </summary>
    public struct SalvageEntry
    {
        public string File;      // lower-cased
        public int Health;       // -1 = a random health
        public int Random;
        public int Kind;
    }
}
