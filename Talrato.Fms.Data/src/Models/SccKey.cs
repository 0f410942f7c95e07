/*
 * Links one license key string to an Scc through SccId, with a navigation property to that Scc.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    // data model
    public class SccKey
    {
        public SccKey()
        {
        }

        public int Id { get; set; }
        public Guid SccId { get; set; }
        public string LicenseKey { get; set; }
        // Foreign keys
        public Scc Scc { get; set; }
    }
}
