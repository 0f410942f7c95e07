using System;

namespace Talrato.Fms.Data.Models;

/// <summary>
/// Stored log file of scc command execution
/// </summary>
public class LogFile
{
  public int Id { get; set; }

  /// <summary>
  /// Device id stored as a plain value; no navigation property links it.
  /// </summary>
  public Guid SccId { get; set; }

  public string Content { get; set; } = null!;

  public bool Success { get; set; }

  public string SccMode { get; set; } = null!;

  public DateTime DateCreated { get; set; }

  public bool Deleted { get; set; }
}
