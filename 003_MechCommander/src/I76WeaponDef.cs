/*
 * Parses weapon definition files into I76WeaponDef objects and caches them by file name. Get
 * checks the cache, reads the bytes through the resources object and hands them to Read. Read
 * walks the file's chunks and fills fields from the GDFC, GPOF, ORDF, GGEO and OGEO blocks,
 * skipping any block shorter than the bytes it reads. A file without a GDFC block yields null, and
 * that null is cached like any result. OffsetFor and GunFor map a hardpoint type onto one of four
 * stored banks.
 */
using System.Collections.Generic;

// GDF blobs and GDFC weapon definitions.
//
// Loads implement_weapon_XXXX.gdf: the weapon definition, its camera
// distances, its offsets (the GPOF part) and the gun parts (the GGEO).
public sealed class I76WeaponDef
{
    public const int Handgun = 1;
    public const int Gun = 2;
    public const int Mortar = 3;
    public const int Missile = 4;
    public const int Flame = 5;
    public const int Dropper = 6;

    // ORDF ordnance types.
    public const int OrdMg = 1, OrdRocket = 2, OrdHeat = 3, OrdMortar = 4;
    public const int OrdCluster = 5, OrdCannon = 6, OrdWp = 7, OrdRadar = 8;
    public const int OrdFlameLo = 9, OrdFlameHi = 11, OrdOil = 12,
                     OrdTireSlick = 14, OrdFire = 17, OrdHandgun = 18,
                     OrdRadar2 = 20, OrdBullet2 = 21, OrdSmoke = 22;

    public string File;        // implement_weapon_XXXX.gdf
    public string Name;
    public string Code;
    public string Muzzle;
    public string Sound;
    public int Class;
    public int Sub;
    public int Burst = 1;
    public int Damage;
    public int MaxHealth;
    public int Ordnance;
    public int Ammo;
    public int Unknown56;
    public bool HeldSound;
    public string DiodeOn = "";
    public string DiodeOff = "";
    public int TracerColor;
    public float Weight;
    public float Lifetime;
    public float Reload;
    public float Rate = 1f;            // rounds per second
    public float Speed;
    public float Spread;
    public int OrdnanceType;
    public int DamageKinds;
    public float Cruise;
    public float GravityScale;
    public readonly float[] Distances = new float[5];
    public readonly I76Part[] Offsets = new I76Part[4];
    public readonly string[] Effects = new string[9]; // ORDF
    public readonly List<I76Part>[] GunParts = new List<I76Part>[4];
    public I76Part Model;              // OGEO

    /// <summary>
    /// Sub codes of 100 and above mark a turret weapon. OffsetFor and GunFor send it to the type 3
    /// bank, and I76Weapon mounts it as a turret.
    /// </summary>
    public bool Turret => Sub >= 100;
    public bool IsDropping => Ordnance == 15 || Ordnance == 16 || Ordnance == 19;
    /// <summary>
    /// IsMortar covers OrdMortar, OrdCluster and OrdWp; IsMissile covers OrdRocket, OrdHeat and
    /// OrdRadar.
    /// </summary>
    public bool IsMortar => Ordnance == 4 || Ordnance == 5 || Ordnance == 7;
    public bool IsMissile => Ordnance == 2 || Ordnance == 3 || Ordnance == 8;
    /// <summary>
    /// This is a range test, so code 10, which lies between OrdFlameLo and OrdFlameHi, also counts
    /// as flame.
    /// </summary>
    public bool IsFlame => Ordnance >= OrdFlameLo && Ordnance <= OrdFlameHi;

