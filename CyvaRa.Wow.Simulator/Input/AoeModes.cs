namespace CyvaRa.Wow.Simulator.Input
{
    public enum AoeModes
    {
        /// <summary>
        /// Area targeting modes with CenterOnTarget as the zero value, including three variants
        /// prefixed BuffThen.
        /// </summary>
        CenterOnTarget,
        CenterOnSelf,
        Chain,
        Conditional,
        Random,
        RandomInjured,
        Smart,
        MostInjured,
        BuffThenSmart,
        BuffThenMostInjured,
        BuffThenClosest
    }
}
