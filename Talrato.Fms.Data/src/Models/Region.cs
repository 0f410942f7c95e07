/*
 * Groups SCCs, Scc5Nets, Mercury signs, codec data and CSIs under one region, and holds the
 * region-wide credentials for each device family. Each secret carries an update time and the id of
 * whoever changed it. The Has… helpers run Common.Crypto.Decrypt on the stored string at every
 * read and count a value as present only when the decrypted text is non-empty. The credential
 * pairs combine a username check and a password check, so a family counts as configured only when
 * both decrypt to text.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
  /// <summary>
  /// Region data for SCCs, Scc5Nets, and MercurySigns.
  /// </summary>
  public class Region
  {
    /// <summary>
    /// Starts CodecData, Scc, Scc5Net and MercurySign as empty sets so items can be added to a new
    /// Region without null checks.
    /// </summary>
    public Region()
    {
      CodecData = new HashSet<CodecData>();
      Scc = new HashSet<Scc>();
      Scc5Net = new HashSet<Scc5Net>();
      MercurySign = new HashSet<MercurySign>();
    }

    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    /// <summary>
    /// The password, PIN and username strings here hold encrypted text, since every helper below
    /// decrypts them before testing.
    /// </summary>
    public string? SccPassword { get; set; }

    public DateTime? SccPasswordUpdateTime { get; set; }

    public int? SccPasswordUpdatedBy { get; set; }

    public string? Scc5NetPassword { get; set; }

    public DateTime? Scc5NetPasswordUpdateTime { get; set; }

    public int? Scc5NetPasswordUpdatedBy { get; set; }

    public string? Scc5NetInRoomPin { get; set; }

    public DateTime? Scc5NetInRoomPinUpdateTime { get; set; }

    public int? Scc5NetInRoomPinUpdatedBy { get; set; }

    public string? SccUsername { get; set; }

    public string? Scc5NetUsername { get; set; }

    public string? MercuryAdminPassword { get; set; }

    public DateTime? MercuryAdminPasswordUpdateTime { get; set; }

    public int? MercuryAdminPasswordUpdatedBy { get; set; }

    public string? MercuryApiPassword { get; set; }

    public DateTime? MercuryApiPasswordUpdateTime { get; set; }

    public int? MercuryApiPasswordUpdatedBy { get; set; }

    public string? MercuryAdminUsername { get; set; }

    public string? MercuryApiUsername { get; set; }

    public string? CsiUsername { get; set; }

    public string? CsiPassword { get; set; }

    public DateTime? CsiPasswordUpdateTime { get; set; }

    public int? CsiPasswordUpdatedBy { get; set; }

    public string? CsiInRoomPin { get; set; }

    public DateTime? CsiInRoomPinUpdateTime { get; set; }

    public int? CsiInRoomPinUpdatedBy { get; set; }

    public ICollection<CodecData> CodecData { get; set; }

    public ICollection<Scc> Scc { get; set; }

    public ICollection<Scc5Net> Scc5Net { get; set; }

    public ICollection<MercurySign> MercurySign { get; set; }

    public ICollection<Csi> Csi { get; set; }

    // Helpers

    public bool HasMercuryAdminCredentials {
      // && short-circuits, so when the username decrypts to empty the password is never decrypted.
      get { return HasMercuryAdminUsername && HasMercuryAdminPassword; }
    }
    public bool HasMercuryApiCredentials {
      get { return HasMercuryApiUsername && HasMercuryApiPassword; }
    }

    /// <summary>
    /// Every read decrypts again; cache the result if these are checked in a loop.
    /// </summary>
    public bool HasMercuryAdminUsername => !string.IsNullOrEmpty(Common.Crypto.Decrypt(MercuryAdminUsername));
    public bool HasMercuryAdminPassword => !string.IsNullOrEmpty(Common.Crypto.Decrypt(MercuryAdminPassword));
    public bool HasMercuryApiUsername => !string.IsNullOrEmpty(Common.Crypto.Decrypt(MercuryApiUsername));
    public bool HasMercuryApiPassword => !string.IsNullOrEmpty(Common.Crypto.Decrypt(MercuryApiPassword));

    public bool HasCsiPassword => !string.IsNullOrEmpty(Common.Crypto.Decrypt(CsiPassword));
    public bool HasCsiUsername => !string.IsNullOrEmpty(Common.Crypto.Decrypt(CsiUsername));
    /// <summary>
    /// Unlike the Mercury and Scc5Net pairs, this one checks the password before the username,
    /// which only changes which decrypt runs first.
    /// </summary>
    public bool HasCsiCredentials => HasCsiPassword && HasCsiUsername;
    public bool HasCsiInRoomPin => !string.IsNullOrEmpty(Common.Crypto.Decrypt(CsiInRoomPin));

    public bool HasScc5NetPassword => !string.IsNullOrEmpty(Common.Crypto.Decrypt(Scc5NetPassword));
    public bool HasScc5NetUsername => !string.IsNullOrEmpty(Common.Crypto.Decrypt(Scc5NetUsername));
    public bool HasScc5NetCredentials => HasScc5NetUsername && HasScc5NetPassword;
    public bool HasScc5NetInRoomPin => !string.IsNullOrEmpty(Common.Crypto.Decrypt(Scc5NetInRoomPin));


    public string? SccUsernameOrDefault
    {
      get
      {
        // The test is on the stored string, not its decrypted form: null or "" yields "sysop",
        // while a stored value that decrypts to empty returns that empty text.
        if (string.IsNullOrEmpty(this.SccUsername))
          return "sysop";
        else
          return Common.Crypto.Decrypt(this.SccUsername);
      }
    }
  }
}
