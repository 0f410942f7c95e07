using System;

namespace Talrato.Fms.Data.Models
{
  /// <summary>
  /// Device configurations for different signs that are fetched from the live device
  /// </summary>
  public class MercuryConfig
  {
    public int Id { get; set; }

    /// <summary>
    /// Each section is kept as text and not parsed here. DateTime is also a string, not a
    /// timestamp.
    /// </summary>
    public string Version { get; set; } = null!;

    public string Network { get; set; } = null!;

    public string PortSecurity { get; set; } = null!;

    public string Security { get; set; } = null!;

    public string DateTime { get; set; } = null!;

    public string Features { get; set; } = null!;

    public string Integrations { get; set; } = null!;

    public string Name { get; set; } = null!;

    public bool Deleted { get; set; }
  }
}
