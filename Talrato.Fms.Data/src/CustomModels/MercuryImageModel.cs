/*
 * Flattens a Mercury image entity to its id, file name and hash.
 */
using Talrato.Fms.Data.Models;

namespace Talrato.Fms.Data.CustomModels
{
    public class MercuryImageModel
    {
        public int Id { get; set; }
        public string? Filename { get; set; }
        public string? Hash { get; set; }

        public MercuryImageModel()
        {
        }

        public MercuryImageModel(MercuryImage image)
        {
            Id = image.Id;
            Filename = image.Filename;
            Hash = image.Hash;
        }

    }
}
