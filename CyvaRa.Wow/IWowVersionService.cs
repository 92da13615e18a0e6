/*
 * Declares asynchronous reads of an integer strategy cluster version and a version timestamp
 * string, plus a call that flips the cluster version.
 */
using System.Threading.Tasks;

namespace CyvaRa.Wow
{
  public interface IWowVersionService
  {
    Task<int> StrategyClusterVersionAsync();
    Task<int> FlipStrategyClusterVersionAsync();

    Task<string> SimulatorVersionTimestampAsync(string version);
  }
}
