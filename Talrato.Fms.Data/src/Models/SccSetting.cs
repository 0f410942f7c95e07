/*
 * Defines one setting that Scc values refer to, with its value type, allowed list and default. The
 * constructor starts SccData as an empty set, so the collection is not null on a new instance.
 */
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    // data model
    public class SccSetting
    {
        public SccSetting()
        {
            SccData = new HashSet<SccData>();
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Deleted { get; set; }
        public string ValueType { get; set; }
        public string ValueSubType { get; set; }
        public string ValueList { get; set; }
        public string DefaultValue { get; set; }
        public bool IsEditable { get; set; }
        public ICollection<SccData> SccData { get; set; }
    }
}
