/*
 * Records administrative and login actions as rows in the AuditLog table and echoes each one to
 * the logger. Every public Log method follows the same path: it builds a message from the success
 * flag and the returned object, looks up the action id by its name in the Action table, fills an
 * AuditLog with time, IP, user, status, details and old/new values, adds it, saves, and then calls
 * Syslog. All methods share the context and logger given to the constructor. Any exception inside
 * a method is caught and logged, so callers never see an audit failure, and because saving comes
 * before Syslog, a failed save leaves only the failure entry in the logger.
 */
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Talrato.Fms.AuditLogManager.Business
{
    public partial class AuditManager
    {
        /// <summary>
        /// Context used both to look up Action rows by name and to insert the new AuditLog row;
        /// each Log method ends with its own SaveChanges call.
        /// </summary>
        private readonly SccContext db;

        /// <summary>
        /// Assigned only in the constructors; used by Syslog and by every catch block.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Takes a non-generic logger. A call with just a context and an
        /// ILogger&lt;AuditManager&gt; binds to the other constructor instead, because that
        /// overload matches the argument type exactly and needs no default argument.
        /// </summary>
        public AuditManager(SccContext context, ILogger logger, bool notDi = true)
        {
            _logger = logger;
            db = context;
        }

        /// <summary>
        /// Overload for dependency injection, which supplies a logger typed to this class.
        /// </summary>
        public AuditManager(SccContext context, ILogger<AuditManager> logger)
        {
            db = context;
            _logger = logger;
        }

        /// <summary>
        /// Mirrors a saved audit row to the logger, choosing the level from the row's status. It is
        /// called only after SaveChanges has succeeded.
        /// </summary>
        private void Syslog(AuditLog auditLog)
        {
            // Success goes to Information; every other status, which in this class is only Error,
            // goes to Error level with the same message text.
            if (auditLog.Status == (int)Enums.AuditLogStatus.Success)
                _logger.LogInformation(auditLog.Message);
            else
                _logger.LogError(auditLog.Message);
        }

        /// <summary>
        /// Writes a row for a credential login under the "Login" action. For example, success false
        /// and userName "admin1" give the message "admin1 could not login  as sysop" with Error
        /// status. It differs from LogWindowsLogin only in the message text.
        /// </summary>
        public void LogLoginWithCredentials(bool success, string userName, string userFullName, int userId,
            string details, string ip)
        {
            try
            {
                var auditLog = new AuditLog();
                // FirstOrDefault returns null when no action is named "Login", so reading Id then
                // throws a NullReferenceException. The catch below handles it, and no row is
                // written. The same applies to every action lookup in this class, so each action
                // name must exist in the Action table.
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("Login")).Id;
                // Local time with its offset, so rows written from servers in different time zones
                // can still be ordered correctly.
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = details;
                auditLog.IpAddress = ip;
                auditLog.Message = success ? userName + " logged in successfully as sysop" : userName + " could not login  as sysop";
                // The boolean maps to one of two enum values stored as int; Syslog reads this same
                // field to pick the log level.
                auditLog.Status = success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = userFullName;
                auditLog.UserId = userId;
                auditLog.UserName = userName;
                // Every method in this class records the actor as the User type.
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                db.AuditLog.Add(auditLog);
                // Persisting first means Syslog runs only for rows that were actually stored; if
                // the save throws, control jumps to the catch.
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                // GetBaseException unwraps to the innermost exception, such as a database error
                // wrapped by an update exception, so the root cause is what gets logged.
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same as LogLoginWithCredentials, under the same "Login" action, but without the "as
        /// sysop" suffix; for example, success true and "admin1" give "admin1 logged in
        /// successfully".
        /// </summary>
        public void LogWindowsLogin(bool success, string userName, string userFullName, int userId,
            string details, string ip)
        {
            try
            {
                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("Login")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = details;
                auditLog.IpAddress = ip;
                auditLog.Message = success ? userName + " logged in successfully" : userName + " could not login";
                auditLog.Status = success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = userFullName;
                auditLog.UserId = userId;
                auditLog.UserName = userName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }


        /// <summary>
        /// Audits a region creation. On success the message names the region, for example Name
        /// "North" and Description "Main site" give "admin1 added a new region North[Main site]".
        /// The failure message does not touch ReturnObject, so a failed result may carry none.
        /// </summary>
        public void LogRegionAdd(AdminUser loggedInUser, Result<RegionModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} added a new region {result.ReturnObject.Name}[{result.ReturnObject.Description}]";
                }
                else
                {
                    message = loggedInUser.UserName + " could not add region";
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AddRegion")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                // Only the first message of the result is kept as details; an empty list stores an
                // empty string.
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                // The full-name column receives the user name, because the AdminUser values used
                // here supply only UserName and Id.
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // A new region has no previous state, so only NewValue holds the JSON of the
                // created model, and only when the add succeeded.
                auditLog.NewValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                auditLog.OldValue = "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a region edit. The failure message reads result.ReturnObject.Name, so callers
        /// must pass the region object even when the update failed; a null object throws inside the
        /// try, and no row is written.
        /// </summary>
        public void LogRegionUpdate(AdminUser loggedInUser, RegionModel regionBeforeChange, Result<RegionModel> result,
            string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} updated region {result.ReturnObject.Name}[{result.ReturnObject.Description}]";
                }
                else
                {
                    // Unlike LogRegionAdd, this failure branch names the region, which is why
                    // ReturnObject is required here.
                    message = loggedInUser.UserName + " could not update region " + result.ReturnObject.Name;
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateRegion")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                // The state before the change is serialized on both success and failure; a null
                // regionBeforeChange is written by Json.NET as the text "null".
                auditLog.OldValue = JsonConvert.SerializeObject(regionBeforeChange);
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a region removal, mirroring LogRegionAdd: the deleted region's JSON goes into
        /// OldValue and NewValue stays empty. A failed result must still carry ReturnObject,
        /// because the failure message reads its Name.
        /// </summary>
        public void LogRegionDelete(AdminUser loggedInUser, Result<RegionModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} deleted region {result.ReturnObject.Name}[{result.ReturnObject.Description}]";
                }
                else
                {
                    message = loggedInUser.UserName + " could not delete region " + result.ReturnObject.Name;
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteRegion")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = "";
                // The old value is recorded only when the delete succeeded; on failure both value
                // columns are empty.
                auditLog.OldValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a change to a region's password setting. The message has three cases: success
        /// names the setting and region; failure with a returned object names them too; failure
        /// without one uses a generic text. On success ReturnObject is read without a null check.
        /// </summary>
        public void LogPasswordUpdate(AdminUser loggedInUser, Result<CodecSettingModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} successfully changed {result.ReturnObject.Description} for region [{result.ReturnObject.RegionName}] ";
                }
                else if (result.ReturnObject != null)
                {
                    message =
                        $"{loggedInUser.UserName} could not change {result.ReturnObject.Description} for region [{result.ReturnObject.RegionName}] ";
                }
                else
                    message = loggedInUser.UserName + " could not change a region password";

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("ChangeRegionPassword")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // Both value columns are always empty, so the password values themselves never
                // reach the audit table or the logger.
                auditLog.NewValue = "";
                auditLog.OldValue = "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits clearing a region's password setting. Unlike LogPasswordUpdate, the failure
        /// branch also reads ReturnObject.Description and RegionName, so callers must always supply
        /// the object. Old and new values are always left empty.
        /// </summary>
        public void LogPasswordClear(AdminUser loggedInUser, Result<CodecSettingModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} successfully cleared {result.ReturnObject.Description} for region [{result.ReturnObject.RegionName}] ";
                }
                else
                {
                    message =
                        $"{loggedInUser.UserName} could not clear {result.ReturnObject.Description} for region [{result.ReturnObject.RegionName}] ";
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("ClearRegionPassword")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = "";
                auditLog.OldValue = "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a change to a region setting value. The message follows the same three cases as
        /// LogPasswordUpdate. The caller passes the previous value as a plain string, and the new
        /// value is taken from result.ReturnObject.Value without JSON serialization.
        /// </summary>
        public void LogRegionDataUpdate(AdminUser loggedInUser, Result<CodecDataModel> result, string oldValue,
            string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message =
                        $"{loggedInUser.UserName} successfully changed {result.ReturnObject.CodecSettingDescription} for region [{result.ReturnObject.RegionName}] ";
                }
                else if (result.ReturnObject != null)
                {
                    message =
                        $"{loggedInUser.UserName} could not change {result.ReturnObject.CodecSettingDescription} for region [{result.ReturnObject.RegionName}] ";
                }
                else
                    message = loggedInUser.UserName + " could not change a region setting";

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("ChangeRegionSetting")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // Values are stored only for settings not flagged IsPassword. For example, a
                // non-password setting changed from "10" to "20" stores OldValue "10" and NewValue
                // "20", even when the result failed but still carried the object. A password
                // setting, or a missing object, stores two empty strings.
                if (result.ReturnObject != null && !result.ReturnObject.IsPassword)
                {
                    auditLog.NewValue = result.ReturnObject.Value;
                    auditLog.OldValue = oldValue;
                }
                else
                {
                    auditLog.NewValue = "";
                    auditLog.OldValue = "";
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a firmware upload, labeling the firmware by its Display text. The failure message
        /// does not use ReturnObject, and NewValue holds the firmware JSON only on success.
        /// </summary>
        public void LogFirmwareUpload(AdminUser loggedInUser, Result<FirmwareModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} added a new firmware {result.ReturnObject.Display}";
                }
                else
                {
                    message = loggedInUser.UserName + " could not add firmware";
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AddFirmware")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                auditLog.OldValue = "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a firmware removal; the failure message reads ReturnObject.Display, so a failed
        /// result must still carry the firmware object.
        /// </summary>
        public void LogFirmwareDelete(AdminUser loggedInUser, Result<FirmwareModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} deleted firmware {result.ReturnObject.Display}";
                }
                else
                {
                    message = loggedInUser.UserName + " could not delete firmware " + result.ReturnObject.Display;
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteFirmware")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = "";
                // As with region deletion, the removed item goes into OldValue and only when the
                // delete succeeded.
                auditLog.OldValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits a change of the suite admin password. Only Success and MessageList of the
        /// Result&lt;bool&gt; are read, never its returned value, and both value columns are always
        /// empty.
        /// </summary>
        public void LogAdminPassword(AdminUser loggedInUser, Result<bool> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} changed Talrato Management Suite admin password";
                }
                else
                {
                    message = loggedInUser.UserName + " could not change Talrato Management Suite admin password";
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AdminPasswordChange")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = "";
                auditLog.OldValue = "";
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits an update of admin groups and users. The settings before the change always go
        /// into OldValue; the returned settings go into NewValue only on success, so a failed row
        /// shows the old state with an empty new one.
        /// </summary>
        public void LogAdminGroupUpdate(AdminUser loggedInUser, SettingModel currentSettings,
            Result<SettingModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} updated Talrato Management Suite groups and users";
                }
                else
                {
                    message = loggedInUser.UserName +
                              " could not update Talrato Management Suite user groups and users";
                }

                var auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AdminGroupUpdate")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                auditLog.OldValue = JsonConvert.SerializeObject(currentSettings);
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Audits suite settings updates. It follows the same old/new pattern as
        /// LogAdminGroupUpdate, but it serializes both lists with SccManagerSettings.ToJson rather
        /// than JsonConvert.
        /// </summary>
        public void LogSccManagerSettingUpdate(AdminUser loggedInUser, List<SccManagerSetting> currentSettings,
            Result<List<SccManagerSetting>> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} updated Talrato Management Suite settings";
                }
                else
                {
                    message = loggedInUser.UserName + " could not update Talrato Management Suite settings";
                }

                var auditLog = new AuditLog();
                // The action name here is spelled "SCCManagerSettingsUpdate", and the Action table
                // must contain that exact text for the lookup to succeed.
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SCCManagerSettingsUpdate")).Id;
                auditLog.ActionTime = System.DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.NewValue = result.Success ? SccManagerSettings.ToJson(result.ReturnObject) : "";
                auditLog.OldValue = SccManagerSettings.ToJson(currentSettings);
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        
        /// <summary>
        /// Audits a license key update. The row is built with an object initializer, and the lookup
        /// uses First, which throws InvalidOperationException rather than returning null when
        /// "LicenseUpdate" is absent; the catch handles either case the same way.
        /// </summary>
        public void LogLicenseUpdate(AdminUser loggedInUser, KeyCodeModel previousKeyCode, Result<KeyCodeModel> result, string ipAddress)
        {
            try
            {
                string message;
                if (result.Success) 
                    message = $"{loggedInUser.UserName} updated the Talrato Management Suite license.";
                else 
                    message = $"{loggedInUser.UserName} could not update the Talrato Management Suite license.";
                
                var auditLog = new AuditLog()
                {
                    ActionId = db.Action.First(e => e.Name.Equals("LicenseUpdate")).Id,
                    ActionTime = System.DateTimeOffset.Now,
                    Deleted = false,
                    Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                    UserFullName = loggedInUser.UserName,
                    UserId = loggedInUser.Id,
                    UserName = loggedInUser.UserName,
                    UserTypeId = (int)Enums.AuditUserType.User,
                };

                // Values are set only on success, using KeyCodeModel.ToJson for both. On failure
                // NewValue and OldValue keep whatever AuditLog gives them by default, rather than
                // the empty strings the other methods write.
                if (result.Success) 
                {
                    auditLog.NewValue = result.ReturnObject.ToJson();
                    auditLog.OldValue = previousKeyCode.ToJson();
                }

                // Adds through the context itself instead of the AuditLog set; the entity's type
                // determines where the row goes.
                db.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch(System.Exception e)
            {
                // Same handling as every other method: the root exception is logged and the caller
                // continues without an audit row.
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
    }
}
