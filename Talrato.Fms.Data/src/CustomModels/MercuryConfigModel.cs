/*
 * Pairs a Mercury configuration with the sign it belongs to and whether the operation succeeded.
 * The constructor and Update both scrub the same three sections, Security, PortSecurity and
 * DateTime, through MercuryConfigUtils, while the other sections are copied unchanged.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercuryConfigModel
    {
        public int Id { get; set; }
        public string? Version { get; set; }
        public string? Network { get; set; }
        public string? PortSecurity { get; set; }
        public string? Security { get; set; }
        public string? DateTime { get; set; }
        public string? Features { get; set; }
        public string? Integrations { get; set; }
        public string? Name { get; set; }
        public bool Deleted { get; set; }
        public Guid MercurySignId { get; set; }
        public string? MercurySignName { get; set; }
        public bool Succeeded { get; set; }

        public MercuryConfigModel() { }

        /// <summary>
        /// The sign id, the sign name and the success flag come from the caller, not from the
        /// configuration entity.
        /// </summary>
        public MercuryConfigModel(MercuryConfig mercuryConfig, Guid mercurySignId, string? mercurySignName, bool succeeded)
        {
            Id = mercuryConfig.Id;
            Version = mercuryConfig.Version;
            Network = mercuryConfig.Network;
            PortSecurity = MercuryConfigUtils.ScrubPortSecurity(mercuryConfig.PortSecurity);
            Security = MercuryConfigUtils.ScrubSecurity(mercuryConfig.Security);
            DateTime = MercuryConfigUtils.ScrubNtp(mercuryConfig.DateTime);
            Features = mercuryConfig.Features;
            Integrations = mercuryConfig.Integrations;
            Name = mercuryConfig.Name;
            Deleted = mercuryConfig.Deleted;
            MercurySignId = mercurySignId;
            MercurySignName = mercurySignName;
            Succeeded = succeeded;
        }

        /// <summary>
        /// Refreshes only the configuration fields from config and keeps MercurySignId,
        /// MercurySignName and Succeeded. Its scrubbing must match the constructor's, so that both
        /// paths produce the same values.
        /// </summary>
        public void Update(MercuryConfig config)
        {
            Id = config.Id;
            Version = config.Version;
            Network = config.Network;
            PortSecurity = MercuryConfigUtils.ScrubPortSecurity(config.PortSecurity);
            Security = MercuryConfigUtils.ScrubSecurity(config.Security);
            DateTime = MercuryConfigUtils.ScrubNtp(config.DateTime);
            Features = config.Features;
            Integrations = config.Integrations;
            Name = config.Name;
            Deleted = config.Deleted;
        }
    }
}
