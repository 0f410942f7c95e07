/*
 * Flat, logic-free row for one codec or region setting in a region, with its flags and last-update
 * details.
 */
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class RegionCodecDataModel
    {
        public Guid RegionId { get; set; }
        public string RegionName { get; set; }
        public int CodecId { get; set; }
        public string CodecType { get; set; }
        public int CodecSettingId { get; set; }
        public string CodecSettingName { get; set; }
        public string CodecSettingDescription { get; set; }
        public bool IsPassword { get; set; }
        public bool IsCredential { get; set; }
        public bool IsCodecUser { get; set; }
        public short ActionType { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string UpdatedBy { get; set; }
        public bool IsClearable { get; set; }
        public string Value2 { get; set; }
    }
}
