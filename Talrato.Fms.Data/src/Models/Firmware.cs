/*
 * Entity for an uploaded firmware image and its version fields. Crypto.Windows decides where the
 * bytes live. When it is true, they are stored in the FirmwareContent row with the same Id.
 * Otherwise they are stored in a file under a fixed directory named by FileName, and the row keeps
 * an empty array. GetFirmwareContent, UpdateFirmwareContent and DeleteFirmware all follow the same
 * choice, so content is found again only if the flag has the same value when it is read as when it
 * was written.
 */
using Talrato.Fms.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talrato.Fms.Data.Models
{
    public class Firmware
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public string ReleaseNotes { get; set; }
        public string Display { get; set; }
        public short? Major { get; set; }
        public short? Minor { get; set; }
        public short? Patch { get; set; }
        public string Hash { get; set; }
        public DateTime DateCreated { get; set; }
        public bool Deleted { get; set; }
        public string Build { get; set; }
        public short Version { get; set; }

        public List<FirmwareBatch> FirmwareBatch { get; set; }
        public FirmwareContent FirmwareContent { get; set; }

        private static string GetFirmwarePath(string filename)
        {
            return "/home/app/var/fmsfirmware/" + filename;
        }

        /// <summary>
        /// In the file branch it builds a detached FirmwareContent from disk instead of querying
        /// the database. In the database branch, First throws if no content row has this Id.
        /// </summary>
        public FirmwareContent GetFirmwareContent(SccContext db)
        {
            if (Crypto.Windows)
            {
                return db.FirmwareContent.Where(e => e.Id == this.Id).First();
            }
            else
            {
                return new FirmwareContent
                {
                    Id = this.Id,
                    Content = File.ReadAllBytes(GetFirmwarePath(this.FileName)),
                    Firmware = this
                };
            }
        }

        /// <summary>
        /// Empties the stored bytes and sets Deleted, saves, and only then removes the file. First
        /// throws if there is no content row, and in that case nothing is changed.
        /// </summary>
        public void DeleteFirmware(SccContext db)
        {
            // Wipe the contents in the database, but we'll keep the record so people will know that it was previously uploaded
            FirmwareContent content = db.FirmwareContent.Where(e => e.Id == this.Id).First();
            content.Content = Array.Empty<byte>();
            Deleted = true;
            db.SaveChanges();

            if (!Crypto.Windows)
            {
                File.Delete(GetFirmwarePath(FileName));
            }
        }

        /// <summary>
        /// Hash is computed from the given bytes in both branches, so it matches the file even when
        /// the row holds an empty array. The new FirmwareContent replaces any attached one and is
        /// not saved here.
        /// </summary>
        public void UpdateFirmwareContent(byte[] byteContent)
        {
            FirmwareContent fwContent = new FirmwareContent();
            if (Crypto.Windows)
            {
                fwContent.Content = byteContent;
            }
            else
            {
                File.WriteAllBytes(GetFirmwarePath(FileName), byteContent);
                fwContent.Content = [];
            }
            this.FirmwareContent = fwContent;
            this.Hash = Crypto.Hash(byteContent);
        }
    }
}
