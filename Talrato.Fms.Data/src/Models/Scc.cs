/*
 * Holds an SCC unit with its region, codec, certificate and a queue of pending SccUpdate entries.
 * AddUpdate and RemoveUpdate edit that queue in memory and keep the Updated flag in step with it.
 * HandleFirmwareUpdates compares assigned and running firmware and calls one of those two. The
 * static helpers load SccUpdate for every non-deleted unit in a region and apply the same change;
 * none of them save, so the caller must call SaveChanges afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Data.Utils;
using Common = Talrato.Fms.Common;

namespace Talrato.Fms.Data.Models
{
  /// <summary>
  /// SCC unit, includes important last polled information and details
  /// </summary>
  public class Scc
  {
    /// <summary>
    /// SccData and SccUpdate start empty so AddUpdate works on a unit that was never loaded from
    /// the database.
    /// </summary>
    public Scc()
    {
      this.SccData = new HashSet<SccData>();
      SccUpdate = new HashSet<SccUpdate>();
    }

    public Guid Id { get; set; }

    public Guid RegionId { get; set; }

    public int CodecId { get; set; }

    public string? MacAddress { get; set; }

    public string? SerialNumber { get; set; }

    public string IpAddress { get; set; } = null!;

    public string? Name { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public Int16 State { get; set; }

    public DateTime LastStateChangeTime { get; set; }

    public bool Updated { get; set; }

    public string? FirmwareVersion { get; set; }

    public bool Deleted { get; set; }

    public bool IsRegistered { get; set; }

    public Int16 Version { get; set; }

    public string? AssignedFirmwareVersion { get; set; }

    public string? CodecSystemName { get; set; }

    public int? CertificateId { get; set; }

    public ServerCertificate Certificate { get; set; } = null!;

    public Codec Codec { get; set; } = null!;

    public Region Region { get; set; } = null!;

    public ICollection<SccData> SccData { get; set; }

    public ICollection<SccUpdate> SccUpdate { get; set; }

    public ICollection<SccKey> SccKey { get; set; }

    public ICollection<SccAlert> SccAlert { get; set; }

    /// <summary>
    /// With Name "Lobby", CodecSystemName "Room1" and MacAddress "AA" this gives "Lobby - Room1
    /// [AA]"; with no system name it gives "Lobby [AA]".
    /// </summary>
    public string Label {
      get
      {
        if (!string.IsNullOrEmpty(CodecSystemName))
          return $"{Name} - {CodecSystemName} [{MacAddress}]";
        else
          return Name + " [" + MacAddress + "]";
      }
    }

    // Navigation methods

    public void AddUpdate(Enums.UpdateType updateType, int updatedParamId = -1)
    {
      // A non-deleted entry with the same type and param id is never queued twice; when a new
      // entry is added, Updated is cleared so the unit reads as having work pending.
      if (!SccUpdate.Any(e => !e.Deleted && e.UpdateType == (short)updateType && e.UpdatedParamId == updatedParamId))
      {
        SccUpdate.Add(new SccUpdate(updateType, updatedParamId));
        Updated = false;
      }
    }

    public void RemoveUpdate(Enums.UpdateType updateType, int updatedParamId = -1)
    {
      // This one update can be removed
      SccUpdate? update = SccUpdate.FirstOrDefault(e => !e.Deleted && e.UpdateType == (short)updateType && e.UpdatedParamId == updatedParamId);
      if (update != null)
      {
        SccUpdate.Remove(update);
        // Count includes entries marked Deleted, so Updated turns true only once the collection is
        // fully empty.
        Updated = SccUpdate.Count == 0;
      }
    }

    /// <summary>
    /// Queues a firmware update when an assigned version is set and its extracted form differs from
    /// the running one. Otherwise it drops any pending firmware update. A null version counts as
    /// none.
    /// </summary>
    public void HandleFirmwareUpdates()
    {
      // Both versions are trimmed and null becomes "" before extraction, so the comparison is
      // between extracted forms, compared ordinally and case-sensitively.
      string assignedFirmware = Fms.Data.Utils.SccUtils.ExtractFirmwareVersion((AssignedFirmwareVersion ?? "").Trim()).ReturnObject;
      string firmware = Fms.Data.Utils.SccUtils.ExtractFirmwareVersion((FirmwareVersion ?? "").Trim()).ReturnObject;
      // This test uses the raw assigned value: null or whitespace-only always removes the firmware
      // update, even if extraction would return something.
      if (!string.IsNullOrEmpty(AssignedFirmwareVersion?.Trim()) && !assignedFirmware.Equals(firmware))
      {
        AddUpdate(Enums.UpdateType.Firmware);
      }
      else
      {
        RemoveUpdate(Enums.UpdateType.Firmware);
      }
    }

    public static void AddRegionUpdates(SccContext db, Guid regionId, Enums.UpdateType updateType, int updatedParamId = -1)
    {
      // ToList materialises the units before AddUpdate changes their collections, so the query is
      // not enumerated while entities change.
      foreach (Scc scc in db.Scc.Include(e => e.SccUpdate).Where(e => e.RegionId == regionId && !e.Deleted).ToList())
      {
        scc.AddUpdate(updateType, updatedParamId);
      }
    }

    public static void AddRegionCodecUpdates(SccContext db, Guid regionId, int codecId, Enums.UpdateType updateType, int updateParamId, bool gen2 = true)
    {
      foreach (Scc scc in db.Scc.Include(e => e.SccUpdate).Where(e => e.RegionId == regionId && e.CodecId == codecId && !e.Deleted).ToList())
      {
        // With gen2 false, units whose Version equals SccGen2 are skipped; the default true
        // includes every matching unit.
        if (gen2 || scc.Version != (short)Enums.HardwareVersion.SccGen2)
        {
          scc.AddUpdate(updateType, updateParamId);
        }
      }
    }

    /// <summary>
    /// Only the first matching non-deleted entry per unit is removed, the same as a single
    /// RemoveUpdate call.
    /// </summary>
    public static void RemoveUpdates(SccContext db, Guid regionId, Enums.UpdateType updateType, int updatedParamId = -1)
    {
      foreach (Scc scc in db.Scc.Include(e => e.SccUpdate).Where(e => e.RegionId == regionId && !e.Deleted).ToList())
      {
        scc.RemoveUpdate(updateType, updatedParamId);
      }
    }
  }
}
