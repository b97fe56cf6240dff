using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Demech2;

/// <summary>
/// The contract the unit has taken: the mission it flies, launched from the office, and what
/// its result does to the career. A contract's CPGN names its mission at 20 and holds its pay
/// on success at 100, on failure at 104 and its employer at 144; a RAN contract's mission is
/// rolled again from the seed it was taken with.
/// </summary>
public static class MercsContract
{
    /// <summary>The mission's status in its result block (SceneModel.WriteMissionResult).</summary>
    const int StatusAt = 16;
    const int Successful = 2, TimedOut = 4;
    /// <summary>The result block's objectives: the first at 20, 52 bytes each, the title at 20 of one.</summary>
    const int ObjectivesAt = 20, ObjectiveSize = 52;

    static List<string> List(MercsGame game) => game.UseSuccessList ? game.SuccessMissions : game.FailMissions;

    /// <summary>A contract was accepted and not yet flown to its end.</summary>
    public static bool Taken(MercsGame game) =>
        game != null && !game.NewCampaign && game.NextMission >= 0 && game.NextMission < List(game).Count;

    /// <summary>Where the CPGN chunk of a contract's .bwd starts; -1 when it has none.</summary>
    static int Campaign(byte[] data)
    {
        int end = data == null ? 0 : Math.Min(MercsGame.S32(data, 4), data.Length);
        for (int at = 12; at + 8 <= end; )
        {
            if (Encoding.ASCII.GetString(data, at, 4) == "CPGN") return at;
            int size = MercsGame.S32(data, at + 4);
            if (size <= 0) break;
            at += size;
        }
        return -1;
    }

    /// <summary>Writes what the contract taken flies: the unit's star, and for a generated one
    /// its world and enemy star. Returns the mission's name; null when there is none.</summary>
    public static string Launch(MercsGame game)
    {
        if (!Taken(game)) return null;
        string name = List(game)[game.NextMission];
        byte[] data = MercsFiles.Bwd(name);
        int at = Campaign(data);
        if (at < 0) return null;
        string mission = MercsGame.Str(data, at + 20, 80);
        MercsRandomMissions.Config config = null;
        if (name.StartsWith("RAN", StringComparison.OrdinalIgnoreCase))
        {
            // The seed it was offered with rolls the same contract again.
            MercsRandom.Seed(game.RandomSeed);
            config = MercsRandomMissions.MakeContract(game, game.RandomDigit,
                MercsGame.S32(data, at + 100), MercsGame.S32(data, at + 104), out _);
            if (config == null) return null;
            mission = "RAN" + game.RandomDigit;
        }
        if (mission.Length == 0) return null;
        WriteStars(game, config);
        if (config != null) MercsRandomMissions.PrepareWorld(mission, config);
        // The career comes back from this launch to be paid.
        game.PreviousScreen = MercsShell.Launch;
        return mission;
    }

    /// <summary>Star 0 is the unit: the player's mech first, then each hired pilot's; star 1 the
    /// generated contract's enemy mechs.</summary>
    static void WriteStars(MercsGame game, MercsRandomMissions.Config config)
    {
        StarState.SelectStar(0, -1, 3, 0, -1);
        CustomStar star = StarState.PlayerStar;
        int slot = 0;
        foreach (MercsPilot pilot in game.Pilots.OrderBy(p => !p.IsPlayer))
        {
            MercsMech mech = game.Mechs.Find(m => m.Id == pilot.Mech);
            if (mech == null || slot >= star.Mechs.Length) continue;
            string variant = Path.GetFileNameWithoutExtension(mech.File);
            star.Mechs[slot++] = new StarMech(MercsData.FindChassis(variant), variant, pilot.Name);
        }
        star.Count = slot;
        while (slot < star.Mechs.Length) star.Mechs[slot++] = new StarMech(-1, "", "");
        MercsStarFiles.WritePlayer();
        if (config == null) return;
        StarState.SelectStar(1, -1, 3, 0, -1);
        star = StarState.EnemyStar;
        star.Count = 0;
        for (int i = 0; i < star.Mechs.Length; i++)
        {
            string variant = config.EnemyMek(i);
            int chassis = MercsData.FindChassis(variant);
            star.Mechs[i] = new StarMech(chassis, variant, "");
            if (chassis >= 0) star.Count++;
        }
        MercsStarFiles.WriteEnemy();
    }

    /// <summary>Back from the contract's mission: the unit is paid what the contract gives on its
    /// result, the news tells of it and the contract is closed, the rest of the list on offer
    /// again. False when no contract came back.</summary>
    public static bool Settle(MercsGame game)
    {
        byte[] results = SimHandoff.MissionResults;
        if (results == null || game == null || game.PreviousScreen != MercsShell.Launch || !Taken(game)) return false;
        List<string> list = List(game);
        byte[] data = MercsFiles.Bwd(list[game.NextMission]);
        int at = Campaign(data);
        int status = MercsGame.S32(results, StatusAt);
        bool won = status == Successful;
        int pay = at < 0 ? 0 : MercsGame.S32(data, at + (won ? 100 : 104));
        game.Funds += pay;

        var news = new StringBuilder();
        string employer = at < 0 ? "" : MercsGame.Str(data, at + 144, 16);
        if (employer.Length > 0) news.Append("EMPLOYER: ").Append(employer).Append("\\n");
        // Any end but success, a mission left unfinished too, is the contract's failure.
        news.Append(status == Successful ? "Mission successful" : status == TimedOut ? "Mission time exceeded"
            : "Mission failed").Append("\\n\\n");
        int count = Math.Min(MercsGame.S32(results, 4), (results.Length - ObjectivesAt) / ObjectiveSize);
        for (int i = 0; i < count; i++)
        {
            int entry = ObjectivesAt + i * ObjectiveSize;
            // Succeeded, else failed once it ended, else left open.
            int state = MercsGame.S32(results, entry) == 1 ? 5 : MercsGame.S32(results, entry + 12) >= 0 ? 6 : 0;
            var objective = new MissionObjective { m_title = MercsGame.Str(results, entry + 20, ObjectiveSize - 20) };
            news.Append(SceneModel.MercsAnnouncement(objective, state)).Append("\\n");
        }
        news.Append("\\n").Append(won ? "PAY ON SUCCESS: " : "PAY ON FAILURE: ").Append(MercsFunds.Format(pay)).Append("\\n");
        game.News = news.ToString();

        // The contract is closed; its seed goes with it.
        list.RemoveAt(game.NextMission);
        if (game.NextMission < game.ContractSeeds.Length)
            game.ContractSeeds = game.ContractSeeds.Where((_, i) => i != game.NextMission).Append(-1).ToArray();
        game.NextMission = 0;
        game.NewCampaign = true;
        return true;
    }
}
