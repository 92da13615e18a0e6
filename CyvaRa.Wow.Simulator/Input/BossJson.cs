/*
 * Holds one boss script as plain public fields, plus a static metadata table that describes each
 * field for editing and validation: display names, required flags, numeric ranges, length limits
 * and autocomplete sources. ValidateAll hands the object and that table to
 * InputJsonUtility.ValidateObject first. Outside creation mode it then adds checks that span
 * fields or use limits the table does not carry. The constructor pre-creates only some of the
 * collections, so the others stay null until something assigns them.
 */
namespace CyvaRa.Wow.Simulator.Input
{
	using System;
	using System.Collections.Generic;

	public class BossJson : IValidatedEntity
	{
		/// <summary>
		/// Has no entry in Metadata, so none of the metadata-driven checks or editor hints cover
		/// it.
		/// </summary>
		public bool Deleted;
		public string Name;
		public string Title;
		public string Zone;
		/// <summary>
		/// Outside creation mode, ValidateAll rejects a non-blank Boss when Zone is blank, while
		/// both blank is accepted.
		/// </summary>
		public string Boss;
		public Difficulties Difficulty;
		/// <summary>
		/// Not created by the constructor, so it is null unless supplied; the SingleTarget default
		/// described in Metadata is not applied anywhere in this class.
		/// </summary>
		public HashSet<RotationModes> Modes;
		public string Description;

        /// <summary>
        /// Like Deleted, this has no Metadata entry.
        /// </summary>
        public string ShareId;

		/// <summary>
		/// The three length fields carry a metadata range of 0 to 900 seconds (15 * 60) each,
		/// checked separately; nothing here compares them to one another.
		/// </summary>
		public int LengthSec;
		/// <summary>
		/// A fraction rather than a whole percent: 0.2 means 20%, so a 300 second fight would vary
		/// by up to 60 seconds either way; the metadata range is 0 to 1.
		/// </summary>
		public double LengthVaryPercent;
		public int MinLengthSec;
		public int MaxLengthSec;

		public bool IsAoe;
		public bool NoDps;
		public bool NoHeal;
		public bool NoTank;

		/// <summary>
		/// Keys and values are both strings holding numbers, e.g. "0.8" -&gt; "0.75" pairs 80% of
		/// fight remaining with 75% boss health; this field is not created by the constructor and
		/// stays null if absent.
		/// </summary>
		public Dictionary<string, string> HealthModifiers;

		public int BaseItemLevel;

		/// <summary>
		/// ValidateAll accepts 0 through 4 inclusive; its message says zero means the default of 4.
		/// </summary>
		public int TankHealerCount;
		/// <summary>
		/// ValidateAll accepts -1 through 5 inclusive, where -1 means no other healers and zero
		/// means the default of 3.
		/// </summary>
		public int HealHealerCount;

		/// <summary>
		/// Null unless supplied, since the constructor does not create it.
		/// </summary>
		public FormulaJson BloodlustCondition;

		public bool BloodlustEarly;
		public bool BloodlustLate;

		/// <summary>
		/// Starts as an empty list from the constructor even though Metadata marks it Required.
		/// </summary>
		public List<string> KillPriority;

		/// <summary>
		/// Phases and DamageRules are not created by the constructor, so code reading them must
		/// allow for null; the other lists here start empty.
		/// </summary>
		public List<BossPhaseJson> Phases;
		public List<BossNpcJson> Npcs;
		public List<BossPackJson> Packs;
		public List<BossAllyJson> Allies;
		public List<BossHealerRuleJson> HealerRules;
		public List<BossDamageRuleJson> DamageRules;

		public FormulaJson StartActionTimeSec;
		public List<BossActionJson> Actions;

		public bool DisableImmunities;

		/// <summary>
		/// Gives KillPriority, Npcs, Packs, Allies, HealerRules and Actions empty, non-null lists,
		/// so an object built without those entries can still be enumerated; Phases, DamageRules,
		/// Modes, HealthModifiers and the formula fields are left null.
		/// </summary>
		public BossJson()
		{
			this.KillPriority = new List<string>();
			this.Npcs = new List<BossNpcJson>();
            this.Packs = new List<BossPackJson>();
            this.Allies = new List<BossAllyJson>();
			this.HealerRules = new List<BossHealerRuleJson>();
			this.Actions = new List<BossActionJson>();
		}

