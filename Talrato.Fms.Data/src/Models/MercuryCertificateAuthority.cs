namespace Talrato.Fms.Data.Models;

/// <summary>
/// Talrato CA stuff for Mercury 2.0
/// </summary>
public class MercuryCertificateAuthority
{
  public int Id { get; set; }

  /// <summary>
  /// May be null, so readers must handle a missing certificate.
  /// </summary>
  public string? Certificate { get; set; }
}
