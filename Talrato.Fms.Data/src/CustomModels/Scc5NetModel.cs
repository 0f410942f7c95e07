/*
 * SCC5Net device view that labels each pending DeviceUpdate and sets Updated only when none
 * remain.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;
using System.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class Scc5NetModel : DeviceModel
    {
        public Scc5NetModel() : base() { }
        public Scc5NetModel(Scc5Net scc5Net) : base(scc5Net)
        {
            if (scc5Net.DeviceUpdate != null)
            {
                foreach (var update in scc5Net.DeviceUpdate)
                {
                    string type = string.Empty;
                    // Unmapped types, such as API credentials or image lists, add an empty string
                    // that still counts as pending.
                    if (update.UpdateType == (int)Enums.UpdateType.RegionAdminCredentials)
                        type = "SCC5Net Credentials";
                    else if (update.UpdateType == (int)Enums.UpdateType.RegionInRoomPin)
                        type = "SCC5Net In-Room PIN";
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
