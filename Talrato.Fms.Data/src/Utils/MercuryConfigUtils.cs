/*
 * Masks secret fields in three kinds of JSON configuration: port-security network passwords, NTP
 * client and server keys, and SNMP manager community strings and keys. Each method parses with
 * Newtonsoft's JObject, replaces each non-empty secret with eight asterisks, and returns the
 * indented re-serialised JSON. For null or empty input, and whenever parsing or a cast throws, the
 * result is an empty string. A caller therefore sees the same output for a failure as for an empty
 * config.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Talrato.Fms.Data.Utils
{
    internal static class MercuryConfigUtils
    {
        internal static string ScrubPortSecurity(string portSecurityStr)
        {
            try
            {
                if (!string.IsNullOrEmpty(portSecurityStr))
                {
                    // Parse the JSON string into a JObject
                    var portSecurity = JObject.Parse(portSecurityStr);

                    // Get the "networks" array
                    var networks = (JArray)portSecurity["networks"];
                    // A missing networks key is accepted, and the JSON comes back unchanged apart
                    // from formatting. If networks is present but not an array, the cast throws
                    // and the method returns an empty string.
                    if (networks != null)
                    {
                        // Iterate through each network object and mask a non-empty "password"
                        foreach (var network in networks)
                        {
                            // Empty passwords are left as they are, so asterisks appear only where
                            // a value existed. A JSON null prints as an empty string and is also
                            // left alone.
                            if (network["password"] != null && network["password"].ToString() != "")
                            {
                                network["password"] = "********";
                            }
                        }
                    }

                    // Return the modified JSON string
                    return portSecurity.ToString();
                }
            }
            catch (Exception ex) { }
            // Reached for null or empty input and after any exception in the try block.
            return "";
        }

        internal static string ScrubNtp(string ntpStr)
        {
            try
            {
                if (!string.IsNullOrEmpty(ntpStr))
                {
                    var ntpJson = JObject.Parse(ntpStr);
                    var ntpClients = (JArray)ntpJson["clients"];
                    if (ntpClients != null)
                    {
                        foreach (var client in ntpClients)
                        {
                            if (client["key"] != null && client["key"].ToString() != "")
                            {
                                client["key"] = "********";
                            }
                        }
                    }

                    // The server entry is optional. If it is present but not an object, the cast
                    // throws and the whole result becomes an empty string.
                    var ntpServer = (JObject)ntpJson["server"];
                    if (ntpServer != null)
                    {
                        if (ntpServer["key"] != null && ntpServer["key"].ToString() != "")
                        {
                            ntpServer["key"] = "********";
                        }
                    }

                    return ntpJson.ToString();
                }
            }
            catch (Exception ex) { }
            return "";
        }

        internal static string ScrubSecurity(string securityStr)
        {
            try
            {
                if (!string.IsNullOrEmpty(securityStr))
                {
                    var securityJson = JObject.Parse(securityStr);
                    var snmpJson = (JObject)securityJson["snmp"];
                    if (snmpJson != null)
                    {
                        var snmpMgrs = (JArray)snmpJson["managers"];
                        // Unlike the other lists, managers is not null-checked. An snmp object
                        // without managers makes foreach throw, which yields an empty string.
                        foreach (var mgr in snmpMgrs)
                        {
                            // JToken lookups are case-sensitive, so only these exact capitalised
                            // key names are masked.
                            if (mgr["Community"] != null && mgr["Community"].ToString() != "")
                            {
                                mgr["Community"] = "********";
                            }
                            if (mgr["AuthKey"] != null && mgr["AuthKey"].ToString() != "")
                            {
                                mgr["AuthKey"] = "********";
                            }
                            if (mgr["PrivKey"] != null && mgr["PrivKey"].ToString() != "")
                            {
                                mgr["PrivKey"] = "********";
                            }
                        }
                    }

                    return securityJson.ToString();
                }
            }
            catch (Exception ex) { }
            return "";
        }
    }
}
