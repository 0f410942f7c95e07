/*
 * Carries a date range, held as strings, and which of the three log sources a log query includes.
 */
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class LogFilterModel
    {
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public bool IncludeApiLogs { get; set; }
        public bool IncludeManagerLogs { get; set; }
        public bool IncludeSystemLogs { get; set; }
    }
}
