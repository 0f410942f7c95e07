/*
 * Common fields for the SCC5Net, Mercury Sign and CSI device views; each subclass calls the device
 * constructor, then fills PendingUpdates and sets Updated.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.CustomModels
{
    public class DeviceModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsRegistered { get; set; }
        public Guid RegionId { get; set; }
        public bool Trusted { get; set; }
        public string RegionName { get; set; }
        public bool Updated { get; set; }
        public List<string> PendingUpdates { get; set; }

        /// <summary>
        /// A blank model counts as updated, with no pending work.
        /// </summary>
        public DeviceModel() 
        {
            Updated = true;
            PendingUpdates = new List<string>();
        }
        /// <summary>
        /// Updated is left false here and is set by the subclass from PendingUpdates. Username and
        /// Password are not copied from the device.
        /// </summary>
        public DeviceModel(TalratoDevice device)
        {
            PendingUpdates = new List<string>();
            Id = device.Id;
            Deleted = device.Deleted;
            IpAddress = device.IpAddress;
            MacAddress = device.MacAddress;
            SerialNumber = device.SerialNumber;
            Name = device.Name;
            FirmwareVersion = device.FirmwareVersion;
            IsRegistered = device.IsRegistered;
            Trusted = device.Trusted;
            RegionId = device.RegionId; 
            // Requires the Region navigation to be loaded, or this line throws.
            RegionName = device.Region.Name;
        }
    }
}
