/*
 * Records audit-log entries for Mercury certificate authority pushes, image uploads, deletes and
 * pushes, sign registration, credential updates, region changes, update retries and CSI updates.
 * Most methods follow one pattern: build a message from the Result's success flag, look up an
 * action row by fixed name, fill an AuditLog, add and save it through the shared db context, then
 * pass it to Syslog. Overloads that take an AdminUser and IP address record the user with type
 * User, while overloads without them record type System. Exceptions are caught and written to
 * _logger rather than rethrown.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static Talrato.Fms.Data.Utils.Enums;
using Action = Talrato.Fms.Data.Models.Action;

namespace Talrato.Fms.AuditLogManager.Business
{
    public partial class AuditManager
    {
        /// <summary>
        /// Records a certificate authority creation by a user. On failure the message omits the
        /// authority name, so a null ReturnObject is tolerated only in the failure path.
        /// </summary>
        public void LogMercuryCaCreate(AdminUser loggedInUser, Result<MercuryCertificateAuthorityModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " added Mercury Certificate Authority '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not add a Mercury Certificate Authority";
                }
                AuditLog log = new AuditLog();
                // The action id is resolved by exact name on every call. If no action row has that
                // name, FirstOrDefault returns null and reading Id throws, so the catch below logs
                // the error and no entry is saved.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryAddCa")).Id;
                // DateTimeOffset.Now stamps the local time together with its UTC offset.
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                // Only the first message is kept as details, and an empty message list gives an
                // empty string.
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                // The boolean success flag maps onto the two AuditLogStatus values, Success and
                // Error.
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                // The serialized authority is stored as the new value only when the create
                // succeeded, so failed attempts leave NewValue unset.
                if (result.Success)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                // The entity is added and saved before Syslog is called, so an exception from the
                // add or the save skips Syslog for this entry.
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                // GetBaseException passes the innermost exception to the logger. Because the
                // exception is not rethrown, a failure while writing the audit entry does not
                // propagate to the caller.
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user-triggered push of certificate authorities to one sign. On success the
        /// message names the sign from ReturnObject, so a successful Result must carry a non-null
        /// ReturnObject.
        /// </summary>
        public void LogMercuryCaSync(AdminUser loggedInUser, Result<MercurySignOpModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " pushed Certificate Authorities to Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not push Certificate Authorities to a Mercury Sign";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercurySyncCa")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                // The null-conditional read leaves MercurySignId null when the failed Result has
                // no return object, instead of throwing.
                log.MercurySignId = result.ReturnObject?.MercurySignId;
                // Unlike the create log, the operation model is stored whenever it is present, so
                // failed pushes that still return a model keep a snapshot.
                if (result.ReturnObject != null)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// System-side record of a certificate authority push. It uses the same MercurySyncCa
        /// action as the user overload, and the two are told apart by UserTypeId. UserId and the
        /// user name fields are left unset.
        /// </summary>
        public void LogMercuryCaSync(Result<MercurySignOpModel> result)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = "Certificate Authorities updated for Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                else
                {
                    // This overload has no user, so it is recorded as a System entry with no
                    // IP address. ReturnObject is read in both branches, so it must be non-null
                    // even on failure. Otherwise the message build throws and the entry is
                    // dropped.
                    message = "Certificate Authorities could not be updated for Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercurySyncCa")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserTypeId = (int)AuditUserType.System;
                log.MercurySignId = result.ReturnObject?.MercurySignId;
                // The model is serialized on both outcomes. Given the non-null requirement above,
                // NewValue is always a full snapshot whenever this line is reached.
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records an image deletion by a user. The serialized image goes into OldValue rather than
        /// NewValue, because it describes the image as it was before removal.
        /// </summary>
        public void LogMercuryImageDelete(AdminUser loggedInUser, Result<MercuryImageModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " deleted Mercury Image '" + result.ReturnObject.Filename + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not delete a Mercury Image";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryDeleteImage")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                if (result.Success)
                {
                    // Only successful deletes store the removed image. A failed delete leaves both
                    // value columns empty.
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records an image upload by a user, with the same shape as the certificate authority
        /// create log under the MercuryAddImage action.
        /// </summary>
        public void LogMercuryImageUpload(AdminUser loggedInUser, Result<MercuryImageModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " added Mercury Image '" + result.ReturnObject.Filename + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not add a Mercury Image";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercuryAddImage")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                if (result.Success)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user-triggered push of the image list to one sign, with the same handling as
        /// the user certificate authority push.
        /// </summary>
        public void LogMercuryImageSync(AdminUser loggedInUser, Result<MercurySignOpModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " pushed Image List to Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not push Image List to a Mercury Sign";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercurySyncImage")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                log.MercurySignId = result.ReturnObject?.MercurySignId;
                if (result.ReturnObject != null)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// System-side record of an image-list push under the MercurySyncImage action, with no user
        /// or IP fields set.
        /// </summary>
        public void LogMercuryImageSync(Result<MercurySignOpModel> result)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = "Image list updated for Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                else
                {
                    // As in the certificate authority counterpart, the failure message also reads
                    // ReturnObject, so callers must pass the sign model even when the update
                    // failed.
                    message = "Image list could not be updated for Mercury Sign '" + result.ReturnObject.MercurySignName + "'";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("MercurySyncImage")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserTypeId = (int)AuditUserType.System;
                log.MercurySignId = result.ReturnObject?.MercurySignId;
                log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records the outcome of a sign credential update that runs without a user. The admin flag
        /// picks both the wording and the action row. For example, admin true gives "Mercury Sign
        /// 'X' Admin credential update complete." under MercuryAdminCredentials, and false gives
        /// "API" under MercuryApiCredentials.
        /// </summary>
        public void LogMercurySignCredentialsSet(Result<MercurySignModel> result, bool admin)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = $"Mercury Sign '{result.ReturnObject.DeviceName}' {(admin ? "Admin" : "API")} credential update complete.";
                }
                else
                {
                    // The failure path tolerates a missing model. The name then becomes empty and
                    // the message reads "Mercury Sign '' ... failed."
                    string deviceName = result.ReturnObject != null ? result.ReturnObject.DeviceName : "";
                    message = $"Mercury Sign '{deviceName}' {(admin ? "Admin" : "API")} credential update failed.";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals(admin ? "MercuryAdminCredentials" : "MercuryApiCredentials")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserTypeId = (int)AuditUserType.System;
                // Neither OldValue nor NewValue is set here, so no model snapshot is stored for
                // credential updates. Only the sign id links the entry to its device.
                log.MercurySignId = result.ReturnObject?.Id;
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user's sign registration. The before model is required on both outcomes: the
        /// failure message takes the device name from it, and it is always serialized as the old
        /// value.
        /// </summary>
        public void LogMercurySignRegister(AdminUser loggedInUser, MercurySignModel before, Result<MercurySignModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " registered Mercury Sign '" + result.ReturnObject.DeviceName + "'";
                }
                else
                {
                    // The failure path takes the name from before rather than from ReturnObject,
                    // which may be null when registration fails.
                    message = loggedInUser.UserName + " could not register Mercury Sign '" + before.DeviceName + "'";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("RegisterMercury")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                log.MercurySignId = result.ReturnObject?.Id;
                // OldValue is written in both branches, so the submitted registration data is kept
                // even when no registered sign was returned.
                if (result.Success)
                {
                    log.OldValue = JsonConvert.SerializeObject(before);
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                else
                {
                    log.OldValue = JsonConvert.SerializeObject(before);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Bulk region update entry point. When the Result carries a list, it writes one entry per
        /// sign through the single-sign overload. When the list is null, it writes a single error
        /// entry. An empty list writes nothing.
        /// </summary>
        public void LogMercurySignUpdateRegion(AdminUser loggedInUser, Dictionary<Guid, RegionModel> regionsBeforeChange, Result<List<MercurySignModel>> result, string ipAddress)
        {
            try
            {
                // A non-null list is taken as per-sign results. Each wrapper copies the overall
                // Success flag and shares the same MessageList instance, so every sign's entry
                // gets the same status and details.
                if (result.ReturnObject != null)
                {
                    foreach (MercurySignModel s in result.ReturnObject)
                    {
                        Result<MercurySignModel> res = new Result<MercurySignModel>();
                        res.Success = result.Success;
                        res.MessageList = result.MessageList;
                        res.ReturnObject = s;
                        // The fallback is an empty RegionModel, so a sign missing from the
                        // dictionary still gets an entry, with default region Id and Name in its
                        // old value.
                        var regionBeforeChange = new RegionModel();
                        try
                        {
                            // A missing key throws KeyNotFoundException. The inner catch logs it
                            // and keeps the fallback, so one unmatched sign does not stop the
                            // loop.
                            regionBeforeChange = regionsBeforeChange[res.ReturnObject.Id];
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
                        }
                        // The single-sign overload has its own try/catch, so a failure writing one
                        // sign's entry is logged there and the loop moves on to the next sign.
                        LogMercurySignUpdateRegion(loggedInUser, regionBeforeChange, res, ipAddress, true);
                    }
                }
                else
                {
                    // This branch runs only when no list came back, so the entry carries no sign
                    // id and no values.
                    string message = "";
                    message = loggedInUser.UserName + " could not bulk update region of Mercury Signs";
                    AuditLog log = new AuditLog();
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateMercuryRegion")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // The status is fixed at Error here, whatever result.Success says, because
                    // this path describes a bulk update that returned no signs.
                    log.Status = (int)AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)AuditUserType.User;
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a region change for one sign, either directly or for each sign of a bulk update.
        /// On success, regionBeforeChange must be non-null, because its Id and Name are read to
        /// build the old value.
        /// </summary>
        public void LogMercurySignUpdateRegion(AdminUser loggedInUser, RegionModel regionBeforeChange, Result<MercurySignModel> result, string ipAddress, bool bulk)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    // With bulk true the message reads "U bulk updated region of Mercury Sign
                    // 'S'". With bulk false the empty interpolation leaves two spaces between the
                    // user name and "updated".
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} updated region of Mercury Sign '{result.ReturnObject.DeviceName}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " update region of a Mercury Sign";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateMercuryRegion")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                log.MercurySignId = result.ReturnObject?.Id;
                // The sign model is reused for both snapshots. Its region fields are temporarily
                // set to the before values and serialized as OldValue, then restored and
                // serialized as NewValue, so the two JSON strings differ only in RegionId and
                // RegionName.
                if (result.Success)
                {
                    var currentRegionId = result.ReturnObject.RegionId;
                    var currentRegionName = result.ReturnObject.RegionName;
                    // This changes the caller's model in place. The restore on the next lines must
                    // run before NewValue is serialized, or the new value would show the old
                    // region.
                    result.ReturnObject.RegionId = regionBeforeChange.Id;
                    result.ReturnObject.RegionName = regionBeforeChange.Name;
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                    result.ReturnObject.RegionId = currentRegionId;
                    result.ReturnObject.RegionName = currentRegionName;
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user re-queuing pending updates for a sign under the RetryMercury action. The
        /// model is stored as the new value only on success.
        /// </summary>
        public void LogMercurySignRetryUpdates(AdminUser loggedInUser, Result<MercurySignModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " re-queued updates for Mercury Sign '" + result.ReturnObject.DeviceName + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " failed to re-queue updates for a Mercury Sign";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("RetryMercury")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                log.MercurySignId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// System-side record of how a retry ended, under the same RetryMercury action as the user
        /// re-queue entry. No snapshot is stored, only the message, status, details and sign id.
        /// </summary>
        public void LogMercurySignRetryComplete(Result<MercurySignModel> result)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = "Mercury Sign '" + result.ReturnObject.DeviceName + "' is up to date.";
                }
                else
                {
                    // A missing model on failure gives an empty device name instead of an
                    // exception.
                    string deviceName = result.ReturnObject != null ? result.ReturnObject.DeviceName : "";
                    message = "Mercury Sign '" + deviceName + "' retry updates failed.";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("RetryMercury")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserTypeId = (int)AuditUserType.System;
                log.MercurySignId = result.ReturnObject?.Id;
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }

        /// <summary>
        /// Records a user's CSI update. The old value comes from the caller's pre-change model and
        /// the new value from the Result, so the two are set independently of each other.
        /// </summary>
        public void LogCsiUpdate(AdminUser loggedInUser, CsiModel csiBeforeChange, Result<CsiModel> result, string ipAddress)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " updated CSI '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not update a CSI'";
                }
                AuditLog log = new AuditLog();
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateCsi")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)AuditLogStatus.Success : (int)AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)AuditUserType.User;
                // The CSI id is taken from the pre-change model, not the Result, so it stays null
                // when no prior model was supplied, even after a successful update.
                log.CsiId = csiBeforeChange?.Id;
                if (result.Success)
                {
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                // The pre-change snapshot is stored whenever it was supplied, including for failed
                // updates, while NewValue above is written only on success.
                if (csiBeforeChange != null)
                {
                    log.OldValue = JsonConvert.SerializeObject(csiBeforeChange);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to create audit log.");
            }
        }
    }
}