		/// <summary>
		/// One shared, static description of the class that ValidateAll passes to
		/// InputJsonUtility.ValidateObject. Each entry's Name is spelled exactly as a field of this
		/// class, so renaming a field means updating the matching Name string too. The list types
		/// are described by their item type plus IsList (e.g. BossNpcJson), while Modes and
		/// KillPriority use IsEnumList and IsStringList with the collection type.
		/// </summary>
		public static readonly CyvaRa.Wow.Simulator.Input.Metadata.ObjectMetadata Metadata = new CyvaRa.Wow.Simulator.Input.Metadata.ObjectMetadata()
		{
			Title = "Boss",
			Description = "A boss script.",
			Type = typeof(BossJson),
			Properties = new List<CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata>()
			{
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					// Title and Name are the only entries flagged ValidateOnCreate; Name is also
					// the read-only identifier and carries no MaxLength, unlike Title's 100.
					Name = "Title",
					DisplayName = "Display Name",
					Description = "Display name for this boss script.",
					Type = typeof(string),
					Required = true,
					IsTitle = true,
					MaxLength = 100,
					ValidateOnCreate = true
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Name",
					DisplayName = "Code Name",
					Description = "Code name for the boss script, must be globally unique. Cannot be modified after creation.",
					Type = typeof(string),
					Required = true,
					IsIdentifier = true,
					IsReadOnly = true,
					ValidateOnCreate = true
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Zone",
					DisplayName = "Zone Key",
					Description = "The zone that this boss appears in, can be blank for fake or imaginary bosses.",
					Type = typeof(string),
					Autocomplete = "Zone"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Boss",
					DisplayName = "Boss",
					Description = "Name of the actual boss in-game, or blank for fake or imaginary bosses.",
					Type = typeof(string),
					Autocomplete = "Boss"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Difficulty",
					DisplayName = "Difficulty",
					Description = "The raid difficulty for this script. This will control the NPC Armor Constant used to determine how effective a tank's Armor and Block Amount are. Normal5, Mythic5, Normal, Heroic, and Mythic are the current values used.",
					Type = typeof(Difficulties)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Modes",
					DisplayName = "Boss Modes",
					Description = "Used in conjunction with rotation Boss Modes metadata. If a rotation action is flagged with a Boss Mode, it is only executed when run with this boss script if one of its modes is in this script's Boss Modes list. If none specified, defaults to SingleTarget.",
					Type = typeof(HashSet<RotationModes>),
					IsEnumList = true,
					Autocomplete = "RotationModes"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Description",
					DisplayName = "Description",
					Description = "Description of this boss script, make note of any nuances in your implementation.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "IsAoe",
					DisplayName = "Is AoE?",
					Description = "True if this script is generally considered an AoE script instead of single target. Important for gearing strategies.",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "NoDps",
					DisplayName = "No DPS?",
					Description = "This script is not appropriate for damage specs.",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "NoHeal",
					DisplayName = "No Heal?",
					Description = "This script is not appropriate for healing specs.",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "NoTank",
					DisplayName = "No Tank?",
					Description = "This script is not appropriate for tank specs.",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "DisableImmunities",
					DisplayName = "Disable Immunities?",
					Description = "Disable immunities like Divine Shield for this boss script because the important boss abilities pierce them.",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "LengthSec",
					DisplayName = "Fight Length (sec)",
					Description = "Average fight length.",
					Type = typeof(int),
					Required = true,
					Range = new[] {0.0, 15.0*60.0}
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "LengthVaryPercent",
					DisplayName = "Length Vary Percent",
					Description = "How much the fight length should vary (randomly) from attempt to attempt as a percent, enter e.g. '0.2' for 20%.",
					Type = typeof(double),
					Required = true,
					Range = new[] {0.0, 1.0}
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "MinLengthSec",
					DisplayName = "Min Fight Length (sec)",
					Description = "Minimum length to which someone can override the fight length.",
					Type = typeof(int),
					Required = true,
					Range = new[] {0.0, 15.0*60.0}
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "MaxLengthSec",
					DisplayName = "Max Fight Length (sec)",
					Description = "Maximum length to which someone can override the fight length.",
					Type = typeof(int),
					Required = true,
					Range = new[] {0.0, 15.0*60.0}
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "HealthModifiers",
					DisplayName = "Health Modifiers",
					Description = "List of fight % to boss health % pairs, formatted as valid JSON. Use the quoted string representation of all data values, e.g. the number 0.5 would be \"0.5\". Example: { \"0.8\": \"0.75\"} means that at 80% of the fight remaining, the boss is at 75% health, e.g. a fast initial DPS burn. Individual NPCs can override this global default.",
					Type = typeof(Dictionary<string,string>),
					IsWideEditor = true,
					EditorHeight = "short"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "BaseItemLevel",
					DisplayName = "Base Item Level",
					Description = "The base average player item level for your allies in this script. Healer rules should be based on this item level. The Ally Item Level setting can be used to override this. It impacts the strength of ally healers, and how much health your allies have when healing them.",
					Type = typeof(int)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "TankHealerCount",
					DisplayName = "Tank Healers",
					Description = "Number of healers for tank simulations. Defaults to 4. Cannot be less than 1.",
					Type = typeof(int)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "HealHealerCount",
					DisplayName = "Heal Healers",
					Description = "Number of other healers for healing simulations. Defaults to 3. Use -1 to indicate that no other healers are present.",
					Type = typeof(int)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "KillPriority",
					DisplayName = "Kill Priority",
					Description = "Comma-separated list of NPC names. The default order in which to kill the npcs that appear in this boss script, used as a fallback when a rotation has no custom targeting rules.",
					Type = typeof(List<string>),
					Required = true,
					IsStringList = true,
					Autocomplete = "Npc"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "StartActionTimeSec",
					DisplayName = "Start Actions Time (sec)",
					Description = "Time at which to start actions, allows a custom first-time delay to starting the main action sequence. Actions flagged as 'Once' will be scheduled once relative to time 0 and removed from the list. Other actions will repeat in sequence every time the sequence runs to completion.",
					Type = typeof(FormulaJson)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "BloodlustCondition",
					DisplayName = "Bloodlust Condition",
					Description = "If Bloodlust Mode is set to Boss Script, this condition overrides any rotation conditions for using Bloodlust.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "BloodlustEarly",
					DisplayName = "Bloodlust Early?",
					Description = "This is a hint if there are any data lookups that need to a priori know if bloodlust is used 'early' in this script (within first 20 sec of fight).",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "BloodlustLate",
					DisplayName = "Bloodlust Late?",
					Description = "This is a hint if there are any data lookups that need to a priori know if bloodlust is used 'late' in this script (at 35% mark or later).",
					Type = typeof(bool)
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Phases",
					DisplayName = "Phases",
					Description = "List of phases that appear in this fight.",
					Type = typeof(BossPhaseJson),
					IsList = true,
					ListItemTitle = "Phase"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Npcs",
					DisplayName = "NPCs",
					Description = "List of NPCs that appear in this fight.",
					Type = typeof(BossNpcJson),
					IsList = true,
					Required = true,
					ListItemTitle = "NPC"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Packs",
					DisplayName = "Packs",
					Description = "NPCs can be grouped into packs to control how those NPCs are positioned relative to each other.",
					Type = typeof(BossPackJson),
					IsList = true,
					ListItemTitle = "Pack"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Allies",
					DisplayName = "Allies",
					Description = "List of allies that can be healed in this fight.",
					Type = typeof(BossAllyJson),
					IsList = true,
					Required = true,
					ListItemTitle = "Ally"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "HealerRules",
					DisplayName = "Healer Rules",
					Description = "List of rules for how 'AI' healers should behave in this script for tank and healer simulation. If no rules are specified, a default set of rules will be used.",
					Type = typeof(BossHealerRuleJson),
					IsList = true,
					ListItemTitle = "Rule"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "DamageRules",
					DisplayName = "Raid Damage Rules",
					Description = "List of rules for how allies take raid damage in healer simulations. If no rules are specified, all healing will be overhealing because all allies will be at 100% health the whole fight.",
					Type = typeof(BossDamageRuleJson),
					IsList = true,
					ListItemTitle = "Rule"
				},
				new CyvaRa.Wow.Simulator.Input.Metadata.PropertyMetadata()
				{
					Name = "Actions",
					DisplayName = "Actions",
					Description = "List of actions for tanking simulation.",
					Type = typeof(BossActionJson),
					IsList = true,
					ListItemTitle = "Action"
				},
			}
		};

