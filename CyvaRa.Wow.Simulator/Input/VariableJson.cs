/*
 * Describes one variable or formula parameter by data type, name, description and auto-complete
 * list, with metadata that drives its validation and editing. The Type field holds a VariableTypes
 * value, which InputConstantExtensions.ToRealType can turn into a CLR type.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class VariableJson : IValidatedEntity
    {
        /// <summary>
        /// Only Name is marked required. Type has no Required flag, so a Type left out of the JSON
        /// keeps the enum's zero value.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Variable",
            Description = "Describes a variable or parameter.",
            Type = typeof(VariableJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata
                {
                    // Inside this initializer, nameof(Type) refers to the VariableJson.Type field
                    // and evaluates to "Type".
                    Name = nameof(Type),
                    DisplayName = "Data Type",
                    Description = "Data type of this variable.",
                    Type = typeof(VariableTypes),
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Name",
                    Description = "Name of this variable or parameter, by convention all variable/parameters start with a lowercase letter and use camelcase, e.g. playerLevel.",
                    Type = typeof(string),
                    Required = true,
                    IsVariableIdentifier = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Description),
                    DisplayName = "Description",
                    Description = "Description of this variable.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true,
                    EditorHeight = "short",
                },
                new PropertyMetadata
                {
                    Name = nameof(AutoComplete),
                    DisplayName = "Auto-complete",
                    Description = "Specify the auto-complete list to show when editing this variable in the formula editor. If not specified, the data type will be used to guess at an appropriate list.",
                    Type = typeof(string),
                },
            },
        };

        public VariableTypes Type;
        public string Name;
        public string Description;
        /// <summary>
        /// AutoComplete may be left null, and per the metadata the editor then guesses a list from
        /// the data type.
        /// </summary>
        public string AutoComplete;

        /// <summary>
        /// This parameterless constructor leaves every field at its default value.
        /// </summary>
        public VariableJson()
        {
        }

        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Returns Name, so lists and debug views show the variable by its name, and the result is
        /// null while Name is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
