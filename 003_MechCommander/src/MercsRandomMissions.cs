using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The random mission generator. A mission is rolled from a config (planet, pay, enemy mechs;
/// what is left blank is rolled with MercsRandom) and written as .bwd files: the mission
/// itself, which includes the planet's scenario and both star files, and for a contract the
/// briefing page the contract office shows.
/// </summary>
public static class MercsRandomMissions
{
    /// <summary>What a generated mission is made from, kept between visits in RMG.CFG.</summary>
    public sealed class Config
    {
        public const string FileName = "RMG.CFG";
        const int EnemySlots = 3;

        /// <summary>Blank for any planet.</summary>
        public string Planet = "";
        public int SuccessPay;
        public int FailPay;
        /// <summary>-1 for no date.</summary>
        public int Date = -1;
        /// <summary>By slot of the enemy star, a variant; blank for a random one.</summary>
        public readonly string[] EnemyMeks = new string[EnemySlots];

        public Config() => Clear();

        public string EnemyMek(int slot) => slot >= 0 && slot < EnemyMeks.Length ? EnemyMeks[slot] ?? "" : "";

        public void Clear()
        {
            Planet = "";
            SuccessPay = FailPay = 0;
            Date = -1;
            for (int i = 0; i < EnemyMeks.Length; i++) EnemyMeks[i] = "";
        }

        /// <summary>Reads NAME=VALUE lines; false when the file is missing or unreadable.</summary>
        public bool Load()
        {
            string path = GameFiles.SimFile(FileName);
            try
            {
                if (!File.Exists(path)) return false;
                Clear();
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim().ToUpperInvariant(), value = line.Substring(eq + 1).Trim();
                    int.TryParse(value, out int number);
                    switch (key)
                    {
                        case "PLANET": Planet = value; break;
                        case "SUCCESSPAY": SuccessPay = number; break;
                        case "FAILPAY": FailPay = number; break;
                        case "DATE": Date = number; break;
                        default:
                            if (key.StartsWith("ENEMY") && int.TryParse(key.Substring(5), out int slot)
                                && slot >= 0 && slot < EnemyMeks.Length)
                                EnemyMeks[slot] = value;
                            break;
                    }
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public bool Save()
        {
            var lines = new List<string>
            {
                "PLANET=" + Planet, "SUCCESSPAY=" + SuccessPay, "FAILPAY=" + FailPay, "DATE=" + Date,
            };
            for (int i = 0; i < EnemyMeks.Length; i++) lines.Add("ENEMY" + i + "=" + EnemyMek(i));
            try
            {
                File.WriteAllLines(GameFiles.SimFile(FileName), lines);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>The employers a contract is offered by, as the contract office knows their logos.</summary>
    static readonly string[] Employers = { "COMSTAR", "DRACONIS", "FEDCOM", "FREERASS" };

    /// <summary>Half the side of the square, in centimetres, the objective lies in.</summary>
    const int Spread = 100000;

    public static readonly Config Current = new Config();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Current.Clear();

    /// <summary>Rolls the planet and enemy mechs the config leaves blank. Returns what is wrong
    /// with it, or null.</summary>
    public static string Generate(Config config)
    {
        if (MercsData.Planets.Length == 0) return "Error: No planets for random missions";
        if (string.IsNullOrEmpty(config.Planet))
            config.Planet = MercsData.Planets[MercsRandom.Next(MercsData.Planets.Length)].Name;
        else if (MercsData.FindPlanet(config.Planet) == null)
            return "Error: Unknown planet " + config.Planet;
        MercsData.ChassisRow[] chassis = MercsData.Chassis;
        for (int i = 0; i < config.EnemyMeks.Length; i++)
            if (string.IsNullOrEmpty(config.EnemyMeks[i]) && chassis.Length > 0)
                config.EnemyMeks[i] = chassis[MercsRandom.Next(chassis.Length)].Code + "00std";
        return null;
    }

    public static void ShowError(string error)
    {
        if (error != null) ShellDialog.ShowMessage(error + "#Ok", null);
    }

    /// <summary>What the player's star is sent to do, and the objective that says so.</summary>
    const string DestroyOrders = "Destroy all enemy mechs.";

    /// <summary>Writes the mission of a config (the current one when none is given) as name.BWD:
    /// the planet's scenario, both star files, the objective's nav point, the orders and the
    /// player's star's objective, to destroy what the enemy star places.</summary>
    public static void PrepareWorld(string name, Config config = null)
    {
        config = config ?? Current;
        MercsData.PlanetRow planet = MercsData.FindPlanet(config.Planet);
        var w = new MercsBwdWriter();
        w.Begin();
        // By name from the catalog (-1); the star files are loose (-2).
        if (planet != null) w.Include(planet.Scenario, -1);
        w.Include(MercsStarFiles.PlayerStar, -2);
        w.Include(MercsStarFiles.EnemyStar, -2);
        w.NavPoint(MercsRandom.Next(2 * Spread) - Spread, 0, MercsRandom.Next(2 * Spread) - Spread,
            0, 0, 0, 0, 0, 0, 0, "NAV ALPHA");
        w.Orders(DestroyOrders);
        w.MissionTable(0, (int)MWImporter.BWD.BWDMtbl.Actions.Destroy, MercsStarFiles.EnemyStar, DestroyOrders);
        w.End(name + ".BWD");
    }

    /// <summary>Rolls the mission of contract RAN[digit] from the random numbers as they stand,
    /// whose seed it gives back so the same contract can be rolled again, and writes its briefing
    /// page as RND[digit].BWD. The shipped contract's pay goes into it. Null when it can't be
    /// made.</summary>
    public static Config MakeContract(MercsGame game, int digit, int successPay, int failPay, out int seed)
    {
        seed = MercsRandom.State;
        var config = new Config { SuccessPay = successPay, FailPay = failPay };
        if (Generate(config) != null) return null;
        string employer = Employers[MercsRandom.Next(Employers.Length)];
        string text = Briefing(config, employer);
        var w = new MercsBwdWriter();
        w.Begin();
        w.Campaign("RAN" + digit, employer, text.Length);
        w.Contents(text);
        return w.End("RND" + digit + ".BWD") == 0 ? config : null;
    }

    /// <summary>The page text, its lines broken with the pages' \n.</summary>
    static string Briefing(Config config, string employer)
    {
        var text = new StringBuilder();
        text.Append("EMPLOYER: ").Append(employer).Append("\\n");
        text.Append("PLANET: ").Append(config.Planet.ToUpperInvariant()).Append("\\n");
        if (config.Date >= 0) text.Append("DATE: ").Append(config.Date).Append("\\n");
        text.Append("PAY ON SUCCESS: ").Append(MercsFunds.Format(config.SuccessPay)).Append("\\n");
        text.Append("PAY ON FAILURE: ").Append(MercsFunds.Format(config.FailPay)).Append("\\n\\n");
        text.Append("OPPOSITION:\\n");
        foreach (string mek in config.EnemyMeks)
        {
            int chassis = MercsData.FindChassis(mek);
            if (chassis >= 0) text.Append(MercsData.Chassis[chassis].Name).Append("\\n");
        }
        return text.ToString();
    }
}
