/*
 * View of a firmware rollout batch. It copies the batch row, wraps its firmware, and turns each
 * FirmwareTask into a FirmwareTaskModel, which in turn builds the target device's model. BatchType
 * then infers the device family from those tasks.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.CustomModels
{
    public class FirmwareBatchModel
    {
        public int Id { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? DateCompleted { get; set; }
        public bool Deleted { get; set; }
        public int FirmwareId { get; set; }
        public short Status { get; set; }
        public string FirmwareVersion {  get; set; }

        public FirmwareModel Firmware { get; set; }
        public List<FirmwareTaskModel> FirmwareTasks { get; set; }

        /// <summary>
        /// Returns the family of the first task that references any device; within one task,
        /// Scc5NetId is checked before MercurySignId and then CsiId. Tasks with no device id are
        /// skipped, and an empty list gives Unknown.
        /// </summary>
        public Enums.HardwareVersion BatchType
        {
            get
            {
                foreach (FirmwareTaskModel task in FirmwareTasks)
                {
                    if (task.Scc5NetId != null)
                        return Enums.HardwareVersion.Scc5Net;
                    else if (task.MercurySignId != null)
                        return Enums.HardwareVersion.MercurySign;
                    else if (task.CsiId != null)
                        return Enums.HardwareVersion.Csi;
                }

                return Enums.HardwareVersion.Unknown;
            }
        }

        public FirmwareBatchModel()
        {
            FirmwareTasks = new List<FirmwareTaskModel>();
        }

        /// <summary>
        /// Needs batch.Firmware and batch.FirmwareTask loaded; each task's constructor also reads
        /// task.FirmwareBatch.Firmware.
        /// </summary>
        public FirmwareBatchModel(FirmwareBatch batch)
        {
            Id = batch.Id;
            DateCreated = batch.DateCreated;
            DateCompleted = batch.DateCompleted;
            Deleted = batch.Deleted;
            FirmwareId = batch.FirmwareId;
            Status = batch.Status;

            Firmware = new FirmwareModel(batch.Firmware);
            // FirmwareVersion is the firmware's Display text, the same value every task model
            // copies.
            FirmwareVersion = Firmware.Display;

            FirmwareTasks = new List<FirmwareTaskModel>();
            foreach(FirmwareTask task in batch.FirmwareTask)
            {
                FirmwareTasks.Add(new FirmwareTaskModel(task));
            }
        }
    }
}
