/*
 * Variable value types, from primitives to game enums and arrays; String is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum VariableTypes
    {
        String,
        Bool,
        Double,
        Int,
        Slots,
        Item,
        SimStats,
        Classes,
        SubSpecs,
        Races,
        MasteryCoefficientTypes,
        Array
    }
}
