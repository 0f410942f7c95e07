/*
 * Holds manager settings as key-value rows and turns a list of them into a flat JSON object of
 * string values, or parses such JSON back.
 */
using Newtonsoft.Json;
using System.Text;

namespace Talrato.Fms.Data.CustomModels
{
    public class SccManagerSetting
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public short Version { get; set; }
    }

    public static class SccManagerSettings
    {
        public static string ToJson(List<SccManagerSetting> settings)
        {
            bool first = true;
            StringBuilder json = new StringBuilder();
            json.Append('{');
            foreach (SccManagerSetting setting in settings)
            {
                if (first) { first = false; }
                else { json.Append(','); }
                // JsonConvert.ToString quotes and escapes each string, and nulls become empty
                // strings. Id and Version are not written, and duplicate keys are written twice.
                // Example: one row with Key "a" and Value "1" gives {"a":"1"}.
                json.Append(JsonConvert.ToString(setting.Key ?? string.Empty));
                json.Append(':');
                json.Append(JsonConvert.ToString(setting.Value ?? string.Empty));
            }
            json.Append('}');
            return json.ToString();
        }

        public static object FromJson(string json)
        {
            return JsonConvert.DeserializeObject(json);
        }
    }
}
