/*
 * Turns a stored alert row into a display pair: Id keeps the raw alert code, and Alert holds a
 * readable label picked from a fixed table of codes.
 */
using Talrato.Fms.Data.Models;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccAlertModel
    {
        public string Id { get; set; }
        public string Alert { get; set; }

        /// <summary>
        /// Creates an empty SccAlertModel.
        /// </summary>
        public SccAlertModel()
        {
        }

        /// <summary>
        /// Creates an SccAlertModel from an SccAlert.
        /// </summary>
        /// <param name="sccAlert"></param>
        public SccAlertModel(SccAlert sccAlert)
        {
            Id = sccAlert.Alert;
            // Several codes share one label, so only Id tells them apart. codecTc and codecCe both
            // become "Firmware Type", and the three link codes become "Link Failed". A code
            // outside the table is shown as the raw code.
            switch (sccAlert.Alert)
            {
                case "codecFirmware": Alert = "Firmware Version"; break;
                case "codecTc": Alert = "Firmware Type"; break;
                case "codecCe": Alert = "Firmware Type"; break;
                case "codecPassword": Alert = "CODEC Password"; break;
                case "sccCredentials": Alert = "SCC Credentials"; break;
                case "linkNoData": Alert = "Link Failed"; break;
                case "linkBadData": Alert = "Link Failed"; break;
                case "linkBadCredentials": Alert = "Link Failed"; break;
                case "joinFailed": Alert = "Join Failed"; break;
                case "leaveFailed": Alert = "Clean Failed"; break;
                default: Alert = sccAlert.Alert; break;
            }
        }
    }
}
