namespace Melretro.SQLsafe.Service.Filter
{
  using System;
  using System.Configuration;
  using System.IO;

  using Melretro.SQLsafe.Service.Filter.InstantRestore;
  using Melretro.SQLsafe.Shared;
  using Melretro.SQLsafe.Shared.Service;
  using Melretro.SQLsafe.Shared.Service.Backup;

  /// <summary>
  /// The filter service: restarts saved operations at start and answers the requests that the
  /// backup service sends.
  /// </summary>
  public sealed class FilterServer
  {
    /// <summary>
    /// The running server.
    /// </summary>
    private static FilterServer instance;

    /// <summary>
    /// The settings.
    /// </summary>
    private readonly ServiceConfig serviceConfig;

    /// <summary>
    /// Initializes a new instance of the <see cref="FilterServer" /> class.
    /// </summary>
    /// <param name="serviceConfig">The settings.</param>
    public FilterServer(ServiceConfig serviceConfig)
    {
      ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
      this.serviceConfig = serviceConfig;
    }

    /// <summary>
    /// Gets the running server.
    /// </summary>
    public static FilterServer Instance
    {
      get { return instance; }
    }

    /// <summary>
    /// Gets the settings.
    /// </summary>
    public ServiceConfig ServiceConfig
    {
      get { return serviceConfig; }
    }

    /// <summary>
    /// Starts the operation manager and restarts the operations whose metadata files are on disk.
    /// </summary>
    public void Start()
    {
      instance = this;
      OperationManager.Initialize(serviceConfig.MetadataLocation);
      OperationManager.LoadOperations<HydrateOperation>(null);
    }

    /// <summary>
    /// Asks all active operations to stop.
    /// </summary>
    public void Stop()
    {
      OperationManager.HaltOperations();
    }

    /// <summary>
    /// Starts an instant restore. A failed start ends the operation as Failure with the error in
    /// its output.
    /// </summary>
    /// <returns>The operation GUID.</returns>
    public Guid InstantRestore(InstantRestoreOperationConfig operationConfig, EngineOperationConfig engineOperationConfig)
    {
      OperationManager.BeginQuery();
      try
      {
        HydrateOperation operation = new HydrateOperation(operationConfig, engineOperationConfig);
        OperationManager.RegisterOperation(operation);
        try
        {
          operation.Start();
          OperationManager.SaveOperation(operation);
        }
        catch (Exception e)
        {
          Logger.ErrorFormat("Instant restore of database \"{0}\" failed to start.  {1}", operationConfig.DatabaseName, e.Message);
          OperationManager.UnregisterOperation(operation);
        }
        return operation.OperationGuid;
      }
      finally
      {
        OperationManager.EndQuery();
      }
    }

    /// <summary>
    /// Gets the status of an active or recently completed operation.
    /// </summary>
    public void GetOperationStatus(Guid operationGuid, out string outputText, out OperationStatusCode operationStatus)
    {
      OperationManager.BeginQuery();
      try
      {
        OperationManager.GetOperationStatus(operationGuid, out outputText, out operationStatus);
      }
      finally
      {
        OperationManager.EndQuery();
      }
    }

    /// <summary>
    /// Cancels an operation.
    /// </summary>
    /// <returns>False if no active operation has the GUID.</returns>
    public bool CancelOperation(Guid operationGuid)
    {
      OperationManager.BeginQuery();
      try
      {
        IRestartableOperation operation = OperationManager.GetOperation(operationGuid);
        if (operation == null)
        {
          return false;
        }
        OperationManager.CancelOperation(operation);
        return true;
      }
      finally
      {
        OperationManager.EndQuery();
      }
    }

    /// <summary>
    /// Sets or, with an empty path, unsets the metadata location of an instance.
    /// </summary>
    public bool SetMetadataLocation(string instanceName, string path)
    {
      OperationManager.BeginQuery();
      try
      {
        return OperationManager.SetMetadataBaseLocation(instanceName, path);
      }
      finally
      {
        OperationManager.EndQuery();
      }
    }

    /// <summary>
    /// Shuts down the operations of an instance.
    /// </summary>
    public void UnloadOperations(string instanceName)
    {
      OperationManager.BeginQuery();
      try
      {
        OperationManager.UnloadOperations(instanceName);
      }
      finally
      {
        OperationManager.EndQuery();
      }
    }

    /// <summary>
    /// Starts the service with the settings of App.config and stops it on Enter or end of input.
    /// </summary>
    public static void Main()
    {
      ServiceConfig config = new ServiceConfig();
      // A relative location is taken from the program's folder.
      config.MetadataLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["MetadataLocation"]);
      config.ProgressStatusInterval = int.Parse(ConfigurationManager.AppSettings["ProgressStatusInterval"]);
      config.FilterDrive = ConfigurationManager.AppSettings["FilterDrive"];

      FilterServer server = new FilterServer(config);
      server.Start();
      Logger.InfoFormat("Filter service is running with metadata in \"{0}\".  Press Enter to stop.", config.MetadataLocation);
      Console.ReadLine();
      server.Stop();
      Logger.InfoFormat("Filter service stopped.");
    }
  }
}