    // Clears the definition cache when a play session starts.
    [UnityEngine.RuntimeInitializeOnLoadMethod(
        UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Statics outlive a play session when Unity's domain reload is off. Clearing the cache
        // here keeps definitions from an earlier session from being served.
        cache.Clear();
    }

    /// <summary>
    /// Keys ignore case, so differently cased names of one file share one entry.
    /// </summary>
    private static readonly Dictionary<string, I76WeaponDef> cache =
        new Dictionary<string, I76WeaponDef>(System.StringComparer.OrdinalIgnoreCase);

    public static I76WeaponDef Get(I76Resources p_resources, string p_file)
    {
        if (string.IsNullOrEmpty(p_file))
        {
            return null;
        }

        if (cache.TryGetValue(p_file, out I76WeaponDef cached))
        {
            return cached;
        }

        // Null results are stored too, so a missing or invalid file is read only once.
        I76WeaponDef result = Read(p_resources.Read(p_file), p_file);
        cache[p_file] = result;

        return result;
    }

    private static I76WeaponDef Read(byte[] p_gdf, string p_file)
    {
        if (p_gdf == null)
        {
            return null;
        }

        var def = new I76WeaponDef { File = p_file };
        bool found = false;

        foreach ((string id, int start, int end) in I76Catalog.Chunks(p_gdf))
        {
            // A block is read only if its size covers the highest byte read: 148 + 16 = 164 for
            // GDFC, 4 × 48 = 192 for GPOF and 20 + 9 × 13 = 137 for ORDF.
            int size = end - 8;

            if (id == "GDFC" && size >= 164)
            {
                found = true;
                def.Name = I76Catalog.Text(p_gdf, start, 16);
                def.Class = I32(p_gdf, start + 16);
                def.Sub = I32(p_gdf, start + 20);
                for (int i = 0; i < 5; i++)
                {
                    def.Distances[i] = F32(p_gdf, start + 24 + i * 4);
                }

                def.Damage = I32(p_gdf, start + 44);
                def.MaxHealth = I32(p_gdf, start + 48);
                def.Weight = F32(p_gdf, start + 52);
                def.Code = I76Catalog.Text(p_gdf, start + 56, 12);
                def.Lifetime = F32(p_gdf, start + 70);
                def.Reload = F32(p_gdf, start + 74);
                def.Rate = F32(p_gdf, start + 78);
                // Burst is floored at one, so the Burst - 1 in I76Weapon.Tick never goes negative.
                def.Burst = UnityEngine.Mathf.Max(1, I32(p_gdf, start + 82));
                def.Speed = F32(p_gdf, start + 86);
                def.Ordnance = I32(p_gdf, start + 90);
                def.Ammo = I32(p_gdf, start + 94);
                def.Spread = F32(p_gdf, start + 98);
                def.Muzzle = I76Catalog.Text(p_gdf, start + 102, 12);
                def.Sound = I76Catalog.Text(p_gdf, start + 115, 13);
                def.HeldSound = I32(p_gdf, start + 128) == 1;
                def.DiodeOn = I76Catalog.Text(p_gdf, start + 132, 16);
                def.DiodeOff = I76Catalog.Text(p_gdf, start + 148, 16);

                // Lock-on missiles reload almost at once.
                if (def.Class == I76WeaponDef.Missile && def.Sub == 4)
                {
                    // The same Class and Sub test drives IsLockOn in I76Weapon.
                    def.Reload = 0.01f;
                }
            }
            else if (id == "GPOF" && size >= 192)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Each 48-byte GPOF record holds nine rotation floats (36 bytes), followed by
                    // the position at byte 36.
                    var part = new I76Part { Position = I76Geo.Vec(p_gdf, start + i * 48 + 36) };
                    for (int j = 0; j < 9; j++)
                    {
                        part.Rotation[j] = F32(p_gdf, start + i * 48 + j * 4);
                    }

                    def.Offsets[i] = part;
                }
            }
            else if (id == "ORDF" && size >= 137)
            {
                def.OrdnanceType = I32(p_gdf, start);
                def.Cruise = F32(p_gdf, start + 4);
                def.GravityScale = F32(p_gdf, start + 8);
                def.DamageKinds = I32(p_gdf, start + 12);
                def.TracerColor = I32(p_gdf, start + 16);
                for (int i = 0; i < 9; i++)
                {
                    def.Effects[i] = I76Catalog.Text(p_gdf, start + 20 + i * 13, 13);
                }
            }
            else if (id == "GGEO" && size >= 104 && I32(p_gdf, start) > 0)
            {
                // parts is the number of part records in each list; each record is 100 bytes.
                int parts = I32(p_gdf, start);
                for (int bank = 0; bank < 4; bank++)
                {
                    var list = new List<I76Part>();
                    // Banks start 3 × parts × 100 bytes apart, and only the first parts records of
                    // each bank are read. Example: with 2 parts, the banks start at start + 4, +
                    // 604, + 1204 and + 1804.
                    int at = start + 4 + bank * 3 * parts * 100;
                    // A bank that runs past the data ends the loop. That bank and any later ones
                    // stay null, and GunFor returns null for them.
                    if (at + parts * 100 > p_gdf.Length)
                    {
                        break;
                    }

                    for (int i = 0; i < parts; i++)
                    {
                        list.Add(I76Part.Read(p_gdf, at + i * 100));
                    }

                    def.GunParts[bank] = list;
                }
            }
            else if (id == "OGEO" && size >= 104 && I32(p_gdf, start) > 0)
            {
                def.Model = I76Part.Read(p_gdf, start + 4);
            }
        }

        // Without a GDFC block, data from every other block is dropped and null is returned.
        return found ? def : null;
    }

    // Offsets and gun parts are stored for hardpoint types 1, 2, 3 and 5 in
    // that order; turret weapons use type 3.
    public I76Part OffsetFor(int p_hardpointType)
    {
        // Example: hardpoint type 5 reads index 3 and type 3 reads index 2. A turret always reads
        // index 2. Types other than 1, 2, 3 and 5 get null.
        int bank = Turret ? 3 : p_hardpointType;
        int order = bank == 5 ? 3 : bank == 3 ? 2 : bank == 2 ? 1 : bank == 1 ? 0 : -1;
        if (order < 0)
        {
            return null;
        }

        return Offsets[order];
    }

    public List<I76Part> GunFor(int p_hardpointType)
    {
        // Uses the same mapping as OffsetFor. The list can still be null if the GGEO block held no
        // bank at that index.
        int bank = Turret ? 3 : p_hardpointType;
        int order = bank == 5 ? 3 : bank == 3 ? 2 : bank == 2 ? 1 : bank == 1 ? 0 : -1;
        if (order < 0)
        {
            return null;
        }

        return GunParts[order];
    }

    private static int I32(byte[] p_data, int p_at)
    {
        // A read past the end of the data gives zero instead of throwing, so a truncated block
        // yields zero-valued fields.
        if (p_at + 4 > p_data.Length)
        {
            return 0;
        }

        return System.BitConverter.ToInt32(p_data, p_at);
    }

    private static float F32(byte[] p_data, int p_at)
    {
        if (p_at + 4 > p_data.Length)
        {
            return 0f;
        }

        return System.BitConverter.ToSingle(p_data, p_at);
    }
}
