using System;
using System.IO;
using System.Text;
using MWImporter;
using MechCommander;

/// <summary>
/// Mechs from and to .mek files. A stock variant ("abc00std") is a catalog resource, a user
/// variant ("abc05usr") a file in the mek folder. The layout is the one MekFile.ParseMercs
/// reads: a 24-byte header (tons, speed in kph, jump jets, heat sinks, weapon and ammo
/// counts), eight 40-byte locations (front, rear and internal points, twelve slot codes, slot
/// count, flags), 8 bytes a weapon and a bin, then a 30-byte title and five words.
/// </summary>
public static class MercsMechs
{
    const int SectionsAt = 24;
    const int SectionSize = 40;
    const int WeaponsAt = SectionsAt + MercsVariant.Locations * SectionSize;
    const int TitleLength = 30;
    /// <summary>Tons times kph over 16.2 is the engine rating (as Mech.ReactorKelvin reads it).</summary>
    const double KphPerRating = 16.2;

    /// <summary>One past the highest Id the current career's pilots and mechs hold, which two
    /// share.</summary>
    public static int NextId()
    {
        int top = 0;
        MercsGame game = MercsGame.Current;
        if (game != null)
        {
            foreach (MercsPilot pilot in game.Pilots) top = Math.Max(top, pilot.Id);
            foreach (MercsMech mech in game.Mechs) top = Math.Max(top, mech.Id);
        }
        return top + 1;
    }

    /// <summary>The variant of that name, with or without ".mek"; null when there is none.</summary>
    public static MercsMech Load(string variant)
    {
        if (string.IsNullOrEmpty(variant)) return null;
        string stem = Path.GetFileNameWithoutExtension(variant);
        if (stem.Length > 8) stem = stem.Substring(0, 8);
        return Read(ReadMek(stem), stem);
    }

    static byte[] ReadMek(string stem)
    {
        if (!MechLab.IsStandard(stem))
        {
            try
            {
                string path = Path.Combine(GameFiles.MekFolder, stem + ".mek");
                if (GameFs.FileExists(path)) return GameFs.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
        PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : MWArchive.Instance.Prj;
        int id = PrjCache.FindResourceIdByName(prj, 6, stem);
        return id > 0 ? PrjCache.Resource(prj, "MEK", id) : null;
    }

    /// <summary>A mech from .mek bytes; null when they are too short to hold the locations.</summary>
    public static MercsMech Read(byte[] data, string stem)
    {
        if (data == null || data.Length < WeaponsAt) return null;
        var mech = new MercsMech
        {
            File = stem + ".mek",
            Chassis = stem.Length > 3 ? stem.Substring(0, 3) : stem,
        };
        int chassis = MercsData.FindChassis(stem);
        if (chassis >= 0) mech.Repairable = MercsData.Chassis[chassis].Type;
        MercsVariant v = mech.Variant;
        int tons = BitConverter.ToInt32(data, 0);
        v.MaxMass = tons * 100;
        // Ratings come in steps of five
        v.Engine = (int)Math.Round(tons * BitConverter.ToInt32(data, 4) / KphPerRating / 5) * 5;
        v.JumpJets = Math.Max(0, BitConverter.ToInt32(data, 8));
        v.HeatSinkMass = Math.Max(0, BitConverter.ToInt32(data, 12) - 10) * 100;
        for (int i = 0; i < MercsVariant.Locations; i++)
        {
            int at = SectionsAt + i * SectionSize;
            v.Armor[i].Front = BitConverter.ToInt32(data, at);
            v.Armor[i].Rear = BitConverter.ToInt32(data, at + 4);
            v.Armor[i].Internal = BitConverter.ToInt32(data, at + 8);
            for (int j = 0; j < MercsVariant.Slots; j++)
            {
                int code = BitConverter.ToUInt16(data, at + 12 + j * 2);
                v.Criticals[i, j] = code == 0xFFFF ? -1 : code;
            }
            mech.LocationFlags[i] = BitConverter.ToUInt16(data, at + 38);
        }
        int weapons = Math.Min(Math.Min(BitConverter.ToInt32(data, 16), MercsVariant.MaxWeapons), (data.Length - WeaponsAt) / 8);
        for (int i = 0; i < weapons; i++) v.Weapons[i] = BitConverter.ToInt32(data, WeaponsAt + i * 8);
        int ammoAt = WeaponsAt + Math.Max(0, weapons) * 8;
        int bins = Math.Min(Math.Min(BitConverter.ToInt32(data, 20), MercsVariant.MaxAmmo), (data.Length - ammoAt) / 8);
        for (int i = 0; i < bins; i++) v.Ammo[i] = BitConverter.ToInt32(data, ammoAt + i * 8 + 4);
        int titleAt = ammoAt + Math.Max(0, bins) * 8;
        v.Title = titleAt < data.Length ? MercsGame.Str(data, titleAt, TitleLength) : "";
        v.VariantName = v.Title.Length > 0 ? v.Title : stem;
        return mech;
    }

    /// <summary>The .mek bytes of a mech, its damage scales brought up to its armour first.</summary>
    public static byte[] Write(MercsMech mech)
    {
        MercsVariant v = mech.Variant;
        MercsMechLab.UpdateDamageScales(mech);
        using (var stream = new MemoryStream())
        using (var w = new BinaryWriter(stream))
        {
            int tons = v.MaxMass / 100;
            int weapons = Array.FindAll(v.Weapons, c => c != -1).Length;
            int bins = Array.FindAll(v.Ammo, c => c != -1).Length;
            w.Write(tons);
            w.Write(tons > 0 ? (int)Math.Round(v.Engine % 10000 * KphPerRating / tons) : 0);
            w.Write(v.JumpJets);
            w.Write(v.HeatSinkMass / 100 + 10);
            w.Write(weapons);
            w.Write(bins);
            for (int i = 0; i < MercsVariant.Locations; i++)
            {
                w.Write(v.Armor[i].Front);
                w.Write(v.Armor[i].Rear);
                w.Write(v.Armor[i].Internal);
                int used = 0;
                for (int j = 0; j < MercsVariant.Slots; j++)
                {
                    w.Write((ushort)v.Criticals[i, j]);
                    if (v.Criticals[i, j] != -1) used++;
                }
                w.Write((short)used);
                w.Write(mech.LocationFlags[i]);
            }
            foreach (int code in v.Weapons)
                if (code != -1) { w.Write(code); w.Write(0); }
            int bin = 0;
            foreach (int type in v.Ammo)
                if (type != -1) { w.Write(bin++); w.Write(type); }
            var title = new byte[TitleLength];
            byte[] text = Encoding.ASCII.GetBytes(v.Title ?? "");
            Array.Copy(text, title, Math.Min(text.Length, TitleLength - 1));
            w.Write(title);
            w.Write(new byte[20]);
            w.Flush();
            return stream.ToArray();
        }
    }
}
