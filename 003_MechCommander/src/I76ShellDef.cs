/*
 * Holds one shell vehicle as a fixed 2244-byte blob and reads and writes its fields through
 * BitConverter at fixed offsets. LoadVcf has Read parse the .vcf chunks, which also loads the
 * referenced .vdf, wheel and weapon files from I76Catalog.Archive and sums their weights. It then
 * lays the slots out in a fixed order: engine, suspension and brakes, then wheels, weapons and
 * specials, followed by the slot count, defenses, weight and mass. From builds the blob by running
 * a vehicle definition's own .vcf output through LoadVcf, and ToVehicleDef walks the slots by type
 * to rebuild a definition, matching each slot name against the catalog records.
 */
using System;
using UnityEngine;

/// <summary>
/// The shell vehicle editor's working model for one .vcf, held as a fixed-size blob.
/// LoadVcf() pulls the referenced parts in out of the archive.
///
/// Blob layout:
///     0       name                char[20]
///     20      variant             char[20]
///     40      tag                 char[16]
///     56      flag                int
///     60      slot_count          int
///     64      slots               [30] of { type, code[16], x, y, 0 } (32 bytes)
///     1024    names               [30][30] slot name
///     1924    ids                 [30] hardpoint id
///     2044    defense             int[9]
///     2076    pool                int
///     2080    vdf                 char[13]
///     2093    vtf                 char[13]
///     2106    axles               [3][13]
///     2148    hloc                int count, [7][3]
///     2236    total_weight        float
///     2240    mass                float
/// </summary>
public sealed class I76ShellDef
{
    /// <summary>
    /// Equals MassAt plus the 4 bytes of the final float, so the mass field ends exactly at the end
    /// of the blob.
    /// </summary>
    public const int Size = 2244;
    public const int MaxSlots = 30;
    public const int SlotSize = 32;
    public const int NameSize = 30;
    /// <summary>
    /// The 30 slots of 32 bytes starting at 64 end at 1024 (NamesAt), the 30 names of 30 bytes end
    /// at 1924 (IdsAt), and 30 four-byte ids end at 2044.
    /// </summary>
    const int SlotsAt = 64;
    const int NamesAt = 1024;
    const int IdsAt = 1924;
    const int DefenseAt = 2044;
    const int PoolAt = 2076;
    const int VdfAt = 2080;
    const int VtfAt = 2093;
    const int AxlesAt = 2106;
    const int HlocCountAt = 2148;
    /// <summary>
    /// The seven 12-byte hloc entries starting at 2152 end at 2236, which is TotalWeightAt.
    /// </summary>
    const int HlocAt = 2152;
    const int TotalWeightAt = 2236;
    const int MassAt = 2240;

    /// <summary>
    /// The whole model is this one array, so CopyFrom or LoadVcf change every property at once.
    /// </summary>
    public readonly byte[] Bytes = new byte[Size];

    int Int(int at) { return BitConverter.ToInt32(Bytes, at); }
    void SetInt(int at, int value) { BitConverter.GetBytes(value).CopyTo(Bytes, at); }
    string Str(int at, int length) { return I76Catalog.Text(Bytes, at, length); }
    /// <summary>
    /// Writes at most room-1 ASCII bytes and then a terminator, so room 30 with a 40-character text
    /// stores 29 bytes and puts the 0 at at+29. A null text writes only the terminator, and bytes
    /// past the terminator keep their old values.
    /// </summary>
    void Strcpy(int at, string text, int room)
    {
        byte[] chars = System.Text.Encoding.ASCII.GetBytes(text ?? "");
        int take = Math.Min(chars.Length, room - 1);
        Array.Copy(chars, 0, Bytes, at, take);
        Bytes[at + take] = 0;
    }

    public string Name { get { return Str(0, 20); } }
    public string Variant { get { return Str(20, 20); } }
    public int Flag38 { get { return Int(56); } set { SetInt(56, value); } }
    public int SlotCount { get { return Int(60); } set { SetInt(60, value); } }

