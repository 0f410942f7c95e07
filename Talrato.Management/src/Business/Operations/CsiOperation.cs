/*
 * Drives a CSI device through its HTTPS API for the shared operations in DeviceOperation,
 * supplying endpoint paths, decrypted region credentials and in-room PIN, and CSI-specific queries
 * and audit entries. The CSI being handled is kept in _csi, which only QueryForDevice and
 * QueryFirmwareTask set and most members read, so one of them has to run first. During a firmware
 * upgrade, BeforeFirmwareUpgrade starts two background jobs: a listener for the device's
 * server-sent events that writes progress onto the task row, and a nine-minute keep-alive request.
 * AfterFirmwareUpgrade stops both through a shared token source.
 */
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Talrato.Management.Business.Operations
{
    public class CsiOperation : DeviceOperation
    {
        /// <summary>
        /// Null until a query method runs; BaseAddress, the region values and the log messages all
        /// dereference it.
        /// </summary>
        private Csi _csi;
        /// <summary>
        /// Exists only between BeforeFirmwareUpgrade and AfterFirmwareUpgrade; its token stops both
        /// the event listener and the keep-alive timer.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public CsiOperation(ILogger logger) : base(logger)
        {
        }

        protected override string DeviceType { get { return "CSI"; } }

        protected override string BaseAddress { get { return $"https://{_csi.IpAddress}/api/v1/"; } }

        protected override string NetworkUri { get { return "network"; } }

        protected override string SetCredentialsUri { get { return "security/credentials"; } }

        protected override string InRoomPinUri { get { return "irc/pin/0"; } }

        protected override string InRoomApplyUri { get { return "irc/restart"; } }

        protected override string FirmwareUri { get { return "firmware/version"; } }

        protected override string FirmwareLoadUri { get { return "firmware/load"; } }

        protected override string FirmwareUpgradeUri { get { return "firmware/upgrade"; } }

        protected override string RebootUri { get { return "reboot"; } }

        protected override string SerialNumberUri { get { return "serial-number"; } }

        protected override string FirmwareFilename { get { return "newFirmwareFile"; } }

        /// <summary>
        /// 3000 seconds, which is 50 minutes.
        /// </summary>
        protected override TimeSpan? FirmwareLoadTimeout { get { return TimeSpan.FromSeconds(3000); } }

        protected override string RegionInRoomPin { get { return Crypto.Decrypt(_csi.Region.CsiInRoomPin); } }

        /// <summary>
        /// Produces a body of the form {"pin": "&lt;decrypted region pin&gt;"}.
        /// </summary>
        protected override JObject InRoomPinContent { get { return JObject.FromObject(new { pin = RegionInRoomPin }); } }

        #region Methods

        protected override void QueryForDevice(SccContext db, Guid deviceId)
        {
            // First throws if the CSI is missing or marked deleted.
            _csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == deviceId && !e.Deleted);
        }

        protected override FirmwareTask QueryFirmwareTask(SccContext db, int taskId)
        {
            // Unlike QueryForDevice, this lookup does not filter on Deleted; it takes the CSI from
            // the task's navigation property.
            FirmwareTask task = db.FirmwareTask.Include(e => e.Csi).ThenInclude(e => e.DeviceUpdate).First(e => e.Id == taskId);
            _csi = task.Csi;
            return task;
        }

        protected override List<FirmwareTask> QueryFirmwareTasks(SccContext db)
        {
            // Every unfinished, undeleted task for the current CSI, with each task's batch, that
            // batch's firmware and its sibling tasks.
            return db.FirmwareTask
                .Include(e => e.Csi)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.Firmware)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.FirmwareTask)
                .Where(e => e.CsiId == _csi.Id && !e.Deleted && e.Status != (short)Enums.AsyncTaskStatus.Complete)
                .ToList();
        }

        /// <summary>
        /// Only admin credentials exist for a CSI, so a non-admin request throws. After decrypting,
        /// both values must be empty or both set; for example, a username with an empty password
        /// throws the second error.
        /// </summary>
        protected override void GetRegionCredentials(bool admin, out string username, out string password)
        {
            if (!admin)
            {
                throw new Exception("Failed to get CSI API region credentials");
            }

            username = Crypto.Decrypt(_csi.Region.CsiUsername);
            password = Crypto.Decrypt(_csi.Region.CsiPassword);

            if (String.IsNullOrEmpty(username) && (!String.IsNullOrEmpty(password)))
            {
                throw new Exception("Setting CSI region password requires also setting CSI region username");
            }
            else if ((!String.IsNullOrEmpty(username)) && String.IsNullOrEmpty(password))
            {
                throw new Exception("Setting CSI region username requires also setting CSI region password");
            }
        }

        protected override TalratoDevice Device { get { return _csi; } }

        /// <summary>
        /// Copies the CSI result into a DeviceModel result; ReturnObject is assigned directly, so
        /// the CsiModel itself is passed along.
        /// </summary>
        protected override Result<DeviceModel> MakeResult(bool success)
        {
            Result<CsiModel> result = GetResult(success);
            Result<DeviceModel> deviceResult = new Result<DeviceModel>() { Success = result.Success, ReturnObject = result.ReturnObject };
            deviceResult.MessageList.AddRange(result.MessageList);
            return deviceResult;
        }

        /// <summary>
        /// ReturnObject stays null when no CSI has been loaded; any collected errors become one
        /// entry made by ErrorMessage().
        /// </summary>
        protected Result<CsiModel> GetResult(bool success)
        {
            Result<CsiModel> result = new Result<CsiModel>();
            result.Success = success;
            if (this._csi != null)
            {
                result.ReturnObject = new CsiModel(this._csi);
            }
            if (_errorMessages.Count > 0)
            {
                result.MessageList.Add(ErrorMessage());
            }
            return result;
        }

        #endregion

        #region AuditLog

        protected override void LogCredentialsSet(AuditManager audit, bool success, bool admin = true)
        {
            audit.LogCsiCredentialsSet(GetResult(success));
        }

        protected override void LogInRoomPinSet(AuditManager audit, bool success)
        {
            audit.LogCsiInRoomPinSet(GetResult(success));
        }

        protected override void LogInRoomPinApply(AuditManager audit, bool success)
        {
            audit.LogCsiInRoomPinApply(GetResult(success));
        }

        protected override void LogRetryComplete(AuditManager audit, bool success)
        {
            audit.LogCsiRetryComplete(GetResult(success));
        }

        #endregion

        #region Firmware Upgrade

        /// <summary>
        /// Neither background job is awaited: both keep running on their own until the token is
        /// cancelled or, for the listener, the stream ends.
        /// </summary>
        protected override bool BeforeFirmwareUpgrade(int taskId)
        {
            cancellationTokenSource = new CancellationTokenSource();
            ListenForSse(cancellationTokenSource.Token, taskId);
            KeepSessionAlive(cancellationTokenSource.Token);
            return true;
        }

        /// <summary>
        /// Must follow BeforeFirmwareUpgrade, since the token source is null otherwise; cancelling
        /// here ends both background jobs.
        /// </summary>
        protected override void AfterFirmwareUpgrade()
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;
        }

        /// <summary>
        /// Reads the device's state-change event stream until cancelled or closed, storing the JSON
        /// of each upgradeProgress event on the task row, and clears that text again when listening
        /// ends.
        /// </summary>
        private async Task<bool> ListenForSse(CancellationToken token, int taskId)
        {
            bool ret = true;
            try
            {
                // Each read is parsed by itself; nothing is carried over from one read to the
                // next.
                var eventData = new byte[100];
                var eventDataSpan = new Memory<byte>(eventData);
                using (var sse = await _client.GetStreamAsync($"state-change"))
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Waits for at least 15 bytes and reads at most 100. With
                        // throwOnEndOfStream false, the end of the stream gives fewer bytes
                        // instead of an exception, and none once the device has closed it.
                        int received = await sse.ReadAtLeastAsync(eventDataSpan, 15, false, token);
                        if (received == 0)
                        {
                            break;
                        }
                        string newEvent = Encoding.UTF8.GetString(eventData, 0, received);

                        // If "event:" is absent, eventStart is -1 and the newline search starts at
                        // 0, which the check below rejects.
                        int eventStart = newEvent.IndexOf("event:");
                        // The event line ends at the first newline after "event:"; text before it
                        // may be the rest of an earlier event.
                        int eventEnd = newEvent.IndexOf('\n', eventStart + 1);
                        // Example: the chunk event: upgradeProgress, newline, data: {"percent":40}
                        // gives eventStart 0 and eventEnd 22, so the name is "upgradeProgress" and
                        // the stored JSON is "percent":40.
                        if (eventStart != -1 && eventEnd != -1)
                        {
                            // The +6 skips "event:" (6 characters); Trim removes the whitespace
                            // after it.
                            string eventName = newEvent.Substring(eventStart + 6, eventEnd - eventStart - 6).Trim();
                            if (eventName.Contains("upgradeProgress"))
                            {
                                // The JSON is looked for only after the event line; a missing '{'
                                // makes jsonEnd search from 0, and the check below then rejects
                                // it.
                                int jsonStart = newEvent.IndexOf('{', eventEnd);
                                int jsonEnd = newEvent.IndexOf('}', jsonStart + 1);
                                if (jsonStart != -1 && jsonEnd != -1)
                                {
                                    // Keeps only the text between the first '{' after the event
                                    // line and the next '}', without the braces.
                                    string json = newEvent.Substring(jsonStart + 1, jsonEnd - jsonStart - 1);
                                    _logger.LogDebug($"CSI {_csi.Name}:  {json}");

                                    // Each event opens its own context, because the listener runs
                                    // apart from the upload's work.
                                    using (SccContext db = SccContext.GetDb())
                                    {
                                        FirmwareTask task = db.FirmwareTask.FirstOrDefault(e => e.Id == taskId);
                                        if (task != null)
                                        {
                                            task.ErrorMessage = json;
                                            db.SaveChanges();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException) { /*The SSE stream is cancelled. Do nothing, don't log, it's normal*/ }
            catch (Exception ex)
            {
                // Recorded so that GetResult reports the listener failure in the operation's
                // result.
                _errorMessages.Add(ex.GetBaseException().Message);
                _logger.LogError(ex, $"CSI {_csi.Name} SSE failed");
                ret = false;
            }
            // Runs however listening ended, clearing the progress text left on the task; failures
            // here are ignored.
            try
            {
                using (SccContext db = SccContext.GetDb())
                {
                    FirmwareTask task = db.FirmwareTask.FirstOrDefault(e => e.Id == taskId);
                    if (task != null)
                    {
                        task.ErrorMessage = "";
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// When request firmware version each 9 minutes to keep session alive.
        /// </summary>
        private void KeepSessionAlive(CancellationToken token)
        {
            // The timer first fires 9 minutes after start and then every 9 minutes. Once the token
            // is cancelled, its ticks send nothing and the timer is disposed.
            Task.Factory.StartNew(() => {
                // Each tick sends a synchronous GET to the firmware version path; a failure is
                // only logged and later ticks keep going.
                System.Threading.Timer timer = new System.Threading.Timer(x => {
                    if (!token.IsCancellationRequested)
                    {
                        try
                        {
                            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "firmware/version");
                            using HttpResponseMessage response = _client.Send(request);
                            _logger.LogDebug($"CSI {request.Method} to '{request.RequestUri}' returned {response.StatusCode}");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"CSI {_csi.Name} keep-alive failed");
                        }
                    }
                }, null, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(9));
                // If the token is already cancelled, Register runs the callback at once and the
                // timer is disposed immediately.
                token.Register(() => timer.Dispose());
            }, token);
        }
        #endregion
    }
}
