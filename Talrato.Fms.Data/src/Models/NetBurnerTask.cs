/*
 * Records one firmware update task for a device by SccId, with firmware reference, start and
 * optional end time, outcome, return code and status.
 */
using System;

namespace Talrato.Fms.Data.Models;

/// <summary>
/// History of firmware update tasks
/// </summary>
public class NetBurnerTask
{
  public int Id { get; set; }

  public Guid SccId { get; set; }

  public int FirmwareId { get; set; }

  public string FirmwareDisplay { get; set; }

  public DateTime StartTime { get; set; }

  public DateTime? EndTime { get; set; }

  public bool Success { get; set; }

  public int ReturnCode { get; set; }

  public string? Details { get; set; }

  public short Status { get; set; }
}
