/*
 * Holds one spell, item or enchant definition as deserialized input for the simulator, together
 * with the static Metadata that describes each field for editing and validation. ValidateAll first
 * runs the generic metadata check, then, outside creation, adds cross-field rules that the
 * metadata entries cannot express. IsValid narrows the inherited player filter for azerite powers,
 * while SetDisplayData and ToMetadata read game data from an IWowDataRepository by the absolute
 * value of Id. IsItem is tested before IsEnchant in every method that branches on them, so a
 * definition with both set is treated as an item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	/// <summary>
	/// Inherits the Required* requirement fields and their metadata entries from
	/// PlayerFilteredJson; IsValid extends that filter, and ToMetadata reads RequiredClass and
	/// RequiredSubSpecs from it.
	/// </summary>
	public class SpellJson : PlayerFilteredJson, IValidatedEntity
	{
		/// <summary>
		/// Code name used as the identifier; ToTheoryUrlFragment lowercases it, ToMetadata copies
		/// it unchanged, and its metadata marks it read-only after creation.
		/// </summary>
		public string Name;
		/// <summary>
		/// May be negative: every repository lookup here uses Math.Abs(Id), so -123 and 123 resolve
		/// to the same entry, while ToTheoryUrlFragment writes the signed value. Whether it is an
		/// item, enchant or spell ID follows IsItem and IsEnchant.
		/// </summary>
		public int Id;

		public string Title;
		/// <summary>
		/// Overwritten by SetDisplayData whenever the repository finds the matching item, enchant
		/// or spell; left as loaded otherwise.
		/// </summary>
		public string Icon;
		/// <summary>
		/// Filled from game data by SetDisplayData only in the plain-spell branch; items and
		/// enchants keep whatever value was loaded.
		/// </summary>
		public SpellSchools School;
		/// <summary>
		/// Wins over School in GetSchool unless it is SpellSchools.None, and SetDisplayData never
		/// writes it, so a manual override survives a display-data refresh.
		/// </summary>
		public SpellSchools SchoolOverride;
		/// <summary>
		/// AzeritePower here makes IsValid also require the character to own the azerite power with
		/// this Id.
		/// </summary>
		public SpellCategories Category;
		public bool HideInEditor;
		public string TooltipOverride;
		public int TooltipSpellId;
		public bool IsItem;
		public bool IsEnchant;
		public string SameAsItem;
		public Slots Slot;
		public int GroupUnderId;
        public int UseSpellId;
		public string Comment;

		/// <summary>
		/// Formula fields stay null when not set; ValidateAll relies on null to tell whether
		/// TravelDistanceYd and TravelTimeSec were given.
		/// </summary>
		public FormulaJson CooldownSec;
        public FormulaJson MaxCharges;
        public bool SnapshotCooldown;
		/// <summary>
		/// Not initialized by the constructor, so it is null unless the input supplies it.
		/// </summary>
		public HashSet<string> SharesCooldown;
		public FormulaJson UseLockoutSec;
		public FormulaJson TravelDistanceYd;
		public FormulaJson TravelTimeSec;
		/// <summary>
		/// ValidateAll requires at least one of IsPersistent, IsPassive and IsActive unless the
		/// spell or one of its effects has a trigger.
		/// </summary>
		public bool IsPersistent;
		public bool IsPassive;
		public bool IsActive;
		public FormulaJson CastTimeSec;
		public FormulaJson ChannelTimeSec;
		public bool ChannelOnTarget;
		public bool TriggersGcd;
		public bool CanUseWhileCasting;
		public bool CanUseWhileMoving;
		public bool CanUseOutOfCombat;
        public FormulaJson SpellGcdSec;
        /// <summary>
        /// Plain number rather than a formula, so it is 0 when the input omits it.
        /// </summary>
        public double MinGcdSec;
		public bool ChainsWithSelf;
		/// <summary>
		/// Spell-level triggers; an effect may carry its own TriggersFrom, and either kind
		/// satisfies the flag rule in ValidateAll.
		/// </summary>
		public List<ProcTriggerJson> TriggersFrom;
		public List<EffectJson> Effects;

		public FormulaJson PowerCost;
		public FormulaJson AlternatePowerCost;
		public FormulaJson PetPowerCost;
		public FormulaJson UseCondition;

		/// <summary>
		/// Any SchoolOverride other than None replaces School; with the override left at None, the
		/// school filled in from game data is reported.
		/// </summary>
		public SpellSchools GetSchool()
		{
			if(SchoolOverride != SpellSchools.None)
				return SchoolOverride;
			else
				return School;
		}

		/// <summary>
		/// Starts both lists empty so a freshly constructed object has lists rather than null;
		/// input can still set them to null, which ValidateAll guards against with null-conditional
		/// checks.
		/// </summary>
		public SpellJson()
		{
			Effects = new List<EffectJson>();
			TriggersFrom = new List<ProcTriggerJson>();
        }

		/// <summary>
		/// Lazy iterator: nothing runs until a caller enumerates it, and the first item is always
		/// the result of the metadata-driven check on this object. With create true only that check
		/// is reported; otherwise the cross-field rules follow, each failing rule adding one
		/// message.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			var initialResult = InputJsonUtility.ValidateObject(Metadata, this, create);
			yield return initialResult;

			if(!create)
			{
				// A distance without a time is rejected, but a time without a distance passes; the
				// message begins with the metadata title, giving "Spell Movement Time is
				// required...".
				if(TravelDistanceYd != null && TravelTimeSec == null)
				{
					yield return Metadata.Title + " Movement Time is required if Movement Distance is set.";
				}

				// Fails only when all three flags are false, the spell's own TriggersFrom is null
				// or empty, and no effect has a non-empty TriggersFrom. Example: a spell with all
				// flags false whose second effect has one trigger passes, because the Any check
				// finds that effect.
				if(!IsPersistent && !IsPassive && !IsActive && ((TriggersFrom?.Count ?? 0) == 0) && !(Effects?.Any(x => x.TriggersFrom?.Count > 0) ?? false))
				{
					yield return "A spell must be flagged as either Persistent, Passive, Active, or have at least one Trigger on the spell or one of its effects.";
					yield break;
				}
			}
		}

		/// <summary>
		/// An azerite-power spell is rejected outright unless the character has the azerite power
		/// with this Id; that check runs first and short-circuits before the inherited requirement
		/// filter.
		/// </summary>
		internal override bool IsValid(CharacterComplete playerComplete, TalentTreeJson talentJson)
		{
			if(Category == SpellCategories.AzeritePower && !playerComplete.Profile.Character.HasAzeritePower(Id))
				return false;

			// Reached for any other category, or for an azerite power the character owns, so the
			// inherited requirements still apply in both cases.
			return base.IsValid(playerComplete, talentJson);
		}

		/// <summary>
		/// Deep copy through a JSON round trip, so edits to it never reach the shared mechanics entry.
		/// </summary>
		public SpellJson Clone() => JsonUtility.Clone(this);

		/// <summary>
		/// Builds a slash-separated path from the kind, the Id for items and enchants only, and the
		/// lowercased Name. Example: an item with Id 1234 and Name "FooBar" gives
		/// "item/1234/foobar"; a plain spell named "Fireball" gives "spell/fireball" with no Id.
		/// </summary>
		public string ToTheoryUrlFragment()
		{
			List<string> parts = new List<string>()
			{
				IsItem ? "item" : IsEnchant ? "enchant" : "spell"
			};

			if(IsItem || IsEnchant)
				parts.Add(Id.ToString());

			parts.Add(Name.ToLower());

            return String.Join("/", parts);
		}

		/// <summary>
		/// Falls back to Name only when Title is null; an empty Title is returned as is.
		/// </summary>
		public override string ToString() => Title ?? Name;

		/// <summary>
		/// Maps the editor-facing fields onto a SpellMetadata; Spell is looked up by the absolute
		/// Id whatever IsItem or IsEnchant say.
		/// </summary>
		public SpellMetadata ToMetadata(IWowDataRepository repo)
		{
			// IsSpecSpecific is true when a class other than None is required or at least one
			// sub-spec is listed; a null RequiredSubSpecs counts as none, since a null count
			// compared with 0 is false.
			return new SpellMetadata()
			{
				Name = Name,
				DisplayName = Title,
				Category = Category,
				IsSpecSpecific = (RequiredClass.HasValue && RequiredClass.Value != Classes.None) || RequiredSubSpecs?.Count > 0,
				HideInEditor = HideInEditor,
				Spell = repo.Spell(Math.Abs(Id))
			};
		}

		/// <summary>
		/// Refreshes display fields from game data: the definition's Icon, and School for plain
		/// spells, from the item, enchant or spell record chosen by IsItem then IsEnchant, then
		/// each effect's Title, Icon and School from the spell matching that effect's Id. A lookup
		/// that returns null leaves the existing values in place.
		/// </summary>
		public void SetDisplayData(IWowDataRepository repo)
		{
			int id = Math.Abs(Id);
			if(IsItem)
			{
				// Item lookups go through ItemBase.CreateUniqueId rather than the raw ID; the
				// remaining two arguments are fixed values.
				var item = repo.Item(ItemBase.CreateUniqueId(id), 120, SubSpecs.None);
				if(item != null)
					Icon = item.Icon;
			}
			else if(IsEnchant)
			{
				var enchant = repo.Enchant(id, 120);
				if(enchant != null)
					Icon = enchant.Icon;
			}
			else
			{
				var spell = repo.Spell(id);
				if(spell != null)
				{
					Icon = spell.Icon;
					School = spell.School;
				}
			}

			// Effects with Id 0 are skipped; the rest are looked up by their absolute Id, reusing
			// the id variable from above.
			foreach(var effect in Effects.If().Where(x => x.Id != 0))
			{
				id = Math.Abs(effect.Id);
				var effectSpell = repo.Spell(id);
				if(effectSpell != null)
				{
					// Periodic damage effects get " Tick" appended, so an effect spell named
					// "Ignite" becomes "Ignite Tick", while every other effect type keeps the bare
					// spell name.
					effect.Title = effectSpell.Name + (effect.Type == EffectTypes.PeriodicDamage ? " Tick" : "");
					effect.Icon = effectSpell.Icon;
					effect.School = effectSpell.School;
				}
			}
		}

		/// <summary>
		/// Static description of the editable fields, passed to InputJsonUtility.ValidateObject on
		/// each ValidateAll call; each entry written out here names a field of this class by its
		/// exact spelling, and each DependsOnProperty names another entry in this list.
		/// </summary>
		public static readonly ObjectMetadata Metadata = new ObjectMetadata()
		{
			Title = "Spell",
			Description = "Represents any kind of spell.",
			Type = typeof(SpellJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					// Title, Name and Id are all Required and are the only entries here marked
					// ValidateOnCreate.
					Name = "Title",
					DisplayName = "Display Name",
					Description = "Display name for the spell, usually just the name of the spell as seen in-game, or the name of an item/enchant as seen in-game.",
					Type = typeof(string),
					MaxLength = 100,
					Required = true,
					IsTitle = true,
					ValidateOnCreate = true,
				},
				new PropertyMetadata
				{
					Name = "Name",
					DisplayName = "Code Name",
					Description = "A unique name used to reference this spell in formulas, other spell definitions, etc. Cannot be modified after creation.",
					Type = typeof(string),
					Required = true,
					IsIdentifier = true,
					IsReadOnly = true,
					ValidateOnCreate = true,
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "SameAsItem",
					DisplayName = "Same as Item",
					Description = "If specified, this item has the exact same effect as another item, and will use that other item's spell/effects in place of this one.",
					Type = typeof(string),
					Autocomplete = "RealSpell",
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "Id",
					DisplayName = "ID",
					Description = "For an item this must be the item ID. For an enchant this must be the (usually 4-digit) enchant ID. For a spell this should be the spell ID that appears in logs for the cast events of this spell. Note that getting the spell ID 'wrong' will not cause the simulator to fail, just might mess up report display.",
					Type = typeof(int),
					Required = true,
					ValidateOnCreate = true,
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "GroupUnderId",
					DisplayName = "Group Under ID",
					Description = "For display only. If provided, e.g. damage caused by this spell should display grouped under the damage from the group-under spell. This sets a default for all effects of this spell, each effect can override it individually.",
					Type = typeof(int),
					Group = "General"
				},
                new PropertyMetadata
                {
                    Name = "UseSpellId",
                    DisplayName = "Use Spell ID",
                    Description = "For display only. If provided, the number of uses of this spell is the number of times that the 'use' spell ID was used. The game sometimes counts the spell cast as one spell ID and the damage as another, but they are really the same spell.",
                    Type = typeof(int),
                    Group = "General"
                },
				new PropertyMetadata
				{
					Name = "Icon",
					DisplayName = "Icon",
					Description = "Display icon. If the ID corresponds to an actual spell in the game, this will be maintained automatically by CyvaRa.",
					Type = typeof(string),
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "School",
					DisplayName = "School",
					Description = "The spell school (Arcane, Fire, Frost, etc.). If the ID corresponds to an actual spell in the game, this will be maintained automatically by CyvaRa.",
					Type = typeof(SpellSchools),
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "SchoolOverride",
					DisplayName = "School Override",
					Description = "Use this to manually change the spell school from what the game spell data has to something else.",
					Type = typeof(SpellSchools),
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "TooltipOverride",
					DisplayName = "Tooltip Override",
					Description = "If the game's tooltip is difficult to parse correctly, override it with something that does parse correctly.",
					Type = typeof(string),
					Group = "General",
					IsWideEditor = true,
					EditorHeight = "short"
				},
				new PropertyMetadata
				{
					Name = "TooltipSpellId",
					DisplayName = "Tooltip Spell ID",
					Description = "If a tooltip override is provided, this is the base spell to use as the context. If not specified, will use item data to figure it out.",
					Type = typeof(int),
					Group = "General",
					DependsOnProperty = "TooltipOverride"
				},
				new PropertyMetadata
				{
					Name = "Category",
					DisplayName = "Category",
					Description = "The category is used mainly for UI organization and prevent cluttering the normal ability list with things like racials or consumables.",
					Type = typeof(SpellCategories),
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "HideInEditor",
					DisplayName = "Hidden?",
					Description = "If true, this will be hidden from autocomplete in the editor. When in doubt, leave this false.",
					Type = typeof(bool),
					Group = "General"
				},
				new PropertyMetadata
				{
					Name = "Comment",
					DisplayName = "Comments",
					Description = "Make notes here if the spell is complicated or if it required some kind of non-obvious/special implementation in the simulator.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short",
					Group = "General"
				},


				RequiredRaceMetadata,
				RequiredRoleMetadata,
				RequiredClassMetadata,
				RequiredSubSpecsMetadata,
				RequiredTalentMetadata,
				RequiredSetBonusMetadata,
				RequiredItemsMetadata,


				new PropertyMetadata
				{
					Name = "CooldownSec",
					DisplayName = "Cooldown (sec)",
					Description = "Cooldown of this spell (in seconds). Leave blank if there is no cooldown on this spell.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
                new PropertyMetadata
                {
                    Name = "MaxCharges",
                    DisplayName = "Cooldown Charges",
                    Description = "Some spells can have multiple charges that cool down serially.  Leave blank if this spell does not use a charge system.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize,
                    Group = "Behavior",
					DependsOnProperty = "CooldownSec"
                },
				new PropertyMetadata
				{
					Name = "SnapshotCooldown",
					DisplayName = "Snapshot Cooldown?",
					Description = "If true, haste changes while the cooldown is running will not change it. This is rare now, but can greatly improve performance with minimal impact in some cases.",
					Type = typeof(bool),
					DependsOnProperty = "CooldownSec",
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "SharesCooldown",
					DisplayName = "Shares Cooldown",
					Description = "Some spells share a cooldown with other spells. Starting the cooldown on this spell will start the cooldown on all shared spells (and vice versa). Only needs to be defined in one direction.",
					Type = typeof(HashSet<string>),
					IsStringList = true,
					Autocomplete = "RealSpell",
					Group = "Behavior",
					DependsOnProperty = "CooldownSec"
				},
				new PropertyMetadata
				{
					Name = "UseLockoutSec",
					DisplayName = "Use Lockout (sec)",
					Description = "Mainly for on-use trinkets, amount of time to lock out any other spell that has a Use Lockout when this one is used.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "TravelDistanceYd",
					DisplayName = "Movement Distance (yards)",
					Description = "If this spell makes the player move, this is how far (in yards).",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "TravelTimeSec",
					DisplayName = "Movement Time (sec)",
					Description = "If this spell makes the player move, this is how long it takes to move (in seconds).",
					Type = typeof(FormulaJson),
					Group = "Behavior",
					DependsOnProperty = "TravelDistanceYd"
				},
				new PropertyMetadata
				{
					Name = "IsPersistent",
					DisplayName = "Persistent?",
					Description = "A persistent spell is always on, e.g. a hidden buff or persistent passive bonus that a spec gets. A persistent spell is always executed with the Player as the actor, and needs to be usable without a target. These spells do not need to be added to rotations, they will be 'cast' once before the fight starts as long as all requirements to have the spell are met.",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "IsPassive",
					DisplayName = "Passive?",
					Description = "A passive spell is not actively cast and usually provides a persistent bonus.  When added to a rotation, the Once option should almost always be used with a passive spell.",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "IsActive",
					DisplayName = "Active?",
					Description = "An active spell is an action that a player can take in the game.",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "CastTimeSec",
					DisplayName = "Cast Time (sec)",
					Description = "Cast time (in seconds). Leave blank for better performance if there is no cast time.",
					Type = typeof(FormulaJson),
					RenderDefault = true,
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "ChannelTimeSec",
					DisplayName = "Channel Time (sec)",
					Description = "Channel time (in seconds). Leave blank for better performance if there is no channel time.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "ChannelOnTarget",
					DisplayName = "Channel on Target?",
					Description = "True if this spell is channelled on a target, and should thus stop the channel if the target dies, goes away, or out of range.",
					Type = typeof(bool),
					Group = "Behavior",
					DependsOnProperty = "ChannelTimeSec"
				},
				new PropertyMetadata
				{
					Name = "TriggersGcd",
					DisplayName = "Triggers GCD?",
					Description = "True if this spell triggers a global cooldown.",
					Type = typeof(bool),
					Group = "Behavior"
				},
                new PropertyMetadata
                {
                    Name = "SpellGcdSec",
                    DisplayName = "GCD (sec)",
                    Description = "Override the default global cooldown length for special cases such as a warrior's Wild Strike.",
                    Type = typeof(FormulaJson),
                    Group = "Behavior"
                },
                new PropertyMetadata
				{
					Name = "MinGcdSec",
					DisplayName = "Minimum GCD (sec)",
					Description = "Minimum global cooldown, only necessary if GCD is set.",
					Type = typeof(double),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "CanUseWhileCasting",
					DisplayName = "Usable While Casting?",
					Description = "True if this spell can be used while casting another spell, e.g. Inferno Blast. This is rare.",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "CanUseWhileMoving",
					DisplayName = "Usable While Moving?",
					Description = "True if this spell can be cast/channeled while moving. This is rare. Not necessary for instant spells.",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "CanUseOutOfCombat",
					DisplayName = "Can Use Out of Combat?",
					Description = "Only used for re-stealth scenarios. If true, this spell will not put the player back into combat (won't flip the OutOfCombat flag).",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "ChainsWithSelf",
					DisplayName = "Chains with Self",
					Description = "When instant or casted spells are used back-to-back, the game lets you chain them perfectly via a queueing mechanism. This flag enables similar behavior in instances that it would otherwise not be in effect, e.g. chaining mind flays (a channeled spell).",
					Type = typeof(bool),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "PowerCost",
					DisplayName = "Power Cost",
					Description = "Amount of power (rage, energy, mana, etc.) required to use this ability.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "AlternatePowerCost",
					DisplayName = "Alternate Power Cost",
					Description = "Amount of alternate power (combo points, chi, demonic power, etc.) required to use this ability.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "PetPowerCost",
					DisplayName = "Pet Power Cost",
					Description = "Amount of pet power (energy, focus, etc.) required for a pet to use this ability.",
					Type = typeof(FormulaJson),
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "UseCondition",
					DisplayName = "Extra Use Condition",
					Description = "An extra condition required to use this action (e.g. Warrior Execute can only be used on targets under 20% health).  Cooldown and power requirements are already checked and do not need to be included here.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true,
					Group = "Behavior"
				},
				new PropertyMetadata
				{
					Name = "TriggersFrom",
					DisplayName = "Triggers",
					Description = "If specified, all Effects on this spell that do not have their own triggers will execute when this event happens. If this is an Active spell, things that proc on Cast Success and Cast Complete of this spell will execute as if this spell had been directly cast.",
					Type = typeof(ProcTriggerJson),
					IsList = true,
					ListItemTitle = "Trigger"
				},
				new PropertyMetadata
				{
					Name = "Effects",
					DisplayName = "Effects",
					Description = "The list of everything that this spell causes to happen.",
					Type = typeof(EffectJson),
					IsList = true,
					ListItemTitle = "Effect"
				}
			}
		};
	}
}
