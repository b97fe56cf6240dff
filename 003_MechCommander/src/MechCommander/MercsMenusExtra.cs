using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MechCommander;

/// <summary>
/// The registration screen, where a new pilot enters a name and the unit's name.
/// </summary>
public sealed class MercsRegistration : MercsScreen
{
    const int Background = 24;
    const int NameLeft = 330;
    const int NameTop = 312;
    const int UnitTop = 350;
    const int MaxLength = 28;
    const int MaxWidth = 230;

    /// <summary>The unit a novice joining without contacts serves.</summary>
    const string NoviceUnit = "HANSON'S ROUGHRIDERS";

    ShellSample accept;
    MercsChatter chatter;
    int acceptPicture;
    bool nameDone = false;
    bool editing = false;
    ShellImage nameText;
    ShellImage unitText;
    string pilotName = "";
    string unitName = "";

    MercsRegistration(ShellMain shell) : base(shell, 0xC013) { }

    public static void Open(ShellMain shell, int from)
    {
        var me = new MercsRegistration(shell);
        var game = MercsGame.Current;
        me.accept = me.Sample(56, 50, false, false);
        me.Background(Background);
        var nocontacts = me.Sample(79, 50, false, false);
        me.Sample(62, 1, true, true);
        me.acceptPicture = me.Video("oraccp", 510, 441, 33, 0);
        me.Video("rcomstar", 51, 84, 4, 0);
        me.Buttons(Buttons, -1, 7);
        // The accept stays greyed out until the name is entered
        me.Menu.DisableButton(1);
        me.Menu.DisableButton(0);
        nocontacts?.Start();
        // Mode 1 starts with an empty unit name, while other modes offer the novice unit.
        me.unitName = game.Mode == 1 ? "" : NoviceUnit;
        me.unitText = me.AddText(MercsShell.Font(shell, 6), NameLeft, UnitTop, me.unitName,
            MercsShell.Colors(22));
        me.chatter = new MercsChatter(me, Chatter);
        me.Register();
    }

    protected override void Tick(float deltaTime)
    {
        chatter.Tick();

        // Only one text edit is open at a time; the edit's callback clears the flag.
        if (editing) return;
        var font = MercsShell.Font(Shell, 6);
        editing = true;
        if (!nameDone)
        {
            // The pilot's name comes first
            ShellTextEdit.Begin(Shell, font, NameLeft, NameTop, pilotName, MercsShell.Colors(17),
                MaxLength, MaxWidth, (result, text) =>
            {
                editing = false;
                // A cancelled or empty name leaves the name step open, so the prompt comes back on
                // the next tick.
                if (result != 1 || string.IsNullOrEmpty(text)) return;
                pilotName = text.ToUpperInvariant();
                nameText = AddText(font, NameLeft, NameTop, pilotName, MercsShell.Colors(22));
                nameDone = true;
                Menu.EnableButton(1);
            });
            return;
        }

        RemoveText(ref unitText);
        ShellTextEdit.Begin(Shell, font, NameLeft, UnitTop, unitName, MercsShell.Colors(17),
            MaxLength, MaxWidth, (result, text) =>
        {
            editing = false;
            var game = Game;
            if (result == 1)
            {
                // An empty unit name falls back to the novice unit only in mode 0.
                if (string.IsNullOrEmpty(text) && game.Mode == 0)
                    text = NoviceUnit;
                unitName = (text ?? "").ToUpperInvariant();
                unitText = AddText(font, NameLeft, UnitTop, unitName, MercsShell.Colors(22));
                // The screen advances only if the accept button is hit as the unit name is
                // confirmed.
                if (Hit() == 1)
                {
                    ShellVideo.SetFrame(acceptPicture, 1);
                    var next = Accept(game);
                    PlayThenGo(accept, next);
                }
            }
            else
                unitName = game.Mode == 0 ? NoviceUnit : "";
        });
    }

