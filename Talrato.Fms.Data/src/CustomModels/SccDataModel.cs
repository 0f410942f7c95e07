/*
 * Builds the view of one stored setting value for a device and handles the Password fields inside
 * the two settings whose values are JSON arrays, "Users" and "Certificates". Both constructors
 * copy the row and pass its Value through Customize, which masks each Password and, for
 * certificates, adds fields read from the certificate. The richer constructor also copies the
 * setting's metadata and always blanks passwords. EncryptPasswords and DecryptPasswords apply
 * Crypto.Encrypt or Crypto.Decrypt to the same Password fields. All three return the input
 * unchanged when it is empty, belongs to another setting, is not a JSON array, or any step throws,
 * and they share no state.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccDataModel
    {
        public int Id { get; set; }
        public int SettingId { get; set; }
        public Guid SccId { get; set; }
        public string Value { get; set; }
        public int VersionNumber { get; set; }
        public string Hash { get; set; }
        public DateTime DateCreated { get; set; }
        public short Status { get; set; }
        public short MasterType { get; set; }
        public bool Deleted { get; set; }
        public int CodecId { get; set; }
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Only the constructor that takes a codec name fills these; the other constructors leave
        /// them null or false.
        /// </summary>
        public string CodecName { get; set; }
        public string SettingName { get; set; }
        public string SettingDescription { get; set; }
        public string SettingValueType { get; set; }
        public string SettingValueSubType { get; set; }
        public string SettingValueList { get; set; }
        public string SettingDefaultValue { get; set; }
        public bool IsEditable { get; set; }

        #region Initialization

        /// <summary>
        /// Creates an empty SccDataModel.
        /// </summary>
        public SccDataModel()
        {
        }

        /// <summary>
        /// Creates an SccDataModel from an SccData.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="data"></param>
        /// <param name="displayPasswords"></param>
        public SccDataModel(string settingName, SccData data, bool displayPasswords = true)
        {
            // settingName is passed separately, so data.Setting need not be loaded here.
            // displayPasswords defaults to true, which shows a set password as "***" rather than
            // an empty string.
            Id = data.Id;
            SettingId = data.SettingId;
            SccId = data.SccId;
            Value = Customize(settingName, data.Value, displayPasswords);
            VersionNumber = data.VersionNumber;
            Hash = data.Hash;
            DateCreated = data.DateCreated;
            Status = data.Status;
            MasterType = data.MasterType;
            Deleted = data.Deleted;
            CodecId = data.CodecId;
            // Trim is called directly, so the row must carry a non-null FirmwareVersion or the
            // constructor throws.
            FirmwareVersion = data.FirmwareVersion.Trim();
        }

        /// <summary>
        /// Creates an SccDataModel from an SccData.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="codecName"></param>
        public SccDataModel(SccData data, string codecName)
        {
            Id = data.Id;
            SettingId = data.SettingId;
            SccId = data.SccId;
            // This reads data.Setting, so the Setting navigation must be loaded. Passing false
            // blanks every password instead of showing "***".
            Value = Customize(data.Setting.Name, data.Value, false);
            VersionNumber = data.VersionNumber;
            Hash = data.Hash;
            DateCreated = data.DateCreated;
            Status = data.Status;
            MasterType = data.MasterType;
            Deleted = data.Deleted;
            CodecId = data.CodecId;
            FirmwareVersion = data.FirmwareVersion.Trim();
            CodecName = codecName;
            SettingName = data.Setting.Name;
            SettingDescription = data.Setting.Description;
            SettingDefaultValue = data.Setting.DefaultValue;
            SettingValueType = data.Setting.ValueType;
            SettingValueSubType = data.Setting.ValueSubType;
            SettingValueList = data.Setting.ValueList;
            IsEditable = data.Setting.IsEditable;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Utility function to encrypt all known passwords.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string EncryptPasswords(string settingName, string value)
        {
            // Starting from the input means every early exit and every caught exception returns
            // the value unchanged.
            string customized = value;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (settingName == "Users" || settingName == "Certificates")
                    {
                        // Look for Password properties in the JSON and encrypt them.
                        bool customizedNeeded = false;
                        // The whole value must be a JSON array. A JSON object or malformed text
                        // makes Parse throw, and the catch below returns the original value.
                        JArray array = JArray.Parse(value);
                        // Only object elements can carry a Password; other elements are kept as
                        // they are.
                        foreach (JObject o in array.OfType<JObject>())
                        {
                            string? password = o["Password"]?.ToString();
                            // A missing Password gives null and an empty one gives an empty
                            // string. Both are skipped, so only set passwords are encrypted.
                            if (!string.IsNullOrEmpty(password))
                            {
                                string encrypted = Crypto.Encrypt(password);
                                // An empty result from Crypto.Encrypt leaves that element's
                                // Password as it was.
                                if (!string.IsNullOrEmpty(encrypted))
                                {
                                    o["Password"] = encrypted;
                                    customizedNeeded = true;
                                }
                            }
                        }
                        // Re-serializing only when something changed keeps an untouched value
                        // exactly as it came in, whitespace included. A changed value comes back
                        // as compact JSON.
                        if (customizedNeeded)
                        {
                            customized = JsonConvert.SerializeObject(array).Trim();
                        }
                    }
                }
            }
            catch (Exception) { }

            return customized;
        }

        /// <summary>
        /// Utility function to decrypt all known passwords.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string DecryptPasswords(string settingName, string value)
        {
            string customized = value;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (settingName == "Users" || settingName == "Certificates")
                    {
                        // Look for Password properties in the JSON and decrypt them.
                        bool customizedNeeded = false;
                        JArray array = JArray.Parse(value);
                        // This mirrors the encrypt pass: only object elements with a non-empty
                        // Password are touched, and an empty result from Crypto.Decrypt leaves
                        // that element as it was.
                        foreach (JObject o in array.OfType<JObject>())
                        {
                            string? password = o["Password"]?.ToString();
                            if (!string.IsNullOrEmpty(password))
                            {
                                string decrypted = Crypto.Decrypt(password);
                                if (!string.IsNullOrEmpty(decrypted))
                                {
                                    o["Password"] = decrypted;
                                    customizedNeeded = true;
                                }
                            }
                        }
                        if (customizedNeeded)
                        {
                            customized = JsonConvert.SerializeObject(array).Trim();
                        }
                    }
                }
            }
            catch (Exception) { }

            return customized;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Utility function to set all known passwords to an empty string.
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="value"></param>
        /// <param name="displayPasswords"></param>
        /// <returns></returns>
        private string Customize(string settingName, string value, bool displayPasswords)
        {
            // The result depends only on the arguments; no instance state is used. Example for
            // "Users" with displayPasswords false: [{"Name":"a","Password":"x"}] becomes
            // [{"Name":"a","Password":"","HasPassword":true}].
            string customized = value;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (settingName == "Users" || settingName == "Certificates")
                    {
                        // Look for Password properties in the JSON and replace them with empty strings.
                        bool customizedNeeded = false;
                        JArray array = JArray.Parse(value);
                        foreach (JObject o in array.OfType<JObject>())
                        {
                            // This tests only that the key exists, so an empty Password is masked
                            // too. The encrypt and decrypt passes skip empty ones.
                            if (o["Password"] != null)
                            {
                                o["Password"] = displayPasswords ? "***" : string.Empty;
                                if (settingName == "Users")
                                {
                                    // Only user entries get HasPassword. It is set to true
                                    // whenever the key exists, even if the stored password was
                                    // empty.
                                    o["HasPassword"] = true;
                                }
                                customizedNeeded = true;
                            }
                            // A certificate entry can pass through both branches, having its
                            // Password masked and its certificate fields added by
                            // CertificateUtils.AddCertificateFields.
                            if (settingName == "Certificates" && o["Certificate"] != null)
                            {
                                CertificateUtils.AddCertificateFields(o);
                                customizedNeeded = true;
                            }
                        }
                        if (customizedNeeded)
                        {
                            customized = JsonConvert.SerializeObject(array).Trim();
                        }
                    }
                }
            }
            catch (Exception) { }

            return customized;
        }
        #endregion
    }
}
