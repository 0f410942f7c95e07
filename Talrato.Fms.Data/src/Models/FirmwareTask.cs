/*
 * Entity for one device's part in a FirmwareBatch. The device is identified by one of three
 * nullable ids. The task also has optional start and end times, a short Status and an error
 * message.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    public class FirmwareTask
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

        public Scc5Net Scc5Net { get; set; }
        public MercurySign MercurySign { get; set; }
        public Csi Csi { get; set; }
        public FirmwareBatch FirmwareBatch { get; set; }
    }
}
