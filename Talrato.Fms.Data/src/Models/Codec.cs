/*
 * Entity for a codec type with a soft-delete flag. It owns its CodecSetting definitions and the
 * Scc rows that use it, and both collections start as empty sets.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class Codec
    {
        public Codec()
        {
            CodecSetting = new HashSet<CodecSetting>();
            Scc = new HashSet<Scc>();
        }

        public int Id { get; set; }
        public string Type { get; set; }
        public bool Deleted { get; set; }

        public ICollection<CodecSetting> CodecSetting { get; set; }
        public ICollection<Scc> Scc { get; set; }
    }
}