    // ---- slots -------------------------------------------------------
    public int SlotType(int slot) { return Int(SlotsAt + slot * SlotSize); }
    public void SetSlotType(int slot, int type) { SetInt(SlotsAt + slot * SlotSize, type); }
    public string SlotCode(int slot) { return Str(SlotsAt + slot * SlotSize + 4, 16); }
    public string SlotName(int slot) { return Str(NamesAt + slot * NameSize, 30); }
    public void SetSlotName(int slot, string name) { Strcpy(NamesAt + slot * NameSize, name, NameSize); }
    public int HardpointId(int slot) { return Int(IdsAt + slot * 4); }
    public void SetHardpointId(int slot, int id) { SetInt(IdsAt + slot * 4, id); }

    // ---- doubles -----------------------------------------------------
    public int Defense(int i) { return Int(DefenseAt + i * 4); }
    public void SetDefense(int i, int value) { SetInt(DefenseAt + i * 4, value); }
    public int Pool { get { return Int(PoolAt); } set { SetInt(PoolAt, value); } }
    public string Vdf { get { return Str(VdfAt, 13); } }
    public string Vtf { get { return Str(VtfAt, 13); } }
    /// <summary>
    /// Pair runs from 0 to 2 and gives a 13-byte wheel filename that LoadVcf writes as stem plus
    /// ".wdf".
    /// </summary>
    public string Axle(int pair) { return Str(AxlesAt + pair * 13, 13); }
    public int HlocCount { get { return Int(HlocCountAt); } }
    /// <summary>
    /// Each entry holds three ints: id, sub and type, in that order.
    /// </summary>
    public (int id, int sub, int type) Hloc(int k)
    {
        return (Int(HlocAt + k * 12), Int(HlocAt + k * 12 + 4), Int(HlocAt + k * 12 + 8));
    }
    public float TotalWeight
    {
        get { return BitConverter.ToSingle(Bytes, TotalWeightAt); }
        set { BitConverter.GetBytes(value).CopyTo(Bytes, TotalWeightAt); }
    }
    public float Mass { get { return BitConverter.ToSingle(Bytes, MassAt); } }

    /// <summary>
    /// Copies the raw 32-byte slot record, so the destination needs 32 bytes of room from at.
    /// </summary>
    public void CopySlot(int slot, byte[] to, int at)
    {
        Array.Copy(Bytes, SlotsAt + slot * SlotSize, to, at, SlotSize);
    }
    public static bool InSlots(int slot) { return slot >= 0 && slot < MaxSlots; }

    /// <summary>Adopt already-serialized bytes.</summary>
    public void CopyFrom(byte[] data, int at)
    {
        Array.Copy(data, at, Bytes, 0, Size);
    }

