/*
 * Applies bulk changes to SCC records and reads SCC-related data through the shared `db` context,
 * logging failures with `_logger`. Each bulk method turns a JSON list of id strings into Guids,
 * loads each SCC with the navigation data it needs, changes it, and then calls `SaveChanges` once
 * after the loop. As a result, an exception part way through leaves every change unsaved. Every
 * method returns a `Result` whose `MessageList` holds the base exception message or a validation
 * message. The firmware and region methods also give the caller, through an out dictionary, each
 * SCC's value before the change.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Soft-deletes each listed SCC and resets it to an unregistered state in the Guid.Empty
        /// region, with no assigned firmware and no pending updates. Its certificate row is removed
        /// from the database. An id that is not a Guid or has no SCC row throws, and the catch
        /// block reports it; because `SaveChanges` is never reached, none of the SCCs in the batch
        /// are deleted.
        /// </summary>
        internal Result<List<SccModel>> BulkDeleteSccs(JArray input)
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();

            List<SccModel> sccModels = new List<SccModel>();

            try
            {
                string[] sccIds = input.ToObject<string[]>();

                foreach (string sccId in sccIds)
                {
                    Guid id = Guid.Parse(sccId);

                    Scc scc = db.Scc.Include(e => e.SccUpdate).Include(e => e.SccData).Include(e => e.Codec).Include(e => e.Region).Include(e => e.Certificate).FirstOrDefault(e => e.Id == id);

                    scc.Deleted = true;
                    scc.IsRegistered = false;
                    scc.RegionId = Guid.Empty;
                    // Both the key and the navigation are set so the tracked entity stays
                    // consistent; `First` throws if no region row with Guid.Empty exists.
                    scc.Region = db.Region.First(e => e.Id == Guid.Empty);
                    scc.AssignedFirmwareVersion = "";
                    scc.SccUpdate.Clear();

                    if (scc.Certificate != null)
                    {
                        // Removing the certificate entity deletes its row, and clearing both the
                        // navigation and the key detaches the SCC from it.
                        db.Remove(scc.Certificate);
                        scc.Certificate = null;
                        scc.CertificateId = null;
                    }

                    // The model is built before the SccData statuses are changed below.
                    sccModels.Add(new SccModel(scc));

                    // Only Current rows are reset to Passive.
                    foreach (SccData data in scc.SccData.Where(e => e.Status == (short)SccSettingStatus.Current))
                    {
                        data.Status = (short)SccSettingStatus.Passive;
                    }
                }

                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = sccModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk delete SCC's.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Marks SCCs as registered until the licensed count from the key code is reached. For
        /// example, with `NumSccs` 10, eight registered SCCs and three ids, the first two are
        /// approved (count 8 to 9 to 10). The third then adds the limit message and stops the loop.
        /// Success is true because two models were returned.
        /// </summary>
        internal Result<List<SccModel>> BulkApproveSccs(JArray input)
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();

            List<SccModel> sccModels = new List<SccModel>();

            try
            {
                KeyCodeModel keyCode = GetKeyCode();
                // Counts only registered, non-deleted SCCs, which is the figure compared with the
                // licence limit.
                int numberOfSccs = db.Scc.Count(e => e.IsRegistered && !e.Deleted);

                var sccIds = input.ToObject<string[]>();

                foreach (var id in sccIds)
                {
                    if (numberOfSccs < keyCode.NumSccs)
                    {
                        Guid sccId = Guid.Parse(id);

                        var scc = db.Scc.Include(e => e.Region).Include(e => e.Codec).FirstOrDefault(e => e.Id == sccId);

                        scc.IsRegistered = true;

                        sccModels.Add(new SccModel(scc));

                        // The counter goes up for every processed id, whether or not that SCC was
                        // already registered.
                        numberOfSccs++;
                    }
                    else
                    {
                        result.MessageList.Add("The maximum number of SCC's has been reached.");
                        break;
                    }
                }

                // Approvals made before the limit was reached are still saved.
                db.SaveChanges();

                result.Success = sccModels.Count > 0;
                result.ReturnObject = sccModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk approve SCC's.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Assigns one firmware to each listed SCC whose hardware `Version` equals the firmware's
        /// `Version`. SCCs that do not match are skipped silently: they are left out of the
        /// returned list and out of `firmwareBeforeChange`. The out dictionary maps each changed
        /// SCC id to its previous `AssignedFirmwareVersion`.
        /// </summary>
        internal Result<List<SccModel>> BulkAssignSccFirmware(JObject input, out Dictionary<Guid, string> firmwareBeforeChange)
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();

            List<SccModel> sccModels = new List<SccModel>();

            firmwareBeforeChange = new Dictionary<Guid, string>();

            try
            {
                string[] sccIds = input["sccIds"].ToObject<string[]>();
                // `firmwareId` is read through `ToString` and `int.Parse`, so a JSON number and a
                // numeric string both work.
                int firmwareId = int.Parse(input["firmwareId"].ToString());

                var firmware = db.Firmware.FirstOrDefault(e => e.Id == firmwareId);

                if (firmware == null)
                {
                    // An unknown firmware returns early with an empty list and `Success` left
                    // unset.
                    result.MessageList.Add("Firmware not found");
                    result.ReturnObject = sccModels;
                    return result;
                }

                foreach (string sccId in sccIds)
                {
                    Guid id = Guid.Parse(sccId);

                    var scc = db.Scc.Include(e => e.SccUpdate).Include(e => e.Region).Include(e => e.Codec).FirstOrDefault(e => e.Id == id);

                    if (scc.Version == firmware.Version)
                    {
                        firmwareBeforeChange[id] = scc.AssignedFirmwareVersion;

                        // The stored value is the firmware's `Display` text, not its id or
                        // version.
                        scc.AssignedFirmwareVersion = firmware.Display;

                        scc.HandleFirmwareUpdates();

                        sccModels.Add(new SccModel(scc));
                    }
                }

                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = sccModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk assign SCC firmware.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            // Set again after the catch so that on failure the caller still gets the models built
            // before the exception, even though nothing was saved.
            result.ReturnObject = sccModels;

            return result;
        }

        /// <summary>
        /// Moves each listed SCC to the given region. When the region really changes, the SCC's
        /// pending codec-setting updates are rebuilt for the new region. `regionsBeforeChange`
        /// records the old region of every listed SCC, including those already in the target
        /// region.
        /// </summary>
        internal Result<List<SccModel>> BulkUpdateSccRegion(JObject input, out Dictionary<Guid, RegionModel> regionsBeforeChange)
        {
            Result<List<SccModel>> result = new Result<List<SccModel>>();

            List<SccModel> sccModels = new List<SccModel>();

            regionsBeforeChange = new Dictionary<Guid, RegionModel>();

            try
            {
                string[] sccIds = input["sccIds"].ToObject<string[]>();
                Guid regionId = Guid.Parse(input["regionId"].ToString());

                var region = db.Region.FirstOrDefault(e => e.Id == regionId);

                if (region == null)
                {
                    result.MessageList.Add("Region not found");
                    result.ReturnObject = sccModels;
                    return result;
                }

                foreach (string sccId in sccIds)
                {
                    Guid id = Guid.Parse(sccId);

                    var scc = db.Scc.Include(e => e.SccUpdate).Include(e => e.Region).Include(e => e.Codec).FirstOrDefault(e => e.Id == id);

                    //remember the region of the scc before the change.
                    regionsBeforeChange[scc.Id] = new RegionModel(scc.Region);

                    // Captured before the assignment, because the comparison would always be false
                    // afterwards.
                    bool regionChanged = scc.RegionId != regionId;

                    // Set before the loop below so the `CodecData` query checks against the new
                    // region.
                    scc.RegionId = regionId;

                    if (regionChanged)
                    {
                        // Pending codec-setting updates for the old region are dropped with
                        // `ToList` first, so the collection is not changed while it is being
                        // enumerated.
                        var updates = scc.SccUpdate.Where(e => !e.Deleted && e.UpdateType == (short)UpdateType.CodecSetting).ToList();

                        foreach (var update in updates)
                        {
                            scc.SccUpdate.Remove(update);
                        }

                        var settings = db.CodecSetting.Where(e => !e.Deleted && e.CodecId == scc.CodecId).ToList();

                        foreach (CodecSetting setting in settings)
                        {
                            // A setting is queued only if the new region defines non-deleted codec
                            // data for it.
                            if (db.CodecData.Any(e => e.CodecSettingId == setting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                            {
                                // Password settings are always queued, and other settings only
                                // when the device is not SccGen2.
                                if (setting.IsPassword || scc.Version != (short)HardwareVersion.SccGen2)
                                {
                                    scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, setting.Id));
                                }
                            }
                        }

                        //always add these
                        scc.AddUpdate(UpdateType.SccUsername);
                        scc.AddUpdate(UpdateType.SccPassword);

                        // `Updated` is true only when no update of any type is left pending after
                        // the rebuild.
                        scc.Updated = scc.SccUpdate.Count == 0;
                    }

                    SccModel sccModel = new SccModel(scc);

                    // The name is read from the database by the new `RegionId` instead of
                    // `scc.Region`, which was loaded with the old region.
                    sccModel.RegionName = db.Region.FirstOrDefault(e => e.Id == scc.RegionId).Name;

                    sccModels.Add(sccModel);
                }

                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = sccModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to bulk update SCC region.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Returns every non-deleted codec ordered by `Type`, each wrapped in a `CodecModel`.
        /// </summary>
        internal Result<List<CodecModel>> GetCodecs()
        {
            Result<List<CodecModel>> result = new Result<List<CodecModel>>();

            try
            {
                List<Codec> codecs = db.Codec.Where(e => !e.Deleted).OrderBy(e => e.Type).ToList();

                List<CodecModel> codecModels = new List<CodecModel>();

                foreach (Codec codec in codecs)
                {
                    codecModels.Add(new CodecModel(codec));
                }

                result.Success = true;
                result.ReturnObject = codecModels;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get CODEC's.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the SCC's non-deleted log files, newest first, limited to the filter's time
        /// window. Both bounds are inclusive, and a missing bound leaves that side open.
        /// </summary>
        internal Result<List<LogFile>> GetSccLogFiles(Guid id, SccLogSearchFilter filter)
        {
            Result<List<LogFile>> result = new Result<List<LogFile>>();

            try
            {
                // `Init` runs before `StartTime` and `EndTime` are read, so the branches below see
                // its adjusted values.
                filter.Init();

                List<LogFile> logs;

                if (filter.StartTime.HasValue && filter.EndTime.HasValue)
                {
                    logs = db.LogFile.Where(e => !e.Deleted && e.SccId.Equals(id) && e.DateCreated >= filter.StartTime && e.DateCreated <= filter.EndTime).OrderByDescending(e => e.DateCreated).ToList();
                }
                else if (filter.StartTime.HasValue)
                {
                    logs = db.LogFile.Where(e => !e.Deleted && e.SccId.Equals(id) && e.DateCreated >= filter.StartTime).OrderByDescending(e => e.DateCreated).ToList();
                }
                else if (filter.EndTime.HasValue)
                {
                    logs = db.LogFile.Where(e => !e.Deleted && e.SccId.Equals(id) && e.DateCreated <= filter.EndTime).OrderByDescending(e => e.DateCreated).ToList();
                }
                else
                {
                    logs = db.LogFile.Where(e => !e.Deleted && e.SccId.Equals(id)).OrderByDescending(e => e.DateCreated).ToList();
                }

                result.Success = true;
                result.ReturnObject = logs;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to Get SCC log files.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the SCC's current, non-deleted data for its present codec, ordered by setting id
        /// and then newest first. Entries whose setting name matches a non-password codec setting
        /// with a non-empty regional value for the SCC's region and codec are left out. For
        /// example, if the region gives setting "A" a value, the SCC's "A" entry is not returned.
        /// An unknown SCC id or a deleted codec throws, and the list comes back empty.
        /// </summary>
        internal Result<List<SccDataModel>> GetCurrentSccData(Guid id)
        {
            Result<List<SccDataModel>> result = new Result<List<SccDataModel>>();

            List<SccDataModel> dataModels = new List<SccDataModel>();

            try
            {
                var scc = db.Scc.FirstOrDefault(e => e.Id == id);

                List<SccData> sccDataList = db.SccData.Include(e => e.Setting).Where(e => e.SccId == id && !e.Deleted && e.Status == (short)SccSettingStatus.Current && e.CodecId == scc.CodecId).OrderBy(e => e.SettingId).ThenByDescending(e => e.DateCreated).ToList();

                // `First` throws when the SCC's codec is deleted or missing, and the catch block
                // reports it.
                var codec = db.Codec.First(e => !e.Deleted && e.Id == scc.CodecId);

                List<CodecData> codecData = db.CodecData.Include(e => e.CodecSetting).Where(e => !e.Deleted && !e.CodecSetting.Deleted && e.RegionId == scc.RegionId && !e.CodecSetting.IsPassword && e.CodecSetting.CodecId == scc.CodecId && e.Value != "").ToList();

                foreach (SccData data in sccDataList)
                {
                    var addedSetting = codecData.FirstOrDefault(e => e.CodecSetting.Name == data.Setting.Name);

                    if (addedSetting == null)
                    {
                        dataModels.Add(new SccDataModel(data, codec.Type));
                    }
                }

                db.SaveChanges();

                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get current SCC data.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            // Assigned outside the try, so a failure still returns a list, empty or partly filled.
            result.ReturnObject = dataModels;

            return result;
        }
    }
}
