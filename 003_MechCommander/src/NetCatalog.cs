using System.Text;

/// <summary>How a match names chassis between machines whose games spell them differently.</summary>
public static class NetCatalog
{
    /// <summary>The name without spaces, dashes or a .bwd extension, upper case: "Timber Wolf"
    /// and "TIMBERWOLF" are one key.</summary>
    public static string ChassisKey(string p_name)
    {
        if (string.IsNullOrEmpty(p_name))
            return "";
        string name = p_name.EndsWith(".BWD", System.StringComparison.OrdinalIgnoreCase)
            ? p_name.Substring(0, p_name.Length - 4) : p_name;
        StringBuilder key = new StringBuilder(name.Length);
        foreach (char c in name)
            if (!char.IsWhiteSpace(c) && c != '-' && c != '_')
                key.Append(char.ToUpperInvariant(c));
        return key.ToString();
    }
}
