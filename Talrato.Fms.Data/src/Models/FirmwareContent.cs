/*
 * Entity holding firmware bytes; its Id is the same as the owning Firmware's Id.
 */
namespace Talrato.Fms.Data.Models
{
    public class FirmwareContent
    {
        public int Id { get; set; }
        public byte[] Content { get; set; }
        public Firmware Firmware { get; set; }
    }
}
