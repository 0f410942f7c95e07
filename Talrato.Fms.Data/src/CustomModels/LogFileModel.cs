/*
 * Reduces a log JSON object to its SccMode, Success and SccMacAddress properties and drops every
 * other property.
 */
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class LogFileModel
    {
        public static JObject PartialCopy(JObject input)
        {
            JObject output = new JObject();
            output["SccMode"] = input["SccMode"];
            output["Success"] = input["Success"];
            output["SccMacAddress"] = input["SccMacAddress"];

            return output;
        }
    }
}
