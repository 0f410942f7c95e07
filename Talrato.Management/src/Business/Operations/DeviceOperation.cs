/*
 * Runs management operations against one networked device over HTTP and records the outcome in the
 * database and the audit log. Each internal operation follows the same pattern: it opens a
 * SccContext, locks on the device id, loads the device through a subclass query, and logs in with
 * Connect. It then issues requests through SendRequest, saves changes, and finally calls CleanUp
 * to dispose the handler and client. Subclasses supply the URIs, credentials, JSON parsers, audit
 * calls and optional hooks. The shared state is _client, which Connect creates and every request
 * needs, and _errorMessages, which collects failure text. That text later becomes a task's error
 * message or part of a result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Talrato.Management.Business.Operations
{
    /// <summary>
    /// An instance holds a single handler, client and error list as fields. Two operations running
    /// at once on the same instance would therefore replace each other's client and mix their
    /// errors, because the lock taken in each operation is keyed by device id, not by instance.
    /// </summary>
    public abstract class DeviceOperation
    {
        /// <summary>
        /// A new handler is created in every Connect call and disposed in CleanUp.
        /// </summary>
        private SocketsHttpHandler? _handler;
        /// <summary>
        /// Stays null until Connect runs. SendRequest uses it without a null check, so Connect must
        /// come before any request.
        /// </summary>
        protected HttpClient? _client;
        protected ILogger _logger;
        /// <summary>
        /// Failure text builds up across all requests of one operation and is cleared only at
        /// chosen points. CleanUp does not clear it, so anything left over carries into the next
        /// operation run on the same instance.
        /// </summary>
        protected List<string> _errorMessages;

        /// <summary>
        /// Every operation reads Device after its query step. UploadFirmware reads Device.Id
        /// straight after QueryFirmwareTask and does not call QueryForDevice.
        /// </summary>
        protected abstract TalratoDevice Device { get; }
        /// <summary>
        /// Called before CleanUp, while _errorMessages still holds the errors of the current
        /// operation.
        /// </summary>
        protected abstract Result<DeviceModel> MakeResult(bool success);
        protected abstract void QueryForDevice(SccContext db, Guid deviceId);
        protected abstract FirmwareTask QueryFirmwareTask(SccContext db, int taskId);
        protected abstract List<FirmwareTask> QueryFirmwareTasks(SccContext db);
        /// <summary>
        /// The admin flag chooses between the two credential sets. DoSetCredentials sends both
        /// values in its request body, and the signature allows either of them to be null.
        /// </summary>
        protected abstract void GetRegionCredentials(bool admin, out string? username, out string? password);
        protected abstract void LogCredentialsSet(AuditManager audit, bool success, bool admin = true);
        protected abstract void LogInRoomPinSet(AuditManager audit, bool success);
        protected abstract void LogInRoomPinApply(AuditManager audit, bool success);
        protected abstract void LogRetryComplete(AuditManager audit, bool success);
        /// <summary>
        /// Subclasses may override this. DoSetInRoomPin uses it as the verb for the PIN request.
        /// </summary>
        protected virtual HttpMethod InRoomPinMethod => HttpMethod.Put;
        /// <summary>
        /// Only UploadFirmware and RetryUpdates pass this value to Connect. When it is null, the
        /// HttpClient keeps its default timeout.
        /// </summary>
        protected virtual TimeSpan? FirmwareLoadTimeout => null;

        protected abstract string BaseAddress { get; }
        protected abstract string DeviceType { get; }
        protected abstract string NetworkUri { get; }
        protected abstract string SetCredentialsUri { get; }
        protected abstract string InRoomPinUri { get; }
        protected abstract string InRoomApplyUri { get; }
        protected abstract string FirmwareUri { get; }
        protected abstract string FirmwareLoadUri { get; }
        protected abstract string FirmwareUpgradeUri { get; }
        protected abstract string RebootUri { get; }
        protected abstract string SerialNumberUri { get; }
        protected abstract string FirmwareFilename { get; }
        protected abstract string RegionInRoomPin { get; }
        protected abstract JObject InRoomPinContent { get; }
        /// <summary>
        /// When this returns false, DoUploadFirmware and DoApplyInRoomPin return false without
        /// sending anything.
        /// </summary>
        protected virtual bool BeforeRestrictedOp() => true;
        /// <summary>
        /// When this returns false, the upgrade and reboot requests are skipped, but
        /// AfterFirmwareUpgrade still runs because the upload already succeeded.
        /// </summary>
        protected virtual bool BeforeFirmwareUpgrade(int taskId) => true;
        protected virtual void AfterFirmwareUpgrade() { }
        /// <summary>
        /// This is the login body used by Connect. It combines the stored username, the stored
        /// password decrypted back to plain text, and Usertype set to false, unlike the admin flag
        /// DoSetCredentials sends.
        /// </summary>
        protected virtual JObject AuthenticationContent => JObject.FromObject(new
        {
            UserName = Device.Username,
            Password = Crypto.Decrypt(Device.Password),
            Usertype = false
        });

        protected DeviceOperation(ILogger logger)
        {
            _logger = logger;
            _errorMessages = new List<string>();
        }

        /// <summary>
        /// Logs in, then reads the MAC address, firmware version and serial number from the device.
        /// The device is marked registered, and only non-empty values overwrite the stored fields.
        /// For example, if the serial read fails and returns "", the old serial number is kept.
        /// </summary>
        internal Result<DeviceModel> TestConnection(Guid deviceId)
        {
            bool success = false;
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    // The lock object is the interned device id string, so any two operations on
                    // the same device wait for each other.
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);

                        // When login fails, success stays false and the status errors added by
                        // SendRequest remain for MakeResult.
                        if (Connect())
                        {
                            string macAddress = GetMacAddress();
                            string firmware = GetFirmwareVersion();
                            string serialNumber = GetSerialNumber();
                            _logger.LogInformation($"Successfully connected to {DeviceType} '{Device.Name}' with MAC address {macAddress}");
                            // Failures from the three reads are cleared here, so a successful
                            // connection reports no errors even when one of the reads returned
                            // nothing.
                            _errorMessages.Clear();
                            Device.IsRegistered = true;
                            if (!string.IsNullOrEmpty(macAddress))
                                Device.MacAddress = macAddress;
                            if (!string.IsNullOrEmpty(firmware))
                                Device.FirmwareVersion = firmware;
                            if (!string.IsNullOrEmpty(serialNumber))
                                Device.SerialNumber = serialNumber;
                            db.SaveChanges();
                            success = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged by its base exception, which unwraps the
                    // AggregateException that the blocking .Result call in SendRequest produces.
                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + "' connection failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                }
            }

            // The result is built before CleanUp so it is based on the current error list and
            // device.
            var result = MakeResult(success);
            CleanUp();
            return result;
        }

        /// <summary>
        /// Uploads firmware to the device and closes the task. The end time and a final status of
        /// Complete or Error are recorded even when login fails, as long as the task itself could
        /// be loaded.
        /// </summary>
        internal void UploadFirmware(byte[] firmwareContent, string fileName, int taskId)
        {
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    // Runs outside the lock. If loading the task throws, control jumps to the
                    // outer catch and the task record is never updated.
                    FirmwareTask task = QueryFirmwareTask(db, taskId);
                    lock (GetLock(Device.Id))
                    {
                        try
                        {
                            // Uses the firmware timeout because the upload request can run longer
                            // than ordinary calls.
                            if (Connect(FirmwareLoadTimeout))
                            {
                                // The pending firmware update is removed only after the upload,
                                // upgrade and reboot requests all returned 200. The removal is
                                // persisted by the SaveChanges below.
                                if (DoUploadFirmware(firmwareContent, fileName, task, db))
                                    Device.RemoveUpdate(db, UpdateType.Firmware);
                            }
                        }
                        catch (Exception ex)
                        {
                            _errorMessages.Add(ex.GetBaseException().Message);
                            _logger.LogError(ex.GetBaseException(), "Firmware task failed.");
                        }

                        // Reached both after success and after the inner catch, so every loaded
                        // task gets an end time.
                        task.EndTime = DateTime.UtcNow;
                        // Only DoUploadFirmware sets Complete. Any other status, including
                        // InProgress left from earlier, becomes Error.
                        if (task.Status != (short)AsyncTaskStatus.Complete)
                            task.Status = (short)AsyncTaskStatus.Error;
                        // This overwrites the progress text that DoUploadFirmware saved. When no
                        // errors were collected, the message becomes the empty string.
                        task.ErrorMessage = ErrorMessage();

                        db.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures outside the lock block, such as loading the task. No task
                    // fields are changed on this path.
                    _errorMessages.Add(ex.GetBaseException().Message);
                    _logger.LogError(ex.GetBaseException(), "Firmware task failed.");
                }
            }
            CleanUp();
        }

        /// <summary>
        /// Pushes region credentials to the device. When waiting is false, the outcome is written
        /// to the audit log and null is returned. When waiting is true, no audit entry is made and
        /// a result is returned.
        /// </summary>
        internal Result<DeviceModel>? SetCredentials(Guid deviceId, bool waiting = false, bool register = false, bool admin = true)
        {
            bool success = false;
            Result<DeviceModel>? result = null;
            using (SccContext db = SccContext.GetDb())
            {
                // The lock is taken outside the try, so the audit entry or result below is
                // produced while the lock is still held.
                lock (GetLock(deviceId))
                {
                    try
                    {
                        QueryForDevice(db, deviceId);
                        // If login fails, DoSetCredentials is never called and success stays
                        // false.
                        if (Connect())
                            success = DoSetCredentials(db, register, admin);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex.GetBaseException(), $"{DeviceType} '{Device.Name}' {(admin ? "admin" : "API")} credential update failed.");
                        _errorMessages.Add(ex.GetBaseException().Message);
                    }

                    if (!waiting)
                    {
                        AuditManager audit = new AuditManager(db, _logger);
                        LogCredentialsSet(audit, success, admin);
                    }
                    else
                        result = MakeResult(success);
                }
            }

            CleanUp();
            return result;
        }

        /// <summary>
        /// Sets the in-room PIN in two audited steps. The apply request is sent only after the set
        /// request succeeded, and only the apply step decides the return value.
        /// </summary>
        internal bool SetInRoomPin(Guid deviceId)
        {
            bool success = false;
            using (SccContext db = SccContext.GetDb())
            {

                // The audit manager is created before the lock, and both audit calls use the same
                // context as the device changes.
                AuditManager audit = new AuditManager(db, _logger);
                try
                {
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);
                        if (Connect())
                        {
                            bool pinSet = DoSetInRoomPin();
                            LogInRoomPinSet(audit, pinSet);
                            if (pinSet)
                            {
                                // Clears errors from the set step so that anything left afterwards
                                // comes from the apply step.
                                _errorMessages.Clear();
                                success = DoApplyInRoomPin(db);
                                LogInRoomPinApply(audit, success);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also catches exceptions from the device query and from login, such as a
                    // rejected certificate.
                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + "' PIN update failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                }
            }

            CleanUp();
            return success;
        }

        /// <summary>
        /// Applies whichever region updates are pending in Device.DeviceUpdate. Admin credentials
        /// go first, and the other updates run only if the device is registered after that step.
        /// For example, an unregistered device with admin credentials pending is registered by that
        /// step and then receives any pending API credentials and PIN in the same call.
        /// </summary>
        internal void ApplyRegionUpdates(Guid deviceId)
        {
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);

                        if (Connect())
                        {
                            AuditManager audit = new AuditManager(db, _logger);
                            // Pending work is recognised by the update type values in
                            // DeviceUpdate. DoSetCredentials removes the entry once it succeeds.
                            if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionAdminCredentials))
                            {
                                // The register flag is on only for an unregistered device. In that
                                // case the credential step also reads the device details and sets
                                // IsRegistered.
                                bool result = DoSetCredentials(db, !Device.IsRegistered);
                                LogCredentialsSet(audit, result);
                            }

                            // Checked after the admin step, so a registration made just above
                            // already counts here.
                            if (Device.IsRegistered)
                            {
                                if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionApiCredentials))
                                {
                                    // Errors are cleared before each later step so that each step
                                    // starts with an empty list.
                                    _errorMessages.Clear();
                                    bool result = DoSetCredentials(db, false, false);
                                    LogCredentialsSet(audit, result, false);
                                }

                                if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionInRoomPin))
                                {
                                    _errorMessages.Clear();
                                    bool pinSet = DoSetInRoomPin();
                                    LogInRoomPinSet(audit, pinSet);
                                    if (pinSet)
                                    {
                                        _errorMessages.Clear();
                                        bool result = DoApplyInRoomPin(db);
                                        LogInRoomPinApply(audit, result);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Outcomes are reported only through the log and _errorMessages, because this
                    // method returns nothing.
                    _logger.LogError(ex.GetBaseException(), DeviceType + " " + Device.Name + " region updates failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                }
            }
            CleanUp();
        }

        /// <summary>
        /// Reads only the firmware version. An empty reply leaves the stored value unchanged and
        /// nothing is saved.
        /// </summary>
        internal void UpdateFirmwareVersion(Guid deviceId)
        {
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);

                        if (Connect())
                        {
                            string firmware = GetFirmwareVersion();
                            if(!String.IsNullOrEmpty(firmware))
                            {
                                Device.FirmwareVersion = firmware;
                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + " read firmware version failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                }
            }

            CleanUp();
        }

        /// <summary>
        /// Same flow as UpdateFirmwareVersion, but for the serial number. GetSerialNumber logs read
        /// failures without adding them to the error list.
        /// </summary>
        internal void UpdateSerialNumber(Guid deviceId)
        {
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);

                        if (Connect())
                        {
                            string serialNumber = GetSerialNumber();
                            if (!String.IsNullOrEmpty(serialNumber))
                            {
                                Device.SerialNumber = serialNumber;
                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + " read serial number failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                }
            }

            CleanUp();
        }

        /// <summary>
        /// Re-runs every pending update for the device and audits one overall outcome. Each step's
        /// errors are copied into a local list, because _errorMessages is cleared between steps.
        /// The result of every step is combined into success with &amp;=, so one failed step marks
        /// the whole retry as failed.
        /// </summary>
        internal void RetryUpdates(Guid deviceId)
        {
            using (SccContext db = SccContext.GetDb())
            {
                AuditManager audit = new AuditManager(db, _logger);
                // Starts as true so that a device with nothing pending is audited as successful.
                bool success = true;
                // Gathers the messages of all steps and passes them to RetryCustomUpdates.
                List<string> errors = new List<string>();
                try
                {
                    lock (GetLock(deviceId))
                    {
                        QueryForDevice(db, deviceId);

                        // When nothing is pending, no connection is made and success stays true,
                        // so the retry is audited as successful. A refused login fails the retry.
                        if (Device.DeviceUpdate.Count > 0 && (success = Connect(FirmwareLoadTimeout)))
                        {
                            if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionAdminCredentials))
                            {
                                // As in ApplyRegionUpdates, setting admin credentials on an
                                // unregistered device also registers it, which lets the steps
                                // below run.
                                bool result = DoSetCredentials(db, !Device.IsRegistered);
                                success &= result;
                                // Copies this step's messages before a later step clears the
                                // shared list.
                                errors.AddRange(_errorMessages);
                                LogCredentialsSet(audit, result);
                            }

                            if (Device.IsRegistered)
                            {
                                if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionApiCredentials))
                                {
                                    _errorMessages.Clear();
                                    bool result = DoSetCredentials(db, false, false);
                                    success &= result;
                                    errors.AddRange(_errorMessages);
                                    LogCredentialsSet(audit, result, false);
                                }

                                if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.RegionInRoomPin))
                                {
                                    // Cleared before the set request so the copy below holds only
                                    // the set step's messages.
                                    _errorMessages.Clear();
                                    bool result = DoSetInRoomPin();
                                    success &= result;
                                    errors.AddRange(_errorMessages);
                                    LogInRoomPinSet(audit, result);

                                    // Cleared again so that messages from the apply step are not
                                    // copied twice.
                                    _errorMessages.Clear();
                                    if (result)
                                    {
                                        bool pinApplied = DoApplyInRoomPin(db);
                                        success &= pinApplied;
                                        errors.AddRange(_errorMessages);
                                        LogInRoomPinApply(audit, pinApplied);
                                    }
                                }

                                // Retries the firmware upgrade using the newest pending task and
                                // closes that task and its batch.
                                if (Device.DeviceUpdate.Any(e => e.UpdateType == (int)UpdateType.Firmware))
                                {
                                    _errorMessages.Clear();
                                    bool localSuccess = false;
                                    // The subclass chooses which tasks count as pending for this
                                    // device.
                                    List<FirmwareTask> tasks = QueryFirmwareTasks(db);
                                    Result<FirmwareBatchModel> result = new Result<FirmwareBatchModel>();
                                    // With no pending task, the stale firmware update is removed.
                                    // Success is left unchanged here, but the message still
                                    // reaches the audited batch result.
                                    if (tasks.Count == 0)
                                    {
                                        _errorMessages.Add("There is no firmware update pending.");
                                        Device.RemoveUpdate(db, UpdateType.Firmware);
                                        db.SaveChanges();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Picks the task whose batch was created last. The
                                            // comparison is strict, so on equal dates the first
                                            // task in the list wins. A batch created at
                                            // DateTime.MinValue can never be chosen, which leaves
                                            // task null. For example, if batch A was created
                                            // before batch B, B's task is used.
                                            FirmwareTask? task = null;
                                            DateTime latestCreation = DateTime.MinValue;
                                            foreach (FirmwareTask candidate in tasks)
                                            {
                                                if (candidate.FirmwareBatch.DateCreated > latestCreation)
                                                {
                                                    latestCreation = candidate.FirmwareBatch.DateCreated;
                                                    task = candidate;
                                                }
                                            }

                                            if (task == null)
                                            {
                                                _errorMessages.Add("Can't find a firmware update.");
                                            }
                                            else
                                            {
                                                // Resets the task and batch to InProgress and saves
                                                // before the upload, so the database shows the retry
                                                // as running while the requests are in progress.
                                                task.FirmwareBatch.Status = (short)AsyncTaskStatus.InProgress;
                                                task.FirmwareBatch.DateCompleted = null;
                                                task.StartTime = DateTime.UtcNow;
                                                task.EndTime = null;
                                                task.Status = (short)AsyncTaskStatus.InProgress;
                                                task.ErrorMessage = String.Empty;
                                                db.SaveChanges();
                                                FirmwareContent firmwareContent;
                                                try
                                                {
                                                    // Loads the file bytes through the firmware record.
                                                    // An exception here is caught below, so the task
                                                    // still gets closed.
                                                    firmwareContent = task.FirmwareBatch.Firmware.GetFirmwareContent(db);
                                                    if (DoUploadFirmware(firmwareContent.Content, task.FirmwareBatch.Firmware.FileName, task, db))
                                                    {
                                                        Device.RemoveUpdate(db, UpdateType.Firmware);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + "' firmware update failed.");
                                                    _errorMessages.Add(ex.GetBaseException().Message);
                                                }

                                                task.EndTime = DateTime.UtcNow;
                                                // Complete is set only by DoUploadFirmware once the
                                                // reboot request is accepted. Any other value is
                                                // recorded as Error.
                                                if (task.Status != (short)AsyncTaskStatus.Complete)
                                                {
                                                    task.Status = (short)AsyncTaskStatus.Error;
                                                }
                                                else
                                                {
                                                    localSuccess = true;
                                                }
                                                // Replaces the progress text with the joined errors.
                                                // When no errors were collected, it is empty.
                                                task.ErrorMessage = ErrorMessage();
                                                // The batch is marked Complete whatever the task
                                                // outcome was.
                                                task.FirmwareBatch.DateCompleted = DateTime.UtcNow;
                                                task.FirmwareBatch.Status = (short)AsyncTaskStatus.Complete;
                                                db.SaveChanges();
                                                // The result carries the batch state just saved,
                                                // with its status set to Complete.
                                                result.ReturnObject = new FirmwareBatchModel(task.FirmwareBatch);
                                                // A task that did not reach Complete makes the whole
                                                // retry fail.
                                                success &= localSuccess;
                                                errors.AddRange(_errorMessages);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + "' firmware update failed.");
                                            _errorMessages.Add(ex.GetBaseException().Message);
                                            success = false;
                                        }
                                    }

                                    // Joins every firmware-step error into one message on the
                                    // audited result.
                                    if (_errorMessages.Count > 0)
                                        result.MessageList.Add(ErrorMessage());
                                    // Written in every firmware case, including the case with no
                                    // tasks, where ReturnObject is left unset.
                                    audit.LogFirmwareBatchEnd(result);
                                }

                                // Hook for subclass-specific updates. It runs only for registered
                                // devices, while the lock is held and the login session is still
                                // open, and receives the errors gathered so far.
                                RetryCustomUpdates(db, audit, errors);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.GetBaseException(), DeviceType + " '" + Device.Name + " retry updates failed.");
                    _errorMessages.Add(ex.GetBaseException().Message);
                    success = false;
                }

                // Audited whether the retry succeeded, failed or had nothing to do.
                LogRetryComplete(audit, success);
            }

            CleanUp();
        }

        /// <summary>
        /// Sends three POST requests in a fixed order: upload the file, start the upgrade, then
        /// reboot. Each request is sent only if the one before returned 200. Progress text is
        /// written to task.ErrorMessage and saved after each step. For example, if the upgrade
        /// request fails, the text stays at "Firmware uploaded; starting upgrade", the status is
        /// not set, and the caller records Error.
        /// </summary>
        protected bool DoUploadFirmware(byte[] firmwareContent, string fileName, FirmwareTask task, SccContext db)
        {
            bool success = false;

            if (BeforeRestrictedOp())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, FirmwareLoadUri);
                bool localSuccess;
                string response;
                using (var content = new MultipartFormDataContent())
                {
                    // The multipart field name comes from the subclass, and the file name is the
                    // one passed in by the caller.
                    content.Add(new ByteArrayContent(firmwareContent), FirmwareFilename, fileName);
                    request.Content = content;

                    localSuccess = SendRequest(request, out response);
                }

                if (localSuccess)
                {
                    task.ErrorMessage = "Firmware uploaded; starting upgrade";
                    db.SaveChanges();

                    // The hook receives the task id, and returning false stops the process before
                    // the upgrade request.
                    if (BeforeFirmwareUpgrade(task.Id))
                    {
                        request = new HttpRequestMessage(HttpMethod.Post, FirmwareUpgradeUri);
                        request.Content = null;
                        if (SendRequest(request, out _))
                        {
                            task.ErrorMessage = "Firmware upgrade succeeded.  Rebooting";
                            db.SaveChanges();

                            request = new HttpRequestMessage(HttpMethod.Post, RebootUri);
                            request.Content = null;
                            if (SendRequest(request, out _))
                            {
                                task.ErrorMessage = "Reboot request sent.";
                                db.SaveChanges();
                                // Set after the last SaveChanges, so this status reaches the
                                // database only when the caller saves.
                                task.Status = (short)AsyncTaskStatus.Complete;
                                success = true;
                            }
                        }
                    }

                    // Runs whenever the upload succeeded, whatever happened with the hook, the
                    // upgrade or the reboot. It does not run when the upload failed.
                    AfterFirmwareUpgrade();
                }
            }

            return success;
        }

        /// <summary>
        /// Posts the region credentials to the device. On success it clears the matching pending
        /// update and can also register the device. Exceptions are caught here and reported as
        /// false, so the callers' catch blocks never see them.
        /// </summary>
        protected bool DoSetCredentials(SccContext db, bool register = false, bool admin = true)
        {
            bool success = false;
            try
            {
                string? username, password;
                GetRegionCredentials(admin, out username, out password);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, SetCredentialsUri);

                // Usertype is set to the admin flag, so the same endpoint sets either the admin or
                // the API credentials.
                var content = new
                {
                    UserName = username,
                    Password = password,
                    Usertype = admin
                };

                JObject jContent = JObject.FromObject(content);
                byte[] bytes = Encoding.UTF8.GetBytes(jContent.ToString());
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                string response;
                if (SendRequest(request, out response))
                {
                    // Only admin credentials are stored on the device, with the password
                    // encrypted, and only when both values are non-empty. This keeps Connect's
                    // next login in line with the device.
                    if (admin && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        Device.Username = username;
                        Device.Password = Crypto.Encrypt(password);
                    }
                    // Removes the pending update for the type just applied, whether admin or API.
                    Device.RemoveUpdate(db, admin ? UpdateType.RegionAdminCredentials : UpdateType.RegionApiCredentials);
                    db.SaveChanges();

                    // Reads the device details over the same session after the credential change.
                    // Empty replies leave the stored values unchanged.
                    if (register)
                    {
                        string macAddress = GetMacAddress();
                        string firmware = GetFirmwareVersion();
                        string serialNumber = GetSerialNumber();
                        if (!string.IsNullOrEmpty(macAddress))
                            Device.MacAddress = macAddress;
                        if (!string.IsNullOrEmpty(firmware))
                            Device.FirmwareVersion = firmware;
                        if (!string.IsNullOrEmpty(serialNumber))
                            Device.SerialNumber = serialNumber;
                        Device.IsRegistered = true;
                        db.SaveChanges();
                    }
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to set credentials for {DeviceType} {(admin ? "admin" : "api")} user.");
                _errorMessages.Add(ex.GetBaseException().Message);
            }

            return success;
        }

        /// <summary>
        /// Sends the subclass's PIN body with the subclass's verb. Unlike DoSetCredentials, it does
        /// not catch exceptions, so any exception goes to the caller's catch block.
        /// </summary>
        protected bool DoSetInRoomPin()
        {
            HttpRequestMessage request = new HttpRequestMessage(InRoomPinMethod, InRoomPinUri);
            JObject jContent = JObject.FromObject(InRoomPinContent);
            byte[] bytes = Encoding.UTF8.GetBytes(jContent.ToString());
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return SendRequest(request, out _);
        }

        /// <summary>
        /// Applies a PIN that was already set. The pending PIN update is removed only when the
        /// device returns 200.
        /// </summary>
        protected bool DoApplyInRoomPin(SccContext db)
        {
            bool success = false;
            if (BeforeRestrictedOp())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, InRoomApplyUri);
                if (SendRequest(request, out _))
                {
                    Device.RemoveUpdate(db, UpdateType.RegionInRoomPin);
                    db.SaveChanges();
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Returns "" when the request fails or the parse throws. A parse error, such as a missing
        /// JSON property, is added to the error list.
        /// </summary>
        protected string GetMacAddress()
        {
            string macAddress = "";
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, NetworkUri);
                if (SendRequest(request, out string response))
                {
                    macAddress = ParseMacAddress(response);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to get {DeviceType} '{Device.Name}' MAC address");
                _errorMessages.Add(ex.GetBaseException().Message);
            }

            return macAddress;
        }

        /// <summary>
        /// Same pattern as GetMacAddress, reading the current firmware version.
        /// </summary>
        protected string GetFirmwareVersion()
        {
            string firmwareVersion = "";
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, FirmwareUri);
                if (SendRequest(request, out string response))
                {
                    firmwareVersion = ParseFirmwareVersion(response);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to get {DeviceType} '{Device.Name}' firmware version");
                _errorMessages.Add(ex.GetBaseException().Message);
            }

            return firmwareVersion;
        }

        /// <summary>
        /// Same pattern, except that exceptions are only logged and never added to _errorMessages,
        /// so they do not show up in results.
        /// </summary>
        protected string GetSerialNumber()
        {
            string serialNumber = "";
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, SerialNumberUri);
                if (SendRequest(request, out string response))
                {
                    serialNumber = ParseSerialNumber(response);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to get {DeviceType} '{Device.Name}' serial number");
            }

            return serialNumber;
        }

        /// <summary>
        /// Builds a fresh handler and client, then logs in. Certificates are checked by
        /// ValidateRemoteCertificate, and on non-Windows hosts the chain policy from
        /// CertificateUtils is also applied. The return value is true only when the login POST
        /// returns 200.
        /// </summary>
        protected bool Connect(TimeSpan? timeout = null)
        {
            _handler = new SocketsHttpHandler();
            _handler.SslOptions.RemoteCertificateValidationCallback += ValidateRemoteCertificate;

            // Crypto.Windows chooses whether the custom certificate authority policy is set on the
            // handler.
            if (!Crypto.Windows)
            {
                _handler.SslOptions.CertificateChainPolicy = CertificateUtils.GetCertificateAuthorityPolicy();
            }

            _client = new HttpClient(_handler);
            // A null timeout leaves the HttpClient default in place.
            if (timeout != null)
                _client.Timeout = timeout.Value;
            _client.BaseAddress = new Uri(BaseAddress);
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The relative URI "login" is resolved against BaseAddress, just like every other
            // relative URI sent through this client.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "login");
            byte[] bytes = Encoding.UTF8.GetBytes(AuthenticationContent.ToString());
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return SendRequest(request, out _);
        }

        /// <summary>
        /// Sends the request and blocks until it completes. Only status 200 counts as success, so
        /// 201 or 204 are reported as failures. The response body is always returned as text, and
        /// on failure the reason is added to _errorMessages. Transport failures, including rejected
        /// certificates and timeouts, are not caught here and surface as an AggregateException from
        /// .Result.
        /// </summary>
        protected bool SendRequest(HttpRequestMessage request, out string jsonResponse)
        {
            bool success = false;
            jsonResponse = string.Empty;
            HttpResponseMessage httpResponse = _client.SendAsync(request).Result;
            success = httpResponse.StatusCode == HttpStatusCode.OK;
            if (success)
            {
                _logger.LogInformation($"{DeviceType} '{Device.Name}' {request.Method} to '{request.RequestUri}' completed successfully");
            }
            else
            {
                string error = $"{DeviceType} '{Device.Name}' {request.Method} to  '{request.RequestUri}' failed with status code {httpResponse.StatusCode}.";
                _logger.LogError(error);
                _errorMessages.Add(error);
            }
            // The body is read for both outcomes, because callers parse it on success and the
            // error branch below uses it on failure.
            if (httpResponse.Content != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    httpResponse.Content.CopyToAsync(ms).Wait();

                    if (ms.Length > 0)
                    {
                        ms.Position = 0;
                        StreamReader sr = new StreamReader(ms);
                        jsonResponse = sr.ReadToEnd();
                        sr.Close();
                        // Tries to read an ErrorMessage property from the body. If the body is not
                        // JSON or has no such property, the raw body is recorded instead. For
                        // example, {"ErrorMessage":"Bad pin"} becomes "... error message:  Bad
                        // pin".
                        if (!success)
                        {
                            try
                            {
                                var obj = JsonDocument.Parse(jsonResponse);
                                string error;
                                error = $"{DeviceType} '{Device.Name}' error message:  {obj.RootElement.GetProperty("ErrorMessage").GetString()}";
                                _logger.LogError(error);
                                _errorMessages.Add(error);
                            }
                            catch (Exception)
                            {
                                string error = $"{DeviceType} '{Device.Name}' error response:\r\n{jsonResponse}";
                                _logger.LogError(error);
                                _errorMessages.Add(error);
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Rejects the connection when no certificate was presented. Other policy errors are
        /// collected, and then the device's Trusted flag decides the outcome. A trusted device has
        /// the errors logged as information and the connection accepted. An untrusted device has
        /// them added to _errorMessages and the connection rejected, which makes SendAsync throw
        /// inside the calling operation.
        /// </summary>
        protected bool ValidateRemoteCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                string error = "Remote certificate not available";
                _errorMessages.Add(error);
                _logger.LogError(error);
                return false;
            }

            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                List<string> errors = new List<string>();

                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                {
                    errors.Add("Remote certificate name mismatch.");
                }

                // Chain details are added only when the chain and its status array are available.
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && chain?.ChainStatus != null)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        errors.Add($"Remote certificate chain error: {status.StatusInformation}");
                    }
                }
                if (Device != null && Device.Trusted)
                {
                    foreach (string error in errors)
                    {
                        _logger.LogInformation(error);
                    }
                }
                else
                {
                    _errorMessages.AddRange(errors);
                    // Logs the whole list, so errors collected earlier in the same operation are
                    // logged again here.
                    foreach (string error in _errorMessages)
                    {
                        _logger.LogError(error);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins the collected errors with CRLF. For example, ["a","b"] gives "a\r\nb", and an
        /// empty list gives "".
        /// </summary>
        protected string ErrorMessage()
        {
            string message = string.Empty;
            foreach (string errorMessage in _errorMessages)
            {
                if (message != string.Empty)
                {
                    message += "\r\n";
                }
                message += errorMessage;
            }

            return message;
        }

        /// <summary>
        /// Disposes the handler and then the client, setting both to null. This makes a second
        /// CleanUp do nothing and means the next Connect starts from scratch.
        /// </summary>
        protected void CleanUp()
        {
            if (_handler != null)
            {
                _handler.Dispose();
                _handler = null;
            }

            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        /// <summary>
        /// String.Intern returns the same string instance for equal text across the whole process.
        /// As a result, every DeviceOperation locks on one shared object per device id, and
        /// operations on different devices do not block each other.
        /// </summary>
        protected object GetLock(Guid deviceId)
        {
            return String.Intern(deviceId.ToString());
        }

        /// <summary>
        /// Returns the address of the first enabled entry in "interfaces", or "" if none is
        /// enabled. A missing property throws, and GetMacAddress catches it.
        /// </summary>
        protected virtual string ParseMacAddress(string networkJson)
        {
            using var doc = JsonDocument.Parse(networkJson);
            foreach (JsonElement e in doc.RootElement.GetProperty("interfaces").EnumerateArray())
            {
                if (e.GetProperty("enabled").GetBoolean())
                {
                    return e.GetProperty("address").GetString();
                }
            }
            return "";
        }

        /// <summary>
        /// Expects a top-level "currentVersion" string. Subclasses can override this for other
        /// response shapes.
        /// </summary>
        protected virtual string ParseFirmwareVersion(string firmwareJson)
        {
            using var doc = JsonDocument.Parse(firmwareJson);
            return doc.RootElement.GetProperty("currentVersion").GetString();
        }

        /// <summary>
        /// Expects a top-level "serialNumber" string. A parse failure is caught by GetSerialNumber.
        /// </summary>
        protected virtual string ParseSerialNumber(string serialNumberJson)
        {
            using var doc = JsonDocument.Parse(serialNumberJson);
            return doc.RootElement.GetProperty("serialNumber").GetString();
        }

        /// <summary>
        /// Does nothing by default. Subclasses can add retry steps, which run after the built-in
        /// ones while the lock and the session are still held.
        /// </summary>
        protected virtual void RetryCustomUpdates(SccContext db, AuditManager audit, List<string> errorMessages)
        {
        }
    }
}
