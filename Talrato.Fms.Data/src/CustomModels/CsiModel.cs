/*
 * CSI device view that turns each pending DeviceUpdate row into a display label and sets Updated
 * only when none remain.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;
using System.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class CsiModel : DeviceModel
    {
        public CsiModel() : base() { }
        public CsiModel(Csi csi) : base(csi)
        {
            if (csi.DeviceUpdate != null)
            {
                foreach (var update in csi.DeviceUpdate)
                {
                    string type = string.Empty;
                    // Update types without a CSI label, such as API credentials, add an empty
                    // string, which still counts as pending.
                    if (update.UpdateType == (int)Enums.UpdateType.RegionAdminCredentials)
                        type = "CSI Credentials";
                    else if (update.UpdateType == (int)Enums.UpdateType.RegionInRoomPin)
                        type = "CSI In-Room PIN";
                    else if (update.UpdateType == (int)Enums.UpdateType.Firmware)
                        type = "Firmware";
                    else if (update.UpdateType == (int)Enums.UpdateType.LicenseKey)
                        type = "License Keys";

                    PendingUpdates.Add(type);
                }
            }

            // A null DeviceUpdate collection leaves the list empty, so Updated is true.
            Updated = (PendingUpdates.Count() == 0);
        }
    }
}
