/*
 * Queues one update for an Scc5Net: the type as a short, a parameter id and a soft-delete flag.
 */
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.Models
{
  /// <summary>
  /// Update for Scc5Net device
  /// </summary>
  public class Scc5NetUpdate
  {
    public int Id { get; set; }

    public Guid Scc5NetId { get; set; }

    public Int16 UpdateType { get; set; }

    public int UpdatedParamId { get; set; }

    public bool Deleted { get; set; }

    public Scc5Net Scc5Net { get; set; }

    public Scc5NetUpdate()
    {

    }

    /// <summary>
    /// Sets Deleted to false and casts the enum to the Int16 that UpdateType holds.
    /// </summary>
    public Scc5NetUpdate(Enums.UpdateType updateType, int updatedParamId)
    {
      Deleted = false;
      UpdateType = (short)updateType;
      UpdatedParamId = updatedParamId;
    }
  }
}
