/*
 * Public fields describing a variable: its type, name, description and autocomplete type.
 */
using System;

namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    public class VariableMetadata
    {
        public string Type;
        public string Name;
        public string Description;
        public string AutoCompleteType;
    }
}
