/*
 * Describes one proc trigger read from input. It covers the event type and how the proc succeeds:
 * guaranteed, flat chance, real procs per minute, or a deck of cards. It also covers cooldown
 * scope, repeat count, ordering, which unit performs the effects, and an optional
 * ProcTriggerFilterJson that limits which spells qualify. The static Metadata drives generic
 * validation and editing, and its DependsOnProperty links tie dependent options to a parent
 * property. ValidateAll runs that generic check first and then, outside creation mode, adds rules
 * that relate the chance fields to one another.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    using System.Collections.Generic;
    using CyvaRa.Wow.Simulator.Input.Metadata;

    public class ProcTriggerJson : IValidatedEntity
    {
        /// <summary>
        /// DependsOnProperty ties ProcsOnEnterCombat and DisableUsp to Rppm, and DeckSize to
        /// DeckProcs. UnitNames applies for the SpecificPets, MasterAndSpecificPets and
        /// PetConditional unit modes, while UnitPetCondition applies only to PetConditional. The
        /// Actor group gathers the three unit-related entries.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Proc Trigger",
            Description = "Describes which and what kind of event can cause an effect to trigger.",
            Type = typeof(ProcTriggerJson),

            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata {
                    // Type is the only property in this list marked Required.
                    Name = "Type",
                    DisplayName = "Type",
                    Description = "The type of event that will trigger the associated effect.",
                    Type = typeof(ProcTriggerTypes),
					Required = true,
					NullValue = "None",
				},
                new PropertyMetadata {
                    Name = "IsGuaranteed",
                    DisplayName = "Guaranteed?",
                    Description = "Triggers on every event with a 100% chance. Use this instead of setting the chance to 100% for improved clarity and simulation speed.",
                    Type = typeof(bool),
                },
                new PropertyMetadata {
                    Name = "ChancePercent",
                    DisplayName = "Chance (percent)",
                    Description = "Chance to trigger on the associated event. Should be a number between 0 and 1, e.g. 50% would be 0.5.",
                    Type = typeof(FormulaJson),
                },
                new PropertyMetadata {
                    Name = "CooldownSec",
                    DisplayName = "Cooldown (sec)",
                    Description = "Some effects can only trigger every so often, used in conjunction with Chance.",
                    Type = typeof(FormulaJson),
                },
                new PropertyMetadata {
                    Name = "IsCooldownPerTarget",
                    DisplayName = "Is CD per Target?",
                    Description = "Some effects can only trigger so often on each unique target.",
                    Type = typeof(bool),
                },
                new PropertyMetadata {
                    Name = "IsCooldownPerSource",
                    DisplayName = "Is CD per Source?",
                    Description = "Necessary if e.g. this is a pet ability where each pet has its own cooldown.",
                    Type = typeof(bool),
                },
				new PropertyMetadata {
                    Name = "Rppm",
                    DisplayName = "Real PPM",
                    Description = "Chance to trigger using the Real PPM system, value should be number of procs per minute.",
                    Type = typeof(FormulaJson),
                },
                new PropertyMetadata {
                    Name = "ProcsOnEnterCombat",
                    DisplayName = "Procs on Enter Combat?",
                    Description = "In WoD and earlier, all RPPM procs had a very high chance to trigger at the start of a fight. Seems that some still do in Legion, so check this to enable that behavior on a case-by-case basis.",
                    Type = typeof(bool),
                    DependsOnProperty = nameof(Rppm),
                },
                new PropertyMetadata {
                    Name = "DisableUsp",
                    DisplayName = "Disable USP",
                    Description = "Disable unlucky streak prevention for RPPM triggers. This is rare.",
                    Type = typeof(bool),
                    DependsOnProperty = nameof(Rppm),
                },
				new PropertyMetadata {
                    Name = "DeckProcs",
                    DisplayName = "Deck Procs",
                    Description = "Chance to proc using the Deck of Cards system, value should be an integer between 0 and Deck Size.",
                    Type = typeof(FormulaJson),
                },
				new PropertyMetadata {
                    Name = "DeckSize",
                    DisplayName = "Deck Size",
                    Description = "Deck size for the Deck of Cards system.",
                    Type = typeof(FormulaJson),
                    DependsOnProperty = nameof(DeckProcs),
                },
                new PropertyMetadata {
                    Name = "Count",
                    DisplayName = "Count",
                    Description = "How many times to execute the triggered effect(s). Defaults to 1 if left blank, changing this is rare. The proc is tried once for success or failure, and then it executes the effect(s) this many times (as opposed to trying the proc this many times).",
                    Type = typeof(FormulaJson),
                }, 
                new PropertyMetadata
                {
                    Name = "Order",
                    DisplayName = "Order",
                    Description = "Set to control the order that this effect triggers in relation to other effects that trigger off the same event. Any value 100 or less go before triggers with no order specified. Any value 10,000 or more goes after triggers with no order specified.",
                    Type = typeof(int),
                },

                new PropertyMetadata {
                    Name = "Unit",
                    DisplayName = "Unit",
                    Description = "The unit or units that should perform the triggered effects. It is rare to change this to something different than the current actor (Self).",
                    Type = typeof(UnitModes),
                    Group = "Actor",
                },
                new PropertyMetadata
                {
                    Name = "UnitNames",
                    DisplayName = "Pet Names",
                    Description = "The code names of the specific pets that should perform the triggered effects.  For Pet Conditional mode, will only try pets of this kind.",
                    Type = typeof(HashSet<string>),
                    IsStringList=true,
                    Autocomplete="Pet",
                    DependsOnProperty=nameof(Unit),
                    DependsOnValues= new object[]{ UnitModes.SpecificPets, UnitModes.MasterAndSpecificPets, UnitModes.PetConditional },
                    Group = "Actor",
                },
                new PropertyMetadata
                {
                    Name = "UnitPetCondition",
                    DisplayName = "Pet Condition",
                    Description = "Condition used to filter all active pets, return true to allow the pet or false to skip.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula=true,
                    DependsOnProperty=nameof(Unit),
                    DependsOnValues= new object[]{ UnitModes.PetConditional },
                    Group = "Actor",
                },
                new PropertyMetadata {
                    Name = "Filter",
                    DisplayName = "Filter",
                    Description = "If specified, restricts which spell events will trigger this effect. By default all spells can trigger an effect.",
                    Type = typeof(ProcTriggerFilterJson),
                },
            }
        };

		/// <summary>
		/// Each field has a matching entry in Metadata by Name. A reference-typed option left null
		/// means it was not given, and ValidateAll relies on this to tell which chance system is in
		/// use.
		/// </summary>
		public ProcTriggerTypes Type;
        public ProcTriggerFilterJson Filter;
        public bool IsGuaranteed;
        public FormulaJson ChancePercent;
        public FormulaJson CooldownSec;
        public bool IsCooldownPerTarget;
        public bool IsCooldownPerSource;
        /// <summary>
        /// ValidateAll treats Rppm, ChancePercent and DeckProcs as mutually exclusive. IsGuaranteed
        /// is not counted in that check, so it can be combined with one of them without an error.
        /// </summary>
        public FormulaJson Rppm;
		public FormulaJson DeckProcs;
		public FormulaJson DeckSize;
        public bool DisableUsp;
		public bool ProcsOnEnterCombat;
        public FormulaJson Count;
		public UnitModes Unit;
		/// <summary>
		/// Pet code names, offered only for the three pet-related unit modes. Because this is a
		/// HashSet, duplicate names collapse into one entry.
		/// </summary>
		public HashSet<string> UnitNames;
        public FormulaJson UnitPetCondition;
        public int Order;

        public ProcTriggerJson()
        {
        }
		/// <summary>
		/// Yields the generic metadata check first. Then, only when create is false, it yields up
		/// to three rule messages; each rule yields on its own, so one trigger can report several
		/// problems at once.
		/// </summary>
		public IEnumerable<string> ValidateAll(bool create)
		{
			yield return InputJsonUtility.ValidateObject(Metadata, this, create);

			if (!create)
			{
				// At least one way to succeed is required. For example, a trigger with only
				// CooldownSec set yields this message, while IsGuaranteed alone satisfies the
				// rule.
				if (!IsGuaranteed && ChancePercent == null && Rppm == null && DeckProcs == null)
				{
					yield return $"A {Metadata.Title} must specify one of the properties for when it should trigger: Guaranteed, Chance (percent), Real PPM, Deck of Cards, etc.";
				}

				// Counts how many of the three chance systems are set. For example, Rppm plus
				// ChancePercent gives n = 2 and yields the message below, one system gives n = 1
				// and passes, and none gives n = 0, leaving only the message above.
				int n = 0;
				if (Rppm != null)
					n++;
				if (ChancePercent != null)
					n++;
				if (DeckProcs != null)
					n++;
				if (n > 1)
				{
					yield return "Only one of Real PPM, Chance (percent), or Deck Procs can be specified for a Trigger. It doesn't make sense to use them at the same time.";
				}

                // Per-target and per-source cooldowns are rejected together; either one alone, or
                // neither, passes.
                if (IsCooldownPerSource && IsCooldownPerTarget)
                {
                    yield return "Cannot use both CD per target and CD per source at the same time right now.";
                }
			}
		}
        /// <summary>
        /// Shows the trigger only by the display text of its event Type, ignoring every other
        /// setting.
        /// </summary>
        public override string ToString()
        {
            return Type.ToDisplayText();
        }
    }
}
