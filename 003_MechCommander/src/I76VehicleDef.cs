/*
 * Reads a car's VCF bytes into loadout fields, then fills the name, mass and hardpoints from the
 * chassis VDF that the catalog archive returns. It can also total the car's weight and write the
 * loadout back as VCF chunks. Read walks the VCF first and keeps each WEPN pair of hardpoint id
 * and GDF name. It then walks the VDF for HLOC mounts and finally gives each mount the weapon
 * whose id matches. The axles array keeps the stored tire names, which Write reuses as name
 * prefixes, so Read or SetAxle should fill it before Write.
 */
using System;
using System.Collections.Generic;

// One car's loadout, read from the game's own .VCF and the chassis VDF it names.

public sealed class I76VehicleDef
{
    public string Name = "", Variant = "", Vdf = "", Vtf = "";
    public I76Catalog.Record Engine, Suspension, Brakes;

    // Tire rows, two per axle.
    public readonly I76Catalog.Record[] Tires = new I76Catalog.Record[6];
    /// <summary>
    /// Holds the file names stored per axle pair. Read overwrites them with whatever Text returns,
    /// and AxleFile treats a null entry as an empty name.
    /// </summary>
    private readonly string[] axles = { "null", "null", "null" };

    /// <summary>
    /// Kept in memory order. Write indexes through the same DefenseFromFile table as Read, so a
    /// read and write round trip leaves each file slot where it was.
    /// </summary>
    public readonly int[] Defense = new int[8];
    public int Pool;
    public float Mass;                          // the VDF's mass, in kg

    public readonly List<Mount> Mounts = new List<Mount>();
    public readonly I76Catalog.Record[] Specials = new I76Catalog.Record[3];

    // The file stores the defence values in a different order.
    static readonly int[] DefenseFromFile = { 0, 2, 1, 3, 4, 6, 5, 7 };

    public sealed class Mount
    {
        public int Id, Sub, Type;
        public I76Catalog.Record Weapon;
        public bool IsDropper => Type == 4;
        /// <summary>
        /// Type is checked before Sub: Type 1 with Sub 2 gives "Top", while Type 0 with Sub 2 gives
        /// "Rear".
        /// </summary>
        public string Place => Type == 4 ? "Dropper" : Type == 1 || Type == 3 ? "Top" : Sub == 2 ? "Rear" : "Fwd";
    }

    // One axle's tire, swapped in place.
    public void SetAxle(int pair, string wdf) => axles[pair] = wdf;

