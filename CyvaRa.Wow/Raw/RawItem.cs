using Newtonsoft.Json;
using System.Collections.Generic;

namespace CyvaRa.Wow.Raw
{
	public class RawItem
	{
		public int Id { get; set; }
		public int ScalingId { get; set; }

		// normally array, with stat IDs as indexes
		public Dictionary<WowStats, int> StatAlloc { get; set; } = new Dictionary<WowStats, int>();

		// how the gems of given types affect stats
		public Dictionary<WowStats, double> GemStatMult { get; set; } = new Dictionary<WowStats, double>();

		/// <summary>
		/// Each dictionary is rebuilt from the original's entries. Its values are ints or doubles,
		/// so changes to the clone's maps never reach this item.
		/// </summary>
		public RawItem Clone()
		{
			return new RawItem
			{
				Id = Id,
				StatAlloc = new Dictionary<WowStats, int>(StatAlloc),
				GemStatMult = new Dictionary<WowStats, double>(GemStatMult),
				ScalingId = ScalingId
			};
		}
	}
}
