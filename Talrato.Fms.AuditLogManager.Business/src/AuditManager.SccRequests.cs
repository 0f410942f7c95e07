/*
 * Records audit entries for SCC activity: an admin user changing one SCC setting, and an SCC
 * fetching or requesting its settings, asking for its latest firmware version or downloading
 * firmware. Each method turns the outcome in a Result into a readable message and fills a new
 * AuditLog row. That row holds the action id looked up by a fixed name, the current time, a status
 * taken from Result.Success, the IP address and the actor. The row is added and saved through the
 * shared db context, then passed to Syslog. Only the setting-update and firmware-version methods
 * store JSON snapshots in NewValue/OldValue. Every method catches any exception and logs it
 * through _logger, so a failed audit never reaches the caller.
 */
using Talrato.Fms.Data.CustomModels;
using static Talrato.Fms.Data.Utils.Enums;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrato.Fms.AuditLogManager.Business
{
    public partial class AuditManager
    {
        /// <summary>
        /// The actor here is an admin user, not an SCC. loggedInUser must be non-null, since every
        /// message and user field dereferences it; a null throws inside the try and is only logged.
        /// </summary>
        public void LogSccDataUpdate(AdminUser loggedInUser, Result<SccDataModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                Scc scc = null;

                if (result.ReturnObject != null)
                {
                    // The SCC row supplies the label for the message and the SccId for the log. If
                    // no row matches, scc is null, the label interpolates as empty text and SccId
                    // is left unset.
                    scc = db.Scc.FirstOrDefault(e => e.Id == result.ReturnObject.SccId);

                    if (result.Success)
                    {
                        message = $"{loggedInUser.UserName} successfully set [{result.ReturnObject.SettingName}] of the SCC '{scc?.Label}'.";
                    }
                    else
                    {
                        message = $"{loggedInUser.UserName} could not set [{result.ReturnObject.SettingName}] of the SCC '{scc?.Label}'.";
                    }
                }
                else
                {
                    // With no ReturnObject, neither the setting nor the SCC is known, so the
                    // message is generic and scc stays null.
                    message = $"{loggedInUser.UserName}" + " could not set an SCC setting.";
                }

                // Create the auditlog
                AuditLog auditLog = new AuditLog();
                // If no Action row has this name, FirstOrDefault returns null and .Id throws; the
                // catch logs it and no audit row is saved. The other methods look up their own
                // action names the same way.
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateSccData")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                // Only the first entry of MessageList is kept as Details; an empty list gives "".
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.Message = message;
                auditLog.IpAddress = ipAddress;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                if(scc != null)
                {
                    auditLog.SccId = scc.Id;
                }
                // UserFullName is filled with the user name as well, the same value as UserName.
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)AuditUserType.User;

                // Get the two latest records
                SccData[] sccData = result.ReturnObject == null ? null : db.SccData.Where(e => e.SccId == result.ReturnObject.SccId && e.SettingId == result.ReturnObject.SettingId)
                                                    .OrderByDescending(e => e.VersionNumber).Take(2).ToArray();

                // Set the new value
                if (sccData != null && sccData.Length > 0 && sccData[0] != null)
                {
                    // The two rows were ordered by VersionNumber, newest first. The newest is
                    // taken as the value after the change and the next as the value before it. For
                    // example, with versions 5, 4 and 3 stored, Take(2) yields [5, 4]: version 5
                    // becomes NewValue and version 4 becomes OldValue.
                    SccDataModel newValue = new SccDataModel(result.ReturnObject.SettingName, sccData[0], true);
                    SccSetting settings = db.SccSetting.FirstOrDefault(e => e.Id == newValue.SettingId);
                    // The name and description from the SccSetting row, and the codec type from
                    // the Codec row, overwrite what the model was built with. A missing setting or
                    // codec row throws here and ends the audit in the catch.
                    newValue.SettingName = settings.Name;
                    newValue.SettingDescription = settings.Description;
                    newValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == newValue.CodecId).Type;
                    auditLog.NewValue = JsonConvert.SerializeObject(newValue);
                }
                else
                {
                    auditLog.NewValue = null;
                }

                // Set the old value
                if(sccData != null && sccData.Length > 1 && sccData[1] != null)
                {
                    // A second row exists only when the setting has at least two stored versions,
                    // so a setting stored for the first time gets a null OldValue.
                    SccDataModel oldValue = new SccDataModel(result.ReturnObject.SettingName, sccData[1], true);
                    SccSetting settings = db.SccSetting.FirstOrDefault(e => e.Id == oldValue.SettingId);
                    oldValue.SettingName = settings.Name;
                    oldValue.SettingDescription = settings.Description;
                    oldValue.CodecName = db.Codec.FirstOrDefault(e => e.Id == oldValue.CodecId).Type;
                    auditLog.OldValue = JsonConvert.SerializeObject(oldValue);
                }
                else
                {
                    auditLog.OldValue = null;
                }

                // The row is saved before Syslog runs, so a failed save skips Syslog as well.
                db.AuditLog.Add(auditLog);
                db.SaveChanges();

                // Log to syslog
                Syslog(auditLog);
            }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost exception, for example the database error
                // wrapped inside an Entity Framework update exception.
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Here the SCC itself is the actor. The keys of the returned dictionary are appended to
        /// the message so the log shows which settings were involved.
        /// </summary>
        public void LogSccGetData(Scc loggedInScc, Result<Dictionary<string, string>> result, string ipAddress)
        {
            try
            {
                string msg = "";
                string keys = "";

                // Set the message
                if(result != null && result.ReturnObject != null && result.ReturnObject.Keys.Count > 0)
                {
                    // For keys "A" and "B" this gives " [A, B]". With no keys the suffix stays ""
                    // and the message ends at its period.
                    keys = string.Join(", ", result.ReturnObject.Keys.ToArray());
                    keys = " [" + keys + "]";
                }

                if (result.Success)
                {
                    msg = loggedInScc.Label + " successfully updated its settings." + keys;
                }
                else
                {
                    msg = loggedInScc.Label + " could not update its settings." + keys;
                }
                
                // Create the auditlog
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccGetData")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = msg;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                // Only SccId identifies the actor. The user id and name fields are not set for
                // SCC-initiated entries.
                auditLog.SccId = loggedInScc.Id;
                auditLog.UserTypeId = (int)AuditUserType.Scc;
                // No value snapshots are stored for this action.
                auditLog.NewValue = null;
                auditLog.OldValue = null;

                db.AuditLog.Add(auditLog);
                db.SaveChanges();

                // Log to syslog
                Syslog(auditLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same pattern as LogSccGetData, but a failure message depends on whether any keys came
        /// back.
        /// </summary>
        public void LogSccRequestData(Scc loggedInScc, Result<Dictionary<string, object>> result, string ipAddress)
        {
            try
            {
                string msg = "";
                string keys = "";

                // Set the message
                if (result != null && result.ReturnObject != null && result.ReturnObject.Keys.Count > 0)
                {
                    // The suffix keeps its leading space, so a success reads, for example, "...
                    // requested the settings:  [A, B]".
                    keys = string.Join(", ", result.ReturnObject.Keys.ToArray());
                    keys = " [" + keys + "]";
                }

                if (result.Success)
                {
                    msg = loggedInScc.Label + " successfully requested the settings: " + keys;
                }
                else if(!string.IsNullOrEmpty(keys))
                {
                    // A failure that still returned keys names them.
                    msg = loggedInScc.Label + " could not request the settings: " + keys;
                }
                else
                {
                    // A failure with a null or empty dictionary gets a message without a key list.
                    msg = loggedInScc.Label + " failed to retrieve its settings.";
                }

                // Create the auditlog
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccRequestData")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = msg;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.SccId = loggedInScc.Id;
                auditLog.UserTypeId = (int)AuditUserType.Scc;
                auditLog.NewValue = null;
                auditLog.OldValue = null;

                db.AuditLog.Add(auditLog);
                db.SaveChanges();

                // Log to syslog
                Syslog(auditLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Besides the message, this stores a JSON snapshot of the assigned firmware as NewValue.
        /// </summary>
        public void LogSccGetLatestFirmwareVersion(Scc loggedInScc, Result<Dictionary<string, object>> result, string ipAddress)
        {
            try
            {
                string msg = "";

                if (result.Success)
                {
                    msg = loggedInScc.Label + " successfully got the latest firmware version.";
                }
                else
                {
                    msg = loggedInScc.Label + " could not get the latest firmware version.";
                }

                // Create the auditlog
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccGetLatestFirmwareVersion")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = msg;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.SccId = loggedInScc.Id;
                auditLog.UserTypeId = (int)AuditUserType.Scc;

                AssignedFirmwareModel newValue = new AssignedFirmwareModel();
                // ReturnObject must be non-null and contain "Assigned". Otherwise this throws and
                // the outer catch skips the whole audit entry. The dynamic cast leaves the
                // conversion to the property's type to run time.
                newValue.Assigned = (dynamic)result.ReturnObject["Assigned"];

                // Any failure reading the nested firmware value, such as a missing key, a null or
                // a shape without the indexer, yields an empty string here instead of abandoning
                // the audit entry.
                try
                {
                    dynamic assignedFirmware = result.ReturnObject["AssignedFirmware"];
                    // Builds a label from the three parts; Major 2, Minor 1 and Patch 0 give
                    // "SCC-2.1.0".
                    newValue.AssignedFirmware = "SCC-" + assignedFirmware["Major"] + "." + assignedFirmware["Minor"] + "." + assignedFirmware["Patch"];
                }
                catch(Exception)
                {
                    newValue.AssignedFirmware = "";
                }
                

                // NewValue holds the serialized AssignedFirmwareModel. No earlier state is
                // recorded, so OldValue stays null.
                auditLog.NewValue = JsonConvert.SerializeObject(newValue);
                auditLog.OldValue = null;

                db.AuditLog.Add(auditLog);
                db.SaveChanges();

                // Log to syslog
                Syslog(auditLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// The firmware name appears only in the message. The downloaded bytes in the Result are
        /// not stored, and only its Success and first message are used.
        /// </summary>
        public void LogSccDownloadFirmware(Scc loggedInScc, Result<byte[]> result, string firmware, string ipAddress)
        {
            try
            {
                string msg = "";

                if (result.Success)
                {
                    msg = loggedInScc.Label + " successfully downloaded the firmware " + firmware + ".";
                }
                else
                {
                    msg = loggedInScc.Label + " could not download the firmware " + firmware + ".";
                }

                // Create the auditlog
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("SccDownloadFirmware")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                // As in the other methods, only the first Result message becomes Details, and ""
                // when there is none.
                auditLog.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                auditLog.IpAddress = ipAddress;
                auditLog.Message = msg;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.SccId = loggedInScc.Id;
                auditLog.UserTypeId = (int)AuditUserType.Scc;
                auditLog.NewValue = null;
                auditLog.OldValue = null;

                db.AuditLog.Add(auditLog);
                db.SaveChanges();

                // Log to syslog
                Syslog(auditLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }
    }
}
