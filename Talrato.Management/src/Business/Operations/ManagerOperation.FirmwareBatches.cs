/*
 * Loads firmware batches with their tasks and each task's target device, and restarts the
 * unfinished tasks of a batch. Both methods use the shared db context and _logger and run the same
 * eager-load query. They return a Result wrapper instead of throwing: a failure is logged, and its
 * base message goes into MessageList. The retry path picks a hardware-specific batch operation and
 * starts it in the background before returning.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        #region Firmware Batches
        /// <summary>
        /// Returns the non-deleted batch with the given id as a model, with its firmware and tasks,
        /// and each task's device with its region and device update.
        /// </summary>
        internal Result<FirmwareBatchModel> GetFirmwareBatch(int id)
        {
            var returnValue = new Result<FirmwareBatchModel>();
            try
            {
                // First throws when no non-deleted batch matches the id. The catch turns that into
                // a message, and Success is never set to true.
                var batch = db.FirmwareBatch
                    .Include(e => e.Firmware)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Scc5Net).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Scc5Net).ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.MercurySign).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.MercurySign).ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude(e => e.DeviceUpdate)
                    .First(e => e.Id == id && !e.Deleted);

                returnValue.ReturnObject = new FirmwareBatchModel(batch);
                returnValue.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get firmware batch.");
                returnValue.MessageList.Add(ex.GetBaseException().Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Starts a background rerun of the batch's unfinished tasks and returns the batch model in
        /// the state the rerun is expected to produce.
        /// </summary>
        internal Result<FirmwareBatchModel> RetryFirmwareBatch(int id)
        {
            var returnValue = new Result<FirmwareBatchModel>();
            try
            {
                var batch = db.FirmwareBatch
                    .Include(e => e.Firmware)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Scc5Net).ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Scc5Net).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.MercurySign).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.MercurySign).ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude(e => e.DeviceUpdate)
                    .First(e => e.Id == id && !e.Deleted);

                // Counts every task whose status is not Complete. hw ends up holding the device
                // type of the last such task that has a device id set.
                var taskCountAll = 0;
                var hw = HardwareVersion.Unknown;
                foreach (var task in batch.FirmwareTask)
                {
                    if (task.Status != (short)AsyncTaskStatus.Complete)
                    {
                        taskCountAll++;
                        // Within one task, Scc5Net wins over MercurySign, which wins over Csi. For
                        // example, tasks [Complete on Scc5Net, failed on Csi] give a count of 1
                        // and hw Csi.
                        if (task.Scc5NetId.HasValue)
                        {
                            hw = HardwareVersion.Scc5Net;
                        }
                        else if (task.MercurySignId.HasValue)
                        {
                            hw = HardwareVersion.MercurySign;
                        }
                        else if (task.CsiId.HasValue)
                        {
                            hw = HardwareVersion.Csi;
                        }
                    }
                }

                // When unfinished tasks exist but none of them has a device id, hw stays Unknown
                // and the batch is reported as already complete.
                if (taskCountAll == 0 || hw == HardwareVersion.Unknown)
                {
                    returnValue.MessageList.Add("Firmware batch is already complete.");
                }
                else
                {
                    BatchOperation op = null;
                    if (hw == HardwareVersion.Scc5Net)
                    {
                        op = new Scc5NetBatchOperation(_logger);
                    }
                    else if (hw == HardwareVersion.MercurySign)
                    {
                        op = new MercurySignBatchOperation(_logger);
                    }
                    else if (hw == HardwareVersion.Csi)
                    {
                        op = new CsiBatchOperation(_logger);
                    }

                    if (op != null)
                    {
                       // The task is not awaited, so the method returns right away, and any
                       // exception thrown in the run is not caught by this method.
                       _ = Task.Run(() => op.RunFirmwareBatch(id));
                    }

                    // These values are set on the returned model and not read from the background
                    // run, which may not have started yet.
                    returnValue.ReturnObject = new FirmwareBatchModel(batch);
                    returnValue.ReturnObject.DateCompleted = null;
                    returnValue.ReturnObject.Status = (short)AsyncTaskStatus.InProgress;

                    // Tasks that were already Complete keep their times and status. Every other
                    // task shows as InProgress with its times and error cleared.
                    foreach (var task in returnValue.ReturnObject.FirmwareTasks)
                    {
                        if (task.Status != (short)AsyncTaskStatus.Complete)
                        {
                            task.StartTime = null;
                            task.EndTime = null;
                            task.Status = (short)AsyncTaskStatus.InProgress;
                            task.ErrorMessage = "";
                        }
                    }

                    returnValue.Success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to retry firmware batch.");
                returnValue.MessageList.Add(ex.GetBaseException().Message);
            }

            return returnValue;
        }

        #endregion
    }
}
