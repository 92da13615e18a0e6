/*
 * Defines the status values a batch execution can report.
 */
using Newtonsoft.Json;

namespace CyvaRa.Azure
{
    internal enum BatchExecutionStatusCode
    {
	    NotStarted,
	    Running,
	    Failed,
        Cancelled,
	    Finished
    }
}
