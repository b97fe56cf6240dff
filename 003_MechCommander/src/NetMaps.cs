using System.Collections.Generic;
using MWImporter;

/// <summary>
/// The maps an archive offers for matches: its scenarios (CODESCN1) whose include tree takes in
/// the match stars EN00STAR to EN07STAR that NetHandoff lays out.
/// </summary>
public static class NetMaps
{
    public sealed class Map
    {
        /// <summary>The map's four-letter code, its scenario's name before SCN1.</summary>
        public string Code;
    }

    public static IEnumerable<Map> Load(PrjFile p_prj)
    {
        if (p_prj == null)
            yield break;
        foreach (KeyValuePair<string, int> scenario in SceneModel.ListScenarios(p_prj))
        {
            if (scenario.Key.Length != "CODESCN1.BWD".Length || !TakesStars(p_prj, scenario.Value))
                continue;
            yield return new Map { Code = scenario.Key.Substring(0, 4).ToUpperInvariant() };
        }
    }

    private static bool TakesStars(PrjFile p_prj, int p_scenario)
    {
        foreach (int id in BwdStream.Includes(p_prj, p_scenario))
            foreach (BwdRecord record in BwdStream.Read(p_prj, id))
                if (record.Tag == "INCL" && NetHandoff.StarName(record.Ref(8).Name) != null)
                    return true;
        return false;
    }
}
