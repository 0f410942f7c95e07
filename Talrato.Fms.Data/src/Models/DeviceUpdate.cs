/*
 * Entity for an update queued for one device, which is referenced through one of three nullable
 * ids. It carries an UpdateType code and the id of the changed parameter.
 */
using Talrato.Fms.Data.Utils;
using System;

namespace Talrato.Fms.Data.Models
{
    public class DeviceUpdate
    {
        public int Id { get; set; }
        public Guid? Scc5NetId { get; set; }
        public Guid? MercurySignId { get; set; }
        public Guid? CsiId { get; set; }
        public short UpdateType { get; set; }
        public int UpdateParamId { get; set; }
        public bool Deleted { get; set; }

        public Scc5Net Scc5Net { get; set; }
        public Csi Csi { get; set; }
        public MercurySign MercurySign { get; set; }
        public DeviceUpdate()
        {

        }

        /// <summary>
        /// Stores the enum as its short code, so UpdateType.Firmware becomes 4. The device id is
        /// left for the caller to set.
        /// </summary>
        public DeviceUpdate(Enums.UpdateType updateType, int updatedParamId)
        {
            Deleted = false;
            UpdateType = (short)updateType;
            UpdateParamId = updatedParamId;
        }
    }
}
