using MWImporter;

/// <summary>A resource named in a BWD record: an int16 id, then a NUL-terminated name. An id of
/// -1 means the name is what counts; -2 names a loose file.</summary>
public sealed class BwdResourceRef
{
	public int Id;
	public string Name;

	/// <summary>The id when it is not -1, else the name looked up in the table; negative when
	/// unresolved.</summary>
	public int Resolve(PrjFile p_prj, int p_table)
	{
		if (Id != -1)
			return Id;
		return Name == null ? -1 : PrjCache.FindResourceIdByName(p_prj, p_table, Name);
	}
}
