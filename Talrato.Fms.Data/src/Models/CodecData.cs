/*
 * Entity holding one value of a CodecSetting for one Region. It also stores the time of the last
 * change, the optional id of the user who made it, and a short ActionType code.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    public class CodecData
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public int CodecSettingId { get; set; }
        public Guid RegionId { get; set; }
        public DateTime UpdateTime { get; set; }
        public bool Deleted { get; set; }
        public short ActionType { get; set; }
        public int? UpdatedBy { get; set; }

        public CodecSetting CodecSetting { get; set; }
        public Region Region { get; set; }
    }
}
