/*
 * Holds shared names, file extensions and timeouts for the filter service, plus a SQL template for
 * attaching a database.
 */
namespace Melretro.SQLsafe.Service.Filter
{
    internal static class FilterServiceConstants
    {
        internal const string VirtualDatabaseFileExtension = ".vdb";
        internal const string CompletedVirtualDatabaseFileExtension = ".completed";
        internal const string DefaultApplicationName = "SQLvdb";

        internal const int DefaultSqlCommandTimeout = 300;
        internal const int DefaultSqlCommandDeleteTimeout = 0;

        /// <summary>
        /// {0} takes the database name and {1} the file path; FOR ATTACH opens an existing file
        /// rather than creating one.
        /// </summary>
        internal const string CreateVirtualDatabase = "CREATE DATABASE {0} ON PRIMARY (FILENAME = '{1}') FOR ATTACH";
    }
}
