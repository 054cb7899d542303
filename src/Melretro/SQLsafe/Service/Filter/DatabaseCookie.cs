using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Service.Filter
{
  using System;

  /// <summary>
  /// Represents database-related information pertaining to active backup/restore operations.
  /// </summary>
  [Serializable]
  public sealed class DatabaseCookie : IEquatable<DatabaseCookie>
  {
    /// <summary>
    /// The name of the instance.
    /// </summary>
    private readonly string instanceName;

    /// <summary>
    /// The name of the database being mutated by the operation.
    /// </summary>
    private readonly string databaseName;

    /// <summary>
    /// The generated hashcode.
    /// </summary>
    private int hashcode;

    /// <summary>
    /// Whether the cookie is case sensitive or not.
    /// </summary>
    private readonly bool caseSensitive = true;

    /// <summary>
    /// Initializes a new database cookie.
    /// </summary>
    /// <param name="instanceName">The name of the SQL Server the operation is being performed against.</param>
    /// <param name="databaseName">The name of the database that the operation is being performed against.</param>
    /// <param name="caseSensitive">Get or sets if the cookie is case sensitive or not.</param>
    public DatabaseCookie(string instanceName, string databaseName, bool caseSensitive)
    {
      // The instance name must be non-empty, but the database name only has to be non-null, so an
      // empty database name is accepted.
      Shared.ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
      Shared.ArgumentHelper.AssertNotNull(databaseName, "databaseName");
      this.instanceName = instanceName;
      this.databaseName = databaseName;
      this.caseSensitive = caseSensitive;
      // The hash is computed once and cached, because the fields never change after construction
      // and cookies are used as dictionary keys.
      GenerateHashcode();
    }

    /// <summary>
    /// Gets the name of the SQL Server.
    /// </summary>
    /// <value>The name of the SQL Server.</value>
    public string InstanceName
    {
      get
      {
        return instanceName;
      }
    }

    /// <summary>
    /// Gets the name of the database being mutated.
    /// </summary>
    /// <value>The name of the database being mutated.</value>
    public string DatabaseName
    {
      get
      {
        return databaseName;
      }
    }

    /// <summary>
    /// Gets the case sensitivity of the cookie.
    /// </summary>
    /// <value>Returns true if this cookie was generated with a case sensitive database name, otherwise false.</value>
    public bool CaseSensitive
    {
      get
      {
        return caseSensitive;
      }
    }

    /// <summary>
    /// Performs an equality check with the specified Object.
    /// </summary>
    /// <param name="obj">The Object to compare.</param>
    /// <returns>True if these objects are deemed equal.</returns>
    public override bool Equals(object obj)
    {
      // A null argument fails the type test, so it returns false rather than throwing.
      if (! (obj is DatabaseCookie))
      {
        return false;
      }
      return Equals((DatabaseCookie)obj);
    }

    /// <summary>
    /// Generates a hashcode suitable for the current object.
    /// </summary>
    /// <returns>A suitable hashcode for everything.</returns>
    public override int GetHashCode()
    {
      return hashcode;
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
      return string.Format("DatabaseCookie [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]", instanceName, databaseName, caseSensitive, hashcode);
    }

    /// <summary>
    /// Creates a unique string representing the current object.
    /// </summary>
    /// <returns>A unique string representing the current cookie.</returns>
    public string GetUniqueName()
    {
      // Backslashes are replaced so a named instance adds no path level. For example, "SRV\SQL01",
      // "Sales" and hash 0x1a2b give "SRV_SQL01_Sales_1a2b". A negative hash prints as eight hex
      // digits.
      return string.Format("{0}_{1}_{2:x}", instanceName.Replace('\\', '_'), databaseName, hashcode);
    }

    /// <summary>
    /// Occurs after this instance has been deserialized.
    /// </summary>
    /// <param name="context">The streaming context.</param>
    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
      // This is recomputed after deserialization so the cached hash follows the restored names and
      // case flag, exactly as it does after construction.
      GenerateHashcode();
    }

    #region IEquatable<DatabaseCookie> Members

    /// <summary>
    /// Determines if this instance is equal to another instance.
    /// </summary>
    /// <param name="obj">The instance to check for equality.</param>
    /// <returns>True if all the database information is equal, otherwise false.</returns>
    public bool Equals(DatabaseCookie obj)
    {
      if (obj != null)
      {
        // Cookies with different case flags are never equal, so the hash only has to agree within
        // one flag setting. That is why the database name is lower-cased for the hash only when
        // the cookie is not case sensitive.
        return
          // Do both cookies share the same case sensitivity?
          caseSensitive.Equals(obj.caseSensitive) &&
          // Are we on the same instance?
          string.Equals(instanceName, obj.instanceName, StringComparison.CurrentCultureIgnoreCase) &&
          // We compare as case-sensitive if either cookie is case-sensitive.
          string.Equals(databaseName, obj.databaseName, caseSensitive || obj.caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase)
          ;
      }
      return false;
    }

    /// <summary>
    /// Generates a hashcode.
    /// </summary>
    private void GenerateHashcode()
    {
      // We calculate the hashcode as lower-case to remain consistent.
      hashcode = Shared.ArgumentHelper.GetHashCode(instanceName != null ? instanceName.ToLower() : string.Empty,
                                            databaseName != null ? (caseSensitive ? databaseName : databaseName.ToLower()) : string.Empty);
    }

    #endregion
  }
}
