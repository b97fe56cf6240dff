/*
 * Immutable cockpit objective entry holding a title, priority, state and listed flag.
 */
namespace Demech2
{
	public readonly struct CockpitObjective
	{
		public readonly string Title;
		public readonly int Priority;
		public readonly int State;
		public readonly bool Listed;
		/// <summary>
		/// The listed flag comes before the state here, unlike the field order.
		/// </summary>
		public CockpitObjective(string p_title, int p_priority, bool p_listed, int p_state)
		{
			Title = p_title;
			Priority = p_priority;
			Listed = p_listed;
			State = p_state;
		}
	}
}
