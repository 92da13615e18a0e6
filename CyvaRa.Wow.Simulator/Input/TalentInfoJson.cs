/*
 * Records per-talent hints: an optional Fallback talent and a set of talents this one is LinkedTo,
 * with static Metadata whose three entries all autocomplete talent names. ValidateAll reports the
 * metadata check and, outside creation, the rule that links need a fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	public class TalentInfoJson : IValidatedEntity
	{
		public string Name;

		public string Fallback;
		/// <summary>
		/// Null unless supplied, since nothing here initializes it.
		/// </summary>
		public HashSet<string> LinkedTo;

		public IEnumerable<string> ValidateAll(bool create)
		{
			var initialResult = InputJsonUtility.ValidateObject(Metadata, this, create);
			yield return initialResult;

			if(!create)
			{
				// A null or empty LinkedTo needs nothing; one or more links with a null or empty
				// Fallback adds one message after the metadata result. A Fallback without links is
				// accepted.
				if(LinkedTo?.Count > 0 && String.IsNullOrEmpty(Fallback))
				{
					yield return "If Linked To other talents, you must also specify a Fallback.";
					yield break;
				}
			}
		}

		public static readonly ObjectMetadata Metadata = new ObjectMetadata()
		{
			Title = "Talent Info",
			Description = "Info about a talent.",
			Type = typeof(TalentInfoJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					Name = "Name",
					DisplayName = "Talent",
					Description = "Code Name of the talent this info is for.",
					Type = typeof(string),
					Required = true,
					Autocomplete = "Talent"
				},
				new PropertyMetadata
				{
					Name = "Fallback",
					DisplayName = "Fallback",
					Description = "If specified, this talent isn't that interesting and should fall back to this talent.",
					Type = typeof(string),
					Autocomplete = "Talent"
				},
				new PropertyMetadata
				{
					Name = "LinkedTo",
					DisplayName = "Linked To",
					Description = "If specified, this talent is only interesting if the talents specified here are also chosen. Otherwise, uses the fallback.",
					Type = typeof(HashSet<string>),
					IsStringList = true,
					Autocomplete = "Talent"
				},
			}
		};
	}
}
