/*
 * Drives one Mercury sign through its HTTPS REST API as a DeviceOperation: it supplies the
 * endpoint paths, the database queries and the audit hooks the base class calls, and adds
 * configuration export/import plus certificate-authority and image synchronisation. The loaded
 * sign is kept in _sign, which QueryForDevice or QueryFirmwareTask must set before any member that
 * reads it runs. Each public entry point takes the per-sign lock from GetLock, loads the sign,
 * calls Connect, sends requests through SendRequest and calls CleanUp at the end. Failures collect
 * in _errorMessages and come back through ErrorMessage. Certificate-authority and image pushes
 * save a pending update marker before contacting the sign and clear it only on full success, so
 * RetryCustomUpdates can replay them later.
 */
using System.Net.Http.Headers;
using System.Text;
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talrato.Management.Business.Operations
{
    internal class MercurySignOperation(ILogger logger) : DeviceOperation(logger)
    {
        /// <summary>
        /// Sign loaded for the current operation, with Region and DeviceUpdate included when
        /// QueryForDevice loads it; null until one of the query methods has run.
        /// </summary>
        private MercurySign _sign;

        /// <summary>
        /// Every relative URI in this class is resolved against this address, so the sign's stored
        /// IpAddress decides which device is reached, always over HTTPS.
        /// </summary>
        protected override string BaseAddress { get => "https://" + _sign.IpAddress + "/api/v1/"; }
        protected override string NetworkUri { get => "setup/network"; }
        protected override string SetCredentialsUri { get => "setup/security/credentials"; }
        /// <summary>
        /// The in-room PIN members here and below throw NotSupportedException when read, so any
        /// path that uses them fails for this device type instead of calling the sign.
        /// </summary>
        protected override string InRoomPinUri { get => throw new NotSupportedException(); }
        protected override string InRoomApplyUri { get => throw new NotSupportedException(); }
        protected override string FirmwareUri { get => "setup/firmware/version"; }
        protected override string FirmwareLoadUri { get => "setup/firmware/load"; }
        protected override string FirmwareUpgradeUri { get => "setup/firmware/upgrade"; }
        protected override string RebootUri { get => "setup/reboot"; }
        protected override string SerialNumberUri { get => "setup/serial-number"; }
        protected override string FirmwareFilename { get => "newFirmwareFile"; }
        /// <summary>
        /// Loading firmware onto a sign gets a four-minute timeout rather than a shorter default.
        /// </summary>
        protected override TimeSpan? FirmwareLoadTimeout { get => TimeSpan.FromMinutes(4); }
        protected override string RegionInRoomPin { get => throw new NotSupportedException(); }
        protected override JObject InRoomPinContent { get => throw new NotSupportedException(); }

        /// <summary>
        /// First throws InvalidOperationException when no non-deleted sign has this id; that
        /// exception reaches the catch block of the public methods. Region is included for
        /// GetRegionCredentials and DeviceUpdate for the pending-marker checks.
        /// </summary>
        protected override void QueryForDevice(SccContext db, Guid deviceId)
        {
            _sign = db.MercurySign
                .Include(e => e.Region)
                .Include(e => e.DeviceUpdate)
                .First(e => e.Id == deviceId && !e.Deleted);
        }

        /// <summary>
        /// Sets _sign from the task as a side effect, so later calls such as QueryFirmwareTasks and
        /// the audit hooks work on the task's sign. The sign comes with DeviceUpdate only.
        /// </summary>
        protected override FirmwareTask QueryFirmwareTask(SccContext db, int taskId)
        {
            var task = db.FirmwareTask
                .Include(e => e.MercurySign).ThenInclude(e => e.DeviceUpdate)
                .First(e => e.Id == taskId);
            _sign = task.MercurySign;
            return task;
        }

        /// <summary>
        /// Needs _sign already loaded. Returns every non-deleted task for this sign that is not
        /// Complete, with each batch's firmware and sibling tasks loaded.
        /// </summary>
        protected override List<FirmwareTask> QueryFirmwareTasks(SccContext db)
        {
            return db.FirmwareTask
                .Include(e => e.MercurySign)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.Firmware)
                .Include(e => e.FirmwareBatch).ThenInclude(e => e.FirmwareTask)
                .Where(e => e.MercurySignId == _sign.Id && !e.Deleted && e.Status != (int)Enums.AsyncTaskStatus.Complete)
                .ToList();
        }

        /// <summary>
        /// Wraps GetResult in the DeviceModel-typed result the base class expects; the assignment
        /// compiles because MercurySignModel is a DeviceModel. Messages are copied across so none
        /// are lost.
        /// </summary>
        protected override Result<DeviceModel> MakeResult(bool success)
        {
            var res = GetResult(success);
            var result = new Result<DeviceModel>
            {
                Success = res.Success,
                ReturnObject = res.ReturnObject
            };
            result.MessageList.AddRange(res.MessageList);
            return result;
        }

        /// <summary>
        /// Success mirrors the argument alone; ReturnObject stays null when no sign was loaded, and
        /// an error message is added only when _errorMessages has entries, whatever the success
        /// flag says.
        /// </summary>
        protected Result<MercurySignModel> GetResult(bool success)
        {
            var res = new Result<MercurySignModel>
            {
                Success = success
            };
            if (_sign != null)
            {
                res.ReturnObject = new MercurySignModel(_sign);
            }
            if (_errorMessages.Count > 0)
            {
                res.MessageList.Add(ErrorMessage());
            }
            return res;
        }

        protected override void LogCredentialsSet(AuditManager audit, bool success, bool admin = true)
        {
            audit.LogMercurySignCredentialsSet(GetResult(success), admin);
        }

        protected override void LogInRoomPinSet(AuditManager audit, bool success)
        {
            throw new NotSupportedException();
        }

        protected override void LogInRoomPinApply(AuditManager audit, bool success)
        {
            throw new NotSupportedException();
        }

        protected override void LogRetryComplete(AuditManager audit, bool success)
        {
            audit.LogMercurySignRetryComplete(GetResult(success));
        }

        /// <summary>
        /// Picks the admin or API credential pair from the sign's region and runs both through
        /// Crypto.Decrypt. Both empty is accepted and returned as is; exactly one empty throws. For
        /// example, a region with a stored admin username and an empty admin password throws the
        /// second exception when admin is true.
        /// </summary>
        protected override void GetRegionCredentials(bool admin, out string username, out string password)
        {
            if (admin)
            {
                username = Talrato.Fms.Common.Crypto.Decrypt(_sign.Region.MercuryAdminUsername);
                password = Talrato.Fms.Common.Crypto.Decrypt(_sign.Region.MercuryAdminPassword);
            }
            else
            {
                username = Talrato.Fms.Common.Crypto.Decrypt(_sign.Region.MercuryApiUsername);
                password = Talrato.Fms.Common.Crypto.Decrypt(_sign.Region.MercuryApiPassword);
            }
            if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                throw new Exception("Setting Mercury Sign region password requires also setting region username");
            }
            else if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                throw new Exception("Setting Mercury Sign region username requires also setting region password");
            }
        }

        protected override TalratoDevice Device => _sign;
        protected override string DeviceType => "Mercury Sign";

        /// <summary>
        /// Replays each custom update whose marker is still on the sign. The two blocks are
        /// independent, so a certificate-authority failure does not stop the image replay. Each
        /// block writes its own audit entry.
        /// </summary>
        protected override void RetryCustomUpdates(SccContext db, AuditManager audit, List<string> errorMessages)
        {
            if (_sign.DeviceUpdate.Any(e => e.UpdateType == (int)Fms.Data.Utils.Enums.UpdateType.CertificateAuthorities))
            {
                // Cleared so that the audit entry below carries only this push's errors; they are
                // also copied into the caller's list before the next block clears the field again.
                _errorMessages.Clear();
                List<MercuryCertificateAuthorityModel> cas = [];
                // The whole certificate-authority table is pushed, which makes the sign match the
                // current central list, not the list from the original request.
                foreach (MercuryCertificateAuthority ca in db.MercuryCertificateAuthority.ToList())
                {
                    cas.Add(new MercuryCertificateAuthorityModel(ca));
                }
                bool success = DoPushCertificateAuthorities(db, cas);
                errorMessages.AddRange(_errorMessages);
                var res = new Result<MercurySignOpModel>
                {
                    ReturnObject = new MercurySignOpModel(_sign),
                    Success = success
                };
                // Succeeded on the returned model and Success on the result are both set from the
                // same flag; the error message is attached only on failure.
                res.ReturnObject.Succeeded = success;
                if (!res.Success)
                {
                    res.MessageList.Add(ErrorMessage());
                }
                audit.LogMercuryCaSync(res);
            }
            if (_sign.DeviceUpdate.Any(e => e.UpdateType == (int)Fms.Data.Utils.Enums.UpdateType.MercuryImageList))
            {
                _errorMessages.Clear();
                List<MercuryImage> images = [];
                // Each image's content row is fetched by the image's own Id, so the two rows share
                // a key. First throws when one is missing, and that exception leaves this method
                // before the push.
                foreach (MercuryImage image in db.MercuryImage.ToList())
                {
                    image.MercuryImageContent = db.MercuryImageContent.First(e => e.Id == image.Id);
                    images.Add(image);
                }
                bool succeeded = DoPushImageList(db, images);
                errorMessages.AddRange(_errorMessages);
                var res = new Result<MercurySignOpModel>
                {
                    ReturnObject = new MercurySignOpModel(_sign)
                    {
                        Succeeded = succeeded
                    },
                    Success = succeeded
                };
                if (!res.Success)
                {
                    res.MessageList.Add(ErrorMessage());
                }
                audit.LogMercuryImageSync(res);
            }
        }

        /// <summary>
        /// Asks the sign to export the requested sections and stores them as a new MercuryConfig
        /// row. The result is created before Connect, so a failed connection still returns the sign
        /// id and name, while Succeeded is set to true only after the row is saved. On an exception
        /// the result may be null, when the sign lookup itself failed, or partly filled.
        /// </summary>
        internal MercuryConfigModel PullConfig(MercuryConfigRequestModel input)
        {
            MercuryConfigModel res = null;
            using var db = SccContext.GetDb();
            try
            {
                lock (GetLock(input.SignId))
                {
                    QueryForDevice(db, input.SignId);
                    res = new MercuryConfigModel()
                    {
                        MercurySignId = input.SignId,
                        MercurySignName = _sign.Name
                    };
                    if (Connect())
                    {
                        // The same six flags tell the sign which sections to include in its
                        // export.
                        string data = GetOptionsDataJson(
                                                input.Network,
                                                input.PortSecurity,
                                                input.Security,
                                                input.DateTime,
                                                input.Features,
                                                input.Integrations);
                        byte[] body = Encoding.UTF8.GetBytes(data);
                        HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, "setup/export");
                        msg.Content = new ByteArrayContent(body);
                        msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        if (!SendRequest(msg, out string content))
                        {
                            _logger.LogError("Failed to retrieve Mercury Sign export: " + content);
                            // A failed export is logged and leaves Succeeded unset; nothing is
                            // written to the database and no error message is added here.
                            content = null;
                        }
                        else
                        {
                            JsonSerializerOptions options = new()
                            {
                                WriteIndented = true
                            };
                            JsonNode json = JsonNode.Parse(content);
                            MercuryConfig config = new()
                            {
                                Name = (!string.IsNullOrEmpty(input.ConfigName)) ? input.ConfigName : $"{_sign.Name} @{DateTime.UtcNow}",
                                Version = json["version"].ToJsonString(options)
                            };
                            if (input.Network)
                            {
                                config.Network = json["network"].ToJsonString(options);
                            }
                            if (input.PortSecurity)
                            {
                                JsonNode port = json["portSecurity"];
                                // Each non-empty port-security network password goes through
                                // Crypto.Encrypt before storage; PushConfig runs the same fields
                                // through Crypto.Decrypt. This section alone is serialised without
                                // indentation.
                                JsonArray networks = (JsonArray)port["networks"];
                                if (networks != null)
                                {
                                    foreach (JsonNode network in networks)
                                    {
                                        string value = (string)network["password"];
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            network["password"] = Talrato.Fms.Common.Crypto.Encrypt(value);
                                        }
                                    }
                                }
                                config.PortSecurity = port.ToJsonString();
                            }
                            if (input.Security)
                            {
                                JsonNode sec = json["security"];
                                // Same node as sec["snmp"]. The SNMP community, auth key and
                                // privacy key of each manager are run through Crypto.Encrypt, and
                                // empty values stay as they are.
                                JsonNode snmp = json["security"]["snmp"];
                                if (snmp != null)
                                {
                                    JsonArray managers = (JsonArray)snmp["managers"];
                                    foreach (JsonNode manager in managers)
                                    {
                                        string community = (string)manager["Community"];
                                        if (!string.IsNullOrEmpty(community))
                                        {
                                            manager["Community"] = Talrato.Fms.Common.Crypto.Encrypt(community);
                                        }
                                        string authKey = (string)manager["AuthKey"];
                                        if (!string.IsNullOrEmpty(authKey))
                                        {
                                            manager["AuthKey"] = Talrato.Fms.Common.Crypto.Encrypt(authKey);
                                        }
                                        string privKey = (string)manager["PrivKey"];
                                        if (!string.IsNullOrEmpty(privKey))
                                        {
                                            manager["PrivKey"] = Talrato.Fms.Common.Crypto.Encrypt(privKey);
                                        }
                                    }
                                }
                                config.Security = sec.ToJsonString(options);
                            }
                            if (input.DateTime)
                            {
                                JsonNode dt = json["dateTime"];
                                // Both the NTP client keys and the server key go through
                                // Crypto.Encrypt; the clients array and the server node are each
                                // optional.
                                JsonArray clients = (JsonArray)dt["clients"];
                                if (clients != null)
                                {
                                    foreach (JsonNode client in clients)
                                    {
                                        string ntpKey = (string)client["key"];
                                        if (!string.IsNullOrEmpty(ntpKey))
                                        {
                                            client["key"] = Talrato.Fms.Common.Crypto.Encrypt(ntpKey);
                                        }
                                    }
                                }
                                JsonNode server = dt["server"];
                                if (server != null)
                                {
                                    string ntpKey = (string)server["key"];
                                    if (!string.IsNullOrEmpty(ntpKey))
                                    {
                                        server["key"] = Talrato.Fms.Common.Crypto.Encrypt(ntpKey);
                                    }
                                }
                                config.DateTime = dt.ToJsonString(options);
                            }
                            if (input.Features)
                            {
                                config.Features = json["features"].ToJsonString(options);
                            }
                            if (input.Integrations)
                            {
                                config.Integrations = json["integrations"].ToJsonString(options);
                            }
                            // The row is saved inside the lock, and the result is updated from it
                            // only after SaveChanges succeeds.
                            db.MercuryConfig.Add(config);
                            db.SaveChanges();
                            res.Update(config);
                            res.Succeeded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to retrieve Mercury Sign configuration");
                _errorMessages.Add(ex.GetBaseException().Message);
            }
            // CleanUp runs after the try/catch whether the call succeeded, failed or threw.
            CleanUp();
            return res;
        }

        /// <summary>
        /// The target sign comes from signId, not from input.SignId, so a configuration pulled from
        /// one sign can be pushed to another. The stored sections are rebuilt into an import file,
        /// the Crypto.Encrypt step from PullConfig is undone, and the file is posted with the
        /// options as multipart form data.
        /// </summary>
        internal MercuryConfigModel PushConfig(Guid signId, MercuryConfigRequestModel input)
        {
            MercuryConfigModel res = null;
            using var db = SccContext.GetDb();
            try
            {
                lock (GetLock(signId))
                {
                    QueryForDevice(db, signId);
                    // Throws when the configuration is missing or deleted; the exception is caught
                    // below and res stays null.
                    MercuryConfig config = db.MercuryConfig
                                .First(e => e.Id == input.ConfigId && !e.Deleted);
                    res = new MercuryConfigModel(config, _sign.Id, _sign.Name, false);
                    if (Connect())
                    {
                        HttpRequestMessage msg = new(HttpMethod.Post, "setup/import");
                        // These flags tell the sign which sections of the import file to apply,
                        // independently of which sections the stored configuration contains.
                        string opts = GetOptionsDataJson(
                                input.Network,
                                input.PortSecurity,
                                input.Security,
                                input.DateTime,
                                input.Features,
                                input.Integrations);
                        byte[] body = Encoding.UTF8.GetBytes(opts);
                        ByteArrayContent optionsContent = new(body);

                        //Construct the config JSON object
                        string data = "{\"version\": \"\", \"security\": \"\", \"dateTime\": \"\", \"features\": \"\", \"integrations\": \"\"}";
                        JsonNode json = JsonNode.Parse(data);
                        JsonNode version = JsonNode.Parse(config.Version);
                        json["version"] = version;
                        if (!string.IsNullOrEmpty(config.Network))
                        {
                            json["network"] = JsonNode.Parse(config.Network);
                            // The device name is replaced by the target sign's own name, so
                            // importing another sign's network section does not rename this sign.
                            json["network"]["deviceName"] = _sign.Name;
                        }
                        if (!string.IsNullOrEmpty(config.PortSecurity))
                        {
                            json["portSecurity"] = JsonNode.Parse(config.PortSecurity);
                            JsonArray networks = (JsonArray)json["portSecurity"]["networks"];
                            if (networks != null)
                            {
                                foreach (JsonNode network in networks)
                                {
                                    string value = (string)network["password"];
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        // Reverses the Crypto.Encrypt step from PullConfig so that
                                        // the sign receives the plain values it exported.
                                        network["password"] = Talrato.Fms.Common.Crypto.Decrypt(value);
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(config.Security))
                        {
                            json["security"] = JsonNode.Parse(config.Security);
                            JsonNode snmp = json["security"]["snmp"];
                            if (snmp != null)
                            {
                                JsonArray managers = (JsonArray)snmp["managers"];
                                // The SNMP community, auth key and privacy key of each manager are
                                // run back through Crypto.Decrypt; empty values stay untouched.
                                foreach (JsonNode manager in managers)
                                {
                                    string community = (string)manager["Community"];
                                    if (!string.IsNullOrEmpty(community))
                                    {
                                        manager["Community"] = Talrato.Fms.Common.Crypto.Decrypt(community);
                                    }
                                    string authKey = (string)manager["AuthKey"];
                                    if (!string.IsNullOrEmpty(authKey))
                                    {
                                        manager["AuthKey"] = Talrato.Fms.Common.Crypto.Decrypt(authKey);
                                    }
                                    string privKey = (string)manager["PrivKey"];
                                    if (!string.IsNullOrEmpty(privKey))
                                    {
                                        manager["PrivKey"] = Talrato.Fms.Common.Crypto.Decrypt(privKey);
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(config.DateTime))
                        {
                            json["dateTime"] = JsonNode.Parse(config.DateTime);
                            // The NTP client keys and the server key get the same Crypto.Decrypt
                            // step as the SNMP fields above.
                            JsonArray clients = (JsonArray)json["dateTime"]["clients"];
                            if (clients != null)
                            {
                                foreach (JsonNode client in clients)
                                {
                                    string ntpKey = (string)client["key"];
                                    if (!string.IsNullOrEmpty(ntpKey))
                                    {
                                        client["key"] = Talrato.Fms.Common.Crypto.Decrypt(ntpKey);
                                    }
                                }
                            }
                            JsonNode server = json["dateTime"]["server"];
                            if (server != null)
                            {
                                string ntpKey = (string)server["key"];
                                if (!string.IsNullOrEmpty(ntpKey))
                                {
                                    server["key"] = Talrato.Fms.Common.Crypto.Decrypt(ntpKey);
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(config.Features))
                        {
                            json["features"] = JsonNode.Parse(config.Features);
                        }
                        if (!string.IsNullOrEmpty(config.Integrations))
                        {
                            json["integrations"] = JsonNode.Parse(config.Integrations);
                        }
                        byte[] configBody = Encoding.UTF8.GetBytes(json.ToJsonString());
                        ByteArrayContent configFile = new(configBody);

                        using MultipartFormDataContent formData = [];
                        // The sign receives two parts: the rebuilt JSON as a file named
                        // import.json and the section flags as configOptions.
                        formData.Add(configFile, "configFile", "import.json");
                        formData.Add(optionsContent, "configOptions");
                        msg.Content = formData;
                        // Success depends on the HTTP exchange alone; the response body is not
                        // inspected.
                        if (SendRequest(msg, out string content))
                        {
                            res.Succeeded = true;
                        }
                        else
                        {
                            res.Succeeded = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push configuration to Mercury Sign");
                _errorMessages.Add(ex.GetBaseException().Message);
            }
            CleanUp();
            return res;
        }

        /// <summary>
        /// Makes the sign's certificate-authority list match cas. When Connect fails, Succeeded is
        /// not set but the marker stays saved for RetryCustomUpdates. Returns null if the sign
        /// lookup throws.
        /// </summary>
        public MercurySignOpModel PushCertificateAuthorities(Guid signId, List<MercuryCertificateAuthorityModel> cas)
        {
            MercurySignOpModel res = null;
            using var db = SccContext.GetDb();
            try
            {
                lock (GetLock(signId))
                {
                    QueryForDevice(db, signId);
                    // The pending marker is saved before the sign is contacted. If the push fails
                    // or never runs, RetryCustomUpdates finds CertificateAuthorities and pushes again.
                    // DoPushCertificateAuthorities removes the marker only after full success.
                    _sign.AddUpdate(Fms.Data.Utils.Enums.UpdateType.CertificateAuthorities);
                    db.SaveChanges();
                    res = new MercurySignOpModel(_sign);
                    if (Connect())
                    {
                        res.Succeeded = DoPushCertificateAuthorities(db, cas);
                    }
                }
                // ErrorMessage is read after the lock is released and also on success, so the
                // model carries any per-authority failures collected during the push.
                res.ErrorMessage = ErrorMessage();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push certificate authorities to Mercury Sign");
                _errorMessages.Add(ex.GetBaseException().Message);
                if (res != null)
                {
                    res.ErrorMessage = ErrorMessage();
                }
            }
            CleanUp();
            return res;
        }

        /// <summary>
        /// Same pending-marker pattern as PushCertificateAuthorities, using MercuryImageList;
        /// DoPushImageList clears the marker only when every upload succeeds. Each image must
        /// arrive with MercuryImageContent loaded, because the upload reads its bytes.
        /// </summary>
        public MercurySignOpModel PushImageList(Guid signId, List<MercuryImage> images)
        {
            MercurySignOpModel res = null;
            try
            {
                // The context is created inside the try here, so an exception from creating or
                // disposing it is also logged and recorded.
                using var db = SccContext.GetDb();
                lock (GetLock(signId))
                {
                    QueryForDevice(db, signId);
                    _sign.AddUpdate(Fms.Data.Utils.Enums.UpdateType.MercuryImageList);
                    db.SaveChanges();
                    res = new MercurySignOpModel(_sign);
                    if (Connect())
                    {
                        res.Succeeded = DoPushImageList(db, images);
                    }
                }
                res.ErrorMessage = ErrorMessage();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push images to Mercury Sign");
                _errorMessages.Add(ex.GetBaseException().Message);
                if (res != null)
                {
                    res.ErrorMessage = ErrorMessage();
                }
            }
            CleanUp();
            return res;
        }

        /// <summary>
        /// Makes the sign's CA list match cas. It deletes every authority on the sign whose
        /// thumbprint is not in cas, then uploads every entry of cas the sign lacks. An empty cas
        /// therefore removes all authorities from the sign. Single delete or upload failures are
        /// counted and the loop carries on. Any failure leaves the CertificateAuthorities marker in place
        /// for a later retry.
        /// </summary>
        private bool DoPushCertificateAuthorities(SccContext db, List<MercuryCertificateAuthorityModel> cas)
        {
            // Returns false on any exception, on a failed listing or on any failed delete or
            // upload, and in each of these cases the marker stays in place.
            bool ret = false;
            try
            {
                int failures = 0;
                bool getFailed = false;
                HttpRequestMessage msg = new(HttpMethod.Get, "setup/security/authority");
                if (SendRequest(msg, out string responseBody))
                {
                    JsonDocument doc = JsonDocument.Parse(responseBody);
                    List<string> exist = [];
                    foreach (JsonElement e in doc.RootElement.EnumerateArray())
                    {
                        // Sign thumbprints are lowercased, but the comparisons below are exact, so
                        // a model fingerprint matches only when it is lowercase too. For example,
                        // a sign thumbprint "AB12" becomes "ab12"; a model fingerprint "AB12" then
                        // fails to match, so "ab12" is deleted and the certificate is uploaded
                        // again.
                        exist.Add(e.GetProperty("Thumbprint").GetString().ToLower());
                    }
                    // Deletes run before uploads, and each is sent separately, so a failed delete
                    // is counted and the loop carries on to the next one.
                    foreach (string fingerprint in exist)
                    {
                        bool found = false;
                        foreach (MercuryCertificateAuthorityModel ca in cas)
                        {
                            if (ca.Fingerprint == fingerprint)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            Uri suffix = new($"setup/security/authority/{fingerprint}", UriKind.Relative);
                            HttpRequestMessage delReq = new(HttpMethod.Delete, suffix);
                            if (!SendRequest(delReq, out string delRepBody))
                            {
                                failures++;
                                _errorMessages.Add($"Failed to delete certificate authority {fingerprint} from sign {_sign.Name}");
                            }
                        }
                    }
                    foreach (MercuryCertificateAuthorityModel ca in cas)
                    {
                        bool found = false;
                        foreach (string fingerprint in exist)
                        {
                            if (ca.Fingerprint == fingerprint)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            Uri suffix = new("setup/security/authority", UriKind.Relative);
                            HttpRequestMessage uploadReq = new(HttpMethod.Post, suffix);
                            // Each missing authority is sent as PEM text in a form part named
                            // authority, with the file name ca.pem.
                            ByteArrayContent body = new(Encoding.UTF8.GetBytes(ca.Certificate));
                            using MultipartFormDataContent form = [];
                            form.Add(body, "authority", "ca.pem");
                            uploadReq.Content = form;
                            if (!SendRequest(uploadReq, out string uploadRepBody))
                            {
                                failures++;
                                _errorMessages.Add($"Failed to upload certificate authority {ca.Name} to Mercury Sign {_sign.Name}");
                            }
                        }
                    }
                }
                else
                {
                    // When the existing list cannot be read, nothing is deleted or uploaded and
                    // the push is reported as failed.
                    getFailed = true;
                }
                ret = (failures == 0 && !getFailed);
                if (ret)
                {
                    // The marker is cleared only after a clean pass; the change is saved at once
                    // so that a later retry does not repeat the push.
                    _sign.RemoveUpdate(db, Fms.Data.Utils.Enums.UpdateType.CertificateAuthorities);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), $"Failed to push Certificate Authorities to Mercury Sign {_sign.Name}");
                _errorMessages.Add(ex.GetBaseException().Message);
            }
            return ret;
        }

        /// <summary>
        /// Uploads each image in its own request and counts failed ones without stopping. An empty
        /// list sends nothing, returns true and clears the MercuryImageList marker. An exception,
        /// such as a missing MercuryImageContent, stops the remaining uploads and returns false
        /// with the marker kept.
        /// </summary>
        private bool DoPushImageList(SccContext db, List<MercuryImage> images)
        {
            bool ret = false;
            try
            {
                int failures = 0;
                foreach (MercuryImage image in images)
                {
                    Uri suffix = new("setup/features/image/save", UriKind.Relative);
                    HttpRequestMessage msg = new(HttpMethod.Post, suffix);

                    ByteArrayContent body = new(image.MercuryImageContent.Image);
                    using MultipartFormDataContent form = [];
                    // The stored filename is sent as the multipart file name, so it is the name
                    // the sign receives.
                    form.Add(body, "imageFile", image.Filename);
                    msg.Content = form;
                    if (!SendRequest(msg, out string repBody))
                    {
                        failures++;
                        _errorMessages.Add("Failed to upload image " + image.Filename + " to Mercury Sign " + _sign.Name);
                    }
                }
                ret = failures == 0;
                if (ret)
                {
                    _sign.RemoveUpdate(db, Fms.Data.Utils.Enums.UpdateType.MercuryImageList);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push images to Mercury Sign " + _sign.Name);
                _errorMessages.Add(ex.GetBaseException().Message);
            }
            return ret;
        }

        /// <summary>
        /// Builds the section-selection object used by both export and import. For example, all
        /// flags true except features gives {"network": true, "portSecurity": true, "security":
        /// true, "dateTime": true, "features": false, "integrations": true}. The doubled braces are
        /// escaped literal braces in the interpolated string.
        /// </summary>
        private string GetOptionsDataJson(bool network, bool portSecurity, bool security, bool dateTime, bool features, bool integrations)
        {
            return $"{{ \"network\": {((network) ? "true" : "false")}, " +
                    $"\"portSecurity\": {((portSecurity) ? "true" : "false")}, " +
                    $"\"security\": {((security) ? "true" : "false")}, " +
                    $"\"dateTime\": {((dateTime) ? "true" : "false")}, " +
                    $"\"features\": {((features) ? "true" : "false")}, " +
                    $"\"integrations\": {((integrations) ? "true" : "false")} }}";
        }
    }
}
