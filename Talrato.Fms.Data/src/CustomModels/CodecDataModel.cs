/*
 * Builds the per-region, per-codec view of one codec setting and its stored value, and converts a
 * JSON user list between its encrypted and decrypted forms. Both constructors fill the setting
 * metadata first, then the row state, and last call DecryptPasswords, so a finished model holds
 * decrypted Users passwords. EncryptPasswords and SortKeys rewrite Value in place. Every JSON step
 * swallows exceptions, so malformed JSON leaves Value exactly as it was.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.CustomModels
{
    public class CodecDataModel
    {
        public int Id { get; set; }
        public Guid RegionId { get; set; }
        public string RegionName { get; set; }
        public int CodecId { get; set; }
        public string CodecType { get; set; }
        public int CodecSettingId { get; set; }
        public string CodecSettingName { get; set; }
        public string CodecSettingDescription { get; set; }
        public string Value { get; set; }
        public bool IsPassword { get; set; }
        public bool Deleted { get; set; }
        public short ActionType { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string UpdatedBy { get; set; }
        public bool IsClearable { get; set; }

        public string CodecSettingValueType { get; set; }

        // Used to validate the setting against the allowed values
        public string CodecSettingValueList { get; set; }

        public string CodecSettingValueSubType { get; set; }

        // If this setting has a default value for the current codec type then display that in the initial UI
        public string CodecSettingDefaultValue { get; set; }

        public CodecDataModel() { }

        /// <summary>
        /// Builds the model from the setting's entities; codecData is the stored row, and when it
        /// is null the model describes an unset setting with Id 0 and an empty Value. region, codec
        /// and setting must be non-null.
        /// </summary>
        public CodecDataModel(Region region, Codec codec, CodecSetting setting, List<AdminUser> users, CodecData codecData = null)
        {
            CodecId = codec.Id;
            CodecSettingDescription = setting.Description;
            CodecSettingId = setting.Id;
            CodecSettingName = setting.Name;
            CodecSettingValueType = setting.ValueType;
            CodecSettingValueList = setting.ValueList;
            CodecSettingValueSubType = setting.ValueSubType;
            CodecSettingDefaultValue = setting.DefaultValue;

            CodecType = codec.Type;
            IsPassword = setting.IsPassword;
            RegionId = region.Id;
            RegionName = region.Name;
            
            if (codecData != null) {
                Id = codecData.Id;
                Deleted = codecData.Deleted;
                ActionType = codecData.ActionType;
                UpdateTime = codecData.UpdateTime;

                // users may be null, in which case UpdatedBy stays null rather than empty.
                SetUpdatedBy(codecData.UpdatedBy, users);

                // IsClearable is computed from the stored value before it is blanked, so a
                // password setting with a saved value reports true even though Value goes out
                // empty.
                IsClearable = !string.IsNullOrEmpty(codecData.Value);
                // Password settings never expose their stored value; the empty string then passes
                // through DecryptPasswords unchanged.
                Value = (setting.IsPassword) ? string.Empty : codecData.Value;
            }
            else
            {
                Id = 0;
                Deleted = false;
                ActionType = 0;
                UpdateTime = null;
                UpdatedBy = string.Empty;
                IsClearable = false;
                Value = "";
            }

            // Runs last so it sees the final Value and CodecSettingValueType; for a Users value it
            // replaces each encrypted Password with plain text.
            this.DecryptPasswords();
        }

        /// <summary>
        /// Combines a freshly saved row (current) with the setting, codec and region metadata of an
        /// existing model (previous), so no Region, Codec or CodecSetting entity is needed; both
        /// arguments must be non-null.
        /// </summary>
        public CodecDataModel(CodecData current, CodecDataModel previous, List<AdminUser> users)
        {
            CodecId = previous.CodecId;
            CodecSettingDescription = previous.CodecSettingDescription;
            CodecSettingId = previous.CodecSettingId;
            CodecSettingName = previous.CodecSettingName;
            CodecSettingValueType = previous.CodecSettingValueType;
            CodecSettingValueList = previous.CodecSettingValueList;
            CodecSettingValueSubType = previous.CodecSettingValueSubType;
            CodecSettingDefaultValue = previous.CodecSettingDefaultValue;

            CodecType = previous.CodecType;
            IsPassword = previous.IsPassword;
            RegionId = previous.RegionId;
            RegionName = previous.RegionName;  

            Id = current.Id;
            Deleted = current.Deleted;
            SetUpdatedBy(current.UpdatedBy, users);
            ActionType = current.ActionType;
            UpdateTime = current.UpdateTime;

            IsClearable = !string.IsNullOrEmpty(current.Value);
            // Password masking follows the previous model's IsPassword flag.
            Value = (previous.IsPassword) ? string.Empty : current.Value;

            this.DecryptPasswords();
        }

        /// <summary>
        /// Resolves the user id to "FirstName LastName". A null id or an id not in the list gives
        /// an empty string, and a null list leaves UpdatedBy untouched.
        /// </summary>
        private void SetUpdatedBy(int? userId, List<AdminUser> users)
        {
            if (users != null)
            {
                var user = users.FirstOrDefault(e => e.Id == userId);
                if (user != null)
                    this.UpdatedBy = user.FirstName + " " + user.LastName;
                else
                    this.UpdatedBy = string.Empty;
            }
        }

        /// <summary>
        /// Encrypts every non-empty Password property in a Users-type JSON array held in Value.
        /// Value is reassigned only after the whole loop finishes and at least one entry changed;
        /// an entry for which Crypto.Encrypt returns empty keeps its plain text.
        /// </summary>
        public List<string> EncryptPasswords()
        {
            List<string> passwords = new List<string>();

            try
            {
                if (!string.IsNullOrEmpty(this.Value))
                {
                    if (this.CodecSettingValueType == "Users")
                    {
                        bool hasChanged = false;
                        var jsonArray = JArray.Parse(this.Value);
                        // Each array element must be an object; any other element throws, the
                        // catch swallows it and Value stays unchanged.
                        foreach (JObject jsonObj in jsonArray)
                        {
                            string value = jsonObj["Password"]?.ToString();
                            if (!string.IsNullOrEmpty(value))
                            {
                                string encrypted = Crypto.Encrypt(value);
                                if (!string.IsNullOrEmpty(encrypted))
                                {
                                    jsonObj["Password"] = encrypted;
                                    hasChanged = true;
                                }
                            }
                        }

                        if (hasChanged)
                        {
                            this.Value = JsonConvert.SerializeObject(jsonArray).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return passwords;
        }

        /// <summary>
        /// Returns value with each Users entry's Password decrypted and HasPassword set to true,
        /// e.g. [{"Name":"a","Password":"&lt;cipher&gt;"}] becomes
        /// [{"Name":"a","Password":"&lt;plain&gt;","HasPassword":true}]. An entry whose decryption
        /// returns empty keeps its ciphertext and gets no flag; other value types, empty input or a
        /// parse failure return value unchanged.
        /// </summary>
        public static string DecryptPasswords(string valueType, string value)
        {
            string json = value;

            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (valueType == "Users")
                    {
                        bool hasChanged = false;
                        var jsonArray = JArray.Parse(value);
                        foreach (JObject jsonObj in jsonArray)
                        {
                            string password = jsonObj["Password"]?.ToString();
                            if (!string.IsNullOrEmpty(password))
                            {
                                string decrypted = Crypto.Decrypt(password);
                                if (!string.IsNullOrEmpty(decrypted))
                                {
                                    jsonObj["Password"] = decrypted;
                                    // set flag to true for internal user
                                    jsonObj["HasPassword"] = true;
                                    hasChanged = true;
                                }
                            }
                        }

                        if (hasChanged)
                        {
                            json = JsonConvert.SerializeObject(jsonArray).Trim();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
            }

            return json;
        }

        public void DecryptPasswords() 
        {
            this.Value = CodecDataModel.DecryptPasswords(this.CodecSettingValueType, this.Value);
        }

        /// <summary>
        /// Rewrites Value so every object in a Users or Certificates array lists its properties in
        /// sorted name order, e.g. {"Password":..,"Name":..} becomes {"Name":..,"Password":..}.
        /// Unlike the password methods, this keys on CodecSettingName, not CodecSettingValueType.
        /// </summary>
        public void SortKeys()
        {
            try
            {
                if (!string.IsNullOrEmpty(this.Value))
                {
                    if (this.CodecSettingName == "Users" || this.CodecSettingName == "Certificates")
                    {
                        var jsonArray = JArray.Parse(this.Value);

                        var list = new JArray();
                        foreach (JObject obj in jsonArray)
                        {
                            // Sort the properties in the object
                            var names = new List<string>();
                            foreach (JProperty prop in obj.Properties())
                                names.Add(prop.Name);

                            // List.Sort uses the default culture-aware string comparer, so the
                            // order can differ from ordinal order.
                            names.Sort();

                            var sortedObj = new JObject();
                            foreach (var name in names)
                                sortedObj[name] = obj[name];

                            list.Add(sortedObj);
                        }

                        // The array is reserialized whenever parsing succeeds, even if the
                        // properties were already in order.
                        this.Value = JsonConvert.SerializeObject(list);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
