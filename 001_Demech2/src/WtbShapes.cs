namespace Demech2
{
	/// <summary>
	/// Shared face-group ID mapping for the loaded shapes.
	/// </summary>
	public static class WtbShapes
	{
		/// <summary>
		/// Maps a local face-group ID. A local id whose low byte is 0 or 20 is offset by the
		/// affiliation; every other id keeps its local value.
		/// </summary>
		public static uint MapFaceId(uint p_id, int p_affiliation)
		{
			// Only the low byte is tested; adding the affiliation can carry into the upper bytes.
			if ((p_id & 0xFFu) == 0u || (p_id & 0xFFu) == 20u)
			{
				p_id += (uint)p_affiliation;
			}

			return p_id;
		}
	}
}
