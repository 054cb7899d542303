namespace Melretro.SQLsafe.Service.Filter
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading;

  using Melretro.SQLsafe.Shared;
  using Melretro.SQLsafe.Shared.Service.Backup;

  using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

  /// <summary>
  /// Handles management of backup/restore operations.
  /// </summary>
  internal static class OperationManager
  {
    /// <summary>
    /// Synchronization root.
    /// </summary>
    private static readonly object syncRoot = new object();

    /// <summary>
    /// The operation queue.
    /// </summary>
    private static readonly Dictionary<DatabaseCookie, IRestartableOperation> operations = new Dictionary<DatabaseCookie, IRestartableOperation>();

    /// <summary>
    /// If the database operation has finished then write it's cookie to this dictionary
    /// for retrieving of error messages and error codes by the client
    /// </summary>
    private static readonly Dictionary<DatabaseCookie, CompletionCookie> completedOperationStatus = new Dictionary<DatabaseCookie, CompletionCookie>();

    /// <summary>
    /// The completed operation status lock.
    /// </summary>
    private static readonly object completedOperationStatusLock = new object();

    /// <summary>
    /// The metadata base location.
    /// </summary>
    private static string metadataBaseLocation;

    /// <summary>
    /// The registered alternate metadata base locations, if any.
    /// </summary>
    private static Dictionary<string, string> alternateMetadataBaseLocation = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Indicates whether this service is in the process of shutting down operations.
    /// </summary>
    private static volatile bool halted;

    /// <summary>
    /// Event used to signal when the progress status worker thread should be activated.
    /// </summary>
    private static ManualResetEventSlim updateStatusWorkerEvent = new ManualResetEventSlim();

    /// <summary>
    /// The thread used to regularly update progress status.
    /// </summary>
    private static Thread progressStatusThread;

    /// <summary>
    /// A counter representing how many active callers there are.
    /// </summary>
    private static Sync<int> watcherCount = new Sync<int>();

    /// <summary>
    /// Handles initialization of the operation manager.
    /// </summary>
    /// <param name="metadataLocation">The metadata location.</param>
    internal static void Initialize(string metadataLocation)
    {
      metadataBaseLocation = metadataLocation;
      if (! Directory.Exists(metadataLocation))
      {
        Directory.CreateDirectory(metadataLocation);
      }
      // On reinitialization, Set makes the worker's timed wait return true so it breaks out of its
      // loop, and Join waits until it has ended.
      if (progressStatusThread != null)
      {
        // In case we are reinitialized, shutdown our existing thread if it's running.
        updateStatusWorkerEvent.Set();
        progressStatusThread.Join();
      }
      // Reset before creating the thread to avoid a race condition.  There are other means to do this but this is simple.
      updateStatusWorkerEvent.Reset();
      // A still-set event would make the new worker's first wait return at once and end the
      // thread, so the event must be reset before this start.
      progressStatusThread = ThreadSpawner.StartBackground("StatusSender", UpdateStatusWorker);
    }

    /// <summary>
    /// Registers a new operation for tracking purposes.
    /// </summary>
    /// <param name="operation">The operation object.</param>
    internal static void RegisterOperation(IRestartableOperation operation)
    {
      IRestartableOperation existingOperation;
      lock (syncRoot)
      {
        // halted is never cleared in this class, so after HaltOperations every registration
        // throws, even after Initialize.
        if (halted)
        {
          throw new InvalidOperationException("Service is shutting down and cannot accept new operations at this time.");
        }
        DatabaseCookie cookie = operation.GetCookie();
        // Only one operation per cookie is kept. The existing one is cancelled, which also
        // unregisters it and records its completion, before Add, which would otherwise throw on
        // the duplicate key. CancelOperation takes syncRoot again, and that re-entry works because
        // Monitor locks are reentrant.
        if (operations.TryGetValue(cookie, out existingOperation))
        {
          Logger.InfoFormat("{0} operation for database \"{1}\" on {2} is already under way.  That operation will now be cancelled.", existingOperation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
          CancelOperation(existingOperation);
        }
        Logger.DebugFormat("{0} operation for database \"{1}\" on {2} has been registered.", operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
        operations.Add(cookie, operation);
      }
    }

    /// <summary>
    /// Determines if the specified database cookie represents an existing operation or not.
    /// </summary>
    /// <param name="cookie">The database cookie to test.</param>
    /// <returns>True if the database cookie represents an existing operation, otherwise false.</returns>
    internal static bool HasOperation(DatabaseCookie cookie)
    {
      lock (syncRoot)
      {
        return operations.ContainsKey(cookie);
      }
    }

    /// <summary>
    /// Gets an operation based on the operation GUID.
    /// </summary>
    /// <param name="operationGuid">The operation GUID.</param>
    /// <returns>The restartable operation object if it exists, otherwise null.</returns>
    internal static IRestartableOperation GetOperation(Guid operationGuid)
    {
      lock (syncRoot)
      {
        return ListHelper.Find<IRestartableOperation>(operations.Values, op => op.IsMatch(operationGuid));
      }
    }

    /// <summary>
    /// Gets the full status of an operation by its GUID.
    /// </summary>
    /// <param name="operationGuid">The operation GUID.</param>
    /// <param name="outputText">The output text.</param>
    /// <param name="operationStatus">The operation status code.</param>
    internal static void GetOperationStatus(Guid operationGuid, out string outputText, out OperationStatusCode operationStatus)
    {
      // These defaults are returned when the GUID matches neither an active nor a completed
      // operation.
      outputText = string.Empty;
      operationStatus = OperationStatusCode.Failure;
      bool foundMatch = false;
      lock (syncRoot)
      {
        IRestartableOperation operation = ListHelper.Find<IRestartableOperation>(operations.Values, op => op.IsMatch(operationGuid));
        foundMatch = (operation != null);
        if (foundMatch)
        {
          outputText = operation.OutputText;
          operationStatus = operation.StatusCode;
        }
      }
      // Completed operations are searched only after the active ones miss. The two locks are never
      // held together.
      if (!foundMatch)
      {
        lock (completedOperationStatusLock)
        {
          CompletionCookie completion = ListHelper.Find<CompletionCookie>(completedOperationStatus.Values, op => op.OperationGuid.Equals(operationGuid));
          foundMatch = (completion != null);
          if (foundMatch)
          {
            outputText = completion.Output;
            operationStatus = completion.StatusCode;
          }
        }
      }
      if (!foundMatch)
      {
        Logger.DebugFormat("Failed to get operation status for the operation {0}", operationGuid);
      }
    }

    /// <summary>
    /// Gets all registered operations.
    /// </summary>
    /// <returns>A set of all the registered operations.</returns>
    internal static List<IRestartableOperation> GetOperations()
    {
      lock (syncRoot)
      {
        // The copy is taken under the lock so callers can enumerate it without holding syncRoot.
        return new List<IRestartableOperation>(operations.Values);
      }
    }

    /// <summary>
    /// Saves an operation to disk.
    /// </summary>
    /// <param name="operation">The operation.</param>
    internal static void SaveOperation(IRestartableOperation operation)
    {
      lock (syncRoot)
      {
        string filename = GetMetadataFilename(operation);
        string folder = Path.GetDirectoryName(filename);
        if (! Directory.Exists(folder))
        {
          Directory.CreateDirectory(folder);
        }
        // File.Create truncates an existing file, so each save replaces the earlier metadata in
        // full.
        using (FileStream stream = File.Create(filename))
        {
          byte[] dump = operation.Save();
          stream.Write(dump, 0, dump.Length);
          DatabaseCookie cookie = operation.GetCookie();
          Logger.DebugFormat("Successfully saved metadata file for database \"{0}\" on {1} to \"{2}.\"", cookie.DatabaseName, cookie.InstanceName, filename);
        }
      }
    }

    /// <summary>
    /// Loads a set of restartable operations from disk.
    /// </summary>
    /// <param name="baseLocation">The place to look for the metadata files.  If null, the global metadatrabase base location is used.</param>
    internal static void LoadOperations<T>(string baseLocation) where T : IRestartableOperation, new()
    {
      string operationType;
      T newOp;
      byte[] metadataDump;
      DatabaseCookie cookie;
      lock (syncRoot)
      {
        // A null location means the default metadata location.
        baseLocation = baseLocation ?? OperationManager.metadataBaseLocation;
        // This instance exists only to read the operation type, which is used as the file
        // extension.
        T dummy = new T();
        operationType = dummy.RestartableOperationType.ToString();
        Logger.DebugFormat("Loading {0} operation metadata for restart from \"{1}\".", operationType, baseLocation);
        if (! Directory.Exists(baseLocation))
        {
          Logger.DebugFormat("Could not locate the metadata file location, \"{0}\".", baseLocation);
          return;
        }
        foreach (FileSystemEnumerator.FileSystemItem file in GetFiles(baseLocation, "*." + operationType))
        {
          newOp = new T();
          try
          {
            metadataDump = File.ReadAllBytes(file.FullName);
            newOp.Load(metadataDump);
            cookie = newOp.GetCookie();
            // This keeps a database from being started twice. When several files yield the same
            // cookie, the first in enumeration order wins, and subdirectories are enumerated
            // first.
            if (operations.ContainsKey(cookie))
            {
              Logger.InfoFormat("{0} operation already loaded from metadata file {1}.", operationType, file.FullName);
              continue;
            }
            try
            {
              // The operation is registered only after Start succeeds. A failed start leaves it
              // unregistered and leaves its metadata file on disk.
              newOp.Start();
              Logger.InfoFormat("Restarted {0} operation from metadata file {1}.", operationType, file.FullName);
              operations.Add(cookie, newOp);
            }
            catch (Exception e)
            {
              Logger.ErrorFormat("Error restarting operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}", file.FullName, e.Message);
            }
          }
          catch (Exception e)
          {
            Logger.ErrorFormat("Error loading operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}", file.FullName, e.Message);
          }
        }
        Logger.DebugFormat("Load of {0} operation metadata complete.", operationType);
      }
    }

    /// <summary>
    /// Unloads all active operations for the specified SQL Server instance.
    /// </summary>
    /// <param name="instanceName">The instance name.</param>
    internal static void UnloadOperations(string instanceName)
    {
      List<DatabaseCookie> cookies;
      IRestartableOperation operation;
      lock (syncRoot)
      {
        // The matching keys are copied first. Instance names are compared ignoring case. The
        // operations are only shut down here and stay registered.
        cookies = new List<DatabaseCookie>(ListHelper.Filter(operations.Keys, delegate(DatabaseCookie cookie) { return cookie.InstanceName.Equals(instanceName, StringComparison.CurrentCultureIgnoreCase);}));
        Logger.InfoFormat("Shutting down {0} operations for SQL Server {1}.", cookies.Count, instanceName);
        foreach (DatabaseCookie cookie in cookies)
        {
          operation = operations[cookie];
          try
          {
            // Disabling the status sender to avoid a crash of this service if an instance has disconnected permanently.
            //         This occurs on a communications error in the progress status thread.
            operation.Shutdown(true);
          }
          catch (Exception e)
          {
            Logger.ErrorFormat("Error shutting down operation for database \"{0}\".  Diagnostic information follows:\n{1}", cookie.DatabaseName, e.Message);
          }
        }
        Logger.DebugFormat("Shutdown of operations for {0} complete.", instanceName);
      }
    }

    /// <summary>
    /// Recursively enumerates the files matching a search pattern below a base path.
    /// </summary>
    /// <param name="basePath">The path to search.</param>
    /// <param name="searchPattern">The file search pattern.</param>
    /// <returns>The matching files, those of subdirectories first.</returns>
    private static IEnumerable<FileSystemEnumerator.FileSystemItem> GetFiles(string basePath, string searchPattern)
    {
      // Subdirectories are searched before the files of this folder. This matches the default
      // layout, which puts metadata in one subdirectory per instance.
      foreach (string directoryName in FileSystemEnumerator.GetDirectoryNames(Path.Combine(basePath, "*")))
      {
        foreach (FileSystemEnumerator.FileSystemItem file in GetFiles(Path.Combine(basePath, directoryName), searchPattern))
        {
          yield return file;
        }
      }
      foreach (FileSystemEnumerator.FileSystemItem file in FileSystemEnumerator.GetFiles(Path.Combine(basePath, searchPattern)))
      {
        yield return file;
      }
    }

    /// <summary>
    /// Retrieves the metadata base location for a given instance.
    /// </summary>
    /// <param name="instanceName">The name of the SQL Server instance.</param>
    /// <returns>The metadata base location to use for the specified instance.</returns>
    internal static string GetMetadataBaseLocation(string instanceName)
    {
      if (instanceName != null && alternateMetadataBaseLocation.ContainsKey(instanceName))
      {
        return alternateMetadataBaseLocation[instanceName] ?? metadataBaseLocation;
      }
      return metadataBaseLocation;
    }

    /// <summary>
    /// Sets the alternate base location for restart metadata files for a given SQL Server instance.
    /// </summary>
    /// <param name="instanceName">The name of the instance.</param>
    /// <param name="path">The path to use for metadata files for the SQL Server instance.  If empty, the alternate metadata base location is removed.</param>
    /// <returns>True if successful and the alternate location exists or was able to be created, otherwise false (for example, the path is invalid or does not exist).</returns>
    internal static bool SetMetadataBaseLocation(string instanceName, string path)
    {
      ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
      // A null or empty path unregisters the instance and returns true even if nothing was
      // registered.
      if (string.IsNullOrEmpty(path))
      {
        alternateMetadataBaseLocation.Remove(instanceName);
        Logger.InfoFormat("Unregistered metadata file location for SQL Server {0}.  Metadata will be stored in \"{1}\".", instanceName, OperationManager.metadataBaseLocation);
        return true;
      }
      try
      {
        // On failure this returns false and leaves any earlier registration for the instance
        // unchanged.
        if (! Directory.Exists(path))
        {
          Directory.CreateDirectory(path);
        }
        alternateMetadataBaseLocation[instanceName] = path;
        Logger.InfoFormat("Registered metadata file location for SQL Server {0}.  Metadata will be stored in \"{1}\".", instanceName, path);
        return true;
      }
      catch (Exception e)
      {
        Logger.DebugFormat("Could not register metadata file location \"{1}\" for SQL Server {0}.  {2}", instanceName, path, e.Message);
        return false;
      }
    }

    /// <summary>
    /// Cancels an operation.
    /// </summary>
    /// <param name="operation">The operation instance.</param>
    internal static void CancelOperation(IRestartableOperation operation)
    {
      lock (syncRoot)
      {
        try
        {
          // Cancel runs inside try so the operation is unregistered even if Cancel throws. The
          // exception still reaches the caller.
          DatabaseCookie cookie = operation.GetCookie();
          Logger.DebugFormat("Attempting to cancel operation for database \"{0}\" on {1}.", cookie.DatabaseName, cookie.InstanceName);
          // The operation may remove itself on Cancel.
          operation.Cancel();
        }
        finally
        {
          UnregisterOperation(operation);
        }
      }
    }

    /// <summary>
    /// Removes an operation from the queue of active operations.
    /// </summary>
    /// <param name="operation">The operation.</param>
    internal static void UnregisterOperation(IRestartableOperation operation)
    {
      IRestartableOperation tempOp = null;
      // The lock is attempted in 5-second tries. If the cookie is no longer registered between
      // tries, the method returns without recording completion or deleting files.
      DatabaseCookie cookie = operation.GetCookie();

      // We attempt to lock until the timeout value is exceeded 
      while (!Monitor.TryEnter(syncRoot, 5000))
      {
        // if we fail to obtain a lock we check to see if the operation has been already removed
        // if so we can then return otherwise we keep on trying to get the lock
        if (!operations.TryGetValue(cookie, out tempOp))
          return;
      }

      // Remove the operation from the set of operations.
      operations.Remove(cookie);

      // We maintain a completed list of all the operations for viewing of later status by the client
      lock (completedOperationStatusLock)
      {
        // This is keyed by cookie, so only the latest completion per database is kept.
        completedOperationStatus[cookie] = operation.GetCompletionCookie();
      }

      // Removing metadata files if appropriate.  We do NOT remove metadata files if the operation
      // was canceled.  The user will have to do this manually.

      string filename = GetMetadataFilename(operation);
      try
      {
        // Metadata of user-cancelled operations is left on disk.
        if (operation.StatusCode != OperationStatusCode.OperationCanceledByUser)
        {
          // If the plain name is gone, the same name with ".completed" appended is deleted
          // instead, for example "name.ext" becomes "name.ext.completed".
          if (!File.Exists(filename))
          {
            filename = filename + ".completed";
          }
          if (File.Exists(filename))
          {
            File.Delete(filename);
            Logger.DebugFormat("Deleted metadata file \"{0}\".", filename);
          }
        }
        Logger.DebugFormat("Successfully unregistered {0} operation for database \"{1}\" on {2}.", operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
      }
      catch (Exception e)
      {
        Logger.ErrorFormat("An error occurred while attempting to delete the metadata file \"{0}\".  {1}", filename, e.Message);
      }
      finally
      {
        // This runs in finally so the lock is released even if deletion or logging fails. Disposal
        // happens while syncRoot is still held.
        operation.Dispose();
        Monitor.Exit(syncRoot);
        GC.Collect();
        GC.WaitForPendingFinalizers();
      }
    }

    /// <summary>
    /// Asks all active operations to terminate gracefully.
    /// </summary>
    internal static void HaltOperations()
    {
      List<IRestartableOperation> activeOperations = new List<IRestartableOperation>();
      lock (syncRoot)
      {
        halted = true;
        // Setting the event ends the worker's wait right away, and the worker then sees halted.
        updateStatusWorkerEvent.Set();
        activeOperations.AddRange(operations.Values);
      }
      // We do this outside of the lock, because we don't want to lock up everything if a managed backup has to terminate.
      foreach (IRestartableOperation operation in activeOperations)
      {
        try
        {
          operation.Shutdown(false);
        }
        catch (Exception e)
        {
          DatabaseCookie cookie = operation.GetCookie();
          Logger.ErrorFormat("An error occurred while shutting down the operation for database \"{0}\" on {1}.  {2}", cookie.DatabaseName, cookie.InstanceName, e.Message);
        }
      }

      // wait for any inflight queries to complete
      for (int t = 4; watcherCount > 0 && t > 0; t--)
      {
        // This waits at most 4 times 5 seconds, 20 seconds in all, then returns whether or not
        // callers remain.
        Logger.DebugFormat("OperationManager: Waiting for {0} callers to complete...", watcherCount);
        Thread.Sleep(TimeSpan.FromSeconds(5));
      }
    }

    /// <summary>
    /// Gets the filename for where an operation should save its metadata.  The path points to where the metadata file is
    /// or should be if the file doesn't exist as of yet.
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <returns>A path to where the metadata for this operation is or should be located.</returns>
    internal static string GetMetadataFilename(IRestartableOperation operation)
    {
      DatabaseCookie cookie = operation.GetCookie();
      string instanceName = FilenameMacro.ReplaceInvalidCharacters(cookie.InstanceName);
      string databaseName = FilenameMacro.ReplaceInvalidCharacters(cookie.GetUniqueName());
      string metadataDir = GetMetadataBaseLocation(cookie.InstanceName);
      // The alternate location is used as is. Only the default location gets a per-instance
      // subdirectory, and the instance key is matched ignoring case.
      if (! alternateMetadataBaseLocation.ContainsKey(cookie.InstanceName))
      {
        // Only use subdirectories with the default location.
        metadataDir = Path.Combine(metadataDir, instanceName);
      }
      // The name is "<dir>\<unique name>_<guid>.<type>". The GUID keeps files of successive
      // operations on the same database apart.
      string fileName = string.Format("{0}_{1}.{2}", Path.Combine(metadataDir, databaseName), operation.OperationGuid, operation.RestartableOperationType);
      // This keeps the full path under 260 characters. For example, a 275-character path gives
      // overrun 16, and the database part loses 16 characters for a total of 259. If the overrun
      // reaches the part's length, the part becomes empty and the path can still be too long.
      if (fileName.Length >= 260)
      {
        int overrun = fileName.Length - 260 + 1;
        databaseName = overrun < databaseName.Length ? databaseName.Substring(0, databaseName.Length - overrun) : databaseName.Substring(0, 0);
        fileName = string.Format("{0}_{1}.{2}", Path.Combine(metadataDir, databaseName), operation.OperationGuid, operation.RestartableOperationType);
      }
      return fileName;
    }

    /// <summary>
    /// Performs a data query waiting for it to complete if a shutdown has been requested.
    /// </summary>
    internal static void BeginQuery()
    {
      lock (watcherCount.SyncRoot)
      {
        // Each BeginQuery must be paired with an EndQuery, because HaltOperations waits while this
        // count is above zero.
        Interlocked.Increment(ref watcherCount.Value);
      }
    }

    /// <summary>
    /// Completes a data query.
    /// </summary>
    internal static void EndQuery()
    {
      lock (watcherCount.SyncRoot)
      {
        Interlocked.Decrement(ref watcherCount.Value);
      }
    }

    /// <summary>
    /// Worker thread that sends progress status.
    /// </summary>
    private static void UpdateStatusWorker()
    {
      Logger.DebugFormat("Started status update worker thread.");
      while (! halted)
      {
        // The interval is read on every pass, so configuration changes apply on the next pass. The
        // value is in seconds.
        int updateInterval = FilterServer.Instance.ServiceConfig.ProgressStatusInterval;
        try
        {
          // We don't need to lock here.  If we enumerate around the dictionary and an operation changes,
          // it's okay.  It will get processed next time.
          foreach (IRestartableOperation op in GetOperations())
          {
            // An exception from one operation ends this pass for the remaining operations, but not
            // the thread.
            op.SendProgressStatus(updateInterval);
          }
        }
        catch (Exception)
        {
        }

        // Completion status of finished operations is kept for a while so the client can retrieve it.
        // All we're doing here is removing completion status entries that are older than two minutes.

        int count;
        // Thus caution should be taken to make sure that the invoker gets this before cleaning up.
        lock (completedOperationStatusLock)
        {
          count = completedOperationStatus.Count;
          if (count > 0)
          {
            // This means that there have been operations that have completed and we need to check to see if
            // 120 seconds have passed, if yes then delete the operation, if not then we 
            // leave it as is and check back in another interval.
            DateTime limit = DateTime.UtcNow.AddSeconds(-120);

            List<DatabaseCookie> removals = new List<DatabaseCookie>();

            foreach (CompletionCookie cookie in completedOperationStatus.Values)
            {

              if (cookie.Timestamp < limit)
              {
                removals.Add(cookie.Cookie);
              }
            }

            foreach (DatabaseCookie cookie in removals)
            {
              completedOperationStatus.Remove(cookie);
            }
          }
        }

        // We wait until this is signalled in case we are rapidly reinitialized.
        if (updateStatusWorkerEvent.WaitOne(updateInterval*1000))
        {
          // The event is set only by HaltOperations or by reinitialization. Otherwise the timed
          // wait is the pause between passes.
          break;
        }
      }
      Logger.DebugFormat("Ended status update worker thread.");
    }
  }
}