    int Accept(MercsGame game)
    {
        game.Registered = true;
        game.InProgress = true;
        var pilot = new MercsPilot
        {
            Name = pilotName, Mech = -1, Id = MercsMechs.NextId(), IsPlayer = true,
        };
        // All eight skills start unset at -1.
        for (int i = 0; i < 8; i++) pilot.Skills[i] = -1;
        game.Pilots.Add(pilot);
        game.UnitName = unitName;
        game.BeginCampaign();
        // Mode 0 stocks the unit with factory mechs, every hireable pilot and dealer stock. Mode 1
        // seats the pilot in the first mech, if there is one. Any other mode goes to a different
        // screen.
        switch (game.Mode)
        {
        case 0:
            game.TakeFactoryMechs();
            game.HireEveryone();
            game.TakeDealerStock();
            return 0xC026;
        case 1:
            if (game.Mechs.Count > 0)
            {
                game.Mechs[0].Pilot = pilot.Id;
                pilot.Mech = game.Mechs[0].Id;
            }
            return 0xC026;
        default:
            return 0xC029;
        }
    }

    protected override void OnClose() => chatter?.Dispose();

    static readonly MenuButton[] Buttons =
    {
        new(502, 431, 602, 472, 289, 365),
        new(502, 431, 602, 472, 289, 365),
        new(317, 196, 520, 224, 0, 0),
    };

    static readonly int[] Chatter =
    {
        105,106,107,108,109,110,111,112,113,114,
        85,86,87,88,89,90,91,92,117,
        118,118,118,118,118,118,
    };
}

/// <summary>
/// The contract office: the contract pages the unit can choose from, one at a time.
/// </summary>
public sealed class MercsContracts : MercsScreen
{
    const int Background = 33;

    // The pages' on-screen place
    const int PageLeft = 47;
    const int PageTop = 65;
    const int PageWidth = 549;
    const int PageHeight = 286;

    /// <summary>One logged contract, written out when the office opens.</summary>
    sealed class Entry
    {
        public ShellPage Page;
        public int Logo = -1;
        public int Seed = -1;
        public string Employer = "";
    }

    /// <summary>Where on the contract page each employer's logo plays.</summary>
    static (int X, int Y) LogoPlace(string employer) => employer switch
    {
        "COMSTAR" => (492, 172),
        "DRACONIS" => (402, 158),
        "FEDCOM" => (383, 146),
        "FREERASS" => (424, 160),
        _ => (0, 0),
    };

    readonly List<Entry> entries = new();

    /// <summary>Which logged contract page is up. A new campaign starts at the first one
    /// and flips through the list with the forward and back buttons; a continuing one
    /// opens the page the unit set off with, read only.</summary>
    int index = 0;
    int next = -1;
    int previous = -1;
    int acceptPicture;
    int exitPicture;
    bool reset = false;
    ShellSample exitSound;
    ShellSample flip;

    MercsContracts(ShellMain shell) : base(shell, 0xC024) { }

    public static void Open(ShellMain shell, int from)
    {
        var game = MercsGame.Current;
        var me = new MercsContracts(shell);
        me.Background(Background);
        me.Sample(72, 50, false, true);
        me.Sample(60, 30, true, true);
        me.exitSound = me.Sample(56, 50, false, false);
        me.flip = me.Sample(52, 50, false, false);
        me.Buttons(Buttons, -1, 7);
        me.next = ShellVideo.PlayInFreeSlot("ocbcn", 138, 391, Background);
        me.previous = ShellVideo.PlayInFreeSlot("ocbcp", 47, 389, Background);
        me.acceptPicture = ShellVideo.PlayInFreeSlot("ocbca", 409, 440, Background);
        me.exitPicture = me.Video("ocbce", 510, 440, Background, 0);
        // The third campaign always uses the success list when it starts fresh.
        if (game.NewCampaign && game.CampaignNumber == 3)
            game.UseSuccessList = true;
        me.Load(game);

        if (game.NewCampaign)
        {
            me.index = 0;
            if (me.entries.Count == 1)
            {
                Hide(me.next);
                Hide(me.previous);
            }
            else
                ShellVideo.Show(me.next);
            ShellVideo.Show(me.acceptPicture);
        }
        else
        {
            me.index = game.NextMission;
            Hide(me.next);
            Hide(me.previous);
            Hide(me.acceptPicture);
        }
        me.ShowEntry();
        me.Register();
    }

    /// <summary>Hides the picture in a video slot.</summary>
    static void Hide(int slot) => ShellVideo.SetFlags(slot, 32, 32);