    /// <summary>
    /// Returns null only for null input. A VCFC chunk shorter than 137 bytes is skipped entirely,
    /// and only the first three SPEC chunks are kept.
    /// </summary>
    public static I76VehicleDef Read(byte[] vcf)
    {
        if (vcf == null) return null;
        var d = new I76VehicleDef();
        var weapons = new List<(int Id, string Gdf)>();
        int special = 0;

        foreach (var (tag, at, body) in I76Catalog.Chunks(vcf))
        {
            if (tag == "VCFC" && body >= 137)
            {
                d.Variant = I76Catalog.Text(vcf, at, 16);
                d.Vdf = I76Catalog.Text(vcf, at + 16, 13);
                d.Vtf = I76Catalog.Text(vcf, at + 29, 13);
                d.Engine = I76Catalog.Component(2, BitConverter.ToInt32(vcf, at + 42));
                d.Suspension = I76Catalog.Component(3, BitConverter.ToInt32(vcf, at + 46));
                d.Brakes = I76Catalog.Component(4, BitConverter.ToInt32(vcf, at + 50));
                // A null pointer names an empty axle; only a real tire becomes a row.
                for (int i = 0; i < 3; i++)
                {
                    // The three tire names sit 13 bytes apart at offsets 54, 67 and 80, and each
                    // real tire fills both rows of its pair.
                    var tire = I76Catalog.Text(vcf, at + 54 + i * 13, 13);
                    d.axles[i] = tire;
                    if (tire != null && tire.Length > 0 && !tire.Equals("null", StringComparison.OrdinalIgnoreCase))
                        d.Tires[2 * i] = d.Tires[2 * i + 1] = Wheels(tire);
                }
                for (int k = 0; k < 8; k++)
                    d.Defense[DefenseFromFile[k]] = BitConverter.ToInt32(vcf, at + 93 + k * 4);
                d.Pool = BitConverter.ToInt32(vcf, at + 125);
            }
            else if (tag == "SPEC" && special < 3)
            {
                int number = BitConverter.ToInt32(vcf, at);
                // Number 3 looks up "spc03". An out-of-range number leaves the slot null, and that
                // slot becomes an empty record below.
                d.Specials[special++] = number >= 1 && number <= I76Catalog.SpecialNames.Length
                    ? I76Catalog.ByFile(13, string.Format("spc{0:00}", number))
                    : null;
            }
            else if (tag == "WEPN")
                weapons.Add((BitConverter.ToInt32(vcf, at), I76Catalog.Text(vcf, at + 4, 13)));
        }

        // After this line Specials holds no nulls, so later code can test Empty instead.
        for (int i = 0; i < 3; i++) d.Specials[i] ??= I76Catalog.Empty(13);

        // Mass and the hardpoints live in the VDF, the car's physical description.
        var vdf = I76Catalog.Archive?.Read(d.Vdf);
        foreach (var (tag, at, body) in I76Catalog.Chunks(vdf))
        {
            if (tag == "VDFC")
            {
                d.Name = I76Catalog.Text(vdf, at, 16);
                d.Mass = BitConverter.ToSingle(vdf, at + 48);
            }
            else if (tag == "HLOC" && d.Mounts.Count < 7)
                d.Mounts.Add(new Mount
                {
                    Id = BitConverter.ToInt32(vdf, at + 16),
                    Sub = BitConverter.ToInt32(vdf, at + 20),
                    Type = BitConverter.ToInt32(vdf, at + 24)
                });
        }

        foreach (var mount in d.Mounts)
        {
            // Find returns the default tuple when nothing matches, and its null Gdf means no
            // weapon. With duplicate ids the first wins. An unmatched mount gets an empty record
            // from list 8 if it is a dropper, or list 7 otherwise.
            var w = weapons.Find(x => x.Id == mount.Id);
            mount.Weapon = (w.Gdf == null ? null : FindWeapon(w.Gdf)) ?? I76Catalog.Empty(mount.IsDropper ? 8 : 7);
        }
        return d;
    }

    static I76Catalog.Record Wheels(string wdf) =>
        wdf == "null" ? I76Catalog.Empty(5) : I76Catalog.ByFile(5, wdf) ?? I76Catalog.Empty(5);

    // A GDF names its own class, so the three lists are searched in turn.
    static I76Catalog.Record FindWeapon(string gdf)
    {
        // The first of lists 7, 8 and 9 that knows the file wins.
        foreach (int key in new[] { 7, 8, 9 })
            if (I76Catalog.ByFile(key, gdf) is { } r) return r;
        return null;
    }

    public int[] TireRows()
    {
        var rows = new[] { -1, -1, -1, -1 };
        // Returns up to four filled row indices padded with -1. Tires on axles 0 and 2 give {0, 1,
        // 4, 5}, and a front axle alone gives {0, 1, -1, -1}.
        for (int i = 0, n = 0; i < Tires.Length && n < 4; i++) if (Tires[i] != null) rows[n++] = i;
        return rows;
    }

    // Total weight: defence, components, filled wheels, hardpoints and specials,
    // plus the chassis mass converted from kilograms to pounds.
    public int TotalWeight()
    {
        float w = 0f;
        // Defence levels summing to 40 add 4.
        foreach (var level in Defense) w += level * 0.1f;
        foreach (var r in new[] { Engine, Suspension, Brakes })
            if (r != null) w += r.Weight;
        // Only rows from TireRows count, so at most four tire rows are weighed even when all six
        // are filled.
        foreach (int i in TireRows()) if (i >= 0 && Tires[i] != null) w += Tires[i].Weight;
        foreach (var m in Mounts) if (m.Weapon != null) w += m.Weapon.Weight;
        foreach (var s in Specials) if (s != null) w += s.Weight;
        // A 1000 kg chassis adds 2204.6, and the cast truncates the fractional part of the total.
        return (int)(w + Mass * 2.2046225f);
    }

