/*
 * Holds the administrative operations on the management database. It soft-deletes a firmware batch
 * along with its tasks, and reads and replaces the Active Directory codes of the three named admin
 * groups. It also resets the default admin user's password, checks an uploaded license before
 * storing its key code, and lists users and actions. Most methods run their work inside a try, set
 * Success only after any SaveChanges has finished, and on an exception log the base exception and
 * add its message to MessageList. The update methods return the previous values through an out
 * parameter, so a caller can compare the values before and after the change.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Talrato.Management.Business.Operations
{
    public partial class ManagerOperation
    {
        /// <summary>
        /// Soft-deletes by setting Deleted flags rather than removing rows. First throws when no
        /// batch with this id is still undeleted; the catch below reports that as a failure
        /// message.
        /// </summary>
        internal Result<FirmwareBatchModel> DeleteFirmwareBatch(int id)
        {
            var result = new Result<FirmwareBatchModel>();

            try
            {
                // Loads the tasks in the same query, each with the Region and DeviceUpdate of its
                // Scc5Net, MercurySign and Csi device. The loop below needs the task collection
                // loaded to flag every task.
                var firmwareBatch = db.FirmwareBatch
                    .Include(e => e.Firmware)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.Scc5Net)
                            .ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.Scc5Net)
                            .ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.MercurySign)
                            .ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.MercurySign)
                            .ThenInclude(e => e.DeviceUpdate)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.Csi)
                            .ThenInclude(e => e.Region)
                    .Include(e => e.FirmwareTask)
                        .ThenInclude(e => e.Csi)
                            .ThenInclude(e => e.DeviceUpdate)
                    .First(e => e.Id == id && !e.Deleted);

                // The returned model is constructed before the Deleted flags are changed.
                var firmwareBatchModel = new FirmwareBatchModel(firmwareBatch);

                firmwareBatch.Deleted = true;

                foreach (var firmwareTask in firmwareBatch.FirmwareTask)
                {
                    firmwareTask.Deleted = true;
                }

                // One SaveChanges persists the batch flag and all task flags together.
                db.SaveChanges();

                result.ReturnObject = firmwareBatchModel;
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to delete firmware batch.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the rows named "user", "admin" and "superadmin", copying each row's group codes
        /// and user codes into the matching pair of SettingModel properties.
        /// </summary>
        internal Result<SettingModel> GetAdminGroups()
        {
            var result = new Result<SettingModel>();

            try
            {
                var model = new SettingModel();

                var group = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("user"));
                model.UserGroups = group.ActiveDirectoryCode;
                model.UserUsers = group.ActiveDirectoryUserCode;
                group = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("admin"));
                model.AdminGroups = group.ActiveDirectoryCode;
                model.AdminUsers = group.ActiveDirectoryUserCode;
                group = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("superadmin"));
                model.SuperAdminGroups = group.ActiveDirectoryCode;
                model.SuperAdminUsers = group.ActiveDirectoryUserCode;

                result.Success = true;
                result.ReturnObject = model;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get Admin Groups.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }


        /// <summary>
        /// C# requires beforeChange to be assigned on every path, so it is created before the try.
        /// If a lookup or save fails, it may hold only some of the old values.
        /// </summary>
        internal Result<SettingModel> UpdateAdminGroups(SettingModel model, out SettingModel beforeChange)
        {
            var result = new Result<SettingModel>();
            beforeChange = new SettingModel();

            try
            {
                var userGroup = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("user"));
                var adminGroup = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("admin"));
                var superAdminGroup = db.AdminGroup.FirstOrDefault(e => e.Name.Equals("superadmin"));
                // The old values are captured before any field is overwritten, because after the
                // assignments below the tracked entities hold only the new ones.
                beforeChange.UserGroups = userGroup.ActiveDirectoryCode;
                beforeChange.AdminGroups = adminGroup.ActiveDirectoryCode;
                beforeChange.SuperAdminGroups = superAdminGroup.ActiveDirectoryCode;
                beforeChange.UserUsers = userGroup.ActiveDirectoryUserCode;
                beforeChange.AdminUsers = adminGroup.ActiveDirectoryUserCode;
                beforeChange.SuperAdminUsers = superAdminGroup.ActiveDirectoryUserCode;
                userGroup.ActiveDirectoryCode = model.UserGroups;
                adminGroup.ActiveDirectoryCode = model.AdminGroups;
                superAdminGroup.ActiveDirectoryCode = model.SuperAdminGroups;
                userGroup.ActiveDirectoryUserCode = model.UserUsers;
                adminGroup.ActiveDirectoryUserCode = model.AdminUsers;
                superAdminGroup.ActiveDirectoryUserCode = model.SuperAdminUsers;
                db.SaveChanges();

                result.Success = true;
                // The caller's own model is returned, not a copy read back from the database.
                result.ReturnObject = model;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update Admin Groups.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// Changes only the account whose UserName equals DefaultUsername. The stored value is the
        /// output of Crypto.Encrypt, not the plain password from the model.
        /// </summary>
        internal Result<bool> UpdateAdminPassword(SettingModel model)
        {
            var result = new Result<bool>();

            try
            {
                var user = db.AdminUser.FirstOrDefault(e => e.UserName.Equals(DefaultUsername));
                user.Password = Talrato.Fms.Common.Crypto.Encrypt(model.Password);

                db.SaveChanges();

                result.Success = true;
                result.ReturnObject = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update admin password.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            return result;
        }

        /// <summary>
        /// There is no try here, so an exception from GetKeyCode reaches the caller instead of
        /// becoming a message.
        /// </summary>
        internal Result<KeyCodeModel> LoadKeyCode()
        {
            var result = new Result<KeyCodeModel>();
            result.ReturnObject = GetKeyCode();
            result.Success = true;

            return result;
        }

        /// <summary>
        /// Reads only the first uploaded file. The file must be JSON holding an object "FmsKeyCode"
        /// and a value "LicenseKey". The key code is re-serialised without formatting, so the exact
        /// text that is checked is also the text that is stored.
        /// </summary>
        internal Result<KeyCodeModel> UpdateKeyCode(ICollection<Microsoft.AspNetCore.Http.IFormFile> file, out KeyCodeModel oldKeyCode)
        {
            Result<KeyCodeModel> result = new();
            oldKeyCode = new();

            try
            {
                using (Stream stream = file.First().OpenReadStream())
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    string s = Encoding.UTF8.GetString(data);
                    JObject jObject = JObject.Parse(s);
                    JObject keyCodeJObject = (JObject)jObject["FmsKeyCode"];
                    string keyCode = keyCodeJObject.ToString(Newtonsoft.Json.Formatting.None);
                    string licenseKey = jObject["LicenseKey"].ToString();
                    // The key code and the last seven characters of the supplied license key go to
                    // GenerateKey. The upload is accepted only if the result equals the supplied
                    // key exactly. A key shorter than seven characters makes Substring throw,
                    // which the catch reports.
                    string licenseKey2 = GenerateKey(keyCode, licenseKey.Substring(licenseKey.Length - 7));

                    // On a mismatch nothing is saved and Success is not set.
                    if (licenseKey2 != licenseKey)
                    {
                        result.MessageList.Add("Invalid license key!");
                    }
                    else
                    {
                        // Both settings are upserted: a new row with Version 0 when the key is
                        // absent, otherwise the existing Value is replaced.
                        Setting licenseKeySetting = db.Setting.FirstOrDefault(e => e.Key == "FmsLicenseKey");
                        Setting keyCodeSetting = db.Setting.FirstOrDefault(e => e.Key == "FmsKeyCode");
                        if (licenseKeySetting == null)
                        {
                            licenseKeySetting = new Setting
                            {
                                Key = "FmsLicenseKey",
                                Value = licenseKey,
                                Version = 0
                            };
                            db.Add(licenseKeySetting);
                        }
                        else
                        {
                            licenseKeySetting.Value = licenseKey;
                        }
                        if (keyCodeSetting == null)
                        {
                            keyCodeSetting = new Setting
                            {
                                Key = "FmsKeyCode",
                                Value = keyCode,
                                Version = 0
                            };
                            db.Add(keyCodeSetting);
                        }
                        else
                        {
                            // oldKeyCode is filled only when a key code was already stored. On the
                            // first upload it stays an empty model.
                            oldKeyCode = KeyCodeModel.FromJson(keyCodeSetting.Value);
                            keyCodeSetting.Value = keyCode;
                        }
                        db.SaveChanges();
                        // The result is parsed from the same compact text that was just saved.
                        result.ReturnObject = KeyCodeModel.FromJson(keyCode);
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to update key code.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }
            return result;
        }

        /// <summary>
        /// Copies only UserName, Email, names and Id, ordered by UserName, so Password never leaves
        /// this method.
        /// </summary>
        internal Result<List<AdminUserModel>> GetUsers()
        {
            var result = new Result<List<AdminUserModel>>();
            var userList = new List<AdminUserModel>();
            
            try
            {
                var adminUsers = db.AdminUser.OrderBy(e => e.UserName).ToList();

                foreach (var user in adminUsers)
                {
                    userList.Add(new AdminUserModel
                    {
                        UserName = user.UserName,
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Id = user.Id
                    });
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get users.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            // Assigned after the try/catch so the caller always gets a list. After a failure it
            // holds whatever entries were added before the exception, often none.
            result.ReturnObject = userList;
            
            return result;
        }

        /// <summary>
        /// Same pattern as GetUsers: actions are ordered by Description, copied field by field, and
        /// the list is returned even when the query fails.
        /// </summary>
        internal Result<List<ActionModel>> GetActions()
        {
            var result = new Result<List<ActionModel>>();
            var actionList = new List<ActionModel>();

            try
            {
                var actions = db.Action.OrderBy(e => e.Description).ToList();

                foreach (var action in actions)
                {
                    actionList.Add(new ActionModel
                    {
                        Description = action.Description,
                        Name = action.Name,
                        ActionGroupId = action.ActionGroupId,
                        Id = action.Id
                    });
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.GetBaseException(), "Failed to get actions.");
                result.MessageList.Add(ex.GetBaseException().Message);
            }

            result.ReturnObject = actionList;

            return result;
        }
    }
}
