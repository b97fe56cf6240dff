//A .asset per effect, under Resources/EffectHdr, named HdrNN Name by default.
//Override off, or no asset, takes the graphics setting's boost.

using UnityEngine;


[CreateAssetMenu(menuName = "MekEngine/Effect HDR", fileName = "EffectHdr")]
public sealed class EffectHdr : ScriptableObject
{
	//The effect this asset applies to.
	public EffectType EffectType = EffectType.None;

	//The highlight boost used while Override is on.
	[Min(0f)]
	public float Boost = 1f;

	public bool Override;

	/// <summary>
	/// Slots run 0 to 35; assets whose type lies outside are ignored.
	/// </summary>
	public const int TypeCount = 36;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		s_types = null;
	}

	//Named from the type's constant, so the sorted folder reads by effect.
	public static string GeneratedName(int p_type) => $"Hdr{p_type:X2} {(EffectType) p_type}";

	public static float BoostFor(int p_type)
	{
		GraphicsConfig.Settings l_settings = GraphicsConfig.Current;

		// With HDR off every effect gets 1, whatever its asset says.
		if (!GraphicsConfig.HdrActive) {
			return 1f;
		}

		//An override may use any asset name the designers chose, they're matched by .EffectType below.
		if (s_types == null) {
			// Loaded once, on first use; ResetStatics clears it for the next play session.
			s_types = new EffectHdr[TypeCount];

			foreach (EffectHdr l_type in Resources.LoadAll<EffectHdr>("EffectHdr")) {
				int l_index = (int) l_type.EffectType;

				if (l_index < 0 || l_index >= TypeCount) {
					continue;
				}

				//An asset with the slot's generated name keeps the slot.
				if (s_types[l_index] != null && s_types[l_index].name == GeneratedName(l_index)) {
					continue;
				}

				s_types[l_index] = l_type;
			}
		}

		EffectHdr l_override = p_type >= 0 && p_type < TypeCount ? s_types[p_type] : null;

		if (l_override != null && l_override.Override) {
			return l_override.Boost;
		}

		return l_settings.highlightBoost;
	}

	private static EffectHdr[] s_types;
}
