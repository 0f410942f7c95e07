/*
 * Turns uploaded certificate files into stored configuration for an SCC record, and lists
 * firmware. The two UploadCertificate overloads read a certificate file and take its lowercase
 * thumbprint. They append an entry to the JSON array held in the setting's Current SccData row,
 * save the result as a new Current row, mark the old row Passive and queue a setting update on the
 * Scc. SetSccCertificate writes the certificate, private key and encrypted password onto the Scc's
 * ServerCertificate and queues a ServerCert update. GetFirmwares filters undeleted firmware by a
 * hardware bitmask. Every method catches exceptions, logs the base exception and puts its message
 * in the Result's MessageList without setting Success.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.LayoutRenderers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Adds a certificate authority entry, with Authority true and no private key, to the
        /// setting's JSON array. It needs an Scc with this id and a Current SccData row for the
        /// setting; if either lookup returns null, the exception that follows is caught and
        /// reported as a failed upload.
        /// </summary>
        internal Result<SccDataModel> UploadCertificate(Guid sccId, int settingId, IFormFile caFile)
        {
            Result<SccDataModel> result = new();
            // ReturnObject is created up front so the SccId set below still reaches the caller
            // when a later step fails.
            result.ReturnObject = new SccDataModel();
            try
            {
                Scc scc = db.Scc.Include(e => e.SccUpdate)
                    .Where(e => e.Id == sccId)
                    .FirstOrDefault();
                result.ReturnObject.SccId = scc.Id;
                SccData data = db.SccData
                    .Where(e => e.SccId == scc.Id && e.SettingId == settingId && e.Status == (short)Fms.Data.Utils.Enums.SccSettingStatus.Current)
                    .FirstOrDefault();

                string publicKey = "", thumbprint = "";
                // The upload is copied into a MemoryStream so the same bytes can be read twice:
                // once as text, which is stored verbatim as the Certificate value, and once as raw
                // bytes for X509Certificate2.
                using (Stream stream = caFile.OpenReadStream())
                {
                    using(MemoryStream m = new())
                    {
                        stream.CopyTo(m);
                        // CopyTo leaves the position at the end, so the stream is rewound before
                        // the StreamReader reads it.
                        m.Position = 0;
                        StreamReader reader = new StreamReader(m);
                        publicKey = reader.ReadToEnd();
                        m.Position = 0;
                        X509Certificate2 certificate = new X509Certificate2(m.ToArray());
                        // X509Certificate2.Thumbprint is uppercase hex; it is lowercased because
                        // the duplicate check below compares it with stored Fingerprint values as
                        // an exact, case-sensitive string.
                        thumbprint = certificate.Thumbprint.ToLower();
                    }
                }
                // Each element of the parsed array is treated as a JObject that carries a
                // Fingerprint property.
                JArray parsed = SafeParse(data.Value);
                Dictionary<string, object> toAdd = new Dictionary<string, object>();
                foreach (JObject p in parsed)
                {
                    string fingerprint = p.Property("Fingerprint").Value.ToString();
                    // A matching fingerprint aborts the whole upload, so nothing is saved and the
                    // message ends up in MessageList.
                    if (thumbprint == fingerprint)
                    {
                        //We don't need to keep adding duplicates...
                        throw new Exception("Certificate already exists");
                    }
                }
                // The new entry holds exactly three keys: Fingerprint, Authority and the
                // certificate text.
                toAdd["Fingerprint"] = thumbprint;
                toAdd["Authority"] = true;
                toAdd["Certificate"] = publicKey;
                parsed.Add(JObject.FromObject(toAdd));
                SccSetting setting = db.SccSetting.Where(e => e.Id == settingId)
                    .FirstOrDefault();
                SccData sccData = new SccData();
                sccData.Value = JsonConvert.SerializeObject(parsed);
                sccData.CodecId = scc.CodecId;
                sccData.DateCreated = DateTime.UtcNow;
                sccData.Deleted = false;
                sccData.FirmwareVersion = scc.FirmwareVersion.Trim();
                // The hash is computed over the JSON after SccDataModel.DecryptPasswords has run
                // with this setting's name, not over the stored string itself.
                sccData.Hash = Crypto.Hash(SccDataModel.DecryptPasswords(setting.Name, sccData.Value));
                sccData.MasterType = (short)Fms.Data.Utils.Enums.MasterType.Manager;
                sccData.SccId = scc.Id;
                sccData.SettingId = settingId;
                sccData.Status = (short)Fms.Data.Utils.Enums.SccSettingStatus.Current;
                // The version is the highest VersionNumber among all rows for this Scc and
                // setting, whatever their status, plus one; rows numbered 1, 2 and 3 give 4.
                sccData.VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == settingId).Max(e => e.VersionNumber) + 1;
                // The previous row is demoted so that only the new row is Current; this change and
                // the insert below are written by the same SaveChanges call.
                data.Status = (short)Fms.Data.Utils.Enums.SccSettingStatus.Passive;
                // Queues an update of type SccSetting on the Scc, keyed by the setting id;
                // SccUpdate was loaded with the Scc for this call.
                scc.AddUpdate(Fms.Data.Utils.Enums.UpdateType.SccSetting, sccData.SettingId);
                db.SccData.Add(sccData);
                db.SaveChanges();
                result.Success = true;
                // The response model is built from the saved row, with codec type and setting name
                // and description filled in from separate lookups.
                SccDataModel model = new SccDataModel(setting.Name, sccData, false);
                Codec codec = db.Codec.Where(e => e.Id == sccData.CodecId).FirstOrDefault();
                model.CodecName = codec.Type;
                model.SettingName = setting.Name;
                model.SettingDescription = setting.Description;
                result.ReturnObject = model;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to upload certificate.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Adds a non-authority entry that carries an optional private key and a password. Lookup,
        /// duplicate check, versioning and save follow the same steps as the CA overload.
        /// </summary>
        internal Result<SccDataModel> UploadCertificate(Guid sccId, int settingId, IFormFile scFile, IFormFile pkFile, string password)
        {
            Result<SccDataModel> result = new();
            result.ReturnObject = new SccDataModel();
            try
            {
                Scc scc = db.Scc.Include(e => e.SccUpdate)
                    .Where(e => e.Id == sccId)
                    .FirstOrDefault();
                result.ReturnObject.SccId = scc.Id;
                SccData data = db.SccData
                    .Where(e => e.SccId == scc.Id && e.SettingId == settingId && e.Status == (short)Fms.Data.Utils.Enums.SccSettingStatus.Current)
                    .FirstOrDefault();
                string publicKey = "", thumbprint = "";
                using (Stream stream = scFile.OpenReadStream())
                {
                    using(MemoryStream m = new MemoryStream())
                    {
                        stream.CopyTo(m);
                        m.Position = 0;
                        StreamReader reader = new StreamReader(m);
                        publicKey = reader.ReadToEnd();
                        m.Position = 0;
                        X509Certificate2 certificate = new X509Certificate2(m.ToArray());
                        thumbprint = certificate.Thumbprint.ToLower();
                    }
                }
                string privateKey = "";
                // The private key file is optional; when it is null, PrivateKey is stored as an
                // empty string.
                if(pkFile != null)
                    using (Stream stream = pkFile.OpenReadStream()) 
                    { 
                        using(MemoryStream m = new MemoryStream())
                        {
                            stream.CopyTo(m);
                            m.Position = 0;
                            StreamReader reader = new StreamReader(m);
                            privateKey = reader.ReadToEnd();
                        }
                    }
                SccSetting setting = db.SccSetting.Where(e => e.Id == settingId)
                    .FirstOrDefault();
                // Same duplicate check as the CA overload: an entry whose lowercase thumbprint is
                // already present ends the call with an error.
                JArray parsed = SafeParse(data.Value);
                Dictionary<string, object> toAdd = new Dictionary<string, object>();
                foreach (JObject p in parsed)
                {
                    string fingerprint = p.Property("Fingerprint").Value.ToString();
                    if (thumbprint == fingerprint)
                    {
                        //We don't need to keep adding duplicates...
                        throw new Exception("Certificate already exists.");
                    }
                }
                toAdd["Fingerprint"] = thumbprint;
                toAdd["Authority"] = false;
                toAdd["Certificate"] = publicKey;
                toAdd["PrivateKey"] = privateKey;
                // The password is stored encrypted in the JSON, while the hash below is taken
                // after DecryptPasswords has processed the value.
                toAdd["Password"] = Crypto.Encrypt(password);
                // Each new entry starts with the SIP, HTTPS, Audit and 802.1X flags off.
                toAdd["SIP"] = false;
                toAdd["HTTPS"] = false;
                toAdd["Audit"] = false;
                toAdd["802.1X"] = false;
                parsed.Add(JObject.FromObject(toAdd));
                SccData sccData = new SccData();
                sccData.Value = JsonConvert.SerializeObject(parsed);
                sccData.CodecId = scc.CodecId;
                sccData.DateCreated = DateTime.UtcNow;
                sccData.Deleted = false;
                sccData.FirmwareVersion = scc.FirmwareVersion.Trim();
                sccData.Hash = Crypto.Hash(SccDataModel.DecryptPasswords(setting.Name, sccData.Value));
                sccData.MasterType = (short)Fms.Data.Utils.Enums.MasterType.Manager;
                sccData.SccId = scc.Id;
                sccData.SettingId = settingId;
                sccData.Status = (short)Fms.Data.Utils.Enums.SccSettingStatus.Current;
                sccData.VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == settingId).Max(e => e.VersionNumber) + 1;
                data.Status = (short)Fms.Data.Utils.Enums.SccSettingStatus.Passive;
                scc.AddUpdate(Fms.Data.Utils.Enums.UpdateType.SccSetting, sccData.SettingId);
                db.SccData.Add(sccData);
                db.SaveChanges();
                result.Success = true;
                SccDataModel model = new SccDataModel(setting.Name, sccData, false);
                Codec codec = db.Codec.Where(e => e.Id == sccData.CodecId).FirstOrDefault();
                model.CodecName = codec.Type;
                model.SettingName = setting.Name;
                model.SettingDescription = setting.Description;
                result.ReturnObject = model;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to upload certificate.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Sets the Scc's web server certificate rather than a setting entry, so it creates no
        /// SccData version and does no duplicate check. An upload replaces any existing
        /// certificate, key and password.
        /// </summary>
        internal Result<SccModel> SetSccCertificate(Guid sccId, IFormFile scFile, IFormFile pkFile, string password)
        {
            Result<SccModel> result = new();
            try
            {
                // Certificate is included so an existing ServerCertificate is loaded and updated
                // in place instead of being replaced by a new one.
                Scc scc = db.Scc.Include(e => e.SccUpdate).Include(e=> e.Certificate).Where(e => e.Id == sccId)
                    .FirstOrDefault();
                string publicKey = "", thumbprint = "";
                using (Stream stream = scFile.OpenReadStream())
                {
                    using(MemoryStream m = new MemoryStream())
                    {
                        stream.CopyTo(m);
                        m.Position = 0;
                        StreamReader reader = new StreamReader(m);
                        publicKey = reader.ReadToEnd();
                        m.Position = 0;
                        X509Certificate2 certificate = new X509Certificate2(m.ToArray());
                        // The thumbprint is computed but not stored; building the X509Certificate2
                        // still makes an upload that cannot be parsed fail before anything is
                        // saved.
                        thumbprint = certificate.Thumbprint.ToLower();
                    }
                }
                string privateKey = "";
                if(pkFile != null)
                    using (Stream stream = pkFile.OpenReadStream())
                    {
                        using(MemoryStream m = new MemoryStream())
                        {
                            stream.CopyTo(m);
                            m.Position = 0;
                            StreamReader reader = new StreamReader(m);
                            privateKey = reader.ReadToEnd();
                        }
                    }
                // A ServerCertificate is created only when the Scc has none yet.
                if (scc.Certificate == null)
                {
                    scc.Certificate = new ServerCertificate();
                }
                scc.Certificate.Password = Crypto.Encrypt(password);
                scc.Certificate.PrivateKey = privateKey;
                scc.Certificate.Certificate = publicKey;
                // The update is of type ServerCert and passes -1 in place of a setting id, since
                // this change belongs to no setting.
                scc.AddUpdate(Fms.Data.Utils.Enums.UpdateType.ServerCert, -1);
                db.SaveChanges();
                result.Success = true;
                // The model is built from the tracked Scc after saving, so it reflects the new
                // certificate.
                SccModel model = new SccModel(scc);
                result.ReturnObject = model;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to upload SCC web server certificate.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Lists firmware that is not deleted, newest Version first and then by Display in
        /// descending order. HardwareVersion.Unknown turns off the hardware filter.
        /// </summary>
        internal Result<List<FirmwareModel>> GetFirmwares(Fms.Data.Utils.Enums.HardwareVersion hardwareVersion = Fms.Data.Utils.Enums.HardwareVersion.Unknown)
        {           

            Result<List<FirmwareModel>> result = new();
            List<FirmwareModel> list = new();            

            try
            {
                List<Firmware> fwList;
                // The filter is kept as an expression tree so Entity Framework can translate it
                // into the database query.
                System.Linq.Expressions.Expression<Func<Firmware, bool>> query;

                if (hardwareVersion == Fms.Data.Utils.Enums.HardwareVersion.Unknown)
                {
                    query = e => e.Deleted == false;
                }
                else
                {
                    // Firmware matches when every bit of its Version is also set in
                    // hardwareVersion. For example, with hardwareVersion 6, Version 2 gives 2 & 6
                    // = 2 and matches, Version 1 gives 0 and does not, and Version 0 always
                    // matches.
                    query = e => e.Deleted == false && (e.Version & (short)hardwareVersion) == e.Version;
                }

                fwList = db.Firmware.Where(query).OrderByDescending(e => e.Version).ThenByDescending(e => e.Display).ToList();

                foreach (Firmware f in fwList)
                {
                    list.Add(new FirmwareModel(f));                    
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get firmware list.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            // ReturnObject is set outside the try, so callers always get a list, empty when the
            // query failed before any model was added.
            result.ReturnObject = list;

            return result; 
        }
    }
}
