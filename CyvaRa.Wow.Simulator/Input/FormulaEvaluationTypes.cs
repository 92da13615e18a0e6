/*
 * Formula evaluation kinds; Dynamic is the zero value, so unset reads as Dynamic.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum FormulaEvaluationTypes
    {
        Dynamic,
        Initialize
    }
}
