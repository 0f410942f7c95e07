/*
 * Writes audit-log rows for administrator actions on SCCs and SCC5Nets: deletion, approval,
 * firmware assignment, region update and SCC5Net update. Each single-item method builds one
 * AuditLog from the logged-in user, the operation's Result and the caller's IP address. It looks
 * up the action id by name in db.Action, saves the row with db.SaveChanges and then passes it to
 * Syslog. The list overloads split a batch Result into one Result per item and call the
 * single-item method with bulk set, or write one error row when the batch has no list.
 * Change-tracking methods serialize the model before and after the change into OldValue and
 * NewValue by briefly swapping fields on the returned object.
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
        #region SCC Delete
        /// <summary>
        /// Logs one SCC deletion. On success the message names the SCC's label and OldValue keeps
        /// the deleted model as JSON. On failure only the user fields, message, first error and
        /// status are stored. The bulk flag only changes the wording and is set by the list
        /// overload below.
        /// </summary>
        public void LogSccDelete(AdminUser loggedInUser, Result<SccModel> result, string ipAddress, bool bulk = false)
        {
            // Any exception in this block ends up in the catch below, including a missing action
            // row or a successful result with a null ReturnObject. In that case nothing is saved,
            // nothing is sent to Syslog, and the caller never sees the error.
            try
            {
                var message = "";
                if (result.Success)
                {
                    // With bulk true and user name admin, this reads "admin bulk deleted SCC
                    // 'A1'".
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} deleted SCC '{result.ReturnObject.Label}'";
                }
                else
                {
                    // The failure message does not read ReturnObject, so it still works when the
                    // result carries no object.
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " delete an SCC.";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named DeleteScc and is queried on
                // every call. If no row has that name, FirstOrDefault returns null and reading Id
                // throws, so the catch drops the whole entry.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteScc")).Id;
                // The timestamp is local time with its offset, taken when the log is written, not
                // when the delete ran.
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                // Only the first message of the result is kept. An empty list stores an empty
                // string rather than null.
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                // The row's status comes straight from result.Success, so a failed delete is still
                // recorded, just as an Error row.
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                // The user name fills UserFullName, Id fills UserId, and the user type is always
                // the User value for these admin actions.
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    // SccId is set only on success, because a failed result is not relied on to
                    // carry an object.
                    log.SccId = result.ReturnObject.Id;
                }
                log.NewValue = "";
                // A delete has no after-state, so NewValue stays empty and the before-state is the
                // returned object serialized as JSON.
                log.OldValue = result.Success ? JsonConvert.SerializeObject(result.ReturnObject) : "";
                db.AuditLog.Add(log);
                // The row is saved before Syslog is called, so if SaveChanges throws, the Syslog
                // forwarding is skipped as well.
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                // GetBaseException logs the innermost exception, which for database failures is
                // usually the one that names the real cause.
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Logs a bulk SCC deletion by fanning the batch result out into one per-SCC entry, each
        /// marked as bulk.
        /// </summary>
        public void LogSccDelete(AdminUser loggedInUser, Result<List<SccModel>> result, string ipAddress)
        {
            try
            {
                // A null list means no SCCs came back, so one error row is written for the whole
                // batch. An empty list falls into the loop and writes no row at all.
                if(result.ReturnObject != null)
                {
                    foreach(var scc in result.ReturnObject)
                    {
                        // Each SCC gets its own Result carrying the batch's Success flag and
                        // messages. As a result, every per-item row shares the same status and
                        // Details.
                        var individualResult = new Result<SccModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc;
                        // The per-item call has its own try/catch, so a failure while logging one
                        // SCC is absorbed there and the loop moves on to the next one.
                        LogSccDelete(loggedInUser, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    var message = "";
                    message = loggedInUser.UserName + " could not bulk delete SCC's";

                    var log = new AuditLog();
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteScc")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // Status is forced to Error in this branch whatever result.Success says,
                    // because no SCC list came back to log against.
                    log.Status = (int)Enums.AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)Enums.AuditUserType.User;
                    // This batch-level row has no SccId, OldValue or NewValue, because there is no
                    // SCC to attach it to.
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        #endregion

        #region SCC Approval
        /// <summary>
        /// Logs one SCC approval as a change of the model's IsRegistered flag. The bulk flag only
        /// alters the message and is set by the list overload.
        /// </summary>
        public void LogSccApproval(AdminUser loggedInUser, Result<SccModel> result, string ipAddress, bool bulk = false)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    // With bulk true and user name admin, this reads "admin bulk approved SCC
                    // 'A1'".
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} approved SCC '{result.ReturnObject.Label}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " approve an SCC";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named ApproveScc. A missing row
                // throws on Id and the entry is dropped in the catch.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("ApproveScc")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    // Approval is recorded as IsRegistered going from false to true. The flag is
                    // set false to serialize the old state, then true to serialize the new one.
                    // The object the caller holds is left with IsRegistered true afterwards.
                    result.ReturnObject.IsRegistered = false;
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                    result.ReturnObject.IsRegistered = true;
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                    // SccId is set only inside the success branch, since the failure branch does
                    // not expect a usable object.
                    log.SccId = result.ReturnObject.Id;
                }
                else
                {
                    // On failure, OldValue is the returned object serialized as it is, without
                    // touching the flag. NewValue and SccId stay unset.
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Logs a bulk SCC approval by fanning the batch out into one per-SCC approval entry, each
        /// marked as bulk.
        /// </summary>
        public void LogSccApproval(AdminUser loggedInUser, Result<List<SccModel>> result, string ipAddress)
        {
            try
            {
                // A null list leads to one batch-level error row. An empty list leads to no rows.
                if (result.ReturnObject != null)
                {
                    foreach (var scc in result.ReturnObject)
                    {
                        var individualResult = new Result<SccModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc;
                        // Each per-item call catches its own exceptions, so one bad SCC does not
                        // stop the rest from being logged.
                        LogSccApproval(loggedInUser, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    var message = "";
                    message = loggedInUser.UserName + " could not bulk approve SCC's";

                    var log = new AuditLog();
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("ApproveScc")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // Status is always Error in this branch because no SCC list is available.
                    log.Status = (int)Enums.AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)Enums.AuditUserType.User;
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        #endregion

        #region SCC Firmware Assignment
        /// <summary>
        /// Logs a bulk firmware assignment. firmwareBeforeChange maps each SCC Id to its firmware
        /// version from before the change. The returned models supply the new version through
        /// AssignedFirmwareVersion.
        /// </summary>
        public void LogSccFirmwareAssign(AdminUser loggedInUser, Dictionary<Guid, string> firmwareBeforeChange, Result<List<SccModel>> result, string ipAddress)
        {
            try
            {
                if (result.ReturnObject != null)
                {
                    foreach (var scc in result.ReturnObject)
                    {
                        var individualResult = new Result<SccModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc;
                        // The old version defaults to an empty string when it cannot be found.
                        var firmware = "";
                        try
                        {
                            // If the Id is missing from the dictionary, the indexer throws
                            // KeyNotFoundException. The inner catch logs it and leaves firmware
                            // empty, so that SCC is still logged, with an empty old version,
                            // instead of the whole batch stopping.
                            firmware = firmwareBeforeChange[individualResult.ReturnObject.Id];
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
                        }                        
                        // The bulk flag is always true here, so every per-item message includes
                        // the word bulk.
                        LogSccFirmwareAssign(loggedInUser, firmware, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    var message = "";
                    message = loggedInUser.UserName + " failed to bulk assign firmware to SCC's";

                    var log = new AuditLog();
                    // The action id comes from the db.Action row named AssignSccFirmware.
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AssignSccFirmware")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // Reaching this branch means no SCC list came back, so the row is an error
                    // regardless of the Success flag.
                    log.Status = (int)Enums.AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)Enums.AuditUserType.User;
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// This private overload, called here from the list overload, writes one
        /// firmware-assignment row. It takes the earlier version as a plain string.
        /// </summary>
        private void LogSccFirmwareAssign(AdminUser loggedInUser, string firmwareBeforeChange, Result<SccModel> result, string ipAddress, bool bulk)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    // Success example: "admin bulk assigned firmware V2 to SCC A1", where V2 is
                    // the model's current AssignedFirmwareVersion.
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} assigned firmware {result.ReturnObject.AssignedFirmwareVersion} to SCC {result.ReturnObject.Label}";
                }
                else
                {
                    // Unlike the other failure messages, this one reads ReturnObject.Label, so it
                    // needs an object even when the result failed.
                    message = $"{loggedInUser.UserName} could not {(bulk ? "bulk" : "")} assign firmware to SCC {result.ReturnObject.Label}";
                }

                var log = new AuditLog();
                // If the AssignSccFirmware action row is missing, reading Id throws and the catch
                // drops this one entry.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("AssignSccFirmware")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    // Trace: if the model holds version B and the old version passed in is A, the
                    // model is set to A and serialized as OldValue. It is then set back to B and
                    // serialized as NewValue, so the caller's object ends as it began.
                    var currentFirmware = result.ReturnObject.AssignedFirmwareVersion;
                    result.ReturnObject.AssignedFirmwareVersion = firmwareBeforeChange;
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                    result.ReturnObject.AssignedFirmwareVersion = currentFirmware;
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                    // SccId is set only on success.
                    log.SccId = result.ReturnObject.Id;
                }
                else
                {
                    // On failure, OldValue is the object as returned, and NewValue and SccId stay
                    // unset.
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        #endregion

        #region SCC Update Region
        /// <summary>
        /// Logs a bulk SCC region update. regionsBeforeChange maps each SCC Id to the region it had
        /// before the change, and the returned models carry the new RegionId and RegionName.
        /// </summary>
        public void LogSccUpdateRegion(AdminUser loggedInUser, Dictionary<Guid, RegionModel> regionsBeforeChange, Result<List<SccModel>> result, string ipAddress)
        {
            try
            {
                if (result.ReturnObject != null)
                {
                    foreach (var scc in result.ReturnObject)
                    {
                        var individualResult = new Result<SccModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc;
                        // The region starts as a new RegionModel, so a missing key still passes a
                        // non-null region. The old-state JSON then holds whatever Id and Name that
                        // fresh model has.
                        var region = new RegionModel();
                        try
                        {
                            // A missing Id throws from the indexer. The inner catch logs it and
                            // the SCC is still logged, using the fallback region.
                            region = regionsBeforeChange[individualResult.ReturnObject.Id];
                        } 
                        catch(Exception e)
                        {
                            _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
                        }
                        // The bulk flag is always true here, and each per-item call catches its
                        // own errors.
                        LogSccUpdateRegion(loggedInUser, region, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    var message = "";
                    message = loggedInUser.UserName + " could not bulk update region of SCC's";

                    var log = new AuditLog();
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateSccRegion")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // With no list returned, one batch-level error row is written with no SCC
                    // reference.
                    log.Status = (int)Enums.AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)Enums.AuditUserType.User;
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Writes one SCC region-update row. Unlike the approval and delete methods, bulk has no
        /// default value and must be passed.
        /// </summary>
        public void LogSccUpdateRegion(AdminUser loggedInUser, RegionModel regionBeforeChange, Result<SccModel> result, string ipAddress, bool bulk)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    // With bulk true and user name admin, this reads "admin bulk updated region of
                    // SCC 'A1'".
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} updated region of SCC '{result.ReturnObject.Label}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " update region of an SCC";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named UpdateSccRegion.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateSccRegion")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                if (result.Success)
                {
                    // The current region is saved first so the model can be restored after the old
                    // state is serialized.
                    var currentRegionId = result.ReturnObject.RegionId;
                    var currentRegionName = result.ReturnObject.RegionName;
                    // Both RegionId and RegionName are swapped, so the old-state JSON matches the
                    // earlier region and does not mix the old id with the new name.
                    result.ReturnObject.RegionId = regionBeforeChange.Id;
                    result.ReturnObject.RegionName = regionBeforeChange.Name;
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                    // Restoring both fields makes NewValue show the region after the change and
                    // leaves the caller's object as it was.
                    result.ReturnObject.RegionId = currentRegionId;
                    result.ReturnObject.RegionName = currentRegionName;
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                    // On failure this method sets no SccId, OldValue or NewValue, unlike the
                    // firmware and approval methods, which still store OldValue.
                    log.SccId = result.ReturnObject.Id;
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        #endregion

        #region SCC5Net
        /// <summary>
        /// Logs an SCC5Net update. The caller supplies the model from before the change, and the
        /// result carries the model after it.
        /// </summary>
        public void LogScc5NetUpdate(AdminUser loggedInUser, Scc5NetModel scc5NetBeforeChange, Result<Scc5NetModel> result, string ipAddress)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    message = loggedInUser.UserName + " updated SCC5Net '" + result.ReturnObject.Name + "'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not update an SCC5Net'";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named UpdateScc5Net.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateScc5Net")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                // Scc5NetId is taken from the before-change model, not from the result. It stays
                // null when no before-state is given.
                log.Scc5NetId = scc5NetBeforeChange?.Id;
                if (result.Success)
                {
                    // NewValue is written only when the update succeeded.
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                if (scc5NetBeforeChange != null)
                {
                    // OldValue is written whenever a before-state exists, even on failure, so a
                    // failed update still records what the SCC5Net looked like.
                    log.OldValue = JsonConvert.SerializeObject(scc5NetBeforeChange);
                }
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Logs a bulk SCC5Net region update. regionsBeforeChange maps each SCC5Net Id to its
        /// earlier region.
        /// </summary>
        public void LogScc5NetUpdateRegion(AdminUser loggedInUser, Dictionary<Guid, RegionModel> regionsBeforeChange, Result<List<Scc5NetModel>> result, string ipAddress)
        {
            try
            {
                // A null list writes one batch-level error row. An empty list writes nothing.
                if (result.ReturnObject != null)
                {
                    foreach (var scc5Net in result.ReturnObject)
                    {
                        var individualResult = new Result<Scc5NetModel>();
                        individualResult.Success = result.Success;
                        individualResult.MessageList = result.MessageList;
                        individualResult.ReturnObject = scc5Net;
                        // A new RegionModel is the fallback when an Id has no entry in the
                        // dictionary.
                        var region = new RegionModel();
                        try
                        {
                            // A missing key throws, is logged by the inner catch, and the SCC5Net
                            // is still logged with the fallback region.
                            region = regionsBeforeChange[individualResult.ReturnObject.Id];
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
                        }
                        // Each per-item call is marked bulk and catches its own errors, so the
                        // loop continues past a failing item.
                        LogScc5NetUpdateRegion(loggedInUser, region, individualResult, ipAddress, true);
                    }
                }
                else
                {
                    var message = "";
                    message = loggedInUser.UserName + " could not bulk update region of SCC5Nets";

                    var log = new AuditLog();
                    log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateScc5NetRegion")).Id;
                    log.ActionTime = DateTimeOffset.Now;
                    log.Deleted = false;
                    log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                    log.IpAddress = ipAddress;
                    log.Message = message;
                    // Status is Error here because no SCC5Net list came back.
                    log.Status = (int)Enums.AuditLogStatus.Error;
                    log.UserFullName = loggedInUser.UserName;
                    log.UserId = loggedInUser.Id;
                    log.UserName = loggedInUser.UserName;
                    log.UserTypeId = (int)Enums.AuditUserType.User;
                    db.AuditLog.Add(log);
                    db.SaveChanges();
                    Syslog(log);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Writes one SCC5Net region-update row, swapping region fields on the returned model the
        /// same way the SCC version does.
        /// </summary>
        public void LogScc5NetUpdateRegion(AdminUser loggedInUser, RegionModel regionBeforeChange, Result<Scc5NetModel> result, string ipAddress, bool bulk)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    // With bulk true and user name admin, this reads "admin bulk updated region of
                    // SCC5Net 'N1'".
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} updated region of SCC5Net '{result.ReturnObject.Name}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " update region of an SCC5Net";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named UpdateScc5NetRegion.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("UpdateScc5NetRegion")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                // Unlike the SCC region method, the id is set before the success check and uses a
                // null-conditional read. A failed result without an object is therefore still
                // saved, with a null Scc5NetId.
                log.Scc5NetId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    // The current region is saved first so it can be put back after the old state
                    // is serialized.
                    var currentRegionId = result.ReturnObject.RegionId;
                    var currentRegionName = result.ReturnObject.RegionName;
                    // RegionId and RegionName are swapped together, so OldValue reflects the
                    // earlier region in both fields.
                    result.ReturnObject.RegionId = regionBeforeChange.Id;
                    result.ReturnObject.RegionName = regionBeforeChange.Name;
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                    // Restoring the fields makes NewValue match the post-change model and leaves
                    // the caller's object unchanged.
                    result.ReturnObject.RegionId = currentRegionId;
                    result.ReturnObject.RegionName = currentRegionName;
                    log.NewValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                // On failure the row carries only the message, status and user fields, and no old
                // or new values.
                db.AuditLog.Add(log);
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        /// <summary>
        /// Logs one SCC5Net deletion. The bulk flag defaults to false and only changes the message
        /// wording.
        /// </summary>
        public void LogScc5NetDelete(AdminUser loggedInUser, Result<Scc5NetModel> result, string ipAddress, bool bulk = false)
        {
            try
            {
                var message = "";
                if (result.Success)
                {
                    // With bulk false and user name admin, this reads "admin  deleted SCC5Net
                    // 'N1'", because the empty insert keeps both spaces.
                    message = $"{loggedInUser.UserName} {(bulk ? "bulk" : "")} deleted SCC5Net '{result.ReturnObject.Name}'";
                }
                else
                {
                    message = loggedInUser.UserName + " could not " + (bulk ? "bulk" : "") + " delete an SCC5Net";
                }

                var log = new AuditLog();
                // The action id comes from the db.Action row named DeleteScc5Net.
                log.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("DeleteScc5Net")).Id;
                log.ActionTime = DateTimeOffset.Now;
                log.Deleted = false;
                log.Details = result.MessageList.Count > 0 ? result.MessageList[0] : "";
                log.IpAddress = ipAddress;
                log.Message = message;
                log.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                log.UserFullName = loggedInUser.UserName;
                log.UserId = loggedInUser.Id;
                log.UserName = loggedInUser.UserName;
                log.UserTypeId = (int)Enums.AuditUserType.User;
                // The id is read null-conditionally, so a failed result with no object still
                // produces a row.
                log.Scc5NetId = result.ReturnObject?.Id;
                if (result.Success)
                {
                    // A delete keeps only the before-state. NewValue stays unset, and OldValue is
                    // written only on success.
                    log.OldValue = JsonConvert.SerializeObject(result.ReturnObject);
                }
                db.AuditLog.Add(log);
                // SaveChanges runs before Syslog, so a failed save means the entry is neither
                // stored nor forwarded.
                db.SaveChanges();
                Syslog(log);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create audit log.");
            }
        }
        #endregion
    }
}
