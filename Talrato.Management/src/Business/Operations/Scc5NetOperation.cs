/*
 * Adapts the generic device operation flow to SCC5Net controllers by supplying endpoint paths,
 * JSON request bodies, response parsers, database queries and audit hooks. The loaded device
 * entity lives in _scc5Net, which QueryForDevice or QueryFirmwareTask fills. The address,
 * credential, pin and result members all read it, so one of those queries must run first. Before a
 * restricted operation, the device's status endpoint is polled until the device is idle on its
 * default network. Results are built as Scc5NetModel and rewrapped as DeviceModel for the base
 * class.
 */
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Net.Http.Headers;

namespace Talrato.Management.Business.Operations
{
    internal class Scc5NetOperation: DeviceOperation
    {
        /// <summary>
        /// Holds the current device with its Region and DeviceUpdate loaded. It is null until a
        /// query method assigns it; GetResult handles that case, but BaseAddress and the content
        /// properties dereference it directly.
        /// </summary>
        private Scc5Net _scc5Net;

        internal Scc5NetOperation(ILogger logger) : base(logger)
        {
        }

        protected override string BaseAddress => $"https://{_scc5Net.IpAddress}/";

        protected override string DeviceType => "SCC5Net";

        protected override string NetworkUri => "networkinfo";

        protected override string SetCredentialsUri => "credentials";

        protected override string InRoomPinUri => "/inroom/pin";

        protected override string InRoomApplyUri => "/config/in-room-settings/apply";

        protected override string FirmwareUri => "firmware";

        protected override string FirmwareLoadUri => "firmware";

        protected override string FirmwareUpgradeUri => "upgrade";

        protected override string RebootUri => "reboot";

        protected override string SerialNumberUri => "config/management";

        protected override string FirmwareFilename => "file";

        protected override TimeSpan? FirmwareLoadTimeout => TimeSpan.FromMinutes(3);

        protected override string RegionInRoomPin => _scc5Net.Region.Scc5NetInRoomPin;

        protected override TalratoDevice Device => _scc5Net;

        /// <summary>
        /// Copies Success, ReturnObject and every message from the typed result into a new
        /// Result&lt;DeviceModel&gt;, so the base class sees the same outcome.
        /// </summary>
        protected override Result<DeviceModel> MakeResult(bool success)
        {
            Result<Scc5NetModel>? result = GetResult(success);
            Result<DeviceModel> ret = new()
            {
                Success = result.Success,
                ReturnObject = result.ReturnObject
            };
            ret.MessageList.AddRange(result.MessageList);
            return ret;
        }

        /// <summary>
        /// Builds the device login body from the stored username, the decrypted device password and
        /// ManagedByAPI set to true.
        /// </summary>
        protected override JObject AuthenticationContent => JObject.FromObject(
            new
            {
                Username = _scc5Net.Username,
                Password = Crypto.Decrypt(_scc5Net.Password),
                ManagedByAPI = true,
            }
        );

        /// <summary>
        /// Sends the region's decrypted in-room pin as NewPin, with PinEnabled set to 0.
        /// </summary>
        protected override JObject InRoomPinContent => JObject.FromObject(
            new
            {
                PinEnabled = 0,
                NewPin = Crypto.Decrypt(_scc5Net.Region.Scc5NetInRoomPin)
            }
        );

        protected override void QueryForDevice(SccContext db, Guid deviceId)
        {
            // Deleted devices are excluded, and First throws when no live device has this id.
            _scc5Net = db.Scc5Net
                .Include(e => e.Region)
                .Include(e => e.DeviceUpdate)
                .First(e => e.Id == deviceId && !e.Deleted);
        }

        protected override FirmwareTask QueryFirmwareTask(SccContext db, int taskId)
        {
            // Unlike QueryForDevice, this does not filter out deleted tasks or load Region, and it
            // replaces _scc5Net with the task's device.
            FirmwareTask ret = db.FirmwareTask
                .Include(e => e.Scc5Net).ThenInclude(e => e.DeviceUpdate)
                .First(e => e.Id == taskId);
            _scc5Net = ret.Scc5Net;
            return ret;
        }

