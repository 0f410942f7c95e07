/*
 * Carries paging state for a search, plus two helpers that read dates in the fixed MM/dd/yyyy form
 * with the invariant culture.
 */
using System.Globalization;

namespace Talrato.Fms.Data.CustomModels
{
    public class SearchFilter
    {
        public string FilterName { get; set; }
        public bool PaginationActive { get; set; }
        public int NumberOfRecordsOnPage { get; set; }
        public int TotalRecords { get; set; }
        public int PageCount { get; set; }
        public int CurrentPageNumber { get; set; }

        public bool HasDateField(string date)
        {
            try
            {
                // Any parse failure, including a null string or a one-digit month, makes the
                // method return false.
                DateTime.ParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { }
            return false;
        }
        public DateTime GetDate(string date)
        {
            try
            {
                return DateTime.ParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            // DateTime.MinValue marks a string that did not parse.
            return DateTime.MinValue;
        }
    }
}
