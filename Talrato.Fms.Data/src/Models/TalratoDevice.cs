/*
 * Base for devices such as Scc5Net and MercurySign, holding identity, credentials, the region link
 * and a list of pending DeviceUpdate entries. AddUpdate only appends to that list, while
 * RemoveUpdate and RemoveAllUpdates mark entries for deletion through the context; none of them
 * save.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.Models
{
  public abstract class TalratoDevice
  {
    /// <summary>
    /// Credentials start as empty strings, not null.
    /// </summary>
    public TalratoDevice()
    {
      Username = string.Empty;
      Password = string.Empty;
    }

    public Guid Id { get; set; }

    public Boolean Deleted { get; set; }

    public String? IpAddress { get; set; }

    public String? MacAddress { get; set; }

    public String? SerialNumber { get; set; }

    // Credentials

    public String Username { get; set; }

    public String Password { get; set; }

    public Boolean Trusted { get; set; }

    public Boolean IsRegistered { get; set; }

    public String? FirmwareVersion { get; set; }

    // Other Data

    public Guid RegionId { get; set; }

    public Region Region { get; set; }

    public List<DeviceUpdate> DeviceUpdate { get; set; }

    public List<FirmwareTask> FirmwareTask { get; set; }

    public string Name { get; set; }

    // Navigation methods

    public void AddUpdate(Enums.UpdateType updateType, int updatedParamId = -1)
    {
      // DeviceUpdate must be loaded first; on a null list, Any throws ArgumentNullException.
      if (!DeviceUpdate.Any(e => !e.Deleted && e.UpdateType == (short)updateType && e.UpdateParamId == updatedParamId))
      {
        DeviceUpdate.Add(new DeviceUpdate(updateType, updatedParamId));
      }
    }

    public void RemoveUpdate(SccContext db, Enums.UpdateType updateType, int updatedParamId = -1)
    {
      DeviceUpdate? update = DeviceUpdate.FirstOrDefault(e => !e.Deleted && e.UpdateType == (short)updateType && e.UpdateParamId == updatedParamId);
      if (update != null)
      {
        // Deletion goes through the context, so the entry stays in the in-memory DeviceUpdate list
        // until the data is reloaded.
        db.Remove(update);
      }
    }

    public void RemoveAllUpdates(SccContext db)
    {
      // Only db.Remove is called, so the list is not changed while it is iterated; entries already
      // marked Deleted are removed too.
      foreach (DeviceUpdate du in DeviceUpdate)
      {
        db.Remove(du);
      }
    }
  }
}
