using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// An array of numeric values.
    /// </summary>
    public class ArrayJson : PlayerFilteredJson, IValidatedEntity
    {
        /// <summary>
        /// Code name for the array, must be unique within this boss script. Must be CamelCase, no special characters, start with a capital letter.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display name for this array.
        /// </summary>
        public string Title;

        /// <summary>
        /// Description of this array, e.g. how the data got to be here if it's complicated at all.
        /// </summary>
        public string Description;

        /// <summary>
        /// If set, this is not shown in lists for dropdowns in the editor.
        /// </summary>
        public bool HideInEditor;

        /// <summary>
        /// The numeric values in this array.
        /// </summary>
        public double[] Data;

        /// <summary>
        /// Defines what should be used to index into this array.
        /// </summary>
        public VariableJson Index;

        /// <summary>
        /// Validate this array.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> ValidateAll(bool create)
        {
            // Every field rule for an array (required, max length, identifier format, create-time
            // checks) comes from the Metadata table below. Changing a limit means editing that
            // field's PropertyMetadata entry, not this method. Exactly one message is yielded,
            // whatever ValidateObject returns.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// ToString().
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only a null Title falls back to Name. An empty Title is returned as-is, so the
            // editor would show a blank label rather than the code name.
            return Title ?? Name;
        }

        /// <summary>
        /// Convert back to FunctionMetadata format for gathering input from the user.
        /// </summary>
        /// <returns></returns>
        public FunctionMetadata ToMetadata()
        {
            // The array is presented to the formula editor as a callable function that returns one
            // element of Data, which is why ReturnType is double. Type is taken from nameof, so
            // renaming this class changes the type string stored in the metadata.
            var ret = new FunctionMetadata()
            {
                Type = nameof(ArrayJson),
                Title = Title,
                Name = Name,
                Description = Description,
                HideInEditor = HideInEditor,
                ReturnType = typeof(double).Name
            };

            // Index is marked Required in Metadata, but this method can run before validation has
            // passed. A null Index yields a function with no parameters instead of throwing.
            if (Index != null)
            {
                // The single parameter mirrors the index variable, so the editor can label the
                // argument and offer autocomplete for it. The parameter's Type is the resolved
                // runtime type name, not the VariableJson type itself.
                ret.Parameters.Add(new VariableMetadata()
                {
                    Name = Index.Name,
                    Description = Index.Description,
                    Type = Index.Type.ToRealType().Name,
                    AutoCompleteType = Index.AutoComplete
                });
            }

            // A new FunctionMetadata is built on every call, so editing the returned object does
            // not change this array.
            return ret;
        }

        /// <summary>
        /// Metadata for the UI (actually server usable).
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Array",
            Description = "An array of numeric values.",
            Type = typeof(ArrayJson),
            Properties =
            {
                new PropertyMetadata()
                {
                    // Title is the field flagged IsTitle, and it is checked on create. Name is
                    // also checked on create and becomes read-only afterwards, because formulas
                    // reference arrays by Name and renaming one would leave those references
                    // dangling.
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Display name for the array.",
                    Type = typeof(string),
                    MaxLength = 100,
                    Required = true,
                    ValidateOnCreate = true,
                    IsTitle = true
                },
                new PropertyMetadata()
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "A unique name used to reference this array in formulas, etc. Cannot be modified after creation.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    IsReadOnly = true,
                    ValidateOnCreate = true,
                    Group = "General"
                },
                new PropertyMetadata()
                {
                    Name = nameof(Description),
                    DisplayName = "Description",
                    Description = "Describe what this array is used for, where the data came from, etc.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                    Group = "General"
                },
                new PropertyMetadata()
                {
                    Name = nameof(HideInEditor),
                    DisplayName = "Hidden?",
                    Description = "If true, this will be hidden from autocomplete in the editor. When in doubt, leave this false.",
                    Type = typeof(bool),
                    Group = "General"
                },
                PlayerFilteredJson.RequiredRaceMetadata,
                PlayerFilteredJson.RequiredRoleMetadata,
                PlayerFilteredJson.RequiredClassMetadata,
                PlayerFilteredJson.RequiredSubSpecsMetadata,
                PlayerFilteredJson.RequiredTalentMetadata,
                PlayerFilteredJson.RequiredSetBonusMetadata,
                PlayerFilteredJson.RequiredItemsMetadata,
                new PropertyMetadata()
                {
                    Name = nameof(Index),
                    DisplayName = "Index",
                    Description = "Metadata about the index of this array, used mainly to improve the formula editing experience.",
                    Type = typeof(VariableJson),
                    Required = true,
                    Group = "Array"
                },
                new PropertyMetadata()
                {
                    Name = nameof(Data),
                    DisplayName = "Data",
                    Description = "The data for this array, enter as a comma-separated list of numbers (use dot for decimal separator, do not include thousands separators). White space is ignored, so format however you prefer.",
                    Type = typeof(double[]),
                    Required = true,
                    IsWideEditor = true,
                    EditorHeight = "tall",
                    Group = "Array"
                }
            }
        };
    }
}
