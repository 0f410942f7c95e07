/*
 * Makes batch firmware runs target CSI devices: each upload gets a new CsiOperation, and the
 * reloaded batch carries its firmware, tasks and each task's CSI.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;

namespace Talrato.Management.Business.Operations
{
    internal class CsiBatchOperation : BatchOperation
    {
        internal CsiBatchOperation(ILogger logger) : base(logger)
        {
        }

        protected override FirmwareBatch RequeryBatch(SccContext db, int firmwareBatchId)
        {
            // The two FirmwareTask chains load both the Region and DeviceUpdate branches of each
            // CSI.
            return db.FirmwareBatch.Include(e => e.Firmware).Include(e => e.FirmwareTask).ThenInclude(t => t.Csi).ThenInclude(s => s.Region).Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude(s => s.DeviceUpdate).First(e => e.Id == firmwareBatchId && !e.Deleted);
        }

        protected override DeviceOperation GetOperation()
        {
            return new CsiOperation(_logger);
        }
    }
}
