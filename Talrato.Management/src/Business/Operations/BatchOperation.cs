/*
 * Runs a firmware batch in two phases, each with its own database context. The first resets the
 * batch and each unfinished task, starts one upload per task on the thread pool and waits for all
 * of them. The second reloads the batch through the subclass's RequeryBatch, marks it complete and
 * passes its model to the audit log. Subclasses pick the device type through GetOperation and
 * RequeryBatch. The second phase and the audit entry still run when the first phase throws.
 */
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;

namespace Talrato.Management.Business.Operations
{
    public abstract class BatchOperation
    {
        protected ILogger _logger;

        /// <summary>
        /// Loads the batch for the second phase, with whatever related data the subclass includes,
        /// before it is marked complete and turned into a FirmwareBatchModel.
        /// </summary>
        protected abstract FirmwareBatch RequeryBatch(SccContext db, int firmwareBatchId);

        protected abstract DeviceOperation GetOperation();

        internal BatchOperation(ILogger logger)
        {
            _logger = logger;
        }

        #region Firmware Upgrade

        internal void RunFirmwareBatch(int firmwareBatchId)
        {
            Result<FirmwareBatchModel> result = new Result<FirmwareBatchModel>();
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    // First throws when the batch is missing or deleted; the catch below records
                    // the message and the second phase still runs.
                    FirmwareBatch batch = db.FirmwareBatch.Include(e => e.FirmwareTask).First(e => e.Id == firmwareBatchId && !e.Deleted);
                    batch.Status = (short)Enums.AsyncTaskStatus.NotStarted;
                    batch.DateCompleted = null;
                    db.SaveChanges();

                    List<Task> tasks = new List<Task>(batch.FirmwareTask.Count);
                    if (batch.FirmwareTask.Count > 0)
                    {
                        Firmware firmware = db.Firmware.First(e => e.Id == batch.FirmwareId && !e.Deleted);
                        FirmwareContent firmwareContent = firmware.GetFirmwareContent(db);
                        for (int i = 0; i < batch.FirmwareTask.Count; i++)
                        {
                            FirmwareTask task = batch.FirmwareTask[i];
                            // Tasks already marked Complete are left alone, so running a batch
                            // again retries only the others.
                            if (task.Status != (short)Enums.AsyncTaskStatus.Complete)
                            {
                                task.StartTime = DateTime.UtcNow;
                                task.EndTime = null;
                                task.Status = (short)Enums.AsyncTaskStatus.NotStarted;
                                task.ErrorMessage = string.Empty;
                                db.SaveChanges();

                                // A new operation per task, since the operation keeps per-device
                                // state while its upload runs.
                                DeviceOperation op = GetOperation();
                                // task is declared inside the loop, so each closure captures its
                                // own task; all uploads share the same firmware bytes and file
                                // name.
                                tasks.Add(Task.Run(() => op.UploadFirmware(firmwareContent.Content, firmware.FileName, task.Id)));
                            }
                        }
                    }
                    if (tasks.Count > 0)
                    {
                        // WaitAll waits for every upload to end; if any failed, it then throws an
                        // AggregateException that the catch below handles.
                        Task.WaitAll(tasks.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.GetBaseException(), "Firmware batch failed.");
                    result.MessageList.Add(ex.GetBaseException().Message);
                }
            }
            // A fresh context, so entities tracked in the first phase are not reused when the
            // batch is reloaded.
            using (SccContext db = SccContext.GetDb())
            {
                try
                {
                    FirmwareBatch batch = RequeryBatch(db, firmwareBatchId);
                    batch.DateCompleted = DateTime.UtcNow;
                    batch.Status = (short)Enums.AsyncTaskStatus.Complete;
                    db.SaveChanges();
                    result.ReturnObject = new FirmwareBatchModel(batch);
                    result.Success = result.ReturnObject != null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.GetBaseException(), "Firmware batch failed.");
                    result.MessageList.Add(ex.GetBaseException().Message);
                }
                AuditManager audit = new AuditManager(db, _logger, true);
                audit.LogFirmwareBatchEnd(result);
            }
        }

        #endregion
    }
}
