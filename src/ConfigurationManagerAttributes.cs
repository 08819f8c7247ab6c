namespace Transmog
{
  /// <summary>
  /// Display hints a configuration manager reads from a setting's tags.
  /// </summary>
  public class ConfigurationManagerAttributes
  {
    /// <summary>
    /// Only an admin may change the setting while connected to a server.
    /// </summary>
    public bool? IsAdminOnly;
  }
}
