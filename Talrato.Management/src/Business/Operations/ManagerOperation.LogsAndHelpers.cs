/*
 * Searches audit logs with in-memory paging, validates and zips log files chosen by a date and
 * type filter, checks codec password strength, and verifies the stored license key. GetAuditLogs
 * filters AuditLog rows through the search filter and writes the totals and the final page number
 * back into that same filter, which it returns with the result. ValidateFilter and ZipLogFiles
 * both find files through ZipUtils.GetFilenames with the same model and settings, but only
 * ValidateFilter reports why nothing can be zipped. The password helpers apply PasswordStore rules
 * to values held in CodecData and SccData. GetKeyCode rebuilds a key with GenerateKey and accepts
 * the stored license only on an exact match.
 */
using System;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Data.CustomModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using static Talrato.Fms.Data.Utils.Enums;
using System.IO;
using System.IO.Compression;
using Talrato.Management.Business.Utils;
using System.Text;
using System.Globalization;
using System.Linq;

namespace Talrato.Management.Business.Operations
{
    using Common = Talrato.Fms.Common;

    public partial class ManagerOperation
    {
        /// <summary>
        /// Builds one page of audit log models, newest first, and hands the updated filter back in
        /// ret.Filter so the caller sees TotalRecords, PageCount and the page actually used.
        /// </summary>
        public Result<List<AuditLogModel>> GetAuditLogs(List<AdminUserModel> users, AuditLogSearchFilter filter)
        {
            var ret = new Result<List<AuditLogModel>>();
            var auditLogs = new List<AuditLogModel>();
            try
            {
                // Init must run before the query, because the query reads the underscore-prefixed
                // lists and times that it fills; an empty list or a missing time disables that
                // criterion.
                filter.Init();
                // ToList brings every matching row into memory, so the count and the paging below
                // work on that list rather than in the database.
                var logs = db.AuditLog.Where(e => (filter.Status == -1 || e.Status == filter.Status)
                                                  && (!filter._StartTime.HasValue || e.ActionTime >= filter._StartTime)
                                                  && (!filter._EndTime.HasValue || e.ActionTime <= filter._EndTime)
                                                  && (filter._UserIds.Count == 0 || filter._UserIds.Contains(e.UserId))
                                                  && (filter._SccIds.Count == 0 || (e.SccId != null && filter._SccIds.Contains(e.SccId.Value)))
                                                  && (filter._Scc5NetIds.Count == 0 || (e.Scc5NetId != null && filter._Scc5NetIds.Contains(e.Scc5NetId.Value)))
                                                  && (filter._MercurySignIds.Count == 0 || (e.MercurySignId != null && filter._MercurySignIds.Contains(e.MercurySignId.Value)))
                                                  && (filter._CsiIds.Count == 0 || (e.CsiId != null && filter._CsiIds.Contains(e.CsiId.Value)))
                                                  && (filter._ActionIds.Count == 0 || filter._ActionIds.Contains(e.ActionId)))
                                       .OrderByDescending(e => e.ActionTime).ToList();
    
                filter.TotalRecords = logs.Count();

                // Rounds up to whole pages, for example 45 records at 20 per page gives 45 / 20 =
                // 2 with remainder 5, so 3 pages; a page size of zero throws here and ends in the
                // catch.
                filter.PageCount = filter.TotalRecords % filter.NumberOfRecordsOnPage == 0
                    ? filter.TotalRecords / filter.NumberOfRecordsOnPage
                    : (filter.TotalRecords / filter.NumberOfRecordsOnPage) + 1;
    
                // A requested page past the end is moved to the last page, so asking for page 7 of
                // 3 shows page 3.
                if (filter.CurrentPageNumber > filter.PageCount)
                {
                    filter.CurrentPageNumber = filter.PageCount;
                }

                // Must come after the clamp above: with no records PageCount is 0, the clamp sets
                // the page to 0, and resetting it to 1 keeps the Skip below from going negative.
                if (filter.TotalRecords == 0)
                {
                    filter.CurrentPageNumber = 1;
                }

                // Page 3 at 20 per page skips 40 rows and takes up to 20, which is the last 5 when
                // there are 45.
                logs = logs
                      .Skip((filter.CurrentPageNumber - 1) * filter.NumberOfRecordsOnPage)
                      .Take(filter.NumberOfRecordsOnPage)
                      .ToList();
    
                // These lookup lists and the action models are passed to each AuditLogModel along
                // with the users, which it is given to resolve the ids stored on a log.
                var sccs = GetAllSccs().ReturnObject;
                var scc5Nets = GetAllScc5Nets().ReturnObject;
                var mercurySigns = GetAllMercurySigns().ReturnObject;
                var csis = GetAllCsis().ReturnObject;
                var actions = db.Action.Include(e => e.ActionGroup).ToList();
                List<ActionModel> actionList = new List<ActionModel>();
                foreach (var action in actions)
                {
                    actionList.Add(new ActionModel(action));
                }

                foreach (var log in logs)
                {
                    auditLogs.Add(new AuditLogModel(log, users, sccs, scc5Nets, mercurySigns, csis, actionList));
                }
    
                ret.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get audit logs.");
                ret.MessageList.Add("Exception occured while getting audit logs:  " + ex.GetBaseException().Message);
            }
            // Set after the try/catch, so a failure still returns a list (empty, or partly filled
            // if model building failed) together with the filter.
            ret.ReturnObject = auditLogs;
            ret.Filter = filter;
            return ret;
        }
    
