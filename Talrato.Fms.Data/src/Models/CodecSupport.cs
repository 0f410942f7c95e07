/*
 * Pairs a codec type with a version string named UdpUpToVersion.
 */
namespace Talrato.Fms.Data.Models
{
    public class CodecSupport
    {
        public string CodecType { get; set; }
        public string UdpUpToVersion { get; set; }
    }
}
