namespace Talrato.Fms.Data.Models
{
    /// <summary>
    /// Adds nothing to TalratoDevice. Its own type lets models such as DeviceUpdate reference it
    /// apart from other device kinds.
    /// </summary>
    public class Csi : TalratoDevice
    {
        public Csi()
        {
        }
    }
}
