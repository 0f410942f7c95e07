/*
 * Supplies the SCC5Net parts of a firmware batch run: a fresh Scc5NetOperation for each device,
 * and a reload of the batch by its id.
 */
using Talrato.Fms.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Talrato.Management.Business.Operations
{
    internal class Scc5NetBatchOperation: BatchOperation
    {
        internal Scc5NetBatchOperation(ILogger logger) : base(logger)
        {
        }

        protected override DeviceOperation GetOperation()
        {
            return new Scc5NetOperation(_logger);
        }

        protected override FirmwareBatch RequeryBatch(SccContext db, int firmwareBatchId)
        {
            // Loads each task's SCC5Net with its Region and DeviceUpdate. First throws when no
            // batch has this id or the batch is marked deleted.
            return db.FirmwareBatch
                .Include(e => e.Firmware)
                .Include(e => e.FirmwareTask).ThenInclude(t => t.Scc5Net).ThenInclude(s => s.Region)
                .Include(e => e.FirmwareTask).ThenInclude(t => t.Scc5Net).ThenInclude(s => s.DeviceUpdate)
                .First(e => e.Id == firmwareBatchId && !e.Deleted);
        }
    }
}
