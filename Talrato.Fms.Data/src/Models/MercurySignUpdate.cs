/*
 * Records one pending update type for a Mercury sign, stored as a short cast from the UpdateType
 * enum.
 */
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.Models
{
  public class MercurySignUpdate
  {
    public int Id { get; set; }

    public Guid MercurySignId { get; set; }

    public Int16 UpdateType { get; set; }

    public MercurySign MercurySign { get; set; }

    public MercurySignUpdate()
    {

    }

    public MercurySignUpdate(Enums.UpdateType updateType)
    {
      UpdateType = (short)updateType;
    }
  }
}
