/*
 * Immutable record of a bonus type and two integers; Json.NET builds it through the marked
 * constructor, because its properties have no setters.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Raw
{
	public struct RawBonusId
	{
		public BonusIdTypes Type { get; }
		public int Value1 { get; }
		public int Value2 { get; }

		[JsonConstructor]
		public RawBonusId(BonusIdTypes type, int value1, int value2)
		{
			Type = type;
			Value1 = value1;
			Value2 = value2;
		}
	}
}
