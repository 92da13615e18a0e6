using System.Collections.Generic;

namespace CyvaRa.Wow
{
	/// <summary>
	/// Anything with drop sources and an optional set tier.
	/// </summary>
	public interface ISourcedEntity
	{
		List<ItemSource> Sources { get; set; }

		/// <summary>
		/// The tier this item is a part of, if it is part of a set. Likely this tier is unavailable at all times.
		/// </summary>
		int? Tier { get; set; }
	}
}
