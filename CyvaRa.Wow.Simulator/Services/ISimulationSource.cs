using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Services
{
    /// <summary>
    /// The class is resposible for feeding the runner with simulations to be executed.
    /// It should also be responsible for listing down the jobs and executing a function to process each simulation.
    /// </summary>
    public interface ISimulationSource
    {
        /// <summary>
        /// It should be called by the IO flow to add a new job to be executed by the runner.
        /// </summary>
        /// <param name="report">An instance of SimReport</param>
        Task AddAsync(SimReport report);
        /// <summary>
        /// It should be called by the IO flow to add a new job to be executed by the runner.
        /// </summary>
        /// <param name="userId">The id of the user producing the simulation request</param>
        /// <param name="username">Username for user producing the simulation request</param>
        /// <param name="reportId">Blob id of the report</param>
        /// <returns>True if the job has been successfully added to the queue.</returns>
        Task<bool> AddAsync(Guid userId, string username, string reportId);
        /// <summary>
        /// It should scan the source, find a simulation to process and execute the 'action' function.
        /// It should remove the job from the source after finished executing the action.
        /// </summary>
        Task ListenAsync(Func<int, string, Dictionary<string, int>, CancellationToken, Task> action, Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller);
    }
}
