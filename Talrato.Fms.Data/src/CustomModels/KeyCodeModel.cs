/*
 * Holds the version and the per-device-family counts of a key code, converted to and from JSON
 * with Newtonsoft defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class KeyCodeModel
    {
        public int Version { get; set; }
        public int NumSccs { get; set; }
        public int NumScc5Nets { get; set; }
        public int NumMercurySigns { get; set; }
        public int NumCsis { get; set; }
        public string Error { get; set; }

        public KeyCodeModel() { }

        
        /// <summary>
        /// Missing properties keep their defaults (0 or null), the JSON text null returns null, and
        /// malformed text throws.
        /// </summary>
        public static KeyCodeModel FromJson(string json)
        {
            return JsonConvert.DeserializeObject<KeyCodeModel>(json);
        }
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
