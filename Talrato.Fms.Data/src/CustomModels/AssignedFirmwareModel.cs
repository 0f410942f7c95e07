/*
 * Holds a flag for whether firmware is assigned and the assigned firmware string.
 */
namespace Talrato.Fms.Data.CustomModels
{
    public class AssignedFirmwareModel
    {
        public bool Assigned { get; set; }
        public string AssignedFirmware { get; set; }
    }
}
