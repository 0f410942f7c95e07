/*
 * Entity for one rollout of a Firmware. It holds the batch's FirmwareTask entries, its creation
 * time, an optional completion time and a short Status code.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class FirmwareBatch
    {
        public int Id { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? DateCompleted { get; set; }
        public bool Deleted { get; set; }
        public int FirmwareId { get; set; }
        public short Status { get; set; }

        public Firmware Firmware { get; set; }
        public List<FirmwareTask> FirmwareTask { get; set; }
    }
}