        /// <summary>
        /// Collects every problem it finds rather than stopping at the first, so the caller can
        /// show all messages at once; ReturnObject is false if any check fails.
        /// </summary>
        internal Result<bool> ValidateFilter(LogFilterModel model, Utils.LogFileSettings settings)
        {
            var ret = new Result<bool>();
            ret.ReturnObject = true;

            try
            {
                // The defaults only matter when a parse fails, and in that case ReturnObject is
                // already false, so the date comparison below is skipped.
                DateTime fromDate = DateTime.MaxValue;
                DateTime toDate = DateTime.MinValue;

                try
                {
                    // The exact format needs two-digit month and day and a four-digit year; a null
                    // or differently shaped string throws and is reported as an invalid date.
                    fromDate = DateTime.ParseExact(model.FromDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    ret.MessageList.Add("Invalid Start Date");
                    ret.ReturnObject = false;
                }

                try
                {
                    toDate = DateTime.ParseExact(model.ToDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    ret.MessageList.Add("Invalid End Date");
                    ret.ReturnObject = false;
                }

                // Equal dates pass, so a single day is a valid range.
                if (ret.ReturnObject && toDate.CompareTo(fromDate) < 0)
                {
                    ret.MessageList.Add("End Date must be gerater than or equal to Start Date");
                    ret.ReturnObject = false;
                }

                if (!model.IncludeApiLogs && !model.IncludeManagerLogs)
                {
                    ret.MessageList.Add("Neither SCC Api nor Talrato Management Suite logs selected.");
                    ret.ReturnObject = false;
                }
                else
                {
                    // Both lists are enumerated whatever is selected. Only a failure for a
                    // selected type rejects the filter, but warnings from both are logged. Only
                    // the files of a selected type count as found.
                    var fileListAPI = ZipUtils.GetFilenames(model, settings, LogFileType.SCCApiLog);
                    var fileListUX = ZipUtils.GetFilenames(model, settings, LogFileType.SCCManagerLog);

                    if ((model.IncludeApiLogs && !fileListAPI.Success) || (model.IncludeManagerLogs && !fileListUX.Success))
                    {
                        ret.MessageList.Add("An error occured while enumerating log file list.  Check the log file path.");
                        foreach (var msg in fileListAPI.MessageList)
                        {
                            _logger.LogWarning(msg);
                        }
                        foreach (var msg in fileListUX.MessageList)
                        {
                            _logger.LogWarning(msg);
                        }
                        ret.ReturnObject = false;
                    }
                    else if ((model.IncludeApiLogs ? fileListAPI.ReturnObject.Count : 0) + (model.IncludeManagerLogs ? fileListUX.ReturnObject.Count : 0) == 0)
                    {
                        ret.MessageList.Add("No log files matching the filter criteria found");
                        ret.ReturnObject = false;
                    }
                }

                // Success mirrors the validation result only when no exception was thrown.
                ret.Success = ret.ReturnObject;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to validate filter.");
                ret.MessageList.Add(ex.GetBaseException().Message);
            }
    
            return ret;
        }

        /// <summary>
        /// Returns the zipped bytes of every log file that matches the filter, in an archive built
        /// in memory; on failure the exception is logged and no message is added.
        /// </summary>
        internal Result<byte[]> ZipLogFiles(LogFilterModel model, Utils.LogFileSettings settings)
        {
            var ret = new Result<byte[]>();
            try
            {
                var fileListAPI = new List<string>();
                var fileListUX = new List<string>();
                if (model.IncludeApiLogs)
                {
                    fileListAPI = ZipUtils.GetFilenames(model, settings, LogFileType.SCCApiLog).ReturnObject;
                }

                if (model.IncludeManagerLogs)
                {
                    fileListUX = ZipUtils.GetFilenames(model, settings, LogFileType.SCCManagerLog).ReturnObject;
                }

                // Union removes duplicate paths, so a file returned for both types is added to the
                // archive once.
                var fileList = fileListAPI.Union(fileListUX).ToList();

                // Zip up the log files into a byte array
                using (var zipFile = new MemoryStream())
                {
                    // The last argument keeps the MemoryStream open after the archive is disposed;
                    // disposing the archive first is what writes the zip's central directory, so
                    // the bytes are read only after this block ends.
                    using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Create, true))
                    {
                        foreach (var file in fileList)
                        {
                            // Entries are named by file name alone, dropping the folder path.
                            archive.CreateEntryFromFile(file, Path.GetFileName(file));
                        }
                    }

                    // Rewinds the stream, which the archive left at the end, before copying its
                    // whole length into the result array.
                    zipFile.Position = 0;
                    ret.ReturnObject = new byte[zipFile.Length];
                    zipFile.Read(ret.ReturnObject, 0, (int)zipFile.Length);
                    ret.Success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to zip log files.");
            }

            return ret;
        }

        /// <summary>
        /// Applies the strength rule only when the region and codec have strong security on;
        /// otherwise any password passes.
        /// </summary>
        private bool CheckPassword(Guid regionId, int codecId, string password)
        {
            if (IsStrongSecurity(regionId, codecId))
            {
                var ps = new PasswordStore();
                return ps.CheckPasswordStrength(password);
            }
            return true;
        }

        private bool IsStrongSecurity(Guid regionId, int codecId)
        {
            // Looks for a live "StrongSecurityMode" codec setting for this region and codec whose
            // setting is also not deleted.
            var strongSecurityMode = db.CodecData
                .FirstOrDefault(e => !e.Deleted
                    && !e.CodecSetting.Deleted
                    && e.RegionId == regionId
                    && e.CodecSetting.CodecId == codecId
                    && e.CodecSetting.Name == "StrongSecurityMode");
            // The comparison ignores case, so "true" and "True" both count; a missing row gives
            // false.
            return strongSecurityMode?.Value.ToUpper() == "TRUE";
        }
    
        /// <summary>
        /// Returns one label for each weak password: the setting description for plain password
        /// settings, then a prefixed username for each weak user entry.
        /// </summary>
        private List<string> CheckPasswords(Guid regionId, int codecId)
        {
            List<string> results = new List<string>();
            var ps = new PasswordStore();
            var passwords = db.CodecData.Include(e => e.CodecSetting)
                                        .Where(e => !e.Deleted && !e.CodecSetting.Deleted
                                                                && e.CodecSetting.IsCodecUser
                                                                && e.CodecSetting.IsPassword
                                                                && e.RegionId == regionId && e.CodecSetting.CodecId == codecId).ToList();
            foreach (CodecData codecData in passwords)
            {
                string password = Common.Crypto.Decrypt(codecData.Value);
                if (!ps.CheckPasswordStrength(password))
                {
                    results.Add(codecData.CodecSetting.Description);
                }
            }
            // Region-level user lists take precedence: SCC user lists are checked only when the
            // region has no non-empty "Users" codec value.
            var codecUsers = db.CodecData.FirstOrDefault(e => !e.Deleted
                                                               && e.RegionId == regionId
                                                               && !e.CodecSetting.Deleted
                                                               && !e.CodecSetting.IsPassword
                                                               && e.CodecSetting.CodecId == codecId
                                                               && e.CodecSetting.ValueType == "Users"
                                                               && e.Value != "");
            if (codecUsers != null)
            {
                var check = CheckPasswords(codecUsers.Value, ps);
                foreach (var user in check)
                {
                    results.Add("Region CODEC username: " + user);
                }
            }
            else
            {
                // Falls back to the current "Users" settings of every SCC in the region running
                // this codec, and labels each weak user with its SCC name.
                var sccUsers = db.SccData.Include(e => e.Scc)
                                        .Where(e => !e.Deleted && !e.Setting.Deleted
                                                                && e.Status == (short)SccSettingStatus.Current
                                                                && e.Scc.RegionId == regionId 
                                                                && e.Scc.CodecId == codecId
                                                                && e.Setting.Name == "Users").ToList();
                foreach (SccData sccData in sccUsers)
                {
                    var check = CheckPasswords(sccData.Value, ps);
                    foreach (var user in check)
                    {
                        results.Add("SCC: " + sccData.Scc.Name + " CODEC username: " + user);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Expects a JSON array of objects with Password and Username; entries without a password
        /// are skipped, and stored passwords are decrypted first unless encrypted is false.
        /// </summary>
        private List<string> CheckPasswords(string codecUsers, PasswordStore store, bool encrypted = true)
        {
            var result = new List<string>();
            if (!String.IsNullOrEmpty(codecUsers))
            {
                JArray ar = JArray.Parse(codecUsers);
                foreach (JObject o in ar)
                {
                    string? passwd = o["Password"]?.ToString();
                    if (!String.IsNullOrEmpty(passwd))
                    {
                        var codecPass = encrypted ? Common.Crypto.Decrypt(passwd) : passwd;
                        if (!store.CheckPasswordStrength(codecPass))
                        {
                            result.Add(o["Username"].ToString());
                        }
                    }
                }
            }
            return result;
        }
    
        /// <summary>
        /// A null or empty value yields an empty array instead of a parse exception; any other text
        /// must be a valid JSON array.
        /// </summary>
        private JArray SafeParse(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                return JArray.Parse(value);
            }
            return new JArray();
        }

        /// <summary>
        /// Returns the default KeyCodeModel when the license is missing, does not match or cannot
        /// be checked, so callers see no licensed counts in those cases.
        /// </summary>
        private KeyCodeModel GetKeyCode()
        {
            KeyCodeModel codeModel = new KeyCodeModel();

            try
            {
                var key = db.Setting.FirstOrDefault(e => e.Key == "FmsLicenseKey");
                var keyCode = db.Setting.FirstOrDefault(e => e.Key == "FmsKeyCode");
                if (key == null || keyCode == null)
                {
                    _logger.LogInformation("FMS is not licensed.");
                }
                else
                {
                    // The last 7 characters of the stored key are taken as the company id in hex;
                    // the whole key must then equal the one GenerateKey rebuilds from the key
                    // code.
                    string sha = GenerateKey(keyCode.Value, key.Value.Substring(key.Value.Length - 7));
                    if (sha != key.Value)
                    {
                        _logger.LogWarning("Invalid license key!");
                    }
                    else
                    {
                        // Check that we're running with a valid key
                        codeModel = KeyCodeModel.FromJson(keyCode.Value);
                        // Only version 1 is accepted; any other version keeps the parsed model but
                        // sets Error and zeroes every device count.
                        if (codeModel.Version != 1)
                        {
                            codeModel.Error = "Invalid license key version";
                            codeModel.NumScc5Nets = 0;
                            codeModel.NumSccs = 0;
                            codeModel.NumMercurySigns = 0;
                            codeModel.NumCsis = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load license key.");
            }
            return codeModel;
        }

        /// <summary>
        /// Reads the MAC environment variable as ASCII bytes and throws when it is unset or empty,
        /// which GetKeyCode logs as a failed license load.
        /// </summary>
        private byte[] GetMacAddress()
        {
            var mac = Environment.GetEnvironmentVariable("MAC");
            if (String.IsNullOrEmpty(mac))
            {
                throw new Exception("Can't determine MAC Address!");
            }
            return Encoding.ASCII.GetBytes(mac);
        }
    
        /// <summary>
        /// Rebuilds a license key from the key code and a 7-digit hex company id, adding the MAC
        /// bytes to the hashed data only when not running on Windows.
        /// </summary>
        private string GenerateKey(string keyCode, string hexCompanyId)
        {
            // The company id is hashed as its decimal form, so "00001A2" becomes "418".
            string companyId = int.Parse(hexCompanyId, System.Globalization.NumberStyles.HexNumber).ToString();

            // FMS inforced key
            var hexFmsEnforcedKey = BitConverter.ToString(fmsSecretKeyBytes).Replace("-", "").ToLower();

            var macAddress = new List<byte>(Encoding.ASCII.GetBytes(keyCode));
            if (!Common.Crypto.Windows)
            {
                macAddress.AddRange(GetMacAddress());
            }
            var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.ASCII.GetBytes(hexFmsEnforcedKey));
            // The HMAC-SHA256 result, written as lowercase hex, becomes the key of the HMAC-MD5
            // over the decimal company id.
            var key = hmac.ComputeHash(macAddress.ToArray());

            var hexkey = BitConverter.ToString(key).Replace("-", "").ToLower();
            var hash = new System.Security.Cryptography.HMACMD5(Encoding.ASCII.GetBytes(hexkey));
            var final = hash.ComputeHash(Encoding.ASCII.GetBytes(companyId));

            var hexFinal = BitConverter.ToString(final).Replace("-", "").ToLower();
            // 1 + 32 hex digits of the MD5 result + 7 digits of the company id gives 40
            // characters, ending in the same company id that GetKeyCode cut from the stored key.
            var hexFinalWithCid = "3" + hexFinal + hexCompanyId;

            var fmsEnforcedKeySha = String.Empty;
            // Splits the 40 characters into 5 groups of 8 joined by dashes, for 44 characters in
            // all.
            for (int i = 0; i < hexFinalWithCid.Length / 8; ++i)
            {
                if (i != 0)
                {
                    fmsEnforcedKeySha += "-";
                }
                fmsEnforcedKeySha += hexFinalWithCid.Substring(i * 8, 8);
            }
            return fmsEnforcedKeySha;
        }

    }
}
