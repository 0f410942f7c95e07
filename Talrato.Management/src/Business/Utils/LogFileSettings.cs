/*
 * Holds the API and manager log folders and their log file name patterns, each containing a
 * YYYY-MM-DD placeholder, for the date-based lookup in ZipUtils.
 */
namespace Talrato.Management.Business.Utils
{
    public class LogFileSettings
    {
        public string SCCApiLogsPath { get; set; }
        public string SCCManagerLogsPath { get; set; }
        public string SCCApiAllLogFileNameFormat { get; set; }
        public string SCCApiOwnLogFileNameFormat { get; set; }
        public string SCCManagerAllLogFileNameFormat { get; set; }
        public string SCCManagerOwnLogFileNameFormat { get; set; }
    }
}