    void Load(MercsGame game)
    {
        var list = game.UseSuccessList ? game.SuccessMissions : game.FailMissions;
        for (int i = 0; i < list.Count; i++)
        {
            // Replaying the seed the office first rolled brings back the same
            // generated contract
            if (game.ContractsSeeded && game.ContractSeeds[i] >= 0)
                MercsRandom.Seed(game.ContractSeeds[i]);
            var entry = new Entry();
            var text = MercsContractText.Load(list[i], game, out entry.Employer, out entry.Seed);
            entry.Page = MercsText.Page(Shell, text, 11,
                MercsShell.Colors(22), PageLeft, PageTop, PageWidth, PageHeight);
            entry.Page.Hide();
            // Remember what the first load rolled
            if (!game.ContractsSeeded) game.ContractSeeds[i] = entry.Seed;

            // Each contract gets its employer's logo, hidden until its page comes up
            var employer = entry.Employer.ToUpperInvariant();
            if (employer.Length > 0)
            {
                var (x, y) = LogoPlace(employer);
                entry.Logo = ShellVideo.PlayInFreeSlot(employer, x, y, 97);
                if (entry.Logo >= 0) Hide(entry.Logo);
            }
            entries.Add(entry);
        }
    }

    void ShowEntry()
    {
        // Only the one contract in front
        foreach (var entry in entries)
        {
            entry.Page.Hide();
            if (entry.Logo >= 0) Hide(entry.Logo);
        }
        // Every page is hidden first, so an index out of range leaves the office blank.
        if (index < 0 || index >= entries.Count) return;
        entries[index].Page.Restart();
        if (entries[index].Logo >= 0) ShellVideo.Show(entries[index].Logo);
    }

    protected override void Tick(float deltaTime)
    {
        var game = Game;
        if (reset)
        {
            reset = false;
            ShellVideo.SetFrame(previous, 0);
            ShellVideo.SetFrame(next, 0);
            ShellVideo.SetFrame(acceptPicture, 0);
        }
        if (index >= 0 && index < entries.Count)
        {
            entries[index].Page.TypeStep();
            entries[index].Page.Flush();
        }
        var pick = Hit();
        if (!Clicked) return;
        switch (pick)
        {
        // Accepting is only possible on a new campaign; a continuing one shows its page read only.
        case 0:
            if (game.NewCampaign)
            {
                ShellVideo.SetFrame(acceptPicture, 1);
                AcceptContract(game);
                PlayThenGo(exitSound, 0xC021);
            }
            break;
        case 1:
            ShellVideo.SetFrame(exitPicture, 1);
            PlayThenGo(exitSound, 0xC021);
            break;
        case 2:
            if (game.NewCampaign)
            {
                if (entries.Count > 1) ShellVideo.Show(next);
                ShellVideo.SetFrame(previous, 1);
                flip?.Start();
                reset = true;
                index--;
                // The back button is hidden once the first page is up; stepping back from page 0
                // keeps it at 0 without redrawing.
                if (index < 1) Hide(previous);
                if (index < 0)
                {
                    index = 0;
                    break;
                }
                ShowEntry();
            }
            break;
        case 3:
            if (game.NewCampaign)
            {
                if (entries.Count > 1) ShellVideo.Show(previous);
                ShellVideo.SetFrame(next, 1);
                flip?.Start();
                reset = true;
                index++;
                // The forward button hides on the last page; a click past the end is clamped back
                // to it.
                if (entries.Count - 1 <= index) Hide(next);
                if (index < entries.Count)
                {
                    ShowEntry();
                    break;
                }
                index = entries.Count - 1;
                Hide(next);
            }
            break;
        }
    }

    /// <summary>Takes the page in front as the next mission and marks the campaign
    /// under way.</summary>
    void AcceptContract(MercsGame game)
    {
        game.NewCampaign = false;
        game.NextMission = index;
        var entry = index >= 0 && index < entries.Count ? entries[index] : null;
        // A generated contract keeps the seed it was rolled with
        if (entry != null && entry.Seed >= 0)
        {
            game.RandomSeed = entry.Seed;
            // The digit after RAN picks the generated mission
            var names = game.UseSuccessList ? game.SuccessMissions : game.FailMissions;
            var name = index < names.Count ? names[index].ToUpperInvariant() : "";
            // Only a name whose fourth character is a digit after RAN sets the digit; any other
            // name keeps the previous value.
            if (name.Contains("RAN") && name.Length > 3 && char.IsDigit(name[3]))
                game.RandomDigit = name[3] - '0';
        }
        game.InProgress = true;
    }

