/*
 * Writes audit-log rows for SCC5Net devices and firmware batches, as one part of AuditManager that
 * shares its db context, _logger and Syslog helper. Each method turns a Result into an AuditLog
 * entity. It looks up the Action id by a fixed name, builds a message, copies the first message
 * into Details, serialises the model into NewValue and sometimes OldValue, then adds, saves and
 * forwards the row to Syslog. Methods triggered by a user record the admin's id, name and IP
 * address, while background completions are stamped System with no user. Batch methods write one
 * row for the batch, then fan out to per-task methods chosen by which device reference each task
 * carries. Errors while writing a row are caught and logged rather than thrown.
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
        /// Handles a bulk delete in one of two ways. If a list comes back, each deleted model
        /// becomes its own single-item Result, passed to the four-argument overload with the bulk
        /// flag set, so every device gets its own row. If no list comes back, one Error row records
        /// that the bulk delete failed.
        /// </summary>
        public void LogScc5NetDelete(AdminUser loggedInUser, Result<List<Scc5NetModel>> result, string ipAddress)
        {
            try
            {
                if (result.ReturnObject != null)
                {
                    foreach (Scc5NetModel scc5NetModel in result.ReturnObject)
                    {
                        // Each wrapper takes the bulk call's Success and MessageList, so every
                        // per-device row reflects the overall outcome rather than a per-device
                        // one.
                        Result<Scc5NetModel> individualResult = new Result<Scc5NetModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc5NetModel;
                        LogScc5NetDelete(loggedInUser, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    // This branch sets Status to Error whatever result.Success holds, and stores
                    // no Scc5NetId or JSON snapshot, because there is no model to take them from.
                    string message = "";
                    message = loggedInUser.UserName + " could not bulk delete SCC5Nets";
                    AuditLog auditLog = new AuditLog();
                    // If no Action row is named DeleteScc5Net, FirstOrDefault yields null and
                    // reading Id throws. The catch below then logs the error and no audit row is
                    // saved. Every method here looks up its Action the same way.
                    auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("DeleteScc5Net")).Id;
                    // DateTimeOffset.Now records local time together with its offset, so rows
                    // written on servers in different zones can still be ordered.
                    auditLog.ActionTime = DateTimeOffset.Now;
                    auditLog.Deleted = false;
                    // Details keeps only the first message. An empty MessageList gives an empty
                    // string rather than an index error.
                    auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                    auditLog.IpAddress = ipAddress;
                    auditLog.Message = message;
                    auditLog.Status = (int)Enums.AuditLogStatus.Error;
                    auditLog.UserFullName = loggedInUser.UserName;
                    auditLog.UserId = loggedInUser.Id;
                    auditLog.UserName = loggedInUser.UserName;
                    // User-initiated rows are typed User. The background loggers further down use
                    // System and leave the user and IP fields unset.
                    auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                    // The order is Add, then SaveChanges, then Syslog. A save that throws jumps
                    // straight to the catch, so Syslog is only reached for rows that were saved.
                    db.AuditLog.Add(auditLog);
                    db.SaveChanges();
                    Syslog(auditLog);
                }
            }
            catch (Exception exception)
            {
                // The innermost exception is logged and then swallowed, so a broken audit write
                // never fails the operation that called this method.
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records one attempt by a user to create an SCC5Net, whether it succeeded or failed.
        /// </summary>
        public void LogScc5NetCreate(AdminUser loggedInUser, Result<Scc5NetModel> result, string ipAddress)
        {
            try
            {
                string text = "";
                // On failure the text leaves out the name, because ReturnObject may be null then.
                // On success it reads, for example, "admin added SCC5Net 'Lobby'".
                text = ((!result.Success) ? (loggedInUser.UserName + " could not add an SCC5Net") : (loggedInUser.UserName + " added SCC5Net '" + result.ReturnObject.Name + "'"));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("AddScc5Net")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // The null-conditional leaves Scc5NetId null when the result carries no model, so
                // a failed create still writes a row.
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                // NewValue holds the created model as JSON only on success. Failed attempts keep
                // no snapshot.
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a registration, taking the caller's pre-registration model so that the row can
        /// show both states.
        /// </summary>
        public void LogScc5NetRegister(AdminUser loggedInUser, Scc5NetModel before, Result<Scc5NetModel> result, string ipAddress)
        {
            try
            {
                string text = "";
                // The failure text takes the device name from before, so it does not depend on
                // ReturnObject being present when the call failed.
                text = ((!result.Success) ? (loggedInUser.UserName + " could not register SCC5Net '" + before.Name + "'") : (loggedInUser.UserName + " registered SCC5Net '" + result.ReturnObject.Name + "'"));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("RegisterScc5Net")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                // OldValue is always the before snapshot, and NewValue is added only on success. A
                // success row therefore holds the change as two JSON documents, while a failure
                // row holds only the starting state.
                if (result.Success)
                {
                    auditLog.OldValue = JsonConvert.SerializeObject(before);
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                else
                {
                    auditLog.OldValue = JsonConvert.SerializeObject(before);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Writes one row for the batch start, then one row per firmware task. The task loop sits
        /// outside the try, so a failed batch row does not stop the per-task rows from being
        /// attempted.
        /// </summary>
        public void LogFirmwareBatchStart(AdminUser loggedInUser, Result<FirmwareBatchModel> result, string ipAddress)
        {
            try
            {
                string text = "";
                text = ((!result.Success) ? (loggedInUser.UserName + " could not start firmware batch upload.") : (loggedInUser.UserName + " started firmware batch upload."));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("StartBatch")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                // Status is the integer value of the enum, picked from the batch result's Success
                // flag.
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }

            // With no batch model there are no tasks to itemise, so only the batch row is written.
            if (result.ReturnObject != null)
            {
                foreach (FirmwareTaskModel firmwareTask in result.ReturnObject.FirmwareTasks)
                {
                    // Each task gets its own Result carrying the batch's Success and MessageList.
                    // A task row is therefore marked Error whenever the batch start failed, and
                    // its Details hold the batch's first message.
                    Result<FirmwareTaskModel> individualResult = new Result<FirmwareTaskModel>();
                    individualResult.Success = result.Success;
                    individualResult.MessageList = result.MessageList;
                    individualResult.ReturnObject = firmwareTask;
                    // Routing checks Scc5Net first, then MercurySign. A task with neither goes to
                    // the Csi logger without any test on Csi, unlike the routing in
                    // LogFirmwareBatchEnd.
                    if (firmwareTask.Scc5Net != null)
                    {
                        LogScc5NetFirmwarePushStart(loggedInUser, individualResult, ipAddress, true);
                        continue;
                    }

                    if (firmwareTask.MercurySign != null)
                    {
                        LogMercurySignFirmwarePushStart(loggedInUser, individualResult, ipAddress, true);
                        continue;
                    }

                    LogCsiFirmwarePushStart(loggedInUser, individualResult, ipAddress, true);
                }
            }
        }

        /// <summary>
        /// Writes the start row for a push to one SCC5Net. The batch start loop calls it only for
        /// tasks whose Scc5Net is set, and both message branches read that device's name.
        /// </summary>
        private void LogScc5NetFirmwarePushStart(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
        {
            try
            {
                string text = "";
                // With bulk true the message reads, for example, "admin started bulk firmware push
                // to SCC5Net 'Lobby'"; with bulk false the word is left out.
                text = ((!result.Success) ? (loggedInUser.UserName + $" could not start {(bulk ? "bulk" : "")} firmware push to SCC5Net '{result.ReturnObject.Scc5Net.Name}'") : (loggedInUser.UserName + $" started {(bulk ? "bulk" : "")} firmware push to SCC5Net '{result.ReturnObject.Scc5Net.Name}'"));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("StartPush")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // Ties the row to the target device's id. The null-conditionals give null rather
                // than throwing if the task or its device is absent.
                auditLog.Scc5NetId = result.ReturnObject?.Scc5Net?.Id;
                if (result.Success)
                {
                    // The task model is serialised only when the push started successfully, just
                    // as the batch row stores its batch only on success.
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a batch finishing. It takes no user, so the row is stamped System and has no
        /// user id, name or IP address.
        /// </summary>
        public void LogFirmwareBatchEnd(Result<FirmwareBatchModel> result)
        {
            try
            {
                string text = "";
                // The message names no user and no device; per-device outcomes are written by the
                // task loop below.
                text = ((!result.Success) ? "Firmware batch upload failed." : "Firmware batch upload complete.");
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("EndBatch")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }

            // The per-task end rows follow the batch row and sit outside the try, so they are
            // attempted even if the batch row could not be written.
            if (result.ReturnObject != null)
            {
                foreach (FirmwareTaskModel firmwareTask in result.ReturnObject.FirmwareTasks)
                {
                    Result<FirmwareTaskModel> individualResult = new Result<FirmwareTaskModel>();
                    // Here each task's outcome comes from its own Status, not from the batch. For
                    // example, a successful batch with one task at Complete and one at another
                    // status yields one success row and one failure row.
                    individualResult.Success = firmwareTask.Status == (short)Enums.AsyncTaskStatus.Complete;
                    individualResult.MessageList = result.MessageList;
                    individualResult.ReturnObject = firmwareTask;
                    // Unlike start and retry, this routing checks Csi explicitly. A task with no
                    // device reference is not audited at all; it only produces a warning.
                    if (firmwareTask.Scc5Net != null)
                    {
                        LogScc5NetFirmwarePushEnd(individualResult);
                        continue;
                    }

                    if (firmwareTask.MercurySign != null)
                    {
                        LogMercurySignFirmwarePushEnd(individualResult);
                        continue;
                    }

                    if (firmwareTask.Csi != null)
                    {
                        LogCsiFirmwarePushEnd(individualResult);
                        continue;
                    }

                    // The warning goes to the application logger, not to the audit table, and
                    // carries only the task id.
                    _logger.LogWarning($"Firmware task {firmwareTask.Id} does not specify a device");
                }
            }
        }

        /// <summary>
        /// Writes the end row for a push to one SCC5Net. The batch end loop passes only tasks whose
        /// Scc5Net is set, and the name and id reads below depend on that.
        /// </summary>
        private void LogScc5NetFirmwarePushEnd(Result<FirmwareTaskModel> result)
        {
            try
            {
                string text = "";
                // The wording depends on the Success flag that the caller derived from the task's
                // Status, for example "Firmware push to SCC5Net 'Lobby' failed."
                text = ((!result.Success) ? ("Firmware push to SCC5Net '" + result.ReturnObject.Scc5Net.Name + "' failed.") : ("Firmware push to SCC5Net '" + result.ReturnObject.Scc5Net.Name + "' succeeded."));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("EndPush")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                // Unlike the start row, NewValue is written for both outcomes, so a failed push
                // still keeps the task's final state as JSON.
                auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                auditLog.Scc5NetId = result.ReturnObject.Scc5Net.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records the background outcome of setting credentials on an SCC5Net, stamped System.
        /// </summary>
        public void LogScc5NetCredentialsSet(Result<Scc5NetModel> result)
        {
            try
            {
                string text = "";
                if (result.Success)
                {
                    // Success implies a model is present, so Name is read directly here.
                    text = "SCC5Net '" + result.ReturnObject.Name + "' credential update complete.";
                }
                else
                {
                    // On failure the model may be absent. The name then falls back to empty,
                    // giving "SCC5Net '' credential update failed."
                    string scc5NetName = ((result.ReturnObject != null) ? result.ReturnObject.Name : "");
                    text = "SCC5Net '" + scc5NetName + "' credential update failed.";
                }

                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("Scc5NetCredentials")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                // Only the device id is linked. No OldValue or NewValue is set, so the returned
                // model is not serialised into this row.
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Follows the same shape as the credentials logger, but for setting the In-Room PIN. Again
        /// no model is serialised, and the failure text uses an empty name when no model came back.
        /// </summary>
        public void LogScc5NetInRoomPinSet(Result<Scc5NetModel> result)
        {
            try
            {
                string text = "";
                if (result.Success)
                {
                    text = "SCC5Net '" + result.ReturnObject.Name + "' In-Room PIN update complete.";
                }
                else
                {
                    string scc5NetName = ((result.ReturnObject != null) ? result.ReturnObject.Name : "");
                    text = "SCC5Net '" + scc5NetName + "' In-Room PIN update failed.";
                }

                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("Scc5NetInRoomPin")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records whether a device applied its In-Room PIN. It has the same empty-name fallback on
        /// failure but a separate action name, so setting and applying stay distinct in the log.
        /// </summary>
        public void LogScc5NetInRoomPinApply(Result<Scc5NetModel> result)
        {
            try
            {
                string text = "";
                if (result.Success)
                {
                    text = "SCC5Net '" + result.ReturnObject.Name + "' In-Room PIN applied successfully.";
                }
                else
                {
                    string scc5NetName = ((result.ReturnObject != null) ? result.ReturnObject.Name : "");
                    text = "SCC5Net '" + scc5NetName + "' failed to apply In-Room PIN.";
                }

                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("Scc5NetInRoomApply")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user re-queueing pending updates for one SCC5Net, including the user's
        /// identity and IP address.
        /// </summary>
        public void LogScc5NetRetryUpdates(AdminUser loggedInUser, Result<Scc5NetModel> result, string ipAddress)
        {
            try
            {
                string text = "";
                // The failure text names no device, since ReturnObject is read only on the success
                // branch.
                text = ((!result.Success) ? (loggedInUser.UserName + " failed to re-queue updates for an SCC5Net") : (loggedInUser.UserName + " re-queued updates for SCC5Net '" + result.ReturnObject.Name + "'"));
                AuditLog auditLog = new AuditLog();
                // Shares the RetryScc5Net action with LogScc5NetRetryComplete. The two rows are
                // told apart by UserTypeId (User here, System there) and by their message.
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("RetryScc5Net")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Closes a retry started through LogScc5NetRetryUpdates, reporting whether the device is
        /// now up to date. It writes no JSON snapshot.
        /// </summary>
        public void LogScc5NetRetryComplete(Result<Scc5NetModel> result)
        {
            try
            {
                string text = "";
                if (result.Success)
                {
                    // A successful retry is reported as the device being up to date rather than as
                    // a retry outcome.
                    text = "SCC5Net '" + result.ReturnObject.Name + "' is up to date.";
                }
                else
                {
                    string scc5NetName = ((result.ReturnObject != null) ? result.ReturnObject.Name : "");
                    text = "SCC5Net '" + scc5NetName + "' retry updates failed.";
                }

                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("RetryScc5Net")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                auditLog.Scc5NetId = result.ReturnObject?.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user retrying a batch, then writes retry rows only for tasks that have not yet
        /// reached Complete.
        /// </summary>
        public void LogFirmwareBatchRetry(AdminUser loggedInUser, Result<FirmwareBatchModel> result, string ipAddress)
        {
            try
            {
                string text = "";
                // The batch row mirrors the start row, with RetryBatch as its action and retry
                // wording.
                text = ((!result.Success) ? (loggedInUser.UserName + " could not retry firmware batch upload.") : (loggedInUser.UserName + " retried firmware batch upload."));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("RetryBatch")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }

            // The task loop again sits outside the try and is skipped when the batch result
            // carries no model.
            if (result.ReturnObject != null)
            {
                foreach (FirmwareTaskModel firmwareTask in result.ReturnObject.FirmwareTasks)
                {
                    // Completed tasks get no retry row. For example, a batch with three tasks, one
                    // of them Complete, yields two task rows.
                    if (firmwareTask.Status != (short)Enums.AsyncTaskStatus.Complete)
                    {
                        // Each task row takes the batch's Success, not the task's own Status, just
                        // as the start loop does.
                        Result<FirmwareTaskModel> individualResult = new Result<FirmwareTaskModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = firmwareTask;
                        // Uses the same routing as batch start: Scc5Net first, then MercurySign,
                        // otherwise the Csi logger.
                        if (firmwareTask.Scc5Net != null)
                        {
                            LogScc5NetFirmwarePushRetry(loggedInUser, individualResult, ipAddress, true);
                            continue;
                        }

                        if (firmwareTask.MercurySign != null)
                        {
                            LogMercurySignFirmwarePushRetry(loggedInUser, individualResult, ipAddress, true);
                            continue;
                        }

                        LogCsiFirmwarePushRetry(loggedInUser, individualResult, ipAddress, true);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the per-task retry row for an SCC5Net target. It mirrors the push start row but
        /// uses the RetryPush action and retry wording.
        /// </summary>
        private void LogScc5NetFirmwarePushRetry(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
        {
            try
            {
                string text = "";
                text = ((!result.Success) ? (loggedInUser.UserName + $" could not retry {(bulk ? "bulk" : "")} firmware push to SCC5Net '{result.ReturnObject.Scc5Net.Name}'") : (loggedInUser.UserName + $" retried {(bulk ? "bulk" : "")} firmware push to SCC5Net '{result.ReturnObject.Scc5Net.Name}'"));
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault((Data.Models.Action e) => e.Name.Equals("RetryPush")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = ((result.MessageList.Count > 0) ? result.MessageList[0] : "");
                auditLog.IpAddress = ipAddress;
                auditLog.Message = text;
                auditLog.Status = (result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error);
                auditLog.UserFullName = loggedInUser.UserName;
                auditLog.UserId = loggedInUser.Id;
                auditLog.UserName = loggedInUser.UserName;
                auditLog.UserTypeId = (int)Enums.AuditUserType.User;
                // As with the start row, the null-conditionals leave the id null rather than
                // throwing when the task has no device.
                auditLog.Scc5NetId = result.ReturnObject?.Scc5Net?.Id;
                if (result.Success)
                {
                    auditLog.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }

                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                Syslog(auditLog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception.GetBaseException(), "Failed to create audit log.");
            }
        }
    }
}
