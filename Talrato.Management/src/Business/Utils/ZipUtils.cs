/*
 * Picks the log files whose names carry a date within a requested range. GetFilenames lists one
 * settings folder and, for each file, tries the "own" name pattern and then the "all" pattern
 * through ParseFilename. It keeps own-pattern files, plus all-pattern files when system logs are
 * requested, whose date falls in the range.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using System.Globalization;

namespace Talrato.Management.Business.Utils
{
    public class ZipUtils
    {
        public static Result<List<string>> GetFilenames(LogFilterModel filter, LogFileSettings settings, LogFileType logFileType)
        {
            var filteredFiles = new List<string>();
            Result<List<string>> result = new Result<List<string>>();
            try
            {
                // Both bounds must be MM/dd/yyyy; a different form throws, and the result then
                // reports failure.
                DateTime fromDate = DateTime.ParseExact(filter.FromDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                DateTime toDate = DateTime.ParseExact(filter.ToDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                // Any log type other than SCCApiLog reads the manager folder.
                string logsFolder = logFileType == LogFileType.SCCApiLog ? settings.SCCApiLogsPath : settings.SCCManagerLogsPath;
                var files = Directory.EnumerateFiles(logsFolder, "*", SearchOption.TopDirectoryOnly);

                foreach (var file in files)                  
                {
                    bool ownFileFormat = false;
                    bool allFileFormat = false;
                    // A name matching the own pattern counts as own whatever IncludeSystemLogs
                    // says; only names that fail it are tried against the all pattern.
                    Result<DateTime> logDateResult = ParseFilename(Path.GetFileName(file), logFileType == LogFileType.SCCApiLog ? settings.SCCApiOwnLogFileNameFormat : settings.SCCManagerOwnLogFileNameFormat);
                    if (logDateResult.Success)
                    {
                        ownFileFormat = true;
                    }
                    else
                    {
                        logDateResult = ParseFilename(Path.GetFileName(file), logFileType == LogFileType.SCCApiLog ? settings.SCCApiAllLogFileNameFormat : settings.SCCManagerAllLogFileNameFormat);
                        if (logDateResult.Success)
                        {
                            allFileFormat = true;
                        }
                    }

                    if ((filter.IncludeSystemLogs && allFileFormat) || ownFileFormat) 
                    {
                        // Both the bounds and the file dates fall at midnight, so a file dated on
                        // either bound is included.
                        if (logDateResult.ReturnObject.CompareTo(fromDate) >= 0)
                        {
                            if (logDateResult.ReturnObject.CompareTo(toDate) <= 0)
                            {
                                filteredFiles.Add(file);
                            }
                        }
                    }
                }
                result.Success = true;
            }
            catch(Exception ex)
            {
                result.MessageList.Add(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            // Set even after an exception, so callers get the files matched before the failure.
            result.ReturnObject = filteredFiles;
            return result;
        }

        /// <summary>
        /// Matches a file name against a pattern holding YYYY-MM-DD. The lengths must be equal and
        /// the text before and after the placeholder must match exactly; the ten characters in the
        /// placeholder's position are then parsed as the date.
        /// </summary>
        static public Result<DateTime> ParseFilename(string input, string format)
        {
            Result<DateTime> result = new Result<DateTime>();
            try
            {
                if (input.Length == format.Length)
                {
                    // A pattern without the placeholder gives -1, Substring then throws, and the
                    // catch leaves Success false.
                    int dateIndex = format.IndexOf("YYYY-MM-DD");

                    if (input.Substring(0, dateIndex).Equals(format.Substring(0, dateIndex)) &&
                        input.Substring(dateIndex + 10).Equals(format.Substring(dateIndex + 10)))
                    {
                        // Characters that are not a valid yyyy-MM-dd date throw here and also give
                        // Success false.
                        result.ReturnObject = DateTime.ParseExact(input.Substring(dateIndex, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        result.Success = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