    protected override void OnClose()
    {
        // Closing marks the seeds as recorded, so later visits regenerate the same contracts.
        Game.ContractsSeeded = true;
        foreach (var entry in entries) entry.Page.Dispose();
        entries.Clear();
    }

    static readonly MenuButton[] Buttons =
    {
        new(401, 431, 500, 473, 0, 0), new(501, 431, 602, 473, 0, 0),
        new(36, 379, 129, 426, 0, 0), new(130, 379, 227, 426, 0, 0),
    };
}

/// <summary>
/// Fetches a contract's briefing text. A <c>RAN…</c> contract has its mission generated
/// from the digit of its name and then shows the <c>RND…</c> briefing of that digit.
/// </summary>
public static class MercsContractText
{
    /// <summary>The text a contract page shows, with the employer read for its logo.</summary>
    public static string Load(string name, MercsGame game, out string employer, out int seed)
    {
        employer = "";
        seed = -1;
        if (string.IsNullOrEmpty(name)) return "";
        // A generated contract's briefing lies loose beside the campaign files
        var data = name.StartsWith("RND", StringComparison.OrdinalIgnoreCase)
            ? MercsFiles.LooseBwd(name) : MercsFiles.Bwd(name);
        if (data == null) return "No Contract on File for: " + name + "\\n\\n";
        var briefing = "";
        // The chunk walk is bounded by the length held at offset 4, capped at the data size so a
        // bad header cannot read past the end.
        int animLength = Math.Min(BitConverter.ToInt32(data, 4), data.Length);
        // Chunks start after a twelve-byte header. Each has a four-byte tag followed by a
        // four-byte size that includes those eight bytes.
        int at = 12;
        while (at + 8 <= animLength)
        {
            var tag = System.Text.Encoding.ASCII.GetString(data, at, 4);
            int size = BitConverter.ToInt32(data, at + 4);
            if (tag == "CPGN")
            {
                employer = MercsGame.Str(data, at + 144, 16);
                if (name.StartsWith("RAN", StringComparison.OrdinalIgnoreCase))
                {
                    // The digit after RAN is the generated mission's number
                    int digit = name.Length > 3 && char.IsDigit(name[3]) ? name[3] - '0' : 0;
                    if (MercsRandomMissions.MakeContract(game, digit,
                        MercsGame.S32(data, at + 100), MercsGame.S32(data, at + 104), out seed) != null)
                    {
                        // The generated contract is read back from its own briefing
                        return Load(string.Format("RND{0}{1}", digit,
                            name.Length > 4 ? name.Substring(4) : ""), game, out employer, out _);
                    }
                }
                // A CPGN chunk is stepped over by a fixed 160 bytes, whatever its size field says.
                at += 160;
            }
            else
            {
                if (tag == "CTNT")
                    briefing = MercsGame.Str(data, at + 8, size - 8);
                // A zero or negative size would never advance, so the walk stops there.
                if (size <= 0) break;
                at += size;
            }
        }
        return MercsText.Expand(briefing);
    }
}

/// <summary>
/// The newspaper between missions, with its exit button. After the last single-mech
/// campaign a letter clip plays before the page comes up.
/// </summary>
public sealed class MercsNews : MercsScreen
{
    const int Background = 36;

    ShellPage page;
    ShellSample ambience;
    ShellSample exitSound;
    MercsChatter chatter;
    int exitPicture;
    bool letterShown = false;
    int letter = -1;

    MercsNews(ShellMain shell) : base(shell, 0xC026) { }

    public static void Open(ShellMain shell, int from)
    {
        var game = MercsGame.Current;
        var me = new MercsNews(shell);
        me.Background(Background);
        me.Buttons(Buttons, -1, 7);
        me.Menu.DisableButton(1);
        me.page = MercsText.Page(shell, MercsText.Expand(game.News), 11,
            MercsShell.Colors(17), 34, 67, 429, 378);
        me.exitPicture = me.Video("nsexit", 523, 438, 33, 0);

        // The letter clip plays first, and the page types out when it finishes
        if (game.CampaignNumber == 3 && game.Mode == 1)
        {
            me.letter = me.Video("mletter", 0, 0, 4, 1000);
            me.page.Hide();
        }
        else
        {
            me.letterShown = true;
            me.ambience = me.Sample(62, 1, true, true);
            me.exitSound = me.Sample(56, 50, false, false);
            me.page.Restart();
        }
        me.chatter = new MercsChatter(me, Chatter);
        me.Register();
    }

