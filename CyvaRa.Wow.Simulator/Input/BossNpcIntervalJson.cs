/*
 * Holds one NPC interval from a boss script as public fields, and carries a static metadata table
 * that describes every field for generic validation and editing. ValidateAll first runs the
 * metadata-driven check through InputJsonUtility, then adds rules that depend on the interval
 * type, the filler flag and the factory Times list. IsTargetable resolves whether a given subspec
 * can target the NPC, using a fixed order of precedence. ToString gives a short summary of
 * targetability, type and length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Defines an interval specific to an NPC. With a separate entity to make list management easier.
    /// See the Metadata object for an explanation of each field.
    /// </summary>
    public class BossNpcIntervalJson : IValidatedEntity
    {
        /// <summary>
        /// Decides how Value is read. ValidateAll picks its Value bounds from it: Sec allows 0 to
        /// 1000, and both percent types allow 0 to 1.
        /// </summary>
        public NpcIntervalTypes Type;
        /// <summary>
        /// Its meaning depends on Type. For example, 30 with Sec is thirty seconds, and 0.2 with
        /// TotalPercent is a fifth of the fight. ValidateAll checks the bounds inclusively, except
        /// for fillers.
        /// </summary>
        public double Value;
        /// <summary>
        /// ValidateAll rejects a positive value here for both percent types, so only Sec intervals
        /// can use it. A zero or negative value does not trigger that check.
        /// </summary>
        public double ValueRange;
        /// <summary>
        /// May be null. ValidateAll tests it with a null-conditional Count, so both a null list and
        /// an empty list count as "no times".
        /// </summary>
        public List<int> Times;
        /// <summary>
        /// When true, IsTargetable returns true at once for every subspec, and the tank, melee and
        /// ranged rules are never consulted.
        /// </summary>
        public bool Targetable;
        /// <summary>
        /// Consulted by IsTargetable only when Targetable is false and the subspec reports itself
        /// as a tank.
        /// </summary>
        public bool TankTargetable;
        /// <summary>
        /// IsTargetable does not read this field. It takes the melee answer from its
        /// meleeTargetable argument instead.
        /// </summary>
        public bool MeleeTargetable;
        /// <summary>
        /// IsTargetable does not read this field either. It takes the ranged answer from its
        /// rangedTargetable argument.
        /// </summary>
        public bool RangedTargetable;
        public bool Moving;
        /// <summary>
        /// Entered as a fraction, such as 0.2 for 20%. ValidateAll applies no range check to this
        /// or to the other chance fields.
        /// </summary>
        public double MeleeTargetableChance;
        public double RangedTargetableChance;
        public double MovingChance;
        public bool Drink;
        /// <summary>
        /// The metadata limits each yard distance to the range 0 to 200. Per the field
        /// descriptions, zero leaves the NPC's distance unchanged.
        /// </summary>
        public int StartDistanceYd;
        public int EndDistanceYd;
        public int RangedStartDistanceYd;
        public int RangedEndDistanceYd;
        public int StartDistanceYd2;
        public int EndDistanceYd2;
        /// <summary>
        /// A fraction that selects the second pair of melee distances instead of the first, per its
        /// metadata description.
        /// </summary>
        public double Distance2Chance;
        public int RangedStartDistanceYd2;
        public int RangedEndDistanceYd2;
        public double RangedDistance2Chance;
        /// <summary>
        /// Number of targets available when the interval starts. The radius entry below declares a
        /// dependency on this property.
        /// </summary>
        public int AoeCheckpointCount;
        public double AoeCheckpointRadius;
        public string Comment;
        public string LogStartLabel;
        public string LogEndLabel;
        public bool LogIfNotTargetable;
        public bool BigMelee;
        /// <summary>
        /// Its metadata entry has no Required flag, unlike Type.
        /// </summary>
        public SimHealEventTypes HealEvent;
        /// <summary>
        /// ValidateAll reports an error when this is set on a TotalPercent or TargetablePercent
        /// interval. For Sec intervals it passes here.
        /// </summary>
        public bool Disabled;
        /// <summary>
        /// When true, ValidateAll checks only FillerMaxValue and then stops, so the Times, Value,
        /// ValueRange and Disabled rules never apply to fillers.
        /// </summary>
        public bool IsFiller;
        /// <summary>
        /// Must be nonzero for a Sec filler. ValidateAll compares it to exactly 0, so any other
        /// value, even a tiny one, passes.
        /// </summary>
        public double FillerMaxValue;
        public string Phase;
        public bool DieAtEnd;
        public bool ExitCombatAtEnd;

        /// <summary>
        /// Static and shared by all instances. ValidateAll passes it, together with the instance,
        /// to InputJsonUtility.ValidateObject, and uses its Title as the prefix of every message it
        /// builds itself.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "NPC Interval",
            Description = "An interval for an NPC in a boss script.",
            Type = typeof(BossNpcIntervalJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata()
                {
                    // Each entry names its field with nameof, so renaming a field keeps the entry
                    // matched to it. NullValue holds the text of NpcIntervalTypes.None, and Type
                    // is the only entry here marked Required.
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "The type determines how the length of this interval is calculated.",
                    Type = typeof(NpcIntervalTypes),
                    Required = true,
                    NullValue = NpcIntervalTypes.None.ToString(),
                },
                new PropertyMetadata()
                {
                    Name = nameof(Value),
                    DisplayName = "Length",
                    Description = "Length of this interval, depends on the Type. For type Seconds, this is a fixed number of seconds. For Total Percent, this is a percent of the total fight length, e.g. 0.2 for 20%. If Targetable Percent, this is a percent of the total time that this NPC is targetable, as a decimal like 0.3 for 30%.",
                    Type = typeof(double),
                    Required = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(ValueRange),
                    DisplayName = "Length Range",
                    Description = "Use this to randomize the length, e.g. 0.4 would be a 40% range around the specified average Length, or +/- 20%.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(Phase),
                    DisplayName = "Phase",
                    Description = "The name of a phase to tie this interval to.",
                    Type = typeof(string),
                },

                new PropertyMetadata()
                {
                    Name = nameof(Times),
                    DisplayName = "Times",
                    Description = "Turns this into a 'factory' interval: create a copy of this interval at each of the specified times. If this is a Seconds type interval, enter times as seconds from when the NPC spawns. For Total Percent, enter as integer percents into the fight (0 to 100). Targetable Percent is not supported. You can then makes another 'filler' interval to auto-fill the gaps between, if desired.",
                    Type = typeof(List<int>),
                    IsIntList = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(Targetable),
                    DisplayName = "Targetable?",
                    Description = "Indicates whether this NPC is targetable by anyone during this interval. If an NPC is not targetable, no spells can be cast on it.",
                    Type = typeof(bool),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(TankTargetable),
                    DisplayName = "Tank Targetable?",
                    Description = "Indicates whether this NPC is targetable during this interval by the tank. If an NPC is not targetable, no spells can be cast on it.",
                    Type = typeof(bool),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(MeleeTargetable),
                    DisplayName = "Melee Targetable?",
                    Description = "Indicates whether this NPC is targetable during this interval by melee. If an NPC is not targetable, no spells can be cast on it.",
                    Type = typeof(bool),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedTargetable),
                    DisplayName = "Ranged Targetable?",
                    Description = "Indicates whether this NPC is targetable during this interval by ranged. If an NPC is not targetable, no spells can be cast on it.",
                    Type = typeof(bool),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(Moving),
                    DisplayName = "Moving?",
                    Description = "Indicates whether players are moving during this interval. Some spells are not usable while moving (not yet implemented, but here for when we do).",
                    Type = typeof(bool),
                    RenderDefault = true,
                },
                new PropertyMetadata()
                {
                    Name = nameof(MeleeTargetableChance),
                    DisplayName = "Melee Targetable Chance",
                    Description = "If specified, gives a random chance for boss to be targetable by melee in this interval. Enter e.g. 0.2 for a 20% chance.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedTargetableChance),
                    DisplayName = "Ranged Targetable Chance",
                    Description = "If specified, gives a random chance for boss to be targetable by ranged in this interval. Enter e.g. 0.2 for a 20% chance.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(MovingChance),
                    DisplayName = "Moving Chance",
                    Description = "If specified, gives a random chance for players to be moving in this interval. Enter e.g. 0.2 for a 20% chance.",
                    Type = typeof(double),
                },

                new PropertyMetadata()
                {
                    Name = nameof(IsFiller),
                    DisplayName = "Filler?",
                    Description = "If true, this interval is a 'filler'. The simulator will auto-generate copies of this interval to fill any gaps between other defined intervals.",
                    Type = typeof(bool),
                },
                new PropertyMetadata()
                {
                    Name = nameof(FillerMaxValue),
                    DisplayName = "Filler Max Length",
                    Description = "If the Filler is of type Sec, this is the maximum time length to auto-generate filler intervals out to. e.g. if this is 300, and your factory creates 2 intervals at time 100 and 200 of length 30 sec, a final Filler of length 30 from 230 to 300 would be created.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(Drink),
                    DisplayName = "Drink?",
                    Description = "If true, causes healers to drink and get all their mana back over this interval, tanks don't take any damage, and all players stop attacking stuff.",
                    Type = typeof(bool),
                },
                new PropertyMetadata()
                {
                    Name = nameof(BigMelee),
                    DisplayName = "Big Melee?",
                    Description = "If true, melee attacks during this interval are considered 'big' for the NextBigHit tanking functions.",
                    Type = typeof(bool),
                },
                new PropertyMetadata()
                {
                    Name = nameof(DieAtEnd),
                    DisplayName = "Die at End?",
                    Description = "If true, this NPC actually dies at the end of this interval, not just goes away (which triggers npc died, drops debuffs, etc.). The next interval brings it back to life.",
                    Type = typeof(bool),
                },
                new PropertyMetadata()
                {
                    Name = nameof(ExitCombatAtEnd),
                    DisplayName = "Exit Combat at End?",
                    Description = "If true, exit combat at the end of this interval. OutOfCombat will return true until the next action is taken. Spells flagged as Can Use Out of Combat are the exception.",
                    Type = typeof(bool),
                },

                new PropertyMetadata()
                {
                    Name = nameof(HealEvent),
                    DisplayName = "Heal Event Type",
                    Description = "Flags this interval as a particular kind of healing event, used by various healing logic and functions.",
                    Type = typeof(SimHealEventTypes),
                },
                new PropertyMetadata()
                {
                    Name = nameof(StartDistanceYd),
                    DisplayName = "Starting Distance (Melee)",
                    Description = "When this interval starts, the NPC is set to this distance (yards) from the player. This is used only for melee specs, or for ranged if no ranged start distance is provided. If zero, the NPC's distance is not changed at interval start.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedStartDistanceYd),
                    DisplayName = "Starting Distance (Ranged)",
                    Description = "When this interval starts, the NPC is set to this distance (yards) from the player. This is used only for ranged specs. If zero, the NPC's distance is not changed at interval start.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(EndDistanceYd),
                    DisplayName = "Ending Distance (Melee)",
                    Description = "When this interval ends, the NPC is set to this distance (yards) from the player. This is used only for melee specs, or for ranged if no ranged end distance is provided. If zero, the NPC's distance is not changed at interval end.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedEndDistanceYd),
                    DisplayName = "Ending Distance (Ranged)",
                    Description = "When this interval ends, the NPC is set to this distance (yards) from the player. This is used only for ranged specs. IF zero, the NPC's distance is not changed at interval end.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(StartDistanceYd2),
                    DisplayName = "Starting Distance 2 (Melee)",
                    Description = "Alternative start distance, only used if Distance 2 Chance is set.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedStartDistanceYd2),
                    DisplayName = "Starting Distance 2 (Ranged)",
                    Description = "Alternative ranged start distance, only used if Ranged Distance 2 Chance is set.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(EndDistanceYd2),
                    DisplayName = "Ending Distance 2 (Melee)",
                    Description = "Alternative end distance, only used if Distance 2 Chance is set.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedEndDistanceYd2),
                    DisplayName = "Ending Distance 2 (Ranged)",
                    Description = "Alternative ranged end distance, only used if Ranged Distance 2 Chance is set.",
                    Type = typeof(int),
                    Range = new double[] { 0, 200 },
                },
                new PropertyMetadata()
                {
                    Name = nameof(Distance2Chance),
                    DisplayName = "Distance 2 Chance",
                    Description = "If specified, gives a random chance to use start/end distance 2 (Melee) instead of start/end distance.",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedDistance2Chance),
                    DisplayName = "Ranged Distance 2 Chance",
                    Description = "If specified, gives a random chance to use start/end distance 2 (Ranged) instead of start/end distance (Ranged).",
                    Type = typeof(double),
                },
                new PropertyMetadata()
                {
                    Name = nameof(AoeCheckpointCount),
                    DisplayName = "AoE Checkpoint Count",
                    Description = "Used by rotation logic to efficiently check when AoE opportunities will be available. This is the number of targets that will be available when this interval starts.",
                    Type = typeof(int),
                },
                new PropertyMetadata()
                {
                    Name = nameof(AoeCheckpointRadius),
                    DisplayName = "AoE Checkpoint Radius (yd)",
                    Description = "Used by rotation logic to efficiently check when AoE opportunities will be available. This is the largest radius spell that could hit all the available targets when this interval starts.",
                    Type = typeof(double),
                    DependsOnProperty = nameof(AoeCheckpointCount),
                },

                new PropertyMetadata()
                {
                    Name = nameof(LogStartLabel),
                    DisplayName = "Log Start Label",
                    Description = "For display in the combat log when this interval starts.",
                    Type = typeof(string),
                    MaxLength = 200,
                },
                new PropertyMetadata()
                {
                    Name = nameof(LogEndLabel),
                    DisplayName = "Log End Label",
                    Description = "For display in the combat log when this interval ends.",
                    Type = typeof(string),
                    MaxLength = 200,
                },
                new PropertyMetadata()
                {
                    Name = nameof(LogIfNotTargetable),
                    DisplayName = "Log Only Not Targetable?",
                    Description = "If true, only show the log start end end labels if this interval is flagged as not targetable for the player.",
                    Type = typeof(bool),
                },
                new PropertyMetadata()
                {
                    Name = nameof(Comment),
                    DisplayName = "Comment",
                    Description = "Make any comments about assumptions and stuff.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                },

                new PropertyMetadata()
                {
                    Name = nameof(Disabled),
                    DisplayName = "Disabled?",
                    Description = "If true, ignore this interval, useful when testing. Disable only works with intervals of type Sec that have another interval of type Sec immediately preceding it. Will extend the preceding interval by length of this one.",
                    Type = typeof(bool),
                },
            },
        };

        /// <summary>
        /// An iterator, so none of the checks run until the result is enumerated. It can yield
        /// several messages in one pass. For example, a TotalPercent interval with Value 2,
        /// ValueRange 0.4 and Disabled true yields the ValidateObject result plus three
        /// type-specific messages.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Reused for every message. Each message is yielded right after it is assigned, so no
            // earlier text leaks into a later item.
            string result;

            // The first item yielded is always whatever ValidateObject returns, whether or not it
            // describes a problem. It comes before the create check, so it appears in both modes.
            result = InputJsonUtility.ValidateObject(Metadata, this, create);
            yield return result;

            // In create mode, enumeration ends after the generic metadata check, and none of the
            // cross-field rules below run.
            if (create)
            {
                yield break;
            }

            // Fillers get only the FillerMaxValue rule and then end enumeration. A filler with a
            // Times list and a TargetablePercent type, for example, yields nothing beyond the
            // ValidateObject result.
            if (IsFiller)
            {
                // Only a Sec filler needs a maximum length. A TotalPercent filler with
                // FillerMaxValue 0 passes, while a Sec filler with 0 produces this message.
                if (Type == NpcIntervalTypes.Sec && FillerMaxValue == 0)
                {
                    result = $"{Metadata.Title} Filler Max Length must be set if the Filler is of type Sec.";
                    yield return result;
                }
                yield break;
            }

            // With a null Times, the Count comparison becomes a lifted null comparison and
            // evaluates to false. So only a list with at least one entry triggers this message.
            if (Type == NpcIntervalTypes.TargetablePercent &&
                Times?.Count > 0)
            {
                result = $"{Metadata.Title} Times list cannot be used with Targetable Percent interval type.";
                yield return result;
            }

            // Types outside the listed cases, such as None, add no message in this switch.
            switch (Type)
            {
                // Sec lengths are plain seconds, checked against a much wider range than the
                // fraction-based percent types.
                case NpcIntervalTypes.Sec:
                    // Both ends are inclusive: 0 and 1000 pass, while -1 or 1000.5 produce the
                    // message below.
                    if (Value < 0 || Value > 1000)
                    {
                        result = $"{Metadata.Title} Value must be between 0 and 1000 if Type is Seconds.";
                        yield return result;
                    }
                    break;
                // The two percent types fall through to one shared block, so they share the same
                // bounds and restrictions.
                case NpcIntervalTypes.TotalPercent:
                case NpcIntervalTypes.TargetablePercent:
                    // Percents are fractions here. A value of 0.3 passes, but 30, meaning thirty
                    // percent written as a whole number, produces the message below.
                    if (Value < 0 || Value > 1)
                    {
                        result = $"{Metadata.Title} Value must be between 0 and 1 if Type is a percent.";
                        yield return result;
                    }

                    // Only a strictly positive range counts as set. This check runs whether or not
                    // the Value bounds check above failed.
                    if (ValueRange > 0)
                    {
                        result = $"{Metadata.Title} Value Range can only be used on Sec type intervals.";
                        yield return result;
                    }

                    // Only the interval's own type is checked here. The description's requirement
                    // that a Sec interval come immediately before it is not tested by this method.
                    if (Disabled)
                    {
                        result = $"{Metadata.Title} Can only disable intervals of type Sec.";
                        yield return result;
                    }
                    break;
            }
        }

        /// <summary>
        /// Precedence runs in this order: the general Targetable flag, then the tank flag for tank
        /// subspecs, then a melee-or-ranged split. For example, with Targetable false and
        /// TankTargetable true, a tank gets true whatever the two arguments say.
        /// </summary>
        public bool IsTargetable(SubSpecs subspec, bool meleeTargetable, bool rangedTargetable)
        {
            // This short-circuits every other rule, so the meleeTargetable and rangedTargetable
            // arguments are ignored whenever it is true.
            if (Targetable)
            {
                return true;
            }
            else if (subspec.IsTank() && TankTargetable) 
            {
                // Reached only for a tank subspec when TankTargetable is true. A tank with
                // TankTargetable false falls through to the melee and ranged checks below.
                return true;
            }
            else if (subspec.IsMelee()) 
            {
                // The result comes from the caller's argument, not from this object's
                // MeleeTargetable field.
                return meleeTargetable;
            }
            else 
            {
                // Every subspec that is not melee lands here. That includes a tank that IsMelee
                // does not report as melee, when TankTargetable is false.
                return rangedTargetable;
            }
        }

        /// <summary>
        /// Produces text such as "Not Targetable, &lt;type display text&gt;, 30". String.Format is
        /// called without a format provider, so Value is formatted with the current culture, and
        /// 0.25 can appear as "0,25".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}, {1}, {2}", Targetable ? "Targetable" : "Not Targetable", Type.ToDisplayText(), Value);
        }
    }
}
