/*
 * Writes audit entries for firmware batches, firmware pushes, Mercury Signs, their configurations
 * and certificate authorities. Each method builds one AuditLog row from the acting user, the
 * caller's IP address and a Result, saves it through the shared db context, then passes the saved
 * row to Syslog. The action is looked up by name in db.Action, and Status, Message and the old or
 * new value depend on result.Success. Failures inside a method are caught and logged through
 * _logger, so callers never get an exception from auditing. The batch delete and bulk sign delete
 * fan out into one entry per task or per sign.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Talrato.Fms.Data.CustomModels;

namespace Talrato.Fms.AuditLogManager.Business;

public partial class AuditManager
{
    /// <summary>
    /// Records one entry for the batch itself, then one entry per firmware task in the batch, so a
    /// single delete can produce several audit rows.
    /// </summary>
    public void LogFirmwareBatchDelete (AdminUser loggedInUser, Result<FirmwareBatchModel> result, string ipAddress)
    {
        try
        {
            // Success names the batch by its id; failure cannot, because the batch may be missing
            // from the result.
            var message = "";

            if (result.Success)
            {
                message = $"{loggedInUser.UserName} deleted firmware batch {result.ReturnObject.Id}";
            }
            else
            {
                message = loggedInUser.UserName + " could not delete a firmware batch";
            }

            // ActionId comes from the action row named "DeleteBatch"; if no such row exists,
            // FirstOrDefault returns null, reading Id throws, and the catch below logs the error
            // without saving any entry. Details keeps only the first message of the result, or an
            // empty string when there are none.
            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteBatch")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User
            };

            // On success the deleted batch is serialized as the old value, so its content survives
            // in the audit trail after the row is gone.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            // Syslog runs only after SaveChanges returns, so an entry that fails to save never
            // reaches it.
            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            // GetBaseException logs the innermost exception, which is usually the database or
            // lookup error rather than a wrapper.
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }

        //firmware push audit
        if (result.ReturnObject != null)
        {
            // Each task is wrapped in its own Result that carries the batch outcome, so every task
            // entry has the same success state as the batch.
            foreach (var fwTask in result.ReturnObject.FirmwareTasks)
            {
                Result<FirmwareTaskModel> r = new Result<FirmwareTaskModel>();
                r.ReturnObject = fwTask;
                r.Success = result.Success;

                // The device kind is chosen by which reference the task carries, checked in this
                // order: an SCC5Net task first, then a Mercury Sign task, and any task with
                // neither goes to LogCsiFirmwarePushDelete.
                if (fwTask.Scc5Net != null)
                    LogScc5NetFirmwarePushDelete(loggedInUser, r, ipAddress);
                else if (fwTask.MercurySign != null)
                    LogMercurySignFirmwarePushDelete(loggedInUser, r, ipAddress);
                else
                    LogCsiFirmwarePushDelete(loggedInUser, r, ipAddress);
            }
        }
    }


    /// <summary>
    /// Writes the audit entry for one deleted firmware push to an SCC5Net device and links it
    /// through Scc5NetId.
    /// </summary>
    private void LogScc5NetFirmwarePushDelete(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // Both branches read the device name, so the result must carry a task whose Scc5Net is
            // set even when the delete failed; otherwise the name lookup throws and only the error
            // is logged.
            if (result.Success)
            {
                message = loggedInUser.UserName + " deleted firmware push to SCC5Net '" + result.ReturnObject.Scc5Net.Name + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not delete firmware push to SCC5Net '" + result.ReturnObject.Scc5Net.Name + "'";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeletePush")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                Scc5NetId = result.ReturnObject?.Scc5Net?.Id,
            };

            // The deleted task is kept as the old value only when the delete succeeded.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a sign update with the state before the change as the old value and the returned
    /// sign as the new value.
    /// </summary>
    public void LogMercurySignUpdate(AdminUser loggedInUser, MercurySignModel signBeforeChange, Result<MercurySignModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // On failure the message gives no device name because the result may hold no sign.
            if (result.Success)
            {
                message = loggedInUser.UserName + " updated Mercury Sign '" + result.ReturnObject.DeviceName + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not update a Mercury sign'";
            }

            // Without an earlier state, as when the sign was not found, the entry has no sign id.
            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateMercurySign")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = signBeforeChange?.Id
            };

            // NewValue is written only on success, while OldValue below depends only on whether an
            // earlier state was passed, so a failed update can still record what the sign looked
            // like before the attempt.
            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            if (signBeforeChange != null)
                log.OldValue = JsonConvert.SerializeObject(signBeforeChange);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records the deletion of one sign; bulk only adds the word "bulk" to the message, and with
    /// bulk true a success reads "&lt;user name&gt; bulk deleted Mercury Sign '&lt;device
    /// name&gt;'".
    /// </summary>
    public void LogMercurySignDelete(AdminUser loggedInUser, Result<MercurySignModel> result, string ipAddress, bool bulk = false)
    {
        try
        {
            var message = "";

            if (result.Success)
            {
                message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} deleted Mercury Sign '{result.ReturnObject.DeviceName}'";
            }
            else
            {
                message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " delete a Mercury Sign";
            }

            // MercurySignId is null when the result holds no sign, which is the usual case on
            // failure.
            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteMercurySign")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.Id
            };

            // The deleted sign is kept as the old value only on success.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }

    /// <summary>
    /// Bulk variant: a returned list produces one entry per sign through the single-sign overload
    /// with bulk set, and a missing list produces one error entry with no sign id.
    /// </summary>
    public void LogMercurySignDelete(AdminUser loggedInUser, Result<List<MercurySignModel>> result, string ipAddress)
    {
        try
        {
            // An empty list writes nothing at all, since the loop body never runs and the else
            // branch is skipped.
            if (result.ReturnObject != null)
            {
                foreach (var sign in result.ReturnObject)
                {
                    // Each per-sign result shares the whole list's success flag and message list,
                    // so every entry shows the same first message in Details.
                    var r = new Result<MercurySignModel>()
                    {
                        Success = result.Success,
                        MessageList = result.MessageList,
                        ReturnObject = sign
                    };

                    // The single-sign overload catches its own errors, so a failure on one sign
                    // does not stop the entries for the signs after it.
                    LogMercurySignDelete(loggedInUser, r, ipAddress, true);
                }
            }
            else
            {
                // With no list there is nothing to name or serialize, so this entry has no sign id
                // and no old value.
                var message = "";

                message = loggedInUser.UserName + " could not bulk delete Mercury Signs";

                var log = new AuditLog
                {
                    ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteMercurySign")).Id,
                    ActionTime = DateTimeOffset.Now,
                    Deleted = false,
                    Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                    IpAddress = ipAddress,
                    Message = message,
                    Status = (int)Enums.AuditLogStatus.Error,
                    UserFullName = loggedInUser.UserName,
                    UserId = loggedInUser.Id,
                    UserName = loggedInUser.UserName,
                    UserTypeId = (int)Enums.AuditUserType.User
                };

                db.AuditLog.Add(log);
                db.SaveChanges();

                Syslog(log);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }

    /// <summary>
    /// Records a sign creation; on success the created sign, including its new id, is stored as the
    /// new value and linked through MercurySignId.
    /// </summary>
    public void LogMercurySignCreate(AdminUser loggedInUser, Result<MercurySignModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // The failure message omits the device name because the result may hold no sign.
            if (result.Success)
            {
                message = loggedInUser.UserName + " added Mercury Sign '" + result.ReturnObject.DeviceName + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not add a Mercury Sign";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AddMercurySign")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.Id
            };

            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records the start of a firmware push to one sign; bulk only adds "bulk" to the message, and
    /// the entry is linked to the task's sign id.
    /// </summary>
    private void LogMercurySignFirmwarePushStart(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
    {
        try
        {
            var message = "";

            // Both branches read MercurySign.DeviceName, so the result must carry a task with its
            // sign set even on failure; otherwise the lookup throws and only the error is logged.
            if (result.Success)
            {
                message = $"{loggedInUser.UserName} started {(bulk ? "bulk" : "")} firmware push to Mercury Sign '{result.ReturnObject.MercurySign.DeviceName}'";
            }
            else
            {
                message = $"{loggedInUser.UserName} could not start {(bulk ? "bulk" : "")} firmware push to Mercury Sign '{result.ReturnObject.MercurySign.DeviceName}'";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("StartPush2")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySign?.Id
            };

            // On success the started task is stored as the new value.
            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records the outcome of a firmware push without a user: the entry has the System user type,
    /// no user fields and no IP address.
    /// </summary>
    private void LogMercurySignFirmwarePushEnd(Result<FirmwareTaskModel> result)
    {
        try
        {
            var message = "";

            // The message says whether the push succeeded or failed, and both branches need the
            // task's sign to read its device name.
            if (result.Success)
            {
                message = "Firmware push to Mercury Sign '" + result.ReturnObject.MercurySign.DeviceName + "' succeeded.";
            }
            else
            {
                message = "Firmware push to Mercury Sign '" + result.ReturnObject.MercurySign.DeviceName + "' failed.";
            }

            // Unlike the user-driven methods, NewValue is set whatever the outcome, so a failed
            // push also keeps the serialized task.
            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("EndPush2")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserTypeId = (int)Enums.AuditUserType.System,
                NewValue = JsonConvert.SerializeObject(result.ReturnObject),
                MercurySignId = result.ReturnObject?.MercurySign?.Id
            };

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a retried firmware push to one sign; bulk only adds "bulk" to the message.
    /// </summary>
    private void LogMercurySignFirmwarePushRetry(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress, bool bulk)
    {
        try
        {
            var message = "";

            // Only the success message names the sign; the failure message leaves it out, so a
            // failed retry does not read the device name.
            if (result.Success)
            {
                message = $"{loggedInUser.UserName} retried {(bulk ? "bulk" : "")} firmware push to Mercury Sign '{result.ReturnObject.MercurySign.DeviceName}'";
            }
            else
            {
                message = loggedInUser.UserName + " could not retry " + (bulk ? "bulk" : "") + " firmware push to Mercury Sign";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("RetryPush2")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySign?.Id
            };

            // The retried task is stored as the new value only on success.
            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Writes the entry for one deleted firmware push to a sign; LogFirmwareBatchDelete calls it
    /// for each task that has a MercurySign.
    /// </summary>
    private void LogMercurySignFirmwarePushDelete(AdminUser loggedInUser, Result<FirmwareTaskModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // Both branches read the sign's device name, so the task must keep its sign reference
            // even when the delete failed.
            if (result.Success)
            {
                message = loggedInUser.UserName + " deleted firmware push to Mercury Sign '" + result.ReturnObject.MercurySign.DeviceName + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not delete firmware push to Mercury Sign '" + result.ReturnObject.MercurySign.DeviceName + "'";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeletePush2")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySign?.Id
            };

            // On success the deleted task is stored as the old value.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a configuration downloaded from a sign, with the downloaded configuration as the new
    /// value on success.
    /// </summary>
    public void LogMercurySignPullConfig(AdminUser loggedInUser, Result<MercuryConfigModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            if (result.Success)
            {
                message = loggedInUser.UserName + " downloaded configuration from Mercury Sign \"" + result.ReturnObject.MercurySignName + "\"";
            }
            else
            {
                // On failure the sign name is added only when a configuration object came back, so
                // the message reads either "... failed to download configuration from Mercury
                // Sign" or the same text followed by the quoted sign name.
                message = loggedInUser.UserName + " failed to download configuration from Mercury Sign";

                if (result.ReturnObject != null)
                {
                    message += " \"" + result.ReturnObject.MercurySignName + "\"";
                }
            }

            // The sign is linked through the configuration's own MercurySignId, not through a sign
            // object, and is null when no configuration came back.
            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryPullConfig")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySignId
            };

            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a configuration uploaded to a sign, with the uploaded configuration as the new value
    /// on success.
    /// </summary>
    public void LogMercurySignPushConfig(AdminUser loggedInUser, Result<MercuryConfigModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            if (result.Success)
            {
                message = loggedInUser.UserName + " uploaded configuration to Mercury Sign \"" + result.ReturnObject.MercurySignName + "\"";
            }
            else
            {
                // As with the download, the quoted sign name is appended only when the result
                // still holds a configuration.
                message = loggedInUser.UserName + " failed to upload configuration to Mercury Sign";

                if (result.ReturnObject != null)
                {
                    message += " \"" + result.ReturnObject.MercurySignName + "\"";
                }
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryPushConfig")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySignId
            };

            // NewValue holds the configuration that was sent, and only when the upload succeeded.
            if (result.Success)
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a deleted sign configuration, linked to its sign through the configuration's
    /// MercurySignId.
    /// </summary>
    public void LogMercuryConfigDelete(AdminUser loggedInUser, Result<MercuryConfigModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // Success names the configuration by its own Name, not by the sign's name.
            if (result.Success)
            {
                message = loggedInUser.UserName + " deleted Mercury Configuration '" + result.ReturnObject.Name + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not delete a Mercury Configuration";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryDeleteConfig")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User,
                MercurySignId = result.ReturnObject?.MercurySignId
            };

            // The deleted configuration is kept as the old value only on success.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }


    /// <summary>
    /// Records a deleted certificate authority; the entry has no sign id because the model is not
    /// tied to a single sign here.
    /// </summary>
    public void LogMercuryCaDelete(AdminUser loggedInUser, Result<MercuryCertificateAuthorityModel> result, string ipAddress)
    {
        try
        {
            var message = "";

            // Failure leaves out the name because the result may hold no authority.
            if (result.Success)
            {
                message = loggedInUser.UserName + " deleted Mercury Certificate Authority '" + result.ReturnObject.Name + "'";
            }
            else
            {
                message = loggedInUser.UserName + " could not delete a Mercury Certificate Authority";
            }

            var log = new AuditLog
            {
                ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryDeleteCa")).Id,
                ActionTime = DateTimeOffset.Now,
                Deleted = false,
                Details = (result.MessageList.Count > 0) ? result.MessageList[0] : "",
                IpAddress = ipAddress,
                Message = message,
                Status = (result.Success) ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error,
                UserFullName = loggedInUser.UserName,
                UserId = loggedInUser.Id,
                UserName = loggedInUser.UserName,
                UserTypeId = (int)Enums.AuditUserType.User
            };

            // On success the deleted authority is serialized as the old value, keeping its content
            // after it is removed.
            if (result.Success)
                log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);

            db.AuditLog.Add(log);
            db.SaveChanges();

            Syslog(log);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
        }
    }
}
