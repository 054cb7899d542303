namespace Melretro.SQLsafe.Service.Filter
{
  using System;

  using Melretro.SQLsafe.Shared.Service.Backup;

  /// <summary>
  /// A cookie representing a set of metadata about the completion of an operation.
  /// </summary>
  public sealed class CompletionCookie
  {
    /// <summary>
    /// A timestamp.
    /// </summary>
    private DateTime oTimestamp;

    /// <summary>
    /// The database cookie.
    /// </summary>
    private DatabaseCookie oDatabaseCookie;

    /// <summary>
    /// An unique ID representing the operation.
    /// </summary>
    private Guid oGuid;

    /// <summary>
    /// The final status of the operation.
    /// </summary>
    private OperationStatusCode oStatusCode;

    /// <summary>
    /// The output text from the operation.
    /// </summary>
    private string oOutputText;

    /// <summary>
    /// Initializes a new instance of the <see cref="CompletionCookie" /> class.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="databaseCookie">The database cookie.</param>
    /// <param name="guid">The operation GUID.</param>
    /// <param name="statusCode">The operation status code.</param>
    /// <param name="outputText">The operation output text.</param>
    public CompletionCookie(DateTime timestamp, DatabaseCookie databaseCookie, Guid guid, OperationStatusCode statusCode,
                            string outputText)
    {
      // No argument is checked. The cleanup in OperationManager compares Timestamp with
      // DateTime.UtcNow, so a time of another kind changes when the entry is dropped.
      oTimestamp = timestamp;
      oDatabaseCookie = databaseCookie;
      oGuid = guid;
      oStatusCode = statusCode;
      oOutputText = outputText;
    }

    /// <summary>
    /// Gets the timestamp.
    /// </summary>
    /// <value>The timestamp.</value>
    public DateTime Timestamp
    {
      get { return oTimestamp; }
    }

    /// <summary>
    /// Gets the database cookie.
    /// </summary>
    /// <value>The database cookie.</value>
    public DatabaseCookie Cookie
    {
      get { return oDatabaseCookie; }
    }

    /// <summary>
    /// Gets the operation GUID.
    /// </summary>
    /// <value>The operation GUID.</value>
    public Guid OperationGuid
    {
      // OperationManager.GetOperationStatus finds finished operations by this GUID.
      get { return oGuid; }
    }

    /// <summary>
    /// Gets the operation status code.
    /// </summary>
    /// <value>The operation status code.</value>
    public OperationStatusCode StatusCode
    {
      get { return oStatusCode; }
    }

    /// <summary>
    /// Gets the output text.
    /// </summary>
    /// <value>The output text.</value>
    public string Output
    {
      get { return oOutputText; }
    }
  }
}
