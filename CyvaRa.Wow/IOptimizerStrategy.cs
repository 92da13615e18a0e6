namespace CyvaRa.Wow
{
    /// <summary>
    /// A stored gearing strategy, as the repository saves, versions and indexes it.
    /// </summary>
    public interface IOptimizerStrategy
    {
        string Id { get; }
        string Username { get; }
        /// <summary>
        /// Raised by one each time a changed copy is saved.
        /// </summary>
        int StrategyVersion { get; set; }
        bool HasDisplayRecord { get; set; }
        IOptimizerStrategy SecondaryStrategy { get; }
    }
}
