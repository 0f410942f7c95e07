/*
 * Builds the view of one device record from its stored entity and related rows: codec type, region
 * name, alerts, the newest firmware license key, and, in the four-argument constructor, a readable
 * label for each pending update. Both mapping constructors dereference scc.Codec and scc.Region,
 * so those must be loaded. The single-argument constructor always leaves PendingUpdates empty,
 * while the four-argument one leaves it null when scc.SccUpdate is null. Each setting list passed
 * in is read only when an update of its type is present.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccModel
    {
        public Guid Id { get; set; }
        public Guid RegionId { get; set; }
        public int CodecId { get; set; }
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public short State { get; set; }
        public DateTime LastStateChangeTime { get; set; }
        public bool Updated { get; set; }
        public string FirmwareVersion { get; set; }
        public string AssignedFirmwareVersion { get; set; }
        public bool Deleted { get; set; }
        public bool IsRegistered { get; set; }
        public short Version { get; set; }

        public string CodecName { get; set; }
        public string RegionName { get; set; }
        public string FirmwareLicenseKey { get; set; }
        public List<string> PendingUpdates { get; set; }
        public string CodecSystemName { get; set; }
        /// <summary>
        /// Joins Name and CodecSystemName with " - " when the system name is set, so "Hall" and
        /// "Sys1" give "Hall - Sys1". Otherwise it gives Name alone, or an empty string when Name
        /// is null.
        /// </summary>
        public string Label { get { return string.IsNullOrEmpty(CodecSystemName) ? Name ?? string.Empty : $"{Name} - {CodecSystemName}"; } }
        public string SerialNumber { get; set; }
        public ServerCertificateModel Certificate { get; set; }
        public List<SccAlertModel> Alerts { get; set; }
        /// <summary>
        /// Set from the number of alert rows, so it stays 0 when the alert collection is null.
        /// </summary>
        public int AlertCount { get; set; }

        #region Initialization

        /// <summary>
        /// Creates an empty SccModel.
        /// </summary>
        public SccModel()
        {
            // The empty constructor creates both lists, so they are not null on a new instance.
            PendingUpdates = new List<string>();
            Alerts = new List<SccAlertModel>();
        }

        /// <summary>
        /// Creates an SccModel from an Scc.
        /// </summary>
        /// <param name="scc"></param>
        public SccModel(Scc scc)
        {
            Id = scc.Id;
            MacAddress = scc.MacAddress;
            IpAddress = scc.IpAddress;
            Name = scc.Name;
            CodecSystemName = scc.CodecSystemName;
            SerialNumber = scc.SerialNumber;
            // Built even when scc.Certificate is null; that constructor then leaves every
            // certificate field null.
            Certificate = new ServerCertificateModel(scc.Certificate);
            Username = scc.Username;
            Updated = scc.Updated;
            FirmwareVersion = scc.FirmwareVersion;
            AssignedFirmwareVersion = scc.AssignedFirmwareVersion;
            CodecId = scc.CodecId;
            RegionId = scc.RegionId;
            State = scc.State;
            LastStateChangeTime = scc.LastStateChangeTime;
            Deleted = scc.Deleted;
            IsRegistered = scc.IsRegistered;
            Version = scc.Version;
            CodecName = scc.Codec.Type;
            RegionName = scc.Region.Name;
            FirmwareLicenseKey = GetFirmwareLicenseKey(scc);
            PendingUpdates = new List<string>();
            Alerts = new List<SccAlertModel>();
            if (scc.SccAlert != null)
            {
                AlertCount = scc.SccAlert.Count;
                foreach (SccAlert alert in scc.SccAlert)
                {
                    Alerts.Add(new SccAlertModel(alert));
                }
            }
        }

        public SccModel(Scc scc, List<CodecSetting> codecSettings, List<SccSetting> sccSettings, List<Setting> sccManagerSettings)
        {
            Id = scc.Id;
            MacAddress = scc.MacAddress;
            IpAddress = scc.IpAddress;
            Name = scc.Name;
            CodecSystemName = scc.CodecSystemName;
            SerialNumber = scc.SerialNumber;
            Certificate = new ServerCertificateModel(scc.Certificate);
            Username = scc.Username;
            Updated = scc.Updated;
            FirmwareVersion = scc.FirmwareVersion;
            AssignedFirmwareVersion = scc.AssignedFirmwareVersion;
            CodecId = scc.CodecId;
            RegionId = scc.RegionId;
            State = scc.State;
            LastStateChangeTime = scc.LastStateChangeTime;
            Deleted = scc.Deleted;
            IsRegistered = scc.IsRegistered;
            Version = scc.Version;
            CodecName = scc.Codec.Type;
            RegionName = scc.Region.Name;
            FirmwareLicenseKey = GetFirmwareLicenseKey(scc);
            if (scc.SccUpdate != null)
            {
                PendingUpdates = new List<string>();
                foreach (SccUpdate update in scc.SccUpdate)
                {
                    string updateStr = "";
                    // Each update type code maps to a label. The three setting types look a setting up by
                    // UpdatedParamId. An unmatched type or id still adds an empty string.
                    if (update.UpdateType == (short)Enums.UpdateType.SccPassword)
                    {
                        updateStr = "SCC Password";
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.SccUsername)
                    {
                        updateStr = "SCC Admin Username";
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.Firmware)
                    {
                        updateStr = "Firmware";
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.LicenseKey)
                    {
                        updateStr = "License Keys";
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.ServerCert)
                    {
                        updateStr = "Web Server Certificate";
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.CodecSetting && codecSettings.Any(e => e.Id == update.UpdatedParamId))
                    {
                        // Any has already confirmed a match in the same list, so FirstOrDefault
                        // finds an entry here.
                        updateStr = codecSettings.FirstOrDefault(e => e.Id == update.UpdatedParamId).Description;
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.SccSetting && sccSettings.Any(e => e.Id == update.UpdatedParamId))
                    {
                        updateStr = sccSettings.FirstOrDefault(e => e.Id == update.UpdatedParamId).Description;
                    }
                    else if (update.UpdateType == (short)Enums.UpdateType.ManagerSetting)
                    {
                        if (sccManagerSettings.Any(e => e.Id == update.UpdatedParamId))
                        {
                            // A space goes in before the first capital letter after the first
                            // character, and only there: "timeZoneOffset" becomes "time
                            // ZoneOffset". A key with no capitals, such as "scc_manager_clock", is
                            // unchanged by the loop and is then replaced by the fixed label below.
                            updateStr = sccManagerSettings.FirstOrDefault(e => e.Id == update.UpdatedParamId).Key;
                            for (int i = 1; i < updateStr.Length; ++i)
                            {
                                if (char.IsUpper(updateStr[i]))
                                {
                                    updateStr = updateStr.Insert(i, " ");
                                    break;
                                }
                            }
                            if (updateStr == "scc_manager_clock") { updateStr = "Use FMS Clock"; }
                        }
                        else if (update.UpdatedParamId == -2)
                        {
                            updateStr = "SCC Name";
                        }
                    }
                    PendingUpdates.Add(updateStr);
                }
            }
            Alerts = new List<SccAlertModel>();
            if (scc.SccAlert != null)
            {
                AlertCount = scc.SccAlert.Count;
                foreach (SccAlert alert in scc.SccAlert)
                {
                    Alerts.Add(new SccAlertModel(alert));
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Picks the firmware key with the highest row Id. licenseId starts at -1, so the first
        /// firmware key with a non-negative Id is taken, and a later one replaces it only with a
        /// larger Id. For firmware keys in rows 3 and 7, the key of row 7 is returned. With no
        /// firmware key or no key rows the result is an empty string.
        /// </summary>
        private string GetFirmwareLicenseKey(Scc scc)
        {
            int licenseId = -1;
            string licenseKey = string.Empty;
            if (scc.SccKey != null)
            {
                foreach (SccKey sccKey in scc.SccKey)
                {
                    // LicenseType reads the first character of the key, so every key row here must
                    // have a non-empty LicenseKey.
                    SccKeyModel model = new SccKeyModel(sccKey);
                    if (model.LicenseType == "Firmware" && sccKey.Id > licenseId)
                    {
                        licenseKey = model.LicenseKey;
                        licenseId = sccKey.Id;
                    }
                }
            }
            return licenseKey;
        }
        #endregion
    }
}
