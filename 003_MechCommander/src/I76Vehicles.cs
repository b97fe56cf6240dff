/*
 * Keeps the car list and reads car variants. The list is parsed once from fixed 0x1C-byte records
 * and cached in a static; the records come either from the def file or from a buffer built from
 * the built-in names. Variant definitions come from the addon folder first and the archive second,
 * and Load turns one into names of make, weapons and parts. The cached list and the lazily opened
 * archive are reset when Unity registers subsystems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The car list and its variants. The list comes from i76car.def in the
/// persistent data folder when present, else from DefaultCars.
/// </summary>
public static class I76Vehicles
{
    /// <summary>
    /// Runs at subsystem registration, so the cache and the open archive from an earlier play
    /// session are dropped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        cars = null;
        zfs?.Dispose();
        zfs = null;
    }

    /// <summary>
    /// One def record: picture index, two variant counts and the base file name.
    /// </summary>
    public sealed class Car
    {
        public int Picture;
        public int MostVariants;
        public int BaseVariants;
        public string Base;
        public string Name;
    }

    public sealed class Variant
    {
        public string Name = "";
        public string Make = "";
        public readonly List<string> Weapons = new List<string>();
        public readonly List<string> Parts = new List<string>();
    }

    private static List<Car> cars;
    private static I76Zfs zfs;

    private static readonly string[] DefaultCars =
    {
        "valepre", "vastryd", "vazamz", "vccameo", "vcgcour", "vcmanta", "vcroyal",
        "vcpolic", "vcvan", "vdlight", "vdstag", "vfcoupe", "vfdclyd", "vfpalmn",
        "vfratlr", "vfypony", "vgoon", "vjsovrn", "vmxmarx", "vpjrabt", "vppirna",
        "vavikea", "vxbus"
    };

    /// <summary>
    /// Picture index for each entry of DefaultCars, in the same order.
    /// </summary>
    private static readonly int[] DefaultPictures =
    {
        0, 1, 2, 3, 4, 5, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22
    };

    public static List<Car> Cars
    {
        get
        {
            if (cars != null)
            {
                return cars;
            }
            // Assigned before parsing, so a read error leaves a partial list that is cached and
            // not retried.
            cars = new List<Car>();
            string path = CarDefPath;
            try
            {
                byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : DefaultCarDef();
                // Layout: a count, then 0x1C-byte records of picture, stored variant count and
                // base variant count, followed by a 16-byte zero-padded name. The loop also stops
                // at the first record that would run past the data.
                int count = BitConverter.ToInt32(bytes, 0);
                for (int i = 0; i < count && 4 + (i + 1) * 0x1C <= bytes.Length; i++)
                {
                    int at = 4 + i * 0x1C;
                    Car car = new Car
                    {
                        Picture = BitConverter.ToInt32(bytes, at),
                        MostVariants = BitConverter.ToInt32(bytes, at + 4),
                        BaseVariants = BitConverter.ToInt32(bytes, at + 8),
                        Base = Text(bytes, at + 12, 16)
                    };
                    // The variant count is recomputed. It starts at the base count (at least 1)
                    // and rises while the next addon file exists, up to the stored value. Example:
                    // stored 3 and base 1, with only the addon for variant 2 present, gives 2.
                    car.MostVariants = Math.Max(1, car.BaseVariants);
                    while (car.MostVariants < BitConverter.ToInt32(bytes, at + 4) && File.Exists(AddonPath(car, car.MostVariants + 1)))
                    {
                        car.MostVariants++;
                    }
                    Variant first = Load(car, 1);
                    // The display name is the make from variant 1, or the base name when that
                    // variant cannot be loaded.
                    car.Name = first?.Make ?? car.Base;
                    cars.Add(car);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Debug.LogError("I76Vehicles: " + path + " could not be read: " + e.Message);
            }
            return cars;
        }
    }

    /// <summary>
    /// Builds the def file layout from the default names; vxbus gets 1 variant and the others get
    /// 3.
    /// </summary>
    private static byte[] DefaultCarDef()
    {
        byte[] bytes = new byte[4 + DefaultCars.Length * 0x1C];
        BitConverter.GetBytes(DefaultCars.Length).CopyTo(bytes, 0);
        for (int i = 0; i < DefaultCars.Length; i++)
        {
            bool hidden = DefaultCars[i] == "vxbus";
            int at = 4 + i * 0x1C;
            BitConverter.GetBytes(DefaultPictures[i]).CopyTo(bytes, at);
            BitConverter.GetBytes(hidden ? 1 : 3).CopyTo(bytes, at + 4);
            BitConverter.GetBytes(hidden ? 1 : 3).CopyTo(bytes, at + 8);
            Encoding.ASCII.GetBytes(DefaultCars[i]).CopyTo(bytes, at + 12);
        }
        return bytes;
    }

    private static string CarDefPath => Path.Combine(Application.persistentDataPath, "I76", "i76car.def");

    /// <summary>
    /// Writes the loaded list back to i76car.def in the persistent data folder.
    /// </summary>
    public static void SaveCarDef()
    {
        // Nothing is written when the list was never loaded.
        if (cars == null)
        {
            return;
        }
        // Uses the same layout the reader expects. The name is cut to 15 bytes, so a zero byte
        // always ends the 16-byte field.
        byte[] bytes = new byte[4 + cars.Count * 0x1C];
        BitConverter.GetBytes(cars.Count).CopyTo(bytes, 0);
        for (int i = 0; i < cars.Count; i++)
        {
            Car car = cars[i];
            int at = 4 + i * 0x1C;
            BitConverter.GetBytes(car.Picture).CopyTo(bytes, at);
            BitConverter.GetBytes(car.MostVariants).CopyTo(bytes, at + 4);
            BitConverter.GetBytes(car.BaseVariants).CopyTo(bytes, at + 8);
            byte[] path = Encoding.ASCII.GetBytes(car.Base ?? "");
            Array.Copy(path, 0, bytes, at + 12, Math.Min(path.Length, 15));
        }
        try
        {
            // The folder is created first; write errors are logged as warnings and not thrown.
            Directory.CreateDirectory(Path.GetDirectoryName(CarDefPath));
            File.WriteAllBytes(CarDefPath, bytes);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("I76Vehicles: " + CarDefPath + " could not be written: " + e.Message);
        }
    }

    /// <summary>
    /// Folder under the persistent data path that holds edited variant definitions.
    /// </summary>
    public static string AddonFolder => Path.Combine(Application.persistentDataPath, "I76", "addon");

    /// <summary>
    /// Path of a variant's edited definition in the addon folder.
    /// </summary>
    public static string AddonPath(Car car, int number)
    {
        // Example: base vcgcour with number 2 gives vcgcour2.vcf.
        return Path.Combine(AddonFolder, string.Format("{0}{1}.vcf", car.Base, number));
    }

    /// <summary>
    /// The variant's definition from the addon folder when present,
    /// else from the archive.
    /// </summary>
    public static byte[] ReadVcf(Car car, int number)
    {
        string path = AddonPath(car, number);
        try
        {
            // A failed read of the addon file is logged and falls through to the archive.
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("I76Vehicles: " + path + " could not be read: " + e.Message);
        }
        I76Zfs archive = Archive;
        // Returns null when the archive could not be opened.
        return archive?.Read(string.Format("{0}{1}.vcf", car.Base, number));
    }

    private static I76Zfs Archive
    {
        get
        {
            // A failed open is logged and leaves zfs null, so the next access tries again.
            if (zfs == null)
            {
                try
                {
                    zfs = new I76Zfs(I76Files.Zfs);
                }
                catch (Exception e)
                {
                    Debug.LogError("I76Vehicles: " + I76Files.Zfs + " could not be opened: " + e.Message);
                }
            }
            return zfs;
        }
    }

    public static I76ShellDef Def(Car car, int number)
    {
        byte[] bytes = ReadVcf(car, number);
        // Returns null when no bytes were found or LoadVcf rejects them.
        if (bytes == null)
        {
            return null;
        }
        I76ShellDef def = new I76ShellDef();
        return def.LoadVcf(bytes) ? def : null;
    }

    /// <summary>
    /// Name and make from the definition, its weapons, the parts of
    /// types 2, 3 and 4, then up to four specials; empty specials show
    /// as Empty.
    /// </summary>
    public static Variant Load(Car car, int number)
    {
        I76ShellDef def = Def(car, number);
        if (def == null)
        {
            return null;
        }
        Variant variant = new Variant
        {
            Name = def.Variant,
            Make = def.Name
        };
        // The slot scan is capped at 30 slots.
        int weaponSlots = Math.Min(def.SlotCount + 3, 30);
        for (int slot = 0; slot < weaponSlots; slot++)
        {
            int type = def.SlotType(slot);
            // Slot types 6, 7, 8 and 11 count as weapons; EMPTY slots in any letter case are left
            // out.
            if (type == 11 || type == 8 || type == 6 || type == 7)
            {
                string name = def.SlotName(slot);
                if (!string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase))
                {
                    variant.Weapons.Add(name);
                }
            }
        }
        // Parts starts with three entries, one each for types 2, 3 and 4, using an empty string
        // when a type has no slot; with up to four specials, Parts holds 3 to 7 names.
        foreach (int type in new[] { 2, 3, 4 })
        {
            variant.Parts.Add(FindPartOfType(def, type));
        }
        int special = 0;
        for (int slot = 0; slot < weaponSlots && special < 4; slot++)
        {
            if (def.SlotType(slot) == 5)
            {
                string name = def.SlotName(slot);
                variant.Parts.Add(string.Equals(name, "EMPTY", StringComparison.OrdinalIgnoreCase) ? "Empty" : name);
                special++;
            }
        }
        return variant;
    }

    private static string FindPartOfType(I76ShellDef def, int type)
    {
        // Returns the first slot of the type among at most 30 slots; EMPTY is matched
        // case-sensitively here.
        for (int slot = 0; slot < def.SlotCount && slot < 30; slot++)
        {
            string name = def.SlotName(slot);
            // An EMPTY slot of the type shows as Empty.
            if (def.SlotType(slot) == type && name == "EMPTY")
            {
                return "Empty";
            }
            if (def.SlotType(slot) == type)
            {
                return name;
            }
        }
        return "";
    }

    /// <summary>
    /// Reads ASCII up to the first zero byte, the field length or the end of the data, whichever
    /// comes first.
    /// </summary>
    private static string Text(byte[] data, int at, int length)
    {
        int end = at;
        while (end < data.Length && end < at + length && data[end] != 0)
        {
            end++;
        }
        return Encoding.ASCII.GetString(data, at, end - at);
    }
}
