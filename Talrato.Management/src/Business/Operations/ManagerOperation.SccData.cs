/*
 * Manages the versioned values of SCC settings: each setting keeps a history of SccData rows, and
 * one row per SCC and setting is marked Current. GetSccData reads that history for the SCC's
 * current codec. The four update methods share one write path. They load the Current row, build a
 * new row whose VersionNumber is one above the highest existing version, and mark the old row
 * Passive. They then queue a SccSetting update on the SCC and commit everything with one
 * SaveChanges call. Every method returns a Result whose MessageList collects the base exception
 * message instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.Extensions.Hosting;
using Talrato.Fms.Data;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Utils;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Lists every non-deleted version of one setting for an SCC, newest first, as SccDataModel
        /// objects tagged with the codec's Type.
        /// </summary>
        internal Result<List<SccDataModel>> GetSccData(Guid id, int settingId)
        {
            Result<List<SccDataModel>> result = new Result<List<SccDataModel>>();
            List<SccDataModel> dataList = [];

            try
            {
                // If no SCC has this id, scc is null and dereferencing it below throws, so the
                // call ends in the catch block with Success left false.
                var scc = db.Scc.FirstOrDefault(e => e.Id == id);
                // Only rows whose CodecId equals the SCC's present codec are returned, so versions
                // stored under an earlier codec are left out of the list.
                List<SccData> sccData = db
                    .SccData.Include(e => e.Setting)
                    .Where(e => e.SccId == id && !e.Deleted && e.SettingId == settingId && e.CodecId == scc.CodecId)
                    .OrderByDescending(e => e.DateCreated)
                    .ToList();

                // First throws when the codec is deleted or missing; the catch then reports the
                // failure.
                var codec = db.Codec.First(e => !e.Deleted && e.Id == scc.CodecId);
                foreach (var data in sccData)
                {
                    dataList.Add(new SccDataModel(data, codec.Type));
                }

                db.SaveChanges();
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get SCC data.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            // ReturnObject is set on both paths, so a failed call still returns a list, either
            // empty or holding the rows added before the exception.
            result.ReturnObject = dataList;
            return result;
        }

        /// <summary>
        /// Stores a new Current version of a setting from an edited value, or does nothing when the
        /// value is unchanged.
        /// </summary>
        internal Result<SccDataModel> UpdateSccData(SccDataModel data)
        {
            Result<SccDataModel> result = new Result<SccDataModel>();
            // The input model is echoed back unless a new version is written, so the unchanged and
            // failed paths return exactly what the caller sent.
            result.ReturnObject = data;
            try
            {
                var scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == data.SccId);
                // Assumes a Current row already exists for this SCC and setting; if it does not,
                // existing is null and the next line throws into the catch.
                var existing = db.SccData.FirstOrDefault(e => e.SccId == scc.Id && e.SettingId == data.SettingId && e.Status == (short)SccSettingStatus.Current);
                // Surrounding whitespace is ignored when comparing values; for example, "abc " and
                // "abc" count as equal and no new version is created.
                if (existing.Value.Trim().Equals(data.Value.Trim()))
                {
                    result.Success = true;
                }
                else
                {
                    // The setting's Name selects how EncryptPasswords treats the value, and its
                    // Description is copied into the returned model.
                    var setting = db.SccSetting.FirstOrDefault(e => e.Id == data.SettingId);
                    // VersionNumber is the highest version for this SCC and setting, including
                    // Passive rows, plus one; for versions 1 to 4 the new row gets 5. The hash is
                    // computed over data.Value as received, before it passes through
                    // EncryptPasswords.
                    SccData sccData = new()
                    {
                        CodecId = scc.CodecId,
                        DateCreated = DateTime.UtcNow,
                        Deleted = false,
                        FirmwareVersion = scc.FirmwareVersion.Trim(),
                        Hash = Crypto.Hash(data.Value),
                        MasterType = (short)MasterType.Manager,
                        SccId = scc.Id,
                        SettingId = data.SettingId,
                        Status = (short)SccSettingStatus.Current,
                        Value = SccDataModel.EncryptPasswords(setting.Name, data.Value),
                        VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == data.SettingId).Max(e => e.VersionNumber) + 1,
                    };

                    // The old active row is switched off before the single save, so the new row
                    // and the queued device update commit together and only one Current row
                    // remains for this setting.
                    existing.Status = (short)SccSettingStatus.Passive;
                    scc.AddUpdate(UpdateType.SccSetting, sccData.SettingId);
                    db.SccData.Add(sccData);

                    db.SaveChanges();
                    result.Success = true;

                    // The returned model is rebuilt from the saved row, so the caller sees the
                    // stored value, the new version number and the setting's name and description.
                    var sccDataModel = new SccDataModel(setting.Name, sccData, false);
                    var codec = db.Codec.FirstOrDefault(e => e.Id == sccData.CodecId);
                    sccDataModel.CodecName = codec.Type;
                    sccDataModel.SettingName = setting.Name;
                    sccDataModel.SettingDescription = setting.Description;
                    result.ReturnObject = sccDataModel;                   
                }              
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update SCC data.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Sets the four service flags of existing certificates inside the Current JSON array of a
        /// setting, then saves the result as a new version.
        /// </summary>
        internal Result<SccDataModel> UpdateCertificateServices(Guid sccId, int settingId, ICollection<string> fingerprints, ICollection<string> audits, ICollection<string> httpss, ICollection<string> l8021xs, ICollection<string> sips)
        {
            Result<SccDataModel> result = new Result<SccDataModel>();
            result.ReturnObject = new SccDataModel();
            try
            {
                // The five collections are parallel lists read by index: entry i of each list
                // belongs to fingerprints[i]. They must all be non-empty and of the same length,
                // or the call fails with "Bad request".
                if (fingerprints.Count == 0 || fingerprints.Count != audits.Count || fingerprints.Count != httpss.Count || fingerprints.Count != l8021xs.Count || fingerprints.Count != sips.Count)
                {
                    throw new Exception("Bad request");
                }
                // The SCC is loaded together with its SccUpdate entries before AddUpdate is called
                // on it below.
                var scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == sccId);

                var existing = db.SccData.FirstOrDefault(e => e.SccId == scc.Id && e.SettingId == settingId && e.Status == (short)SccSettingStatus.Current);
                // Changes are made on this parsed copy, and existing.Value itself is not altered.
                // If a fingerprint is missing further down, nothing has been changed in the
                // database.
                var jarray = SafeParse(existing.Value);
                for (int i = 0; i < fingerprints.Count; i++)
                {
                    bool found = false;
                    var fingerprint = fingerprints.ElementAt(i);
                    for (int j = 0; j < jarray.Count; j++)
                    {
                        var jObject = (JObject)jarray.ElementAt(j);
                        // Matching is exact and case-sensitive, and only the first certificate
                        // with a given fingerprint is updated.
                        if (jObject["Fingerprint"].ToString() == fingerprint)
                        {
                            // A flag is true only when its string is "true" in any letter case;
                            // any other text, such as "yes" or "1", sets it false.
                            jObject["Audit"] = audits.ElementAt(i).ToUpper() == "TRUE";
                            jObject["HTTPS"] = httpss.ElementAt(i).ToUpper() == "TRUE";
                            jObject["SIP"] = sips.ElementAt(i).ToUpper() == "TRUE";
                            jObject["802.1X"] = l8021xs.ElementAt(i).ToUpper() == "TRUE";
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // One unknown fingerprint aborts the whole request, even when earlier
                        // fingerprints matched, because SaveChanges is never reached.
                        throw new Exception($"Can't find certificate with fingerprint {fingerprint}");
                    }
                }

                var setting = db.SccSetting.FirstOrDefault(e => e.Id == settingId);
                SccData sccData = new()
                {
                    Value = JsonConvert.SerializeObject(jarray),
                    CodecId = scc.CodecId,
                    DateCreated = DateTime.UtcNow,
                    Deleted = false,
                    FirmwareVersion = scc.FirmwareVersion.Trim(),
                    MasterType = (short)MasterType.Manager,
                    SccId = scc.Id,
                    SettingId = settingId,
                    Status = (short)SccSettingStatus.Current,
                    VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == settingId).Max(e => e.VersionNumber) + 1,
                };
                // The hash is taken over the value after it passes through DecryptPasswords with
                // the setting's name, not over the serialized value stored in Value.
                sccData.Hash = Crypto.Hash(SccDataModel.DecryptPasswords(setting.Name, sccData.Value));

                existing.Status = (short)SccSettingStatus.Passive;
                scc.AddUpdate(UpdateType.SccSetting, sccData.SettingId);
                db.SccData.Add(sccData);

                db.SaveChanges();
                result.Success = true;

                var sccDataModel = new SccDataModel(setting.Name, sccData, false);
                var codec = db.Codec.FirstOrDefault(e => e.Id == sccData.CodecId);
                sccDataModel.CodecName = codec.Type;
                sccDataModel.SettingName = setting.Name;
                sccDataModel.SettingDescription = setting.Description;
                result.ReturnObject = sccDataModel;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update certificate services.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Replaces the passwords of existing users in a setting's JSON array, checking each
        /// password first, and saves the result as a new version.
        /// </summary>
        internal Result<SccDataModel> UpdateCodecUsers(Guid sccId, int settingId, ICollection<string> usernames, ICollection<string> passwords)
        {
            Result<SccDataModel> result = new Result<SccDataModel>();
            result.ReturnObject = new SccDataModel();
            try
            {
                // Usernames and passwords pair by index, so the two lists must have the same
                // non-zero length.
                if (usernames.Count == 0 || usernames.Count != passwords.Count)
                {
                    throw new Exception("Bad request");
                }
                var scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == sccId);

                var existing = db.SccData.FirstOrDefault(e => e.SccId == scc.Id && e.SettingId == settingId && e.Status == (short)SccSettingStatus.Current);
                var jarray = SafeParse(existing.Value);
                for (int i = 0; i < usernames.Count; i++)
                {
                    bool found = false;
                    var username = usernames.ElementAt(i);
                    for (int j = 0; j < jarray.Count; j++)
                    {
                        var jObject = (JObject)jarray.ElementAt(j);
                        if (jObject["Username"].ToString() == username)
                        {
                            var password = passwords.ElementAt(i);
                            // The strength rule depends on the SCC's region and codec. A weak
                            // password ends the call at once with Success false and an empty
                            // model, and nothing is saved, even for users already processed.
                            if (!CheckPassword(scc.RegionId, scc.CodecId, password))
                            {
                                result.MessageList.Add("Password for user " + username + " is too weak.");
                                _logger.LogWarning("Failed to update CODEC users.  Password for user " + username + " is too weak.");
                                return result;
                            }

                            // The password is stored through Crypto.Encrypt; the plain value
                            // passed in is not written into the array.
                            jObject["Password"] = Crypto.Encrypt(password);
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        throw new Exception("Can't find username " + username);
                    }
                }

                var setting = db.SccSetting.FirstOrDefault(e => e.Id == settingId);
                SccData sccData = new()
                {
                    Value = JsonConvert.SerializeObject(jarray).Trim(),
                    CodecId = scc.CodecId,
                    DateCreated = DateTime.UtcNow,
                    Deleted = false,
                    FirmwareVersion = scc.FirmwareVersion.Trim(),
                    MasterType = (short)MasterType.Manager,
                    SccId = scc.Id,
                    SettingId = settingId,
                    Status = (short)SccSettingStatus.Current,
                    VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == settingId).Max(e => e.VersionNumber) + 1,
                };
                sccData.Hash = Crypto.Hash(SccDataModel.DecryptPasswords(setting.Name, sccData.Value));

                existing.Status = (short)SccSettingStatus.Passive;
                scc.AddUpdate(UpdateType.SccSetting, sccData.SettingId);
                db.SccData.Add(sccData);

                db.SaveChanges();
                result.Success = true;

                var sccDataModel = new SccDataModel(setting.Name, sccData, false);
                var codec = db.Codec.FirstOrDefault(e => e.Id == sccData.CodecId);
                sccDataModel.CodecName = codec.Type;
                sccDataModel.SettingName = setting.Name;
                sccDataModel.SettingDescription = setting.Description;
                result.ReturnObject = sccDataModel;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update CODEC users.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }


        /// <summary>
        /// Removes one certificate, chosen by fingerprint, from a setting's JSON array and saves
        /// the shortened array as a new version.
        /// </summary>
        internal Result<SccDataModel> DeleteCertificate(Guid sccId, int settingId, string fingerprint)
        {
            Result<SccDataModel> result = new Result<SccDataModel>();
            result.ReturnObject = new SccDataModel();
            try
            {
                var scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == sccId);

                var existing = db.SccData.FirstOrDefault(e => e.SccId == scc.Id && e.SettingId == settingId && e.Status == (short)SccSettingStatus.Current);
                var jarray = SafeParse(existing.Value);
                bool removed = false;
                // The scan runs from the end and stops at the first hit, so only the last entry
                // with this fingerprint is removed. For example, if entries 1 and 3 match, only
                // entry 3 goes.
                for (int i = jarray.Count - 1; i >= 0; i--)
                {
                    // The null-conditional lets entries without a Fingerprint property be skipped
                    // instead of throwing.
                    if (jarray.ElementAt(i)["Fingerprint"]?.ToString() == fingerprint)
                    {
                        jarray.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }

                if (removed)
                {
                    var setting = db.SccSetting.FirstOrDefault(e => e.Id == settingId);
                    SccData sccData = new()
                    {
                        Value = JsonConvert.SerializeObject(jarray),
                        CodecId = scc.CodecId,
                        DateCreated = DateTime.UtcNow,
                        Deleted = false,
                        FirmwareVersion = scc.FirmwareVersion.Trim(),
                        MasterType = (short)MasterType.Manager,
                        SccId = scc.Id,
                        SettingId = settingId,
                        Status = (short)SccSettingStatus.Current,
                        VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == settingId).Max(e => e.VersionNumber) + 1,
                    };
                    sccData.Hash = Crypto.Hash(SccDataModel.DecryptPasswords(setting.Name, sccData.Value));

                    existing.Status = (short)SccSettingStatus.Passive;
                    scc.AddUpdate(UpdateType.SccSetting, sccData.SettingId);
                    db.SccData.Add(sccData);

                    db.SaveChanges();
                    result.Success = true;

                    var sccDataModel = new SccDataModel(setting.Name, sccData, false);
                    var codec = db.Codec.FirstOrDefault(e => e.Id == sccData.CodecId);
                    sccDataModel.CodecName = codec.Type;
                    sccDataModel.SettingName = setting.Name;
                    sccDataModel.SettingDescription = setting.Description;
                    result.ReturnObject = sccDataModel;
                }
                else
                {
                    // An unknown fingerprint is not an error: the call succeeds, no new version is
                    // written, and the returned model stays empty.
                    result.Success = true;
                }


            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete certificate.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }
    }
}
