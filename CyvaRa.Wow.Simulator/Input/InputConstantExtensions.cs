/*
 * Maps the simulator's input enums to the CLR types that their values are held as, so callers can
 * turn a declared variable or lookup kind into a System.Type.
 */
using System;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Input
{
    public static class InputConstantExtensions
    {
        /// <summary>
        /// Each VariableTypes value maps to exactly one type, and SimStats is the one case whose
        /// type name differs from the enum name, since it resolves to WowStats.
        /// </summary>
        public static Type ToRealType(this VariableTypes type)
        {
            switch (type)
            {
                case VariableTypes.String:
                    return typeof(string);
                case VariableTypes.Bool:
                    return typeof(bool);
                case VariableTypes.Double:
                    return typeof(double);
                case VariableTypes.Int:
                    return typeof(int);
                case VariableTypes.Slots:
                    return typeof(Slots);
                case VariableTypes.Item:
                    return typeof(Item);
                case VariableTypes.SimStats:
                    return typeof(WowStats);
                case VariableTypes.Classes:
                    return typeof(Classes);
                case VariableTypes.SubSpecs:
                    return typeof(SubSpecs);
                case VariableTypes.Races:
                    return typeof(Races);
                case VariableTypes.MasteryCoefficientTypes:
                    return typeof(MasteryCoefficientTypes);
                // Any value without a case here throws NotImplementedException, so a new
                // VariableTypes member also needs a case in this switch.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Number resolves to double and Array to double[], so lookup arrays are always numeric,
        /// and unlisted values also throw NotImplementedException.
        /// </summary>
        public static Type ToRealType(this LookupValueTypes type)
        {
            switch (type)
            {
                case LookupValueTypes.Number:
                    return typeof(double);
                case LookupValueTypes.Array:
                    return typeof(double[]);
                case LookupValueTypes.String:
                    return typeof(string);
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
