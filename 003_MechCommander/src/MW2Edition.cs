/// <summary>MW2 releases by number, as stored editions.</summary>
public static class MW2Edition
{
	// Nothing in the tree says which stored edition release 1.9 is; it follows the known values.
	public const GameEdition v1_9 = (GameEdition)22;
}
