/*
 * Manages CSI records for the management layer: it registers credentials, edits, soft-deletes,
 * moves CSIs between regions in bulk, bulk-deletes, pushes firmware and retries pending updates.
 * Each method loads the Csi with its Region and DeviceUpdate rows through the shared db context,
 * changes it, and saves. Slow device work is then passed to CsiOperation or CsiBatchOperation on a
 * Task.Run. Pending device work is recorded with AddUpdate before that save. Exceptions are
 * caught, logged and turned into the base exception's message in MessageList, with Success left
 * false.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        #region IPD CSI
        /// <summary>
        /// Stores the new username and encrypted password, then reaches the device: SetCredentials
        /// when the region has CSI credentials, otherwise TestConnection. Success and messages are
        /// copied from that operation's result.
        /// </summary>
        internal Result<CsiModel> RegisterCsi(CsiModel csiModel)
        {
            _logger.LogDebug($"RegisterCsi({csiModel.Username})");
            var result = new Result<CsiModel>();
            try
            {
                // First throws when no non-deleted row has this Id; the catch below turns that
                // into a message instead of a crash.
                var csiUpdate = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == csiModel.Id && e.Deleted == false);
                csiUpdate.Username = csiModel.Username;
                csiUpdate.Password = Crypto.Encrypt(csiModel.Password!);
                // The credentials are saved before the device is contacted, so they stay stored
                // even when the connection attempt fails.
                db.SaveChanges();

                var opCsi = new CsiOperation(_logger);
                Task<Result<DeviceModel>> opTask;
                if (csiUpdate.Region.HasCsiCredentials)
                {
                    opTask = Task.Run(() =>
                    {
                        return opCsi.SetCredentials(csiUpdate.Id, true, true, true);
                    });
                }
                else
                {
                    opTask = Task.Run(() =>
                    {
                        return opCsi.TestConnection(csiUpdate.Id);
                    });
                }
                // Reading opTask.Result blocks until the operation finishes, so the caller always
                // gets its outcome and not a pending task.
                result.ReturnObject = (CsiModel)opTask.Result.ReturnObject;
                if (opTask.Result.Success)
                {
                    result.Success = true;
                    // The in-room PIN step runs only after a successful connection or credential
                    // push, and only for regions flagged for it.
                    if (csiUpdate.Region.HasCsiInRoomPin)
                    {
                        //Set the CSI to show in-room PIN for devices
                        using var dbSetPin = SccContext.GetDb();
                        // Reloads the row in its own context after the connection task has run,
                        // and queues the RegionInRoomPin update through that context rather than the
                        // request's db.
                        csiUpdate = dbSetPin.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == csiModel.Id && e.Deleted == false);
                        csiUpdate.AddUpdate(UpdateType.RegionInRoomPin);
                        dbSetPin.SaveChanges();
                        var setPinOp = new CsiOperation(_logger);
                        // This task is not awaited, so the returned result never reflects whether
                        // setting the PIN worked.
                        Task.Run(() => { return setPinOp.SetInRoomPin(csiUpdate.Id); });
                    }
                }
                else
                {
                    // On failure the operation's own messages are passed up unchanged, and Success
                    // stays false.
                    result.MessageList.AddRange(opTask.Result.MessageList);
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register CSI.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// csiBeforeChange holds a snapshot taken before any field changes, so the caller can
        /// compare old and new values; it stays null if the lookup throws. Unlike registration,
        /// this lookup does not skip deleted rows.
        /// </summary>
        internal Result<CsiModel> EditCsi(CsiModel csi, out CsiModel? csiBeforeChange)
        {
            bool updateRegion = false;       // Changing CSI region may or may not require a CSI update, so set this flag string for verification
            csiBeforeChange = null;
            var result = new Result<CsiModel>();
            try
            {
                var csiUpdate = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == csi.Id);
                csiBeforeChange = new CsiModel(csiUpdate);

                // A region move matters only for a registered CSI. For example, a registered CSI
                // moved from region A to B loses its registration and queues the PIN and
                // admin-credential updates. An unregistered one just has its fields changed.
                if (csiUpdate.RegionId != csi.RegionId && csiUpdate.IsRegistered)
                {
                    csiUpdate.IsRegistered = false;
                    updateRegion = true;
                    csiUpdate.AddUpdate(UpdateType.RegionInRoomPin);
                    csiUpdate.AddUpdate(UpdateType.RegionAdminCredentials);
                }
                csiUpdate.RegionId = csi.RegionId;
                // If the target region does not exist this throws before SaveChanges, so none of
                // the edits above are stored.
                csiUpdate.Region = db.Region.First(e => e.Id == csi.RegionId);
                csiUpdate.IpAddress = csi.IpAddress;
                csiUpdate.Name = csi.Name;
                csiUpdate.Trusted = csi.Trusted;
                // The background region update starts only after this save succeeds, so a failed
                // save never queues device work.
                db.SaveChanges();
                result.ReturnObject = new CsiModel(csiUpdate);
                result.Success = true;

                //Update CSI respond to change in Region asynchronously 
                if (updateRegion)
                    Task.Run(() => { var opCsi = new CsiOperation(_logger); opCsi.ApplyRegionUpdates(csiUpdate.Id); });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to edit CSI.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Soft delete: the row is kept with Deleted set, and its pending updates are cleared
        /// through the same context so both changes are stored by one SaveChanges.
        /// </summary>
        internal Result<CsiModel> DeleteCsi(Guid id)
        {
            var result = new Result<CsiModel>();
            try
            {
                var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == id);
                csi.Deleted = true;

                csi.RemoveAllUpdates(db);
                db.SaveChanges();
                result.Success = true;
                result.ReturnObject = new CsiModel(csi);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete CSI.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Expects input shaped like {"csiIds": ["&lt;guid&gt;", ...], "regionId": "&lt;guid&gt;"}.
        /// A missing key or a malformed Guid throws and is reported as a message.
        /// regionsBeforeChange maps each CSI Id to its old region, and it may be partly filled if
        /// an exception occurs mid-loop.
        /// </summary>
        internal Result<List<CsiModel>> BulkUpdateCsiRegion(JObject input, out Dictionary<Guid, RegionModel> regionsBeforeChange)
        {
            var result = new Result<List<CsiModel>>();
            var csis = new List<CsiModel>();
            regionsBeforeChange = new Dictionary<Guid, RegionModel>();
            try
            {
                string[] csiIds = input["csiIds"]!.ToObject<string[]>()!;
                Guid regionId = Guid.Parse(input["regionId"]!.ToString());
                var region = db.Region.FirstOrDefault(e => e.Id == regionId);
                // An unknown region returns at once with Success false and an empty list, before
                // any CSI is touched.
                if (region is null)
                {
                    result.MessageList.Add("Region not found");
                    result.ReturnObject = csis;
                    return result;
                }
                var refreshRequired = new List<Guid>();
                foreach (var strId in csiIds)
                {
                    var csiId = Guid.Parse(strId);
                    var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).FirstOrDefault(e => e.Id == csiId);
                    // Keyed by CSI Id, so an id repeated in the input just overwrites its own
                    // entry.
                    regionsBeforeChange[csi.Id] = new RegionModel(csi.Region);
                    var regionChange = csi.RegionId != regionId;
                    if (regionChange)
                    {
                        csi.RegionId = regionId;
                        csi.Region = region;
                        // Only registered CSIs need device work. Unregistered ones change region
                        // in the database alone and are not added to refreshRequired.
                        if (csi.IsRegistered)
                        {
                            csi.IsRegistered = false;
                            refreshRequired.Add(csiId);
                            csi.AddUpdate(UpdateType.RegionAdminCredentials);
                            csi.AddUpdate(UpdateType.RegionInRoomPin);
                        }
                    }
                    var csiModel = new CsiModel(csi);
                    csis.Add(csiModel);
                }
                // One save after the loop, so an exception on any id leaves every CSI in the
                // request unsaved.
                db.SaveChanges();
                result.Success = true;
                result.ReturnObject = csis;
                // Each foreach iteration gets its own id variable, so every task captures a
                // different CSI rather than the last one.
                foreach (var id in refreshRequired)
                {
                    var opCsi = new CsiOperation(_logger);
                    Task.Run(() => { opCsi.ApplyRegionUpdates(id); });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk update CSI region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Takes a JSON array of Guid strings. First throws on an unknown id, which aborts the
        /// whole request before the single SaveChanges, so none are deleted.
        /// </summary>
        internal Result<List<CsiModel>> BulkDeleteCsis(JArray input)
        {
            var result = new Result<List<CsiModel>>();
            var csis = new List<CsiModel>();
            try
            {
                string[] csiIds = input.ToObject<string[]>()!;
                foreach (var strId in csiIds)
                {
                    var csiId = Guid.Parse(strId);
                    var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == csiId);
                    csi.Deleted = true;
                    csi.RemoveAllUpdates(db);
                    csis.Add(new CsiModel(csi));
                }
                db.SaveChanges();
                result.Success = true;
                result.ReturnObject = csis;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk delete CSI's.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Expects {"csiIds": [...], "firmwareId": &lt;int&gt;}. The firmware must exist and its
        /// Version must equal HardwareVersion.Csi. Unknown or deleted CSIs are skipped with a
        /// message rather than failing the batch.
        /// </summary>
        internal Result<FirmwareBatchModel> BulkPushCsiFirmware(JObject input)
        {
            var result = new Result<FirmwareBatchModel>();
            var csis = new List<Csi>();
            try
            {
                string[] csiIds = input["csiIds"]!.ToObject<string[]>()!;
                int firmwareId = int.Parse(input["firmwareId"]!.ToString());
                var firmware = db.Firmware.FirstOrDefault(e => e.Id == firmwareId);
                if (firmware is null)
                {
                    result.MessageList.Add("Firmware not found.");
                }
                else if (firmware.Version != (int)HardwareVersion.Csi)
                {
                    result.MessageList.Add("Can't assign this firmware to product CSI.");
                }
                else
                {
                    foreach (var id in csiIds)
                    {
                        Guid csiId = Guid.Parse(id);
                        var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).FirstOrDefault(e => e.Id == csiId && e.Deleted == false);
                        if (csi is not null)
                        {
                            csis.Add(csi);
                        }
                        else
                        {
                            result.MessageList.Add($"Can't find CSI with Id={csiId}");
                        }
                    }
                    // For example, three ids with one missing give a batch of two tasks, one
                    // "Can't find" message and Success true. If all are missing, the summary is
                    // placed first in the messages and Success stays false.
                    if (csis.Count == 0)
                    {
                        result.MessageList.Insert(0, "Can't find any CSI's to update.");
                    }
                    else
                    {
                        // The batch and its tasks are linked through navigation properties, so
                        // adding only the batch lets the save insert every FirmwareTask with it.
                        var batch = new FirmwareBatch
                        {
                            DateCreated = DateTime.UtcNow,
                            FirmwareId = firmwareId,
                            Status = (short)AsyncTaskStatus.NotStarted,
                            FirmwareTask = new List<FirmwareTask>(),
                            Deleted = false
                        };
                        foreach (var csi in csis)
                        {
                            var task = new FirmwareTask
                            {
                                FirmwareBatch = batch,
                                Deleted = false,
                                Status = (short)AsyncTaskStatus.NotStarted,
                                CsiId = csi.Id,
                                Csi = csi
                            };
                            batch.FirmwareTask.Add(task);
                            csi.AddUpdate(UpdateType.Firmware); // Indicate there's an upgrade task underway
                        }
                        db.FirmwareBatch.Add(batch);
                        db.SaveChanges();
                        var opCsi = new CsiBatchOperation(_logger);
                        // batch.Id is only filled in by SaveChanges, which is why the batch runner
                        // is started after the save.
                        Task.Run(() => { opCsi.RunFirmwareBatch(batch.Id); });
                        result.ReturnObject = new FirmwareBatchModel(batch);
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk push CSI firmware.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Retries a CSI's pending updates without waiting. Both branches report Success true with
        /// the CSI's current state, and a message is added when there is nothing to retry.
        /// </summary>
        internal Result<CsiModel> UpdateCsi(Guid id)
        {
            var result = new Result<CsiModel>();
            try
            {
                var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == id && e.Deleted == false);
                // A deleted or unknown Id makes First throw and is reported as a failure rather
                // than as "no pending updates".
                if (csi.DeviceUpdate.Count == 0) //If no updates are pending, then show message and return the CSI unchanged
                {
                    result.MessageList.Add("There are no pending updates.");
                    result.ReturnObject = new CsiModel(csi);
                    result.Success = true;
                }
                else
                {
                    // The returned model is built before RetryUpdates runs, so it shows the
                    // pending updates as they were at request time.
                    Task.Run(() => { var csiOp = new CsiOperation(_logger); csiOp.RetryUpdates(id); });
                    result.ReturnObject = new CsiModel(csi);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to retry CSI updates.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        #endregion
    }
}
