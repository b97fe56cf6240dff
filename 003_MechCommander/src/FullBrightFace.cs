using Unity.Entities;
using Unity.Mathematics;

/// <summary>A shape entity's full-bright face: its glow colour as authored, and whether that glow
/// is the base colour of a dithered full-bright material rather than an emissive colour.</summary>
public struct FullBrightFace : IComponentData
{
	public float4 Emission;
	public bool Dithered;
}
