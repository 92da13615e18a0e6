/*
 * Saves exception details as blobs in one folder per UTC day and reads them back.
 * LogExceptionAsync flattens an exception chain into an ErrorData that LogErrorAsync writes under
 * "day/id". GetErrorsAsync scans every day folder in a range, and GetErrorAsync probes one day and
 * its neighbours. Writes and reads both build their keys through FolderName.
 */
using System;
using System.Threading.Tasks;

namespace CyvaRa
{
    using System.Collections.Generic;
    using System.Linq;    

    public class ErrorLogger : IErrorLogger
    {
        public ErrorLogger(IGeneralDatabase db)
        {
            _db = db;
        }


        public virtual async Task<string> LogExceptionAsync(Exception ex)
        {
            // A null exception leaves message, stack trace and type null and skips the loop.
            var message = ex?.Message;
            var stackTrace = ex?.StackTrace;

            var inner = ex?.InnerException;

            while(inner != null)
            {
                // An outer "A" wrapping "B" gives the message "A, B"; stack traces are joined by
                // newlines.
                message += ", " + inner.Message;
                stackTrace += "\n " + inner.StackTrace;

                inner = inner?.InnerException;
            }

            var toLog = new ErrorData
            {
                Message = message,
                Type = ex?.GetType().FullName,
                StackTrace = stackTrace
            };

            await LogErrorAsync(toLog);

            return toLog.Id;
        }

        public async Task LogErrorAsync(ErrorData error)
        {
            // Any exception here, including one from a null Date, is swallowed, so logging never
            // throws to the caller.
            try
            {
                var name = $"{FolderName(error.Date.Value)}/{error.Id}";
                await _db.UpdateBlobAsync("amrerror", name, error);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public async Task<List<ErrorData>> GetErrorsAsync(DateTime startDate, DateTime? endDate)
        {
            var result = new List<ErrorData>();

            var start = startDate.ToUniversalTime();
            var end = endDate?.ToUniversalTime() ?? DateTime.UtcNow;

            var day = start.Date;
            // The end day is included, so a range from 22:00 to 01:00 the next day reads two
            // folders.
            while (day <= end.Date)
            {
                var folderName = FolderName(day);
                var data = await _db.GetBlobDirectoryAsync<ErrorData>("amrerror", folderName);
                // Folders hold whole days, so records are trimmed to the exact bounds.
                result.AddRange(data.Where(x => x.Date >= start && x.Date <= end));
                day = day.AddDays(1);
            }        

            return result;
        }

        public async Task<ErrorData> GetErrorAsync(DateTime date, string id)
        {
            //last date will be in utc, so, there is a change that the searched error
            //is on the previous or the next date due to it being an extreme case e.g. 2018-08-31T23:59.....
            //try this date
            var name = $"{FolderName(date)}/{id}";
            var error = await _db.GetBlobAsync<ErrorData>("amrerror", name);

            if (error == null)
            {
                //try previous date
                var newDate = date.AddDays(-1);
                name = $"{FolderName(newDate)}/{id}";
                error = await _db.GetBlobAsync<ErrorData>("amrerror", name);

                if (error == null)
                {
                    //next date
                    newDate = date.AddDays(1);
                    name = $"{FolderName(newDate)}/{id}";
                    error = await _db.GetBlobAsync<ErrorData>("amrerror", name);                    
                }                
            }

            // Null when none of the three folders holds the id.
            return error;
        }

        private string FolderName(DateTime date)
        {
            // Local and unspecified times are shifted to UTC before the date is taken, so the
            // folder can differ from the local date.
            return date.ToUniversalTime().Date.ToString("yyyy'-'MM'-'dd");
        }

        protected IGeneralDatabase _db;
    }
}
