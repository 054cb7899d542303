namespace Melretro.SQLsafe.Service.Filter
{
  /// <summary>
  /// The filter service's settings, read from App.config's appSettings at start.
  /// </summary>
  public sealed class ServiceConfig
  {
    /// <summary>
    /// Gets or sets the folder where operation metadata files are kept.
    /// </summary>
    public string MetadataLocation { get; set; }

    /// <summary>
    /// Gets or sets the interval, in seconds, between progress status passes.
    /// </summary>
    public int ProgressStatusInterval { get; set; }

    /// <summary>
    /// Gets or sets the drive of the filter driver that mounts are made on.
    /// </summary>
    public string FilterDrive { get; set; }
  }
}
