/*
 * Describes one entry in a target priority list, as public fields with metadata used for editing
 * and validation. ValidateAll first runs the shared metadata check, then adds a rule that Filter
 * or the NPC name must be set. ToString labels the entry by its NPC name, falling back to the
 * filter's text.
 */
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class RotationTargetJson : IValidatedEntity
    {
        /// <summary>
        /// None of these properties is marked Required, so the need for Filter or Name is enforced
        /// only by the extra check in ValidateAll.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Target",
            Description = "A single entry in the target priority.",
            Type = typeof (RotationTargetJson),
            Properties = new System.Collections.Generic.List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    Name = "Filter",
                    DisplayName = "Filter",
                    Description = "Each target is checked with this filter, the first match becomes the current target. If none match then the next entry in the target priority list is checked.",
                    Type = typeof(FormulaJson),
                    IsSingleLineFormula = true
                },
                new PropertyMetadata
                {
                    Name = "Name",
                    DisplayName = "NPC Name",
                    Description = "If an NPC is present with this name, it is targeted. Not used as commonly as Filter, because each boss script has a fallback kill priority that targets NPCs by name.",
                    Type = typeof(string)
                },
                new PropertyMetadata
                {
                    Name = "Comment",
                    DisplayName = "Comment",
                    Description = "Descriptive comment of this custom target priority rule.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true, 
                    EditorHeight = "short"
                }
            }
        };
        
        public string Name;
        public FormulaJson Filter;
        public string Comment;
        /// <summary>
        /// Disabled has no entry in Metadata, so the metadata-driven check does not cover it.
        /// </summary>
        public bool Disabled;

        public System.Collections.Generic.IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
            // The check is skipped when create is true, so a blank entry can be made first. On a
            // later validation, Filter null with Name "" yields the message, while Name "Boss"
            // alone passes, since IsNullOrEmpty treats an empty name as unset.
            if (!create && Filter == null && string.IsNullOrEmpty(Name))
                yield return "One of either Filter or NPC Name must be set for a Target Priority rule.";
        }

        public override string ToString()
        {
            // Name wins even when Filter is also set; with neither, an empty string is returned
            // rather than null.
            if (!string.IsNullOrEmpty(Name)) return Name;
            else if (Filter != null) return Filter.ToString("Filter", true);
            else return "";
        }
    }
}
