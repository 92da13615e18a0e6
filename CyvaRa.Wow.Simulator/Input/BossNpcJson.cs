/*
 * Describes one NPC of a boss script as plain public fields, checks it through ValidateAll, and
 * labels it through ToString. The static Metadata table lists each public field with its display
 * name, type and editor hints. ValidateAll passes that table and the instance to
 * InputJsonUtility.ValidateObject, then adds its own rule about intervals. ValidateAll is an
 * iterator, so no check runs until a caller enumerates the results, and the interval rule is
 * skipped when create is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Type of an NPC in a boss script.
    /// </summary>
    public class BossNpcJson : IValidatedEntity
    {
        /// <summary>
        /// Game-side ID only; Name, not this field, is the entry marked IsIdentifier in Metadata.
        /// </summary>
        public int Id;
        public string Name;
        public string Title;
        public string Icon;
        public SpellSchools School;
        public string Description;
        public CreatureTypes CreatureType;
        public CreatureClasses CreatureClass;
        /// <summary>
        /// Level is one of only three Metadata entries marked Required, with Name and Title.
        /// </summary>
        public TargetLevels Level;

        public bool IsPreCastTarget;

        public double StartTimeSec;
        /// <summary>
        /// TotalPercent is a fraction of the fight, bounded to 0 to 1.0 in Metadata, so 0.25 means
        /// a quarter. TotalDurationSec expresses the same span in seconds.
        /// </summary>
        public double TotalPercent;
        public double TotalDurationSec;

        public string Phase;

        /// <summary>
        /// Each element is a BossNpcIntervalJson. Its Metadata entry names that element type with
        /// IsList set, rather than the List type itself. ValidateAll reads IsFiller and Times from
        /// these elements.
        /// </summary>
        public List<BossNpcIntervalJson> Intervals;

        /// <summary>
        /// ToString shows Count only when it is above zero. GroupingDistanceYd is marked in
        /// Metadata as depending on this field, since grouping applies to the instances Count
        /// creates.
        /// </summary>
        public int Count;
        public int TeemingCount;
        public int StartDistanceYd;
        public int RangedStartDistanceYd;
        public int GroupingDistanceYd;

        public bool IsMainBoss;

        public bool DisableMiss;

        /// <summary>
        /// Both keys and values are strings, so fractions such as 0.8 are stored as text.
        /// </summary>
        public Dictionary<string, string> HealthModifiers;

        public double ExecuteRange;

        /// <summary>
        /// Holds another NPC's code name, not its Id. Its Metadata entry sets Autocomplete to Npc,
        /// the same value the pack's Npcs list uses.
        /// </summary>
        public string AnchorTo;
        /// <summary>
        /// Zero-based index into the anchored NPC's intervals, so 0 selects the first. A field left
        /// at its default of 0 also names the first interval.
        /// </summary>
        public int AnchorInterval;

        /// <summary>
        /// Internal and absent from Metadata, unlike every public field here, so it has no display
        /// name, type entry or editor hints.
        /// </summary>
        internal bool OnDemand;

        /// <summary>
        /// Yields the ValidateObject result first, then at most one more message. The filler rule
        /// runs only when create is false.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Passes the shared static Metadata and this instance. Whatever ValidateObject returns
            // is yielded as is, so callers always receive it as the first element.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);

            // Fires when no interval has IsFiller set and at least one interval has a non-empty
            // Times list. Example: interval one has Times holding 3 entries and IsFiller false;
            // interval two has Times null. For the null Times, the lifted comparison with 0 is
            // false, but interval one gives true, and no filler exists, so the message is yielded.
            // Adding any interval with IsFiller true silences it.
            if (!create && Intervals.If().Count(x => x.IsFiller) == 0
                && Intervals.If().Any(x => x.Times?.Count > 0))
            {
                yield return "An NPC with a factory interval must also have a Filler interval.";
            }
        }

        /// <summary>
        /// Builds a short label from Name and Count. Example: Name "Add" with Count 3 gives "Add,
        /// 3"; Count 0 or negative returns just "Add".
        /// </summary>
        public override string ToString()
        {
            var text = Name;
            if (Count > 0)
            {
                text += string.Format(", {0}", Count);
            }
            return text;
        }

        /// <summary>
        /// One static table shared by every instance. Each entry's Name uses nameof, so renaming a
        /// field updates its entry at compile time instead of leaving a stale string.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "NPC",
            Description = "An NPC in a boss script.",
            Type = typeof(BossNpcJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // The only entry flagged IsIdentifier. Other NPCs' AnchorTo and packs' Npcs
                    // refer to NPCs by this code name.
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for the NPC, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                },
				new PropertyMetadata
				{
					Name = nameof(Title),
					DisplayName = "Display Name",
					Description = "Display name for this NPC.",
					Type = typeof(string),
					Required = true,
					MaxLength = 100,
				},
				new PropertyMetadata
				{
					Name = nameof(Id),
					DisplayName = "ID",
					Description = "ID of the NPC in the actual game.",
					Type = typeof(int),
				},
				new PropertyMetadata
				{
					Name = nameof(Icon),
					DisplayName = "Icon",
					Description = "Optional icon to associate to this NPC for display. We suggest the icon of one of the NPC's most recognizable spells.",
					Type = typeof(string),
				},
				new PropertyMetadata
				{
					Name = nameof(School),
					DisplayName = "School",
					Description = "Optional spell school to associate to this NPC for display, used for coloring.",
					Type = typeof(SpellSchools),
				},
				new PropertyMetadata
				{
					Name = nameof(Description),
					DisplayName = "Description",
					Description = "Description of this NPC, make note of any nuances in your implementation.",
					Type = typeof(string),
					MaxLength = 1000,
					IsWideEditor = true,
					EditorHeight = "short",
				},
				new PropertyMetadata
				{
					Name = nameof(CreatureType),
					DisplayName = "Creature Type",
					Description = "Type of creature like beast, human, etc. Not super important... but a few edge cases use it like the WoD heirloom trinkets.",
					Type = typeof(CreatureTypes),
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(CreatureClass),
					DisplayName = "Creature Class",
					Description = "Used for one purpose, to determine this NPC's armor for physical attacks. Most NPCs that matter have the warrior type, higher armor value.",
					Type = typeof(CreatureClasses),
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(Level),
					DisplayName = "Level",
					Description = "NPC level, used in some calculations like determining how much armor the NPC has. Specified as a level relative to the player's level.",
					Type = typeof(TargetLevels),
					Required = true,
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(StartDistanceYd),
					DisplayName = "Start Distance (Melee)",
					Description = "Distance this NPC starts from the player (yards). Used for melee specs, or also ranged if no ranged start distance is provided. If you use this, set the start distance on the first interval for this NPC to zero.",
					Type = typeof(int),
				},
				new PropertyMetadata
				{
					Name = nameof(RangedStartDistanceYd),
					DisplayName = "Start Distance (Ranged)",
					Description = "Distance this NPC starts from the player (yards). Used for ranged specs. If you use this, set the start distance on the first interval for this NPC to zero.",
					Type = typeof(int),
				},
				new PropertyMetadata
				{
					Name = nameof(Count),
					DisplayName = "Count",
					Description = "The number of these NPCs that spawn. This is a convenience, as it is common that e.g. 3 adds of the same type will spawn at the same time. Setting this to 3 will create 3 instances of this NPC at once, and put them in an implicit pack with each other.",
					Type = typeof(int),
				},
                new PropertyMetadata
                {
                    Name = nameof(TeemingCount),
                    DisplayName = "Teeming Count",
                    Description = "The number of these NPCs that spawn when the Teeming M+ affix is in effect. For now, Count must also be greater than one for Teeming Count to take effect.",
                    Type = typeof(int),
                },
                new PropertyMetadata
                {
                    Name = nameof(GroupingDistanceYd),
                    DisplayName = "Grouping Distance (yd)",
                    Description = "Grouping Distance for the implicit Pack created if Count is greater than one. How closely multiple instances of this NPC are grouped together.",
                    Type = typeof(int),
                    DependsOnProperty = nameof(Count),
                },
				new PropertyMetadata
				{
					Name = nameof(IsMainBoss),
					DisplayName = "Main Boss?",
					Description = "One NPC must be flagged as the main boss. Some formulas and rotation logic check the status of the main boss.",
					Type = typeof(bool),
				},
				new PropertyMetadata
				{
					Name = nameof(IsPreCastTarget),
					DisplayName = "Pre-Cast Target?",
					Description = "This will be the target on which any targeted spells are cast before the fight starts (time 0). If no NPC is flagged as the pre-cast target, the main boss is used.",
					Type = typeof(bool),
				},
				new PropertyMetadata
				{
					Name = nameof(DisableMiss),
					DisplayName = "Disable Miss?",
					Description = "It seems that you cannot miss some bosses, e.g. Krosus, even as a dual-wielder.",
					Type = typeof(bool),
				},
				new PropertyMetadata
				{
					Name = nameof(StartTimeSec),
					DisplayName = "Start Time (sec)",
					Description = "The first time that this NPC shows up in the fight. If Anchor To is specified, it will override this.",
					Type = typeof(double),
				},
				new PropertyMetadata
				{
					Name = nameof(TotalDurationSec),
					DisplayName = "Total Duration (sec)",
					Description = "The total amount of time that this NPC will be present, in seconds. Only one of this and Total Duration (percent) should be entered.",
					Type = typeof(double),
				},
				new PropertyMetadata
				{
					Name = nameof(TotalPercent),
					DisplayName = "Total Duration (percent)",
					Description = "The total amount of time that this NPC will be present, as a percent of the entire fight duration. Only one of this and Total Duration (sec) should be entered.",
					Type = typeof(double),
					Range = new[] { 0, 1.0 },
				},
				new PropertyMetadata
				{
					Name = nameof(Phase),
					DisplayName = "Phase",
					Description = "Tie this NPC to a phase. Start Time and Total Duration will be relative to the phase, not the fight. All intervals that are not set to be in this phase will be ignored.",
					Type = typeof(string),
				},
				new PropertyMetadata
				{
					Name = nameof(ExecuteRange),
					DisplayName = "Execute Range",
					Description = "If the player doesn't have a defined execute range, this is used as the default if specified. Useful for using the built-in execute range logic for any spec.",
					Type = typeof(double),
					Range = new[] { 0, 1.0 },
				},
				new PropertyMetadata
				{
					Name = nameof(HealthModifiers),
					DisplayName = "Health Modifiers",
					Description = "List of fight % to boss health % pairs, formatted as valid JSON. Use the quoted string representation of all data values, e.g. the number 0.5 would be \"0.5\". Example: { \"0.8\": \"0.75\"} means that at 80% of the fight remaining, the boss is at 75% health, e.g. a fast initial DPS burn.",
					Type = typeof(Dictionary<string, string>),
					IsWideEditor = true,
					EditorHeight = "short",
				},
				new PropertyMetadata
				{
					Name = nameof(Intervals),
					DisplayName = "Intervals",
					Description = "A list of intervals that define when this NPC is present. For example, it is common for a boss to be targetable for a few minutes, then fly away for a phase of the fight, then come back.",
					Type = typeof(BossNpcIntervalJson),
					IsList = true,
					ListItemTitle = "Interval",
				},
                new PropertyMetadata
                {
                    Name = nameof(AnchorTo),
                    DisplayName = "Anchor To",
                    Description = "The code name of another NPC to anchor this NPC to. Used to time up when NPCs come and go. For example a boss like Iskar will have intervals defined for when he flies away. The add NPCs can anchor to those intervals to line up with when he flies off. Anchor To will override Start Time.",
                    Type = typeof(string),
                    Autocomplete = "Npc",
                },
				new PropertyMetadata
				{
					Name = nameof(AnchorInterval),
					DisplayName = "Anchor Interval",
					Description = "Which interval (0-based) of the Anchor To NPC that this NPC should start at.",
					Type = typeof(int),
					DependsOnProperty = nameof(AnchorTo),
				},
			}
        };
    }
}
