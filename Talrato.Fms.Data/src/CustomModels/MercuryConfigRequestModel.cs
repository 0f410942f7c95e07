/*
 * Request that names a configuration, marks with one boolean per section which of its sections are
 * selected, and identifies one sign (SignId) or several (SignIds).
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercuryConfigRequestModel
    {
        public Guid SignId { get; set; }
        public int ConfigId { get; set; }
        public string? ConfigName { get; set; }
        public bool Network { get; set; }
        public bool PortSecurity { get; set; }
        public bool Security { get; set; }
        public bool DateTime { get; set; }
        public bool Features { get; set; }
        public bool Integrations { get; set; }
        public List<Guid> SignIds { get; set; }

        /// <summary>
        /// SignIds starts as an empty list, so a request built here has a non-null collection even
        /// with no targets.
        /// </summary>
        public MercuryConfigRequestModel()
        {
            SignIds = new();
        }
    }
}
