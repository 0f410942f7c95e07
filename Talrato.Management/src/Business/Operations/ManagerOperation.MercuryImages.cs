/*
 * Manages certificate authorities, images and CSI records through the shared `db` context. Each
 * method catches its own exceptions, logs the base exception and returns a `Result` carrying that
 * message with `Success` left false, except `GetMercuryImageContent`, which returns null instead.
 * Saved changes to authorities or images are followed by `MercurySign.AddUpdateToAll` with the
 * matching update type. The two bulk sync methods load every row into memory, push that one
 * snapshot to each requested sign on its own task, wait for all of them, and then merge the
 * per-sign outcomes. `AddCsi` reuses a soft-deleted row with the same MAC address before it
 * creates a new one.
 */
namespace Talrato.Management.Business.Operations
{
    using Talrato.Fms.Data.CustomModels;
    using Talrato.Fms.Data.Models;
    using Talrato.Fms.Data.Utils;
    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json.Linq;
    using System.Text;

    public partial class ManagerOperation
    {
        /// <summary>
        /// If no row has the id, `First` throws, and the caller gets a failed result whose message
        /// is the base exception text.
        /// </summary>
        internal Result<MercuryCertificateAuthorityModel> DeleteMercuryCertificateAuthority(int id)
        {
            var result = new Result<MercuryCertificateAuthorityModel>();

            try
            {
                var toRemove = db.MercuryCertificateAuthority.First(e => e.Id == id);
                db.Remove(toRemove);
                db.SaveChanges();
                result.ReturnObject = new MercuryCertificateAuthorityModel(toRemove);
                result.Success = true;
                // Runs only after the delete is saved. `Success` is already true here, so an
                // exception from this call leaves a successful result that also carries an error
                // message.
                MercurySign.AddUpdateToAll(db, Enums.UpdateType.CertificateAuthorities);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to delete Mercury Certificate Authority");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        internal Result<List<MercurySignOpModel>> BulkSyncMercuryCertificateAuthorities(JArray input)
        {
            var result = new Result<List<MercurySignOpModel>>
            {
                ReturnObject = new List<MercurySignOpModel>()
            };

            try
            {
                var tasks = new List<Task<MercurySignOpModel>>();
                var cas = new List<MercuryCertificateAuthorityModel>();

                // Every authority is converted once, and this one list is handed to every push
                // task, so each sign receives the same set.
                foreach (var ca in db.MercuryCertificateAuthority.ToList())
                {
                    cas.Add(new MercuryCertificateAuthorityModel(ca));
                }

                // The input must be a JSON array of strings. A bad GUID makes `Guid.Parse` throw
                // inside the loop; tasks started for earlier ids keep running, but nothing waits
                // for them and their results are not collected.
                var signIds = input.ToObject<string[]>();

                foreach (var id in signIds)
                {
                    var signId = Guid.Parse(id);
                    var op = new MercurySignOperation(_logger);
                    // `signId` and `op` are declared inside the loop, so each lambda captures its
                    // own sign id and its own operation instance.
                    tasks.Add(Task.Run(() => op.PushCertificateAuthorities(signId, cas)));
                }

                // `ToArray` on a list never returns null, so this pattern always matches; it only
                // supplies the `Task[]` that `WaitAll` needs.
                if (tasks.ToArray() is Task[] taskArray)
                {
                    // Blocks until every push has finished. If any task throws, `WaitAll` throws,
                    // the catch below reports it, and no per-sign results are added.
                    Task.WaitAll(taskArray);

                    bool success = true;

                    foreach (var task in tasks)
                    {
                        // A push that returns null is counted as a communication failure rather
                        // than a failed operation, so it adds no entry to `ReturnObject`.
                        if (task.Result is not null)
                        {
                            result.ReturnObject.Add(task.Result);

                            if (!task.Result.Succeeded)
                            {
                                success = false;
                                result.MessageList.Add(task.Result.ErrorMessage);
                            }
                        }
                        else
                        {
                            success = false;
                            result.MessageList.Add("Failed to communicate with Mercury Sign");
                        }
                    }

                    // With an empty id array nothing runs. The result then has an empty list, no
                    // messages and `Success` false.
                    if (tasks.Count > 0)
                    {
                        result.Success = success;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to upload Mercury Certificate Authorites");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        internal Result<List<MercuryImageModel>> GetMercuryImages()
        {
            var result = new Result<List<MercuryImageModel>>();

            try
            {
                var models = new List<MercuryImageModel>();

                foreach (var entry in db.MercuryImage.ToList())
                {
                    models.Add(new MercuryImageModel(entry));
                }

                result.ReturnObject = models;
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get Mercury Sign Image list.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        /// <summary>
        /// `contentType` is set before the try so the out parameter has a value even on failure.
        /// The content row is looked up by the image's own id, so the two tables share their key
        /// values.
        /// </summary>
        internal byte[]? GetMercuryImageContent(int id, out string? contentType)
        {
            byte[]? bytes = null;
            contentType = "";

            try
            {
                var image = db.MercuryImage.First(e => e.Id == id);
                var content = db.MercuryImageContent.First(e => e.Id == id);
                // Chooses the type by substring. For example, "logo.png" gives image/png, and
                // "photo.gif" or any other name without ".png" gives image/jpeg.
                contentType = image.Filename.Contains(".png") ? "image/png" : "image/jpeg";
                bytes = content.Image;
            }
            catch (Exception e)
            {
                // No message reaches the caller here; a null return is the only sign of failure.
                _logger.LogError(e.GetBaseException(), "Failed to get Mercury Sign Image");
            }

            return bytes;
        }

        internal Result<MercuryImageModel> UploadMercuryImage(IFormFile imageFile)
        {
            var result = new Result<MercuryImageModel>();

            try
            {
                byte[]? imageBytes = null;
                var filename = imageFile.FileName;

                // Reads the whole upload into memory, because the same byte array is later
                // decoded, stored and hashed.
                using (var stream = imageFile.OpenReadStream())
                {
                    using var ms = new System.IO.MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    imageBytes = ms.ToArray();
                }

                // The bytes are decoded as UTF-8 only to search them as text. The upload is
                // refused when both an opening and a closing svg tag appear anywhere in it.
                var content = Encoding.UTF8.GetString(imageBytes);

                if (content.Contains("<svg") && content.Contains("</svg>"))
                {
                    result.MessageList.Add("Invalid file format");
                    _logger.LogError("Attempt to upload SVG file");
                    return result;
                }

                // The file name is the key. Uploading a name that already exists replaces that
                // row's content instead of adding a second image. The existing content is loaded
                // so the assignment below replaces the tracked navigation.
                var image = db.MercuryImage.Include(e => e.MercuryImageContent).FirstOrDefault(e => e.Filename == filename);

                if (image == null)
                {
                    image = new MercuryImage()
                    {
                        Filename = filename,
                    };
                    db.Add(image);
                }

                image.MercuryImageContent = new MercuryImageContent()
                {
                    Image = imageBytes
                };

                // The hash is recomputed on every upload from the bytes being saved, so it is
                // stored in the same `SaveChanges` as the new content.
                image.Hash = Talrato.Fms.Common.Crypto.Hash(image.MercuryImageContent.Image);

                db.SaveChanges();

                result.ReturnObject = new MercuryImageModel(image);
                result.Success = true;

                // As with deletion, this runs after `Success` is set, so an exception here yields
                // a successful result that also has a message.
                MercurySign.AddUpdateToAll(db, Enums.UpdateType.MercuryImageList);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to upload Mercury Image.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        internal Result<MercuryImageModel> DeleteMercuryImage(int id)
        {
            var result = new Result<MercuryImageModel>();

            try
            {
                // The content row goes with the image only when it is loaded: the database has no
                // foreign key to cascade the delete.
                var toRemove = db.MercuryImage.Include(e => e.MercuryImageContent).First(e => e.Id == id);
                // If no image has the id, `First` above throws, and nothing is removed.
                db.Remove(toRemove);
                db.SaveChanges();
                result.ReturnObject = new MercuryImageModel(toRemove);
                result.Success = true;
                // The update is queued only after the delete has been saved.
                MercurySign.AddUpdateToAll(db, Enums.UpdateType.MercuryImageList);
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to delete Mercury Image");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        internal Result<List<MercurySignOpModel>> BulkSyncMercuryImages(JArray input)
        {
            var result = new Result<List<MercurySignOpModel>>
            {
                ReturnObject = new List<MercurySignOpModel>()
            };

            try
            {
                var tasks = new List<Task<MercurySignOpModel>>();
                var images = new List<MercuryImage>();

                foreach (var image in db.MercuryImage.ToList())
                {
                    // Runs one query per image to attach its content by matching id. If any image
                    // has no content row, `First` throws and the sync fails before any sign is
                    // contacted.
                    image.MercuryImageContent = db.MercuryImageContent.First(e => e.Id == image.Id);
                    images.Add(image);
                }

                var signIds = input.ToObject<string[]>();

                foreach (var id in signIds)
                {
                    var signId = Guid.Parse(id);
                    var op = new MercurySignOperation(_logger);
                    // All tasks share the same tracked entity list, content bytes included, and
                    // only read from it while pushing.
                    tasks.Add(Task.Run(() => op.PushImageList(signId, images)));
                }

                if (tasks.ToArray() is Task[] taskArray)
                {
                    Task.WaitAll(taskArray);

                    bool success = true;

                    foreach (var task in tasks)
                    {
                        if (task.Result is not null)
                        {
                            result.ReturnObject.Add(task.Result);

                            if (!task.Result.Succeeded)
                            {
                                success = false;
                                result.MessageList.Add(task.Result.ErrorMessage);
                            }
                        }
                        else
                        {
                            success = false;
                            result.MessageList.Add("Failed to communicate with Mercury Sign");
                        }
                    }

                    if (tasks.Count > 0)
                    {
                        result.Success = success;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to upload Mercury Images");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns the non-deleted CSIs ordered by name. For each registered one it also starts
        /// fire-and-forget background refreshes. Those tasks are not awaited, so the returned
        /// models hold the values loaded before any refresh, and failures in the tasks are not
        /// reported in this result.
        /// </summary>
        internal Result<List<CsiModel>> GetCsis()
        {
            var result = new Result<List<CsiModel>>();
            var models = new List<CsiModel>();

            try
            {
                var csis = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.Deleted == false)
                                 .OrderBy(e => e.Name).ToList();

                foreach (var csi in csis)
                {
                    models.Add(new CsiModel(csi));

                    if (csi.IsRegistered)
                    {
                        // Each task creates its own `CsiOperation` and passes only the id, so it
                        // does not touch this request's `db` context.
                        Task.Run(() =>
                        {
                            var op = new CsiOperation(_logger);
                            op.UpdateFirmwareVersion(csi.Id);
                        });

                        // Fetches a serial number only when none is stored, a firmware version is
                        // known, and that version is at least 1.3.0; for example, "1.2.9" is
                        // skipped and "1.3.0" triggers a fetch. The check uses the version loaded
                        // here, not one the parallel refresh may produce.
                        if (String.IsNullOrEmpty(csi.SerialNumber) && !String.IsNullOrEmpty(csi.FirmwareVersion) &&
                            SccUtils.VersionAtLeast(csi.FirmwareVersion, 1, 3, 0))
                        {
                            Task.Run(() =>
                            {
                                var op = new CsiOperation(_logger);
                                op.UpdateSerialNumber(csi.Id);
                            });
                        }
                    }
                }

                result.ReturnObject = models;
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get CSI list.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        /// <summary>
        /// Unlike `GetCsis`, this includes soft-deleted rows, sorts by region name and then by
        /// name, and does not load `DeviceUpdate`.
        /// </summary>
        internal Result<List<CsiModel>> GetAllCsis()
        {
            var result = new Result<List<CsiModel>>();
            var models = new List<CsiModel>();

            try
            {
                var csis = db.Csi.Include(e => e.Region).OrderBy(e => e.Region.Name).ThenBy(e => e.Name).ToList();

                foreach (var csi in csis)
                {
                    models.Add(new CsiModel(csi));
                }

                result.ReturnObject = models;
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get all CSI's.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        internal Result<CsiModel> GetCsi(Guid id)
        {
            var result = new Result<CsiModel>();

            try
            {
                // A soft-deleted CSI is handled like a missing one: `First` throws and the result
                // fails.
                var csi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).First(e => e.Id == id && !e.Deleted);
                result.ReturnObject = new CsiModel(csi);
                result.Success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to get CSI.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }

        /// <summary>
        /// Checks run in this order: MAC uniqueness among active rows, then the licence count, then
        /// reuse of a deleted row with the same MAC. A duplicate MAC is rejected before the count
        /// limit is checked.
        /// </summary>
        internal Result<CsiModel> AddCsi(CsiModel csi)
        {
            var result = new Result<CsiModel>();

            try
            {
                if (!string.IsNullOrEmpty(csi.MacAddress))
                {
                    if (db.Csi.Any(e => e.MacAddress == csi.MacAddress && !e.Deleted))
                    {
                        result.MessageList.Add("A CSI with MAC address " + csi.MacAddress + " already exists");
                        return result;
                    }
                }

                // Counts only active rows against `NumCsis`. For example, with a limit of 10 and
                // 10 active rows, the add is refused even when it would revive a deleted row.
                var curCounts = db.Csi.Count(e => !e.Deleted);
                var keyCode = GetKeyCode();

                if (curCounts >= keyCode.NumCsis)
                {
                    // Leaves `Success` false with no exception, so nothing is logged.
                    result.MessageList.Add("The maximum number of CSI's has been reached.");
                }
                else
                {
                    Csi? deletedCsi = null;

                    if (!string.IsNullOrEmpty(csi.MacAddress))
                    {
                        // Reuse is possible only when a MAC is given. Without one, a new row is
                        // always created.
                        deletedCsi = db.Csi.Include(e => e.Region).Include(e => e.DeviceUpdate).FirstOrDefault(e => e.MacAddress == csi.MacAddress && e.Deleted);

                    }

                    if (deletedCsi != null)
                    {
                        // The revived row keeps its original `Id` and `MacAddress`. Registration
                        // is reset and `RemoveAllUpdates` clears its pending updates before the
                        // save.
                        deletedCsi.Deleted = false;
                        deletedCsi.IsRegistered = false;
                        deletedCsi.RegionId = csi.RegionId;
                        deletedCsi.IpAddress = csi.IpAddress;
                        deletedCsi.Name = csi.Name;
                        deletedCsi.Trusted = csi.Trusted;
                        deletedCsi.RemoveAllUpdates(db);
                        db.SaveChanges();
                        // The region is loaded again after the save because `RegionId` may have
                        // changed and the model reads the `Region` navigation.
                        deletedCsi.Region = db.Region.FirstOrDefault(e => e.Id == deletedCsi.RegionId);
                        result.ReturnObject = new CsiModel(deletedCsi);
                        result.Success = true;
                    }
                    else
                    {
                        // The id is generated here rather than by the database. `IsRegistered` and
                        // `SerialNumber` keep their defaults until the device registers.
                        var newCsi = new Csi
                        {
                            Deleted = false,
                            Id = Guid.NewGuid(),
                            RegionId = csi.RegionId,
                            IpAddress = csi.IpAddress,
                            MacAddress = csi.MacAddress,
                            Name = csi.Name,
                            Trusted = csi.Trusted,
                        };

                        db.Add(newCsi);
                        db.SaveChanges();
                        newCsi.Region = db.Region.FirstOrDefault(e => e.Id == newCsi.RegionId);
                        result.ReturnObject = new CsiModel(newCsi);
                        result.Success = true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.GetBaseException(), "Failed to create CSI.");
                result.MessageList.Add($"{e.GetBaseException().Message}");
            }

            return result;
        }
    }
}
