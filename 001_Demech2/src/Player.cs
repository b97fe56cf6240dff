using UnityEngine;
namespace Demech2
{
	/// <summary>
	/// One participant. m_index is expected to match its position in the world's player list,
	/// because PositionOf indexes by it.
	/// </summary>
	public sealed class Player
	{
		public int m_index;
		public int m_team;
		public int m_aiMode;
		public readonly int[] m_aiParams = new int[8];
		public int m_flags;
		// The mech's chassis and config, and the player's display name.
		public string m_chassis;
		public string m_config;
		public string m_name;
		public string m_shortName;
		public GameObject m_model;
		// Where the player stands when it has no mech.
		public Vector3Int m_position;
		public int m_heading;
		public Mech m_mech;
		/// <summary>
		/// -1 means no slot or mech assigned.
		/// </summary>
		public int m_slot = -1;
		public int m_mekId = -1;
	}
}
