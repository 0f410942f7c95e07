/*
 * Builds audit log entries for CSI operations: region changes, deletes, creation, registration,
 * firmware pushes, update retries, and system PIN and credential events. Each method turns a
 * Result into one AuditLog row. The message wording and status follow result.Success, Details
 * takes the first message, and ActionId is looked up by action name in db.Action. User fields come
 * from the AdminUser, or the row is marked as a System user type, and JSON snapshots of the model
 * go into OldValue or NewValue. The row is then added to db.AuditLog, SaveChanges is called, then
 * Syslog. The list overloads for region update and delete split a bulk result into one single-item
 * Result per CSI and call the single overload. Every method catches all exceptions and only logs
 * them through _logger, so an audit failure never reaches the caller.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Talrato.Fms.AuditLogManager.Business
{
    public partial class AuditManager
    {
        /// <summary>
        /// Fans a bulk region-update result out to one audit row per returned CSI.
        /// regionsBeforeChange is keyed by CSI Id and gives each CSI's region before the change,
        /// which the single overload uses to build OldValue.
        /// </summary>
        public void LogCsiUpdateRegion(AdminUser loggedInUser, Dictionary<Guid, RegionModel> regionsBeforeChange, Result<List<CsiModel>> result, string ipAddress)
        {
            try
            {
                // A null list means the bulk call returned no CSIs, so one error row is written
                // instead. An empty but non-null list writes nothing at all.
                if (result.ReturnObject != null) {
                    foreach (CsiModel c in result.ReturnObject) {
                        // Each CSI gets its own Result carrying the bulk Success flag and the bulk
                        // MessageList, so every per-CSI row has the bulk's status and first
                        // message.
                        Result<CsiModel> tempResult = new Result<CsiModel>();
                        tempResult.Success = result.Success;
                        tempResult.MessageList = result.MessageList;
                        tempResult.ReturnObject = c;
                        // Starts as an empty RegionModel so that a missing dictionary entry still
                        // lets this CSI's row be written.
                        RegionModel oldRegion = new RegionModel();
                        try
                        {
                            // The dictionary indexer throws when the CSI Id has no entry. That is
                            // caught here and logged, so this CSI is still logged, with the empty
                            // RegionModel as its old region, and the remaining CSIs are not
                            // skipped.
                            oldRegion = regionsBeforeChange[tempResult.ReturnObject.Id];
                        }
                        catch (Exception ae)
                        {
                            _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
                        }

                        // bulk is passed as true; in the single overload it only changes the
                        // message wording.
                        LogCsiUpdateRegion(loggedInUser, oldRegion, tempResult, ipAddress, true);
                    }
                }
                else {
                    // Written when the result carries no list. The status is Error whatever
                    // result.Success says, and CsiId, OldValue and NewValue stay unset since there
                    // is no CSI to name.
                    String message = "";
                    message = loggedInUser.UserName + " could not bulk update region of CSI's";

                    AuditLog audit = new AuditLog();
                    // If no Action row is named UpdateCsiRegion, FirstOrDefault gives null and
                    // reading Id throws. The outer catch then logs it, and no audit row is
                    // written; every method here behaves this way for its own action name.
                    audit.ActionId = db.Action.Where(e => e.Name.Equals("UpdateCsiRegion")).FirstOrDefault().Id;
                    audit.ActionTime = DateTimeOffset.Now;
                    audit.Deleted = false;
                    // Only the first message goes into Details; an empty MessageList gives an
                    // empty string.
                    audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    audit.IpAddress = ipAddress;
                    audit.Message = message;
                    audit.Status = (int)Enums.AuditLogStatus.Error;
                    audit.UserFullName = loggedInUser.UserName;
                    audit.UserId = loggedInUser.Id;
                    audit.UserName = loggedInUser.UserName;
                    audit.UserTypeId = (int)Enums.AuditUserType.User;

                    // SaveChanges runs before Syslog, so Syslog is reached only once SaveChanges
                    // has returned. An exception from either is swallowed by the catch below.
                    db.AuditLog.Add(audit);
                    db.SaveChanges();
                    Syslog(audit);
                }
            }
            catch (Exception ae)
            {
                // Swallows every failure so audit logging never breaks the caller's operation;
                // only the base exception is logged.
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Writes one region-change audit row. bulk is set by the list overload and only adds the
        /// word bulk to the message. On success regionBeforeChange must be non-null, or reading its
        /// Id throws into the catch and no row is written.
        /// </summary>
        public void LogCsiUpdateRegion(AdminUser loggedInUser, RegionModel regionBeforeChange, Result<CsiModel> result, string ipAddress, bool bulk)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    // On success ReturnObject must be set, since its Name is read without a null
                    // check; a null here throws into the catch.
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} updated region of CSI '{result.ReturnObject.Name}'";
                }
                else
                {
                    // The failure message does not read ReturnObject, so a failed result with no
                    // CSI still produces a row.
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " update region of a CSI";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("UpdateCsiRegion")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                // Null-conditional, so a failed result without a CSI still records a row with
                // CsiId null.
                audit.CsiId = result.ReturnObject?.Id;
                // OldValue and NewValue are both serialized from the same model, swapping only its
                // region fields between them, so the two JSON snapshots differ only in RegionId
                // and RegionName. Example: a CSI moved from region A to region B gets OldValue
                // with A's Id and Name, and NewValue with B's.
                if (result.Success)
                {
                    // The current region is saved first because the next two assignments overwrite
                    // it on the model.
                    Guid currentRegionId = result.ReturnObject.RegionId;
                    String currentRegionName = result.ReturnObject.RegionName;

                    result.ReturnObject.RegionId = regionBeforeChange.Id;
                    result.ReturnObject.RegionName = regionBeforeChange.Name;
                    audit.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

                    // Restoring before the second serialization is required. Without it, NewValue
                    // would repeat the old region, and the model would be left holding the old
                    // region after this call returns.
                    result.ReturnObject.RegionId = currentRegionId;
                    result.ReturnObject.RegionName = currentRegionName;
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs one CSI deletion. On success only OldValue is filled, holding the deleted CSI as
        /// returned, since nothing remains afterwards. bulk defaults to false for direct callers
        /// and is passed as true by the list overload.
        /// </summary>
        public void LogCsiDelete(AdminUser loggedInUser, Result<CsiModel> result, string ipAddress, bool bulk = false)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} deleted CSI '{result.ReturnObject.Name}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " delete a CSI";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("DeleteCsi")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    audit.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Bulk-delete counterpart of the region fan-out above. One Result per returned CSI, each
        /// sharing the bulk Success and MessageList, is passed to the single overload with bulk set
        /// to true. A null list writes one error row; an empty list writes none.
        /// </summary>
        public void LogCsiDelete(AdminUser loggedInUser, Result<List<CsiModel>> result, string ipAddress)
        {
            try
            {
                if (result.ReturnObject != null)
                {
                    foreach (CsiModel c in result.ReturnObject)
                    {
                        Result<CsiModel> tempResult = new Result<CsiModel>();
                        tempResult.Success = result.Success;
                        tempResult.MessageList = result.MessageList;
                        tempResult.ReturnObject = c;
                        LogCsiDelete(loggedInUser, tempResult, ipAddress, true);
                    }
                }
                else
                {
                    // No CSI is available here, so CsiId and OldValue stay unset and the status is
                    // always Error.
                    String message = "";
                    message = loggedInUser.UserName + " could not bulk delete CSI's";

                    AuditLog audit = new AuditLog();
                    audit.ActionId = db.Action.Where(e => e.Name.Equals("DeleteCsi")).FirstOrDefault().Id;
                    audit.ActionTime = DateTimeOffset.Now;
                    audit.Deleted = false;
                    audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    audit.IpAddress = ipAddress;
                    audit.Message = message;
                    audit.Status = (int)Enums.AuditLogStatus.Error;
                    audit.UserFullName = loggedInUser.UserName;
                    audit.UserId = loggedInUser.Id;
                    audit.UserName = loggedInUser.UserName;
                    audit.UserTypeId = (int)Enums.AuditUserType.User;

                    db.AuditLog.Add(audit);
                    db.SaveChanges();
                    Syslog(audit);
                }
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs CSI creation. On success the created CSI goes into NewValue only, as there is no
        /// prior state. A failed result gets the generic message, with CsiId taken from
        /// ReturnObject when present.
        /// </summary>
        public void LogCsiCreate(AdminUser loggedInUser, Result<CsiModel> result, string ipAddress)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " added CSI '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not add a CSI";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("AddCsi")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// before is the CSI as it stood prior to registration. The failure message reads
        /// before.Name, and OldValue is serialized from before whether or not the call succeeded;
        /// NewValue is added only on success. On failure a null before throws into the catch, and
        /// no row is written.
        /// </summary>
        public void LogCsiRegister(AdminUser loggedInUser, CsiModel before, Result<CsiModel> result, string ipAddress)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " registered CSI '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not register CSI '" + before.Name + "'";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("RegisterCsi")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                // CsiId comes from ReturnObject, so a failed registration that returns no CSI has
                // a null CsiId even though before names one.
                audit.CsiId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    audit.OldValue = JsonConvert.SerializeObject(before);
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                else
                {
                    audit.OldValue = JsonConvert.SerializeObject(before);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs the start of a firmware push to one CSI under action StartPush3. Both messages read
        /// ReturnObject.Csi.Name, so even a failed result must carry a FirmwareTaskModel with its
        /// Csi set; otherwise the catch absorbs the exception and no row is written. On success the
        /// whole task model goes to NewValue, and CsiId comes from the task's Csi.
        /// </summary>
        private void LogCsiFirmwarePushStart(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} started {(bulk ? "bulk" : "")} firmware push to CSI '{result.ReturnObject.Csi.Name}'";
                }
                else
                {
                    message = $"{loggedInUser.UserName} could not start {(bulk ? "bulk" : "")} firmware push to CSI '{result.ReturnObject.Csi.Name}'";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("StartPush3")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Csi?.Id;
                if (result.Success)
                {
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs the end of a firmware push as a System event, with no user, user name or IP address
        /// fields set. Unlike the user-triggered push logs, NewValue holds the task model whether
        /// the push succeeded or failed. The messages still need ReturnObject and its Csi to be
        /// present.
        /// </summary>
        private void LogCsiFirmwarePushEnd(Result<FirmwareTaskModel> result)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = "Firmware push to CSI '" + result.ReturnObject.Csi.Name + "' succeeded.";
                }
                else
                {
                    message = "Firmware push to CSI '" + result.ReturnObject.Csi.Name + "' failed.";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("EndPush3")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserTypeId = (int)Enums.AuditUserType.System;
                audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                audit.CsiId = result.ReturnObject?.Csi?.Id;
                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs a re-queue of updates for one CSI. The failure message does not read ReturnObject,
        /// and NewValue holds the CSI only on success.
        /// </summary>
        public void LogCsiRetryUpdates(AdminUser loggedInUser, Result<CsiModel> result, string ipAddress)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " re-queued updates for CSI '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " failed to re-queue updates for a CSI";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("RetryCsi")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same shape as the push-start log, but recorded under RetryPush3. The failure message
        /// also reads ReturnObject.Csi.Name, so a failed retry is logged only when the task and its
        /// Csi are present.
        /// </summary>
        private void LogCsiFirmwarePushRetry(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = $"{loggedInUser.UserName} retried {(bulk ? "bulk" : "")} firmware push to CSI '{result.ReturnObject.Csi.Name}'";
                }
                else
                {
                    message = $"{loggedInUser.UserName} could not retry {(bulk ? "bulk" : "")} firmware push to CSI '{result.ReturnObject.Csi.Name}'";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("RetryPush3")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Csi?.Id;
                if (result.Success)
                {
                    audit.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Logs deletion of a firmware push under DeletePush3. On success the removed task goes to
        /// OldValue, as LogCsiDelete does for CSIs, and both messages need ReturnObject.Csi like
        /// the other push logs.
        /// </summary>
        private void LogCsiFirmwarePushDelete(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " deleted firmware push to CSI '" + result.ReturnObject.Csi.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not delete firmware push to CSI '" + result.ReturnObject.Csi.Name + "'";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("DeletePush3")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.IpAddress = ipAddress;
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserFullName = loggedInUser.UserName;
                audit.UserId = loggedInUser.Id;
                audit.UserName = loggedInUser.UserName;
                audit.UserTypeId = (int)Enums.AuditUserType.User;
                audit.CsiId = result.ReturnObject?.Csi?.Id;
                if (result.Success)
                {
                    audit.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// A System-triggered entry with no user or IP fields and no OldValue or NewValue snapshot.
        /// The failure branch handles a null ReturnObject by naming an empty CSI, giving the
        /// message CSI '' In-Room PIN update failed., and CsiId is then null.
        /// </summary>
        public void LogCsiInRoomPinSet(Result<CsiModel> result)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = "CSI '" + result.ReturnObject.Name + "' In-Room PIN update complete.";
                }
                else
                {
                    String csiName = result.ReturnObject != null ? result.ReturnObject.Name : "";
                    message = "CSI '" + csiName + "' In-Room PIN update failed.";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("CsiInRoomPin")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.CsiId = result.ReturnObject?.Id;
                audit.UserTypeId = (int)Enums.AuditUserType.System;
                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same pattern as LogCsiInRoomPinSet, recorded under CsiInRoomApply for the step whose
        /// message reports the PIN as applied.
        /// </summary>
        public void LogCsiInRoomPinApply(Result<CsiModel> result)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = "CSI '" + result.ReturnObject.Name + "' In-Room PIN applied successfully.";
                }
                else
                {
                    String csiName = result.ReturnObject != null ? result.ReturnObject.Name : "";
                    message = "CSI '" + csiName + "' failed to apply In-Room PIN.";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("CsiInRoomApply")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserTypeId = (int)Enums.AuditUserType.System;
                audit.CsiId = result.ReturnObject?.Id;
                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Same System-event pattern for credential updates under CsiCredentials. No snapshot is
        /// taken, so this method never serializes the CSI model into the row.
        /// </summary>
        public void LogCsiCredentialsSet(Result<CsiModel> result)
        {
            try
            {
                String message = "";
                if (result.Success)
                {
                    message = "CSI '" + result.ReturnObject.Name + "' credential update complete.";
                }
                else
                {
                    String csiName = result.ReturnObject != null ? result.ReturnObject.Name : "";
                    message = "CSI '" + csiName + "' credential update failed.";
                }

                AuditLog audit = new AuditLog();
                audit.ActionId = db.Action.Where(e => e.Name.Equals("CsiCredentials")).FirstOrDefault().Id;
                audit.ActionTime = DateTimeOffset.Now;
                audit.Deleted = false;
                audit.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                audit.Message = message;
                audit.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                audit.UserTypeId = (int)Enums.AuditUserType.System;
                audit.CsiId = result.ReturnObject?.Id;
                db.AuditLog.Add(audit);
                db.SaveChanges();
                Syslog(audit);
            }
            catch (Exception ae)
            {
                _logger.LogError(ae.GetBaseException(), "Failed to create audit log.");
            }
        }
    }
}
