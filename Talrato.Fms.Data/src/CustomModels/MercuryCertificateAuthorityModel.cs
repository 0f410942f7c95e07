/*
 * View of a stored certificate authority that keeps the raw certificate text and exposes the
 * fields CertificateUtils extracts from it.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json.Linq;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercuryCertificateAuthorityModel
    {
        public int Id { get; set; }
        public string? Certificate { get; set; }
        public string? Name { get; set; }
        public string? Issuer { get; set; }
        public string? Text { get; set; }
        public string? Fingerprint { get; set; }

        public MercuryCertificateAuthorityModel()
        {
        }

        /// <summary>
        /// A null entity yields a model with Id 0 and all strings null.
        /// </summary>
        public MercuryCertificateAuthorityModel(MercuryCertificateAuthority certificate)
        {
            if (certificate != null)
            {
                this.Id = certificate.Id;
                this.Certificate = certificate.Certificate;
                string? name;
                string? issuer;
                string? text;
                string? fingerprint;

                // Name, Issuer, Text and Fingerprint come only from this call, so they hold
                // whatever CertificateUtils reads from the stored text.
                CertificateUtils.GetCertificateFields(certificate.Certificate, out name, out issuer, out text, out fingerprint);

                this.Name = name;
                this.Issuer = issuer;
                this.Text = text;
                this.Fingerprint = fingerprint;
            }
        }
    }
}
