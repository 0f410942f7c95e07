namespace Talrato.Fms.Data.Models;

/// <summary>
/// Talrato mercury firmware files
/// </summary>
public class MercuryImage
{
  public int Id { get; set; }

  public string? Filename { get; set; }

  public string? Hash { get; set; }

  /// <summary>
  /// The bytes live in MercuryImageContent; load this navigation when they are needed.
  /// </summary>
  public MercuryImageContent? MercuryImageContent { get; set; }
}
