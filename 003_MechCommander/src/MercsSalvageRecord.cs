/// <summary>
/// A mech wrecked in a mission: its variant, its title and what armour and internal structure
/// each of its eight locations kept, with one salvage roll (0 to 32767) a location.
/// </summary>
public sealed class MercsSalvageRecord
{
    /// <summary>The variant stem, at most five characters of the mech's config name.</summary>
    public string Mek = "";
    public string Title = "";
    public readonly int[] Front = new int[8];
    public readonly int[] Rear = new int[8];
    public readonly int[] Internal = new int[8];
    public readonly int[] Rolls = new int[8];
}
