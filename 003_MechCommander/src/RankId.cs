/// <summary>
/// Pilot ranks as a pilot's Rank holds them. Colonel is the place of "Star Colonel" in
/// PilotRoster.RankNames; no other rank is named.
/// </summary>
public enum RankId
{
    Colonel = 5,
}