    protected override void Tick(float deltaTime)
    {
        // The chatter is held back while the letter clip plays.
        if (letter < 0) chatter.Tick();
        // When the letter finishes, its slot is closed and the ambience and exit sound start, as
        // they would have at opening.
        if (letter >= 0 && !ShellVideo.IsPlaying(letter))
        {
            CloseVideo(letter);
            letter = -1;
            ambience = Sample(62, 1, true, true);
            exitSound = Sample(56, 50, false, false);
            page.Restart();
        }
        if (letter < 0)
        {
            page.TypeStep();
            page.Flush();
        }
        if (Hit() == 0 && Clicked)
        {
            ShellVideo.SetFrame(exitPicture, 1);
            PlayThenGo(exitSound, 0xC01C);
        }
    }

    protected override void OnClose()
    {
        chatter?.Dispose();
        page?.Dispose();
    }

    static readonly MenuButton[] Buttons = { new(510, 423, 621, 474, 0, 0), new(493, 3, 623, 402, 0, 0) };

    static readonly int[] Chatter = { 105,106,107,108,109,110,111,112,113,114,
                                      85,86,87,88,89,90,91,92,117,
                                      118,118,118,118,118,118 };
}

/// <summary>
/// The mech lab screen: a mech's engine, jump jets, weapons, armor, ammo and heat sinks,
/// with the mass, heat and speed summaries that follow from each change.
/// </summary>
public static class MercsMechLab
{
    /// <summary>Where the last damping run left off, so successive runs on an over-mass
    /// mech trim different locations rather than stalling on one.</summary>
    static int armorTrimLocation = 0;

