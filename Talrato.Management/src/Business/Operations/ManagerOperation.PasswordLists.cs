/*
 * Builds the region password grid and the list of password types for the management side.
 * GetRegionCodecData walks every region and emits seven fixed region-level credential or PIN rows,
 * tagged with setting ids -1 to -7. It then adds one row per live password setting of every
 * non-deleted codec. Updater names come from an in-memory copy of the admin users.
 * GetPasswordTypes returns the same real settings plus seven entries built from those negative
 * ids, sorted by description. Both methods use the shared db context and _logger, and on an
 * exception both still return whatever list they had built.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Returns a flat list in region order. For each region it holds the seven region-level
        /// rows first, then the codec password rows. With R regions, C codecs and S live password
        /// settings, it yields R × (7 + S) rows. Example: 3 regions and 4 settings give 33 rows.
        /// </summary>
        internal Result<List<RegionCodecDataModel>> GetRegionCodecData()
        {
            Result<List<RegionCodecDataModel>> returnValue = new Result<List<RegionCodecDataModel>>();
            List<RegionCodecDataModel> listRegionCodecDataModel = new List<RegionCodecDataModel>();
            try
            {
                // Codecs are loaded once and ordered by Type, so each region's codec rows follow
                // codec type order. Deleted settings are filtered later, inside the loop, rather
                // than in this query.
                List<Codec> listCodec = db.Codec.Where(e => !e.Deleted).Include(e => e.CodecSetting).OrderBy(e => e.Type).ToList();

                List<Region> listRegion = db.Region.Include(e => e.CodecData).ToList();
                // All admin users are loaded up front so each "updated by" lookup is an in-memory
                // search, not a query. An id with no match gives an empty name.
                List<AdminUser> listAdminUser = db.AdminUser.ToList();
                foreach (var region in listRegion)
                {
                    // Builds the SCC row. It is always marked Edit and never clearable, and its
                    // username comes from SccUsernameOrDefault rather than being decrypted here.
                    AdminUser adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.SccPasswordUpdatedBy);
                    RegionCodecDataModel rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "SCC Credentials",
                        CodecSettingId = -1,
                        CodecSettingName = "scccred",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCredential = true,
                        IsCodecUser = false,
                        ActionType = (short)Enums.ActionType.Edit,
                        RegionId = region.Id,
                        RegionName = region.Name,
                        UpdateTime = region.SccPasswordUpdateTime,
                        UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "",
                        IsClearable = false,
                        Value2 = region.SccUsernameOrDefault
                    };
                    listRegionCodecDataModel.Add(rc);


                    // The SCC5Net row reuses the rc variable; each block assigns a new instance
                    // before adding, so earlier rows are unaffected.
                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.Scc5NetPasswordUpdatedBy);
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "SCC5Net Credentials",
                        CodecSettingId = -2,
                        CodecSettingName = "scc5cred",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCredential = true,
                        IsCodecUser = false
                    };

                    // Edit when a password is stored. Delete when none is stored but an update
                    // time exists, meaning it was set and later removed. NotSet when it was never
                    // touched. Example: HasScc5NetPassword false and Scc5NetPasswordUpdateTime
                    // non-null gives Delete. The PIN, Mercury and CSI blocks below repeat this
                    // rule with their own fields.
                    rc.ActionType = region.HasScc5NetPassword ? (short)Enums.ActionType.Edit :
                        region.Scc5NetPasswordUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    // Shows the decrypted stored username if there is one. Otherwise it shows
                    // DefaultUsername when a password exists, or an empty string when neither
                    // exists.
                    rc.Value2 = region.HasScc5NetUsername ? Crypto.Decrypt(region.Scc5NetUsername) : region.HasScc5NetPassword ? DefaultUsername : "";
                    rc.UpdateTime = region.Scc5NetPasswordUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    // A row is clearable only while a value is actually stored, so a deleted or
                    // never-set entry cannot be cleared again.
                    rc.IsClearable = region.HasScc5NetPassword;
                    listRegionCodecDataModel.Add(rc);


                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.Scc5NetInRoomPinUpdatedBy);
                    // PIN rows leave IsCredential unset and get no Value2, because they carry only
                    // a PIN and no username.
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "SCC5Net In-Room PIN",
                        CodecSettingId = -3,
                        CodecSettingName = "scc5netinroompin",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCodecUser = false
                    };
                    rc.ActionType = region.HasScc5NetInRoomPin ? (short)Enums.ActionType.Edit :
                        region.Scc5NetInRoomPinUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    rc.UpdateTime = region.Scc5NetInRoomPinUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    rc.IsClearable = region.HasScc5NetInRoomPin;
                    listRegionCodecDataModel.Add(rc);


                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.MercuryAdminPasswordUpdatedBy);
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "Mercury Sign Admin Credentials",
                        CodecSettingId = -4,
                        CodecSettingName = "mercuryadmincred",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCredential = true,
                        IsCodecUser = false
                    };

                    rc.ActionType = region.HasMercuryAdminPassword ? (short)Enums.ActionType.Edit :
                        region.MercuryAdminPasswordUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    rc.UpdateTime = region.MercuryAdminPasswordUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    rc.IsClearable = region.HasMercuryAdminPassword;
                    // Unlike the SCC5Net block, the Mercury username is passed to Crypto.Decrypt
                    // without first checking whether one is stored.
                    rc.Value2 = Crypto.Decrypt(region.MercuryAdminUsername);
                    listRegionCodecDataModel.Add(rc);


                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.MercuryApiPasswordUpdatedBy);
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "Mercury Sign API Credentials",
                        CodecSettingId = -5,
                        CodecSettingName = "mercuryapicred",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCredential = true,
                        IsCodecUser = false
                    };

                    rc.ActionType = region.HasMercuryApiPassword ? (short)Enums.ActionType.Edit :
                        region.MercuryApiPasswordUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    rc.UpdateTime = region.MercuryApiPasswordUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    rc.IsClearable = region.HasMercuryApiPassword;
                    // Same pattern as the Mercury admin row, using the API password fields and
                    // setting id -5.
                    rc.Value2 = Crypto.Decrypt(region.MercuryApiUsername);
                    listRegionCodecDataModel.Add(rc);


                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.CsiPasswordUpdatedBy);
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "CSI Credentials",
                        CodecSettingId = -6,
                        CodecSettingName = "csicred",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCredential = true,
                        IsCodecUser = false
                    };

                    rc.ActionType = region.HasCsiPassword ? (short)Enums.ActionType.Edit :
                        region.CsiPasswordUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    rc.UpdateTime = region.CsiPasswordUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    rc.IsClearable = region.HasCsiPassword;
                    // As with Mercury, the CSI username is decrypted directly, without a Has
                    // check.
                    rc.Value2 = Crypto.Decrypt(region.CsiUsername);
                    listRegionCodecDataModel.Add(rc);


                    // The CSI in-room PIN row follows the SCC5Net PIN pattern under setting id -7.
                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == region.CsiInRoomPinUpdatedBy);
                    rc = new RegionCodecDataModel()
                    {
                        CodecId = -1,
                        CodecSettingDescription = "CSI In-Room PIN",
                        CodecSettingId = -7,
                        CodecSettingName = "csiinroompin",
                        CodecType = "N/A",
                        IsPassword = true,
                        IsCodecUser = false
                    };
                    rc.ActionType = region.HasCsiInRoomPin ? (short)Enums.ActionType.Edit :
                        region.CsiInRoomPinUpdateTime != null ? (short)Enums.ActionType.Delete : (short)Enums.ActionType.NotSet;
                    rc.RegionId = region.Id;
                    rc.RegionName = region.Name;
                    rc.UpdateTime = region.CsiInRoomPinUpdateTime;
                    rc.UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "";
                    rc.IsClearable = region.HasCsiInRoomPin;
                    listRegionCodecDataModel.Add(rc);


                    #region Codec data region buildup
                    // Emits one row per non-deleted password setting of every codec, for the
                    // current region.
                    foreach (var codec in listCodec)
                    {
                        foreach (var setting in codec.CodecSetting)
                        {
                            // Only password settings that are not deleted produce rows; every
                            // other setting is skipped.
                            if (setting.IsPassword && !setting.Deleted)
                            {
                                // This lookup runs as a separate database query for each
                                // qualifying setting in each region. It takes the first stored
                                // value matching both the setting and the region.
                                var codecData = db.CodecData.FirstOrDefault(e => e.CodecSettingId == setting.Id && e.RegionId == region.Id);
                                // With no stored value the row is NotSet, has no updater or time,
                                // and is not clearable.
                                if (codecData == null)
                                {
                                    var rcNew = new RegionCodecDataModel()
                                    {
                                        CodecId = codec.Id,
                                        CodecSettingDescription = setting.Description,
                                        CodecSettingId = setting.Id,
                                        CodecSettingName = setting.Name,
                                        CodecType = codec.Type,
                                        IsPassword = setting.IsPassword,
                                        IsCodecUser = setting.IsCodecUser,
                                        ActionType = (short)Enums.ActionType.NotSet,
                                        RegionId = region.Id,
                                        RegionName = region.Name,
                                        UpdateTime = null,
                                        UpdatedBy = "",
                                        IsClearable = false//Cannot clear actual password, can only set a new one
                                    };

                                    listRegionCodecDataModel.Add(rcNew);
                                }
                                else
                                {
                                    // With a stored value, the action type and update time are
                                    // copied from it. The row is clearable only when its stored
                                    // Value is non-empty.
                                    adminUser = listAdminUser.FirstOrDefault(e => e.Id == codecData.UpdatedBy);
                                    var rcNew = new RegionCodecDataModel()
                                    {
                                        CodecId = codec.Id,
                                        CodecSettingDescription = setting.Description,
                                        CodecSettingId = setting.Id,
                                        CodecSettingName = setting.Name,
                                        CodecType = codec.Type,
                                        IsPassword = setting.IsPassword,
                                        IsCodecUser = setting.IsCodecUser,
                                        ActionType = codecData.ActionType,
                                        RegionId = region.Id,
                                        RegionName = region.Name,
                                        UpdateTime = codecData.UpdateTime,
                                        UpdatedBy = adminUser != null ? adminUser.FirstName + " " + adminUser.LastName : "",
                                        IsClearable = !string.IsNullOrEmpty(codecData.Value)
                                    };

                                    listRegionCodecDataModel.Add(rcNew);
                                }
                            }
                        }
                    }
                    #endregion
                }


                // Success is set only after every region has been processed. An exception anywhere
                // skips this line.
                returnValue.Success = true;
            }
            catch (Exception ex)
            {
                // The base exception is logged, and its message is added to MessageList for the
                // caller.
                _logger.LogError(ex.GetBaseException(), "Failed to get region data.");
                returnValue.MessageList.Add(ex.GetBaseException().Message);
            }

            // The list is attached even on failure, so a caller may receive a partially built list
            // alongside the error message.
            returnValue.ReturnObject = listRegionCodecDataModel;
            return returnValue;
        }




        /// <summary>
        /// Lists every password type an entry can be made for. These are the live password settings
        /// of non-deleted codecs plus seven region-level types, with no region data involved.
        /// </summary>
        internal Result<List<CodecSettingModel>> GetPasswordTypes()
        {
            Result<List<CodecSettingModel>> returnValue = new Result<List<CodecSettingModel>>();
            List<CodecSettingModel> listCodecSetting = new List<CodecSettingModel>();
            try
            {
                List<Codec> listCodec = db.Codec.Where(e => !e.Deleted).Include(e => e.CodecSetting).OrderBy(e => e.Type).ToList();

                #region Codec data region buildup
                foreach (var codec in listCodec)
                {
                    foreach (var setting in codec.CodecSetting)
                    {
                        // Uses the same filter as GetRegionCodecData, so the real types here line
                        // up with the codec rows produced there.
                        if (setting.IsPassword && !setting.Deleted)
                        {
                            listCodecSetting.Add(new CodecSettingModel(setting, codec));
                        }
                    }
                }
                #endregion

                #region fake CodecSetting region buildup
                // Counts from -1 down to -7, adding exactly seven entries. Their ids match the
                // CodecSettingId values (-1 to -7) given to the region-level rows in
                // GetRegionCodecData.
                for (int i = -1; i >= -7; i--)
                {
                    listCodecSetting.Add(new CodecSettingModel(i));
                }
                #endregion

                //Sort by CodecSetting Description
                listCodecSetting.Sort(delegate (CodecSettingModel a, CodecSettingModel b)
                {
                    // Orders by Description with string.CompareTo, which is culture-sensitive. As
                    // a result, real and region-level types are interleaved rather than grouped.
                    // List.Sort is not stable, so entries with equal descriptions may come back in
                    // any order.
                    return a.Description.CompareTo(b.Description);
                });


                returnValue.Success = true;
            }
            catch (Exception ex)
            {
                // Failure handling matches GetRegionCodecData: the error is logged, the message is
                // collected, and Success is not set.
                _logger.LogError(ex.GetBaseException(), "Failed to get password types.");
                returnValue.MessageList.Add(ex.GetBaseException().Message);
            }

            // Whatever was gathered before any failure is returned. On an exception during
            // sorting, this may be an unsorted list.
            returnValue.ReturnObject = listCodecSetting;
            return returnValue;
        }
    }




}
