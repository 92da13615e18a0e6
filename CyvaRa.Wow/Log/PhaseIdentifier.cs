/*
 * Holds a phase's id, name and duration, with a shallow copy.
 */
namespace CyvaRa.Wow.Log
{
	public class PhaseIdentifier
	{
		public int Id;
		public string Name;
		public long DurationMs;

		public PhaseIdentifier Clone()
		{
			return (PhaseIdentifier)MemberwiseClone();
		}
	}
}
