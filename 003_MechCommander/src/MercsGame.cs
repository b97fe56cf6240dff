using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// A Mercenaries career: the unit, its pilots, mechs, items and funds, where its campaign
/// stands, and what the dealer has on offer. Saved to and read from one file.
/// </summary>
public sealed class MercsGame
{
    /// <summary>The career being played, or null before one is made.</summary>
    public static MercsGame Current;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Current = null;

    /// <summary>How many contracts a campaign's list may hold.</summary>
    public const int MaxContracts = 32;
    const string Magic = "MRCS";
    const int Version = 1;

    /// <summary>0 novice (the unit is stocked on registration), 1 single mech.</summary>
    public int Mode;
    public bool Registered;
    public bool InProgress;
    public bool NewCampaign;
    public int CampaignNumber;
    /// <summary>The contract taken, as its place in the contract list.</summary>
    public int NextMission;
    public bool UseSuccessList;
    public List<string> SuccessMissions = new List<string>();
    public List<string> FailMissions = new List<string>();
    /// <summary>Set once the contract office has recorded the seed of each generated contract.</summary>
    public bool ContractsSeeded;
    /// <summary>By contract, the random seed its generated mission was rolled from; -1 for none.</summary>
    public int[] ContractSeeds = NoSeeds();
    /// <summary>The seed and the RAN digit of the generated contract taken.</summary>
    public int RandomSeed;
    public int RandomDigit;
    public int Funds;
    /// <summary>The screen the player came from.</summary>
    public int PreviousScreen;
    /// <summary>Set when the inventory is opened from the dropship rather than the office.</summary>
    public bool Field23B9;
    public string UnitName = "";
    /// <summary>The newspaper's text.</summary>
    public string News = "";
    public List<MercsPilot> Pilots = new List<MercsPilot>();
    public List<MercsMech> Mechs = new List<MercsMech>();
    /// <summary>Weapons and equipment the unit owns, and those the dealer sells.</summary>
    public List<MercsItem> Weapons = new List<MercsItem>();
    public List<MercsItem> ItemsForSale = new List<MercsItem>();
    /// <summary>Ammo tons the unit owns, and those the dealer sells.</summary>
    public List<MercsItem> Ammo = new List<MercsItem>();
    public List<MercsItem> AmmoForSale = new List<MercsItem>();

    /// <summary>The career file, in the game's own writable folder.</summary>
    public static string SaveFile => GameFiles.SimFile("MERCS.SAV");

    /// <summary>Every mech the factory table lists joins the unit.</summary>
    public void TakeFactoryMechs()
    {
        foreach (string variant in MercsData.FactoryMechs)
        {
            MercsMech mech = MercsMechs.Load(variant);
            if (mech == null)
            {
                Debug.LogWarning("MercsGame: no factory mech " + variant);
                continue;
            }
            mech.Id = MercsMechs.NextId();
            Mechs.Add(mech);
        }
    }

    /// <summary>A new campaign: the table's contracts are on offer in the contract office.</summary>
    public void BeginCampaign()
    {
        NewCampaign = UseSuccessList = true;
        SuccessMissions.AddRange(MercsData.Contracts);
    }

    /// <summary>Every hireable pilot joins the unit, without a mech.</summary>
    public void HireEveryone()
    {
        foreach (MercsData.PilotRow row in MercsData.Pilots)
        {
            var pilot = new MercsPilot { Name = row.Name, Id = MercsMechs.NextId() };
            for (int i = 0; i < pilot.Skills.Length; i++)
                pilot.Skills[i] = i < row.Skills.Length ? row.Skills[i] : -1;
            Pilots.Add(pilot);
        }
    }

    /// <summary>The dealer's shelves get the opening stock.</summary>
    public void TakeDealerStock()
    {
        foreach (MercsData.StockRow row in MercsData.DealerStock)
            for (int i = 0; i < row.Count; i++)
                (row.Kind == MercsItem.Ammo ? AmmoForSale : ItemsForSale).Add(MercsItems.Make(row.Id, row.Kind));
    }

    /// <summary>ASCII text of at most len bytes at at, ending at the first zero.</summary>
    public static string Str(byte[] data, int at, int len)
    {
        if (data == null || at < 0 || at >= data.Length) return "";
        len = Math.Max(0, Math.Min(len, data.Length - at));
        int end = Array.IndexOf(data, (byte)0, at, len);
        return Encoding.ASCII.GetString(data, at, (end < 0 ? at + len : end) - at);
    }

    /// <summary>The little-endian int at at; 0 past the end.</summary>
    public static int S32(byte[] data, int at) =>
        data != null && at >= 0 && at + 4 <= data.Length ? BitConverter.ToInt32(data, at) : 0;

