/*
 * Result of one operation on a Mercury Sign: the sign's identity, a success flag and error text.
 */
using Talrato.Fms.Data.Models;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercurySignOpModel
    {
        public Guid MercurySignId { get; set; }
        public string? MercurySignName { get; set; }
        public bool Succeeded { get; set; }
        public string? ErrorMessage { get; set; }

        public MercurySignOpModel() { }

        /// <summary>
        /// Sets only the identity; Succeeded stays false and ErrorMessage stays null until they are
        /// assigned.
        /// </summary>
        public MercurySignOpModel(MercurySign sign)
        {
            MercurySignId = sign.Id;
            MercurySignName = sign.Name;
        }
    }
}
