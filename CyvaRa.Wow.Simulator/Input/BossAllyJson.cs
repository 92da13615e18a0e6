using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// An ally in a boss script, which we might use to give healers something to do.
    /// </summary>
    public class BossAllyJson : IValidatedEntity
    {
        /// <summary>
        /// Code name for the ally, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display name for this ally.
        /// </summary>
        public string Title;
        /// <summary>
        /// The type of unit for the purposes of healing.
        /// </summary>
        public AllyTypes Type;
        /// <summary>
        /// The count of these units to create.
        /// </summary>
        public int Count;

        /// <summary>
        /// If we put multiple of these units, how closely grouped are they?
        /// </summary>
        public int GroupingDistanceYd;
        /// <summary>
        /// How far from a ranged healer are these units set up? Empty or zero uses the default.
        /// </summary>
        public int RangedHealerDistanceYd;
        /// <summary>
        /// How far from a melee healer are these units set up? Empty or zero uses the default.
        /// </summary>
        public int MeleeHealerDistanceYd;

        /// <summary>
        /// Validate the whole input doc.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Metadata-driven checks always run first, before the ally-specific rules below.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
            // During create, only the metadata checks apply. The name and type restrictions below
            // are enforced only on later, non-create validation.
            if (create)
            {
                // yield break ends the sequence, so a create pass never reports the reserved-name
                // or Self-type errors.
                yield break;
            }

            // The comparison is exact and case-sensitive, so only the literal "Self" is rejected;
            // "self" or "SELF" passes this check.
            if (Name == "Self")
            {
                yield return "You cannot name an ally 'Me'.";
            }

            // Type Self is refused because the simulator supplies the player unit itself. Adding
            // it here would put a second Self unit into the script.
            if (Type == AllyTypes.Self)
            {
                yield return "You cannot add an ally of type Self to a boss script. We handle that for you.";
            }
        }

        /// <summary>
        /// Dump the info.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // A null Name is not a problem: concatenating onto null treats it as empty, so a null
            // Name with Count 3 gives ", 3".
            var text = Name;
            // A Count of zero or below is left out entirely. For example, Name "Melee" with Count
            // 0 gives "Melee", while Count 5 gives "Melee, 5".
            if (Count > 0)
            {
                text += $", {Count}";
            }
            // With a null Name and Count of zero or below, this returns null.
            return text;
        }

        /// <summary>
        /// Metadata for the UI (actually server usable).
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Ally",
            Description = "An ally in a boss script.",
            Type = typeof(BossAllyJson),
            Properties =
            {
                new PropertyMetadata()
                {
                    // Name carries IsIdentifier for the CamelCase code-name format. Unlike
                    // ArrayJson, it is not read-only after creation. Count has no Required or
                    // minimum, so 0 is accepted by the metadata. GroupingDistanceYd declares
                    // DependsOnProperty Count, linking it to Count for the editor. The two healer
                    // distances treat 0 as "use the default", so 1 is the smallest value that
                    // places a unit next to the healer.
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for the ally, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true
                },
                new PropertyMetadata()
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for this ally.",
                    Type = typeof(string),
                    Required = true,
                    MaxLength = 100
                },
                new PropertyMetadata()
                {
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "Type of ally for the purposes of healing.",
                    Type = typeof(AllyTypes),
                    RenderDefault = true,
                    Required = true
                },
                new PropertyMetadata()
                {
                    Name = nameof(Count),
                    DisplayName = "Count",
                    Description = "The number of these allies to create. It is common to make a group of melee, a group of ranged, and then two separate tanks.",
                    Type = typeof(int)
                },
                new PropertyMetadata()
                {
                    Name = nameof(GroupingDistanceYd),
                    DisplayName = "Grouping Distance (yd)",
                    Description = "How closely multiple instances of these allies are grouped together.",
                    Type = typeof(int),
                    DependsOnProperty = nameof(Count),
                },
                new PropertyMetadata()
                {
                    Name = nameof(RangedHealerDistanceYd),
                    DisplayName = "Distance to Ranged Healer (yd)",
                    Description = "How far these units are from a ranged healer. Empty or zero will use our default, so set to e.g. 1 if you want someone to be more or less on top of the healer.",
                    Type = typeof(int),
                },
                new PropertyMetadata()
                {
                    Name = nameof(MeleeHealerDistanceYd),
                    DisplayName = "Distance to Melee Healer (yd)",
                    Description = "How far these units are from a melee healer. Empty or zero will use our default, so set to e.g. 1 if you want someone to be more or less on top of the healer.",
                    Type = typeof(int),
                }
            }
        };
    }
}
