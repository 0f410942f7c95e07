/*
 * Changes stored SCC5Net records through the shared db context and hands device work to
 * Scc5NetOperation or Scc5NetBatchOperation on background tasks. Each method wraps its work in
 * try/catch, logs any failure, and reports it by adding the base exception message to the Result's
 * MessageList while Success stays false. Database changes are saved before any background task
 * starts, so the task receives the id of a stored row. A region change on a registered unit clears
 * IsRegistered and queues RegionAdminCredentials and RegionInRoomPin updates before
 * ApplyRegionUpdates runs, and deletes only set Deleted and call RemoveAllUpdates. RegisterScc5Net
 * blocks on its first device call through task.Result, and every other Task.Run is started without
 * being awaited.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using static Talrato.Fms.Data.Utils.Enums;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Utils;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Register a new SCC5Net.
        /// </summary>
        /// <param name="scc5NetModel"></param>
        /// <returns></returns>
        internal Result<Scc5NetModel> RegisterScc5Net(Scc5NetModel scc5NetModel)
        {
            var rslt = new Result<Scc5NetModel>();
            try
            {
                // First throws when no non-deleted row has this id; the catch below turns that
                // into a message. Region is included because HasScc5NetCredentials and
                // HasScc5NetInRoomPin are read from it later.
                var scc5Net = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == scc5NetModel.Id && !e.Deleted);
                scc5Net.Username = scc5NetModel.Username;
                // The credentials are saved before any device call, so they stay stored even when
                // the call below fails.
                scc5Net.Password = Crypto.Encrypt(scc5NetModel.Password); // Save encrypted password
                db.SaveChanges();

                var op = new Scc5NetOperation(_logger);
                Task<Result<DeviceModel>> task;
                // The region decides the device call: with region credentials SetCredentials runs
                // with three true flags, otherwise only TestConnection runs.
                if (scc5Net.Region.HasScc5NetCredentials)
                {
                    task = Task.Run(() =>
                    {
                        return op.SetCredentials(scc5Net.Id, true, true, true);
                    });
                }
                else
                {
                    task = Task.Run(() =>
                    {
                        return op.TestConnection(scc5Net.Id);
                    });
                }

                // task.Result blocks this thread until the background call ends. ReturnObject is
                // cast whether or not the call succeeded; a cast that fails throws and lands in
                // the catch.
                rslt.ReturnObject = (Scc5NetModel)task.Result.ReturnObject;
                if (task.Result.Success)
                {
                    rslt.Success = true;

                    if (scc5Net.Region.HasScc5NetInRoomPin)
                    {
                        // A separate context from SccContext.GetDb is used and disposed here;
                        // inside the block this local db hides the db field. The row is reloaded
                        // so the update is added through this context.
                        using (var db = SccContext.GetDb())
                        {
                            scc5Net = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == scc5NetModel.Id && !e.Deleted);
                            scc5Net.AddUpdate(UpdateType.RegionInRoomPin);
                            // The RegionInRoomPin update is saved before SetInRoomPin starts, so the
                            // queued update already exists when the background call runs.
                            db.SaveChanges();
                        }

                        var setPinOp = new Scc5NetOperation(_logger);
                        // SetInRoomPin is not awaited and its result is dropped, so rslt.Success
                        // is already true whatever the pin call does.
                        Task.Run(() =>
                        {
                            return setPinOp.SetInRoomPin(scc5Net.Id);
                        });
                    }
                }
                else
                {
                    // On failure the device call's messages are passed on; Success stays false,
                    // but ReturnObject was already set above.
                    rslt.MessageList.AddRange(task.Result.MessageList);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register SCC5Net.");
                rslt.MessageList.Add(ex.GetBaseException().Message);
            }

            return rslt;
        }

        /// <summary>
        /// Edit SCC5Net.
        /// </summary>
        /// <param name="scc5Net"></param>
        /// <param name="scc5NetBeforeChange"></param>
        /// <returns></returns>
        internal Result<Scc5NetModel> EditScc5Net(Scc5NetModel scc5Net, out Scc5NetModel scc5NetBeforeChange)
        {
            // Set only when a registered unit changes region; it decides whether
            // ApplyRegionUpdates is started after the save.
            bool isMoved = false;
            scc5NetBeforeChange = null;

            var result = new Result<Scc5NetModel>();
            try
            {
                // This lookup does not filter on Deleted, unlike the one in RegisterScc5Net.
                var scc5NetUpdate = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == scc5Net.Id);
                // Snapshot of the values before the edit, handed back through the out parameter;
                // it stays null if the lookup throws.
                scc5NetBeforeChange = new Scc5NetModel(scc5NetUpdate);

                // Example: a registered unit in region A edited to region B gets IsRegistered
                // false and both region updates queued; an unregistered unit just changes region
                // with nothing queued.
                if (scc5NetUpdate.RegionId != scc5Net.RegionId)
                {
                    if (scc5NetUpdate.IsRegistered)
                    {
                        isMoved = true;
                        scc5NetUpdate.IsRegistered = false;
                        scc5NetUpdate.AddUpdate(UpdateType.RegionInRoomPin);
                        scc5NetUpdate.AddUpdate(UpdateType.RegionAdminCredentials);
                    }
                }

                scc5NetUpdate.RegionId = scc5Net.RegionId;
                // The navigation is set as well so the returned model shows the new region; First
                // throws for an unknown region id before SaveChanges, so this call saves nothing.
                scc5NetUpdate.Region = db.Region.First(e => e.Id == scc5Net.RegionId);
                scc5NetUpdate.IpAddress = scc5Net.IpAddress;
                scc5NetUpdate.Name = scc5Net.Name;
                scc5NetUpdate.Trusted = scc5Net.Trusted;
                db.SaveChanges();

                result.ReturnObject = new Scc5NetModel(scc5NetUpdate);
                result.Success = true;

                if (isMoved)
                {
                    // The task captures the tracked entity's Id and runs after the save, so the
                    // queued region updates are already stored.
                    Task.Run(() =>
                    {
                        var op = new Scc5NetOperation(_logger);
                        op.ApplyRegionUpdates(scc5NetUpdate.Id);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to edit SCC5Net.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Delete SCC5Net.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal Result<Scc5NetModel> DeleteScc5Net(Guid id)
        {
            var result = new Result<Scc5NetModel>();
            try
            {
                // No Deleted filter, so an already deleted row is found and marked again.
                var scc5Net = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == id);
                // Soft delete: the row stays, and the updates removed by RemoveAllUpdates are
                // stored in the same SaveChanges.
                scc5Net.Deleted = true;
                scc5Net.RemoveAllUpdates(db);
                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = new Scc5NetModel(scc5Net);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete SCC5Net.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Bulk update SCC5Net region.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal Result<List<Scc5NetModel>> BulkUpdateScc5NetRegion(JObject input, out Dictionary<Guid, RegionModel> regionsBeforeChange)
        {
            var rslt = new Result<List<Scc5NetModel>>();
            var scc5Nets = new List<Scc5NetModel>();
            regionsBeforeChange = new Dictionary<Guid, RegionModel>();

            try
            {
                // Expects an object with a scc5NetIds string array and a regionId string; a
                // missing key or malformed Guid throws and is caught.
                var scc5NetIds = input["scc5NetIds"].ToObject<string[]>();
                var regionId = Guid.Parse(input["regionId"].ToString());
                var region = db.Region.FirstOrDefault(e => e.Id == regionId);
                // An unknown region returns Success false with an empty list and an empty
                // regionsBeforeChange.
                if (region is null)
                {
                    rslt.MessageList.Add("Region not found");
                    rslt.ReturnObject = scc5Nets;
                    return rslt;
                }

                var scc5NetIdsChanged = new List<Guid>();
                foreach (var idStr in scc5NetIds)
                {
                    var id = Guid.Parse(idStr);
                    // FirstOrDefault gives null for an unknown id and the next line then throws;
                    // SaveChanges comes after the loop, so it is not reached for any id in the
                    // batch.
                    var scc5Net = db.Scc5Net.Include(e => e.DeviceUpdate).Include(e => e.Region).FirstOrDefault(e => e.Id == id);
                    // Keyed by SCC5Net id and taken before the region is changed, so the caller
                    // gets the old region of each unit.
                    regionsBeforeChange[scc5Net.Id] = new RegionModel(scc5Net.Region);

                    // Example: three ids with one already in the target region moves two; only the
                    // registered ones among those two get queued updates and an ApplyRegionUpdates
                    // task.
                    var moved = scc5Net.RegionId != regionId;
                    if (moved)
                    {
                        scc5Net.RegionId = regionId;
                        scc5Net.Region = region;
                        if (scc5Net.IsRegistered)
                        {
                            scc5Net.IsRegistered = false;
                            scc5NetIdsChanged.Add(id);
                            scc5Net.AddUpdate(UpdateType.RegionAdminCredentials);
                            scc5Net.AddUpdate(UpdateType.RegionInRoomPin);
                        }
                    }

                    // Every id is returned, moved or not.
                    var scc5NetModel = new Scc5NetModel(scc5Net);
                    scc5Nets.Add(scc5NetModel);
                }

                // One save stores all moves and queued updates together.
                db.SaveChanges();

                rslt.Success = true;
                rslt.ReturnObject = scc5Nets;

                // One background task per changed unit, each with its own Scc5NetOperation,
                // started only after the save.
                foreach (var id in scc5NetIdsChanged)
                {
                    var op = new Scc5NetOperation(_logger);
                    Task.Run(() =>
                    {
                        op.ApplyRegionUpdates(id);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk update SCC5Net region.");
                rslt.MessageList.Add(ex.GetBaseException().Message);
            }

            return rslt;
        }

        /// <summary>
        /// Bulk delete SCC5Nets.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal Result<List<Scc5NetModel>> BulkDeleteScc5Nets(JArray input)
        {
            var rslt = new Result<List<Scc5NetModel>>();
            var scc5NetModels = new List<Scc5NetModel>();

            try
            {
                // Expects a plain array of id strings.
                var scc5NetIds = input.ToObject<string[]>();
                foreach (var idStr in scc5NetIds)
                {
                    var id = Guid.Parse(idStr);
                    // First throws on an unknown id; because SaveChanges follows the loop, one bad
                    // id means none of the deletes is saved.
                    var scc5Net = db.Scc5Net.Include(e => e.DeviceUpdate).Include(e => e.Region).First(e => e.Id == id);
                    scc5Net.Deleted = true;
                    scc5Net.RemoveAllUpdates(db);

                    scc5NetModels.Add(new Scc5NetModel(scc5Net));
                }

                db.SaveChanges();

                rslt.Success = true;
                rslt.ReturnObject = scc5NetModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk delete SCC5Nets.");
                rslt.MessageList.Add(ex.GetBaseException().Message);
            }

            return rslt;
        }

        /// <summary>
        /// Bulk Push SCC5Net Firmware
        /// </summary>
        /// <param name="input"></param>
        internal Result<FirmwareBatchModel> BulkPushScc5NetFirmware(JObject input)
        {
            var rslt = new Result<FirmwareBatchModel>();
            var scc5Nets = new List<Scc5Net>();

            try
            {
                var scc5NetIds = input["scc5NetIds"].ToObject<string[]>();
                // firmwareId is an integer key, unlike the Guid ids of the SCC5Nets.
                var firmwareId = int.Parse(input["firmwareId"].ToString());
                var firmware = db.Firmware.FirstOrDefault(e => e.Id == firmwareId);
                if (firmware is null)
                {
                    rslt.MessageList.Add("Firmware not found.");
                    return rslt;
                }

                // Only firmware whose Version is Scc5Net is accepted for SCC5Net.
                if (firmware.Version != (short)HardwareVersion.Scc5Net)
                {
                    rslt.MessageList.Add("Can't assign this firmware to product SCC5Net.");
                    return rslt;
                }

                foreach (var id in scc5NetIds)
                {
                    var scc5NetId = Guid.Parse(id);
                    // Unknown or deleted ids do not abort the batch; each adds a message and is
                    // skipped.
                    var scc5Net = db.Scc5Net.Include(e => e.DeviceUpdate).Include(e => e.Region).FirstOrDefault(e => e.Id == scc5NetId && !e.Deleted);
                    if (scc5Net is not null)
                        scc5Nets.Add(scc5Net);
                    else
                        rslt.MessageList.Add($"Can't find SCC5Net with Id={scc5NetId}");
                }

                if (scc5Nets.Count == 0)
                {
                    // Inserted at the front so the summary comes before the per-id messages;
                    // Success stays false.
                    rslt.MessageList.Insert(0, "Can't find any SCC5Nets to update.");
                    return rslt;
                }

                // When some ids were skipped, their messages stay in MessageList even though
                // Success is set true below.
                var batch = new FirmwareBatch();
                batch.DateCreated = DateTime.UtcNow;
                batch.FirmwareId = firmwareId;
                batch.Status = (short)AsyncTaskStatus.NotStarted;
                batch.FirmwareTask = new List<FirmwareTask>();
                batch.Deleted = false;

                foreach (var scc5Net in scc5Nets)
                {
                    var task = new FirmwareTask();
                    task.FirmwareBatch = batch;
                    task.Deleted = false;
                    task.Status = (short)AsyncTaskStatus.NotStarted;
                    task.Scc5NetId = scc5Net.Id;
                    task.Scc5Net = scc5Net;
                    batch.FirmwareTask.Add(task);
                    // Each task is paired with a queued Firmware update on its SCC5Net.
                    scc5Net.AddUpdate(UpdateType.Firmware);
                }

                db.FirmwareBatch.Add(batch);
                // The batch, its tasks and the Firmware updates are stored in one save.
                // Only after that does batch.Id identify a stored batch for RunFirmwareBatch.
                db.SaveChanges();

                var op = new Scc5NetBatchOperation(_logger);
                // Not awaited, so the method returns while the batch is still running.
                Task.Run(() =>
                {
                    op.RunFirmwareBatch(batch.Id);
                });

                // The model is built from the in-memory batch right after the task is started.
                rslt.ReturnObject = new FirmwareBatchModel(batch);
                rslt.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk push SCC5Net firmware.");
                rslt.MessageList.Add(ex.GetBaseException().Message);
            }

            return rslt;
        }

        /// <summary>
        /// Update SCC5Net.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal Result<Scc5NetModel> UpdateScc5Net(Guid id)
        {
            var result = new Result<Scc5NetModel>();
            try
            {
                // Deleted rows are excluded here, so First throws for them and the catch reports
                // it.
                var scc5Net = db.Scc5Net.Include(e => e.DeviceUpdate).Include(e => e.Region).First(e => e.Id == id && !e.Deleted);
                // No pending updates counts as success with a message, and no task is started.
                if (scc5Net.DeviceUpdate.Count == 0)
                {
                    result.MessageList.Add("There are no pending updates.");
                    result.ReturnObject = new Scc5NetModel(scc5Net);
                    result.Success = true;
                    return result;
                }

                // Only the id is passed; RetryUpdates runs after this method has already returned
                // its result.
                Task.Run(() =>
                {
                    var op = new Scc5NetOperation(_logger);
                    op.RetryUpdates(id);
                });
                
                // The returned model reflects the state before RetryUpdates runs.
                result.ReturnObject = new Scc5NetModel(scc5Net);
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to retry SCC5Net updates.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }
    }
}
