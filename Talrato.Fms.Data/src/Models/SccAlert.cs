using System;

namespace Talrato.Fms.Data.Models;

/// <summary>
/// Alerts coming from the device: SCC, Scc5net
/// </summary>
public class SccAlert
{
  public int Id { get; set; }

  public Guid SccId { get; set; }

  public string Alert { get; set; }

  /// <summary>
  /// Set to null! only for nullable analysis; it is null until it is assigned or loaded.
  /// </summary>
  public Scc Scc { get; set; } = null!;
}
