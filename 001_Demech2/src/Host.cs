/*
 * Static registry through which simulation code reaches its hosts and rule sets. The interface
 * hosts have no initializer here, so they are null until set. Each rules field starts as its base
 * class and can be swapped for a subclass.
 */
namespace Demech2
{
	public static class Host
	{
		public static IWorldHost World;
		public static IFxHost Fx;
		public static ISoundHost Sound;
		public static INetRules Net;
		public static IInputHost Input;
		public static IAnimHost Anim;
		public static ICockpitHost Cockpit;
		public static IAudioHost Audio;
		public static ISegmentTestHost SegmentTest;
		public static WeaponRules Weapons = new WeaponRules();
		public static MechRules Mechs = new MechRules();
		public static AiRules Ai = new AiRules();
		public static EffectRules Effects = new EffectRules();
		public static ObjectiveRules Objectives = new ObjectiveRules();
	}
}
