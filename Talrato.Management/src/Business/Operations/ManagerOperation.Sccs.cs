/*
 * Reads, edits and soft-deletes SCC records through the EF Core context `db`, mapping entities to
 * SccModel or related models. Every method follows the same pattern: it creates a Result, runs its
 * query or change inside try, and sets ReturnObject and Success only when nothing throws. On
 * failure it logs the innermost exception and adds that exception's message to MessageList.
 * EditScc compares the incoming model with the stored row before copying fields, because the
 * differences decide which SccUpdate rows are queued. All changes are then committed by one
 * SaveChanges call.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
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
        /// Passing Unknown returns every non-deleted SCC. Any other value acts as a bit mask that
        /// must contain all bits of a row's Version. For example, with a mask of 0b0110, Version
        /// 0b0010 passes (0b0010 &amp; 0b0110 == 0b0010), while Version 0b0011 fails (the result is
        /// 0b0010, not 0b0011).
        /// </summary>
        internal Result<List<SccModel>> GetSccs(HardwareVersion hardwareVersion = HardwareVersion.Unknown)
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();
            List<SccModel> sccs = new List<SccModel>();
            try
            {
                // Declared as an expression tree rather than a delegate, so the Where below is
                // translated by the EF provider and filtering happens in the database.
                System.Linq.Expressions.Expression<Func<Scc, bool>> where;
                if (hardwareVersion == HardwareVersion.Unknown)
                {
                    where = e => !e.Deleted;
                }
                else
                {
                    where = e => !e.Deleted && (e.Version & (short)hardwareVersion) == e.Version;
                }
                // Region, Codec, SccKey and SccAlert are loaded eagerly so that SccModel can read
                // them without further queries. ToList runs the query at this point.
                var dbSccs = db.Scc.Where(where).Include(r => r.Region).Include(c => c.Codec).Include(e => e.SccKey).Include(e => e.SccAlert).ToList();
                // Sorting happens in memory over the loaded rows, first by region name, then codec
                // system name, then SCC name.
                dbSccs = dbSccs.OrderBy(e => e.Region.Name).ThenBy(e => e.CodecSystemName).ThenBy(e => e.Name).ToList();
                foreach (Scc scc in dbSccs)
                {
                    sccs.Add(new SccModel(scc));
                }
                // Success is set only after every entity has been converted, so an exception
                // anywhere above leaves it unset by this method.
                result.ReturnObject = sccs;
                result.Success = true;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps nested exceptions, so the innermost cause is logged and
                // reported rather than the outer wrapper.
                _logger.LogError(e.GetBaseException(), "Failed to get SCC's.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Unlike GetSccs, this has no Deleted filter, so soft-deleted SCCs are included. It does
        /// not load SccAlert, and the ordering is part of the database query.
        /// </summary>
        internal Result<List<SccModel>> GetAllSccs()
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();
            List<SccModel> sccs = new List<SccModel>();
            try
            {
                List<Scc> dbSccs = db.Scc.Include(e => e.Region).Include(e => e.Codec).Include(e => e.SccKey).OrderBy(e => e.Region.Name).ThenBy(e => e.CodecSystemName).ThenBy(e => e.Name).ToList();
                foreach (Scc scc in dbSccs)
                {
                    sccs.Add(new SccModel(scc));
                }
                result.ReturnObject = sccs;
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get all SCC's.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }
        internal Result<SccModel> GetScc(Guid id)
        {
            Result<SccModel> result = new Result<SccModel>();
            try
            {
				// Only non-deleted rows match, and SccUpdate is loaded in addition to the list
				// queries' includes.
				var scc = db.Scc.Include(e => e.Region).Include(e => e.Codec).Include(e => e.SccUpdate).Include(e => e.SccKey).Include(e => e.SccAlert).FirstOrDefault(e => e.Id == id && !e.Deleted);
                // The whole CodecSetting, SccSetting and Setting tables are loaded, unfiltered,
                // and passed to the model alongside the SCC.
                result.ReturnObject = new SccModel(scc, db.CodecSetting.ToList(), db.SccSetting.ToList(), db.Setting.ToList());
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get SCC.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }
        internal Result<SccModel> GetSccWithCertificate(Guid id)
        {
            Result<SccModel> result = new Result<SccModel>();
            try
            {
                // This variant loads Certificate but not SccUpdate, SccKey or SccAlert.
                var scc = db.Scc.Include(e => e.Region).Include(e => e.Codec).Include(e => e.Certificate).FirstOrDefault(e => e.Id == id && !e.Deleted);
                result.ReturnObject = new SccModel(scc);
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get SCC.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        internal Result<SccModel> EditScc(SccModel scc)
        {
            Result<SccModel> result = new Result<SccModel>();
            try
            {
                // First throws when no row has this Id; the catch below turns that into a failed
                // Result. Deleted rows are not excluded here. SccUpdate and SccKey are loaded
                // because both collections may be changed below.
                var updateScc = db.Scc.Include(e => e.SccUpdate).Include(e => e.SccKey).First(e => e.Id == scc.Id);
                // This check must run before RegionId is overwritten below. A region change
                // discards pending CodecSetting updates and queues fresh ones for the codec's
                // settings.
                if (updateScc.RegionId != scc.RegionId)
                {
                    // Only non-deleted updates of the CodecSetting type are dropped; other pending
                    // update types stay queued.
                    var removeUpdates = db.SccUpdate.Where(e => !e.Deleted && e.SccId == scc.Id && e.UpdateType == ((short)UpdateType.CodecSetting)).ToList();
                    foreach (var update in removeUpdates)
                    {
                        updateScc.SccUpdate.Remove(update);
                    }
                    var settings = db.CodecSetting.Where(e => !e.Deleted && e.CodecId == updateScc.CodecId).ToList();
                    foreach (var setting in settings)
                    {
                        // Password settings are always queued. Other settings are queued only when
                        // the hardware is not SccGen2, so an SccGen2 unit receives just its
                        // password settings.
                        if (setting.IsPassword || updateScc.Version != (short)(HardwareVersion.SccGen2))
                        {
                            updateScc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, setting.Id));
                        }
                    }

                    // Username and password updates are queued as well, but only as part of a
                    // region change.
                    updateScc.AddUpdate(UpdateType.SccUsername, -1);
                    updateScc.AddUpdate(UpdateType.SccPassword, -1);
                }

                // Must compare before the name is assigned below. Only P20 hardware gets a
                // ManagerSetting update when its name changes.
                if (scc.Name != updateScc.Name && updateScc.Version == (short)(HardwareVersion.SccGen4))
                {
                    updateScc.AddUpdate(UpdateType.ManagerSetting, -2);
                }

                updateScc.Name = scc.Name;
                updateScc.CodecSystemName = scc.CodecSystemName;
                updateScc.SerialNumber = scc.SerialNumber;
                updateScc.RegionId = scc.RegionId;
                updateScc.IsRegistered = scc.IsRegistered;
                updateScc.AssignedFirmwareVersion = scc.AssignedFirmwareVersion;
                // Called after AssignedFirmwareVersion is assigned, so it works from the new
                // value.
                updateScc.HandleFirmwareUpdates();

                // A null or empty key leaves the stored keys unchanged. Matching below is an exact
                // string comparison, so "abc" and "ABC" count as different keys.
                if (!String.IsNullOrEmpty(scc.FirmwareLicenseKey))
                {
                    bool hasKey = false;
                    foreach(var key in updateScc.SccKey)
                    {
                        if(key.LicenseKey == scc.FirmwareLicenseKey)
                        {
                            hasKey = true;
                            break;
                        }
                    }
                    // Resubmitting a key that is already stored adds no duplicate and queues no
                    // LicenseKey update.
                    if (!hasKey)
                    {
                        SccKey sccKey = new SccKey();
                        sccKey.LicenseKey = scc.FirmwareLicenseKey;
                        sccKey.SccId = updateScc.Id;
                        updateScc.SccKey.Add(sccKey);
                        updateScc.AddUpdate(UpdateType.LicenseKey, -1);
                    }
                }

                // Codec and region are fetched again and assigned so that the returned model
                // reflects the new RegionId rather than the previously loaded navigation.
                // FirstOrDefault leaves either one null if no row matches.
                var codec = db.Codec.FirstOrDefault(e => e.Id == updateScc.CodecId);
                var region = db.Region.FirstOrDefault(e => e.Id == updateScc.RegionId);
                updateScc.Region = region;
                updateScc.Codec = codec;
                // The count covers everything pending on the SCC, including updates queued above
                // and any already present. Updated is therefore true only when the queue is empty.
                updateScc.Updated = updateScc.SccUpdate.Count == 0;

                // All changes made above are committed together by this single call. If it throws,
                // Success stays unset and the error is reported.
                db.SaveChanges();
                result.Success = true;
                result.ReturnObject = new SccModel(updateScc);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to edit SCC.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        internal Result<List<StateChangeModel>> GetSccStateChanges(Guid id)
        {
            Result<List<StateChangeModel>> result = new Result<List<StateChangeModel>>();
            try
            {
                // Returns at most the 20 most recent state changes, newest first, ordered by
                // StateChangeTime. This query has no Deleted filter.
                var states = db.StateChange.Where(e => e.SccId == id).OrderByDescending(e => e.StateChangeTime).Take(20).ToList();
                List<StateChangeModel> changeModels = new List<StateChangeModel>();
                foreach(var state in states)
                {
                    changeModels.Add(new StateChangeModel(state));
                }
                result.Success = true;
                result.ReturnObject = changeModels;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get SCC state changes.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        internal Result<List<SccKeyModel>> GetSccLicenseKeys(Guid id)
        {
            Result<List<SccKeyModel>> result = new Result<List<SccKeyModel>>();
            try
            {
                // All keys of the SCC are returned, ordered by Id descending.
                var keys = db.SccKey.Where(e => e.SccId == id).OrderByDescending(e => e.Id).ToList();
                List<SccKeyModel> keyModels = new List<SccKeyModel>();
                foreach (var key in keys)
                {
                    keyModels.Add(new SccKeyModel(key));
                }
                result.Success = true;
                result.ReturnObject = keyModels;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get SCC License keys.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        internal Result<SccModel> DeleteScc(Guid id)
        {
            Result<SccModel> result = new Result<SccModel>();
            try
            {
                // There is no Deleted filter, so an already deleted SCC is processed again.
                var scc = db.Scc.Include(e => e.Codec).Include(e => e.Region).Include(e => e.SccData).Include(e => e.SccUpdate).Include(e => e.Certificate).FirstOrDefault(e => e.Id == id);
                scc.Deleted = true;
                scc.IsRegistered = false;
                scc.RegionId = Guid.Empty;
                // The navigation follows the key, as in DeleteRegion; left on the old region, the
                // certificate removal or the save below clears it and the model can not be built.
                scc.Region = db.Region.First(e => e.Id == Guid.Empty);
                scc.AssignedFirmwareVersion = "";
                // Only SccData rows in Alarm status are reset to Current; rows in any other status
                // keep their status.
                foreach (SccData sccData in scc.SccData.Where(e => e.Status == (short)(SccSettingStatus.Alarm)))
                {
                    sccData.Status = (short)(SccSettingStatus.Current);
                }
                // Clearing SccUpdate drops every queued update, of every type, for the deleted
                // SCC.
                scc.SccUpdate.Clear();
                if (!(scc.Certificate is null))
                {
                    // The certificate row is removed, and both the navigation and the foreign key
                    // are cleared, so the SCC no longer points at it when the changes are saved.
                    db.Remove(scc.Certificate);
                    scc.Certificate = null;
                    scc.CertificateId = null;
                }
                db.SaveChanges();
                result.Success = true;
                // The model is built from the in-memory entity after the save, so it shows the
                // deleted state that was just committed.
                result.ReturnObject = new SccModel(scc);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to delete SCC.");
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }
    }
}