		/// <summary>
		/// An iterator, so nothing runs until the caller enumerates it, and stopping early skips
		/// the later checks. The first element always comes from the metadata-driven check;
		/// creation mode ends there. Otherwise up to three more messages follow, one per failed
		/// cross-field or range check.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			// Passed through exactly as ValidateObject returns it, without inspecting it.
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);

			// In creation mode the Boss/Zone and healer-count checks are skipped, and only the
			// metadata check above applies.
			if (create)
				yield break;

			// Example: Boss "X" with Zone "" yields "Boss Zone Key is required if you specify a
			// Boss."; Boss "" with any Zone passes.
			if (!String.IsNullOrEmpty(this.Boss) && String.IsNullOrEmpty(this.Zone))
			{
				yield return Metadata.Title + " Zone Key is required if you specify a Boss.";
			}

			// The test passes 0 to 4 inclusive, so 0 is accepted while 5 or -1 produce the
			// message.
			if (this.TankHealerCount > 4 || this.TankHealerCount < 0)
			{
				yield return Metadata.Title + " Tank Healers must be a number from 1 to 4. Zero will default to 4.";
			}

			// The test passes -1 to 5 inclusive; 6 or -2 produce the message.
			if (this.HealHealerCount > 5 || this.HealHealerCount < -1)
			{
				yield return Metadata.Title + " Heal Healers must be 3 or less, or -1 to indicate that no AI healers are present. Zero will default to 3.";
			}
		}

		/// <summary>
		/// Uses the null-coalescing operator, so Name is used only when Title is null; an empty
		/// Title string is returned as is, and null comes back when both are null.
		/// </summary>
		public override string ToString()
		{
			return this.Title ?? this.Name;
		}
	}
}
