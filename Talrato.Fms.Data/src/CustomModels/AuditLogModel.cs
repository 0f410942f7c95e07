/*
 * Builds a display record for one audit log entry. It copies scalar fields from the stored
 * AuditLog, resolves the action, user and device ids against lists the caller has already loaded,
 * and turns the stored JSON old and new values into typed model objects chosen by the action name.
 * The parameterless constructor leaves everything at its defaults, and the other constructor does
 * all the work. Each lookup is a linear FirstOrDefault scan, so building many entries against long
 * lists costs their product. A failure in the action lookup or in value parsing is swallowed, and
 * the remaining fields are still filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Data.Models;
using Newtonsoft.Json;

namespace Talrato.Fms.Data.CustomModels
{
    public class AuditLogModel
    {
        public int Id { get; set; }
        public DateTime ActionTime { get; set; }
        public int UserTypeId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserFullName { get; set; }
        /// <summary>
        /// These ids stay Guid.Empty when the log row has no value for them, because they are only
        /// assigned when the stored nullable id is non-null.
        /// </summary>
        public Guid SccId { get; set; }
        public Guid Scc5NetId { get; set; }
        public Guid MercurySignId { get; set; }
        public Guid CsiId { get; set; }
        public string IpAddress { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public int ActionId { get; set; }
        public int Status { get; set; }
        public bool Deleted { get; set; }

        // Extra
        public Object OldValue { get; set; }
        public Object NewValue { get; set; }
        /// <summary>
        /// Names the model type now in OldValue and NewValue, for example "Scc" for SccModel. It is
        /// null when no branch matched or when a parse in the branch threw.
        /// </summary>
        public string ValueClassName { get; set; }
        /// <summary>
        /// These are resolved from the lists passed to the constructor and are null when no element
        /// has a matching id.
        /// </summary>
        public ActionModel Action { get; set; }
        public AdminUserModel User { get; set; }
        public SccModel Scc { get; set; }
        public Scc5NetModel Scc5Net { get; set; }
        public MercurySignModel MercurySign { get; set; }
        public CsiModel Csi { get; set; }

        public AuditLogModel()
        {
        }

        /// <summary>
        /// Only users must be non-null in every case, since its lookup sits outside any try. Each
        /// device list must be non-null only when the log row has that device's id. The actions
        /// list is read inside a try, so a null list just leaves Action null.
        /// </summary>
        public AuditLogModel(AuditLog auditLog, List<AdminUserModel> users, List<SccModel> sccs, List<Scc5NetModel> scc5Nets, List<MercurySignModel> signs, List<CsiModel> csis, List<ActionModel> actions)
        {
            ActionId = auditLog.ActionId;
            // Converts the offset time to a UTC DateTime and drops the offset. For example, 10:00
            // at +02:00 becomes 08:00 with Kind Utc.
            ActionTime = auditLog.ActionTime.UtcDateTime;
            Deleted = auditLog.Deleted;
            Details = auditLog.Details;
            try
            {
                // If no action has this id, Action stays null, and the dispatch below then fails
                // on Action.Name.
                Action = actions.FirstOrDefault(e => e.Id == ActionId);
            }
            catch (Exception ex)
            {
            }

            // The whole dispatch is one try. A null Action makes the first Action.Name read throw,
            // which is caught, so no value and no ValueClassName are set. A parse failure in any
            // branch ends that branch the same way.
            try
            {
                // Region
                if (Action.Name.Equals("AddRegion"))
                {
                    NewValue = JsonConvert.DeserializeObject<RegionModel>(auditLog.NewValue);
                    // In each branch ValueClassName is assigned after its parses. It is therefore
                    // set only when every value in that branch parsed; a failure on the second of
                    // two parses leaves the first value set and ValueClassName null.
                    ValueClassName = "Region";
                }
                else if (Action.Name.Equals("UpdateRegion"))
                {
                    OldValue = JsonConvert.DeserializeObject<RegionModel>(auditLog.OldValue);
                    NewValue = JsonConvert.DeserializeObject<RegionModel>(auditLog.NewValue);
                    ValueClassName = "Region";
                }
                else if (Action.Name.Equals("DeleteRegion"))
                {
                    OldValue = JsonConvert.DeserializeObject<RegionModel>(auditLog.OldValue);
                    ValueClassName = "Region";
                }
                // SCC
                else if (Action.Name.Equals("UpdateScc"))
                {
                    OldValue = JsonConvert.DeserializeObject<SccModel>(auditLog.OldValue);
                    NewValue = JsonConvert.DeserializeObject<SccModel>(auditLog.NewValue);
                    ValueClassName = "Scc";
                }
                else if (Action.Name.Equals("DeleteScc"))
                {
                    OldValue = JsonConvert.DeserializeObject<SccModel>(auditLog.OldValue);
                    ValueClassName = "Scc";
                }
                // Firmware
                else if (Action.Name.Equals("AddFirmware"))
                {
                    NewValue = JsonConvert.DeserializeObject<FirmwareModel>(auditLog.NewValue);
                    ValueClassName = "Firmware";
                }
                else if (Action.Name.Equals("DeleteFirmware"))
                {
                    OldValue = JsonConvert.DeserializeObject<FirmwareModel>(auditLog.OldValue);
                    ValueClassName = "Firmware";
                }
                // AdminGroup
                else if (Action.Name.Equals("AdminGroupUpdate"))
                {
                    OldValue = JsonConvert.DeserializeObject<SettingModel>(auditLog.OldValue);
                    NewValue = JsonConvert.DeserializeObject<SettingModel>(auditLog.NewValue);
                    ValueClassName = "Setting";
                }
                else if (Action.Name.Equals("SccGetLatestFirmwareVersion"))
                {
                    // This action stores only an after value, holding the assigned flag and
                    // firmware string.
                    NewValue = JsonConvert.DeserializeObject<AssignedFirmwareModel>(auditLog.NewValue);
                    ValueClassName = "AssignedFirmware";
                }
                // SCC-SPECIFIC
                else if (Action.Name.Equals("SccSetData"))
                {
                    // NewValue is parsed before OldValue here, so a bad old value still leaves
                    // NewValue filled.
                    NewValue = JsonConvert.DeserializeObject<SccDataModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<SccDataModel>(auditLog.OldValue);
                    ValueClassName = "SccData";
                }
                else if (Action.Name.Equals("UpdateSccData"))
                {
                    NewValue = JsonConvert.DeserializeObject<SccDataModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<SccDataModel>(auditLog.OldValue);
                    ValueClassName = "SccData";
                }
                else if (Action.Name.Equals("AssignSccFirmware"))
                {
                    NewValue = JsonConvert.DeserializeObject<SccModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<SccModel>(auditLog.OldValue);
                    ValueClassName = "Scc";
                }
                else if (Action.Name.Equals("ApproveScc"))
                {
                    NewValue = JsonConvert.DeserializeObject<SccModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<SccModel>(auditLog.OldValue);
                    ValueClassName = "Scc";
                }
                else if (Action.Name.Equals("UpdateSccRegion"))
                {
                    NewValue = JsonConvert.DeserializeObject<SccModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<SccModel>(auditLog.OldValue);
                    ValueClassName = "Scc";
                }
                else if (Action.Name.Equals("SccUpdateState"))
                {
                    NewValue = JsonConvert.DeserializeObject<StateChangeModel>(auditLog.NewValue);
                    ValueClassName = "StateChange";
                }
                else if (Action.Name.Equals("SccSetLogFile"))
                {
                    NewValue = JsonConvert.DeserializeObject<LogFile>(auditLog.NewValue);
                    ValueClassName = "LogFile";
                }
                else if (Action.Name.Equals("SCCManagerSettingsUpdate"))
                {
                    // Both sides go through the type's own FromJson rather than JsonConvert.
                    NewValue = SccManagerSettings.FromJson(auditLog.NewValue);
                    OldValue = SccManagerSettings.FromJson(auditLog.OldValue);
                    ValueClassName = "SccManagerSettings";
                }
                //SCC 5Net-SPECIFIC
                else if (Action.Name.Equals("UpdateScc5Net") || Action.Name.Equals("UpdateScc5NetRegion") || Action.Name.Equals("RegisterScc5Net"))
                {
                    NewValue = JsonConvert.DeserializeObject<Scc5NetModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<Scc5NetModel>(auditLog.OldValue);
                    ValueClassName = "Scc5Net";
                }
                else if (Action.Name.Equals("DeleteScc5Net"))
                {
                    OldValue = JsonConvert.DeserializeObject<Scc5NetModel>(auditLog.OldValue);
                    ValueClassName = "Scc5Net";
                }
                else if (Action.Name.Equals("AddScc5Net") || Action.Name.Equals("RetryScc5Net"))
                {
                    NewValue = JsonConvert.DeserializeObject<Scc5NetModel>(auditLog.NewValue);
                    ValueClassName = "Scc5Net";
                }
                //SCC 5NetBatch-SPECIFIC
                else if (Action.Name.Equals("StartBatch") || Action.Name.Equals("RetryBatch") || Action.Name.Equals("EndBatch"))
                {
                    NewValue = JsonConvert.DeserializeObject<FirmwareBatchModel>(auditLog.NewValue);
                    ValueClassName = "FirmwareBatch";
                }
                else if (Action.Name.StartsWith("StartPush") || Action.Name.StartsWith("RetryPush") || Action.Name.StartsWith("EndPush"))
                {
                    NewValue = JsonConvert.DeserializeObject<FirmwareTaskModel>(auditLog.NewValue);
                    ValueClassName = "FirmwareTask";
                }
                else if (Action.Name.Equals("DeleteBatch"))
                {
                    OldValue = JsonConvert.DeserializeObject<FirmwareBatchModel>(auditLog.OldValue);
                    ValueClassName = "FirmwareBatch";
                }
                else if (Action.Name.StartsWith("DeletePush"))
                {
                    OldValue = JsonConvert.DeserializeObject<FirmwareTaskModel>(auditLog.OldValue);
                    ValueClassName = "FirmwareTask";
                }
                //Mercury-SPECIFIC
                else if (Action.Name.Equals("UpdateMercurySign") || Action.Name.Equals("UpdateMercuryRegion") || Action.Name.Equals("RegisterMercury"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.OldValue);
                    ValueClassName = "MercurySign";
                }
                else if (Action.Name.Equals("SetMercurySignCredentials"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.OldValue);
                    ValueClassName = "MercurySign";
                }
                else if (Action.Name.Equals("DeleteMercurySign"))
                {
                    OldValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.OldValue);
                    ValueClassName = "MercurySign";
                }
                else if (Action.Name.Equals("AddMercurySign") || Action.Name.Equals("RetryMercury"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercurySignModel>(auditLog.NewValue);
                    ValueClassName = "MercurySign";
                }
                else if (Action.Name.Equals("LicenseUpdate"))
                {
                    // Unlike most two-sided branches, OldValue is parsed first here, so a bad new
                    // value still leaves OldValue filled.
                    OldValue = KeyCodeModel.FromJson(auditLog.OldValue);
                    NewValue = KeyCodeModel.FromJson(auditLog.NewValue);
                    ValueClassName = "KeyCode";
                }
                else if (Action.Name.Equals("ChangeRegionSetting"))
                {
                    // The raw stored strings are wrapped in StringModel without any JSON parsing.
                    OldValue = new StringModel(auditLog.OldValue);
                    NewValue = new StringModel(auditLog.NewValue);
                    ValueClassName = "StringModel";
                }
                else if (Action.Name.Equals("MercuryPullConfig") || Action.Name.Equals("MercuryPushConfig"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercuryConfigModel>(auditLog.NewValue);
                    ValueClassName = "MercuryConfig";
                }
                else if (Action.Name.Equals("MercuryDeleteConfig"))
                {
                    OldValue = JsonConvert.DeserializeObject<MercuryConfigModel>(auditLog.OldValue);
                    ValueClassName = "MercuryConfig";
                }
                else if (Action.Name.Equals("MercuryDeleteCa"))
                {
                    OldValue = JsonConvert.DeserializeObject<MercuryCertificateAuthorityModel>(auditLog.OldValue);
                    ValueClassName = "MercuryCertificateAuthority";
                }
                else if (Action.Name.Equals("MercuryAddCa"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercuryCertificateAuthorityModel>(auditLog.NewValue);
                    ValueClassName = "MercuryCertificateAuthority";
                }
                else if (Action.Name.Equals("MercurySyncCa"))
                {
                    // The sync actions store a MercurySignOpModel rather than the certificate
                    // authority or image model.
                    NewValue = JsonConvert.DeserializeObject<MercurySignOpModel>(auditLog.NewValue);
                    ValueClassName = "MercurySignOp";
                }
                else if (Action.Name.Equals("MercuryDeleteImage"))
                {
                    OldValue = JsonConvert.DeserializeObject<MercuryImageModel>(auditLog.OldValue);
                    ValueClassName = "MercuryImage";
                }
                else if (Action.Name.Equals("MercuryAddImage"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercuryImageModel>(auditLog.NewValue);
                    ValueClassName = "MercuryImage";
                }
                else if (Action.Name.Equals("MercurySyncImage"))
                {
                    NewValue = JsonConvert.DeserializeObject<MercurySignOpModel>(auditLog.NewValue);
                    ValueClassName = "MercurySignOp";
                }
                //CSI-SPECIFIC
                else if (Action.Name.Equals("UpdateCsi") || Action.Name.Equals("UpdateCsiRegion") || Action.Name.Equals("RegisterCsi"))
                {
                    NewValue = JsonConvert.DeserializeObject<CsiModel>(auditLog.NewValue);
                    OldValue = JsonConvert.DeserializeObject<CsiModel>(auditLog.OldValue);
                    ValueClassName = "Csi";
                }
                else if (Action.Name.Equals("DeleteCsi"))
                {
                    OldValue = JsonConvert.DeserializeObject<CsiModel>(auditLog.OldValue);
                    ValueClassName = "Csi";
                }
                else if (Action.Name.Equals("AddCsi") || Action.Name.Equals("RetryCsi"))
                {
                    NewValue = JsonConvert.DeserializeObject<CsiModel>(auditLog.NewValue);
                    ValueClassName = "Csi";
                }
            }
            catch (Exception ex)
            {
            }

            // The assignments from here on sit outside the try. They run even when action lookup
            // or value parsing failed, so Id, status and user data are always copied.
            Id = auditLog.Id;
            IpAddress = auditLog.IpAddress;
            Message = auditLog.Message;
            // Each device id is copied and resolved only when the stored nullable id has a value.
            // Otherwise the Guid stays Guid.Empty and the linked model stays null.
            if (auditLog.SccId != null)
            {
                SccId = (Guid)auditLog.SccId;
                Scc = sccs.FirstOrDefault(e => e.Id == SccId);
            }
            if (auditLog.Scc5NetId != null)
            {
                Scc5NetId = (Guid)auditLog.Scc5NetId;
                Scc5Net = scc5Nets.FirstOrDefault(e => e.Id == Scc5NetId);
            }
            if (auditLog.MercurySignId != null)
            {
                MercurySignId = (Guid)auditLog.MercurySignId;
                MercurySign = signs.FirstOrDefault(e => e.Id == MercurySignId);
            }
            if (auditLog.CsiId != null)
            {
                CsiId = (Guid)auditLog.CsiId;
                Csi = csis.FirstOrDefault(e => e.Id == CsiId);
            }
            Status = auditLog.Status;
            UserId = auditLog.UserId;
            // This lookup is unguarded, so a null users list throws out of the constructor. User
            // is null when no listed user has this id.
            User = users.FirstOrDefault(e => e.Id == UserId);
            UserFullName = auditLog.UserFullName;
            UserName = auditLog.UserName;
            UserTypeId = auditLog.UserTypeId;
        }
    }
}
