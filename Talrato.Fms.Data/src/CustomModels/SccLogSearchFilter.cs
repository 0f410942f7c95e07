/*
 * Turns the MM/dd/yyyy strings of a log search into nullable dates; Init must run after StartDate
 * and EndDate are set.
 */
using System.Globalization;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccLogSearchFilter
    {
        public string StartDate { get; set; }
        public DateTime? StartTime;
        public string EndDate { get; set; }
        public DateTime? EndTime;

        public void Init()
        {
            DateTime d;
            // A missing or unparsable string leaves the matching time unchanged, which is null
            // unless it was set earlier.
            if (!string.IsNullOrEmpty(StartDate) && DateTime.TryParseExact(StartDate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                StartTime = d;
            }
            if (!string.IsNullOrEmpty(EndDate) && DateTime.TryParseExact(EndDate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                EndTime = d;
            }
        }
    }
}
