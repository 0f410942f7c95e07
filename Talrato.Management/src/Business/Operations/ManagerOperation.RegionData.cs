/*
 * Reads and writes per-region codec setting values and manages SCC5Net device records through the
 * shared db context, reporting each outcome in a Result whose Success flag stays false and whose
 * MessageList gets the base exception message when anything throws. GetRegionData pairs every
 * region with every visible codec setting, and GetRegionDatum loads one stored value.
 * SetRegionData checks password strength where strong security mode is involved, creates or
 * updates the stored value, records the kind of change and queues region codec updates before
 * saving. The SCC5Net methods list and fetch devices; adding one enforces a unique MAC among live
 * devices and a device limit, reviving a soft-deleted row with the same MAC instead of inserting a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Data.CustomModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static Talrato.Fms.Data.Utils.Enums;
using Talrato.Fms.Common;
using System.Threading.Tasks;

namespace Talrato.Management.Business.Operations
{
    /// <summary>
    /// Operations used to manage the FMS region data and SCC5Net's.
    /// </summary>
    public partial class ManagerOperation
    {
        #region Region Data

        /// <summary>
        /// Gets a list of the SCC region data.
        /// </summary>
        /// <returns>List of region data.</returns>
        internal Result<List<CodecDataModel>> GetRegionData()
        {
            var returnVal = new Result<List<CodecDataModel>>();
            // Assigned to ReturnObject after the try block, so a failed call still returns an
            // empty or partly filled list with Success false.
            var returnList = new List<CodecDataModel>();
            try
            {
                // Ordering by Type groups each region's output by codec type; settings are
                // filtered in the inner loop rather than in this query.
                var codecs = db.Codec.Include(e => e.CodecSetting).Where(e => !e.Deleted).OrderBy(e => e.Type).ToList();
                var regions = db.Region.Include(e => e.CodecData).ToList();
                // Loaded once and handed to every model instead of being queried per row.
                var users = db.AdminUser.ToList();

                // One model per region and visible setting, stored or not; e.g. 2 regions and 3
                // codecs with 4 visible settings in total yield 8 models, and a database query
                // runs for each of them.
                foreach (var region in regions)
                {
                    foreach (var codec in codecs)
                    {
                        foreach (var setting in codec.CodecSetting)
                        {
                            // Password and deleted settings are left out of the listing.
                            if (!setting.IsPassword && !setting.Deleted)
                            {
                                // Not filtered on Deleted, so a soft-deleted value still reaches
                                // the model, and a missing one passes null.
                                var codecData = db.CodecData.FirstOrDefault(e => e.CodecSettingId == setting.Id && e.RegionId == region.Id);
                                returnList.Add(new CodecDataModel(region, codec, setting, users, codecData));
                            }
                        }
                    }
                }
                // Set only once every pair has been built without an exception.
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get region data.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            returnVal.ReturnObject = returnList;
            return returnVal;
        }

        /// <summary>
        /// Gets SCC region data by id.
        /// </summary>
        /// <param name="codecDataId">Codec data id.</param>
        /// <returns>Region data.</returns>
        internal Result<CodecDataModel> GetRegionDatum(int codecDataId)
        {
            var returnVal = new Result<CodecDataModel>();
            try
            {
                // First throws when the row is missing, deleted, or its setting is deleted or a
                // password; the catch turns that into a failure with a null ReturnObject.
                var cd = db.CodecData.Include(e => e.Region).Include(e => e.CodecSetting).ThenInclude(e => e.Codec).First(e => e.Id == codecDataId && !e.Deleted && !e.CodecSetting.Deleted && !e.CodecSetting.IsPassword);
                // Passes null for the user list, unlike GetRegionData.
                returnVal.ReturnObject = new CodecDataModel(cd.Region, cd.CodecSetting.Codec, cd.CodecSetting, null, cd);
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get region data.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        /// <summary>
        /// Sets SCC region data by id
        /// </summary>
        /// <param name="codecData">Codec data.</param>
        /// <param name="userId">User id.</param>
        /// <param name="previousValue">Previous value for auditing.</param>
        /// <returns>Region data.</returns>
        internal Result<CodecDataModel> SetRegionData(CodecDataModel codecData, int userId, out string previousValue)
        {
            // The out parameter must be set before any early return; it stays null on rejection or
            // when a new row is created.
            previousValue = null;
            var returnVal = new Result<CodecDataModel>();
            try
            {
                // if enabling StrongSecurityMode, check to make sure users have strong passwords
                if (codecData.CodecSettingName == "StrongSecurityMode" && codecData.Value.ToUpper() == "TRUE")
                {
                    // Enabling strong mode is refused if any stored user password in this region
                    // and codec is weak; the names are joined with HTML breaks.
                    var weakUsers = CheckPasswords(codecData.RegionId, codecData.CodecId);
                    if (weakUsers.Count > 0) // one or more passwords are weak
                    {
                        var message = "The following users' passwords are too weak and must be corrected before engaging strong security mode.<br>";
                        message += string.Join("<br>", weakUsers);
                        returnVal.MessageList.Add(message);
                        // Returns before anything is changed, with Success false.
                        return returnVal;
                    }
                }
                // if changing users, check to make sure passwords of new users are strong if StrongSecurityMode is enabled
                else if (codecData.CodecSettingValueType == "Users" && IsStrongSecurity(codecData.RegionId, codecData.CodecId))
                {
                    // Here weak passwords only add a warning: the save continues, so the call can
                    // succeed while MessageList still holds this message.
                    var weakUsers = CheckPasswords(codecData.Value, new PasswordStore(), false);
                    if (weakUsers.Count > 0)
                    {
                        var message = "The following users' passwords are too weak!<br>";
                        message += string.Join("<br>", weakUsers);
                        returnVal.MessageList.Add(message);
                    }
                }

                // make sure the codec data exists
                var codecDatum = db.CodecData.FirstOrDefault(e => e.Id == codecData.Id);
                // No row with this Id exists, so a new one is tied to the setting and region and
                // gets its Value below.
                if (codecDatum == null)
                {
                    previousValue = null;
                    codecDatum = new CodecData
                    {
                        CodecSettingId = codecData.CodecSettingId,
                        Deleted = false,
                        RegionId = codecData.RegionId
                    };
                    db.CodecData.Add(codecDatum);
                }
                else
                {
                    // Holds the value as stored, which is encrypted for password settings.
                    previousValue = codecDatum.Value;
                }

                // An empty value records a Delete action and flags the current SCC data for this
                // setting, codec and region for removal; the row itself is not marked Deleted.
                if (string.IsNullOrEmpty(codecData.Value))
                {
                    codecDatum.ActionType = (short)ActionType.Delete;
                    var sccData = db.SccData.Where(e => !e.Deleted && !e.Setting.Deleted && e.Status == (short)SccSettingStatus.Current && e.Setting.Name == codecData.CodecSettingName && e.Scc.CodecId == codecData.CodecId && e.Scc.RegionId == codecData.RegionId).ToList();
                    foreach (var items in sccData)
                    {
                        items.MasterType = (short)MasterType.Remove;
                    }
                }
                else if (codecDatum.Deleted || string.IsNullOrEmpty(codecDatum.Value))
                {
                    codecDatum.Deleted = false;
                    codecDatum.ActionType = (short)ActionType.Add;
                }
                else
                {
                    // A live row that already had a value is an edit.
                    codecDatum.ActionType = (short)ActionType.Edit;
                }
                codecDatum.UpdatedBy = userId;
                codecDatum.UpdateTime = DateTime.UtcNow;
                // Password settings are encrypted as a whole; otherwise passwords inside the value
                // are encrypted and keys sorted on the model before its Value is copied, so that
                // order must be kept.
                if (codecData.IsPassword)
                {
                    codecDatum.Value = Crypto.Encrypt(codecData.Value);
                }
                else
                {
                    codecData.EncryptPasswords();
                    codecData.SortKeys();
                    codecDatum.Value = codecData.Value;
                }
                // Called with the same context before SaveChanges, so it runs after the value
                // change has been staged.
                Scc.AddRegionCodecUpdates(db, codecData.RegionId, codecData.CodecId, UpdateType.CodecSetting, codecData.CodecSettingId, false);
                db.SaveChanges();
                // Builds the reply from the saved row plus the caller's model, with a fresh user
                // list.
                returnVal.ReturnObject = new CodecDataModel(codecDatum, codecData, db.AdminUser.ToList());
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to set region data.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        #endregion
        #region SCC5Net's
        /// <summary>
        /// Gets a list of the SCC5Net's.
        /// </summary>
        /// <returns>List of SCC5Net's.</returns>
        internal Result<List<Scc5NetModel>> GetScc5Nets()
        {
            var returnVal = new Result<List<Scc5NetModel>>();
            var returnList = new List<Scc5NetModel>();
            try
            {
                // Only live devices, ordered by name, with region and pending device updates
                // loaded.
                var scc5Nets = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => !e.Deleted).OrderBy(e => e.Name).ToList();
                foreach (var scc5Net in scc5Nets)
                {
                    returnList.Add(new Scc5NetModel(scc5Net));
                    // Registered devices get background refreshes that are not awaited, so the
                    // returned models carry the values read before any refresh finishes.
                    if (scc5Net.IsRegistered)
                    {
                        // Each task builds its own operation object and is given only the device
                        // id.
                        Task.Run(() => { new Scc5NetOperation(_logger).UpdateFirmwareVersion(scc5Net.Id); });
                        // A serial number is requested only when none is stored and the firmware
                        // already read is at least 4.7.0; e.g. "4.6.9" is skipped and "4.7.0"
                        // qualifies.
                        if (string.IsNullOrEmpty(scc5Net.SerialNumber) && !string.IsNullOrEmpty(scc5Net.FirmwareVersion) && SccUtils.VersionAtLeast(scc5Net.FirmwareVersion, 4, 7, 0))
                        {
                            Task.Run(() => { new Scc5NetOperation(_logger).UpdateSerialNumber(scc5Net.Id); });
                        }
                    }
                }
                returnVal.ReturnObject = returnList;
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get SCC5Net list.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        /// <summary>
        /// Gets a list of all the SCC5Net's.
        /// </summary>
        /// <returns>List of all SCC5Net's.</returns>
        internal Result<List<Scc5NetModel>> GetAllScc5Nets()
        {
            var returnVal = new Result<List<Scc5NetModel>>();
            var returnList = new List<Scc5NetModel>();
            try
            {
                // Unlike GetScc5Nets, deleted devices are included, ordered by region name then
                // device name, and device updates are not loaded.
                var scc5Nets = db.Scc5Net.Include(e => e.Region).OrderBy(e => e.Region.Name).ThenBy(e => e.Name).ToList();
                foreach (var scc5Net in scc5Nets)
                {
                    returnList.Add(new Scc5NetModel(scc5Net));
                }
                returnVal.ReturnObject = returnList;
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get all SCC5Net's.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        /// <summary>
        /// Gets an SCC5Net
        /// </summary>
        /// <param name="id">SCC5Net id.</param>
        /// <returns>SCC5Net.</returns>
        internal Result<Scc5NetModel> GetScc5Net(Guid id)
        {
            var returnVal = new Result<Scc5NetModel>();
            try
            {
                // First throws when the id is unknown or the device is deleted, and the catch
                // reports it as a failure.
                var scc5Net = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == id && !e.Deleted);
                returnVal.ReturnObject = new Scc5NetModel(scc5Net);
                returnVal.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get SCC5Net.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        /// <summary>
        /// Adds an SCC5Net.
        /// </summary>
        /// <param name="scc5Net">SCC5Net.</param>
        /// <returns>SCC5Net.</returns>
        internal Result<Scc5NetModel> AddScc5Net(Scc5NetModel scc5Net)
        {
            var returnVal = new Result<Scc5NetModel>();
            try
            {
                // The duplicate check applies only to a non-empty MAC, so devices without one are
                // never rejected as duplicates.
                if (!string.IsNullOrEmpty(scc5Net.MacAddress))
                {
                    var exists = db.Scc5Net.Any(e => e.MacAddress == scc5Net.MacAddress && !e.Deleted);
                    if (exists)
                    {
                        returnVal.MessageList.Add("An SCC5Net with MAC address " + scc5Net.MacAddress + " already exists");
                        return returnVal;
                    }
                }
                var count = db.Scc5Net.Count(e => !e.Deleted);
                var keyCode = GetKeyCode();
                // Counts live devices against the key code limit before any revival; e.g. with
                // NumScc5Nets of 10 and 10 live devices the add is refused, even if it would
                // revive a deleted row.
                if (count >= keyCode.NumScc5Nets)
                {
                    returnVal.MessageList.Add("The maximum number of SCC5Net's has been reached.");
                    return returnVal;
                }
                Scc5Net deletedScc5Net = null;
                if (!string.IsNullOrEmpty(scc5Net.MacAddress))
                {
                    // A soft-deleted device with the same MAC is reused, keeping its Id, instead
                    // of inserting a duplicate row.
                    deletedScc5Net = db.Scc5Net.Include(e => e.Region).Include(e => e.DeviceUpdate).FirstOrDefault(e => e.MacAddress == scc5Net.MacAddress && e.Deleted);
                }
                if (deletedScc5Net != null)
                {
                    deletedScc5Net.Deleted = false;
                    // Registration is cleared so the revived device must register again, and its
                    // old updates are removed before saving.
                    deletedScc5Net.IsRegistered = false;
                    deletedScc5Net.RegionId = scc5Net.RegionId;
                    deletedScc5Net.IpAddress = scc5Net.IpAddress;
                    deletedScc5Net.Name = scc5Net.Name;
                    deletedScc5Net.Trusted = scc5Net.Trusted;
                    deletedScc5Net.RemoveAllUpdates(db);
                    db.SaveChanges();
                    // The region is reloaded after saving so the returned model reflects the newly
                    // assigned RegionId.
                    deletedScc5Net.Region = db.Region.FirstOrDefault(e => e.Id == deletedScc5Net.RegionId);
                    returnVal.ReturnObject = new Scc5NetModel(deletedScc5Net);
                    returnVal.Success = true;
                }
                else
                {
                    // A new device gets a fresh Guid; IsRegistered is not set and keeps its
                    // default.
                    var newScc5Net = new Scc5Net
                    {
                        Deleted = false,
                        Id = Guid.NewGuid(),
                        RegionId = scc5Net.RegionId,
                        IpAddress = scc5Net.IpAddress,
                        MacAddress = scc5Net.MacAddress,
                        Name = scc5Net.Name,
                        Trusted = scc5Net.Trusted
                    };
                    db.Add(newScc5Net);
                    // Saved before the region lookup, as in the revival branch.
                    db.SaveChanges();
                    newScc5Net.Region = db.Region.FirstOrDefault(e => e.Id == newScc5Net.RegionId);
                    returnVal.ReturnObject = new Scc5NetModel(newScc5Net);
                    returnVal.Success = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to create SCC5Net.");
                returnVal.MessageList.Add(ex.GetBaseException().Message);
            }
            return returnVal;
        }

        #endregion
    }
}