    public void Save(string path)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes(Magic));
            w.Write(Version);
            w.Write(Mode); w.Write(Registered); w.Write(InProgress); w.Write(NewCampaign);
            w.Write(CampaignNumber); w.Write(NextMission); w.Write(UseSuccessList);
            Strings(w, SuccessMissions); Strings(w, FailMissions);
            w.Write(ContractsSeeded);
            w.Write(ContractSeeds.Length);
            foreach (int seed in ContractSeeds) w.Write(seed);
            w.Write(RandomSeed); w.Write(RandomDigit); w.Write(Funds); w.Write(PreviousScreen);
            w.Write(Field23B9); w.Write(UnitName ?? ""); w.Write(News ?? "");
            w.Write(Pilots.Count);
            foreach (MercsPilot pilot in Pilots)
            {
                w.Write(pilot.Id); w.Write(pilot.Name ?? ""); w.Write(pilot.Mech); w.Write(pilot.IsPlayer);
                foreach (int skill in pilot.Skills) w.Write(skill);
            }
            w.Write(Mechs.Count);
            foreach (MercsMech mech in Mechs)
            {
                w.Write(mech.Id); w.Write(mech.Pilot); w.Write(mech.Repairable);
                w.Write(Path.GetFileNameWithoutExtension(mech.File ?? ""));
                byte[] mek = MercsMechs.Write(mech);
                w.Write(mek.Length); w.Write(mek);
            }
            foreach (List<MercsItem> items in new[] { Weapons, ItemsForSale, Ammo, AmmoForSale })
            {
                w.Write(items.Count);
                foreach (MercsItem item in items)
                {
                    w.Write(item.Id); w.Write(item.Kind); w.Write(item.Price); w.Write(item.Field0A);
                }
            }
        }
    }

    /// <summary>The career saved at path; null when there is none or it isn't a career file.</summary>
    public static MercsGame Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != Version) return null;
                var game = new MercsGame
                {
                    Mode = r.ReadInt32(), Registered = r.ReadBoolean(), InProgress = r.ReadBoolean(),
                    NewCampaign = r.ReadBoolean(), CampaignNumber = r.ReadInt32(), NextMission = r.ReadInt32(),
                    UseSuccessList = r.ReadBoolean(), SuccessMissions = Strings(r), FailMissions = Strings(r),
                    ContractsSeeded = r.ReadBoolean(),
                };
                game.ContractSeeds = new int[r.ReadInt32()];
                for (int i = 0; i < game.ContractSeeds.Length; i++) game.ContractSeeds[i] = r.ReadInt32();
                game.RandomSeed = r.ReadInt32(); game.RandomDigit = r.ReadInt32();
                game.Funds = r.ReadInt32(); game.PreviousScreen = r.ReadInt32();
                game.Field23B9 = r.ReadBoolean(); game.UnitName = r.ReadString(); game.News = r.ReadString();
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var pilot = new MercsPilot { Id = r.ReadInt32(), Name = r.ReadString(), Mech = r.ReadInt32(), IsPlayer = r.ReadBoolean() };
                    for (int i = 0; i < pilot.Skills.Length; i++) pilot.Skills[i] = r.ReadInt32();
                    game.Pilots.Add(pilot);
                }
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    int id = r.ReadInt32(), pilot = r.ReadInt32(), repairable = r.ReadInt32();
                    string stem = r.ReadString();
                    MercsMech mech = MercsMechs.Read(r.ReadBytes(r.ReadInt32()), stem);
                    if (mech == null) continue;
                    mech.Id = id; mech.Pilot = pilot; mech.Repairable = repairable;
                    game.Mechs.Add(mech);
                }
                foreach (List<MercsItem> items in new[] { game.Weapons, game.ItemsForSale, game.Ammo, game.AmmoForSale })
                    for (int n = r.ReadInt32(); n > 0; n--)
                        items.Add(new MercsItem { Id = r.ReadInt32(), Kind = r.ReadInt32(), Price = r.ReadInt32(), Field0A = r.ReadInt32() });
                return game;
            }
        }
        catch (EndOfStreamException)
        {
            Debug.LogWarning("MercsGame: " + path + " is cut short");
            return null;
        }
    }

    static void Strings(BinaryWriter w, List<string> list)
    {
        w.Write(list.Count);
        foreach (string s in list) w.Write(s ?? "");
    }

    static List<string> Strings(BinaryReader r)
    {
        var list = new List<string>();
        for (int n = r.ReadInt32(); n > 0; n--) list.Add(r.ReadString());
        return list;
    }

    static int[] NoSeeds()
    {
        var seeds = new int[MaxContracts];
        for (int i = 0; i < seeds.Length; i++) seeds[i] = -1;
        return seeds;
    }
}