    /// <summary>Fill this model in from a .vcf.</summary>
    public bool LoadVcf(byte[] vcf)
    {
        // Read returns null for a null input, for a file without a VCFC chunk, or when the
        // referenced .vdf cannot be read.
        VcfRead read = Read(vcf);
        if (read == null)
        {
            Debug.LogWarning("I76ShellDef: Error loading shell vehicle");
            return false;
        }

        Strcpy(0, read.VdfName, Size);
        Strcpy(20, read.Variant, Size);
        Strcpy(VdfAt, read.Vdf, Size);
        Strcpy(VtfAt, read.Vtf, Size);

        // The tag at 40 and the flag at 56 get fixed values, and slot 0 gets type 2, which
        // ToVehicleDef maps back to the engine.
        System.Text.Encoding.ASCII.GetBytes("doarmel\0").CopyTo(Bytes, 40);
        SetInt(56, 1);
        SetInt(SlotsAt, 2);

        System.Text.Encoding.ASCII.GetBytes("ENGINE\0").CopyTo(Bytes, SlotsAt + 4);
        SetInt(SlotsAt + 28, 0);
        // Slot positions come from 16-bit values in the VSHL chunk: the engine at 13 and 15, the
        // suspension at 17 and 19, and the brakes at 41 and 43. The last of these ends exactly at
        // byte 45, the length of Vshl.
        SetInt(SlotsAt + 20, BitConverter.ToUInt16(read.Vshl, 13));
        SetInt(SlotsAt + 24, BitConverter.ToUInt16(read.Vshl, 15));
        Strcpy(NamesAt, read.EngineName, Size);

        SetInt(SlotsAt + 1 * SlotSize, 3);
        System.Text.Encoding.ASCII.GetBytes("SUSP\0").CopyTo(Bytes, SlotsAt + 1 * SlotSize + 4);
        SetInt(SlotsAt + 1 * SlotSize + 28, 0);
        SetInt(SlotsAt + 1 * SlotSize + 20, BitConverter.ToUInt16(read.Vshl, 17));
        SetInt(SlotsAt + 1 * SlotSize + 24, BitConverter.ToUInt16(read.Vshl, 19));
        Strcpy(NamesAt + 1 * 30, read.SuspName, Size);

        SetInt(SlotsAt + 2 * SlotSize, 4);
        System.Text.Encoding.ASCII.GetBytes("BRAKE\0").CopyTo(Bytes, SlotsAt + 2 * SlotSize + 4);
        SetInt(SlotsAt + 2 * SlotSize + 28, 0);
        SetInt(SlotsAt + 2 * SlotSize + 20, BitConverter.ToUInt16(read.Vshl, 41));
        SetInt(SlotsAt + 2 * SlotSize + 24, BitConverter.ToUInt16(read.Vshl, 43));
        Strcpy(NamesAt + 2 * 30, read.BrakeName, Size);

        // Axles: present-and-named pairs only, each with its two matching wheel slots
        int slot = 3;
        // Wheel w belongs to pair w/2, and even w takes the right-hand code. A pair with no name
        // adds no slots. For example, if pairs 0 and 2 are named and pair 1 is not, the wheels
        // fill slots 3 to 6 as FR, FL, BR, BL and slot ends at 7.
        for (int w = 0; w < 6; w++)
        {
            int pair = w / 2;
            if (string.IsNullOrEmpty(read.PairName[pair])) continue;
            // The axle filename is written once per pair, on its even wheel; at 8 stem characters
            // plus ".wdf" it takes 12 bytes, which leaves room for the terminator in the 13-byte
            // field.
            if ((w & 1) == 0)
            {
                string stem = read.PairStem[pair] ?? "";
                if (stem.Length > 8) stem = stem.Substring(0, 8);
                Strcpy(AxlesAt + pair * 13, stem + ".wdf", Size);
            }
            int so = SlotsAt + slot * SlotSize;
            SetInt(so, 5);
            System.Text.Encoding.ASCII.GetBytes(WheelCodes[w] + "\0").CopyTo(Bytes, so + 4);
            // Wloc holds six 56-byte wheel records (336 bytes), with x and y at bytes 52 and 54 of
            // each.
            SetInt(so + 20, BitConverter.ToUInt16(read.Wloc, w * 56 + 52));
            SetInt(so + 24, BitConverter.ToUInt16(read.Wloc, w * 56 + 54));
            Strcpy(NamesAt + slot * 30, read.PairName[pair], Size);
            SetInt(so + 28, 0);
            slot++;
        }

        // Weapons: WEPN order is the binding order
        for (int i = 0; i < read.WeaponCount && slot < MaxSlots; i++)
        {
            HlocEntry h = i < read.Hlocs.Length ? read.Hlocs[i] : new HlocEntry();
            int so = SlotsAt + slot * SlotSize;
            int type;
            // Hloc type 4 maps to slot type 8, type 6 to 10 for sub 3 or 9 for sub 4, and type 3
            // to 11; anything else maps to 7. Type 6 with any other sub returns false with the
            // blob only partly written.
            if (h.Type == 4) type = 8;                       // dropper
            else if (h.Type == 6)
            {
                if (h.Sub == 3) type = 10;
                else if (h.Sub == 4) type = 9;
                else { Debug.LogError("I76ShellDef: ERROR weapon has handgun class but bad sub"); return false; }
            }
            else if (h.Type == 3) type = 11;
            else type = 7;
            if (slot < SlotSize)
            {
                SetInt(so, type);
                SetInt(so + 20, h.X);
                SetInt(so + 24, h.Y);
            }
            // Only the first seven weapons are stored in the hloc table, but HlocCount is later
            // set to the full weapon count, so readers clamp it to 7 as ToVehicleDef does.
            if (i < 7)
            {
                SetInt(HlocAt + i * 12, h.Id);
                SetInt(HlocAt + i * 12 + 4, h.Sub);
                SetInt(HlocAt + i * 12 + 8, h.Type);
            }
            // The code field gets the hardpoint's name and the slot name gets the weapon file's
            // name, or "EMPTY" when no WEPN chunk matched this hardpoint.
            if (slot < SlotSize) Strcpy(so + 4, h.Name, Size - so - 4);
            SetInt(IdsAt + slot * 4, h.Id);
            Strcpy(NamesAt + slot * 30, string.IsNullOrEmpty(h.Gdf) ? "EMPTY" : h.Gdf, Size);
            if (slot < SlotSize) SetInt(so + 28, 0);
            slot++;
        }
        SetInt(HlocCountAt, read.WeaponCount);

        // Specials; an empty SPEC clears its slot.
        int specialSlot = slot;
        for (int s = 0; s < 3; s++, specialSlot++)
        {
            int spec = read.Specials[s];
            if (spec == 0)
            {
                if (specialSlot < MaxSlots) { SetInt(SlotsAt + specialSlot * SlotSize, 0); Bytes[SlotsAt + specialSlot * SlotSize + 4] = 0; }
                if (specialSlot < MaxSlots) Bytes[NamesAt + specialSlot * NameSize] = 0;
                continue;
            }
            // A value outside 1 to 9 still takes a slot of type 12, but with an empty name.
            string specName = spec > 0 && spec < SpecialNames.Length ? SpecialNames[spec] : "";
            if (slot < MaxSlots)
            {
                int so = SlotsAt + slot * SlotSize;
                SetInt(so, 12);
                Strcpy(so + 4, specName, Size - so - 4);
                SetInt(so + 28, 0);
                Strcpy(NamesAt + slot * 30, specName, Size);
                slot++;
            }
        }
        // The count covers the filled slots only, not the cleared special positions after them.
        SetInt(60, slot);

        // Armor, reordered
        for (int i = 0; i < 9; i++) SetInt(DefenseAt + i * 4, 0);
        // Armor index i goes to defense index order[i], which swaps 1 with 2 and 5 with 6; for
        // example, read.Armor[1] lands in Defense(2).
        int[] order = { 0, 2, 1, 3, 4, 6, 5, 7, 8 };
        for (int i = 0; i < 9; i++) SetInt(DefenseAt + order[i] * 4, read.Armor[i]);

        // TotalWeight is the sum built in Read, while Mass is the .vdf's own value.
        BitConverter.GetBytes(read.Weight).CopyTo(Bytes, TotalWeightAt);
        BitConverter.GetBytes(read.Mass).CopyTo(Bytes, MassAt);
        return true;
    }

