/*
 * Instance kinds for formula functions; Static is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Parser
{
    public enum FormulaFunctionInstanceTypes
    {
        Static,
        Sim,
        Player
    }
}
