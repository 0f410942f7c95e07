/*
 * Manages regions and manager settings through an Entity Framework SccContext, and reports each
 * outcome in a Result built from Success, ReturnObject and MessageList instead of letting
 * exceptions escape. Region reads map entities to RegionModel. Adding a region seeds it with
 * encrypted default credentials and one CodecData row per non-deleted codec setting. Setting
 * changes are saved one key at a time, and a changed version 2 setting queues ManagerSetting
 * updates on version 2 Scc devices. Deleting a region moves its Scc, Scc5Net, MercurySign and Csi
 * devices to the region whose Id is the empty Guid, queues the updates they need, saves, and only
 * then starts background work for devices that were registered.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Every method reads and writes through this one context, and tracked changes reach the
        /// database only at the SaveChanges calls.
        /// </summary>
        private readonly SccContext db;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// AddRegion encrypts this through Crypto.Encrypt and stores it as the Scc username of
        /// every new region.
        /// </summary>
        private const string DefaultUsername = "sysop";
        /// <summary>
        /// AddRegion encrypts this and stores it as the starting Scc password of every new region,
        /// stamping the update time and the calling user.
        /// </summary>
        private const string DefaultPassword = "<default-password>";

        private readonly byte[] fmsSecretKeyBytes =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Manager Operations
        /// </summary>
        /// <param name="context"></param>
        /// <param name="logger"></param>
        public ManagerOperation(SccContext context, Microsoft.Extensions.Logging.ILogger<ManagerOperation> logger)
        {
            db = context;
            _logger = logger;
        }

        internal Result<List<RegionModel>> GetRegions()
        {
            Result<List<RegionModel>> result = new();
            try
            {
                // Sorting by Id gives callers a stable order, and an empty table yields a
                // successful empty list.
                List<Region> list = db.Region.OrderBy(e => e.Id).ToList();
                List<RegionModel>? ret = new();

                foreach (Region l in list)
                {
                    ret.Add(new RegionModel(l));
                }
                result.Success = true;
                result.ReturnObject = ret;
            }
            catch (Exception ex)
            {
                // Success is not set on this path, and the base exception message is put into
                // MessageList for the caller.
                _logger.LogError(ex.GetBaseException(), "Failed to get regions.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        internal Result<RegionModel> GetRegion(Guid id)
        {
            Result<RegionModel> result = new();
            try
            {
                // Any exception from the lookup or from building the RegionModel ends in the catch
                // below.
                Region region = db.Region.FirstOrDefault(e => e.Id == id)!;
                result.ReturnObject = new RegionModel(region);
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        internal Result<List<SccManagerSetting>> GetSettings()
        {
            Result<List<SccManagerSetting>> result = new();
            List<SccManagerSetting> list = new();
            try
            {
                List<Setting> settings = db.Setting.ToList();
                foreach (Setting setting in settings)
                {
                    // FmsKeyCode and DatabaseVersion are held back, so callers never receive them
                    // from this method.
                    if (setting.Key != "FmsKeyCode" && setting.Key != "DatabaseVersion")
                    {
                        list.Add(new SccManagerSetting()
                        {
                            Id = setting.Id,
                            Key = setting.Key,
                            Value = setting.Value,
                            Version = setting.Version,
                        });
                    }
                }
                // This entry does not come from the Setting table. It is added with Id -1 and
                // Version 0, and its Value is the text "true" or "false" depending on
                // Crypto.Windows.
                list.Add(new SccManagerSetting() { Id = -1, Key = "Windows", Value = Crypto.Windows ? "true" : "false", Version = 0 });
                result.Success = true;
            }
            catch (Exception e)
            {
                // Nothing is put into MessageList and Success is not set. The list built so far is
                // still returned below, so a failure part way through yields a partial list.
                _logger.LogError(e, "Failed to parse Talrato Management Suite settings.");
            }
            result.ReturnObject = list;
            return result;
        }

        internal Result<String> GetVersion()
        {
            Result<String> result = new();
            var returnObject = "";
            try
            {
                var assembly = typeof(ManagerOperation).Assembly;
                var assemblyName = assembly.GetName();
                // The version comes from the assembly that holds ManagerOperation. Because of the
                // null-forgiving operators, a missing version throws and is caught, and the method
                // then returns the empty string.
                returnObject = assemblyName!.Version!.ToString();
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Problem getting version.");
            }
            result.ReturnObject = returnObject;
            return result;
        }

        /// <summary>
        /// beforeChange gets one entry for each processed item: the stored value before the change,
        /// or an empty value when the key is new. The caller can then compare it with the returned
        /// list, which echoes the new values.
        /// </summary>
        internal Result<List<SccManagerSetting>> SetSettings(List<SccManagerSetting> input, out List<SccManagerSetting> beforeChange)
        {
            Result<List<SccManagerSetting>> result = new();
            result.ReturnObject = new List<SccManagerSetting>();
            beforeChange = new();
            try
            {
                foreach (SccManagerSetting item in input)
                {
                    // This stays empty for a new key, and the version 2 check below compares the
                    // new value against it.
                    String oldValue = String.Empty;
                    // Keys are looked up one item at a time, and the first stored setting with a
                    // matching key is the one updated.
                    Setting? setting = db.Setting.FirstOrDefault(e => e.Key.Equals(item.Key));
                    if (setting == null)
                    {
                        setting = new()
                        {
                            Key = item.Key,
                            Value = item.Value,
                            Version = item.Version,
                        };
                        //New setting, so log old value as empty
                        beforeChange.Add(new SccManagerSetting()
                        {
                            Key = setting.Key,
                            Value = "",
                            Version = setting.Version
                        });
                        db.Setting.Add(setting);
                    }
                    else
                    {
                        // For an existing key only Value changes. The input Version is ignored,
                        // and the stored Version decides whether updates are queued below.
                        oldValue = setting.Value;
                        //log what we are changing
                        beforeChange.Add(new SccManagerSetting()
                        {
                            Key = setting.Key,
                            Value = setting.Value,
                            Version = setting.Version
                        });
                        setting.Value = item.Value;
                    }
                    // The echo carries only Key and Value, not Id or Version.
                    result.ReturnObject.Add(new SccManagerSetting()
                    {
                        Key = item.Key,
                        Value = item.Value,
                    });
                    // A changed version 2 setting queues a ManagerSetting update on every non-deleted
                    // version 2 Scc. A new setting counts as changed from an empty value, so a new
                    // setting with an empty value queues nothing.
                    if (setting.Version == 2 && setting.Value != oldValue)
                    {
                        //queue Codec Data updates for Codec v2
                        List<Scc> sccList = db.Scc.Include(e => e.SccUpdate).Where(e => e.Version == 2 && !e.Deleted).ToList();
                        foreach (Scc scc in sccList)
                        {
                            scc.AddUpdate(UpdateType.ManagerSetting, setting.Id);
                        }
                    }
                    // Saving inside the loop means that items before a failing one stay committed,
                    // and only the failing item's message is returned. beforeChange keeps the
                    // entries that were added before the failure.
                    db.SaveChanges();
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                // Unlike the region methods, this failure is not logged.
                result.MessageList.Add(e.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Create a Region
        /// </summary>
        /// <param name="input"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        internal Result<RegionModel> AddRegion(RegionModel input, int userId)
        {
            Result<RegionModel> result = new();
            try
            {
                Region region = new();
                string encryptPassword = Crypto.Encrypt(DefaultPassword);
                region.SccPassword = encryptPassword;
                region.SccUsername = Crypto.Encrypt(DefaultUsername);
                // Both Scc credentials are stored only in encrypted form, while the Scc5Net
                // username starts empty.
                region.Scc5NetUsername = "";
                region.Name = input.Name;
                region.Description = input.Description;
                // The Guid is generated here, not by the database, so the CodecData rows below can
                // take region.Id before anything is saved.
                region.Id = Guid.NewGuid();
                region.SccPasswordUpdateTime = DateTime.UtcNow;
                region.SccPasswordUpdatedBy = userId;
                db.Region.Add(region);
                // The region is tracked first and the collection is filled afterwards, so the
                // single SaveChanges below writes the region and all of its CodecData rows
                // together.
                region.CodecData = new List<CodecData>();

                //add all the default codec data
                List<CodecSetting>? list = db.CodecSetting.Where(e => e.Deleted == false).OrderBy(e => e.Id).ToList();
                foreach (CodecSetting codecSetting in list)
                {
                    CodecData data = new();
                    data.Value = (codecSetting.DefaultValue == null ? string.Empty : codecSetting.DefaultValue);
                    data.CodecSettingId = codecSetting.Id;
                    data.RegionId = region.Id;
                    data.Deleted = false;
                    // An empty default gives NotSet and any other value gives Add. For
                    // example, a null DefaultValue becomes "" and so gets NotSet.
                    data.ActionType = (short)(string.IsNullOrEmpty(data.Value) ? ActionType.NotSet : ActionType.Add);
                    data.UpdateTime = DateTime.UtcNow;
                    data.UpdatedBy = userId;
                    region.CodecData.Add(data);
                }
                db.SaveChanges();
                result.Success = true;
                //return the new region
                result.ReturnObject = new RegionModel(region);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to add region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Edit a Region
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal Result<RegionModel> EditRegion(RegionModel input)
        {
            Result<RegionModel> result = new();
            try
            {
                // Only Name and Description are copied from the input; every other field of the
                // stored region is left as it was.
                Region region = db.Region.FirstOrDefault(e => e.Id == input.Id)!;
                region.Name = input.Name;
                region.Description = input.Description;
                db.SaveChanges();
                result.Success = true;
                //return the edited region
                result.ReturnObject = new RegionModel(region);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to edit region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        internal Result<RegionModel> DeleteRegion(Guid id)
        {
            Result<RegionModel> result = new();
            try
            {
                // The region is loaded with all four device collections so that each device can be
                // moved before the region row is deleted.
                Region region = db.Region.Include(e => e.Scc).Include(e => e.Scc5Net).Include(e => e.MercurySign).Include(e => e.Csi).FirstOrDefault(e => e.Id == id)!;
                // The region with the empty Guid is the default region that receives every moved
                // device. It is refused here with a message and an empty RegionModel, and Success
                // is not set.
                if (region.Id == Guid.Empty)
                {
                    result.MessageList.Add("Default Region cannot be deleted.");
                    result.ReturnObject = new RegionModel();
                    return result;
                }

                // First throws if no default region exists, which sends the whole delete to the
                // catch before anything is saved.
                Region defaultRegion = db.Region.First(e => e.Id == Guid.Empty);
                foreach (Scc scc in region.Scc)
                {
                    // Each Scc is reassigned to the default region and has Updated cleared.
                    scc.RegionId = Guid.Empty;
                    scc.Updated = false;
                    // A SccUsername or SccPassword update is added only when one is not already
                    // pending for this Scc, so an existing pending update is not duplicated.
                    if (!db.SccUpdate.Any(e => e.SccId == scc.Id && !scc.Deleted && e.UpdateType == (short)UpdateType.SccUsername))
                    {
                        db.SccUpdate.Add(new SccUpdate(scc.Id, UpdateType.SccUsername, -1));
                    }
                    if (!db.SccUpdate.Any(e => e.SccId == scc.Id && !scc.Deleted && e.UpdateType == (short)UpdateType.SccPassword))
                    {
                        db.SccUpdate.Add(new SccUpdate(scc.Id, UpdateType.SccPassword, -1));
                    }

                    //remove all the local settings in this region
                    List<SccUpdate> deleteList = db.SccUpdate.Where(e => e.SccId == scc.Id && e.UpdateType == (short)UpdateType.CodecSetting).ToList();
                    // Pending CodecSetting updates for this Scc are dropped so that only the
                    // replacements queued below remain.
                    db.SccUpdate.RemoveRange(deleteList);

                    //add an update for every codec setting they have that is not default
                    List<CodecSetting> settingList = db.CodecSetting.Where(e => e.CodecId == scc.CodecId && !e.Deleted).ToList();
                    foreach (CodecSetting setting in settingList)
                    {
                        // A setting is queued only when the default region holds non-deleted data
                        // for it. On an SccGen2 Scc, only password settings are then queued.
                        if (db.CodecData.Any(e => e.CodecSettingId == setting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                        {
                            if (setting.IsPassword || scc.Version != (short)HardwareVersion.SccGen2) //Only CodecV1 adds the local overrides for non passwords.
                            {
                                scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, setting.Id));
                            }
                        }
                    }
                }

                // Ids of registered devices are collected so that their region updates can start
                // only after SaveChanges has stored the reassignments and queued updates.
                List<Guid> scc5NetWorkers = new();
                foreach (Scc5Net scc5Net in region.Scc5Net)
                {
                    scc5Net.RegionId = Guid.Empty;
                    // Only registered devices are unregistered and given admin credential and
                    // in-room PIN updates; unregistered ones are just moved.
                    if (scc5Net.IsRegistered)
                    {
                        scc5Net.IsRegistered = false;
                        scc5Net.AddUpdate(UpdateType.RegionAdminCredentials);
                        scc5Net.AddUpdate(UpdateType.RegionInRoomPin);
                        scc5NetWorkers.Add(scc5Net.Id);
                    }
                }

                List<Guid> signWorkers = new();
                foreach (MercurySign sign in region.MercurySign)
                {
                    sign.RegionId = Guid.Empty;
                    // Signs also get their Region navigation set to the loaded default region, in
                    // addition to RegionId.
                    sign.Region = defaultRegion;
                    if (sign.IsRegistered)
                    {
                        sign.IsRegistered = false;
                        sign.AddRegionUpdates();
                        signWorkers.Add(sign.Id);
                    }
                }

                List<Guid> csiWorkers = new();
                foreach (Csi csi in region.Csi)
                {
                    csi.RegionId = Guid.Empty;
                    if (csi.IsRegistered)
                    {
                        csi.IsRegistered = false;
                        csi.AddUpdate(UpdateType.RegionAdminCredentials);
                        csi.AddUpdate(UpdateType.RegionInRoomPin);
                        csiWorkers.Add(csi.Id);
                    }
                }

                // Marking the entry Deleted removes the region row on the SaveChanges below, once
                // its devices point at the default region.
                db.Entry(region).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
                db.SaveChanges();
                result.Success = true;
                //return the deleted region
                result.ReturnObject = new RegionModel(region);

                // Each registered device gets its own Task.Run that is not awaited. The method
                // returns without waiting for these tasks, and their outcomes never reach the
                // Result.
                foreach (Guid scc5NetId in scc5NetWorkers)
                {
                    Task.Run(() =>
                    {
                        new Scc5NetOperation(_logger).ApplyRegionUpdates(scc5NetId);
                    });
                }
                foreach (Guid signId in signWorkers)
                {
                    // A new operation object is created for each sign, and each Csi below gets one
                    // the same way, all sharing this class's logger.
                    Talrato.Management.Business.Operations.MercurySignOperation op = new(_logger);
                    Task.Run(() =>
                    {
                        op.ApplyRegionUpdates(signId);
                    });
                }
                foreach (Guid csiId in csiWorkers)
                {
                    Talrato.Management.Business.Operations.CsiOperation op = new(_logger);
                    Task.Run(() =>
                    {
                        op.ApplyRegionUpdates(csiId);
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }
    }
}
