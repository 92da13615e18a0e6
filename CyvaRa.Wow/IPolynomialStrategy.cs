using System.Collections.Generic;

namespace CyvaRa.Wow
{
	/// <summary>
	/// A fitted scoring model for one sub-spec and role.
	/// </summary>
	public interface IPolynomialStrategy
	{
		SubSpecs SubSpec { get; }
		ClassRoles Role { get; }

		/// <summary>
		/// The natural log of the maximum possible predicted score over the range of stat input, typically min item level.
		/// </summary>
		double MlBase { get; }

		/// <summary>
		/// The list of polynomials to predict a score. Each polynomial should include a list of matching stats.
		/// </summary>
		List<MlListItem> MlList { get; }

		/// <summary>
		/// The item level for which this strategy was generated. Implies that it should not be used for any stats over this value, in any case.
		/// </summary>
		int MinItemLevel { get; }

		/// <summary>
		/// Upper end of the item level range the model was fitted over.
		/// </summary>
		int MaxItemLevel { get; }

		/// <summary>
		/// An array of 101 numbers such that for each whole score a character has a certain % chance to die, the produced number from this strategy is multiplied by the number found here.
		/// </summary>
		double[] NpsToDeathChance { get; }
	}
}
