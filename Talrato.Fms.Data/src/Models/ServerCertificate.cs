/*
 * Holds a certificate, its private key and a password for an Scc, with the password kept in the
 * form Crypto.Encrypt returns. Update merges fields from incoming JSON, and ToJsonDecrypted writes
 * them back out with the password passed through Crypto.Decrypt.
 */
using System;
using Talrato.Fms.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrato.Fms.Data.Models
{
    public class ServerCertificate
    {
        public int Id { get; set; }

        public string Certificate { get; set; }
        public string PrivateKey { get; set; }
        public string Password { get; set; }        
        public Scc Scc { get; set; }

        /// <summary>
        /// Null or empty json changes nothing. Certificate and PrivateKey are always overwritten
        /// and become null when their key is absent. Password changes only when a non-empty value
        /// encrypts to non-empty text, so omitting it keeps the stored one. Invalid JSON throws at
        /// Parse before any field changes, and the exception is swallowed.
        /// </summary>
        public void Update(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    JObject jObject = JObject.Parse(json);

                    // Certificate
                    Certificate = jObject["Certificate"]?.ToString();

                    // PrivateKey
                    PrivateKey = jObject["PrivateKey"]?.ToString();

                    // Password 
                    var password = jObject["Password"]?.ToString();
                    if (!string.IsNullOrEmpty(password))
                    {
                        var encrypted = Crypto.Encrypt(password);
                        if (!string.IsNullOrEmpty(encrypted))
                        {
                            Password = encrypted;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A null Password or PrivateKey is written as an empty string, while Certificate is
        /// written as it is.
        /// </summary>
        public string ToJsonDecrypted
        {
            get
            {
                JObject jObject = new JObject();

                jObject["Certificate"] = Certificate;

                if (Password is null)
                {
                    jObject["Password"] = string.Empty;
                }
                else
                {
                    jObject["Password"] = Crypto.Decrypt(Password);
                }

                if (PrivateKey is null)
                {
                    jObject["PrivateKey"] = string.Empty;
                }
                else
                {
                    jObject["PrivateKey"] = PrivateKey;
                }

                return JsonConvert.SerializeObject(jObject).Trim();
            }
        }
    }
}
