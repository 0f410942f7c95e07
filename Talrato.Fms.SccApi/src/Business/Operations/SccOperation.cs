/*
 * Serves the device-facing operations for SCC units, each identified by MAC address. It reports
 * setting hashes, hands out requested values, accepts setting and license-key uploads, reconciles
 * alerts, reports assigned firmware and serves firmware downloads, processes state reports that
 * carry Basic credentials, and stores log and audit messages. Most public methods wrap their work
 * in a Result: they add the innermost exception message on failure and set Success only at the
 * very end. All methods share the one SccContext given to the constructor and end with a single
 * SaveChanges, so every tracked change made during a call is written together. Both GetSccData
 * overloads use the same setting names, so a caller can compare hashes and then request only the
 * names it needs; that second call also clears the pending SccUpdate entries the returned values
 * settle.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Fms.SccApi.Business.Operations
{
    /// <summary>
    /// Keeps no cache between calls: every method looks the SCC up by MAC address again and reloads
    /// the related rows it needs, so results follow the context's current view of the database.
    /// </summary>
    public class SccOperation
    {
        /// <summary>
        /// Shared by every method. Entities loaded in one call stay tracked by this context, so a
        /// SaveChanges in a later call on the same instance also writes any change still pending
        /// from an earlier one.
        /// </summary>
        private SccContext db;
        /// <summary>
        /// Username stored on an SCC that UpdateState creates when an unknown device first reports
        /// with the default password.
        /// </summary>
        private const string DefaultUsername = "sysop";
        /// <summary>
        /// Password an unknown device must present in its Basic header for UpdateState to create it
        /// as a new, unregistered SCC; it is then stored encrypted like every other SCC password.
        /// </summary>
        private const string DefaultPassword = "<default-scc-password>";

        /// <summary>
        /// The context is kept for the lifetime of this object and is not disposed here.
        /// </summary>
        public SccOperation(SccContext context)
        {
            db = context;
        }

        #region Get

        /// <summary>
        /// Gets SCC data
        /// </summary>
        /// <param name="mac"></param>
        public Result<Dictionary<string, object>> GetSccData(string mac)
        {
            // Success stays false until the last step, so an early return or a caught exception
            // yields a result whose MessageList holds the reason and whose ReturnObject is unset.
            Result<Dictionary<string, object>> dicResult = new Result<Dictionary<string, object>>();
            try
            {
                // SccUpdate is loaded to decide who masters the certificate, and Certificate is
                // loaded so its decrypted JSON can be hashed.
                var scc = db.Scc.Include(e => e.SccUpdate).Include(e => e.Certificate).FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                // Maps each setting name to an object with Hash and Master, and sometimes
                // ReadOnly. Add throws on a duplicate name, and the catch below turns that into a
                // failed result, so the fixed names added later must not collide with codec, SCC
                // or global setting names.
                Dictionary<string, dynamic> paramDic = new Dictionary<string, dynamic>();

                // The region supplies the SCC username and password whose hashes are added further
                // down.
                var region = db.Region.FirstOrDefault(e => e.Id == scc.RegionId);

                // Non-password codec values for this SCC's region and codec, with empty values
                // skipped. They are added first, so a region value takes precedence over SCC data
                // of the same name in the next loop.
                var codecDatas = db.CodecData.Include(e => e.CodecSetting).Where(e => !e.Deleted && e.RegionId == scc.RegionId && !e.CodecSetting.Deleted && !e.CodecSetting.IsPassword && e.CodecSetting.CodecId == scc.CodecId && e.Value != "").ToList();
                foreach (var codecData in codecDatas)
                {
                    // Password fragments inside the value are decrypted according to ValueType
                    // before hashing, so the hash covers the same plain text that the paramList
                    // overload returns for this name.
                    var decodedValue = CodecDataModel.DecryptPasswords(codecData.CodecSetting.ValueType, codecData.Value);
                    dynamic paramExpObj = new ExpandoObject();
                    paramExpObj.Hash = Crypto.Hash(decodedValue);
                    // Region codec values are reported as Manager-owned and carry a ReadOnly flag
                    // that no other entry has.
                    paramExpObj.Master = "Manager";
                    paramExpObj.ReadOnly = true;

                    paramDic.Add(codecData.CodecSetting.Name, paramExpObj);
                }

                // Only non-deleted Current rows are read. They are ordered by SettingId and then
                // newest first, so when a setting has several Current rows the newest is met first
                // and the ContainsKey check keeps that one.
                var sccDatas = db.SccData.Include(e => e.Setting).Where(e => e.SccId == scc.Id && !e.Deleted && e.Status == (short)SccSettingStatus.Current).OrderBy(e => e.SettingId).ThenByDescending(e => e.DateCreated).ToList();
                foreach (var sccData in sccDatas)
                {
                    // Skips names already taken by a region codec value, as well as older Current
                    // rows of the same setting.
                    if (!paramDic.ContainsKey(sccData.Setting.Name))
                    {
                        dynamic paramExpObj = new ExpandoObject();
                        // Reuses the hash stored at upload time, which was taken from the plain
                        // value before encryption, instead of rehashing the stored Value.
                        paramExpObj.Hash = sccData.Hash;
                        // MasterType SCC means the device's own value stands; any other MasterType
                        // is reported as Manager.
                        paramExpObj.Master = sccData.MasterType == (short)MasterType.SCC ? "SCC" : "Manager";
                        paramDic.Add(sccData.Setting.Name, paramExpObj);
                    }
                }

                // Password codec settings are queried separately. Unlike the first codec query,
                // rows with empty values are included here.
                var passwordCodecDatas = db.CodecData.Include(e => e.CodecSetting).Where(e => !e.Deleted && e.RegionId == scc.RegionId && !e.CodecSetting.Deleted && e.CodecSetting.IsPassword && e.CodecSetting.CodecId == scc.CodecId).ToList();
                foreach (var codecData in passwordCodecDatas)
                {
                    dynamic paramExpObj = new ExpandoObject();
                    // The whole value is stored encrypted, so it is decrypted before hashing to
                    // match the plain text the paramList overload sends.
                    paramExpObj.Hash = Crypto.Hash(Crypto.Decrypt(codecData.Value));
                    paramExpObj.Master = "Manager";
                    // The region's password replaces an SCC setting of the same name.
                    paramDic[codecData.CodecSetting.Name] = paramExpObj;
                }

                // The region's SCC password is reported under a fixed name. Add throws if a codec
                // or SCC setting has already used that name.
                dynamic sccPasswordParam = new ExpandoObject();
                sccPasswordParam.Hash = Crypto.Hash(Crypto.Decrypt(region.SccPassword));
                sccPasswordParam.Master = "Manager";
                paramDic.Add("SccPassword", sccPasswordParam);

                dynamic sccCertificateParam = new ExpandoObject();
                // A missing certificate hashes as an empty string, which is the same value the
                // paramList overload returns in that case.
                sccCertificateParam.Hash = Crypto.Hash(scc.Certificate != null ? scc.Certificate.ToJsonDecrypted : string.Empty);
                // A pending ServerCert update means the manager holds a certificate to push, so
                // the manager is master; with no such update the device's certificate stands.
                sccCertificateParam.Master = scc.SccUpdate.FirstOrDefault(e => e.UpdateType == (short)UpdateType.ServerCert) != null ? "Manager" : "SCC";
                paramDic.Add("SccCertificate", sccCertificateParam);

                // Global settings are reported by Key, but only those with Version 2. The
                // paramList overload looks a key up among all settings regardless of version.
                var sccSettings = db.Setting.Where(e => e.Version == 2).ToList();
                foreach (var setting in sccSettings)
                {
                    dynamic paramExpObj = new ExpandoObject();
                    paramExpObj.Hash = Crypto.Hash(setting.Value);
                    paramExpObj.Master = "Manager";
                    paramDic.Add(setting.Key, paramExpObj);
                }

                dynamic sccNameParam = new ExpandoObject();
                sccNameParam.Hash = Crypto.Hash(scc.Name);
                sccNameParam.Master = "Manager";
                paramDic.Add("SccName", sccNameParam);

                // The keys are sorted by LicenseKey, so LicenseKeyStr receives them in a fixed
                // order whatever order the database returns.
                var sccKeys = db.SccKey.Where(e => e.SccId == scc.Id).OrderBy(e => e.LicenseKey).ToList();
                dynamic licenseKeysParam = new ExpandoObject();
                licenseKeysParam.Hash = Crypto.Hash(SccKeyModel.LicenseKeyStr(sccKeys));
                // This is the one entry marked Merge. SetSccData accepts a full key list from the
                // device and reconciles the stored keys against it.
                licenseKeysParam.Master = "Merge";
                paramDic.Add("LicenseKeys", licenseKeysParam);

                dynamic codecSystemNameParam = new ExpandoObject();
                codecSystemNameParam.Hash = Crypto.Hash(scc.CodecSystemName);
                // CodecSystemName and SerialNumber are SCC-owned; SetSccData stores whatever the
                // device uploads for them.
                codecSystemNameParam.Master = "SCC";
                paramDic.Add("CodecSystemName", codecSystemNameParam);

                dynamic serialNumberParam = new ExpandoObject();
                serialNumberParam.Hash = Crypto.Hash(scc.SerialNumber);
                serialNumberParam.Master = "SCC";
                paramDic.Add("SerialNumber", serialNumberParam);

                dynamic sccUsernameParam = new ExpandoObject();
                // The username is decrypted before hashing because the paramList overload sends it
                // decrypted.
                sccUsernameParam.Hash = Crypto.Hash(Crypto.Decrypt(region.SccUsername));
                sccUsernameParam.Master = "Manager";
                paramDic.Add("SccUsername", sccUsernameParam);

                // Reached only when every block above added its entries without a duplicate name
                // and without a decryption or lookup failure.
                dicResult.Success = true;
                dicResult.ReturnObject = paramDic;
            }
            catch (Exception e)
            {
                // Reports the innermost exception's message rather than any wrapper around it.
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        /// <summary>
        /// Gets a list of params for the SCC
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="paramList"></param>
        public Result<Dictionary<string, string>> GetSccData(string mac, string paramList)
        {
            Result<Dictionary<string, string>> dicResult = new Result<Dictionary<string, string>>();
            try
            {
                // SccKey is included here because the LicenseKeys branch reads the loaded
                // navigation collection instead of querying.
                var scc = db.Scc.Include(e => e.SccUpdate).Include(e => e.SccKey).Include(e => e.Certificate).FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                Dictionary<string, string> paramDic = new Dictionary<string, string>();

                var region = db.Region.FirstOrDefault(e => e.Id == scc.RegionId);

                // Same ordering as the hash overload, so FirstOrDefault below picks the newest
                // Current row of a setting.
                var sccDatas = db.SccData.Include(e => e.Setting).Where(e => e.SccId == scc.Id && !e.Deleted && e.Status == (short)SccSettingStatus.Current).OrderBy(e => e.SettingId).ThenByDescending(e => e.DateCreated).ToList();
                // This one query covers both password and non-password codec settings, and the
                // IsPassword check below chooses how to decrypt. Empty values are skipped for both
                // kinds.
                var codecDatas = db.CodecData.Include(e => e.CodecSetting).Where(e => !e.Deleted && !e.CodecSetting.Deleted && e.RegionId == scc.RegionId && e.CodecSetting.CodecId == scc.CodecId && e.Value != "").ToList();
                // Loads all global settings, not only the Version 2 settings that the hash
                // overload reports.
                var settings = db.Setting.ToList();

                // Names are split on commas without trimming, so "SccName, SerialNumber" yields "
                // SerialNumber", which matches no branch and is left out of the result.
                var paramNames = paramList.Split(',').ToList();

                // Branch order sets priority: fixed names first, then region codec values, then
                // SCC data, then global settings, and a name found in several places is answered
                // from the first. A name matching nothing adds nothing. A repeated name throws on
                // Add, which fails the whole call before SaveChanges.
                foreach (var param in paramNames)
                {
                    // This is the only name compared case-insensitively; every other branch needs
                    // the exact case.
                    if (param.ToLower().Equals("sccpassword"))
                    {
                        paramDic.Add("SccPassword", Crypto.Decrypt(region.SccPassword));
                        // Copies the encrypted region password onto the SCC. Later UpdateState
                        // calls compare the device's Basic password against this stored value.
                        scc.Password = region.SccPassword;
                        // Handing out the value settles the pending SccPassword update; each
                        // branch below passes its own update type.
                        scc.RemoveUpdate(UpdateType.SccPassword);
                    }
                    else if (param.Equals("LicenseKeys"))
                    {
                        paramDic.Add("LicenseKeys", SccKeyModel.LicenseKeyStr(scc.SccKey.ToList()));
                        scc.RemoveUpdate(UpdateType.LicenseKey);
                    }
                    else if (param.Equals("CodecSystemName"))
                    {
                        paramDic.Add("CodecSystemName", scc.CodecSystemName);
                    }
                    else if (param.Equals("SerialNumber"))
                    {
                        paramDic.Add("SerialNumber", scc.SerialNumber);
                    }
                    else if (param.Equals("SccName"))
                    {
                        paramDic.Add("SccName", scc.Name);
                        scc.RemoveUpdate(UpdateType.ManagerSetting, -2);
                    }
                    else if (param.Equals("SccCertificate"))
                    {
                        // When there is no certificate, an empty string is sent, which is the same
                        // value the hash overload hashed.
                        paramDic.Add("SccCertificate", scc.Certificate != null ? scc.Certificate.ToJsonDecrypted : string.Empty);
                        scc.RemoveUpdate(UpdateType.ServerCert);
                    }
                    else if (param.Equals("SccUsername"))
                    {
                        paramDic.Add("SccUsername", Crypto.Decrypt(region.SccUsername));
                        // Copies the encrypted region username onto the SCC, as the password
                        // branch does for the password.
                        scc.Username = region.SccUsername;
                        scc.RemoveUpdate(UpdateType.SccUsername);
                    }
                    else if (codecDatas.Any(e => e.CodecSetting.Name.Equals(param)))
                    {
                        // If several codec rows share the setting name, the first one returned is
                        // used.
                        var codecData = codecDatas.FirstOrDefault(e => e.CodecSetting.Name.Equals(param));
                        scc.RemoveUpdate(UpdateType.CodecSetting, codecData.CodecSettingId);
                        string value;
                        // Password settings are encrypted as a whole. Other values may embed
                        // encrypted passwords, which DecryptPasswords handles according to
                        // ValueType.
                        if (codecData.CodecSetting.IsPassword)
                        {
                            value = Crypto.Decrypt(codecData.Value);
                        }
                        else
                        {
                            value = CodecDataModel.DecryptPasswords(codecData.CodecSetting.ValueType, codecData.Value);
                        }
                        paramDic.Add(codecData.CodecSetting.Name, value);
                    }
                    else if (sccDatas.Any(e => e.Setting.Name.Equals(param)))
                    {
                        var sccData = sccDatas.FirstOrDefault(e => e.Setting.Name.Equals(param));
                        // Once the value has been handed back, the device's copy becomes master,
                        // and the hash overload then reports this setting as SCC.
                        sccData.MasterType = (short)MasterType.SCC;
                        scc.RemoveUpdate(UpdateType.SccSetting, sccData.SettingId);
                        // SCC data is decrypted according to the setting name, whereas codec data
                        // uses ValueType.
                        paramDic.Add(sccData.Setting.Name, SccDataModel.DecryptPasswords(sccData.Setting.Name, sccData.Value));
                    }
                    else if (settings.Any(e => e.Key.Equals(param)))
                    {
                        var setting = settings.FirstOrDefault(e => e.Key.Equals(param));
                        // Global settings are settled as ManagerSetting updates keyed by the
                        // Setting id.
                        scc.RemoveUpdate(UpdateType.ManagerSetting, setting.Id);
                        paramDic.Add(setting.Key, setting.Value);
                    }
                }

                // After the loop, every SccUsername, SccPassword, CodecSetting, SccSetting and
                // ManagerSetting update is removed, even for names that were not requested. Only
                // other types, such as LicenseKey, ServerCert or Firmware, can outlive this call.
                var sccUpdates = scc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.SccUsername || e.UpdateType == (short)UpdateType.SccPassword ||
                    e.UpdateType == (short)UpdateType.CodecSetting || e.UpdateType == (short)UpdateType.SccSetting || e.UpdateType == (short)UpdateType.ManagerSetting).ToList();

                foreach (var u in sccUpdates)
                {
                    scc.SccUpdate.Remove(u);
                }
                // Updated is true only when no pending update of any type remains; for example, a
                // remaining Firmware update keeps it false.
                scc.Updated = scc.SccUpdate.Count == 0;
                // One save writes the copied credentials, the MasterType changes and the removed
                // updates together, so any exception earlier in the call leaves none of them
                // saved.
                db.SaveChanges();

                dicResult.Success = true;
                dicResult.ReturnObject = paramDic;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion

        #region Set

        /// <summary>
        /// Sets SCC Data
        /// </summary>
        /// <param name="input"></param>
        public Result<List<string>> SetSccData(JObject input)
        {
            Result<List<string>> dicResult = new Result<List<string>>();

            // Collects the names stored as new SCC data rows. Fixed fields, license keys and
            // certificate changes are applied but not listed.
            List<string> retList = new List<string>();
            try
            {
                // Reads the JSON body as string values. The SCC is named by the SccMacAddress
                // field instead of by a parameter.
                Dictionary<string, string> dict = input.ToObject<Dictionary<string, string>>();

                var keys = dict.Keys.ToList();

                Scc scc;
                // The inner catch turns a missing SccMacAddress key, or any other failure of this
                // lookup, into the same message.
                try
                {
                    scc = db.Scc.Include(e => e.SccKey).Include(e => e.Certificate).FirstOrDefault(e => e.MacAddress.Equals(dict["SccMacAddress"]));
                    if (scc == null)
                    {
                        dicResult.MessageList.Add($"SCC with MAC Address {dict["SccMacAddress"]} not found.");
                        return dicResult;
                    }
                }
                catch
                {
                    dicResult.MessageList.Add("Field 'SccMacAddress' should exist in the input");
                    return dicResult;
                }

                // Only non-deleted SCC setting definitions can receive uploaded values.
                var settings = db.SccSetting.Where(e => !e.Deleted).ToList();

                // Global setting keys are loaded only to be excluded: any key matching one is
                // skipped, so this call does not change global settings.
                var masterSettings = db.Setting.ToList();

                foreach (var key in keys)
                {
                    if (!key.Equals("SccMacAddress"))
                    {
                        // A key that names a global setting falls through without any change and
                        // is not listed in the result.
                        if (!masterSettings.Any(e => e.Key.Equals(key)))
                        {
                            if (key.Equals("LicenseKeys"))
                            {
                                // The uploaded string is treated as the complete key set: stored
                                // keys missing from it are removed, new ones are added, and keys
                                // present on both sides keep their existing rows.
                                var licenseKeys = SccKeyModel.LicenseKeysFromStr(scc.Id, dict[key]);
                                //remove keys
                                List<SccKey> remKeys = new List<SccKey>();
                                // Keys are compared by LicenseKey value only. For example, stored
                                // {A,B} and uploaded {B,C} removes A, keeps B's row and adds C.
                                foreach (var o in scc.SccKey)
                                {
                                    bool found = false;
                                    foreach (var o2 in licenseKeys)
                                    {
                                        if (o2.LicenseKey == o.LicenseKey)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (!found)
                                    {
                                        remKeys.Add(o);
                                    }
                                }

                                // Removal happens in a second pass because the collection cannot
                                // change while the loop above enumerates it.
                                foreach (var o in remKeys)
                                {
                                    scc.SccKey.Remove(o);
                                }

                                //Add what's not there
                                foreach (var o in licenseKeys)
                                {
                                    // The check runs against the updated collection, so a key
                                    // repeated in the upload is added only once.
                                    bool found = false;
                                    foreach (var o2 in scc.SccKey)
                                    {
                                        if (o2.LicenseKey == o.LicenseKey)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (!found)
                                    {
                                        scc.SccKey.Add(o);
                                    }
                                }
                            }
                            else if (settings.Any(e => e.Name.Equals(key)))
                            {
                                // The first non-deleted definition with this name supplies the
                                // SettingId.
                                var setting = settings.FirstOrDefault(e => e.Name.Equals(key));

                                //New setting to be added to SCC Data

                                SccData sccData = new SccData();
                                // Each upload appends a new Current row instead of editing the old
                                // one, which keeps a version history per SCC, setting and codec.
                                sccData.CodecId = scc.CodecId;
                                sccData.DateCreated = DateTime.UtcNow;
                                sccData.Deleted = false;
                                sccData.FirmwareVersion = scc.FirmwareVersion.Trim();
                                // The hash is taken from the plain uploaded value before
                                // EncryptPasswords runs, so the hash overload of GetSccData
                                // reports the hash of plain text.
                                sccData.Hash = Crypto.Hash(dict[key]);
                                // Uploaded values are recorded as SCC-mastered.
                                sccData.MasterType = (short)MasterType.SCC;
                                sccData.SccId = scc.Id;
                                sccData.SettingId = setting.Id;
                                sccData.Status = (short)SccSettingStatus.Current;
                                sccData.Value = SccDataModel.EncryptPasswords(setting.Name, dict[key]);
                                // VersionNumber continues from the highest existing version for
                                // this SCC, setting and codec, counting deleted and Passive rows
                                // too. With versions 1 to 3 stored, the new row gets 4; for a
                                // codec with no rows, numbering starts at 1.
                                if (db.SccData.Any(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.CodecId == scc.CodecId))
                                {
                                    sccData.VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.CodecId == scc.CodecId).Max(e => e.VersionNumber) + 1;
                                }
                                else
                                {
                                    sccData.VersionNumber = 1;
                                }

                                // Earlier Current rows for this setting are demoted to Passive.
                                // The filter has no codec condition, so Current rows from another
                                // codec are demoted as well. The new row is not yet saved, so it
                                // is not among them.
                                var sccDatas = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.Status == (short)SccSettingStatus.Current).ToList();
                                foreach (var data in sccDatas)
                                {
                                    data.Status = (short)SccSettingStatus.Passive;
                                }

                                // The row is only added to the context here. New rows, demotions
                                // and field changes are all written by the single SaveChanges
                                // after the loop.
                                db.SccData.Add(sccData);
                                retList.Add(key);
                            }
                            else if (key == "CodecSystemName")
                            {
                                // Stored as received. The hash overload reports this field and
                                // SerialNumber as SCC-mastered.
                                scc.CodecSystemName = dict[key];
                            }
                            else if (key == "SerialNumber")
                            {
                                scc.SerialNumber = dict[key];
                            }
                            else if (key == "SccCertificate")
                            {
                                // An empty value deletes the stored certificate and clears both
                                // the navigation and the foreign key, so the SCC no longer refers
                                // to the removed row.
                                if (string.IsNullOrEmpty(dict[key]))
                                {
                                    if (scc.Certificate != null)
                                    {
                                        db.Remove(scc.Certificate);
                                        scc.Certificate = null;
                                        scc.CertificateId = null;
                                    }
                                }
                                else
                                {
                                    if (scc.Certificate == null)
                                    {
                                        // A new certificate is attached through the navigation
                                        // property and saved together with the SCC.
                                        scc.Certificate = new ServerCertificate();
                                    }
                                    scc.Certificate.Update(dict[key]);
                                }
                            }
                        }
                    }
                }

                // If this save throws, the catch reports the error and the collected names are not
                // returned.
                db.SaveChanges();

                dicResult.Success = true;
                dicResult.ReturnObject = retList;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        /// <summary>
        /// Inits setting definition and value
        /// </summary>
        /// <param name="input"></param>
        /// <param name="mac"></param>
        public Result<List<string>> InitSccData(JObject input, string mac)
        {
            // Names of newly created settings whose IsEditable is false. The flag is written again
            // in a separate pass after the first SaveChanges.
            Dictionary<string, bool> newSettings = new Dictionary<string, bool>();
            Result<List<string>> dicResult = new Result<List<string>>();
            List<string> retList = new List<string>();
            try
            {
                // Each top-level key is a setting name whose object needs at least Value; unknown
                // settings also need Description, ValueList and ValueType. A missing required
                // field throws KeyNotFoundException and fails the whole call before anything is
                // saved.
                Dictionary<string, JObject> dict = input.ToObject<Dictionary<string, JObject>>();

                var keys = dict.Keys.ToList();

                var scc = db.Scc.FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                var settings = db.SccSetting.Where(e => !e.Deleted).ToList();

                // Unlike SetSccData, global setting keys are not filtered out here: every key
                // becomes an SCC setting value.
                foreach (var key in keys)
                {
                    {

                        SccSetting setting;
                        var obj = dict[key].ToObject<Dictionary<string, string>>();

                        bool isNew = false;

                        // An existing definition is reused as it is; its description and value
                        // metadata are not updated from the input.
                        if (settings.Any(e => e.Name.Equals(key)))
                        {
                            setting = settings.FirstOrDefault(e => e.Name.Equals(key));
                        }
                        else
                        {
                            isNew = true;
                            setting = new SccSetting();
                            setting.Name = key;
                            setting.Description = obj["Description"].ToString();
                            setting.ValueList = obj["ValueList"].ToString();
                            setting.ValueType = obj["ValueType"].ToString();
                            if (obj.ContainsKey("ValueSubType"))
                            {
                                setting.ValueSubType = obj["ValueSubType"].ToString();
                            }
                            else
                            {
                                setting.ValueSubType = String.Empty;
                            }
                            // New definitions start with an empty default value.
                            setting.DefaultValue = "";
                            setting.Deleted = false;
                            // A missing, null or unparsable IsEditable falls back to true. For
                            // example, "yes" makes bool.Parse throw, so the setting becomes
                            // editable.
                            try
                            {
                                setting.IsEditable = bool.Parse(obj["IsEditable"].ToString());
                            }
                            catch
                            {
                                setting.IsEditable = true;
                            }


                            // Only false values are recorded, so the later pass can only turn
                            // IsEditable off.
                            if (!setting.IsEditable && !newSettings.ContainsKey(key))
                            {
                                newSettings[key] = setting.IsEditable;
                            }
                        }

                        // Same versioned-row pattern as SetSccData: each call appends a new
                        // Current row marked as SCC-mastered.
                        SccData sdata = new SccData();
                        sdata.CodecId = scc.CodecId;
                        sdata.DateCreated = DateTime.UtcNow;
                        sdata.Deleted = false;
                        sdata.FirmwareVersion = scc.FirmwareVersion.Trim();
                        // The hash uses the plain value, while the stored Value is passed through
                        // EncryptPasswords according to the setting name.
                        sdata.Hash = Crypto.Hash(obj["Value"]);
                        sdata.MasterType = (short)MasterType.SCC;
                        sdata.SccId = scc.Id;
                        sdata.Status = (short)SccSettingStatus.Current;
                        sdata.Value = SccDataModel.EncryptPasswords(key, obj["Value"]);

                        // Numbering follows the highest existing VersionNumber for this SCC,
                        // setting and codec, or starts at 1 when there is none.
                        if (db.SccData.Any(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.CodecId == scc.CodecId))
                        {
                            sdata.VersionNumber = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.CodecId == scc.CodecId).Max(e => e.VersionNumber) + 1;
                        }
                        else
                        {
                            sdata.VersionNumber = 1;
                        }

                        // Demotes earlier Current rows of this setting regardless of codec, as
                        // SetSccData does.
                        var sccDatas = db.SccData.Where(e => e.SccId == scc.Id && e.SettingId == setting.Id && e.Status == (short)SccSettingStatus.Current).ToList();
                        foreach (var data in sccDatas)
                        {
                            data.Status = (short)SccSettingStatus.Passive;
                        }

                        // The row is linked through the setting's SccData collection rather than
                        // by setting SettingId, so it is saved together with a new definition.
                        setting.SccData.Add(sdata);
                        if (isNew)
                        {
                            // Only new definitions are added; existing ones are already tracked
                            // from the query above.
                            db.SccSetting.Add(setting);
                        }
                        // Every processed key is returned, whether its definition was new or
                        // existing.
                        retList.Add(key);
                    }
                }

                // The first save writes definitions and values. If it throws, the outer catch
                // reports the error and nothing from this call is saved.
                db.SaveChanges();
                // The IsEditable pass has its own try with an empty catch, so the call still
                // reports success even if this second save fails.
                try
                {
                    foreach (var key in newSettings.Keys)
                    {
                        // Looks the setting up again by name. If several definitions share the
                        // name, including deleted ones, the first one found is the one changed.
                        var setting = db.SccSetting.FirstOrDefault(e => e.Name.Equals(key));
                        setting.IsEditable = newSettings[key];
                    }

                    db.SaveChanges();
                }
                catch
                {

                }

                dicResult.Success = true;
                dicResult.ReturnObject = retList;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion

        #region Delete

        /// <summary>
        /// Deletes SCC Data
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="input"></param>
        public Result<List<string>> DeleteSccData(JArray input, string mac)
        {
            Result<List<string>> dicResult = new Result<List<string>>();
            List<string> retList = new List<string>();
            try
            {
                // The input is a JSON array of setting names.
                List<string> keys = input.ToObject<List<string>>();

                var scc = db.Scc.FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                var settings = db.SccSetting.Where(e => !e.Deleted).ToList();

                foreach (var key in keys)
                {
                    {
                        SccSetting setting = settings.FirstOrDefault(e => e.Name.Equals(key) && !e.Deleted);

                        // Unknown names are skipped without an error and are not returned.
                        if (setting != null)
                        {
                            // Soft delete: only Current rows for the SCC's present codec are
                            // flagged Deleted. Passive history and rows from other codecs are left
                            // unchanged.
                            var sccDatas = db.SccData.Where(e => e.SccId == scc.Id && e.CodecId == scc.CodecId && !e.Deleted && e.SettingId == setting.Id && e.Status == (short)SccSettingStatus.Current).ToList();
                            foreach (var sccData in sccDatas)
                            {
                                sccData.Deleted = true;
                            }
                            // A name is returned whenever its definition exists, even if it had no
                            // Current rows to flag.
                            retList.Add(key);
                        }
                    }
                }

                db.SaveChanges();

                dicResult.Success = true;
                dicResult.ReturnObject = retList;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion

        /// <summary>
        /// Sets SCC alerts
        /// </summary>
        /// <param name="input"></param>
        /// <param name="mac"></param>
        public Result<List<SccAlertModel>> SetSccAlerts(JArray input, string mac)
        {
            Result<List<SccAlertModel>> dicResult = new Result<List<SccAlertModel>>();

            List<SccAlertModel> retList = new List<SccAlertModel>();
            try
            {
                var scc = db.Scc.Include(e => e.SccAlert).FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                // The array is the complete set of active alerts, and the stored set is brought
                // into line with it.
                List<string> alerts = input.ToObject<List<string>>();
                //remove alerts
                List<SccAlert> remAlerts = new List<SccAlert>();
                // For example, stored {A,B} and input {B,C} removes A, keeps B, adds C, and
                // returns B and C.
                foreach (var a in scc.SccAlert)
                {
                    if (!alerts.Contains(a.Alert))
                    {
                        remAlerts.Add(a);
                    }
                }

                // Removal happens in a separate pass so the collection is not modified while it is
                // being enumerated.
                foreach (var o in remAlerts)
                {
                    scc.SccAlert.Remove(o);
                }

                //Add what's not there
                foreach (var a in alerts)
                {
                    // Checks the live collection, so an alert repeated in the input is added only
                    // once.
                    if (scc.SccAlert.FirstOrDefault(e => e.Alert == a) == null)
                    {
                        scc.SccAlert.Add(new SccAlert() { SccId = scc.Id, Alert = a });
                    }
                }

                // The returned models are built from the reconciled collection before SaveChanges
                // runs.
                foreach (var o in scc.SccAlert)
                {
                    retList.Add(new SccAlertModel(o));
                }

                db.SaveChanges();


                dicResult.Success = true;
                dicResult.ReturnObject = retList;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #region Firmware

        /// <summary>
        /// Reports the firmware version assigned to the SCC as Major, Minor, Patch and Build
        /// numbers, or Assigned false when no version can be parsed.
        /// </summary>
        public Result<Dictionary<string, object>> GetLatestFirmwareVersion(string mac)
        {
            Result<Dictionary<string, object>> dicResult = new Result<Dictionary<string, object>>();
            Dictionary<string, dynamic> paramDic = new Dictionary<string, dynamic>();
            try
            {
                var scc = db.Scc.FirstOrDefault(e => e.MacAddress.Equals(mac));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {mac} not found.");
                    return dicResult;
                }

                try
                {
                    var values = SccUtils.ExtractFirmwareVersion(scc.AssignedFirmwareVersion).ReturnObject.Split('.').ToList();

                    Dictionary<string, int> assignedFirmware = new Dictionary<string, int>();
                    assignedFirmware.Add("Major", int.Parse(values[0]));
                    assignedFirmware.Add("Minor", int.Parse(values[1]));
                    assignedFirmware.Add("Patch", int.Parse(values[2]));
                    assignedFirmware.Add("Build", int.Parse(values[3]));
                    // The version dictionary is added only after all four parses succeed, so a
                    // failure leaves no partial AssignedFirmware entry.
                    paramDic.Add("AssignedFirmware", assignedFirmware);

                    paramDic.Add("Assigned", true);
                }
                catch
                {
                    // Any failure while extracting or parsing is reported as not assigned rather
                    // than as an error.
                    paramDic.Add("Assigned", false);
                }

                // Success is true whenever the SCC exists, whether or not a version is assigned.
                dicResult.Success = true;
                dicResult.ReturnObject = paramDic;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        /// <summary>
        /// Returns the stored firmware file that exactly matches major, minor, patch and build,
        /// comparing build as a string and ignoring deleted firmware.
        /// </summary>
        public Result<byte[]> DownloadFirmwareVersion(int major, int minor, int patch,
            string build, out string filename)
        {
            Result<byte[]> dicResult = new Result<byte[]>();
            // An out parameter must be set on every path, so this fallback name is what the caller
            // receives when the firmware is missing or loading fails.
            filename = "firmware.tar";
            try
            {
                var firmware = db.Firmware.FirstOrDefault(e => e.Major == major && e.Minor == minor && e.Patch == patch && e.Build.Equals(build) && !e.Deleted);

                if (firmware == null)
                {
                    dicResult.MessageList.Add($"Firmware not found.");
                    return dicResult;
                }

                // GetFirmwareContent is given the context so it can load the content.
                var firmwareContent = firmware.GetFirmwareContent(db);

                dicResult.ReturnObject = firmwareContent.Content;
                dicResult.Success = true;
                // The real file name is set only after the content is obtained, so a failure keeps
                // the fallback name.
                filename = firmware.FileName;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion

        #region State

        /// <summary>
        /// Handles a device's state report. It validates the body, checks the Basic credentials,
        /// updates state, IP, firmware and codec, and may record a StateChange. ReturnObject
        /// carries the HTTP status code the caller is to send.
        /// </summary>
        public Result<int> UpdateState(JObject input, Microsoft.Extensions.Primitives.StringValues header, out StateChange stateChange)
        {
            Result<int> dicResult = new Result<int>();
            // stateChange stays null unless a StateChange row is created; an UploadDone report, or
            // a report rejected before that point, creates none.
            stateChange = null;
            try
            {
                Scc scc = new Scc();

                // Values are read as dynamic so that Firmware stays a JObject while the other
                // fields remain JSON strings.
                Dictionary<string, dynamic> paramDic = input.ToObject<Dictionary<string, dynamic>>();

                // The required fields are checked in this order, and the first one missing returns
                // 500 with its own message.
                if (!paramDic.ContainsKey("SccMacAddress"))
                {
                    dicResult.MessageList.Add("SccMacAddress parameter not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }
                if (!paramDic.ContainsKey("IpAddress"))
                {
                    dicResult.MessageList.Add("IpAddress parameter not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }
                if (!paramDic.ContainsKey("State"))
                {
                    dicResult.MessageList.Add("State parameter not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }
                if (!paramDic.ContainsKey("CodecType"))
                {
                    dicResult.MessageList.Add("CodecType parameter not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }
                if (!paramDic.ContainsKey("Firmware"))
                {
                    dicResult.MessageList.Add("Firmware parameter not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }

                // Firmware must be a JSON object; any other type fails the cast, and the outer
                // catch reports 500.
                var firmwareObj = ((JObject)paramDic["Firmware"]).ToObject<Dictionary<string, string>>();



                if (!firmwareObj.ContainsKey("Major") || !firmwareObj.ContainsKey("Minor") || !firmwareObj.ContainsKey("Patch") || !firmwareObj.ContainsKey("Build"))
                {
                    dicResult.MessageList.Add("Firmware parameter malformed. Should have Major, Minor, Patch and Build parameters");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }

                string sccMacAddress = (string)paramDic["SccMacAddress"];
                string ipAddress = (string)paramDic["IpAddress"];
                string state = (string)paramDic["State"];
                string codecType = (string)paramDic["CodecType"];

                var major = firmwareObj["Major"];
                var minor = firmwareObj["Minor"];
                var patch = firmwareObj["Patch"];
                var build = firmwareObj["Build"];
                var firmware = $"SCC-{major}.{minor}.{patch}.{build}";


                // The codec is matched by Type before authentication, so an unknown codec returns
                // 500 even when the credentials are wrong.
                var codec = db.Codec.FirstOrDefault(e => e.Type.Equals(codecType));
                if (codec == null)
                {
                    dicResult.MessageList.Add("Codec not found.");
                    dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
                    return dicResult;
                }

                string headerString = header.ToString();

                // The scheme prefix is case-sensitive: a header starting "basic " is rejected with
                // 401.
                if (string.IsNullOrEmpty(headerString) || !headerString.StartsWith("Basic "))
                {
                    dicResult.MessageList.Add("Authentication header not found or malformed.");
                    dicResult.ReturnObject = (int)HttpStatusCode.Unauthorized;
                    return dicResult;
                }

                //Decode header
                headerString = headerString.Substring("Basic ".Length);
                // Invalid Base64 throws FormatException, which the outer catch reports as 500.
                headerString = Encoding.ASCII.GetString(Convert.FromBase64String(headerString));

                // Splits at the last colon, so colons inside the MAC stay in the user part:
                // "m1:m2:secret" gives user "m1:m2" and password "secret". With no colon at all,
                // index is -1 and Substring throws, giving 500.
                int index = headerString.LastIndexOf(':');
                string mac = headerString.Substring(0, index);
                string pwd = headerString.Substring(index + 1);

                // Passwords are stored encrypted, so the header password is encrypted and compared
                // with the stored cipher text. The match depends on Crypto.Encrypt giving the same
                // output for the same input.
                string encryptedPwd = Crypto.Encrypt(headerString.Substring(index + 1));

                // The header user must equal the body's SccMacAddress exactly, or the call returns
                // 401 before any database lookup by credentials.
                if (!mac.Equals(sccMacAddress))
                {
                    dicResult.MessageList.Add("Authentication header mac address is different than the SccMacAddress.");
                    dicResult.ReturnObject = (int)HttpStatusCode.Unauthorized;
                    return dicResult;
                }

                // A registered, non-deleted SCC whose credentials match has its report applied,
                // and the call ends with 200.
                if (db.Scc.Any(e => e.MacAddress.Equals(mac) && e.Password.Equals(encryptedPwd) && e.IsRegistered && !e.Deleted))
                {
                    scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.MacAddress.Equals(mac) && e.Password.Equals(encryptedPwd) && e.IsRegistered && !e.Deleted);

                    // Compared before CodecId is overwritten below, so the codec-change handling
                    // can run.
                    bool codecChange = (scc.CodecId != codec.Id);

                    // UploadDone only refreshes IP, firmware and codec; State, LastStateChangeTime
                    // and the StateChange history are left untouched.
                    if (Enums.ParseState(state).Equals(SccState.UploadDone))
                    {
                        scc.IpAddress = ipAddress;
                        scc.FirmwareVersion = firmware;
                        scc.CodecId = codec.Id;

                        // When the reported version equals the assigned one, the assignment is
                        // cleared, which later lets the pending Firmware update be removed.
                        string assignedFV = SccUtils.ExtractFirmwareVersion(scc.AssignedFirmwareVersion.Trim()).ReturnObject;
                        string fv = SccUtils.ExtractFirmwareVersion(scc.FirmwareVersion.Trim()).ReturnObject;
                        if (assignedFV.Equals(fv))
                        {
                            scc.AssignedFirmwareVersion = "";
                        }
                    }
                    else
                    {
                        // Any other state is logged as a StateChange from the current state and
                        // handed to the caller through stateChange.
                        StateChange sc = new StateChange();
                        sc.SccId = scc.Id;
                        sc.FirmwareVersion = firmware;
                        sc.FromState = scc.State;
                        sc.ToState = (short)ParseState(state);
                        sc.StateChangeTime = DateTime.UtcNow;
                        sc.IpAddress = ipAddress;
                        sc.MacAddress = sccMacAddress;
                        db.StateChange.Add(sc);
                        stateChange = sc;

                        scc.State = sc.ToState;
                        scc.IpAddress = sc.IpAddress;
                        scc.FirmwareVersion = sc.FirmwareVersion;
                        scc.LastStateChangeTime = DateTime.UtcNow;
                        scc.CodecId = codec.Id;

                        string assignedFV = SccUtils.ExtractFirmwareVersion(scc.AssignedFirmwareVersion.Trim()).ReturnObject;
                        string fv = SccUtils.ExtractFirmwareVersion(scc.FirmwareVersion.Trim()).ReturnObject;
                        if (assignedFV.Equals(fv))
                        {
                            scc.AssignedFirmwareVersion = "";
                        }

                    }

                    // After a codec change, pending SccSetting updates are deleted, Current SCC
                    // data becomes Passive, and CodecSetting updates are rebuilt for the new
                    // codec.
                    if (codecChange)
                    {
                        //delete stale SCC data updates
                        var staleUpdates = db.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.SccSetting && !e.Deleted && e.SccId == scc.Id).ToList();
                        db.SccUpdate.RemoveRange(staleUpdates);

                        //Set scc data obsolete
                        var sccDatas = db.SccData.Where(e => e.SccId == scc.Id && e.Status == (short)SccSettingStatus.Current).ToList();
                        foreach (var data in sccDatas)
                        {
                            data.Status = (short)SccSettingStatus.Passive;
                        }

                        // Existing CodecSetting updates belonging to the old codec are dropped
                        // before the new ones are queued.
                        var sccUpdates = scc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.CodecSetting).ToList();
                        foreach (var sccUpdate in sccUpdates)
                        {
                            scc.SccUpdate.Remove(sccUpdate);
                        }

                        // scc.CodecId already holds the new codec here, because both branches
                        // above assigned it.
                        var codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId).ToList();
                        foreach (var codecSetting in codecSettings)
                        {
                            // An update is queued only for settings that have a non-deleted value
                            // in the SCC's region; settings without a region value are not pushed.
                            if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                            {
                                scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, codecSetting.Id));
                            }
                        }
                        // Updated reflects whether any update is still pending after the rebuild.
                        scc.Updated = scc.SccUpdate.Count == 0;
                    }

                    // With no assigned firmware there is nothing to install, so any pending
                    // Firmware update is removed.
                    if (string.IsNullOrEmpty(scc.AssignedFirmwareVersion))
                    {
                        scc.RemoveUpdate(UpdateType.Firmware);
                    }


                }
                else
                {
                    // The credentials did not match a registered SCC, so the device is looked up
                    // by MAC alone to tell a new device from a known one.
                    scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.MacAddress.Equals(sccMacAddress));
                    if (scc == null)
                    {
                        // A device not seen before must present the default password to be
                        // created; otherwise the call returns 401.
                        if (!pwd.Equals(DefaultPassword))
                        {
                            dicResult.MessageList.Add("Incorrect default SCC Password.");
                            dicResult.ReturnObject = (int)HttpStatusCode.Unauthorized;
                            return dicResult;
                        }
                        else
                        {
                            // New SCCs start unregistered, with a generated Id, the default
                            // credentials and no assigned firmware. The name uses the MAC from the
                            // tenth character on, so a MAC shorter than nine characters makes
                            // Substring throw.
                            scc = new Scc()
                            {
                                Id = Guid.NewGuid(),
                                RegionId = Guid.Empty,
                                Updated = false,
                                LastStateChangeTime = DateTime.UtcNow,
                                FirmwareVersion = firmware,
                                Username = DefaultUsername,
                                Password = Crypto.Encrypt(DefaultPassword),
                                State = (short)ParseState(state),
                                MacAddress = sccMacAddress,
                                IpAddress = ipAddress,
                                CodecId = codec.Id,
                                IsRegistered = false,
                                Version = 2,
                                AssignedFirmwareVersion = "",
                                Name = $"SCC {sccMacAddress.Substring(9)}",
                                CodecSystemName = "",
                                SerialNumber = ""
                            };
                            // Username and password updates are queued, so the paramList overload
                            // of GetSccData has them pending for this device.
                            scc.SccUpdate = new List<SccUpdate>();
                            scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.SccUsername));
                            scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.SccPassword));

                            // Codec updates are queued for settings that have values in the SCC's
                            // region, the same rule used after a codec change.
                            var codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId).ToList();
                            foreach (var codecSetting in codecSettings)
                            {
                                if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                                {
                                    scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.CodecSetting, codecSetting.Id));
                                }
                            }

                            db.Scc.Add(scc);
                            // The SCC is saved before the StateChange is added, so its row exists
                            // first; the StateChange itself is written by the final SaveChanges.
                            db.SaveChanges();

                            StateChange sc = new StateChange();
                            sc.SccId = scc.Id;
                            sc.FirmwareVersion = firmware;
                            // FromState is None because a new SCC has no earlier state.
                            sc.FromState = (int)SccState.None;
                            sc.ToState = (short)ParseState(state);
                            sc.StateChangeTime = DateTime.UtcNow;
                            sc.IpAddress = ipAddress;
                            sc.MacAddress = sccMacAddress;
                            db.StateChange.Add(sc);
                            stateChange = sc;
                        }
                    }
                    else
                    {
                        // This is a known SCC that failed the first check, either through its
                        // password, its registration or its deleted flag.
                        bool codecChange = (scc.CodecId != codec.Id);

                        // A wrong password returns 401 before anything is changed.
                        if (!scc.Password.Equals(encryptedPwd))
                        {
                            dicResult.MessageList.Add("Incorrect SCC Password.");
                            dicResult.ReturnObject = (int)HttpStatusCode.Unauthorized;
                            return dicResult;
                        }

                        // A deleted SCC that reports again is revived as unregistered, with its
                        // updates reset to credentials plus codec settings that have region
                        // values.
                        if (scc.Deleted)
                        {
                            scc.RegionId = Guid.Empty;
                            scc.Deleted = false;
                            scc.IsRegistered = false;
                            scc.Updated = false;
                            scc.AssignedFirmwareVersion = "";
                            scc.SccUpdate.Clear();
                            scc.SccUpdate = new List<SccUpdate>();
                            scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.SccUsername));
                            scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.SccPassword));

                            var codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId).ToList();
                            foreach (var codecSetting in codecSettings)
                            {
                                if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                                {
                                    scc.SccUpdate.Add(new SccUpdate(Enums.UpdateType.CodecSetting, codecSetting.Id));
                                }
                            }
                        }

                        // Same UploadDone handling as in the registered branch: no StateChange is
                        // recorded.
                        if (Enums.ParseState(state).Equals(SccState.UploadDone))
                        {
                            scc.IpAddress = ipAddress;
                            scc.FirmwareVersion = firmware;
                            scc.CodecId = codec.Id;

                            string assignedFV = SccUtils.ExtractFirmwareVersion(scc.AssignedFirmwareVersion.Trim()).ReturnObject;
                            string fv = SccUtils.ExtractFirmwareVersion(scc.FirmwareVersion.Trim()).ReturnObject;
                            if (assignedFV.Equals(fv))
                            {
                                scc.AssignedFirmwareVersion = "";
                            }
                        }
                        else
                        {
                            // fromState is captured before State is overwritten, so the
                            // StateChange records the transition.
                            short fromState = scc.State;
                            scc.State = (short)ParseState(state);
                            scc.IpAddress = ipAddress;
                            scc.FirmwareVersion = firmware;
                            scc.LastStateChangeTime = DateTime.UtcNow;
                            scc.CodecId = codec.Id;

                            string assignedFV = SccUtils.ExtractFirmwareVersion(scc.AssignedFirmwareVersion.Trim()).ReturnObject;
                            string fv = SccUtils.ExtractFirmwareVersion(scc.FirmwareVersion.Trim()).ReturnObject;
                            if (assignedFV.Equals(fv))
                            {
                                scc.AssignedFirmwareVersion = "";
                            }

                            StateChange sc = new StateChange();
                            sc.SccId = scc.Id;
                            sc.FirmwareVersion = firmware;
                            sc.FromState = fromState;
                            sc.ToState = (short)ParseState(state);
                            sc.StateChangeTime = DateTime.UtcNow;
                            sc.IpAddress = ipAddress;
                            sc.MacAddress = sccMacAddress;
                            db.StateChange.Add(sc);
                            stateChange = sc;
                        }

                        // Same codec-change handling as for registered SCCs.
                        if (codecChange)
                        {
                            //delete stale SCC data updates
                            var staleUpdates = db.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.SccSetting && !e.Deleted && e.SccId == scc.Id).ToList();
                            db.SccUpdate.RemoveRange(staleUpdates);

                            //Set scc data obsolete
                            var sccDatas = db.SccData.Where(e => e.SccId == scc.Id && e.Status == (short)SccSettingStatus.Current).ToList();
                            foreach (var data in sccDatas)
                            {
                                data.Status = (short)SccSettingStatus.Passive;
                            }

                            var sccUpdates = scc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.CodecSetting).ToList();
                            foreach (var sccUpdate in sccUpdates)
                            {
                                scc.SccUpdate.Remove(sccUpdate);
                            }

                            var codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId).ToList();
                            foreach (var codecSetting in codecSettings)
                            {
                                if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                                {
                                    scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, codecSetting.Id));
                                }
                            }

                            scc.Updated = scc.SccUpdate.Count == 0;
                        }

                        if (string.IsNullOrEmpty(scc.AssignedFirmwareVersion))
                        {
                            scc.RemoveUpdate(UpdateType.Firmware);
                        }
                        // Changes are saved even though the call returns 401, so the reported
                        // state of an SCC that is not yet registered is still recorded.
                        db.SaveChanges();
                        // Reached with a correct password when the SCC is unregistered, including
                        // a deleted SCC that was just revived above.
                        dicResult.MessageList.Add("SCC is not approved yet.");
                        dicResult.ReturnObject = (int)HttpStatusCode.Unauthorized;
                        return dicResult;
                    }
                }

                // Reached by the registered branch and by a newly created SCC, and both return
                // 200, whereas a known unregistered SCC returned 401 above.
                db.SaveChanges();
                dicResult.ReturnObject = (int)HttpStatusCode.OK;
                dicResult.Success = true;
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
                // Unexpected failures map to 500.
                dicResult.ReturnObject = (int)HttpStatusCode.InternalServerError;
            }
            return dicResult;
        }

        #endregion

        #region Log

        /// <summary>
        /// Stores a log upload from an SCC as a new LogFile row and returns no object on success.
        /// </summary>
        public Result<LogFile> SetLogFile(JObject input)
        {
            Result<LogFile> dicResult = new Result<LogFile>();

            try
            {
                Dictionary<string, string> dict = input.ToObject<Dictionary<string, string>>();

                // A missing field throws KeyNotFoundException, and every missing field is reported
                // with the same fixed message.
                try
                {
                    var scc = db.Scc.FirstOrDefault(e => e.MacAddress.Equals(dict["SccMacAddress"]));
                    if (scc == null)
                    {
                        dicResult.MessageList.Add($"SCC with MAC Address {dict["SccMacAddress"]} not found.");
                        return dicResult;
                    }
                    string data = dict["LogData"];
                    string sccMode = dict["SccMode"];
                    string success = dict["Success"];
                    string sccMacAddress = dict["SccMacAddress"];

                    LogFile log = new LogFile();
                    log.Content = data;
                    log.SccMode = sccMode;
                    // Success must parse as a boolean ("true" or "false", in any case); other text
                    // throws FormatException, which the outer catch reports.
                    log.Success = bool.Parse(success);
                    log.DateCreated = DateTime.UtcNow;
                    log.Deleted = false;
                    log.SccId = scc.Id;
                    db.LogFile.Add(log);


                    db.SaveChanges();

                    // The saved log is not returned; ReturnObject stays null.
                    dicResult.ReturnObject = null;
                    dicResult.Success = true;
                }
                catch (KeyNotFoundException)
                {
                    dicResult.MessageList.Add("Field 'mac' should exist in the input");
                    return dicResult;
                }
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion

        #region Audit

        /// <summary>
        /// Checks that the SCC exists and passes the device's Message back through the out
        /// parameter; nothing is written to the database here.
        /// </summary>
        public Result<string> Audit(JObject input, out string message)
        {
            message = null;
            Result<string> dicResult = new Result<string>();

            // This conversion runs outside the try, so input that cannot become a string
            // dictionary throws to the caller instead of producing a failed result.
            Dictionary<string, string> dict = input.ToObject<Dictionary<string, string>>();

            try
            {
                // A missing SccMacAddress key throws KeyNotFoundException, which the catch below
                // reports.
                var scc = db.Scc.FirstOrDefault(e => e.MacAddress.Equals(dict["SccMacAddress"]));
                if (scc == null)
                {
                    dicResult.MessageList.Add($"SCC with MAC Address {dict["SccMacAddress"]} not found.");
                    return dicResult;
                }
                else
                {
                    // A missing Message key throws before this assignment, so message stays null
                    // on that failure.
                    message = dict["Message"];
                    dicResult.ReturnObject = null;
                    dicResult.Success = true;
                }
            }
            catch (Exception e)
            {
                dicResult.MessageList.Add(e.GetBaseException().Message);
            }
            return dicResult;
        }

        #endregion
    }
}
