using Demech2;

/// <summary>
/// The weapon indices matches use as network type. A version knows a prefix of the full
/// table; an entry a version doesn't know falls back to a nearest one it does.
/// </summary>
public static class WeaponCatalog
{
	public const int Count = 66;
	public const int ClanCount = 35;

	public static int TypesOf(MechWarriorGame p_game, GameEdition p_edition)
	{
		if (p_game == MechWarriorGame.Mercenaries || GameEditions.IsTitanium(p_edition) || p_edition == GameEdition.Mercenaries)
			return Count;
		if (p_game == MechWarriorGame.MW4)
			return ClanCount;
		return 31;
	}

	/// <summary>Index into the full table, or -1 when this version doesn't know it.</summary>
	public static int ToInternal(MechWarriorGame p_game, GameEdition p_edition, int p_type)
	{
		return p_type < 0 || p_type >= TypesOf(p_game, p_edition) ? -1 : p_type;
	}

	/// <summary>
	/// The type index from an index into the full table, nearest-mapped to one this version knows.
	/// </summary>
	public static int FromInternal(MechWarriorGame p_game, GameEdition p_edition, int p_id)
	{
		if (p_id < 0 || p_id >= Count)
			return -1;
		int local = TypesOf(p_game, p_edition);
		// Nearest never maps an index higher, so the loop ends. Example: with 31 known, 63 goes to
		// 31 and then to 6.
		while (p_id >= local)
			p_id = Nearest[p_id];
		return p_id;
	}

	public static WeaponDef Def(int p_id)
	{
		return p_id >= 0 && p_id < Count ? EditionWeapons.TitaniumTable[p_id] : default(WeaponDef);
	}

	// For each index a given version lacks: the one it falls back to instead, followed
	// repeatedly until the result is one the version knows.
	private static readonly int[] Nearest =
	{
		 0,  1,  2,  3,  4,  5,  6,  7,  8,  9, 10, 11, 12, 13, 14, 15, 16, 17, 18,
		19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30,
		 6,  9,  9,  0,  0,  1,  2,  3,  4,  5,  6,  9, 10, 11, 12, 13, 14, 15, 17,
		14, 20, 21, 21, 22, 22, 23, 24, 25, 26, 27, 28, 29, 31, 33, 34
	};
}
