/*
 * Declares an asynchronous contract for recording exceptions or prepared error records and reading
 * them back, either by date range or by date and id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvaRa
{
    public interface IErrorLogger
    {
        Task<string> LogExceptionAsync(Exception ex);
        Task LogErrorAsync(ErrorData error);
        Task<List<ErrorData>> GetErrorsAsync(DateTime startDate, DateTime? endDate);
        Task<ErrorData> GetErrorAsync(DateTime date, string id);
    }
}
