/*
 * Describes a named pack of NPCs in a boss script, listing members by NPC code name together with
 * the pack's start and grouping distances. ValidateAll yields only the result of
 * InputJsonUtility.ValidateObject run against the static Metadata table, and ToString returns
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	/// <summary>
	/// Type of a pack of NPCs in a boss script.
	/// </summary>
	public class BossPackJson : IValidatedEntity
	{
		public string Name;
		/// <summary>
		/// A HashSet, so a code name listed twice is kept once: the members A, B, A make a pack of
		/// two. Metadata marks it Required and IsStringList.
		/// </summary>
		public HashSet<string> Npcs;
		public int StartDistanceYd;
		public int RangedStartDistanceYd;
		public int GroupingDistanceYd;

		/// <summary>
		/// Adds no rule of its own; member names are not matched against the script's NPCs in this
		/// method.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);
		}

		/// <summary>
		/// Returns null when Name is unset.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// All three distance entries set RenderDefault, unlike the Name and Npcs entries.
		/// </summary>
		public static readonly ObjectMetadata Metadata = new ObjectMetadata
		{
			Title = "NPC Pack",
			Description = "A pack of NPCs for a boss script.",
			Type = typeof(BossPackJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					Name = nameof(Name),
					DisplayName = "Code Name",
					Description = "A unique name for this pack. Must be CamelCase, no special characters, start with a capital letter.",
					Type = typeof(string),
					Required = true,
					IsIdentifier = true,
				},
				new PropertyMetadata
				{
					Name = nameof(Npcs),
					DisplayName = "NPCs",
					Description = "Comma-separated list of NPC code names for the NPCs that are members of this pack.",
					Type = typeof(HashSet<string>),
					IsStringList = true,
					Autocomplete = "Npc",
					Required = true,
				},
				new PropertyMetadata
				{
					Name = nameof(StartDistanceYd),
					DisplayName = "Starting Distance (Melee)",
					Description = "How far away from the player (yards) this pack of NPCs starts. Used only for melee specs, or ranged if no ranged start distance is provided. This is only the initial distance when the NPC first appears (its first interval). If used, set the NPC's first interval start distance to zero.",
					Type = typeof(int),
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(RangedStartDistanceYd),
					DisplayName = "Starting Distance (Ranged)",
					Description = "How far away from the player (yards) this pack of NPCs starts. Used only for ranged specs. This is only the initial distance when the NPC first appears (its first interval). If used, set the NPC's first interval start distance to zero.",
					Type = typeof(int),
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(GroupingDistanceYd),
					DisplayName = "Grouping Distance (yd)",
					Description = "How closely the NPCs in this pack are grouped together. e.g. if grouping distance is 5 yd for a pack of 3, and you move to 0 yd from one NPC, the other two will be set to 5 yd from you.",
					Type = typeof(int),
					RenderDefault = true,
				},
			}
		};
	}
}
