using System;
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Parser
{
    /// <summary>
    /// Describes a type that formulas may use: either an enum whose member names are usable as
    /// constants, or a type whose listed properties may be read with the "." operator.
    /// </summary>
    public class FormulaTypeInfo
    {
        public Type Type;

        public bool IsEnum;

        /// <summary>
        /// Member names usable in formulas; only filled for enums.
        /// </summary>
        public HashSet<string> EnumValues = new HashSet<string>();

        /// <summary>
        /// Property names readable with the "." operator; empty for enums.
        /// </summary>
        public HashSet<string> AllowedProperties = new HashSet<string>();
    }
}
