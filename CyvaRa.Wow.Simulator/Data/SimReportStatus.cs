/*
 * Progress snapshot of a report: completed out of total, status and date.
 */
using System;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimReportStatus
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public SimRunStatuses Status { get; set; }
        public DateTime Date { get; set; }
    }
}
