//A .asset per weapon under Resources/ProjectileLights, or per effect under Resources/EffectLights,
//named EffectNN Name when generated.

using UnityEngine;

[CreateAssetMenu(menuName = "MekEngine/Effect light", fileName = "FxLight")]
public sealed class FxLight : ScriptableObject
{
	//The weapon this record lights (projectile lights), or its effect (effect lights).
	public string Weapon = "";
	public EffectType EffectType = EffectType.None;

	public bool Enabled = true;

	//PPCs only: the light rides the projectile while it flies.
	public bool InFlight;

	public Color Color = Color.white;
	public bool Shadows;

	//Lumen at full strength.
	[Min(0f)]
	public float Intensity = 20000f;

	//Seconds to full strength, and from full strength to dark at the end.
	[Min(0f)]
	public float FadeIn = 0.05f;
	[Min(0f)]
	public float FadeOut = 0.3f;

	//The share of the strength that flickers, and flickers a second.
	[Range(0f, 1f)]
	public float Flicker;
	[Min(0f)]
	public float FlickerRate = 12f;

	//Reach in metres, and more for each metre of the lit object's radius.
	[Min(0f)]
	public float Range = 10f;
	[Min(0f)]
	public float RangePerRadius = 4f;

	//The light's life as a share of its effect's.
	[Min(0f)]
	public float LifeScale = 1f;

	//Explosions with a temperature light as a cooling fireball instead.
	public bool LightsAsFireball;
	[Min(0f)]
	public float FireballIntensity = 200000f;
	[Min(0.01f)]
	public float CoolingSeconds = 0.5f;
	[Min(0f)]
	public float FireballLifeScale = 1.5f;
	[Min(0f)]
	public float FireballRangeScale = 2f;

	/// <summary>
	/// The strength p_age seconds in, p_remaining seconds before the end of a p_life second light;
	/// p_seed sets the flicker's phase so neighbouring lights don't flicker in step.
	/// </summary>
	public float IntensityAt(float p_age, float p_remaining, float p_life, float p_seed)
	{
		// Neither fade takes more than half the life, so a short light still reaches full.
		float half = Mathf.Max(p_life * 0.5f, 1e-4f);
		float fadeIn = Mathf.Min(FadeIn, half), fadeOut = Mathf.Min(FadeOut, half);
		float up = fadeIn > 0f ? Mathf.Clamp01(p_age / fadeIn) : 1f;
		float down = fadeOut > 0f ? Mathf.Clamp01(p_remaining / fadeOut) : 1f;
		float wave = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (p_age * FlickerRate + p_seed));
		return Intensity * up * down * (1f - Flicker * wave);
	}

	/// <summary>The reach for an object of p_radius sim units (a hundredth of a metre).</summary>
	public float RangeFor(float p_radius, bool p_heat)
	{
		float range = Range + RangePerRadius * p_radius / 100f;
		return p_heat ? range * FireballRangeScale : range;
	}

	/// <summary>The light's life for an effect of p_duration ticks.</summary>
	public int LifeTicks(int p_duration, bool p_heat)
	{
		return Mathf.RoundToInt(p_duration * (p_heat ? FireballLifeScale : LifeScale));
	}

	/// <summary>
	/// A fireball p_time seconds after it burst at p_kelvin: it cools toward the air's 300 K, and
	/// glows with the fourth power of its temperature.
	/// </summary>
	public float FireballAt(float p_time, float p_kelvin, out float p_temperature)
	{
		const float Air = 300f;
		p_temperature = Air + Mathf.Max(p_kelvin - Air, 0f) * Mathf.Exp(-p_time / CoolingSeconds);
		float share = p_kelvin > 0f ? p_temperature / p_kelvin : 0f;
		return FireballIntensity * share * share * share * share;
	}
}
