/*
 * Describes a named phase of a boss fight with three alternative ways to size it: seconds, a
 * fraction of the whole fight, or a fraction of the dynamic duration. ValidateAll yields only
 * InputJsonUtility.ValidateObject's result for the static Metadata, and ToString returns Name.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	/// <summary>
	/// Type of a phase in a boss script.
	/// </summary>
	public class BossPhaseJson : IValidatedEntity
	{
		public string Name;
		public double TotalPercent;
		/// <summary>
		/// Fraction of the fight length left after fixed-duration phases are removed. Example: a
		/// 300 sec fight with one 60 sec phase leaves 240 sec, so 0.5 here sizes the phase at 120
		/// sec.
		/// </summary>
		public double DynamicPercent;
		public double TotalDurationSec;

		/// <summary>
		/// Yields a single result, from ValidateObject with the shared Metadata.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// TotalPercent and DynamicPercent are bounded to 0 to 1.0 in their entries, while
		/// TotalDurationSec has no Range.
		/// </summary>
		public static readonly ObjectMetadata Metadata = new ObjectMetadata
		{
			Title = "Boss Phase",
			Description = "A phase of the fight.",
			Type = typeof(BossPhaseJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					Name = nameof(Name),
					DisplayName = "Code Name",
					Description = "A unique name for this phase. Must be CamelCase, no special characters, start with a capital letter.",
					Type = typeof(string),
					Required = true,
					IsIdentifier = true,
				},
				new PropertyMetadata
				{
					Name = nameof(TotalDurationSec),
					DisplayName = "Duration (sec)",
					Description = "The total amount of time that this phase will last, in seconds. Only one of this, Duration (fight %), and Duration (dynamic %) should be specified per phase.",
					Type = typeof(double),
				},
				new PropertyMetadata
				{
					Name = nameof(TotalPercent),
					DisplayName = "Duration (fight %)",
					Description = "The total amount of time that this phase will last, as a percent of the entire fight duration. Only one of this, Duration (fight %), and Duration (dynamic %) should be specified per phase.",
					Type = typeof(double),
					Range = new[] { 0, 1.0 },
				},
				new PropertyMetadata
				{
					Name = nameof(DynamicPercent),
					DisplayName = "Duration (dynamic %)",
					Description = "The total amount of time that this phase will last, as a percent of the 'dynamic' fight duration: dynamic fight duration is total fight duration minus any fixed-duration phases. Only one of this, Duration (fight %), and Duration (dynamic %) should be specified per phase.",
					Type = typeof(double),
					Range = new[] { 0, 1.0 },
				},
			}
		};
	}
}
