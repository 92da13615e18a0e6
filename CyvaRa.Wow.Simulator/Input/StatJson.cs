/*
 * Describes how one stat total is calculated: a WowStats value paired with a required Value
 * formula, optional free-text Description and Note, and static Metadata for editing and
 * validation. Name and Title are computed from Stat rather than stored, so both follow any change
 * to Stat.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	public class StatJson : IValidatedEntity
	{
		public WowStats Stat;
		public string Description;
		public string Note;

		/// <summary>
		/// Derived identifier: the stat's enum name prefixed with "Total", so a stat named X yields
		/// "TotalX".
		/// </summary>
		public string Name => $"Total{Stat}";
		public string Title => Stat.ToDisplayText();

		public FormulaJson Value;

		public StatJson() { }

		/// <summary>
		/// Yields only the metadata-driven check, for create and edit alike; this type has no
		/// cross-field rules.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			var initialResult = InputJsonUtility.ValidateObject(Metadata, this, create);
			yield return initialResult;
		}

		/// <summary>
		/// Uses the display text of Stat, the same value as Title.
		/// </summary>
		public override string ToString() => Title;

		public static readonly ObjectMetadata Metadata = new ObjectMetadata()
		{
			Title = "Stat",
			Description = "The calculation for a single type of stat.",
			Type = typeof(StatJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					Name = "Stat",
					DisplayName = "Stat",
					Description = "The stat this is describing.",
					Type = typeof(WowStats),
					Required = true,
					NullValue = "None"
				},
				new PropertyMetadata
				{
					Name = "Description",
					DisplayName = "Description",
					Description = "Describe anything special about this stat calculation.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short"
				},
				new PropertyMetadata
				{
					Name = "Note",
					DisplayName = "Note",
					Description = "Additional notes about this stat calculation.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short"
				},
				new PropertyMetadata
				{
					Name = "Value",
					DisplayName = "Value",
					Description = "Formula for calculating the total value of this stat.",
					Type = typeof(FormulaJson),
					Required = true
				},
			},
		};
	}
}
