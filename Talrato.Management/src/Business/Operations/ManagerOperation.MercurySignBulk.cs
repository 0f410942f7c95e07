/*
 * Manager-side operations for Mercury Sign devices: pushing firmware to many signs, soft-deleting
 * signs, moving signs between regions, retrying pending updates, reading and pushing sign
 * configurations, and managing certificate authorities. Each method builds a Result, works through
 * the shared `db` context, and catches every exception, logging its base exception and adding that
 * message to MessageList so callers get Success left unset rather than a throw. Database changes
 * are saved before any background Task.Run is started, and those background operations receive
 * only IDs. Configuration pull and push instead block on their task results, so those calls return
 * only after the device calls finish.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Expects "mercurySignIds" as a string array and "firmwareId" as an int. It checks the
        /// firmware, gathers the matching non-deleted signs, creates one batch with one task per
        /// sign, saves, and then starts the batch in the background. The returned model describes
        /// the queued batch, not installation results.
        /// </summary>
        internal Result<FirmwareBatchModel> BulkPushMercurySignFirmware(JObject input)
        {
            var result = new Result<FirmwareBatchModel>();
            var signList = new List<MercurySign>();

            try
            {
                // A missing key gives a null token, and a bad number or GUID string throws during
                // parsing; the catch reports it, and nothing is saved because SaveChanges has not
                // run yet.
                var signIds = input["mercurySignIds"].ToObject<string[]>();
                int firmwareId = int.Parse(input["firmwareId"].ToString());

                var firmware = db.Firmware.FirstOrDefault(e => e.Id == firmwareId);
                if (firmware == null)
                {
                    result.MessageList.Add("Firmware not found.");
                    return result;
                }

                // The firmware's Version field must equal the Mercury Sign hardware value, so
                // firmware for other hardware is refused before any sign is loaded.
                if (firmware.Version != (short)HardwareVersion.MercurySign)
                {
                    result.MessageList.Add("Can't assign this firmware to product Mercury Sign.");
                    return result;
                }

                // IDs are not de-duplicated, so an ID listed twice is looked up twice and can add
                // two entries to signList, giving two tasks.
                foreach (var id in signIds)
                {
                    Guid signId = Guid.Parse(id);
                    var sign = db.MercurySign
                        .Include(e => e.Region)
                        .Include(e => e.DeviceUpdate)
                        .FirstOrDefault(e => e.Id == signId && !e.Deleted);
                    if (sign != null)
                    {
                        signList.Add(sign);
                    }
                    else
                    {
                        // A missing or deleted sign only adds a message and does not stop the
                        // call, so a successful result can still carry these per-ID messages.
                        result.MessageList.Add($"Can't find Mercury Sign with Id={signId}");
                    }
                }

                if (signList.Count == 0)
                {
                    // Inserted at index 0 so the summary comes first; for IDs [A, B], both
                    // missing, the list becomes the summary, then the message for A, then the
                    // message for B.
                    result.MessageList.Insert(0, "Can't find any Mercury Signs to update.");
                    return result;
                }

                // The batch and its tasks all start in NotStarted status; each task is linked to
                // the batch both by navigation property and through the collection, and carries
                // the sign both as ID and entity.
                var batch = new FirmwareBatch();
                batch.DateCreated = DateTime.UtcNow;
                batch.FirmwareId = firmwareId;
                batch.Status = (short)AsyncTaskStatus.NotStarted;
                batch.FirmwareTask = new List<FirmwareTask>();
                batch.Deleted = false;

                foreach (var sign in signList)
                {
                    var task = new FirmwareTask();
                    task.FirmwareBatch = batch;
                    task.Deleted = false;
                    task.Status = (short)AsyncTaskStatus.NotStarted;
                    task.MercurySignId = sign.Id;
                    task.MercurySign = sign;
                    batch.FirmwareTask.Add(task);
                    // Called before SaveChanges, so whatever it records on the tracked sign is
                    // saved together with the batch.
                    sign.AddUpdate(UpdateType.Firmware);
                }

                db.FirmwareBatch.Add(batch);
                // The save must come before Task.Run because the background run receives only
                // batch.Id and reads the batch from storage by that ID.
                db.SaveChanges();

                var op = new MercurySignBatchOperation(_logger);
                // Not awaited, so this method returns while the batch may still be running, and
                // nothing that happens inside the run reaches this result.
                Task.Run(() => { op.RunFirmwareBatch(batch.Id); });

                result.ReturnObject = new FirmwareBatchModel(batch);
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk push Mercury Sign firmware.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Takes a JSON array of sign ID strings and marks each sign as deleted. First throws for
        /// an unknown ID, which jumps to the catch before SaveChanges, so no deletion from this
        /// call is saved. Signs already marked deleted are not filtered out and are processed
        /// again.
        /// </summary>
        internal Result<List<MercurySignModel>> BulkDeleteMercurySigns(JArray input)
        {
            var result = new Result<List<MercurySignModel>>();
            var modelList = new List<MercurySignModel>();

            try
            {
                var signIds = input.ToObject<string[]>();

                foreach (var id in signIds)
                {
                    Guid signId = Guid.Parse(id);
                    var sign = db.MercurySign
                        .Include(e => e.Region)
                        .Include(e => e.DeviceUpdate)
                        .First(e => e.Id == signId);

                    // A soft delete: the row stays, and the other sign lookups here exclude it
                    // with their !e.Deleted filter.
                    sign.Deleted = true;
                    sign.RemoveAllUpdates(db);
                    // The model is built from the in-memory entity, so it already shows Deleted as
                    // true before the save.
                    modelList.Add(new MercurySignModel(sign));
                }

                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = modelList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk delete Mercury Signs.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Expects "signIds" and "regionId". The out dictionary is assigned first so callers always
        /// receive it. It gets an entry for every sign processed, including signs already in the
        /// target region. If the call fails midway, it keeps the entries added so far even though
        /// nothing was saved.
        /// </summary>
        internal Result<List<MercurySignModel>> BulkUpdateMercurySignRegion(JObject input, out Dictionary<Guid, RegionModel> regionsBeforeChange)
        {
            var result = new Result<List<MercurySignModel>>();
            var modelList = new List<MercurySignModel>();
            regionsBeforeChange = new Dictionary<Guid, RegionModel>();

            try
            {
                string[] signIds = input["signIds"].ToObject<string[]>();

                Guid regionId = Guid.Parse(input["regionId"].ToString());
                var region = db.Region
                    .FirstOrDefault(e => e.Id == regionId);
                if (region == null)
                {
                    result.MessageList.Add("Region not found");
                    // This early return still sets ReturnObject to an empty list, so callers see a
                    // list rather than null when the region is unknown.
                    result.ReturnObject = modelList;
                    return result;
                }

                List<Guid> updateList = new List<Guid>();
                foreach (var id in signIds)
                {
                    Guid signId = Guid.Parse(id);
                    // There is no !Deleted filter here, and an unknown ID leaves sign null, so the
                    // next line throws; the catch reports it and nothing is saved.
                    var sign = db.MercurySign
                        .Include(e => e.DeviceUpdate)
                        .Include(e => e.Region)
                        .FirstOrDefault(e => e.Id == signId);

                    regionsBeforeChange[sign.Id] = new RegionModel(sign.Region);
                    // Only signs whose region actually changes are touched. For a registered sign
                    // in R1 moved to R2, the region is set, IsRegistered is cleared, region
                    // updates are added, and its ID is queued. An unregistered sign only gets the
                    // new region.
                    if (sign.RegionId != regionId)
                    {
                        sign.RegionId = regionId;
                        sign.Region = region;

                        if (sign.IsRegistered)
                        {
                            sign.IsRegistered = false;
                            updateList.Add(signId);
                            sign.AddRegionUpdates();
                        }
                    }

                    var model = new MercurySignModel(sign);
                    modelList.Add(model);
                }

                // Saved before the background loop so each ApplyRegionUpdates call, which gets
                // only an ID, works from the stored region change.
                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = modelList;

                // In C#, a foreach variable is new on each iteration, so each lambda captures its
                // own ID. One operation object is created per sign.
                foreach (var id in updateList)
                {
                    var op = new MercurySignOperation(_logger);
                    Task.Run(() => { op.ApplyRegionUpdates(id); });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk update Mercury Sign region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Loads a non-deleted sign; First throws if none matches, and the catch reports that. With
        /// no pending DeviceUpdate rows it returns success plus an explanatory message. Otherwise
        /// it starts RetryUpdates in the background and reports success without waiting for it.
        /// </summary>
        internal Result<MercurySignModel> UpdateMercurySign(Guid id)
        {
            var result = new Result<MercurySignModel>();

            try
            {
                var sign = db.MercurySign
                    .Include(e => e.DeviceUpdate)
                    .Include(e => e.Region)
                    .First(e => e.Id == id && !e.Deleted);
                result.ReturnObject = new MercurySignModel(sign);

                if (sign.DeviceUpdate.Count == 0)
                {
                    result.MessageList.Add("There are no pending updates.");
                    result.ReturnObject = new MercurySignModel(sign);
                    result.Success = true;
                    return result;
                }

                var op = new MercurySignOperation(_logger);
                // Not awaited, so Success means the retry was started, and the returned model
                // shows the sign's state before the retry.
                Task.Run(() => { op.RetryUpdates(sign.Id); });

                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to retry Mercury Sign updates.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the non-deleted configurations sorted by Name and mapped to client models; when
        /// none exist, it returns an empty list with Success true.
        /// </summary>
        internal Result<List<MercuryConfigClientModel>> GetSignConfigs()
        {
            var result = new Result<List<MercuryConfigClientModel>>();
            var configs = new List<MercuryConfig>();

            try
            {
                configs = db.MercuryConfig
                    .Where(e => !e.Deleted)
                    .OrderBy(e => e.Name)
                    .ToList();

                result.ReturnObject = new List<MercuryConfigClientModel>();
                foreach (var c in configs)
                {
                    result.ReturnObject.Add(new MercuryConfigClientModel(c));
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get Mercury Sign configuration list.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Refuses requests with none of the six section flags set. PullConfig runs on the thread
        /// pool, but reading task.Result blocks until it finishes. An exception inside surfaces as
        /// an AggregateException, and GetBaseException in the catch unwraps it to the inner error.
        /// </summary>
        internal Result<MercuryConfigModel> PullSignConfig(MercuryConfigRequestModel input)
        {
            var result = new Result<MercuryConfigModel>();

            try
            {
                if (!input.Network && !input.PortSecurity && !input.Security && !input.DateTime && !input.Features && !input.Integrations)
                {
                    result.MessageList.Add("No configuration fields specified.");
                    return result;
                }

                var op = new MercurySignOperation(_logger);
                var task = Task.Run(() => op.PullConfig(input));

                // Three outcomes: null gives a generic message; Succeeded false keeps the returned
                // model and adds a message naming the sign; otherwise Success becomes true.
                if (task.Result != null)
                {
                    result.ReturnObject = task.Result;
                    result.Success = task.Result.Succeeded;
                    if (!result.Success)
                    {
                        result.MessageList.Add($"Failed to communicate with Mercury Sign \"{result.ReturnObject!.MercurySignName}\"");
                    }
                }
                else
                {
                    result.MessageList.Add("Failed to communicate with Mercury Sign");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to pull Mercury Sign configuration");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Same checks and outcomes as the pull, but the push is sent to the single sign named by
        /// input.SignId.
        /// </summary>
        internal Result<MercuryConfigModel> PushSignConfig(MercuryConfigRequestModel input)
        {
            var result = new Result<MercuryConfigModel>();

            try
            {
                if (!input.Network && !input.PortSecurity && !input.Security && !input.DateTime && !input.Features && !input.Integrations)
                {
                    result.MessageList.Add("No configuration fields specified.");
                    return result;
                }

                var op = new MercurySignOperation(_logger);
                var task = Task.Run(() => op.PushConfig(input.SignId, input));

                if (task.Result != null)
                {
                    result.ReturnObject = task.Result;
                    result.Success = task.Result.Succeeded;
                    if (!result.Success)
                    {
                        result.MessageList.Add($"Failed to communicate with Mercury Sign \"{result.ReturnObject!.MercurySignName}\"");
                    }
                }
                else
                {
                    result.MessageList.Add("Failed to communicate with Mercury Sign");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push Mercury Sign configuration");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Starts one PushConfig per ID in input.SignIds so pushes run concurrently, then waits for
        /// all of them. If any push throws, WaitAll throws an AggregateException, and the catch
        /// reports only its base exception with no per-sign results. For three signs where one
        /// reports Succeeded false, ReturnObject holds three models, one message is added, and
        /// Success is false.
        /// </summary>
        internal Result<List<MercuryConfigModel>> BulkPushSignConfig(MercuryConfigRequestModel input)
        {
            var result = new Result<List<MercuryConfigModel>>();

            try
            {
                if (!input.Network && !input.PortSecurity && !input.Security && !input.DateTime && !input.Features && !input.Integrations)
                {
                    result.MessageList.Add("No configuration fields specified.");
                    return result;
                }

                var taskList = new List<Task<MercuryConfigModel>>();

                foreach (var signId in input.SignIds)
                {
                    var op = new MercurySignOperation(_logger);
                    // Each lambda captures its own signId, while every task shares the same input
                    // object.
                    taskList.Add(Task.Run(() => op.PushConfig(signId, input)));
                }

                var tasks = taskList.ToArray();
                Task.WaitAll(tasks);

                result.ReturnObject = new List<MercuryConfigModel>();
                bool success = true;

                foreach (var task in taskList)
                {
                    if (task.Result != null)
                    {
                        result.ReturnObject.Add(task.Result);
                        if (!task.Result.Succeeded)
                        {
                            success = false;
                            result.MessageList.Add($"Failed to push configuration to Mercury Sign \"{task.Result!.MercurySignName}\"");
                        }
                    }
                    else
                    {
                        success = false;
                        result.MessageList.Add("Failed to communicate with Mercury Sign");
                    }
                }

                // With an empty SignIds list no task exists, so Success is never assigned even
                // though ReturnObject is an empty list.
                if (taskList.Count > 0)
                {
                    result.Success = success;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to push Mercury Sign configuration");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// A soft delete by ID; First throws for an unknown ID, and a configuration that is already
        /// deleted is accepted and saved again.
        /// </summary>
        internal Result<MercuryConfigModel> DeleteSignConfig(int id)
        {
            var result = new Result<MercuryConfigModel>();

            try
            {
                var config = db.MercuryConfig.First(e => e.Id == id);
                config.Deleted = true;
                db.SaveChanges();
                result.Success = true;
                result.ReturnObject = new MercuryConfigModel(config, Guid.Empty, "", true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete Mercury Sign configuration.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Returns every stored certificate authority, with no Deleted filter, mapped to models.
        /// </summary>
        internal Result<List<MercuryCertificateAuthorityModel>> GetMercuryCertificateAuthorities()
        {
            var result = new Result<List<MercuryCertificateAuthorityModel>>();

            var modelList = new List<MercuryCertificateAuthorityModel>();

            try
            {
                var certList = db.MercuryCertificateAuthority.ToList();

                foreach (var cert in certList)
                {
                    modelList.Add(new MercuryCertificateAuthorityModel(cert));
                }

                result.ReturnObject = modelList;
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get Mercury Sign Certificate Authority list.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the uploaded file once into memory, keeps its text for storage, and parses the
        /// same bytes as a certificate to get its thumbprint. An upload is refused if any stored
        /// authority has the same thumbprint. After saving, a CertificateAuthorities update is
        /// added to all signs. A file that cannot be parsed as a certificate throws, and the catch
        /// reports the error.
        /// </summary>
        internal Result<MercuryCertificateAuthorityModel> UploadMercuryCertificateAuthority(IFormFile caFile)
        {
            var result = new Result<MercuryCertificateAuthorityModel>();

            try
            {
                string certB64 = "";
                string thumbprint = "";

                using (var stream = caFile.OpenReadStream())
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // CopyTo leaves the position at the end, so it is reset before the reader
                        // reads the full text.
                        ms.Position = 0;
                        StreamReader sr = new StreamReader(ms);
                        certB64 = sr.ReadToEnd();

                        ms.Position = 0;
                        var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ms.ToArray());
                        // Lowercased so it compares equal to the stored authorities' thumbprints,
                        // which are lowercased the same way.
                        thumbprint = certificate.Thumbprint.ToLower();
                    }
                }

                // Verify this CA doesn't already exist.
                foreach (var ca in db.MercuryCertificateAuthority)
                {
                    // Each stored certificate text is turned back into UTF-8 bytes and parsed
                    // again, so every upload parses every stored authority once.
                    var caCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Text.Encoding.UTF8.GetBytes(ca.Certificate));
                    if (thumbprint == caCertificate.Thumbprint.ToLower())
                    {
                        // Thrown inside the try, so a duplicate reaches the caller as the
                        // "Certificate already exists" message rather than an exception.
                        throw new Exception("Certificate already exists");
                    }
                }

                var certAuthority = new MercuryCertificateAuthority();
                certAuthority.Certificate = certB64;
                db.Add(certAuthority);

                db.SaveChanges();

                result.ReturnObject = new MercuryCertificateAuthorityModel(certAuthority);
                result.Success = true;

                // Runs after SaveChanges and after Success is set, so the new authority is already
                // stored when updates are added to all signs.
                MercurySign.AddUpdateToAll(db, UpdateType.CertificateAuthorities);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to upload Mercury Certificate Authority.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }
    }
}
