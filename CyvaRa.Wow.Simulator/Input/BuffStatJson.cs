/*
 * Describes one stat change applied by a buff: which stat, how it combines with other sources, and
 * a formula for the amount. ValidateAll yields InputJsonUtility.ValidateObject's result for the
 * static Metadata. Outside create mode, it then rejects a multiplicative entry whose formula is
 * literally -1. ToString joins the display texts of Type and CombineType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Type of a stat modification for a buff.
    /// </summary>
    public class BuffStatJson : IValidatedEntity
    {
        public WowStats Type;
        public WowStatCombineTypes CombineType;
        /// <summary>
        /// A FormulaJson rather than a number, so the amount can be an expression; ValidateAll
        /// reads its Formula text.
        /// </summary>
        public FormulaJson Amount;
        /// <summary>
        /// Has no entry in Metadata, unlike the other four fields.
        /// </summary>
        public bool IsDynamic;
        public bool Recalculate;

        /// <summary>
        /// Yields the ValidateObject result, then at most one message about the Multiply case.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);

            // when combining in multiplicative style, amount of -1 will cause divide by zero errors. This prevents it from getting to the file.
            if (!create && CombineType == WowStatCombineTypes.Multiply)
            {
                // Matches only the exact text -1 after trimming whitespace: " -1 " is caught, but
                // "-1.0" or "(-1)" are not. A null Amount or null Formula makes the left side
                // null, which never equals "-1", so no message is yielded.
                if (Amount?.Formula?.Trim() == "-1")
                {
                    yield return Metadata.Title + " Amount cannot be -1 if the Combine Type is Multiply. This will cause divide-by-zero errors.";
                }
            }
        }

        public override string ToString()
        {
            return Type.ToDisplayText() + ", " + CombineType.ToDisplayText();
        }

        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Buff Stat",
            Description = "Describes a stat added by a buff.",
            Type = typeof(BuffStatJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Type is Required and is the only entry here with a NullValue, set to None.
                    Name = nameof(Type),
                    DisplayName = "Type",
                    Description = "The stat type to modify.",
                    Type = typeof(WowStats),
                    Required = true,
                    NullValue = "None",
                },
                new PropertyMetadata
                {
                    Name = nameof(Amount),
                    DisplayName = "Amount",
                    Description = "Amount of the stat to add. Can also be negative to reduce a stat.",
                    Type = typeof(FormulaJson),
                    Required = true,
                },
				new PropertyMetadata
				{
					Name = nameof(CombineType),
					DisplayName = "Combine",
					Description = "The method to use when combining this with other sources of this stat, e.g. some buffs are multiplicative, others are additive.",
					Type = typeof(WowStatCombineTypes),
					Required = true,
					RenderDefault = true,
				},
				new PropertyMetadata
				{
					Name = nameof(Recalculate),
					DisplayName = "Recalculate?",
					Description = "If true and this stat's value explicitly depends on another stat (e.g. the formula contains TotalMastery, or any other TotalXXX or stat function), recalculate the value of this buff whenever the other stat(s) change, even mid-buff. Normal buffs are only recalculated on apply/refresh.",
					Type = typeof(bool),
				},
            },
		};
    }
}