    // Serialises the car back into VCF chunks.
    public byte[] Write()
    {
        var data = new List<byte>();
        Chunk(data, "BWD2");
        Chunk(data, "REV", BitConverter.GetBytes(3));

        // Uses the same offsets Read uses. The buffer starts zeroed, so unset text fields stay
        // empty.
        var body = new byte[129];
        Put(body, 0, Variant, 16);
        Put(body, 16, Vdf, 13);
        Put(body, 29, Vtf, 13);
        BitConverter.GetBytes(Level(Engine)).CopyTo(body, 42);
        BitConverter.GetBytes(Level(Suspension)).CopyTo(body, 46);
        BitConverter.GetBytes(Level(Brakes)).CopyTo(body, 50);
        var tires = new List<I76Catalog.Record>();
        foreach (var t in Tires) if (t != null) tires.Add(t);
        // The first filled row goes to axle 0, and the third filled row goes to both axles 1 and
        // 2, each written with its own stored prefix.
        var rear = tires.Count > 2 ? tires[2] : null;
        Put(body, 54, AxleFile(0, tires.Count > 0 ? tires[0] : null), 13);
        Put(body, 67, AxleFile(1, rear), 13);
        Put(body, 80, AxleFile(2, rear), 13);
        for (int i = 0; i < 8; i++) BitConverter.GetBytes(Defense[DefenseFromFile[i]]).CopyTo(body, 93 + i * 4);
        BitConverter.GetBytes(Pool).CopyTo(body, 125);
        Chunk(data, "VCFC", body);

        // Null or empty specials are left out, so Read pads them back with empty records.
        foreach (var s in Specials)
            if (s != null && !s.Empty) Chunk(data, "SPEC", BitConverter.GetBytes(s.Number));
        // One EXIT separates the VCFC and SPEC chunks from the WEPN chunks, and a second one ends
        // the data.
        Chunk(data, "EXIT");

        foreach (var m in Mounts)
            if (m.Weapon != null && !m.Weapon.Empty)
            {
                // Laid out as a 4-byte hardpoint id followed by a 13-byte file name.
                var part = new byte[17];
                BitConverter.GetBytes(m.Id).CopyTo(part, 0);
                Put(part, 4, m.Weapon.File, 13);
                Chunk(data, "WEPN", part);
            }
        Chunk(data, "EXIT");
        return data.ToArray();
    }

    /// <summary>
    /// Catalog number 3 is written as 2. A null or empty part, or any number of 1 or less, is
    /// written as 0.
    /// </summary>
    static int Level(I76Catalog.Record part) => part != null && !part.Empty ? Math.Max(0, part.Number - 1) : 0;

    // Keeps the axle's file prefix and takes the rest of the name from the tire.
    string AxleFile(int pair, I76Catalog.Record tire)
    {
        var shaft = axles[pair] ?? "";
        // Axle 1 with an empty stored name writes "null" even when a tire is present.
        if (tire == null || pair == 1 && shaft.Length == 0) return "null";
        // Stored "aaaaaaaB" with a tire file "cccccccD" gives "aaaaaaaD".
        var rim = tire.File ?? "";
        // The tire's record is only read, as the catalog shares it with every car. With a stored
        // name under 7 characters the stored name is written unchanged.
        return shaft.Length < 7
            ? shaft
            : shaft[..7] + (rim.Length > 7 ? rim[7..] : "");
    }

    static void Put(byte[] data, int at, string text, int length)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(text ?? "");
        // At most length-1 bytes are copied, so a fresh buffer keeps a zero terminator and longer
        // text is cut off.
        Array.Copy(bytes, 0, data, at, Math.Min(bytes.Length, length - 1));
    }

    static void Chunk(List<byte> data, string tag, byte[] body = null)
    {
        var id = new byte[4];
        System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(id, 0);
        data.AddRange(id);
        // The length counts the 4-byte tag and the 4-byte length itself, so "EXIT" records 8. A
        // tag shorter than 4 characters, such as "REV", is padded with zeros.
        data.AddRange(BitConverter.GetBytes((body?.Length ?? 0) + 8));
        if (body != null) data.AddRange(body);
    }
}
