/*
 * Firmware image view that turns the stored release-notes JSON into a string array and maps the
 * Version number to a product label.
 */
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Newtonsoft.Json.Linq;
using System;

namespace Talrato.Fms.Data.CustomModels
{
    public class FirmwareModel
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public string ReleaseDate { get; set; }
        public string[] ReleaseNotes { get; set; }
        public string Display { get; set; }
        public short? Major { get; set; }
        public short? Minor { get; set; }
        public short? Patch { get; set; }
        public string Build { get; set; }
        public string Hash { get; set; }
        public short Version { get; set; }
        public DateTime DateCreated { get; set; }
        public bool Deleted { get; set; }
        public string Product { get; set; }

        public FirmwareModel() { }
        public FirmwareModel(Firmware firmware)
        {
            Id = firmware.Id;
            FileName = firmware.FileName;
            // A null ReleaseDate stays null; otherwise the date is formatted with the current
            // culture's short date pattern.
            ReleaseDate = firmware.ReleaseDate?.ToShortDateString();
            try
            {
                // ReleaseNotes must be a JSON array. For example, ["Fix A","Fix B"] gives two
                // entries without quotes, while object elements become their JSON text.
                var relNotes = JArray.Parse(firmware.ReleaseNotes);

                ReleaseNotes = new string[relNotes.Count];

                int i = 0;

                foreach (var str in relNotes)
                {

                    ReleaseNotes[i++] = str.ToString();
                }
            }
            catch
            {
                // Null, malformed or non-array notes give a single empty string, so ReleaseNotes
                // is never null after this constructor.
                ReleaseNotes = new string[1];
                ReleaseNotes[0] = "";
            }
            Display = firmware.Display;
            Major = firmware.Major;
            Minor = firmware.Minor;
            Patch = firmware.Patch;
            Build = firmware.Build;
            Version = firmware.Version;
            Hash = firmware.Hash;
            DateCreated = firmware.DateCreated;
            Deleted = firmware.Deleted;

            // Version is cast to HardwareVersion, and a value with no case leaves Product null.
            switch((Enums.HardwareVersion)Version)
            {
                case Enums.HardwareVersion.SccGen2:
                    Product = "SCC Gen-2";
                    break;
                case Enums.HardwareVersion.SccGen4:
                    Product = "SCC";
                    break;
                case Enums.HardwareVersion.Scc5Net:
                    Product = "SCC5Net";
                    break;
                case Enums.HardwareVersion.MercurySign:
                    Product = "Mercury";
                    break;
                case Enums.HardwareVersion.Csi:
                    Product = "CSI";
                    break;
            }
        }
    }
}
