/*
 * Describes one action in a rotation as a set of public fields, along with a static schema
 * (Metadata) that names each field, its display text and type, and which other property and values
 * it depends on. ValidateAll first passes that schema and the instance to
 * InputJsonUtility.ValidateObject, then adds its own cross-field checks, but only when create is
 * false. ToString(int) renders the action as indented text. It is built from Type, the flags that
 * are set and any formulas, and PadHelper pushes continuation lines further right than the
 * action's own line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
	/// <summary>
	/// Which of these fields matter depends on Type, as laid out by the DependsOnProperty and
	/// DependsOnValues entries in Metadata. The fields are plain public fields with no accessors,
	/// so nothing checks them until ValidateAll runs.
	/// </summary>
	public class RotationActionJson : RotationEntityJson, IValidatedEntity
	{
		public bool Disabled;

		/// <summary>
		/// Drives both the switch in ToString and every per-type requirement in ValidateAll. It is
		/// the only entry in the property list declared here that is flagged Required.
		/// </summary>
		public RotationActionTypes Type;

		/// <summary>
		/// Only Type decides which of these four strings is read. Spell needs Name, List needs
		/// List, and Switch needs SwitchName, and ValidateAll treats null and empty alike for all
		/// three.
		/// </summary>
		public string Name;
		public string List;
		public string SwitchName;
		public string Comment;

		/// <summary>
		/// Once and Repeat exclude each other, and ValidateAll reports it when both are true.
		/// </summary>
		public bool Once;
		public bool Repeat;
		public bool SkipCurrentTarget;
		public bool MostDeadTarget;
		/// <summary>
		/// When MultiDot is non-empty, MultiDotCount must be set. MultiDot also cannot be combined
		/// with SkipCurrentTarget or MostDeadTarget, and ValidateAll checks both rules.
		/// </summary>
		public string MultiDot;
		public FormulaJson MultiDotCount;

		/// <summary>
		/// Only a Delay action must have this set. ToString prints "respond to any change" in its
		/// place when it is null.
		/// </summary>
		public FormulaJson DelaySec;

		public FormulaJson Condition;

		/// <summary>
		/// For a Debug action, ValidateAll rejects both Debug left at DebugActionTypes.None and an
		/// empty DebugId.
		/// </summary>
		public DebugActionTypes Debug;
		public string DebugId;

		public bool Interruptable;
		/// <summary>
		/// The AfterNextTick value is rejected by ValidateAll no matter what Interruptable holds.
		/// </summary>
		public CastInterruptModes InterruptMode;
		public FormulaJson InterruptCondition;

		public string PetName;

		public string MainHandSpell;
		public string OffHandSpell;

		/// <summary>
		/// These four formulas belong to Switch actions. ToString prints only the non-null ones,
		/// each on its own line, and prints Condition only when Type is not Switch.
		/// </summary>
		public FormulaJson OnCondition;
		public FormulaJson OffCondition;
		public FormulaJson OnPowerThreshold;
		public FormulaJson OffPowerThreshold;

		/// <summary>
		/// SaveForAoe, AoeCount, AoeRadiusYd and EstimatedCooldownSec are printed by ToString only
		/// under IsCooldown. ValidateAll likewise checks the AoE fields only when IsCooldown and
		/// SaveForAoe are both true. SaveForExecute, by contrast, is printed on its own flag.
		/// </summary>
		public bool IsCooldown;
		public bool SaveForExecute;
		public bool SaveForAoe;
		public FormulaJson AoeCount;
		public FormulaJson AoeRadiusYd;
		public FormulaJson EstimatedCooldownSec;

		public bool TryOtherAllies;
		/// <summary>
		/// Can be null. ToString treats a null list and an empty list the same way and prints no
		/// ally filter for either.
		/// </summary>
		public List<AllyTypes> AllyTargets;
		public AllyInjuredFilters AllyInjuredFilter;
		public AllySearchOrders AllySearchOrder;

		public bool IsBigHealCooldown;

		/// <summary>
		/// Trinket settings for UseTrinket actions. ToString prints BuffNames as a comma-joined
		/// list after "during" whenever it is non-null, even when it is empty.
		/// </summary>
		public List<string> TrinketPriority;
		public HashSet<string> TrinketBlacklist;
		public List<string> BuffNames;
		public FormulaJson BuffAlignCondition;
		public FormulaJson BuffPowerEstimate;

		/// <summary>
		/// Repeat settings; Metadata shows both only when Repeat is true. They take no part in
		/// ToString or ValidateAll.
		/// </summary>
		public HashSet<string> SuspendOnCast;
		public FormulaJson SuspendDurationSec;

		/// <summary>
		/// A single shared schema for every instance. Each entry's Name string matches a field of
		/// this class, and the base-class entries from RotationEntityJson come last. Title is also
		/// prefixed to every message that ValidateAll produces itself, e.g. "Action Spell is
		/// required if Type is Spell."
		/// </summary>
		public static readonly ObjectMetadata Metadata = new ObjectMetadata
		{
			Title = "Action",
			Description = "A single action in a rotation.",
			Type = typeof(RotationActionJson),
			Properties = new List<PropertyMetadata>
			{
				new PropertyMetadata
				{
					// Type is the property that most entries depend on. This gives it a different
					// role from the lists that follow it.
					Name = "Type",
					DisplayName = "Type",
					Description = "Type of action. Usually it will be a spell, but we have a few other special things that can be put into rotations.",
					Type = typeof(RotationActionTypes),
					Required = true
				},
				new PropertyMetadata
				{
					Name = "Name",
					DisplayName = "Spell",
					Description = "Code name of the spell to execute.",
					Type = typeof(string),
					Autocomplete = "RealSpell",
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},
				new PropertyMetadata
				{
					Name = "List",
					DisplayName = $"Action List",
					Description = "Name of the on-demand action list to execute.",
					Type = typeof(string),
					Autocomplete = "ActionList",
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.List }
				},
				new PropertyMetadata
				{
					Name = "SwitchName",
					DisplayName = "Name",
					Description = "a unique code name for this switch that you can reference with the IsSwitchOn and IsSwitchOff functions. Also used for some Debug actions.",
					Type = typeof(string),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Switch, RotationActionTypes.Debug }
				},

				new PropertyMetadata
				{
					Name = "MainHandSpell",
					DisplayName = "Main Hand Spell",
					Description = "Code name of the spell to use for main hand auto attacks.",
					Type = typeof(string),
					Autocomplete = "RealSpell",
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.AutoAttack }
				},
				new PropertyMetadata
				{
					Name = "OffHandSpell",
					DisplayName = "Off Hand Spell",
					Description = "Code name of the spell to use for off hand auto attacks. Leave blank for specs that don't dual wield.",
					Type = typeof(string),
					Autocomplete = "RealSpell",
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.AutoAttack }
				},

				new PropertyMetadata
				{
					Name = "DelaySec",
					DisplayName = "Delay (sec)",
					Description = "The amount of time to wait for a Delay action.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Delay }
				},

				new PropertyMetadata
				{
					Name = "Debug",
					DisplayName = "Debug Type",
					Description = "Type of debug action to perform.",
					Type = typeof(DebugActionTypes),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Debug }
				},
				new PropertyMetadata
				{
					Name = "DebugId",
					DisplayName = "Debug ID",
					Description = "If a debug type is specified, a unique name/id must be given to this debug action.",
					Type = typeof(string),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Debug }
				},

				new PropertyMetadata
				{
					Name = "TrinketPriority",
					DisplayName = "Trinket Priority",
					Description = "Give a hint to the simulator which trinkets are a higher priority than others. This is used to deal with trinket use lockouts in cases where they would delay each other, and favor the better trinket.",
					Type = typeof(List<string>),
					IsStringList = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.UseTrinket },
					Autocomplete = "Spell",
				},
				new PropertyMetadata
				{
					Name = "TrinketBlacklist",
					DisplayName = "Trinket Blacklist",
					Description = $"If you want to use specific logic to control a specific trinket, blacklist it here so that this action doesn't use it.",
					Type = typeof(List<string>),
					IsStringList = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.UseTrinket },
					Autocomplete = "Spell",
				},

				new PropertyMetadata
				{
					Name = "Condition",
					DisplayName = $"Condition",
					Description = $"A custom condition that must be met to execute this action. Note that things like checking if a spell is ready or if you have enough power to use it are built in - you do not need to duplicate such logic.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Debug, RotationActionTypes.Delay, RotationActionTypes.List, RotationActionTypes.ReTarget, RotationActionTypes.Spell, RotationActionTypes.UseTrinket, RotationActionTypes.AutoAttack, RotationActionTypes.RacialBuffs }
				},

				new PropertyMetadata
				{
					Name = "OnCondition",
					DisplayName = $"On Condition",
					Description = $"The condition for turning this switch on.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Switch }
				},
				new PropertyMetadata
				{
					Name = "OnPowerThreshold",
					DisplayName = $"On Power Threshold",
					Description = $"For classes with passive power regeneration, a threshold of power at which to turn this switch on. This makes sure that the simulator is responsive to continuous power gains without polling. This power threshold AND the On Condition must be met.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Switch }
				},
				new PropertyMetadata
				{
					Name = "OffCondition",
					DisplayName = $"Off Condition",
					Description = $"The condition for turning this switch off.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Switch }
				},
				new PropertyMetadata
				{
					Name = "OffPowerThreshold",
					DisplayName = $"Off Power Threshold",
					Description = $"For classes with passive power regeneration, a threshold of power at which to turn this switch off. This makes sure that the simulator is responsive to continuous power gains without polling. This power threshold AND the On Condition must be met.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Switch }
				},

				new PropertyMetadata
				{
					Name = "Once",
					DisplayName = $"Once?",
					Description = $"If true, this action will only be run once: if built-in conditions are satisfied (have enough power, spell is ready for use, etc.), then the custom condition will be checked, and whether it fails or succeeds, this action will never run again.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Debug, RotationActionTypes.Delay, RotationActionTypes.List, RotationActionTypes.ReTarget, RotationActionTypes.Spell, RotationActionTypes.Switch, RotationActionTypes.UseTrinket }
				},
				new PropertyMetadata
				{
					Name = "Repeat",
					DisplayName = $"Repeat?",
					Description = $"A special behavior useful for e.g. auto attacks: the first time this action is encountered, it is never checked again. If the custom condition is passed on the first check, then this action will repeat indefinitely on cooldown. Repeat tasks will automatically pause if the player goes out of range of the target or starts casting or channeling a spell.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},
				new PropertyMetadata
				{
					Name = "IsBigHealCooldown",
					DisplayName = $"Big Heal Cooldown?",
					Description = $"This is the 'big heal cooldown' e.g. Tranquility, to be used during AoE damage phases, in rotation with other healers.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},
				new PropertyMetadata
				{
					Name = "SkipCurrentTarget",
					DisplayName = $"Skip Current Target?",
					Description = $"If true, this action will not be used on the current target; it will instead check for and be used on an available and in-range secondary target. If no secondary target is available, the action is skipped. If the simulator has no current target when this action is executed, it is also skipped.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell, RotationActionTypes.UseTrinket }
				},
				new PropertyMetadata
				{
					Name = "MostDeadTarget",
					DisplayName = $"Target Closest to Death?",
					Description = $"If true, this action will only be tried on the target that will die the soonest, and is in-range and targetable.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell, RotationActionTypes.UseTrinket }
				},
				new PropertyMetadata
				{
					Name = "TryOtherAllies",
					DisplayName = "Cast on Allies?",
					Description = $"Used for healing rotations. Indicates that this action is used on ally targets instead of enemy targets. If a spell has a heal or periodic heal effect and this is not turned on, it will always be cast on yourself.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell, RotationActionTypes.UseTrinket }
				},
				new PropertyMetadata
				{
					Name = "AllyTargets",
					DisplayName = "Ally Targets",
					Description = $"Used for healing rotations. If specified, only allies of these types are tried as potential targets. The order can be meaningful based on search type.",
					Type = typeof(List<AllyTypes>),
					IsEnumList = true,
					Autocomplete = "AllyTypes",
					DependsOnProperty = "TryOtherAllies",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "AllyInjuredFilter",
					DisplayName = $"Injured Filter",
					Description = $"By default, ally casts only check injured allies. This can be changed here.",
					Type = typeof(AllyInjuredFilters),
					DependsOnProperty = "TryOtherAllies",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "AllySearchOrder",
					DisplayName = $"Search Order",
					Description = $"By default, allies are checked in order by most to least injured, with a little 'fuzz' because humans can't reliably tell between e.g. someone at 19% or 20% health. Other search orders can be used. Closest is proximity to self. By type will go in order by the ally target types specified first.",
					Type = typeof(AllySearchOrders),
					DependsOnProperty = "TryOtherAllies",
					DependsOnValues = new object[] { true }
				},

				new PropertyMetadata
				{
					Name = "BuffNames",
					DisplayName = "Align with Buff",
					Description = $"If specified, a buff that trinkets should try to be aligned with. This should be a spell with both a duration and a cooldown, or else it won't work. Can be a list, but it will only pick ONE buff to align with, the first one in the list that is usable by the loaded player.",
					Type = typeof(List<string>),
					IsStringList = true,
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.UseTrinket },
					Autocomplete = "Spell",
				},
				new PropertyMetadata
				{
					Name = "BuffAlignCondition",
					DisplayName = "Buff Align Condition",
					Description = "By default will try to align trinket uses with the start of the buff. This condition can delay that until later in the buff, but it will not delay if doing so would reduce trinket overlap with the buff. TriggerSpell is the name of the trinket being tried, can be used to customize logic per-trinket.",
					Type = typeof(FormulaJson),
					IsSingleLineFormula = true,
					DependsOnProperty = "BuffNames"
				},
				new PropertyMetadata
				{
					Name = "BuffPowerEstimate",
					DisplayName = "Buff Power Estimate",
					Description = "This is a multiplier e.g. 0.3 for 30%. Best explained by example: if this is set to 0.5, an on-use trinket that gives a 10 sec buff would only be delayed to line up with the buff if it would cause you to lose 5 sec or less uptime over the fight. TriggerSpell is the name of the trinket being tried, can be used to customize logic per-trinket.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "BuffNames"
				},

				new PropertyMetadata
				{
					Name = "Interruptable",
					DisplayName = $"Interruptable?",
					Description = $"If true, the cast or channel of this spell can be interrupted.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},
				new PropertyMetadata
				{
					Name = "InterruptMode",
					DisplayName = $"Interrupt Mode",
					Description = $"Once an interrupt condition is met, the mode adjusts the timing (e.g. wait until after the next tick to interrupt).",
					Type = typeof(CastInterruptModes),
					DependsOnProperty = "Interruptable",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "InterruptCondition",
					DisplayName = $"Interrupt Condition",
					Description = $"If specified, only when this condition is met will the cast or channel be interrupted. If not specified, any higher priority action is checked and can interrupt. A condition is recommended for better performance.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "Interruptable",
					DependsOnValues = new object[] { true },
					IsSingleLineFormula = true
				},

				new PropertyMetadata
				{
					Name = "MultiDot",
					DisplayName = "Multi-DoT",
					Description = $"If specified, the goal is to maintain a certain number of this DoT via this action. If you have less than N, will pick a target without it (if available). If you have N, will pick the target with the least time remaining.",
					Type = typeof(string),
					Autocomplete = "Spell",
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},
				new PropertyMetadata
				{
					Name = "MultiDotCount",
					DisplayName = $"Multi-DoT Count",
					Description = $"The number of the Multi-DoT to maintain.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "MultiDot"
				},

				new PropertyMetadata
				{
					Name = "PetName",
					DisplayName = $"Pet Code Name",
					Description = $"If specified, the named pet should execute this action instead of the current actor. If more than one pet with this name is currently active, they will all execute the action. The current actor will immediately check the rotation again after the small simultaneous action delay.",
					Type = typeof(string),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell }
				},

				new PropertyMetadata
				{
					Name = "IsCooldown",
					DisplayName = $"Cooldown?",
					Description = $"If true, this is a 'cooldown' spell. Most classes have one or more longer cooldown powerful buffs. Flagging a spell as a cooldown will ensure that if the fight is about to end and the cooldown is ready, the simulator will use it. It also opens up some extra built-in condition options.",
					Type = typeof(bool),
					DependsOnProperty = "Type",
					DependsOnValues = new object[] { RotationActionTypes.Spell, RotationActionTypes.UseTrinket, RotationActionTypes.RacialBuffs }
				},
				new PropertyMetadata
				{
					Name = "SaveForExecute",
					DisplayName = $"Save for Execute",
					Description = $"If true, delay this spell if using it now would put it on cooldown for the entire execute phase.",
					Type = typeof(bool),
					DependsOnProperty = "IsCooldown",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "SaveForAoe",
					DisplayName = $"Save for AoE",
					Description = $"If true, delay this spell if using it now would put it on cooldown during an upcoming AoE phase.",
					Type = typeof(bool),
					DependsOnProperty = "IsCooldown",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "AoeCount",
					DisplayName = $"AoE Count",
					Description = $"Minimum number of targets to be considered 'AoE' for this spell.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "SaveForAoe",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "AoeRadiusYd",
					DisplayName = $"AoE Radius",
					Description = $"Maximum distance between targets to be considered 'AoE' for this spell.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "SaveForAoe",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "EstimatedCooldownSec",
					DisplayName = $"Estimated Cooldown (sec)",
					Description = $"Only relevant if using the Save for Execute or Save for AoE options. If this spell has a dynamic cooldown (e.g. some other spell can modify its cooldown), then enter a conservative estimate for how long it will usually take to cool down. This is not common, most spells have a fixed cooldown.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "IsCooldown",
					DependsOnValues = new object[] { true }
				},

				new PropertyMetadata
				{
					Name = "SuspendOnCast",
					DisplayName = "Suspend on Cast",
					Description = $"Suspend this repeater whenever one of the named spells is cast.",
					Type = typeof(HashSet<string>),
					IsStringList = true,
					Autocomplete = "RealSpell",
					DependsOnProperty = "Repeat",
					DependsOnValues = new object[] { true }
				},
				new PropertyMetadata
				{
					Name = "SuspendDurationSec",
					DisplayName = $"Suspend Duration (sec)",
					Description = "How long to suspend the repeater when one of the above spells is cast. TriggerSpell will be set to the name of the spell that is cast, if you want to vary based on spell.",
					Type = typeof(FormulaJson),
					DependsOnProperty = "Repeat",
					DependsOnValues = new object[] { true }
				},

				new PropertyMetadata
				{
					Name = "Comment",
					DisplayName = "Comment",
					Description = "If this action is non-trivial in any way, explain it with a comment. In general, any action with a condition that has two or more operands should be commented for clarity, and any call to another action list should be commented.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short"
				},
				RotationEntityJson.LevelsMetadata,
				RotationEntityJson.ModesMetadata,
				RotationEntityJson.IsVirtualMetadata,
				RotationEntityJson.RequiredTalentsMetadata,
				RotationEntityJson.RequiredAzeritesMetadata,
				RotationEntityJson.RequiredItemsMetadata,
				RotationEntityJson.ExcludedTalentsMetadata,
				RotationEntityJson.ExcludedAzeritesMetadata,
				RotationEntityJson.ExcludedItemsMetadata,
				RotationEntityJson.HealthThresholdMetadata
			}
		};

		/// <summary>
		/// Leaves every field at its default: bools false, strings, formulas and collections null,
		/// and enums at the value 0.
		/// </summary>
		public RotationActionJson()
		{
		}

		/// <summary>
		/// This is a lazy iterator, so nothing runs until the caller enumerates it, and each
		/// yielded string is one message. When create is true only the schema result is produced;
		/// every cross-field check below runs only when create is false.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			// The schema check always comes first, for both the create and non-create paths.
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);

			// Each per-type check looks at a single Type value. An action therefore gets at most
			// one message from this block, e.g. a Spell with an empty Name, or a Debug missing its
			// type or id.
			if (!create)
			{
				if (Type == RotationActionTypes.Spell && string.IsNullOrEmpty(this.Name))
				{
					yield return Metadata.Title + " Spell is required if Type is Spell.";
				}

				if (Type == RotationActionTypes.List && string.IsNullOrEmpty(this.List))
				{
					yield return Metadata.Title + " Action List name is required if Type is Action List.";
				}

				if (Type == RotationActionTypes.Switch && string.IsNullOrEmpty(this.SwitchName))
				{
					yield return Metadata.Title + " Switch Name is required if Type is Switch.";
				}

				if(Type == RotationActionTypes.Delay && DelaySec == null)
				{
					yield return Metadata.Title + " Delay (sec) is required if Type is Delay.";
				}

				// A single message covers both failures. It appears if Debug is None, or if
				// DebugId is null or empty, or both.
				if (Type == RotationActionTypes.Debug && (Debug == DebugActionTypes.None || string.IsNullOrEmpty(this.DebugId)))
				{
					yield return Metadata.Title + " Debug Type and ID are required if Type is Debug.";
				}
			}
			else
			{
				// Ends the iteration so that the general rules below are not checked during
				// create.
				yield break;
			}

			if(Once && Repeat)
			{
				yield return Metadata.Title + " Once and Repeat cannot be used at the same time.";
			}

			// The check runs only when both flags are true. A missing count or a missing radius,
			// or both, gives one message.
			if(IsCooldown && SaveForAoe && (AoeCount == null || AoeRadiusYd == null))
			{
				yield return Metadata.Title + " AoE Count and AoE Radius are required if Save for AoE is enabled.";
			}

			// Checked on InterruptMode alone, without reference to Type or Interruptable.
			if(InterruptMode == CastInterruptModes.AfterNextTick)
			{
				yield return Metadata.Title + " After Next Tick interrupt mode has been disabled for now. Let us know if you really need it for something.";
			}

			// The two Multi-DoT rules are independent. A MultiDot with no count that also has
			// SkipCurrentTarget set yields two messages.
			if(!string.IsNullOrEmpty(MultiDot) && MultiDotCount == null)
			{
				yield return Metadata.Title + " Multi-DoT count is required if Multi-DoT is set.";
			}
			if (!string.IsNullOrEmpty(MultiDot) && (SkipCurrentTarget || MostDeadTarget))
			{
				yield return Metadata.Title + " Multi-DoT or Multi-HoT cannot be used in combination with Skip Current Target or Target Closest to Death.";
			}
		}

		/// <summary>
		/// Builds one action as text. padding is the number of leading spaces on the first line,
		/// and nested lines get padding+2 or padding+4. For example, a Spell named "Fireball" with
		/// Once set and padding 0 gives "Spell Fireball Once".
		/// </summary>
		public string ToString(int padding)
		{
			var str = new StringBuilder();
			// An empty string padded to padding spaces gives the indent. The trailing space stays
			// even when the switch below appends nothing, as for Switch or ReTarget.
			str.Append($"{"".PadRight(padding)}{Type} ");
			switch(Type)
			{
				case RotationActionTypes.Spell:
					str.Append($"{Name}");
					break;
				case RotationActionTypes.List:
					str.Append(List);
					break;
				// Delay formulas are rendered in multi-line form (isSingleLineCondition false),
				// unlike Condition.
				case RotationActionTypes.Delay:
					if (DelaySec != null)
					{
						str.Append($"{DelaySec.ToString($"{nameof(DelaySec)}", isSingleLineCondition: false)}");
					}
					else
					{
						str.Append($"respond to any change");
					}
					break;
				case RotationActionTypes.Debug:
					str.Append($"{Debug} {DebugId}");
					break;
				// A non-null BuffNames always adds the "during" clause. An empty list therefore
				// gives "use trinkets during " with nothing after it.
				case RotationActionTypes.UseTrinket:
					str.Append($"use trinkets");
					if (BuffNames != null)
					{
						str.Append(" during " + String.Join(",", BuffNames));
					}
					break;
				case RotationActionTypes.AutoAttack:
					str.Append($"auto attack");
					break;
                case RotationActionTypes.RacialBuffs:
                    str.Append($"racial buffs");
                    break;
			}

			// Flags are appended in a fixed order, each with a leading space, so the result does
			// not depend on how the fields were set.
			if(Once)
			{
				str.Append($" Once");
			}
			if(Repeat)
			{
				str.Append($" Repeat");
			}
			if(SkipCurrentTarget)
			{
				str.Append($" Skip Current Target");
			}
			if(MostDeadTarget)
			{
				str.Append($" Target Closest to Death");
			}
			// The ally details appear only under TryOtherAllies. Even when that is set,
			// AllyTargets and AllyInjuredFilter are printed only if they narrow the search, while
			// the search order is always printed.
			if(TryOtherAllies)
			{
				str.Append($" On Allies");
				// With null, ?.Count gives a null int?, so the comparison is false. A null list is
				// therefore skipped in the same way as an empty one.
				if(AllyTargets?.Count > 0)
				{
					str.Append($" Only {String.Join(",", AllyTargets)}");
				}
				// The injured filter is printed only when it differs from All, e.g. " Only "
				// followed by the filter's display text.
				if(AllyInjuredFilter != AllyInjuredFilters.All)
				{
					str.Append($" Only {AllyInjuredFilter.ToDisplayText()}");
				}
				str.Append($" Order By {AllySearchOrder.ToDisplayText()}");
			}
			if(IsBigHealCooldown)
			{
				str.Append($" Big Heal CD");
			}
			if(IsCooldown)
			{
				str.Append($" Cooldown");
			}
			if(SaveForExecute)
			{
				str.Append($" Save for Execute");
			}

			// Each switch formula starts with "\n" and is passed to PadHelper at padding+2. With
			// padding 0, that places "on: ..." on a new line indented by two spaces beneath the
			// action line.
			if(Type == RotationActionTypes.Switch)
			{
				if(OnCondition != null)
				{
					str.Append(PadHelper($"\non: {OnCondition.ToString($"{nameof(OnCondition)}", isSingleLineCondition: true)}", padding + 2));
				}
				if (OnPowerThreshold != null)
				{
					str.Append(PadHelper($"\non power: {OnPowerThreshold.ToString($"{nameof(OnPowerThreshold)}", isSingleLineCondition: false)}", padding + 2));
				}
				if (OffCondition != null)
				{
					str.Append(PadHelper($"\noff: {OffCondition.ToString($"{nameof(OffCondition)}", isSingleLineCondition: true)}", padding + 2));
				}
				if (OffPowerThreshold != null)
				{
					str.Append(PadHelper($"\noff power: {OffPowerThreshold.ToString($"{nameof(OffPowerThreshold)}", isSingleLineCondition: false)}", padding + 2));
				}
			}
			else if(Condition != null)
			{
				// Condition follows on the same line after a space, so it uses the action's own
				// padding rather than padding+2. Any line breaks inside the rendered formula line
				// up with the action line.
				str.Append(PadHelper($" {Condition.ToString($"{nameof(Condition)}", isSingleLineCondition: true)}", padding));
			}

			// Each AoE part is a further two spaces deeper: "Save for AoE" at padding+2 and its
			// targets and radius at padding+4. A null AoeCount or AoeRadiusYd turns into an empty
			// string through ?. and leaves just "targets " or "radius ".
			if(IsCooldown)
			{
				if(SaveForAoe)
				{
					str.Append(PadHelper($"\nSave for AoE", padding + 2));
					str.Append(PadHelper($"\ntargets {AoeCount?.ToString(nameof(AoeCount), isSingleLineCondition: false)}", padding + 4));
					str.Append(PadHelper($"\nradius {AoeRadiusYd?.ToString(nameof(AoeRadiusYd), isSingleLineCondition: false)}", padding + 4));
				}

				if (EstimatedCooldownSec != null)
				{
					str.Append(PadHelper($"\nEstimated Cooldown {EstimatedCooldownSec.ToString(nameof(EstimatedCooldownSec), isSingleLineCondition: false)}", padding + 2));
				}
			}

			return str.ToString();
		}
		/// <summary>
		/// Same as ToString(0): no leading indent, with nested lines at two and four spaces.
		/// </summary>
		public override string ToString()
		{
			return this.ToString(0);
		}
		/// <summary>
		/// Indents every line after the first by padding spaces. "\n".PadRight(padding + 1) is a
		/// newline followed by padding spaces, so with padding 2, "\non: x" becomes a newline, two
		/// spaces, then "on: x". Text with no "\n" comes back unchanged.
		/// </summary>
		private string PadHelper(string str, int padding)
		{
			// "\n".PadRight(1) is just "\n", so at padding 0 the replacement would change nothing.
			// The early return skips that work.
			if (padding == 0) return str;
			return str.Replace("\n", "\n".PadRight(padding + 1));
		}
	}
}
