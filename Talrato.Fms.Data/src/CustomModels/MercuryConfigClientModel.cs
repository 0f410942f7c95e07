/*
 * Client copy of a Mercury configuration. Security, PortSecurity and DateTime pass through the
 * MercuryConfigUtils scrub helpers, while Network, Features and Integrations are copied unchanged.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercuryConfigClientModel
    {
        public int Id { get; set; }
        public string? Version { get; set; }
        public string Network { get; set; }
        public string PortSecurity { get; set; }
        public string Security { get; set; }
        public string DateTime { get; set; }
        public string Features { get; set; }
        public string Integrations { get; set; }
        public string? Name { get; set; }

        public MercuryConfigClientModel() { }

        /// <summary>
        /// Unlike MercuryConfigModel, this model carries no Deleted flag and no sign context.
        /// </summary>
        public MercuryConfigClientModel(MercuryConfig mercuryConfig)
        {
            Id = mercuryConfig.Id;
            Version = mercuryConfig.Version;
            Network = mercuryConfig.Network;
            Security = MercuryConfigUtils.ScrubSecurity(mercuryConfig.Security);
            Features = mercuryConfig.Features;
            Integrations = mercuryConfig.Integrations;
            Name = mercuryConfig.Name;
            PortSecurity = MercuryConfigUtils.ScrubPortSecurity(mercuryConfig.PortSecurity);
            DateTime = MercuryConfigUtils.ScrubNtp(mercuryConfig.DateTime);
        }
    }
}
