/*
 * Defines a lookup table of string keys to string values, plus the metadata used to validate and
 * edit it. The player filters (race, role, class, specs, talent, set bonus, items) come from
 * PlayerFilteredJson, and that class's static property metadata is reused in this metadata list.
 * ToMetadata presents the lookup as a FunctionMetadata: the return type comes from ValueType, and
 * at most one parameter comes from Key.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class LookupJson : PlayerFilteredJson, IValidatedEntity
    {
        public string Name;
        public string Title;
        public string Description;
        public bool HideInEditor;
        public VariableJson Key;
        public LookupValueTypes ValueType;
        /// <summary>
        /// Both keys and values are strings. Per the Data description, numbers are entered as
        /// quoted strings, and Array values as an array name or a bracketed list such as "[1, 2,
        /// 3]".
        /// </summary>
        public Dictionary<string, string> Data;

        /// <summary>
        /// The parameterless constructor does nothing, so every field keeps its default; Key and
        /// Data stay null until set.
        /// </summary>
        public LookupJson()
        {
        }

        /// <summary>
        /// No checks follow the ValidateObject call, so that single result is the only item
        /// yielded, whether create is true or false, and only once the sequence is enumerated.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Falls back to Name only when Title is null; an empty Title is returned as it is.
        /// </summary>
        public override string ToString()
        {
            return Title ?? Name;
        }

        /// <summary>
        /// Builds a new FunctionMetadata on each call. It copies Title, Name, Description and
        /// HideInEditor and sets Type to the constant "LookupJson". ReturnType is the Name of the
        /// type that ToRealType returns for ValueType.
        /// </summary>
        public FunctionMetadata ToMetadata()
        {
            var metadata = new FunctionMetadata()
            {
                Type = "LookupJson",
                Title = Title,
                Name = Name,
                Description = Description,
                HideInEditor = HideInEditor,
                ReturnType = ValueType.ToRealType().Name
            };

            // When Key is null, this method adds no parameter. Otherwise it adds exactly one,
            // built from the key's Name, Description, the real type name of its Type, and its
            // AutoComplete.
            if (Key != null)
            {
                metadata.Parameters.Add(new VariableMetadata()
                {
                    Name = Key.Name,
                    Description = Key.Description,
                    Type = Key.Type.ToRealType().Name,
                    AutoCompleteType = Key.AutoComplete
                });
            }

            return metadata;
        }

        /// <summary>
        /// Title and Name are the only entries flagged ValidateOnCreate here. The seven Required*
        /// entries are the static instances declared in PlayerFilteredJson, placed between the
        /// General fields and the Lookup fields. Using them here also triggers PlayerFilteredJson's
        /// static initialization, so they are set before this list is built.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata()
        {
            Title = "Lookup",
            Description = "A lookup of key-value pairs.",
            Type = typeof(LookupJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata()
                {
                    // IsTitle marks this entry, and Name below is the IsIdentifier entry, which is
                    // also read-only.
                    Name = "Title",
                    DisplayName = "Display Name",
                    Description = "Display name for the lookup.",
                    Type = typeof(string),
                    MaxLength = 100,
                    Required = true,
                    ValidateOnCreate = true,
                    IsTitle = true,
                },
                new PropertyMetadata()
                {
                    Name = "Name",
                    DisplayName = "Code Name",
                    Description = "A unique name used to reference this lookup in formulas, etc. Cannot be modified after creation.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    IsReadOnly = true,
                    ValidateOnCreate = true,
                    Group = "General",
                },
                new PropertyMetadata()
                {
                    Name = "Description",
                    DisplayName = "Description",
                    Description = "Describe what this lookup is used for, where the data came from, etc.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                    Group = "General",
                },
                new PropertyMetadata()
                {
                    Name = "HideInEditor",
                    DisplayName = "Hidden?",
                    Description = "If true, this will be hidden from autocomplete in the editor. When in doubt, leave this false.",
                    Type = typeof(bool),
                    Group = "General",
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
                    Name = "Key",
                    DisplayName = "Key",
                    Description = "Metadata about the key of this lookup, can be any allowed value type like String, Boolean, Slots, etc.",
                    Type = typeof(VariableJson),
                    Required = true,
                    Group = "Lookup",
                },
                new PropertyMetadata()
                {
                    Name = "ValueType",
                    DisplayName = "Value Data Type",
                    Description = "Data type of the values in this lookup. The special Array type is an array of numbers, and essentially makes " +
                                  "a 'two-dimensional' lookup that takes two parameters: key, and index in the array data.",
                    Type = typeof(LookupValueTypes),
                    Required = true,
                    Group = "Lookup",
                },
                new PropertyMetadata()
                {
                    Name = "Data",
                    DisplayName = "Data",
                    Description = "The list of key-value pairs formatted as valid JSON. Use the quoted string representation of all " +
                                  "data values, e.g. the number 5 would be \"5\". For the Array data type, the value should be the name " +
                                  "of a defined Array or a string like: \"[1, 2, 3]\".",
                    Type = typeof(Dictionary<string, string>),
                    Required = true,
                    IsWideEditor = true,
                    EditorHeight = "tall",
                    Group = "Lookup",
                },
            }
        };
    }
}
