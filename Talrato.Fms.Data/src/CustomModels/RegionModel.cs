/*
 * Region view carrying the region's identity and description, plus whether it has Mercury admin
 * and API credentials.
 */
using Talrato.Fms.Data.Models;
using Newtonsoft.Json.Linq;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class RegionModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool HasMercuryAdminCredentials { get; set; }
        public bool HasMercuryApiCredentials { get; set; }

        public RegionModel() { }
        public RegionModel(Region region)
        {
            Id = region.Id;
            Name = region.Name;
            Description = region.Description;
            HasMercuryAdminCredentials = region.HasMercuryAdminCredentials;
            HasMercuryApiCredentials = region.HasMercuryApiCredentials;
        }
    }
}
