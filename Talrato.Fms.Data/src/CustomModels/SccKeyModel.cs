/*
 * Wraps a stored license key and derives its type and expiry from the key text. It also converts a
 * device's key list to and from a sorted JSON array of strings. LicenseType reads the first
 * character and Expiration reads LicenseType, so both need a non-empty LicenseKey; an empty key
 * makes the indexer throw.
 */
using Talrato.Fms.Data.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccKeyModel
    {
        public int Id { get; set; }
        public Guid SccId { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseType { get { return LicenseKey[0] == '1' ? "Firmware" : "Unknown"; } }
        public string Expiration
        {
            get
            {
                string exp = string.Empty;
                if (LicenseType == "Firmware")
                {
                    try
                    {
                        // If the key has no dash, parts holds the whole key. The first character
                        // of the last part is dropped before the hex read. Any failure, such as no
                        // hex digits or fewer than six decimal digits in the parsed number, leaves
                        // an empty string.
                        string[] parts = LicenseKey.Split('-');
                        // Last part is a hex-encoded date: YYYYMMDD
                        int e = int.Parse(parts[parts.Length - 1].Substring(1), NumberStyles.HexNumber);
                        string d = e.ToString();
                        // Display it as MM/DD/YYYY.
                        exp = $"{d.Substring(4, 2):N2}/{d.Substring(6):N2}/{d.Substring(0, 4)}";
                    }
                    catch (Exception) { }
                }
                return exp;
            }
        }

        #region Initialization

        public SccKeyModel(SccKey sccKey)
        {
            Id = sccKey.Id;
            SccId = sccKey.SccId;
            LicenseKey = sccKey.LicenseKey;
        }
        #endregion

        #region Public Methods

        public static string LicenseKeyStr(List<SccKey> sccKeys)
        {
            List<string> keyList = new List<string>();
            foreach (SccKey sccKey in sccKeys)
            {
                keyList.Add(sccKey.LicenseKey);
            }
            // Sorting gives the same string for the same keys in any order: ["b","a"] and
            // ["a","b"] both give ["a","b"].
            keyList.Sort();
            return JsonConvert.SerializeObject(keyList.ToArray());
        }

        public static List<SccKey> LicenseKeysFromStr(Guid sccId, string licenseKeyStr)
        {
            List<SccKey> sccKeys = new List<SccKey>();

            foreach (JToken t in JArray.Parse(licenseKeyStr))
            {
                // Each element must be a JSON primitive; an object or array element makes the cast
                // throw. Id is left at its default.
                JValue v = (JValue)t;
                SccKey sccKey = new SccKey();
                sccKey.SccId = sccId;
                sccKey.LicenseKey = v.ToString();
                sccKeys.Add(sccKey);
            }
            return sccKeys;
        }
        #endregion
    }
}
