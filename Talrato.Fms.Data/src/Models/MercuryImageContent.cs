/*
 * Stores raw image bytes with a navigation back to its MercuryImage.
 */
namespace Talrato.Fms.Data.Models;

public class MercuryImageContent
{
  public int Id { get; set; }

  public byte[]? Image { get; set; }

  public MercuryImage? MercuryImage { get; set; } 
}
