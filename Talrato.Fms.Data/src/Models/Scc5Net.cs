using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Common;

namespace Talrato.Fms.Data.Models
{
  /// <summary>
  /// Scc5Net device
  /// </summary>
  public class Scc5Net : TalratoDevice
  {
    /// <summary>
    /// Inherits credentials, the update queue and the region link from TalratoDevice.
    /// </summary>
    public Scc5Net()
    {

    }
  }
}
