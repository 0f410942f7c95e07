/*
 * Manages Mercury sign records by listing, fetching, adding, registering, editing and
 * soft-deleting them through the shared db context. Each outcome is wrapped in a Result whose
 * Success flag is set only on the normal path, while exception base messages go to MessageList.
 * Deletion only sets a Deleted flag, so the lookup queries filter on it, and AddMercurySign can
 * revive a deleted record with the same MAC address. Work that talks to the device itself is
 * handed to MercurySignOperation, mostly on background tasks started after the database changes
 * are saved.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Data.CustomModels;
using System.Linq;
using System.Security.Claims;
using static Talrato.Fms.Data.Utils.Enums;
using Talrato.Fms.Common;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using SharpCompress;
using System.Threading.Tasks;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Returns non-deleted signs ordered by name, with Region and DeviceUpdate loaded. For each
        /// registered sign it starts a background firmware refresh, plus a serial-number refresh
        /// when the serial is empty and the stored firmware passes VersionAtLeast(1, 5, 1). The
        /// models are built before those tasks are started, so the returned list holds the values
        /// as read here.
        /// </summary>
        internal Result<List<MercurySignModel>> GetMercurySigns()
        {
            Result<List<MercurySignModel>> result = new Result<List<MercurySignModel>>();

            List<MercurySignModel> signModels = new List<MercurySignModel>();
            try
            {
                List<MercurySign> signs = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => !e.Deleted).OrderBy(e => e.Name).ToList();
                foreach (MercurySign sign in signs)
                {
                    signModels.Add(new MercurySignModel(sign));
                    if (sign.IsRegistered)
                    {
                        Task.Run(() => { new MercurySignOperation(_logger).UpdateFirmwareVersion(sign.Id); });
                        // The check uses the firmware version already stored on the record, not
                        // one the firmware refresh just started may fetch.
                        if (string.IsNullOrEmpty(sign.SerialNumber) && !string.IsNullOrEmpty(sign.FirmwareVersion) && sign.FirmwareVersion.VersionAtLeast(1, 5, 1))
                        {
                            Task.Run(() => { new MercurySignOperation(_logger).UpdateSerialNumber(sign.Id); });
                        }
                    }
                }
                result.ReturnObject = signModels;
                result.Success = true;
            }
            catch (Exception e)
            {
                // On failure Success is never set in this method, and the caller gets the base
                // exception's message instead of a list.
                _logger.LogError(e.GetBaseException(), "Failed to get Mercury Sign list.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Unlike GetMercurySigns, this also returns deleted signs, does not load DeviceUpdate and
        /// starts no background work.
        /// </summary>
        internal Result<List<MercurySignModel>> GetAllMercurySigns()
        {
            Result<List<MercurySignModel>> result = new Result<List<MercurySignModel>>();

            List<MercurySignModel> signModels = new List<MercurySignModel>();
            try
            {
                List<MercurySign> signs = db.MercurySign.Include(e => e.Region).OrderBy(e => e.Name).ToList();
                foreach (MercurySign sign in signs)
                {
                    signModels.Add(new MercurySignModel(sign));
                }
                result.ReturnObject = signModels;
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get Mercury Sign list.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }

        internal Result<MercurySignModel> GetMercurySign(Guid id)
        {
            Result<MercurySignModel> result = new Result<MercurySignModel>();

            try
            {
                // First throws when no non-deleted sign has this id, and the catch turns that into
                // an unsuccessful result with a message rather than a null ReturnObject.
                MercurySign sign = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Id == id && !e.Deleted).First();
                result.ReturnObject = new MercurySignModel(sign);
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get Mercury Sign.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }


        /// <summary>
        /// Adds a sign after a duplicate-MAC check and a licence-count check, either reviving a
        /// soft-deleted record with the same MAC or creating a new one.
        /// </summary>
        internal Result<MercurySignModel> AddMercurySign(MercurySignModel sign)
        {
            Result<MercurySignModel> result = new Result<MercurySignModel>();

            try
            {
                // Only non-deleted signs count as duplicates, and an empty or null MAC skips the
                // check entirely, so several signs without a MAC can be added.
                if (!string.IsNullOrEmpty(sign.MacAddress) && db.MercurySign.Any(e => e.MacAddress == sign.MacAddress && !e.Deleted))
                {
                    result.MessageList.Add($"A Mercury Sign with MAC address {sign.MacAddress} already exists");
                }
                else
                {
                    // Deleted signs are not counted. With NumMercurySigns at 10, nine existing
                    // signs allow one more add, while ten existing signs reject it.
                    int numSigns = db.MercurySign.Count(e => !e.Deleted);
                    KeyCodeModel keyCodeModel = GetKeyCode();
                    if (numSigns >= keyCodeModel.NumMercurySigns)
                    {
                        result.MessageList.Add("The maximum number of Mercury Signs has been reached.");
                    }
                    else
                    {
                        // First throws if no region has this id, which ends in the catch before
                        // anything is saved.
                        Region region = db.Region.First(e => e.Id == sign.RegionId);

                        MercurySign signUpdate = null;
                        if (!string.IsNullOrEmpty(sign.MacAddress))
                        {
                            // Reusing a soft-deleted record with the same MAC keeps its existing
                            // Id instead of creating a second row for that address.
                            signUpdate = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).FirstOrDefault(e => e.MacAddress == sign.MacAddress && e.Deleted);
                        }
                        if (signUpdate != null)
                        {
                            signUpdate.Deleted = false;
                            signUpdate.IpAddress = sign.IpAddress;
                            signUpdate.Name = sign.DeviceName;
                            signUpdate.RegionId = sign.RegionId;
                            signUpdate.Region = region;
                            signUpdate.Trusted = sign.Trusted;
                            // The revived sign is marked unregistered and its pending updates are
                            // cleared, so it must be registered again. Its MacAddress is left as
                            // is because it already matched.
                            signUpdate.IsRegistered = false;
                            signUpdate.RemoveAllUpdates(db);
                            db.SaveChanges();
                            result.ReturnObject = new MercurySignModel(signUpdate);
                            result.Success = true;
                        }
                        else
                        {
                            // A new record gets a fresh Guid. IsRegistered is not assigned here,
                            // so it keeps the entity's default.
                            signUpdate = new MercurySign();
                            signUpdate.Deleted = false;
                            signUpdate.Id = Guid.NewGuid();
                            signUpdate.IpAddress = sign.IpAddress;
                            signUpdate.MacAddress = sign.MacAddress;
                            signUpdate.Name = sign.DeviceName;
                            signUpdate.Trusted = sign.Trusted;
                            signUpdate.RegionId = sign.RegionId;
                            signUpdate.Region = region;

                            db.Add(signUpdate);
                            db.SaveChanges();

                            result.ReturnObject = new MercurySignModel(signUpdate);
                            result.Success = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create Mercury Sign.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Stores the username and encrypted password, then hands the sign's id to
        /// MercurySignOperation. The credentials are saved first because the operation receives
        /// only the id.
        /// </summary>
        internal Result<MercurySignModel> RegisterMercurySign(MercurySignModel signModel)
        {
            Result<MercurySignModel> result = new Result<MercurySignModel>();
            try
            {
                MercurySign sign = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Id == signModel.Id && !e.Deleted).First();

                sign.Username = signModel.Username;
                sign.Password = Crypto.Encrypt(signModel.Password);
                db.SaveChanges();

                MercurySignOperation op = new MercurySignOperation(_logger);

                // A region with Mercury admin credentials runs SetCredentials, while any other
                // region only runs TestConnection. Reading opResult.Result below waits for this
                // task, so registration blocks until the device operation finishes.
                var opResult = Task.Run(() => { if (sign.Region.HasMercuryAdminCredentials) return op.SetCredentials(sign.Id, true, true, true); else return op.TestConnection(sign.Id); });
                // ReturnObject is copied from the operation even when it fails, and the cast
                // expects that object to be a MercurySignModel.
                result.ReturnObject = (MercurySignModel)opResult.Result.ReturnObject;

                if (opResult.Result.Success)
                {
                    result.Success = true;

                    if (sign.Region.HasMercuryApiCredentials)
                    {
                        // The sign is reloaded in a separate context from SccContext.GetDb and
                        // given a RegionApiCredentials update with -1 as its second argument.
                        // After that is saved, RetryUpdates is started in the background for the
                        // sign.
                        using (SccContext context = SccContext.GetDb())
                        {
                            sign = context.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Id == signModel.Id && !e.Deleted).First();
                            sign.AddUpdate(UpdateType.RegionApiCredentials, -1);
                            context.SaveChanges();
                            Task.Run(() => { new MercurySignOperation(_logger).RetryUpdates(sign.Id); });
                        }
                    }
                }
                else
                {
                    result.MessageList.AddRange(opResult.Result.MessageList);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to register Mercury Sign.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// The out parameter receives a snapshot of the sign taken before any change, for the
        /// caller to compare with the result. This lookup does not filter on Deleted.
        /// </summary>
        internal Result<MercurySignModel> EditMercurySign(MercurySignModel sign, out MercurySignModel mercurySignBeforeChange)
        {
            bool regionChange = false;
            // Assigned first so the out parameter is set even when the lookup throws.
            mercurySignBeforeChange = null;
            Result<MercurySignModel> result = new Result<MercurySignModel>();
            try
            {
                MercurySign signUpdate = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Id == sign.Id).First();
                mercurySignBeforeChange = new MercurySignModel(signUpdate);
                // A region change on a registered sign marks it unregistered and queues region
                // updates. An unregistered sign just takes the new region.
                if (signUpdate.RegionId != sign.RegionId)
                {
                    signUpdate.RegionId = sign.RegionId;
                    signUpdate.Region = db.Region.First(e => e.Id == sign.RegionId);
                    if (signUpdate.IsRegistered)
                    {
                        signUpdate.IsRegistered = false;
                        regionChange = true;
                        signUpdate.AddRegionUpdates();
                    }
                }
                signUpdate.IpAddress = sign.IpAddress;
                signUpdate.Name = sign.DeviceName;
                signUpdate.Trusted = sign.Trusted;

                db.SaveChanges();

                result.ReturnObject = new MercurySignModel(signUpdate);

                result.Success = true;

                if (regionChange)
                {
                    MercurySignOperation op = new MercurySignOperation(_logger);
                    // This starts only after SaveChanges, so the new region and queued updates are
                    // stored before the background work begins for this id.
                    Task.Run(() => { op.ApplyRegionUpdates(signUpdate.Id); });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to edit Mercury Sign.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Soft-deletes the sign and removes its pending updates. The row is kept so AddMercurySign
        /// can later revive it by MAC, and the returned model shows the deleted state.
        /// </summary>
        internal Result<MercurySignModel> DeleteMercurySign(Guid id)
        {
            Result<MercurySignModel> result = new Result<MercurySignModel>();

            try
            {

                MercurySign sign = db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Id == id).First();
                sign.Deleted = true;
                sign.RemoveAllUpdates(db);
                db.SaveChanges();

                result.Success = true;

                result.ReturnObject = new MercurySignModel(sign);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to delete Mercury Sign.");
                result.MessageList.Add(e.GetBaseException().Message);
            }

            return result;
        }
    }
}
