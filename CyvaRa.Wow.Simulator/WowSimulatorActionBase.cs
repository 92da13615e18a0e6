
/*
 * Abstract base for simulator actions, which stores the simulator given to its constructor in a
 * protected field that subclasses can use.
 */
namespace CyvaRa.Wow.Simulator
{
    internal abstract class WowSimulatorActionBase : SimulatorActionBase
    {
        protected WowSimulator _sim;

        public WowSimulatorActionBase(WowSimulator sim)
            : base()
        {
            _sim = sim;
        }
    }
}
