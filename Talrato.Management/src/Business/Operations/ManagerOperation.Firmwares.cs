/*
 * Manages firmware records through the shared database context `db`: uploading a new version,
 * deleting one, returning a stored file's bytes and listing firmware batches. An upload reads the
 * uploaded .bin archive (or, for an .s19 file, the file name) to build a Firmware entity. It
 * rejects versions that already exist, stores the file content and assigns the version to the
 * listed SCCs whose hardware matches. Deletion refuses SCC Gen4 firmware that is still assigned to
 * a non-deleted SCC, matching on the Display text that the upload writes into
 * AssignedFirmwareVersion. Each method reports problems through the Result's MessageList instead
 * of throwing, and logs any exception it catches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using static Talrato.Fms.Data.Utils.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Talrato.Management.Business.Operations;

public partial class ManagerOperation
{   
    #region FIRMWARE

    
    /// <summary>
    /// Uploads a new active firmware version
    /// </summary>
    internal Result<FirmwareModel> UploadFirmware(ICollection<Microsoft.AspNetCore.Http.IFormFile> file,
        string[] sccIds)
    {
        // Success is set only at the end of a complete upload, so every early return below hands
        // back a result that carries only its messages.
        var result = new Result<FirmwareModel>();
        // Set as soon as an entry ending in .data is seen inside firmware.bin, even if parsing it
        // later fails; validData tracks whether parsing succeeded.
        var foundMetadata = false;
        var validData = true;
        try
        {
            // Only the first uploaded file is used; GetFileName drops any path the client sent
            // with the name.
            var fileNameWithExt = System.IO.Path.GetFileName(file.First().FileName);
            string ext = System.IO.Path.GetExtension(fileNameWithExt);
            string[] validExts = new string[] { ".s19", ".bin" };
        
            // Contains is an ordinal, case-sensitive match, so "FW.BIN" is rejected because its
            // extension is ".BIN".
            if(!validExts.Contains(ext))
            {
                result.MessageList.Add("Firmware file extension must be either .bin or .s19");
                return result;
            }


            // A .bin upload is an archive that holds an inner archive entry named firmware.bin,
            // and that inner archive holds the JSON metadata file.
            if (ext.Equals(".bin"))
            {
                using (var stream = file.First().OpenReadStream())
                {
                    SharpCompress.Readers.IReader reader;
                    try
                    {
                        reader = SharpCompress.Readers.ReaderFactory.Open(stream);
                    }
                    catch (Exception)
                    {
                        result.MessageList.Add("Invalid firmware file format.");
                        // Rethrowing reaches the outer catch, which adds the exception's own
                        // message after this friendlier one.
                        throw;
                    }

                    Firmware firmware = new Firmware();
                    while (reader.MoveToNextEntry())
                    {
                        // The entry key must equal "firmware.bin" exactly, so a firmware.bin
                        // inside a subfolder has a different key and is not matched.
                        if (!reader.Entry.IsDirectory && reader.Entry.Key.Equals("firmware.bin"))
                        {
                             using (MemoryStream memS = new MemoryStream())
                             {
                                 //unpack the firmware's .bin file 
                                 reader.WriteEntryTo(memS);
                                 // The inner entry is buffered in memory and rewound so that a
                                 // second reader can open it as an archive from the start.
                                 memS.Position = 0;
                                 SharpCompress.Readers.IReader innerReader;
                                 try
                                 {
                                     innerReader = SharpCompress.Readers.ReaderFactory.Open(memS);
                                 }
                                 catch (Exception)
                                 {
                                     result.MessageList.Add("Invalid firmware file format (2).");
                                     throw;
                                 }

                                 //move through the content of this .bin file
                                 while (innerReader.MoveToNextEntry())
                                 {
                                     // Only the first non-directory entry whose key ends in .data
                                     // is read as metadata; the break after the using block stops
                                     // the search there.
                                     if (!innerReader.Entry.IsDirectory && innerReader.Entry.Key.EndsWith(".data"))
                                     {
                                         foundMetadata = true;

                                         using (MemoryStream metadataStream = new MemoryStream())
                                         {
                                             //get the content of the metadata file
                                             innerReader.WriteEntryTo(metadataStream);
                                             metadataStream.Position = 0;
                                             using (StreamReader streamReader = new StreamReader(metadataStream, System.Text.Encoding.UTF8))
                                             {
                                                 string content = streamReader.ReadToEnd();
                                                 // A body that is not valid JSON throws here, outside
                                                 // the field-level try blocks, and ends the upload
                                                 // through the outer catch.
                                                 JObject data = JObject.Parse(content);

                                                 // Year, Month and Day are parsed separately; a
                                                 // missing key or a value such as Month 13 throws,
                                                 // and the catch turns that into a message.
                                                 try
                                                 {
                                                     //find the firmware's release date, release notes and version number then create the firmware version based on this info

                                                     firmware.ReleaseDate = new DateTime(
                                                         int.Parse(data["ReleaseDate"]["Year"].ToString()),
                                                         int.Parse(data["ReleaseDate"]["Month"].ToString()),
                                                         int.Parse(data["ReleaseDate"]["Day"].ToString()));

                                                 }
                                                 catch
                                                 {
                                                     // Every break in this section leaves the loop over
                                                     // the inner archive's entries; validData = false
                                                     // then makes the method return after the loops.
                                                     result.MessageList.Add(
                                                         "Firmware ReleaseDate field could not be parsed from the metadata.");
                                                     validData = false;
                                                     break;
                                                 }

                                                 // Release notes are optional: if the key is missing,
                                                 // the exception is swallowed and the property keeps
                                                 // whatever value it already had.
                                                 try
                                                 {
                                                     firmware.ReleaseNotes = data["ReleaseNotes"].ToString();
                                                 }
                                                 catch
                                                 {
                                                 }

                                                 try
                                                 {
                                                     // A missing DataVersion key yields null, which
                                                     // selects the older metadata layout; a non-scalar
                                                     // value fails the cast and lands in the Display
                                                     // catch below.
                                                     var dataVersion = (JValue)data["DataVersion"];
                                                     if (dataVersion == null)
                                                     {
                                                         // In the older layout the product is inferred from
                                                         // the Display prefix. For example,
                                                         // "MDVNS-SCC5Net..." fails the first test because of
                                                         // its exclusion, matches the second and becomes
                                                         // Scc5Net, while "MDVNS-SCC..." becomes SccGen4.
                                                         firmware.Display = data["FirmwareVersion"]["Display"].ToString();

                                                         if(firmware.Display.StartsWith("MDVNS-SCC") && !firmware.Display.StartsWith("MDVNS-SCC5Net"))
                                                         {
                                                            firmware.Version = (short)HardwareVersion.SccGen4;
                                                         }
                                                         else if (firmware.Display.StartsWith("MDVNS-Sequencer") || firmware.Display.StartsWith("MDVNS-SCC5Net"))
                                                         {
                                                            firmware.Version = (short)HardwareVersion.Scc5Net;
                                                         }
                                                         else if (firmware.Display.StartsWith("ft-sign"))
                                                         {
                                                            firmware.Version = (short)HardwareVersion.MercurySign;
                                                         }
                                                         else if (firmware.Display.StartsWith("CSI"))
                                                         {
                                                            firmware.Version = (short)HardwareVersion.Csi;
                                                         }
                                                         else
                                                         {
                                                             // A display that matches none of the prefixes gives
                                                             // no product, so the upload is refused.
                                                             result.MessageList.Add("Cannot determine the product for firmware " + firmware.Display + ".");
                                                             validData = false;
                                                             break;
                                                         }
                                                     }
                                                     else
                                                     {

                                                         // Layout 2 is the only numbered layout handled; any
                                                         // other number, such as 3, is reported as
                                                         // unrecognized.
                                                         var firmwareDataVersion = int.Parse(dataVersion.ToString());
                                                         if (firmwareDataVersion == 2)
                                                         {
                                                             // The display text is taken from the first present
                                                             // key among VersionString, Display2 and Display; if
                                                             // none of them exists, ToString on null throws and
                                                             // the catch reports the Display field.
                                                             var displayTest = (JValue)data["FirmwareVersion"]["VersionString"];
                                                             if (displayTest == null)
                                                             {
                                                                 displayTest = (JValue)data["FirmwareVersion"]["Display2"];
                                                             }

                                                             if (displayTest == null)
                                                             {
                                                                 displayTest = (JValue)data["FirmwareVersion"]["Display"];
                                                             }

                                                             firmware.Display = displayTest.ToString();

                                                             // In layout 2 the product comes from the ProductCode
                                                             // field, not from the display text; the switch is
                                                             // case-sensitive, so "SCC" maps to Unknown.
                                                             var productCode = data["ProductCode"].ToString();
                                                             var hardwareVersion = productCode switch
                                                             {
                                                                 "scc5net" =>
                                                                     HardwareVersion.Scc5Net,
                                                                 "mercury" =>
                                                                     HardwareVersion.MercurySign,
                                                                 "scc" => HardwareVersion.SccGen4,
                                                                 "csi" => HardwareVersion.Csi,
                                                                 _ => HardwareVersion.Unknown
                                                             };

                                                             // Unknown is used as a sentinel meaning no product
                                                             // matched, and it leads to a refusal.
                                                             if (hardwareVersion != HardwareVersion.Unknown)
                                                             {
                                                                 firmware.Version = (short)hardwareVersion;
                                                             }
                                                             else
                                                             {
                                                                 result.MessageList.Add("Cannot determine the product for the firmware " + firmware.Display + ".");
                                                                    validData = false;
                                                                    break;
                                                             }
                                                         }
                                                         else
                                                         {
                                                             result.MessageList.Add(
                                                                 $"Unrecognized firmware file format version {firmwareDataVersion}.");
                                                             validData = false;
                                                             break;
                                                         }
                                                     }
                                                 }
                                                 catch
                                                 {
                                                     // Catches every failure in the block above,
                                                     // including a missing ProductCode or FirmwareVersion
                                                     // object, under one Display message.
                                                     result.MessageList.Add(
                                                         "Firmware Display field could not be parsed from the metadata.");
                                                     validData = false;
                                                     break;
                                                 }

                                                 try
                                                 {
                                                     // Major, Minor and Patch must fit in a short, so a
                                                     // value such as 40000 overflows and is reported;
                                                     // Build is kept as text.
                                                     firmware.Major = short.Parse(data["FirmwareVersion"]["Major"].ToString());
                                                     firmware.Minor = short.Parse(data["FirmwareVersion"]["Minor"].ToString());
                                                     firmware.Patch = short.Parse(data["FirmwareVersion"]["Patch"].ToString());
                                                     firmware.Build = data["FirmwareVersion"]["Build"].ToString();
                                                 }
                                                 catch
                                                 {
                                                     result.MessageList.Add(
                                                         "Firmware Version fields could not be parsed from the metadata.");
                                                     validData = false;
                                                     break;
                                                 }           

                                                 // Creation time is stored in UTC.
                                                 firmware.DateCreated = DateTime.UtcNow;
                                                 firmware.Deleted = false;
                                             }

                                             //we found the metadata file, stop looking for it
                                             break;
                                         }
                                     }
                                 }

                                 innerReader.Dispose();
                             }
                             //done dealing with the content of the firmware version, stop looping through the .bin file      
                             break;
                        }
                    }

                    // This also covers an archive with no firmware.bin entry, because the metadata
                    // flag is then never set.
                    if (!foundMetadata)
                    {
                        result.MessageList.Add(
                            "Metadata not found in firmware file. A metadata file with .data extension is expected in the .bin file.");
                        return result;
                    }

                    // Parsing messages were already added where each failure happened, so no
                    // further message is needed here.
                    if (!validData)
                    {
                        return result;
                    }

                    //validate the firmware version doesn't already exist
                    if (db.Firmware.Any(e => !e.Deleted && e.Version == firmware.Version && e.Major == firmware.Major &&
                                             e.Minor == firmware.Minor && e.Patch == firmware.Patch &&
                                             e.Build.Equals(firmware.Build)))
                    {
                        // A version counts as a duplicate only among non-deleted rows with the
                        // same hardware type and the same Major, Minor, Patch and Build, so one
                        // number can exist for different products.
                        result.MessageList.Add(
                            $"Firmware with version number {firmware.Major}.{firmware.Minor}.{firmware.Patch}.{firmware.Build} already exists.");
                        return result;
                    }
                    
                    //create the firmware           
                    using (var context = SccContext.GetDb())
                    {                        
                        // The 300-second timeout applies to commands on this context, including
                        // the SaveChanges below that writes the content.
                        context.Database.SetCommandTimeout(300);
                        // The outer reader has already consumed the stream, so it is rewound; the
                        // stored content is the whole uploaded archive, not only the unpacked
                        // firmware.bin.
                        stream.Position= 0;
                        using (MemoryStream memS = new MemoryStream())
                        {                         
                            //get the .bin's stream
                            stream.CopyTo(memS);
                            firmware.FileName = fileNameWithExt;

                            //update this firmware's content
                            firmware.UpdateFirmwareContent(memS.ToArray());
                        }
                        
                        //assign it to the SCCs
                        context.Firmware.Add(firmware);
                        
                        // Each id is handled on its own: a malformed GUID, or an id with no SCC
                        // (which makes scc null and throws), is skipped by the empty catch without
                        // a message.
                        foreach (string sccId in sccIds)
                        {
                            try
                            {
                                var sid = System.Guid.Parse(sccId);
                                var scc = context.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == sid);
                                // Only SCCs of the same hardware type as the new firmware are
                                // assigned; the others in the list are left unchanged.
                                if (scc.Version == firmware.Version)
                                {
                                    // The assignment stores the Display text rather than an id,
                                    // which is what DeleteFirmware later matches on.
                                    scc.AssignedFirmwareVersion = firmware.Display;
                                    scc.HandleFirmwareUpdates();
                                }
                            }
                            catch
                            {
                            }
                        }

                        // One SaveChanges writes the new firmware and all SCC assignments
                        // together.
                        context.SaveChanges();
                    }
                        
                    // The returned model is built from the entity after saving.
                    result.ReturnObject = new FirmwareModel(firmware);
                    result.Success = true;
                    reader.Dispose();
                }
            }
            else
            {
                //if this is an .s19 (i.e. not a .bin, metadata will be missing, we'll upload it with some default data and commit all changes
                var versionResult = Talrato.Fms.Data.Utils.SccUtils.ExtractFirmwareVersion(fileNameWithExt.Replace(ext, ""));
                // The version is taken from the file name without its extension; Replace removes
                // every occurrence of the extension text, not just the one at the end.
                if (!versionResult.Success)
                {
                    // Messages from a failed extraction are copied into the result.
                    versionResult.MessageList.ForEach( e => result.MessageList.Add(e));
                }
                // The version text is expected to split into four dot-separated parts, read as
                // Major, Minor, Patch and Build; with fewer parts the indexing below throws and
                // the outer catch reports it.
                var parts = versionResult.ReturnObject.Split('.');

                Firmware firmware = new Firmware();
                firmware.DateCreated = DateTime.UtcNow;
                firmware.Deleted = false;
                firmware.Display = fileNameWithExt.Replace(ext,"");
                firmware.FileName = fileNameWithExt;
                firmware.Major = short.Parse(parts[0]);
                firmware.Minor = short.Parse(parts[1]);
                firmware.Patch = short.Parse(parts[2]);
                firmware.Build = parts[3];
                // An .s19 file carries no metadata, so the release date is today's UTC date, the
                // notes are an empty JSON array and the hardware type is fixed as SccGen2.
                firmware.ReleaseDate = DateTime.UtcNow.Date;
                firmware.ReleaseNotes = "[]";
                firmware.Version = (short)HardwareVersion.SccGen2;
                
                //validate the firmware version doesn't already exist
                if (db.Firmware.Any(e => !e.Deleted && e.Version == firmware.Version && e.Major == firmware.Major &&
                                         e.Minor == firmware.Minor && e.Patch == firmware.Patch && e.Build.Equals(firmware.Build)))
                {
                    // Uses the same duplicate rule as the .bin path, which here limits the check
                    // to SccGen2 firmware.
                    result.MessageList.Add(
                        $"Firmware with version number {firmware.Major}.{firmware.Minor}.{firmware.Patch}.{firmware.Build} already exists.");
                    return result;
                }
                
                // A fresh stream is opened here because the file has not been read yet on this
                // path.
                using (var stream = file.First().OpenReadStream())
                {
                    stream.Position= 0;
                    using (MemoryStream memS = new MemoryStream())
                    {                         
                        //get the file's stream
                        stream.CopyTo(memS);

                        //update this firmware's content
                        firmware.UpdateFirmwareContent(memS.ToArray());
                    }
                }
                
                //create the firmware                                 
                db.Firmware.Add(firmware);

                // Same assignment rule as the .bin path, but tracked on the shared db context, so
                // the single SaveChanges below also writes these changes.
                foreach (string sccId in sccIds)
                {
                    try
                    {
                        var sid = System.Guid.Parse(sccId);
                        var scc = db.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == sid);
                        if (scc.Version == firmware.Version)
                        {
                            scc.AssignedFirmwareVersion = firmware.Display;
                            scc.HandleFirmwareUpdates();
                        }
                    }
                    catch
                    {
                        
                    }
                }
                
                db.SaveChanges();
                result.ReturnObject = new FirmwareModel(firmware);
                result.Success = true;
            }
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception, so the log and the returned
            // message show the root cause rather than a wrapper.
            _logger.LogError(ex.GetBaseException(), "Failed to upload firmware.");
            result.MessageList.Add(ex.GetBaseException().Message);
        }

        return result;
    }

    /// <summary>
    /// Deletes fw version, so that it is no longer available
    /// </summary>
    internal Result<FirmwareModel> DeleteFirmware(int id)
    {
        // Success stays unset when the firmware is missing or is refused because of assigned SCCs.
        var result = new Result<FirmwareModel>();
        
        try
        {
            // Firmware that was already soft-deleted is treated as not found.
            var firmware = db.Firmware.FirstOrDefault( e=> !e.Deleted && e.Id == id);
            if (firmware == null)
            {
                result.MessageList.Add("Firmware not found.");
            }
            else
            {
                // Only SccGen4 firmware is checked for assignments; firmware for any other
                // hardware type is deleted without this check.
                if (firmware.Version == (short)HardwareVersion.SccGen4)// this is an SCC firmware version - check whether it is assigned to any SCCs
                {
                    // Non-deleted SCCs are matched on AssignedFirmwareVersion equal to the
                    // firmware's Display, the text the upload writes when it assigns firmware.
                    var sccs = db.Scc.Where(e => !e.Deleted && e.AssignedFirmwareVersion.Equals(firmware.Display))
                        .ToList();
                    if (sccs.Count > 0)
                    {
                        result.MessageList.Add(
                            $"There are SCCs set to download this firmware. Unassign this firmware from those SCCs first.");
                        // The audit entry of the refusal names the firmware.
                        result.ReturnObject = new FirmwareModel(firmware);
                    }
                    else
                    {
                        // The entity's own DeleteFirmware runs against the shared context; nothing
                        // is saved in this method itself.
                        firmware.DeleteFirmware(db);
                        result.Success = true;
                        result.ReturnObject = new FirmwareModel(firmware);
                    }
                }
                else//not an SCC firmware version
                {
                    firmware.DeleteFirmware(db);
                    result.Success = true;
                    result.ReturnObject = new FirmwareModel(firmware);
                }
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to delete firmware.");
            result.MessageList.Add(ex.GetBaseException().Message);
        }
        return result;
    }
    
    /// <summary>
    /// Downloads the firmware with given id
    /// </summary>
    /// <param name="id">id of the firmware file</param>
    internal Result<byte[]> GetFirmwareContent(int id, out string fileName)
    {
        // fileName is an out parameter, so both the success path and the catch must assign it.
        var result = new Result<byte[]>();
        try
        {
            // First throws when no non-deleted firmware has this id; the catch turns that into a
            // message and an empty file name.
            var firmware = db.Firmware.First(e => e.Id == id && !e.Deleted);
            // The bytes are loaded through a separate call on the entity rather than with the
            // firmware row itself.
            var content = firmware.GetFirmwareContent(db);
            result.ReturnObject = content.Content;
            result.Success = true;
            fileName = firmware.FileName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.GetBaseException(), "Failed to get firmware content.");
            result.MessageList.Add(ex.GetBaseException().Message);
            fileName = "";
        }
        return result;
    }
    
    /// <summary>
    /// Returns the non-deleted firmware batches, newest first, each wrapped in a FirmwareBatchModel
    /// together with its firmware and tasks.
    /// </summary>
    internal Result<List<FirmwareBatchModel>> GetFirmwareBatchList()
    {
        var result = new Result<List<FirmwareBatchModel>>();
        try
        {
            // Each ThenInclude chain has to restart from FirmwareTask, so Region and DeviceUpdate
            // are loaded for each of the three device types a task can point to: Scc5Net,
            // MercurySign and Csi.
            var list = db.FirmwareBatch.Where( e=> !e.Deleted).Include( e=> e.Firmware).Include( e=> e.FirmwareTask).ThenInclude( e=> e.Scc5Net).ThenInclude( e=> e.Region).Include(e => e.FirmwareTask).ThenInclude(e => e.Scc5Net).ThenInclude( e=> e.DeviceUpdate).Include( e=> e.FirmwareTask).ThenInclude( e=> e.MercurySign).ThenInclude( e=> e.Region).Include(e => e.FirmwareTask).ThenInclude(e => e.MercurySign).ThenInclude( e=> e.DeviceUpdate).Include( e=> e.FirmwareTask).ThenInclude( e=> e.Csi).ThenInclude( e=> e.Region).Include(e => e.FirmwareTask).ThenInclude(e => e.Csi).ThenInclude( e=> e.DeviceUpdate).OrderByDescending(e => e.DateCreated).ToList();
            
            // The list is built only after the query succeeds; if the query throws, ReturnObject
            // is never assigned.
            result.ReturnObject = new List<FirmwareBatchModel>();
            foreach (FirmwareBatch fw in list)
            {
                result.ReturnObject.Add(new FirmwareBatchModel(fw));
            }
            
            result.Success = true;
        }
        catch (Exception ex)
        {
            // A failure logs the root cause and returns its message, and Success is left unset.
            _logger.LogError(ex.GetBaseException(), "Failed to get firmware batch list.");
            result.MessageList.Add(ex.GetBaseException().Message);
        }
        return result;
    }
    
    #endregion

}
