/*
 * Makes the display form of a stored server certificate. The certificate text is copied, its name,
 * issuer, text and fingerprint come from CertificateUtils.GetCertificateFields, and the password
 * is reduced to a marker.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class ServerCertificateModel
    {
        public string Password { get; set; }
        public string Certificate { get; set; }
        public string Name { get; set; }
        public string Issuer { get; set; }
        public string Text { get; set; }
        public string Fingerprint { get; set; }

        /// <summary>
        /// Creates an empty ServerCertificateModel.
        /// </summary>
        public ServerCertificateModel()
        {
        }

        /// <summary>
        /// Creates a ServerCertificateModel from a ServerCertificate.
        /// </summary>
        /// <param name="certificate"></param>
        public ServerCertificateModel(ServerCertificate certificate)
        {
            // A null certificate leaves every property null.
            if(certificate != null)
            {
                // The stored password is never copied: a set password shows as "***", and a
                // missing or empty one as an empty string.
                Password = !string.IsNullOrEmpty(certificate.Password) ? "***" : string.Empty;
                Certificate = certificate.Certificate;
                string? name, issuer, text, fingerprint;
                CertificateUtils.GetCertificateFields(certificate.Certificate, out name, out issuer, out text, out fingerprint);
                Name = name;
                Issuer = issuer;
                Text = text;
                Fingerprint = fingerprint;
            }
        }
    }
}