    /// <summary>
    /// Index w is both the w-th Wloc record and the w-th entry of car.Tires, so the order here ties
    /// the two together.
    /// </summary>
    static readonly string[] WheelCodes = { "WHL FR", "WHL FL", "WHL MR", "WHL ML", "WHL BR", "WHL BL" };

    /// <summary>
    /// Scratch values that Read gathers from the .vcf and the files it names; LoadVcf uses them
    /// once.
    /// </summary>
    sealed class VcfRead
    {
        public readonly int[] Armor = new int[9];
        public string Variant = "";
        public string Vdf = "", Vtf = "", VdfName = "";
        public int WeaponCount;
        public readonly byte[] Vshl = new byte[45];
        public readonly byte[] Wloc = new byte[336];
        public float Weight, Mass;
        public readonly string[] PairStem = new string[3];
        public readonly string[] PairName = new string[3];
        public readonly float[] PairWeight = new float[3];
        public string EngineName = "", SuspName = "", BrakeName = "";
        public int HlocCount;
        /// <summary>
        /// Seven entries are preallocated, which is the most HLOC chunks ReadVdf will store.
        /// </summary>
        public readonly HlocEntry[] Hlocs = { new HlocEntry(), new HlocEntry(), new HlocEntry(), new HlocEntry(), new HlocEntry(), new HlocEntry(), new HlocEntry() };
        public readonly int[] Specials = new int[3];
    }

