using Newtonsoft.Json;

namespace CyvaRa.Wow.Raw
{
	public class RawEnchant
	{
		public int Id { get; set; }
		public int Slot { get; set; }
		public int GemId { get; set; } // Gem Item ID, is 0 for non-gem enchants
		public int Scaling { get; set; } // Scaling enchant index, this enchant will override non-scaling enchants
		public int MinScalingLevel { get; set; } // Scaling will start at this item level
		public int MaxScalingLevel { get; set; } // Scaling will stop at this item level
		public int RequiredSkill { get; set; } // Profession skill requirement for this enchant
		public int RequiredSkillLevel { get; set; } // -||-

		/// <summary>
		/// These arrays have no initializer, so each stays null when the JSON leaves it out. Check
		/// for null before indexing.
		/// </summary>
		public int[] Types { get; set; }
		public int[] Amounts { get; set; }
		public WowStats[] Stats { get; set; }
		public int[] Props { get; set; }

		public double[] Coefficients { get; set; }

		public int SpellId { get; set; }
		public string Name { get; set; }
	}
}
