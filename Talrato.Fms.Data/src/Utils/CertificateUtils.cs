using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Talrato.Fms.Data.Utils
{
    /// <summary>
    /// Static helpers that read display fields from certificates and load CA bundles from PEM text.
    /// </summary>
    public static class CertificateUtils
    {
        // Input should be in this format "DC=com, DC=example, CN=Example Issuing CA"
        internal static string ExtractIssuerName(string input)
        {
            // "N/A" is returned when neither an O= nor a CN= part is found, or when parsing
            // throws.
            string name = "N/A";

            try
            {
                // Collapsing ", " first makes each part start with its key, e.g. "DC=com,
                // DC=example, CN=Example Issuing CA" gives "DC=com", "DC=example" and "CN=Example
                // Issuing CA".
                string[] parts = input.Replace(", ", ",").Split(',');
                string partCN = parts.FirstOrDefault(e => e.StartsWith("CN="));
                string partO = parts.FirstOrDefault(e => e.StartsWith("O="));
                // O= wins over CN=. "OU=" parts do not match the "O=" prefix.
                if (partO != null)
                {
                    name = partO.Replace("O=", "");
                }
                else if (partCN != null)
                {
                    name = partCN.Replace("CN=", "");
                }
            }
            catch (Exception) { }

            return name.Trim('"');
        }

        // Input should be in this format "EN=10.3.10.11, OU=10.3.10.5, DC=com, DC=example, CN=device-01.example"
        internal static string ExtractName(string input)
        {
            string name = "N/A";
            try
            {
                // Only the CN part is used; the example above yields "device-01.example".
                string part = input.Replace(", ", ",").Split(',').FirstOrDefault(e => e.StartsWith("CN="));
                if (part != null)
                {
                    name = part.Replace("CN=", "");
                }
            }
            catch (Exception) { }

            return name.Trim('"');
        }

        /// <summary>
        /// Sets Name, Issuer and Text from the PEM held in "Certificate", then drops PrivateKey. A
        /// missing or unreadable "Certificate" gives empty fields.
        /// </summary>
        internal static void AddCertificateFields(JObject certificate)
        {
            try
            {
                string name, issuer, text, fingerprint;
                GetCertificateFields(certificate["Certificate"]?.ToString(), out name, out issuer, out text, out fingerprint);
                certificate["Name"] = name;
                certificate["Issuer"] = issuer;
                certificate["Text"] = text;
                if (certificate["PrivateKey"] != null)
                {
                    certificate.Remove("PrivateKey");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// All outputs start empty, so a certificate that fails to parse yields empty strings
        /// instead of an exception.
        /// </summary>
        internal static void GetCertificateFields(string certificate, out string name, out string issuer, out string text, out string fingerprint)
        {
            name = string.Empty;
            issuer = string.Empty;
            text = string.Empty;
            fingerprint = string.Empty;

            try
            {
                X509Certificate2 cert2 = new X509Certificate2(Encoding.UTF8.GetBytes(certificate));
                name = ExtractName(cert2.Subject);
                issuer = CertificateUtils.ExtractIssuerName(cert2.Issuer);
                text = cert2.ToString(true);
                // The thumbprint is the hex SHA-1 hash, lowercased here.
                fingerprint = cert2.Thumbprint.ToLower();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads every BEGIN/END CERTIFICATE block in file order and ignores text between blocks. A
        /// missing file or an unparsable block throws out of this method.
        /// </summary>
        internal static X509Certificate2Collection LoadCertificateAuthorities(string filePath)
        {
            X509Certificate2Collection certs = new X509Certificate2Collection();
            // Read the entire file and parse the certificates
            string fileContent = File.ReadAllText(filePath, Encoding.UTF8);

            // Parse PEM format or concatenated certificates
            int startIndex = -1;
            int endIndex = -1;
            string beginCert = "-----BEGIN CERTIFICATE-----";
            string endCert = "-----END CERTIFICATE-----";
            do
            {
                // The search resumes after the previous END marker; on the first pass endIndex + 1
                // is 0.
                startIndex = fileContent.IndexOf(beginCert, endIndex + 1);
                if (startIndex != -1)
                {
                    endIndex = fileContent.IndexOf(endCert, startIndex);
                    // A BEGIN marker with no END after it ends the loop, and that block is not
                    // loaded.
                    if (endIndex != -1)
                    {
                        // The END marker is kept in the substring so the block is complete PEM.
                        endIndex += endCert.Length;
                        string cert = fileContent.Substring(startIndex, endIndex - startIndex);
                        X509Certificate2 certificate = new X509Certificate2(Encoding.UTF8.GetBytes(cert));
                        certs.Add(certificate);
                    }
                }
            } while (startIndex != -1 && endIndex != -1);
            return certs;
        }

        /**
         * Get a chain policy that will properly verify our signed certificates if the Certificate Authority chain is loaded into the store.
         */
        public static X509ChainPolicy GetCertificateAuthorityPolicy()
        {
            // A chain is trusted only if it leads to a root in CustomTrustStore, and nothing is
            // fetched over the network.
            X509ChainPolicy policy = new()
            {
                // Set the trust mode to CustomRootTrust
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                DisableCertificateDownloads = true,
                // Set the revocation mode to NoCheck (to avoid a revocation error due to lack of network connection)
                RevocationMode = X509RevocationMode.NoCheck,
            };

            // The CA file is read again on every call; if it is missing, this throws.
            policy.CustomTrustStore.AddRange(CertificateUtils.LoadCertificateAuthorities("/home/app/var/keys/ca.pem"));
            return policy;
        }
    }
}