    static VcfRead Read(byte[] vcf)
    {
        if (vcf == null) return null;
        VcfRead s = new VcfRead();
        bool sawC = false;
        foreach (var (tag, body, avail) in I76Catalog.Chunks(vcf))
        {
            if (tag == "VCFC")
            {
                sawC = true;
                // VCFC body offsets: variant at 0, vdf at 16, vtf at 29, engine, suspension and
                // brake ids at 42, 46 and 50, wheel files at 54+13p, and nine armor ints from 93.
                s.Variant = I76Catalog.Text(vcf, body, 16);
                s.Vdf = I76Catalog.Text(vcf, body + 16, 13);
                s.Vtf = I76Catalog.Text(vcf, body + 29, 13);
                // Armor reading stops where the file ends, and any entries not read stay 0.
                for (int i = 0; i < 9 && body + 93 + i * 4 + 4 <= vcf.Length; i++)
                    s.Armor[i] = BitConverter.ToInt32(vcf, body + 93 + i * 4);
                // ReadVdf sets Weight to the .vdf mass first, so the wheel, component and weapon
                // weights below are added on top of it.
                if (!ReadVdf(s, I76Catalog.Archive?.Read(s.Vdf))) return null;
                for (int p = 0; p < 3; p++)
                    ReadWdf(s, p, I76Catalog.Text(vcf, body + 54 + p * 13, 13));
                s.Weight += s.PairWeight[0];
                s.Weight += s.PairWeight[1];
                s.Weight += s.PairWeight[2];
                // Categories 2, 3 and 4 match the slot types used for these components. The weight
                // of an empty record is still added.
                I76Catalog.Record engine = I76Catalog.Component(2, BitConverter.ToInt32(vcf, body + 42));
                I76Catalog.Record suspension = I76Catalog.Component(3, BitConverter.ToInt32(vcf, body + 46));
                I76Catalog.Record brakes = I76Catalog.Component(4, BitConverter.ToInt32(vcf, body + 50));
                s.EngineName = engine.Empty ? "" : engine.Name;
                s.SuspName = suspension.Empty ? "" : suspension.Name;
                s.BrakeName = brakes.Empty ? "" : brakes.Name;
                s.Weight += engine.Weight;
                s.Weight += brakes.Weight;
                s.Weight += suspension.Weight;
            }
            else if (tag == "SPEC")
            {
                // Up to three SPEC chunks fill Specials in order; a value of 0 leaves its entry
                // open for a later chunk, and any chunks after the third are ignored.
                for (int i = 0; i < 3; i++)
                    if (s.Specials[i] == 0) { s.Specials[i] = BitConverter.ToInt32(vcf, body); break; }
            }
            else if (tag == "WEPN")
            {
                // Matches by id against the HLOC entries, limited by WeaponCount from the VDFC. A
                // WEPN chunk that comes before VCFC therefore sees a count of 0 and is ignored, as
                // is an unknown id; the weapon file's weight at GDFC+52 is added to the total.
                int want = BitConverter.ToInt32(vcf, body);
                int at = -1;
                for (int k = 0; k < s.WeaponCount && k < s.Hlocs.Length; k++)
                    if (s.Hlocs[k].Id == want) { at = k; break; }
                if (at >= 0)
                {
                    byte[] gdf = I76Catalog.Archive?.Read(I76Catalog.Text(vcf, body + 4, 13));
                    foreach (var (t2, b2, _) in I76Catalog.Chunks(gdf))
                        if (t2 == "GDFC")
                        {
                            s.Hlocs[at].Gdf = I76Catalog.Text(gdf, b2, 16);
                            s.Weight += BitConverter.ToSingle(gdf, b2 + 52);
                            break;
                        }
                }
            }
        }
        return sawC ? s : null;
    }