    /// <summary>Clears the trim position when the engine starts up.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        armorTrimLocation = 0;
    }

    /// <summary>A mech without a repair flag counts as a Clan design.</summary>
    static bool Clan(MercsMech mech) => mech.Repairable == 0;

    /// <summary>Updates the engine, jump jet, weapon, armour and ammo masses and the
    /// totals after any change.</summary>
    public static void Recompute(MercsMech mech)
    {
        UpdateEngine(mech);
        UpdateJumpJets(mech);
        UpdateWeaponMass(mech);
        UpdateArmorMass(mech);
        UpdateAmmoMass(mech);
        UpdateTotals(mech);
    }

    public static void UpdateEngine(MercsMech mech)
    {
        var v = mech.Variant;
        // The engine table is indexed by the code modulo 10000, so code 250 and code 10250 share a
        // rating.
        var engine = MechLab.Engines[v.Engine % 10000];
        v.EngineRating = engine.Rating;
        // Engine codes of 10000 and above index the same engine table entry as code % 10000, weigh
        // half as much and take 7 slots; for example 10250 reads entry 250 at half weight.
        v.EngineMass = v.Engine > 9999 ? engine.Weight / 2 : engine.Weight;
        v.XlSlots = v.Engine >= 10000 ? 7 : 0;
        v.MassLessEngine = v.MaxMass - v.EngineMass;
    }

    public static void UpdateSpeed(MercsMech mech)
    {
        var v = mech.Variant;
        // A zero mass is forced to 1 so the division below cannot throw, and the variant keeps
        // that 1 afterwards.
        if (v.MaxMass == 0) v.MaxMass = 1;
        // Masses are kept in hundredths of a tonne, so rating 300 on a 6000 mech gives a walking
        // speed of 300 * 100 / 6000 = 5.
        v.WalkingSpeed = v.EngineRating * 100 / v.MaxMass;
        // Running speed is one and a half times walking speed, rounded half up: walking 5 gives
        // (15 + 1) / 2 = 8.
        v.RunningSpeed = (v.WalkingSpeed * 3 + 1) / 2;
    }

    /// <summary>Caps the jump jets at the walking speed and weighs each by the mech's
    /// weight class.</summary>
    public static void UpdateJumpJets(MercsMech mech)
    {
        var v = mech.Variant;
        UpdateSpeed(mech);
        while (v.WalkingSpeed < v.JumpJets) v.JumpJets--;
        // Weight class limits are in hundredths of a tonne: up to 55 tonnes a jet weighs half a
        // tonne (50), up to 85 tonnes one tonne, and above that two tonnes.
        if (v.MaxMass < 5501) v.JumpJetUnitMass = 50;
        else if (v.MaxMass < 8501) v.JumpJetUnitMass = 100;
        else v.JumpJetUnitMass = 200;
        v.JumpJetMass = v.JumpJets * v.JumpJetUnitMass;
    }

    public static void UpdateWeaponMass(MercsMech mech)
    {
        var v = mech.Variant;
        v.WeaponMass = 0;
        for (int i = 0; i < v.Weapons.Length; i++)
        {
            if (v.Weapons[i] == -1) continue;
            // A weapon entry holds the type times 100, so 1203 is type 12.
            v.WeaponMass += WeaponMass(v.Weapons[i] / 100);
        }
    }

    /// <summary>
    /// An out-of-range type weighs nothing, which also covers the -1 slots.
    /// </summary>
    public static int WeaponMass(int type) =>
        type < 0 || type >= MechLab.Weapons.Length ? 0 : MechLab.Weapons[type].Mass;

    public static int WeaponCriticals(int type) =>
        type < 0 || type >= MechLab.Weapons.Length ? -1 : MechLab.Weapons[type].Criticals;

    public static void UpdateArmorMass(MercsMech mech)
    {
        var v = mech.Variant;
        int total = 0;
        foreach (var loc in v.Armor) total += loc.Front + (loc.Rear >= 0 ? loc.Rear : 0);
        // Ferro-fibrous packs more points into a tonne than ordinary armour,
        // and the Clans' more still
        double factor = v.FerroFibrous == 1
            ? Clan(mech) ? 0.052083333333333336 : 0.055803571428571425
            : 0.0625;
        // The factor is tonnes per armour point, scaled by 100 into hundredths: 160 points of
        // standard armour give 160 * 0.0625 * 100 = 1000, ten tonnes.
        int weighted = (int)(total * factor * 100);
        // The weighted mass is doubled and 50 added before rounding, and then halved, so the
        // result lands on a half-tonne step set by RoundDownTons.
        int rounded = MechLab.RoundDownTons(weighted * 2 + 50);
        v.ArmorMass = rounded / 2;
    }

    /// <summary>Each loaded ammo slot weighs a tonne.</summary>
    public static void UpdateAmmoMass(MercsMech mech)
    {
        var v = mech.Variant;
        v.AmmoMass = 0;
        foreach (int ammo in v.Ammo)
            if (ammo != -1) v.AmmoMass += 100;
    }

    /// <summary>
    /// The gyro weighs the engine rating over a hundred, rounded up, and the cockpit
    /// three tonnes.
    /// </summary>
    public static void UpdateTotals(MercsMech mech)
    {
        var v = mech.Variant;
        // The rating times 0.01 times 100 is the rating again in hundredths, so rating 250 gives
        // 250 before RoundUpTons rounds it up.
        v.GyroMass = MechLab.RoundUpTons((int)(v.EngineRating * 0.01 * 100));
        v.CockpitMass = 300;
        // Internal structure is a tenth of the mech's mass, or a twentieth with endo steel; a 6000
        // mech has 600, or 300.
        v.InternalMass = v.MaxMass / (v.EndoSteel == 0 ? 10 : 20);
        v.UsedMass = v.JumpJetMass + v.HeatSinkMass + v.EquipmentMass + v.WeaponMass +
                     v.ArmorMass + v.AmmoMass + v.EngineMass + v.GyroMass +
                     300 + v.InternalMass - MechLab.DamperCredit(v);
        v.FreeMass = v.MaxMass - v.UsedMass;
        UpdateSpeed(mech);
    }

    public static void UpdateHeatSinks(MercsMech mech)
    {
        var v = mech.Variant;
        // The engine covers one heat sink per 25 rating and ten come built in; the rest are
        // external, and the count never drops below zero.
        v.ExternalHeatSinks = v.HeatSinkMass / 100 - v.EngineRating / 25 + 10;
        if (v.ExternalHeatSinks < 0) v.ExternalHeatSinks = 0;
    }

    /// <summary>Works out how many armour points the armour mass buys, and trims the
    /// allocation back when it holds more, walking the locations from the rotating
    /// <c>armorTrimLocation</c> so successive runs do not stall.</summary>
    public static void UpdateArmor(MercsMech mech)
    {
        var v = mech.Variant;
        double fullFactor = Clan(mech) ? 1.2 : 1.12;
        // Armour mass is in hundredths, so mass * 16 / 100 is points at 16 per tonne.
        // Ferro-fibrous scales that by 1.12, or 1.2 for a Clan mech.
        int massScale = v.FerroFibrous == 0 ? v.ArmorMass * 16
                                            : (int)(v.ArmorMass * fullFactor * 16);
        // Adding 49 before dividing rounds the point count up unless the remainder is below 51:
        // 1000 hundredths gives (16000 + 49) / 100 = 160.
        v.ArmorFactor = (massScale + 49) / 100;
        v.ArmorAllocated = 0;
        foreach (var loc in v.Armor)
        {
            v.ArmorAllocated += loc.Front;
            // A negative rear value marks a location with no rear armour, so it does not count.
            if (loc.Rear >= 0) v.ArmorAllocated += loc.Rear;
        }
        // Trimming takes one front point and then one rear point per location, stopping as soon as
        // the allocation fits. It resumes from the static position on later calls, so repeated
        // passes spread the cuts around the mech.
        while (v.ArmorFactor < v.ArmorAllocated)
        {
            var loc = v.Armor[armorTrimLocation];
            if (loc.Front > 0) { loc.Front--; v.ArmorAllocated--; }
            // The check comes between the front and rear cuts so no more is taken than the excess.
            if (v.ArmorAllocated <= v.ArmorFactor) break;
            if (loc.Rear > 0) { loc.Rear--; v.ArmorAllocated--; }
            // The index wraps over the eight locations that Armor holds.
            armorTrimLocation = (armorTrimLocation + 1) % Locations;
        }
    }

    const int Locations = 8;

    /// <summary>Packs each location's front and rear armour, each with its internal
    /// structure, over five into two nibbles, keeping the flags' high byte.</summary>
    public static void UpdateDamageScales(MercsMech mech)
    {
        for (int i = 0; i < Locations; i++)
        {
            var loc = mech.Variant.Armor[i];
            // Only the high byte of the existing flags survives. The low nibbles are rewritten and
            // bit 11 is always set.
            int mod = mech.LocationFlags[i] & 0xFF00;
            // Each scale is clamped to 0..15 so that it fits its nibble: 60 front plus 20 internal
            // gives 80 / 5 = 16, which becomes 15.
            int front = Math.Max(0, Math.Min((loc.Front + loc.Internal) / 5, 15));
            int rear = Math.Max(0, Math.Min((loc.Rear + loc.Internal) / 5, 15));
            mech.LocationFlags[i] = (ushort)(mod | front | (rear << 4) | (1 << 11));
        }
    }

    /// <summary>
    /// Costs a refit by how much armour it moves and how many critical table cells it
    /// changes.
    /// </summary>
    public static int Cost(MercsMech mech, MercsMech before)
    {
        int armor = 0;
        int criticals = 0;
        for (int i = 0; i < Locations; i++)
        {
            var now = mech.Variant.Armor[i];
            var was = before.Variant.Armor[i];
            // Only the net change in a location's front-plus-rear total is charged, so moving
            // points from front to rear in one location costs nothing.
            armor += Math.Abs(was.Front - now.Front - now.Rear + was.Rear);

            for (int c = 0; c < 12; c++)
            {
                int type = mech.Variant.Criticals[i, c];
                int old = before.Variant.Criticals[i, c];
                if (type == old) continue;
                // An unset cell becoming empty costs nothing
                if (type == 0 && old == -1) continue;
                criticals++;
            }
        }
        // Each net armour point costs 625, and each changed critical cell 50000.
        return armor * 625 +
               criticals * 50000;
    }

    public static readonly int[] EquipmentCriticals =
        { -1, 1, 2, -1, -1, 1, 1, -1, -1, -1, 1, 0 };
}
