/*
 * Gives the generic batch operation the Mercury Sign specific parts: how a batch is reloaded with
 * the data its tasks need, and which device operation handles each task.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Data.Models;

namespace Talrato.Management.Business.Operations
{
    internal class MercurySignBatchOperation : BatchOperation
    {
        internal MercurySignBatchOperation(Microsoft.Extensions.Logging.ILogger logger) : base(logger)
        {
        }

        /// <summary>
        /// Each ThenInclude chain follows one path, so FirmwareTask is included twice to load both
        /// Region and DeviceUpdate of each sign; First throws when no non-deleted batch has this
        /// id.
        /// </summary>
        protected override FirmwareBatch RequeryBatch(SccContext db, int firmwareBatchId)
        {
            return db.FirmwareBatch.Include(e => e.Firmware)
                                   .Include(e => e.FirmwareTask)
                                   .ThenInclude(e => e.MercurySign)
                                   .ThenInclude(s => s.Region)
                                   .Include(e => e.FirmwareTask)
                                   .ThenInclude(e => e.MercurySign)
                                   .ThenInclude(s => s.DeviceUpdate)
                                   .First(e => e.Id == firmwareBatchId && !e.Deleted);
        }

        /// <summary>
        /// Each call creates a new MercurySignOperation that shares this batch's logger.
        /// </summary>
        protected override DeviceOperation GetOperation()
        {
            return new MercurySignOperation(_logger);
        }
    }
}
