/*
 * Queues pending updates for Mercury signs through the AddUpdate inherited from TalratoDevice.
 */
using Microsoft.EntityFrameworkCore;
using Talrato.Fms.Data.Utils;

namespace Talrato.Fms.Data.Models
{
  public class MercurySign : TalratoDevice
  {
    public MercurySign()
    {

    }

    public void AddRegionUpdates()
    {
      AddUpdate(Enums.UpdateType.RegionAdminCredentials);
      AddUpdate(Enums.UpdateType.RegionApiCredentials);
    }

    public static void AddUpdateToAll(SccContext db, Enums.UpdateType updateType)
    {
      // DeviceUpdate must be loaded so AddUpdate's duplicate check sees existing rows;
      // unregistered or deleted signs are skipped.
      foreach (MercurySign mercurySign in db.MercurySign.Include(e => e.Region).Include(e => e.DeviceUpdate).Where(e => e.IsRegistered && !e.Deleted))
      {
        mercurySign.AddUpdate(updateType);
      }
      db.SaveChanges();
    }
  }
}
