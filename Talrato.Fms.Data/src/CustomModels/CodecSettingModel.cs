/*
 * Describes one editable setting: either a codec-specific CodecSetting or one of the fixed
 * region-level credential and PIN settings chosen by a SettingType value. Neither constructor sets
 * RegionId, RegionName or Value2, so they keep their defaults.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class CodecSettingModel
    {
        public int Id { get; set; }
        public int CodecId { get; set; }
        public int CodecSettingId { get; set; }
        public string RegionId { get; set; }
        public string RegionName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsPassword { get; set; }
        public bool IsCredential { get; set; }
        public bool IsCodecUser { get; set; }
        public string CodecName { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }

        public CodecSettingModel() { }
        /// <summary>
        /// Builds a fixed setting from a SettingType id. CodecId and CodecSettingId are set to -1,
        /// IsPassword is always true and Value starts empty.
        /// </summary>
        public CodecSettingModel(int id)
        {
            Id = id;

            this.CodecId = -1;
            this.CodecSettingId = -1;
            this.IsPassword = true;
            this.CodecName = "";
            this.Value = "";

            // Credential entries set IsCredential, while the two PIN entries leave it false; an id
            // that matches no case leaves Name and Description null.
            if (id == (int)Enums.SettingType.SCCCredential)
            {
                this.Name = "scccred";
                this.Description = "SCC Credentials";
                this.IsCredential = true;
            }
            else if (id == (int)Enums.SettingType.SCC5NetCredential)
            {
                this.Name = "scc5netcred";
                this.Description = "SCC5Net Credentials";
                this.IsCredential = true;
            }
            else if (id == (int)Enums.SettingType.SCC5NetPIN)
            {
                this.Name = "scc5netinroompin";
                this.Description = "SCC5Net In-Room PIN";
            }
            else if (id == (int)Enums.SettingType.SignAdminCredential)
            {
                this.Name = "mercuryadmincred";
                this.Description = "Mercury Sign Admin Credentials";
                this.IsCredential = true;
            }
            else if (id == (int)Enums.SettingType.SignAPICredential)
            {
                this.Name = "mercuryapicred";
                this.Description = "Mercury Sign API Credentials";
                this.IsCredential = true;
            }
            else if (id == (int)Enums.SettingType.CSICredential)
            {
                this.Name = "csicred";
                this.Description = "CSI Credentials";
                this.IsCredential = true;
            }
            else if (id == (int)Enums.SettingType.CSIPIN)
            {
                this.Name = "csiinroompin";
                this.Description = "CSI In-Room PIN";
            }
        }
        /// <summary>
        /// Wraps a real codec setting. Id and CodecSettingId both take setting.Id, and the
        /// description gains a "Codec " prefix, e.g. "Admin password" becomes "Codec Admin
        /// password". Value starts empty and IsCredential stays false.
        /// </summary>
        public CodecSettingModel(CodecSetting setting, Codec codec)
        {
            Id = setting.Id;
            CodecId = setting.CodecId;
            Name = setting.Name;
            Description = "Codec " + setting.Description;
            IsPassword = setting.IsPassword;
            IsCodecUser = setting.IsCodecUser;
            CodecName = codec.Type;
            Value = "";
            CodecSettingId = setting.Id;
        }
    }
}
