/*
 * Applies per-region credential changes and lists the non-password codec settings. UpdatePassword
 * chooses a path by the negative sentinel in CodecSettingModel.Id: -1 SCC, -2 SCC5Net admin, -3
 * SCC5Net in-room PIN, -4 Mercury admin, -5 Mercury API, -6 CSI admin, -7 CSI in-room PIN; any
 * other Id is a codec setting stored as a CodecData row. Every value is encrypted with
 * Crypto.Encrypt before it is written to the Region or CodecData row. Device branches queue an
 * update per registered device, save, then start background credential pushes without waiting for
 * them. ClearPassword soft-deletes a codec setting row, and GetRegionSettingTypes lists the
 * non-password codec settings.
 */
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Common;
using static Talrato.Fms.Data.Utils.Enums;
using Talrato.Fms.Data.CustomModels;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Returns a Result whose Success is set only after the final SaveChanges; validation
        /// failures return early with a message and leave Success unset, and any exception is
        /// logged and its base message added to MessageList. On success ReturnObject is the input
        /// model with RegionName filled in.
        /// </summary>
        internal Result<CodecSettingModel> UpdatePassword(CodecSettingModel data, int userId)
        {
            Result<CodecSettingModel> r = new Result<CodecSettingModel>();
            
            try
            {
                // RegionId arrives as a string; Guid.Parse throws on bad input, and the catch
                // block reports that as a failure message.
                Guid regionId = Guid.Parse(data.RegionId);
                Region region = db.Region.FirstOrDefault(e => e.Id == regionId);
                data.RegionName = region.Name;

                if (data.Id == -1)
                {
                    // SCC credentials cannot be emptied: both the password (Value) and username
                    // (Value2) must be non-empty, unlike the other region credential branches,
                    // which store whatever they are given.
                    if (string.IsNullOrEmpty(data.Value) || string.IsNullOrEmpty(data.Value2))
                    {
                        r.MessageList.Add("You can't clear SCC Credentials");
                        return r;
                    }
                    region.SccPassword = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.SccPasswordUpdateTime = DateTime.UtcNow;
                    region.SccPasswordUpdatedBy = userId;
                    region.SccUsername = Talrato.Fms.Common.Crypto.Encrypt(data.Value2);

                    // Queues one region update per field, so both the password and the username
                    // change are queued.
                    Scc.AddRegionUpdates(db, regionId, UpdateType.SccPassword, -1);
                    Scc.AddRegionUpdates(db, regionId, UpdateType.SccUsername, -1);
                }
                else if (data.Id == -2)
                {
                    region.Scc5NetPassword = Crypto.Encrypt(data.Value);
                    region.Scc5NetPasswordUpdateTime = DateTime.UtcNow;
                    region.Scc5NetPasswordUpdatedBy = userId;
                    region.Scc5NetUsername = Crypto.Encrypt(data.Value2);

                    // Only registered, non-deleted SCC5Nets in this region are targeted; Include
                    // loads Region and DeviceUpdate with each device.
                    List<Scc5Net> scc5Nets = db.Scc5Net
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (Scc5Net scc5Net in scc5Nets)
                    {
                        // SaveChanges runs inside the loop, before the device's task starts, so
                        // the new region credentials and this device's queued update are already
                        // stored when SetCredentials runs on its own Scc5NetOperation instance.
                        scc5Net.AddUpdate(UpdateType.RegionAdminCredentials, -1);                      
                        db.SaveChanges();
                        Scc5NetOperation op = new Scc5NetOperation(_logger);
                        // Fire & Forget setting credtials on SCC5Nets for this region
                        Task.Run(() =>
                        {
                            return op.SetCredentials(scc5Net.Id, false, false, true);
                        });
                    }
                }
                else if (data.Id == -3)
                {
                    #region Validate Scc5Net InRoomPin




                    // An empty or null PIN skips validation and is still passed to Crypto.Encrypt
                    // and stored below, so the in-room PIN can be cleared through this path.
                    if (!string.IsNullOrEmpty(data.Value))
                    {
                        // Length check comes first: "123" fails here with the 4-to-8 message,
                        // while "12a4" passes this check and fails the digit loop at 'a'.
                        if (data.Value.Length < 4 || data.Value.Length > 8)
                        {
                            r.MessageList.Add("SCC5Net In-Room PIN must be between 4 and 8 digits");
                            return r;
                        }

                        for (int i = 0; i < data.Value.Length; i++)
                        {
                            char c = data.Value[i];
                            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
                            if (!char.IsDigit(c))
                            {
                                r.MessageList.Add("SCC5Net In-Room PIN must be numeric");
                                return r;
                            }
                        }
                    }
                    #endregion

                    region.Scc5NetInRoomPin = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.Scc5NetInRoomPinUpdateTime = DateTime.UtcNow;
                    region.Scc5NetInRoomPinUpdatedBy = userId;

                    List<Scc5Net> scc5Nets = db.Scc5Net
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (Scc5Net scc5Net in scc5Nets)
                    {
                        // Same per-device pattern as the admin branch, but it queues
                        // RegionInRoomPin and pushes only the PIN through SetInRoomPin.
                        scc5Net.AddUpdate(UpdateType.RegionInRoomPin, -1);
                        db.SaveChanges();
                        Scc5NetOperation op = new Scc5NetOperation(_logger);
                        // Fire & Forget setting InRoom credtials on SCC5Nets for this region
                        Task.Run(() =>
                        {
                            return op.SetInRoomPin(scc5Net.Id);
                        });
                    }
                }
                else if (data.Id == -4)
                {
                    // Mercury admin credentials take the username from Value2 and the password
                    // from Value, the same pairing as the other branches.
                    region.MercuryAdminUsername = Talrato.Fms.Common.Crypto.Encrypt(data.Value2);
                    region.MercuryAdminPassword = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.MercuryAdminPasswordUpdateTime = DateTime.UtcNow;
                    region.MercuryAdminPasswordUpdatedBy = userId;



                    // Mercury signs are filtered exactly like the SCC5Net devices: same region,
                    // registered and not deleted.
                    List<MercurySign> signs = db.MercurySign
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (MercurySign sign in signs)
                    {
                        sign.AddUpdate(UpdateType.RegionAdminCredentials, -1);
                        db.SaveChanges();
                        MercurySignOperation op = new MercurySignOperation(_logger);
                        // Fire & Forget setting credtials on signs for this region
                        Task.Run(() =>
                        {
                            return op.SetCredentials(sign.Id, false, false, true);
                        });
                    }
                }
                else if (data.Id == -5)
                {
                    region.MercuryApiUsername = Talrato.Fms.Common.Crypto.Encrypt(data.Value2);
                    region.MercuryApiPassword = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.MercuryApiPasswordUpdateTime = DateTime.UtcNow;
                    region.MercuryApiPasswordUpdatedBy = userId;

                    List<MercurySign> signs = db.MercurySign
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (MercurySign sign in signs)
                    {
                        _logger.LogDebug($"Setting API credentials for sign {sign.Name} in region {region.Name}");
                        // The API branch queues RegionApiCredentials, and its SetCredentials call
                        // passes false as the last argument, where the admin branch passes true;
                        // those two differences are what separate the branches.
                        sign.AddUpdate(UpdateType.RegionApiCredentials, -1);
                        db.SaveChanges();
                        MercurySignOperation op = new MercurySignOperation(_logger);
                        // Fire & Forget setting credtials on signs for this region
                        Task.Run(() =>
                        {
                            return op.SetCredentials(sign.Id, false, false, false);
                        });
                    }
                }
                else if (data.Id == -6)
                {
                    region.CsiUsername = Talrato.Fms.Common.Crypto.Encrypt(data.Value2);
                    region.CsiPassword = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.CsiPasswordUpdateTime = DateTime.UtcNow;
                    region.CsiPasswordUpdatedBy = userId;

                    // CSI admin credentials follow the SCC5Net admin pattern with CsiOperation:
                    // queue RegionAdminCredentials, save, then push in the background.
                    List<Csi> csis = db.Csi
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (Csi csi in csis)
                    {
                        csi.AddUpdate(UpdateType.RegionAdminCredentials, -1);
                        db.SaveChanges();
                        CsiOperation op = new CsiOperation(_logger);
                        // Fire & Forget setting credtials on CSIs for this region
                        Task.Run(() =>
                        {
                            return op.SetCredentials(csi.Id, false, false, true);
                        });
                    }

                }
                else if (data.Id == -7)
                {
                    #region Validate Csi InRoomPin




                    // Same PIN rules as the SCC5Net branch: empty clears the PIN, otherwise 4 to 8
                    // digits.
                    if (!string.IsNullOrEmpty(data.Value))
                    {
                        if (data.Value.Length < 4 || data.Value.Length > 8)
                        {
                            r.MessageList.Add("CSI In-Room PIN must be between 4 and 8 digits");
                            return r;
                        }

                        for (int i = 0; i < data.Value.Length; i++)
                        {
                            char c = data.Value[i];
                            if (!char.IsDigit(c))
                            {
                                r.MessageList.Add("CSI In-Room PIN must be numeric");
                                return r;
                            }
                        }
                    }
                    #endregion

                    region.CsiInRoomPin = Talrato.Fms.Common.Crypto.Encrypt(data.Value);
                    region.CsiInRoomPinUpdateTime = DateTime.UtcNow;
                    region.CsiInRoomPinUpdatedBy = userId;

                    List<Csi> csis = db.Csi
                    .Include(e => e.Region)
                    .Include(e => e.DeviceUpdate)
                    .Where(e => e.RegionId == regionId && e.IsRegistered && !e.Deleted).ToList();

                    foreach (Csi csi in csis)
                    {
                        // Queues RegionInRoomPin for each registered CSI before the background
                        // SetInRoomPin push.
                        csi.AddUpdate(UpdateType.RegionInRoomPin, -1);
                        db.SaveChanges();
                        CsiOperation op = new CsiOperation(_logger);
                        // Fire & Forget setting InRoom credtials on CSIs for this region
                        Task.Run(() =>
                        {
                            return op.SetInRoomPin(csi.Id);
                        });
                    }
                }
                else
                {
                    // The strength check runs only for codec user settings; other codec settings
                    // are stored without calling CheckPassword.
                    if (data.IsCodecUser && !CheckPassword(regionId, data.CodecId, data.Value))
                    {
                        r.MessageList.Add("Password is too weak.");
                        _logger.LogWarning("Attempt to set weak password!");
                        return r;
                    }

                    // At most one CodecData row is looked up per setting and region, and deleted
                    // rows are included so a previously cleared setting is reused instead of
                    // duplicated.
                    CodecData cd = db.CodecData.FirstOrDefault(e => e.CodecSettingId == data.Id && e.RegionId == region.Id);

                    if (cd == null)
                    {
                        // A new row gets Add when a value is supplied and Delete when the value is
                        // empty, so even an empty submission records a row.
                        cd = new CodecData();
                        cd.CodecSettingId = data.Id;
                        cd.Deleted = false;
                        cd.RegionId = regionId;
                        cd.UpdateTime = DateTime.UtcNow;
                        cd.Value = Crypto.Encrypt(data.Value);
                        if (!string.IsNullOrEmpty(data.Value))
                        {
                            cd.ActionType = (short)ActionType.Add;
                        }
                        else
                        {
                            cd.ActionType = (short)ActionType.Delete;
                        }
                        cd.UpdatedBy = userId;
                        db.CodecData.Add(cd);
                    }
                    else
                    {
                        // ActionType for an existing row: an empty value gives Delete without
                        // touching the Deleted flag; a row that is deleted or holds an empty
                        // stored value gives Add and is undeleted; otherwise Edit. Example: a
                        // stored, non-deleted value replaced by "abc" gives Edit.
                        if (string.IsNullOrEmpty(data.Value)) // Delete
                        {
                            cd.ActionType = (short)ActionType.Delete;
                        }
                        else if (cd.Deleted || string.IsNullOrEmpty(cd.Value)) // Add/Create
                        {
                            cd.Deleted = false;
                            cd.ActionType = (short)ActionType.Add;
                        }
                        else
                        {
                            // Update
                            cd.ActionType = (short)ActionType.Edit; // Update
                        }
                        cd.UpdatedBy = userId;
                        cd.UpdateTime = DateTime.UtcNow;
                        cd.Value = Crypto.Encrypt(data.Value);
                    }

                    // For a newly created row, CodecSettingId equals data.Id. The update is queued
                    // in the same context, so it is saved together with the row.
                    Scc.AddRegionCodecUpdates(db, regionId, data.CodecId, UpdateType.CodecSetting, cd.CodecSettingId, true);
                }


                // One SaveChanges commits the region fields, the CodecData row and any queued
                // region or codec updates together; in the device branches it also saves anything
                // added after the last in-loop save.
                db.SaveChanges();
                r.Success = true;
                r.ReturnObject = data;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update password.");
                r.MessageList.Add(ex.GetBaseException().Message);
            }

            return r;
        }

        /// <summary>
        /// Clears a codec setting by soft-deleting its CodecData row. The SCC entry (-1) is
        /// refused; any other Id, including the other negative sentinels, goes to the CodecData
        /// lookup. Success is set even when no row matches.
        /// </summary>
        internal Result<CodecSettingModel> ClearPassword(CodecSettingModel data, int userId)
        {
            Result<CodecSettingModel> r = new Result<CodecSettingModel>();

            try
            {
                Guid regionId = Guid.Parse(data.RegionId);
                Region region = db.Region.FirstOrDefault(e => e.Id == regionId);
                data.RegionName = region.Name;

                if (data.Id == -1)
                {
                    r.MessageList.Add("You can't clear SCC Password");
                    return r;
                }
                else
                {
                    // Only non-deleted rows match, so clearing an already cleared setting changes
                    // nothing.
                    CodecData cd = db.CodecData.FirstOrDefault(e => !e.Deleted && e.CodecSettingId == data.Id && e.RegionId == region.Id);

                    if (cd != null)
                    {
                        // Unlike an empty UpdatePassword, this sets Deleted as well as the Delete
                        // action, and the stored encrypted value is left in place.
                        cd.Deleted = true;
                        cd.ActionType = (short)ActionType.Delete;
                        cd.UpdateTime = DateTime.UtcNow;
                        cd.UpdatedBy = userId;

                        // Removes pending CodecSetting updates for this region and setting instead
                        // of queueing a new one.
                        Scc.RemoveUpdates(db, regionId, UpdateType.CodecSetting, cd.CodecSettingId);
                    }
                }

                db.SaveChanges();
                r.Success = true;
                r.ReturnObject = data;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to clear password.");
                r.MessageList.Add(ex.GetBaseException().Message);
            }

            return r;
        }

        /// <summary>
        /// Lists every non-password, non-deleted setting of the non-deleted codecs, grouped in
        /// codec Type order, each wrapped with its codec in a CodecSettingModel.
        /// </summary>
        internal Result<List<CodecSettingModel>> GetRegionSettingTypes()
        {
            Result<List<CodecSettingModel>> r = new Result<List<CodecSettingModel>>();

            List<CodecSettingModel> settingTypes = new List<CodecSettingModel>();

            try
            {
                List<Codec> codecs = db.Codec
                .Include(e => e.CodecSetting)
                .Where(e => !e.Deleted)
                .OrderBy(e => e.Type)
                .ToList();

                foreach (Codec c in codecs)
                {
                    foreach (CodecSetting cs in c.CodecSetting)
                    {
                        // Password settings are excluded, so this list never includes the entries
                        // handled by the password methods.
                        if (!cs.IsPassword && !cs.Deleted)
                        {
                            settingTypes.Add(new CodecSettingModel(cs, c));
                        }
                    }
                }

                r.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get region setting types.");
                r.MessageList.Add(ex.GetBaseException().Message);
            }

            // ReturnObject is set even after a failure, so callers may receive an empty or partly
            // filled list with Success unset.
            r.ReturnObject = settingTypes;

            return r;
        }
    }
}
