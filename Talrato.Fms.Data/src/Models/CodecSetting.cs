/*
 * Entity defining one setting of a Codec: its name, description, value type, allowed value list,
 * default value and whether it holds a password. The per-region values live in CodecData, which
 * the constructor starts as an empty set.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class CodecSetting
    {
        public CodecSetting()
        {
            CodecData = new HashSet<CodecData>();
        }

        public int Id { get; set; }
        public int CodecId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsPassword { get; set; }
        public bool Deleted { get; set; }
        public string ClearName { get; set; }
        public string ValueType { get; set; }
        public string ValueList { get; set; }
        public string ValueSubType { get; set; }
        public string DefaultValue { get; set; }
        public bool IsCodecUser { get; set; }

        public Codec Codec { get; set; }
        public ICollection<CodecData> CodecData { get; set; }
    }
}