        /// <summary>
        /// Deleted and Complete tasks are left out. Each task carries its batch,
        /// firmware and sibling tasks.
        /// </summary>
        protected override List<FirmwareTask> QueryFirmwareTasks(SccContext db)
        {
            return db.FirmwareTask
                .Include(e => e.Scc5Net)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.Firmware)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.FirmwareTask)
                .Where(e => e.Scc5NetId == _scc5Net.Id && !e.Deleted && e.Status != (short)Enums.AsyncTaskStatus.Complete)
                .ToList();
        }

        protected override HttpMethod InRoomPinMethod => HttpMethod.Post;

        protected Result<Scc5NetModel> GetResult(bool success)
        {
            Result<Scc5NetModel> ret = new()
            {
                Success = success,
            };

            // Without a loaded device, the result carries only the success flag and any messages.
            if (_scc5Net is not null)
            {
                ret.ReturnObject = new Scc5NetModel(_scc5Net);
            }

            // Any pending errors add a single entry built by ErrorMessage.
            if (_errorMessages.Count > 0)
            {
                ret.MessageList.Add(ErrorMessage());
            }

            return ret;
        }

        protected override void LogCredentialsSet(AuditManager audit, bool success, bool admin = true)
        {
            audit.LogScc5NetCredentialsSet(GetResult(success));
        }

        protected override void LogInRoomPinSet(AuditManager audit, bool success)
        {
            audit.LogScc5NetInRoomPinSet(GetResult(success));
        }

        protected override void LogInRoomPinApply(AuditManager audit, bool success)
        {
            audit.LogScc5NetInRoomPinApply(GetResult(success));
        }

        protected override void LogRetryComplete(AuditManager audit, bool success)
        {
            audit.LogScc5NetRetryComplete(GetResult(success));
        }

        protected override void GetRegionCredentials(bool admin, out string username, out string password)
        {
            // Region-level credentials are available only for admin calls; otherwise this throws
            // before reading the region.
            if (!admin)
            {
                throw new Exception("Failed to get SCC5Net API region credentials");
            }

            username = Crypto.Decrypt(_scc5Net.Region.Scc5NetUsername);
            password = Crypto.Decrypt(_scc5Net.Region.Scc5NetPassword);
            // Username and password must be both set or both empty. When both are empty, no
            // exception is thrown and the empty values are returned.
            if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                throw new Exception("Setting SCC5Net region password requires also setting SCC5Net region username");
            }

            if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                throw new Exception("Setting SCC5Net region username requires also setting SCC5Net region password");
            }
        }

        protected override bool BeforeRestrictedOp()
        {
            return WaitForScc5NetReady();
        }

        protected override string ParseFirmwareVersion(string firmwareJson)
        {
            using var json = JsonDocument.Parse(firmwareJson);
            return $"SCC5Net-{json.RootElement.GetProperty("Major").GetInt32()}.{json.RootElement.GetProperty("Minor").GetInt32()}.{json.RootElement.GetProperty("Patch").GetInt32()}.{json.RootElement.GetProperty("Build").GetInt32()}";
        }
        protected override string ParseMacAddress(string networkJson)
        {
            using JsonDocument doc = JsonDocument.Parse(networkJson);
            JsonElement json = doc.RootElement;
            // ToString returns a string element's text, so a string mac comes back without quotes.
            return json.GetProperty("mac").ToString();
        }

        protected override string ParseSerialNumber(string serialNumberJson)
        {
            using JsonDocument doc = JsonDocument.Parse(serialNumberJson);
            // GetString throws if SerialNumber is not a JSON string, and a JSON null gives null.
            return doc.RootElement.GetProperty("SerialNumber").GetString();
        }

        private bool WaitForScc5NetReady()
        {
            // Polls once a minute. The loop ends only when the device reports idle or a status
            // request fails, with no attempt limit.
            TimeSpan retryInterval = new(0, 1, 0);
            while (true)
            {
                if (!SendRequest(new HttpRequestMessage(HttpMethod.Get, "status"), out string? response))
                {
                    return false;
                }

                // Each status field must be present: indexing a missing key yields null, and
                // calling ToObject on it then throws.
                var statusJson = JObject.Parse(response);
                var switching = statusJson["switching"].ToObject<bool>();
                var upgrading = statusJson["upgrading"].ToObject<bool>();
                var currentNetwork = statusJson["current_network"].ToObject<int>();
                // Ready means not switching networks, not upgrading, and current_network equal to
                // 0; for example, current_network 1 keeps the loop waiting.
                if (!switching && !upgrading && currentNetwork == 0)
                {
                    _errorMessages.Clear();//Make sure there are no error messages
                    return true; //Default of network state, no switched to backup network, and SCC5Net is ready
                }

                _logger.LogInformation("Waiting for SCC5Net idle...");
                Thread.Sleep(retryInterval);
            }
        }
    }
}