    static bool ReadVdf(VcfRead s, byte[] vdf)
    {
        if (vdf == null) return false;
        foreach (var (tag, body, size) in I76Catalog.Chunks(vdf))
        {
            switch (tag)
            {
                case "VDFC":
                    s.VdfName = I76Catalog.Text(vdf, body, 16);
                    s.WeaponCount = BitConverter.ToInt32(vdf, body + 60);
                    s.Mass = s.Weight = BitConverter.ToSingle(vdf, body + 48);
                    break;
                case "VSHL":
                    // Copies no more than the buffer length or size minus 8 bytes, so a short
                    // chunk leaves the rest of the buffer at 0.
                    Array.Copy(vdf, body, s.Vshl, 0, Math.Min(s.Vshl.Length, size - 8));
                    break;
                case "WLOC":
                    Array.Copy(vdf, body, s.Wloc, 0, Math.Min(s.Wloc.Length, size - 8));
                    break;
                case "HLOC":
                    // Stores at most seven HLOC chunks and ignores any further ones.
                    if (s.HlocCount <= 6)
                    {
                        var h = s.Hlocs[s.HlocCount++];
                        h.Name = I76Catalog.Text(vdf, body, 16);
                        h.Id = BitConverter.ToInt32(vdf, body + 16);
                        h.Sub = BitConverter.ToInt32(vdf, body + 20);
                        h.Type = BitConverter.ToInt32(vdf, body + 24);
                        h.X = BitConverter.ToUInt16(vdf, body + 76);
                        h.Y = BitConverter.ToUInt16(vdf, body + 78);
                    }
                    break;
            }
        }
        return true;
    }

    /// <summary>The axle's stem from the wheel file's own filename, 8 chars.</summary>
    static void ReadWdf(VcfRead s, int pair, string file)
    {
        // The stem is the first 8 characters cut at the first dot, so "wheel01.wdf" becomes
        // "wheel01." and then "wheel01".
        string stem = file.Length > 8 ? file.Substring(0, 8) : file;
        int dot = stem.IndexOf('.');
        if (dot >= 0) stem = stem.Substring(0, dot);
        byte[] wdf = I76Catalog.Archive?.Read(file);
        foreach (var (tag, body, _) in I76Catalog.Chunks(wdf))
            if (tag == "WDFC")
            {
                s.PairStem[pair] = stem;
                s.PairName[pair] = I76Catalog.Text(wdf, body, 16);
                s.PairWeight[pair] = BitConverter.ToSingle(wdf, body + 44) * 2f;   // pair mass
                break;
            }
    }

    // --------------------------------------------------------------------
    // Shell model <-> I76VehicleDef

    /// <summary>Build the shell editor's working model from a vehicle definition by
    /// writing it out as a .vcf and reading that back in.</summary>
    public static I76ShellDef From(I76VehicleDef car)
    {
        I76ShellDef shell = new I76ShellDef();
        // Returns null for a null car or when the written .vcf fails to load.
        return car != null && shell.LoadVcf(car.Write()) ? shell : null;
    }

