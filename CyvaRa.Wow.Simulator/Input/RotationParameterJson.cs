/*
 * Defines a rotation parameter as public fields plus a static metadata description of each field,
 * which drives validation and editing. ValidateAll passes that metadata and the object itself to
 * the shared validator in InputJsonUtility, and ToString shows the parameter by its name.
 */
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class RotationParameterJson : IValidatedEntity
    {
        /// <summary>
        /// Each entry's Name spells one of the public fields below, so a renamed field needs its
        /// entry renamed to stay in step; the two lookup ID fields are described here as strings
        /// with no further limits.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Rotation Parameter",
            Description = "A parameter in a rotation that can be referenced via RotationParameter and varied via custom batches.",
            Type = typeof (RotationParameterJson),
            Properties = new System.Collections.Generic.List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    // Name is the only property marked Required, IsIdentifier and
                    // ValidateOnCreate, so it is the one field checked as soon as the parameter is
                    // created.
                    Name = "Name", 
                    DisplayName = "Code Name",
                    Description = "A globally unique name used to reference this parameter. Must be unique within this rotation and all included rotations.",
                    Type = typeof(string),
                    Required = true,
                    IsIdentifier = true,
                    ValidateOnCreate = true
                },
                new PropertyMetadata
                {
                    Name = "Description",
                    DisplayName = "Description",
                    Description = "Describe this parameter.",
                    Type = typeof(string),
                    MaxLength = 1000,
                    IsWideEditor = true, 
                    EditorHeight = "short"
                },
                new PropertyMetadata
                {
                    Name = "Value",
                    DisplayName = "Default Value",
                    Description = "The default value, must be numeric. Custom batches can vary the value. A single run will always use the default.",
                    Type = typeof(FormulaJson),
                    FormulaEvaluation = FormulaEvaluationTypes.Initialize
                },
                new PropertyMetadata
                {
                    Name = "DataLookupReportId",
                    DisplayName = "Lookup Report ID",
                    Description = "Mainly used internally right now, report ID for a lookup to use for the value.",
                    Type = typeof(string)
                },
                new PropertyMetadata
                {
                    Name = "DataLookupViewId",
                    DisplayName = "Lookup View ID",
                    Description = "Mainly used internally right now, view ID for a lookup to use for the value.",
                    Type = typeof(string)
                }
            }
        };
        
        public string Name;
        public string Description;
        /// <summary>
        /// The default is held as a FormulaJson rather than a number, and its metadata marks it for
        /// Initialize evaluation.
        /// </summary>
        public FormulaJson Value;
        public string DataLookupReportId;
        public string DataLookupViewId;

        /// <summary>
        /// As an iterator, nothing runs until the result is enumerated; it then yields exactly one
        /// result from the shared validator, with create passed through unchanged.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        public override string ToString()
        {
            // Returns Name as stored, so a parameter without a name shows as null.
            return Name;
        }
    }
}
