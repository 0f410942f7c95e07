/*
 * View of one device's firmware task within a batch. It carries the model of whichever device the
 * task targets, plus the batch firmware's display version.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class FirmwareTaskModel
    {
        public int Id { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int FirmwareBatchId { get; set; }
        public Guid? Scc5NetId { get; set; }
        public Guid? MercurySignId { get; set; }
        public Guid? CsiId { get; set; }
        public short Status { get; set; }
        public bool Deleted { get; set; }
        public string ErrorMessage { get; set; }
        public string FirmwareVersion { get; set; }

        public Scc5NetModel Scc5Net { get; set; }
        public MercurySignModel MercurySign { get; set; }
        public CsiModel Csi { get; set; }

        public FirmwareTaskModel() { }
        public FirmwareTaskModel(FirmwareTask task)
        {
            Id = task.Id;
            StartTime = task.StartTime;
            EndTime = task.EndTime;
            FirmwareBatchId = task.FirmwareBatchId;
            Scc5NetId = task.Scc5NetId;
            MercurySignId = task.MercurySignId;
            CsiId = task.CsiId;
            Status = task.Status;
            ErrorMessage = task.ErrorMessage;

            // Only one device model is built, with Scc5Net first, then MercurySign, then Csi, and
            // the other two stay null. Each device model needs its Region loaded.
            if (task.Scc5Net != null)
            {
                this.Scc5Net = new Scc5NetModel(task.Scc5Net);
            }
            else if (task.MercurySign != null)
            {
                this.MercurySign = new MercurySignModel(task.MercurySign);
            }
            else if (task.Csi != null)
            {
                this.Csi = new CsiModel(task.Csi);
            }

            // Requires FirmwareBatch and its Firmware to be loaded, or this line throws.
            this.FirmwareVersion = task.FirmwareBatch.Firmware.Display;
        }
    }
}
