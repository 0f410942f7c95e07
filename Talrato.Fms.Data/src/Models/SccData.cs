/*
 * Stores one value of one SccSetting for one Scc, keyed by SccId and SettingId, with version,
 * hash, status and type fields and navigation properties to both parents.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    // data model
    public class SccData
    {
        public int Id { get; set; }
        public int SettingId { get; set; }
        public Guid SccId { get; set; }
        public string Value { get; set; }
        public int VersionNumber { get; set; }
        public string Hash { get; set; }
        public DateTime DateCreated { get; set; }
        public Int16 Status { get; set; }
        public Int16 MasterType { get; set; }
        public bool Deleted { get; set; }
        public int CodecId { get; set; }
        public string FirmwareVersion { get; set; }
        // Foreign keys
        public Scc Scc { get; set; }
        public SccSetting Setting { get; set; }
    }
}