    /// <summary>Turn this shell back into a vehicle definition: header, defenses, pool,
    /// mass, the components, a mount per weapon hardpoint and the specials.</summary>
    public I76VehicleDef ToVehicleDef()
    {
        I76VehicleDef car = I76VehicleDef.Read(null) ?? new I76VehicleDef();
        car.Name = Name;
        car.Variant = Variant;
        car.Vdf = Vdf;
        car.Vtf = Vtf;
        // Copies only the first eight defense values.
        for (int i = 0; i < 8; i++) car.Defense[i] = Defense(i);
        car.Pool = Pool;
        car.Mass = Mass;
        int mount = 0;
        int slots = Math.Min(SlotCount, MaxSlots);
        for (int s = 0; s < slots; s++)
        {
            // A slot name with no catalog match gives null, and each case below then falls back to
            // the empty record of its category.
            I76Catalog.Record record = ByName(SlotName(s));
            switch (SlotType(s))
            {
                case 2: car.Engine = record ?? I76Catalog.Empty(2); break;
                case 3: car.Suspension = record ?? I76Catalog.Empty(3); break;
                case 4: car.Brakes = record ?? I76Catalog.Empty(4); break;
                case 5:
                    // The tire index is the code's position in WheelCodes; a code that is not in
                    // the list is ignored.
                    int wheel = Array.IndexOf(WheelCodes, SlotCode(s));
                    if (wheel >= 0) car.Tires[wheel] = record ?? I76Catalog.Empty(5);
                    break;
                case 12:
                    // Specials fill car.Specials in slot order, counted by mount; any beyond its
                    // length are dropped.
                    if (mount < car.Specials.Length) car.Specials[mount++] = record ?? I76Catalog.Empty(13);
                    break;
                default:
                    // Weapon slots that share a hardpoint id share one Mount, and the last slot's
                    // weapon is the one kept. A new mount takes id, sub and type from the last
                    // hloc entry with that id; without one it uses the id, sub 0 and type 4 for
                    // slot type 8, otherwise type 2.
                    if (SlotType(s) >= 7 && SlotType(s) <= 11)
                    {
                        int id = HardpointId(s);
                        I76VehicleDef.Mount target = car.Mounts.Find(m => m.Id == id);
                        if (target == null)
                        {
                            int sub = -1;
                            for (int h = 0; h < Math.Min(HlocCount, 7); h++) if (Hloc(h).id == id) sub = h;
                            (int mid, int msub, int mtype) = sub < 0 ? (id, 0, SlotType(s) == 8 ? 4 : 2) : Hloc(sub);
                            target = new I76VehicleDef.Mount { Id = mid, Sub = msub, Type = mtype };
                            car.Mounts.Add(target);
                        }
                        target.Weapon = record ?? I76Catalog.Empty(target.IsDropper ? 8 : 7);
                    }
                    break;
            }
        }
        // Every special entry left unset gets category 13's empty record, so none stays null.
        for (int i = 0; i < car.Specials.Length; i++)
            if (car.Specials[i] == null) car.Specials[i] = I76Catalog.Empty(13);
        return car;
    }

    /// <summary>The catalog record whose name matches the slot name over its first
    /// 15 characters.</summary>
    static I76Catalog.Record ByName(string name)
    {
        // Compares at most 15 characters, so names shorter than that must match exactly, while
        // longer names match on their first 15. The first record in catalog order wins.
        foreach (var r in I76Catalog.Records)
            if (string.CompareOrdinal(r.Name, 0, name, 0, 15) == 0) return r;
        return null;
    }

    sealed class HlocEntry
    {
        public int Id, Sub, Type;
        public ushort X, Y;
        public string Name = "", Gdf = "";
    }

    /// <summary>
    /// Index 0 stands for no special; LoadVcf looks up only indexes 1 to 9.
    /// </summary>
    static readonly string[] SpecialNames = { null, "Radar Jammer", "NitrousOxide", "Blower", "X-Aust Brake", "Structo Bmpr", "Curb Feelers", "Mud Flaps", "Heated Seats", "Cup Holders" };
}
