/*
 * Records one Scc state transition as short from and to state codes, along with firmware version,
 * IP address, MAC address and the time of the change.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    // data model
    public class StateChange
    {
        public int Id { get; set; }
        public Guid SccId { get; set; }
        public short FromState { get; set; }
        public short ToState { get; set; }
        public string FirmwareVersion { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public DateTime StateChangeTime { get; set; }
    }
}
