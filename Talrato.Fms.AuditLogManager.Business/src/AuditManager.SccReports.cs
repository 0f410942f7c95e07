/*
 * Writes audit records for actions an SCC takes on its own data (setting values, first-time
 * values, removed settings, alerts, state, log file and free-text audits) and for an admin user's
 * update of an SCC. Each method picks a message from the Result's Success flag and looks up
 * ActionId by a fixed action name. It then fills an AuditLog, adds it to the shared db context,
 * passes it to Syslog and calls db.SaveChanges. The three setting methods write one row per
 * setting name on success and attach JSON snapshots of stored SccData versions. LogSccAudit is the
 * only method that lets exceptions reach its caller; the rest log them through _logger and return.
 */
using System;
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
        /// Records an SCC changing setting values, with the newest stored version as NewValue and
        /// the one before it as OldValue. It should run after the new SccData rows exist, because
        /// it reads them back from the database rather than from result.
        /// </summary>
        public void LogSccSetData(Scc loggedInScc, Result<List<string>> result, string ipAddress)
        {
            // One try covers every row, so an exception for any setting skips SaveChanges and none
            // of this call's added rows are saved.
            try
            {
                // Reassigned for each setting on success, or once on failure; the initial empty
                // value is never written.
                string message = "";
                 // On success result.ReturnObject holds the names of the settings that were set,
                 // and each name gets its own audit row.
                 if (result.Success == true)
                {
                    foreach (string setting in result.ReturnObject)
                    {
                        // The setting is matched by its Name to get the Id that SccData rows refer
                        // to.
                        var settingIdDb = db.SccSetting.FirstOrDefault(e => e.Name.Equals(setting));
                        // Sorting by VersionNumber descending and taking two puts the newest
                        // version at index 0 and the previous one at index 1. For stored versions
                        // 3, 5 and 7 the array is [7, 5], so 7 becomes NewValue and 5 OldValue. A
                        // setting with one version gives a single element and no OldValue.
                        var sccSettingData = db.SccData.Where(e => e.SccId == loggedInScc.Id && e.SettingId == settingIdDb.Id).OrderByDescending(e => e.VersionNumber).Take(2).ToArray();
                        // Each row carries its own setting name in the message, while Details
                        // repeats the first entry of result.MessageList on every row.
                        message = loggedInScc.Label + " successfully set data for the setting [" + setting + "].";
                        // Inside the success branch the Status ternary always yields Success. If
                        // no Action row is named "SccSetData", FirstOrDefault returns null,
                        // reading Id throws, and the catch logs it.
                        var auditLog = new AuditLog()
                        {
                            ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccSetData")).Id,
                            ActionTime = DateTimeOffset.Now,
                            Deleted = false,
                            Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                            IpAddress = ipAddress,
                            Message = message,
                            Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                            SccId = loggedInScc.Id,
                            UserTypeId = (int)Enums.AuditUserType.Scc
                        };
                        // With no stored version for this setting, NewValue stays null.
                        if (sccSettingData != null && sccSettingData.Length > 0 && sccSettingData[0] != null)
                        {
                            // Whatever name and description the model gets from its constructor
                            // are replaced from the SccSetting row found by the model's SettingId.
                            // CodecName is read from the Codec row matching CodecId.
                            var newValue = new SccDataModel(setting, sccSettingData[0], true);
                            var settingFromDb = db.SccSetting.FirstOrDefault(e => e.Id == newValue.SettingId);
                            newValue.SettingName = settingFromDb.Name;
                            newValue.SettingDescription = settingFromDb.Description;
                            newValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == newValue.CodecId).Type;
                            // The snapshot is stored as JSON text so later readers get setting
                            // name, description and codec name without further joins.
                            auditLog.NewValue = JsonConvert.SerializeObject(newValue);
                        }
                        else
                        {
                            auditLog.NewValue = null;
                        }
                        // A second element exists only when the setting had at least two stored
                        // versions.
                        if (sccSettingData != null && sccSettingData.Length > 1 && sccSettingData[1] != null)
                        {
                            var oldValue = new SccDataModel(setting, sccSettingData[1], true);
                            var settingFromDb = db.SccSetting.FirstOrDefault(e => e.Id == oldValue.SettingId);
                            oldValue.SettingName = settingFromDb.Name;
                            oldValue.SettingDescription = settingFromDb.Description;
                            oldValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == oldValue.CodecId).Type;
                            auditLog.OldValue = JsonConvert.SerializeObject(oldValue);
                        }
                        else
                        {
                            auditLog.OldValue = null;
                        }
                        // Rows are only added to the context here; nothing is written until
                        // SaveChanges after the loop.
                        db.AuditLog.Add(auditLog);
                        // Syslog runs before SaveChanges, so a syslog entry can exist for a row
                        // whose save later fails.
                        Syslog(auditLog);
                    }
                }
                else
                {
                    // A failed call writes one row with no per-setting details, since ReturnObject
                    // is not read on this path.
                    message = loggedInScc.Label + " could not set data.";
                    var auditLog = new AuditLog()
                    {
                        ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccSetData")).Id,
                        ActionTime = DateTimeOffset.Now,
                        Deleted = false,
                        Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                        IpAddress = ipAddress,
                        Message = message,
                        Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                        SccId = loggedInScc.Id,
                        UserTypeId = (int)Enums.AuditUserType.Scc,
                        NewValue = null,
                        OldValue = null
                    };
                    db.AuditLog.Add(auditLog);
                    Syslog(auditLog);
                }
                // A single save commits every row added above in one call.
                db.SaveChanges();
            }
            catch (Exception e) 
            {
                // GetBaseException passes the innermost exception to the logger, for example the
                // database error behind a wrapping update exception.
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same flow as LogSccSetData, but it records the first time values are set, under the
        /// "SccInitData" action and with its own messages. On a first set usually only one version
        /// exists, so OldValue is normally null.
        /// </summary>
        public void LogSccNewData(Scc loggedInScc, Result<List<string>> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success == true)
                {
                    foreach (string setting in result.ReturnObject)
                    {
                        var settingIdDb = db.SccSetting.FirstOrDefault(e => e.Name.Equals(setting));
                        // The newest version (index 0) becomes NewValue and an older one, if any,
                        // OldValue.
                        var sccSettingData = db.SccData.Where(e => e.SccId == loggedInScc.Id && e.SettingId == settingIdDb.Id).OrderByDescending(e => e.VersionNumber).Take(2).ToArray();
                        message = loggedInScc.Label + " successfully set data for the first time for the setting [" + setting + "].";
                        // Status is always Success here because this code runs only inside the
                        // success branch.
                        var auditLog = new AuditLog()
                        {
                            ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccInitData")).Id,
                            ActionTime = DateTimeOffset.Now,
                            Deleted = false,
                            Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                            IpAddress = ipAddress,
                            Message = message,
                            Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                            SccId = loggedInScc.Id,
                            UserTypeId = (int)Enums.AuditUserType.Scc
                        };
                        // No stored SccData for the setting leaves NewValue null instead of
                        // failing the row.
                        if (sccSettingData != null && sccSettingData.Length > 0 && sccSettingData[0] != null)
                        {
                            var newValue = new SccDataModel(setting, sccSettingData[0], true);
                            var settingFromDb = db.SccSetting.FirstOrDefault(e => e.Id == newValue.SettingId);
                            newValue.SettingName = settingFromDb.Name;
                            newValue.SettingDescription = settingFromDb.Description;
                            newValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == newValue.CodecId).Type;
                            auditLog.NewValue = JsonConvert.SerializeObject(newValue);
                        }
                        else 
                        {
                            auditLog.NewValue = null;
                        }
                        if (sccSettingData != null && sccSettingData.Length > 1 && sccSettingData[1] != null)
                        {
                            // Setting name, description and codec name are filled from the
                            // database the same way as for NewValue.
                            var oldValue = new SccDataModel(setting, sccSettingData[1], true);
                            var settingFromDb = db.SccSetting.FirstOrDefault(e => e.Id == oldValue.SettingId);
                            oldValue.SettingName = settingFromDb.Name;
                            oldValue.SettingDescription = settingFromDb.Description;
                            oldValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == oldValue.CodecId).Type;
                            auditLog.OldValue = JsonConvert.SerializeObject(oldValue);
                        }
                        else
                        {
                            auditLog.OldValue = null;
                        }
                        // Syslog runs per row before the single SaveChanges below.
                        db.AuditLog.Add(auditLog);
                        Syslog(auditLog);
                    }
                }
                else
                {
                    // On failure one row is written for the whole call, with both value snapshots
                    // null.
                    message = loggedInScc.Label + " could not set data for the first time.";
                    var auditLog = new AuditLog()
                    {
                        ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccInitData")).Id,
                        ActionTime = DateTimeOffset.Now,
                        Deleted = false,
                        Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                        IpAddress = ipAddress,
                        Message = message,
                        Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                        SccId = loggedInScc.Id,
                        UserTypeId = (int)Enums.AuditUserType.Scc,
                        NewValue = null,
                        OldValue = null
                    };
                    db.AuditLog.Add(auditLog);
                    Syslog(auditLog);
                }
                // If any lookup above throws, this save is skipped and the catch only logs.
                db.SaveChanges();
            }
            catch (Exception e) 
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records an SCC removing settings: NewValue is always null and OldValue holds the newest
        /// stored version of each removed setting. Status is set directly from the branch rather
        /// than from the Success flag.
        /// </summary>
        public void LogSccDeletedData(Scc loggedInScc, Result<List<string>> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success == true)
                {
                    // One audit row per removed setting name in ReturnObject.
                    foreach (string setting in result.ReturnObject)
                    {
                        // First, unlike FirstOrDefault in the other methods, throws when no
                        // setting has this name. The catch then logs it, and rows added for
                        // earlier settings are not saved.
                        var settingIdDb = db.SccSetting.First(e => e.Name.Equals(setting));
                        // Only the newest version is taken, since a removal has no new value to
                        // record.
                        var sccSettingData = db.SccData.Where(e => e.SccId == loggedInScc.Id && e.SettingId == settingIdDb.Id).OrderByDescending(e => e.VersionNumber).Take(1).ToArray();
                        message = loggedInScc.Label + " successfully removed the setting [" + setting + "].";
                        var auditLog = new AuditLog()
                        {
                            ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccDelData")).Id,
                            ActionTime = DateTimeOffset.Now,
                            Deleted = false,
                            Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                            IpAddress = ipAddress,
                            Message = message,
                            Status = (int)Enums.AuditLogStatus.Success,
                            SccId = loggedInScc.Id,
                            UserTypeId = (int)Enums.AuditUserType.Scc,
                            NewValue = null
                        };
                        // When nothing is stored for the setting, OldValue is left null.
                        if (sccSettingData != null && sccSettingData.Length > 0 && sccSettingData[0] != null)
                        {
                            // The newest stored version is serialized as the value that was
                            // removed, with names filled from SccSetting and Codec.
                            var oldValue = new SccDataModel(setting, sccSettingData[0], true);
                            var settingFromDb = db.SccSetting.FirstOrDefault(e => e.Id == oldValue.SettingId);
                            oldValue.SettingName = settingFromDb.Name;
                            oldValue.SettingDescription = settingFromDb.Description;
                            oldValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == oldValue.CodecId).Type;
                            auditLog.OldValue = JsonConvert.SerializeObject(oldValue);
                        }
                        else 
                        {
                            auditLog.OldValue = null;
                        }
                        db.AuditLog.Add(auditLog);
                        // Syslog is sent before the save, as in the other setting methods.
                        Syslog(auditLog);
                    }
                }
                else
                {
                    // The failure message names no setting because ReturnObject is not read on
                    // this path.
                    message = loggedInScc.Label + " could not remove a setting.";
                    var auditLog = new AuditLog()
                    {
                        ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccDelData")).Id,
                        ActionTime = DateTimeOffset.Now,
                        Deleted = false,
                        Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                        IpAddress = ipAddress,
                        Message = message,
                        Status = (int)Enums.AuditLogStatus.Error,
                        SccId = loggedInScc.Id,
                        UserTypeId = (int)Enums.AuditUserType.Scc,
                        NewValue = null,
                        OldValue = null
                    };
                    db.AuditLog.Add(auditLog);
                    Syslog(auditLog);
                }
                // Commits all removal rows in one call.
                db.SaveChanges();
            }
            catch (Exception e) 
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Writes a single audit row for an alert upload, listing the uploaded alerts in the
        /// message instead of storing value snapshots.
        /// </summary>
        public void LogSccAlerts(Scc loggedInScc, Result<List<SccAlertModel>> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success == true)
                {
                    // Builds a comma-separated list of each alert's Alert text. Alerts "A" and "B"
                    // give "A,B", and a null or empty ReturnObject gives "[]" in the message. A
                    // separator is added only once the text is non-empty, so an empty first alert
                    // adds nothing and the next one gets no leading comma.
                    string alertsText = "";
                    if (result.ReturnObject != null && result.ReturnObject.Count > 0)
                    {
                        foreach (SccAlertModel sccAlert in result.ReturnObject)
                        {
                            if (!string.IsNullOrEmpty(alertsText))
                            {
                                alertsText += ",";
                            }
                            alertsText += sccAlert.Alert;
                        }
                    }
                    message = loggedInScc.Label + " successfully uploaded alerts [" + alertsText + "].";
                }
                else
                {
                    message = loggedInScc.Label + " could not upload alerts.";
                }

                // One row per call no matter how many alerts there were, with both value fields
                // null.
                var auditLog = new AuditLog()
                {
                    ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccAlerts")).Id,
                    ActionTime = DateTimeOffset.Now,
                    Deleted = false,
                    Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                    SccId = loggedInScc.Id,
                    UserTypeId = (int)Enums.AuditUserType.Scc,
                    NewValue = null,
                    OldValue = null
                };
                db.AuditLog.Add(auditLog);
                // Syslog runs before SaveChanges here as well.
                Syslog(auditLog);
                db.SaveChanges();
            }
            catch (Exception e) 
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records an SCC state change, using the SCC identified inside the result rather than the
        /// one passed in.
        /// </summary>
        public void LogSccUpdateState(Scc loggedInScc, Result<StateChange> result, string ipAddress)
        {
            try
            {
                // Fallback label used when the SCC can't be found from the result.
                string sccLabel = "An unidentified SCC";
                try
                {
                    // The parameter is replaced by the SCC whose Id matches
                    // result.ReturnObject.SccId. If no row matches, loggedInScc becomes null and
                    // reading Label throws. The empty catch keeps the fallback label, and SccId is
                    // later written as null through the ?. operator.
                    loggedInScc = db.Scc.FirstOrDefault(e => e.Id == result.ReturnObject.SccId);
                    sccLabel = loggedInScc.Label;
                }
                catch (Exception) { }
                string message = "";
                if (result.Success == true)
                {
                    message = sccLabel + " successfully updated its state.";
                }
                else
                {
                    message = sccLabel + " could not update its state.";
                }

                // On success NewValue is a JSON StateChangeModel built from result.ReturnObject;
                // on failure it is an empty string, not null.
                var auditLog = new AuditLog()
                {
                    ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccUpdateState")).Id,
                    ActionTime = DateTimeOffset.Now,
                    Deleted = false,
                    Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                    SccId = loggedInScc?.Id,
                    UserTypeId = (int)Enums.AuditUserType.Scc,
                    NewValue = (result.Success == true) ? JsonConvert.SerializeObject(new StateChangeModel(result.ReturnObject)) : "",
                    OldValue = null
                };
                db.AuditLog.Add(auditLog);
                // Unlike the methods above, the row is saved before Syslog is called, so Syslog
                // only sees rows whose save succeeded.
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception e) 
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records an SCC setting its log file; on success the LogFile object from the result is
        /// serialized whole as NewValue.
        /// </summary>
        public void LogSccSetLogFile(Scc loggedInScc, Result<LogFile> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success == true)
                {
                    message = loggedInScc.Label + " successfully set its log file.";
                }
                else
                {
                    message = loggedInScc.Label + " could not set its log file.";
                }

                // A failed call stores an empty string as NewValue and null as OldValue.
                var auditLog = new AuditLog()
                {
                    ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccSetLogFile")).Id,
                    ActionTime = DateTimeOffset.Now,
                    Deleted = false,
                    Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                    SccId = loggedInScc.Id,
                    UserTypeId = (int)Enums.AuditUserType.Scc,
                    NewValue = (result.Success == true) ? JsonConvert.SerializeObject(result.ReturnObject) : "",
                    OldValue = null
                };
                db.AuditLog.Add(auditLog);
                // Save comes before Syslog, so a failed save produces no syslog entry.
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception e) 
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a free-text audit message sent by an SCC. There is no try/catch, so a failing
        /// action lookup or SaveChanges throws to the caller, unlike every other method here.
        /// </summary>
        public void LogSccAudit(Scc loggedInScc, Result<string> result, string audit, string ipAddress)
        {
            string message;
            if (result.Success == true)
            {
                // On success the audit text follows the SCC label after a colon and two spaces,
                // and it becomes the row's Message.
                message = loggedInScc.Label + ":  " + audit;
            }
            else
            {
                message = loggedInScc.Label + " failed to upload an audit log.";
            }

            // The audit text itself is stored only in Message; Details takes the first message
            // from the result, if there is one.
            var auditLog = new AuditLog()
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccAudit")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                SccId = loggedInScc.Id,
                UserTypeId = (int)Enums.AuditUserType.Scc,
                NewValue = null,
                OldValue = null
            };
            db.AuditLog.Add(auditLog);
            // Save then Syslog; if the save throws, Syslog is never called.
            db.SaveChanges();
            Syslog(auditLog);
        }

        /// <summary>
        /// Records an admin user's update of an SCC, storing JSON snapshots from before and after
        /// the change.
        /// </summary>
        public void LogSccUpdate(AdminUser loggedInUser, SccModel sccBeforeChange, Result<SccModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success == true)
                {
                    // Success messages name the SCC by the label from the updated model.
                    message = loggedInUser.UserName + " updated SCC '" + result.ReturnObject.Label + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not update an SCC";
                }
                // The row is tied to the user who made the change, and UserFullName is filled with
                // UserName. SccId comes from the snapshot before the change, so it doesn't depend
                // on result.ReturnObject.
                var auditLog = new AuditLog()
                {
                    ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateScc")).Id,
                    ActionTime = DateTimeOffset.Now,
                    Deleted = false,
                    Details = result.MessageList.Count > 0 ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = (result.Success == true) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                    UserFullName = loggedInUser.UserName,
                    UserId = loggedInUser.Id,
                    UserName = loggedInUser.UserName,
                    UserTypeId = (int)Enums.AuditUserType.User,
                    SccId = sccBeforeChange.Id,
                    NewValue = (result.Success == true) ? JsonConvert.SerializeObject(result.ReturnObject) : "",
                    OldValue = JsonConvert.SerializeObject(sccBeforeChange)
                };
                db.AuditLog.Add(auditLog);
                // As in the later SCC methods, the row is saved before it is sent to Syslog.
                db.SaveChanges();
                Syslog(auditLog);

            }
            catch (Exception e) 
            {
                // Errors are only logged, so the caller's SCC update result is unaffected by a
                // failed audit write.
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
    }
}
