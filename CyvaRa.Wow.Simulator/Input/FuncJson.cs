/*
 * Describes a user-defined function that other formulas can call: its code name, display text,
 * parameters, return type and a FormulaJson body. One static ObjectMetadata table lists the
 * editable properties, and ValidateAll hands that table and this instance to
 * InputJsonUtility.ValidateObject, so the table drives validation. ToMetadata copies the name,
 * text and parameter list into a FunctionMetadata, turning each VariableTypes value into the name
 * of its runtime type.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;
using TrExtensions = CyvaRa.TrExtensions;

namespace CyvaRa.Wow.Simulator.Input
{
    public class FuncJson : PlayerFilteredJson, IValidatedEntity
    {
        /// <summary>
        /// Code name that formulas use to call the function. The metadata marks it as an
        /// identifier, so it must pass InputJsonUtility.IsValidCodeName.
        /// </summary>
        public string Name;
        public string Title;
        public string Description;
        /// Don't include this function in autocompletes.
        public bool HideInEditor;
        /// <summary>
        /// Starts as an empty list in the constructor, but deserialization or callers can set it to
        /// null, which ToMetadata allows for.
        /// </summary>
        public List<VariableJson> Parameters;
        public VariableTypes Type;
        /// <summary>
        /// Function body; validation recurses into it because FormulaJson implements
        /// IValidatedEntity.
        /// </summary>
        public FormulaJson Result;

        public FuncJson()
        {
            Parameters = new List<VariableJson>();
        }

        public IEnumerable<string> ValidateAll(bool create)
        {
            // Yields a single value that is either the first error from the metadata-driven check
            // or null. Validate takes the first non-null value, so null means the function is
            // valid.
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }
        public override string ToString()
        {
            // Uses the friendly title when one is set and falls back to the code name otherwise.
            return Title ?? Name;
        }

        #region Metadata
        public FunctionMetadata ToMetadata()
        {
            // ReturnType stores the runtime type's name, for example the name of whatever
            // ToRealType maps Type to, rather than the enum member.
            var meta = new FunctionMetadata()
            {
                Type = "FuncJson",
                Name = Name,
                Title = Title,
                Description = Description,
                HideInEditor = HideInEditor,
                ReturnType = Type.ToRealType().Name
            };
            // A null Parameters list yields metadata with no parameters instead of throwing.
            if (Parameters != null)
            {
                foreach (var par in Parameters)
                {
                    // Each parameter keeps its AutoComplete setting, so the editor can offer
                    // suggestions for that argument.
                    meta.Parameters.Add(new VariableMetadata()
                    {
                        Name = par.Name,
                        Description = par.Description,
                        Type = par.Type.ToRealType().Name,
                        AutoCompleteType = par.AutoComplete
                    });
                }
            }
            return meta;
        }

        /// <summary>
        /// ValidateObject walks these entries in list order and stops at the first error, so the
        /// order here sets which message the user sees first. Each Name must match a public field
        /// of FuncJson, because validation reads values with Type.GetField.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Function",
            Description = "A custom function that can be used in other formulas.",
            Type = typeof(FuncJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata()
                {
                    // Title and Name set ValidateOnCreate, so they are the only entries shown here
                    // that are checked when create is true. Description, Parameters, Type and
                    // Result are checked only on later validations.
                    Name = "Title",
                    DisplayName = "Display Name",
                    Description = "Friendly display name for the function, used mainly in the site navigation where functions are listed.",
                    Type = typeof(string),
                    MaxLength = 100,
                    Required = true,
                    IsTitle = true,
                    ValidateOnCreate = true
                },
                new PropertyMetadata()
                {
                    Name = "Name",
                    DisplayName = "Code Name",
                    Description = "A unique name used to reference this function in formulas, etc. Cannot be modified after creation.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier
                     = true,
                    IsReadOnly = true,
                    ValidateOnCreate = true,
                    Group = "General"
                },
                new PropertyMetadata()
                {
                    Name = "Description",
                    DisplayName = "Description",
                    Description = "Describe what this function does.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                    Required = true,
                    Group = "General"
                },
                new PropertyMetadata()
                {
                    Name = "HideInEditor",
                    DisplayName = "Hidden?",
                    Description = "If true, this will be hidden from autocomplete in the editor. When in doubt, leave this false.",
                    Type = typeof(bool),
                    Group = "General"
                },
                RequiredRaceMetadata,
                RequiredRoleMetadata,
                RequiredClassMetadata,
                RequiredSubSpecsMetadata,
                RequiredTalentMetadata,
                RequiredSetBonusMetadata,
                RequiredItemsMetadata,
                new PropertyMetadata()
                {
                    Name = nameof(Parameters),
                    DisplayName = "Parameters",
                    Description = "Parameters to this function.",
                    Type = typeof(VariableJson),
                    IsList = true,
                    ListItemTitle = "Parameter",
                    Group = "Function"
                },
                new PropertyMetadata()
                {
                    Name = nameof(Type),
                    DisplayName = "Return Type",
                    Description = "Type of data returned from this function.",
                    Type = typeof(VariableTypes),
                    Required = true,
                    RenderDefault = true,
                    Group = "Function"
                },
                new PropertyMetadata()
                {
                    Name = nameof(Result),
                    DisplayName = "Body",
                    Description = "The body of the function.",
                    Type = typeof(FormulaJson),
                    Required = true,
                    Group = "Function"
                }
            }
        };
        #endregion
    }
}
