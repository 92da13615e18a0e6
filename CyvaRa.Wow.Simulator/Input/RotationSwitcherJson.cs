/*
 * Defines one choice in a switcher rotation: the name of a Main rotation to pick, an optional
 * condition deciding when it is picked, a comment and a Disabled flag. Metadata describes the
 * editable fields and ValidateAll passes it to InputJsonUtility.ValidateObject. ToString gives a
 * short readable label built from the name and, if present, the condition.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using CyvaRa.Wow.Simulator.Input.Metadata;

    public class RotationSwitcherJson : IValidatedEntity
    {
        public string Name;

        public string Comment;

        public FormulaJson Condition;

        /// <summary>
        /// Disabled has no entry in Metadata, so it is not listed among the editor fields.
        /// </summary>
        public bool Disabled;

        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Only Name is marked Required. Condition may be left null, which ToString handles by
        /// leaving it out of the label.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Choice",
            Description = "A single choice in a switcher rotation.",
            Type = typeof(RotationSwitcherJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Written as nameof(RotationSwitcherJson.Name), which produces the same string
                    // "Name" as the unqualified form in the other input types.
                    Name = nameof(RotationSwitcherJson.Name),
                    DisplayName = "Main Rotation",
                    Description = "Name of the Main type rotation to choose.",
                    Type = typeof(string),
                    Autocomplete = "Rotation",
                    Required = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(RotationSwitcherJson.Condition),
                    DisplayName = "Condition",
                    Description = "A custom condition that must be met to choose this rotation. Note that a switcher is checked only ONCE when the simulation begins, so only use 'static' conditions like checking talents or set bonuses.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(RotationSwitcherJson.Comment),
                    DisplayName = "Comment",
                    Description = "If this choice is non-trivial in any way, explain it with a comment. Even if it's obvious to you, it's not obvious to me. Comment it. For real.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                },
            },
        };

        /// <summary>
        /// Builds "Rotation " followed by Name, then a space and the condition's own rendering when
        /// Condition is set. For example, a choice named aoe with no condition gives "Rotation
        /// aoe".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append($"Rotation {this.Name}");
            if (this.Condition != null)
            {
                // Passes the label "Condition" and true to FormulaJson's two-argument ToString, so
                // how the formula text looks depends on that method.
                builder.Append($" {this.Condition.ToString("Condition", true)}");
            }
            return builder.ToString();
        }
    }
}
