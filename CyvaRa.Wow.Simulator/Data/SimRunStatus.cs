/*
 * Declares run statuses and run error types; Created and None are their zero values, so unset
 * fields read as these.
 */
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;

namespace CyvaRa.Wow.Simulator.Data
{
    public enum SimRunStatuses
    {
        Created,
        Queued,
        Started,
        Completed,
        Error
    }

    public enum SimRunErrorTypes
    {
        None,
        Cancelled,
        TooSlow,
        Expired,
        Loading
    }
}
