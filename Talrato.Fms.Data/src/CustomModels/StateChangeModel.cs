/*
 * Carries one recorded change of a device's state, from FromState to ToState, with the firmware
 * version and addresses captured at that time, copied from the stored StateChange row.
 */
using Talrato.Fms.Data.Models;

namespace Talrato.Fms.Data.CustomModels
{
    public class StateChangeModel
    {

        public int Id { get; set; }
        public Guid SccId { get; set; }
        public short FromState { get; set; }
        public short ToState { get; set; }
        public string FirmwareVersion { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public DateTime StateChangeTime { get; set; }

        #region Initialization

        /// <summary>
        /// Creates an empty StateChangeModel.
        /// </summary>
        public StateChangeModel()
        {
        }

        /// <summary>
        /// Creates a StateChangeModel from a StateChange.
        /// </summary>
        /// <param name="change"></param>
        public StateChangeModel(StateChange change)
        {
            // Each field is copied as it is, with no trimming or masking, so nulls in the row stay
            // null. The row itself must not be null.
            Id = change.Id;
            SccId = change.SccId;
            FromState = change.FromState;
            ToState = change.ToState;
            FirmwareVersion = change.FirmwareVersion;
            IpAddress = change.IpAddress;
            MacAddress = change.MacAddress;
            StateChangeTime = change.StateChangeTime;
        }
        #endregion
    }
}
