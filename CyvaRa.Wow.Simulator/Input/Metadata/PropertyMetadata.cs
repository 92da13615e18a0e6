using System;
using System.Reflection;

namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    /// <summary>
    /// This class contains details about a property to help increase its class library
    /// </summary>
    public class PropertyMetadata
    {
        /// <summary>
        /// Represents the datatype of the property
        /// </summary>
        public Type Type;

        /// <summary>
        /// Represent the name of the property
        /// </summary>
        public String Name;

        /// <summary>
        /// Represents a name for the property used in user interface
        /// </summary>
        public String DisplayName;

        /// <summary>
        /// Represents a description of the property which gets displayed in the user interface
        /// </summary>
        public String Description;

        /// <summary>
        /// Represents whether this property is required
        /// </summary>
        public bool Required;

        /// <summary>
        /// Represents the maximum text length if the type of the property is a string
        /// </summary>
        public int MaxLength;

        /// <summary>
        /// Represents the min and max value of the property if available
        /// </summary>
        public double[] Range;

        /// <summary>
        /// Represents whether this property is a list of items
        /// </summary>
        public bool IsList;

        /// <summary>
        /// Represents whether this property is a list of items and each of them is a subclass of IBaseItem
        /// </summary>
        public bool IsActionList;

        /// <summary>
        /// Represents whether this property is a list of integers
        /// </summary>
        public bool IsIntList;

        /// <summary>
        /// Represents whether this property is a list of an enum
        /// </summary>
        public bool IsEnumList;

        /// <summary>
        /// Represents whether this property is a list of strings
        /// </summary>
        public bool IsStringList;

        /// <summary>
        /// If this property will show a toggle to disable or enable.
        /// </summary>
        public bool CanDisable;

        /// <summary>
        /// How this formula is evaluated (mathematical, boolean, etc.)
        /// </summary>
        public FormulaEvaluationTypes FormulaEvaluation;

        /// <summary>
        /// Represents whether this formula is written on a single line
        /// </summary>
        public bool IsSingleLineFormula;

        /// <summary>
        /// Represents whether this property gets rendered while the default value is selected
        /// </summary>
        public bool RenderDefault;

        /// <summary>
        /// Represents whether this property acts as a title and is rendered at the header of the list item
        /// </summary>
        public bool IsTitle;

        /// <summary>
        /// Represents whether this property provides an identifier
        /// </summary>
        public bool IsIdentifier;

        /// <summary>
        /// Represents whether this property is an identifier to a variable
        /// </summary>
        public bool IsVariableIdentifier;

        /// <summary>
        /// If the property is a list of something it might contain a complex object of type T.
        /// ListItemTitle defines which property of this type to use as title in user interface.
        /// </summary>
        public string ListItemTitle;

        /// <summary>
        /// Represents whether this property should be rendered in a wider text box
        /// </summary>
        public bool IsWideEditor;

        /// <summary>
        /// Represent the height of the editor
        /// </summary>
        public string EditorHeight;

        /// <summary>
        /// If not null this property shows up ONLY if the value of the DependsOnProperty is in DependsOnValues.
        /// </summary>
        public string DependsOnProperty;

        /// <summary>
        /// If DependsOnProperty is not null this represents a list of values, the depending property has to be to show up in user interface.
        /// </summary>
        public object[] DependsOnValues;

        /// <summary>
        /// Represents a unique autocomplete name which can be used in the user interface
        /// </summary>
        public string Autocomplete;

        /// <summary>
        /// If a property belongs to a group, it will get rendered in UI wrapped in a collpasable div.
        /// </summary>
        public string Group;

        /// <summary>
        /// Group is initially collapsed or expanded in the user interface.
        /// </summary>
        public bool IsGroupCollapsed;

        /// <summary>
        /// If a property is a list, specified if possible to expand in details view
        /// </summary>
        public bool NoListExpander;

        /// <summary>
        /// Makes a property ready only. This might be good if it is dependent dependent to another property to update automaically.
        /// </summary>
        public bool IsReadOnly;

        /// <summary>
        /// The text of this property if it's null.
        /// </summary>
        public string NullValue;

        /// <summary>
        /// Sets if itis reccomended to validate this property when an interface or ComponentDescriptor is created.
        /// </summary>
        public bool ValidateOnCreate;

        /// <summary>
        /// Gets the default value for the type of the property
        /// </summary>
        /// <returns></returns>
        public object GetDefaultValue()
        {
            // Type must be set before calling; if it is null, GetTypeInfo throws on the null
            // reference instead of returning a default.
            var type = this.Type;

            // For a value type this boxes a freshly constructed instance, which is all-zero for
            // structs and primitives (0 for int, false for bool, the zero member for an enum),
            // because Activator.CreateInstance runs the implicit parameterless constructor. For
            // reference types, including string, arrays and lists, the result is null rather than
            // an empty instance, so callers must handle null themselves.
            var defaultValue = type.GetTypeInfo().IsValueType ? Activator.CreateInstance(this.Type) : null;

            // The returned object is a new boxed copy on every call for value types, so changing
            // it never affects later calls or the metadata itself.
            return defaultValue;
        }
    }
}
