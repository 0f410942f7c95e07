/*
 * Mercury Sign device view that labels each pending DeviceUpdate and sets Updated only when none
 * remain.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercurySignModel : DeviceModel
    {
        public string DeviceName { get; set; }

        public MercurySignModel() : base() { }
        public MercurySignModel(MercurySign sign) : base(sign)
        {
            // DeviceName duplicates the Name set by the base constructor.
            DeviceName = Name;

            if (sign.DeviceUpdate != null)
            {
                foreach (var update in sign.DeviceUpdate)
                {
                    string type = string.Empty;
                    // There is no in-room PIN label here, so RegionInRoomPin and any other
                    // unmapped type add an empty string that still counts as pending.
                    if (update.UpdateType == (int)Enums.UpdateType.RegionAdminCredentials)
                        type = "Admin Credentials";
                    else if (update.UpdateType == (int)Enums.UpdateType.RegionApiCredentials)
                        type = "API Credentials";
                    else if (update.UpdateType == (int)Enums.UpdateType.Firmware)
                        type = "Firmware";
                    else if (update.UpdateType == (int)Enums.UpdateType.LicenseKey)
                        type = "License Keys";
                    else if (update.UpdateType == (int)Enums.UpdateType.CertificateAuthorities)
                        type = "Certificate Authorities";
                    else if (update.UpdateType == (int)Enums.UpdateType.MercuryImageList)
                        type = "Image List";

                    PendingUpdates.Add(type);
                }
            }

            // A null DeviceUpdate collection leaves the list empty, so Updated is true.
            Updated = (PendingUpdates.Count() == 0);
        }
    }
}
