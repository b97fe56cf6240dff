using Unity.Entities;

/// <summary>The animation a shape entity's face texture follows, by the animation table's
/// index.</summary>
public struct FaceAnimation : IComponentData
{
	public int Index;
}
