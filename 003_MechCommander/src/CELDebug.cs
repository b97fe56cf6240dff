/// <summary>The texture viewer's slot for a CEL image inspector; the viewer holds one but uses none
/// of it.</summary>
public sealed class CELDebug
{
}
