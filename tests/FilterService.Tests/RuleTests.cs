/*
 * Checks the rules the filter service rests on, without running an operation. For each media set,
 * HydrateOperationConfig builds the WITH keywords from the request's options and the server
 * version. DatabaseCookie equality, hashing and unique names must hold through serialization.
 * Metadata file names follow a fixed path layout with a length cap. A saved operation must hold
 * the Windows password only in encrypted form while still giving it back after a load.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Melretro.SQLsafe.Service.Filter;
using Melretro.SQLsafe.Service.Filter.InstantRestore;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;
using static FilterService.Tests.TestRequests;

namespace FilterService.Tests {
    /// <summary>
    /// The rules that the jobs rest on: restore options, cookies, metadata file names, secrets.
    /// </summary>
    [Collection(TestRequests.Collection)]
    public class RuleTests {
        /// <summary>
        /// Returns one keyword string per media set, in media set order.
        /// </summary>
        private static string[] Keywords(InstantRestoreOperationConfig config, SqlServerVersionMajor version) {
            return new HydrateOperationConfig(config, Engine(config, version)).WithKeywords.ToArray();
        }

        /// <summary>
        /// Gives a copy that has been through binary serialization and back, so a test sees what
        /// survives a save and a load.
        /// </summary>
        private static T RoundTrip<T>(T value) {
            using (MemoryStream stream = new MemoryStream()) {
                new BinaryFormatter().Serialize(stream, value);
                stream.Position = 0;
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        [Fact]
        public void WithKeywordsFollowVersionBackupTypeAndOrder() {
            InstantRestoreOperationConfig config = Request("SRV", "Db", "full.bak", "log1.trn", "log2.trn");
            // With no options set, each of the three media sets gets an empty string.
            Assert.Equal(new[] { "", "", "" }, Keywords(config, SqlServerVersionMajor.SqlServer2005));

            config.SqlChecksum = true;
            config.SqlContinueAfterError = true;
            config.RestoreReplace = true;
            config.KeepReplication = true;
            config.RestoreStopAt = new DateTime(2026, 1, 2, 3, 4, 5);
            config.RestoreStopAtMark = "mark";
            // For SqlServer2005, every set starts with CHECKSUM and CONTINUE_AFTER_ERROR. REPLACE
            // goes only on the first (full) set, STOPAT only on log sets, and KEEP_REPLICATION
            // only on the last. STOPAT is chosen over the mark that is also set.
            Assert.Equal(new[] {
                "CHECKSUM, CONTINUE_AFTER_ERROR, REPLACE",
                "CHECKSUM, CONTINUE_AFTER_ERROR, STOPAT = '2026-01-02 03:04:05'",
                "CHECKSUM, CONTINUE_AFTER_ERROR, STOPAT = '2026-01-02 03:04:05', KEEP_REPLICATION" }, Keywords(config, SqlServerVersionMajor.SqlServer2005));

            config.RestoreStopAt = DateTime.MinValue;
            config.RestoreStopAtMark = "a'b";
            config.RestoreStopBeforeMark = "before";
            config.RestoreStopMarkAfterDate = new DateTime(2026, 5, 6, 7, 8, 9);
            config.KeepReplication = false;
            // For SqlServer2000, SKIP leads, and the checksum options produce nothing even though
            // they are still true. The mark's single quote is doubled. The at-mark is used over
            // the before-mark, with the AFTER date added.
            Assert.Equal(new[] { "SKIP, REPLACE", "SKIP, STOPATMARK = 'a''b' AFTER '2026-05-06 07:08:09'", "SKIP, STOPATMARK = 'a''b' AFTER '2026-05-06 07:08:09'" },
                         Keywords(config, SqlServerVersionMajor.SqlServer2000));

            config.RestoreStopAtMark = null;
            // With no at-mark, the before-mark is used.
            Assert.Equal("SKIP, STOPBEFOREMARK = 'before' AFTER '2026-05-06 07:08:09'", Keywords(config, SqlServerVersionMajor.SqlServer2000)[1]);

            config.RestoreStopBeforeMark = null;
            // With no stop time and no marks, the log sets get only SKIP.
            Assert.Equal("SKIP", Keywords(config, SqlServerVersionMajor.SqlServer2000)[1]);
        }

        [Fact]
        public void DatabaseCookieEqualityFollowsCaseSensitivity() {
            DatabaseCookie insensitive = new DatabaseCookie(@"SRV\SQL01", "Sales", false);
            Assert.Equal(insensitive, new DatabaseCookie(@"srv\sql01", "SALES", false));
            Assert.Equal(insensitive.GetHashCode(), new DatabaseCookie(@"srv\sql01", "SALES", false).GetHashCode());
            // Cookies with different case sensitivity flags are never equal.
            Assert.NotEqual(insensitive, new DatabaseCookie(@"SRV\SQL01", "Sales", true));

            DatabaseCookie sensitive = new DatabaseCookie(@"SRV\SQL01", "Sales", true);
            Assert.Equal(sensitive, new DatabaseCookie(@"srv\sql01", "Sales", true));
            // With the flag set, the instance still matches without regard to case, but the
            // database name must match exactly.
            Assert.NotEqual(sensitive, new DatabaseCookie(@"SRV\SQL01", "sales", true));

            // The unique name is the instance and database with invalid characters replaced by
            // '_', followed by the hash in lowercase hexadecimal.
            Assert.Equal(string.Format("SRV_SQL01_Sales_{0:x}", sensitive.GetHashCode()), sensitive.GetUniqueName());
            DatabaseCookie copy = RoundTrip(sensitive);
            Assert.Equal(sensitive, copy);
            // The hash must be the same after serialization, since the unique name built from it
            // names metadata files that are found again after a restart.
            Assert.Equal(sensitive.GetHashCode(), copy.GetHashCode());
        }

        [Fact]
        public void MetadataFilenameUsesInstanceFolderAndStaysUnder260() {
            TestRequests requests = new TestRequests();
            // Starting a server sets the metadata location that GetMetadataFilename builds on.
            requests.StartServer();
            InstantRestoreOperationConfig config = Request(@"SRV\SQL01", "Sales", "full.bak");
            HydrateOperation operation = new HydrateOperation(config, Engine(config));
            string unique = operation.GetCookie().GetUniqueName();
            // The layout is the metadata location, then the instance with invalid characters
            // replaced, then the unique name, '_', the GUID and ".InstantRestore".
            Assert.Equal(Path.Combine(requests.MetadataLocation, "SRV_SQL01", unique + "_" + operation.OperationGuid + ".InstantRestore"),
                         OperationManager.GetMetadataFilename(operation));

            config.DatabaseName = new string('d', 300);
            // A 300-character database name is cut down so that the whole path is 259 characters,
            // one less than the usual Windows path limit of 260.
            Assert.Equal(259, OperationManager.GetMetadataFilename(new HydrateOperation(config, Engine(config))).Length);
        }

        [Fact]
        public void SavedOperationHoldsPasswordOnlyEncrypted() {
            InstantRestoreOperationConfig config = Request("SRV", "Secret", "full.bak");
            byte[] saved = new HydrateOperation(config, Engine(config)).Save();
            // The saved bytes do not contain the password as UTF-8 text.
            Assert.DoesNotContain(config.WindowsPassword, Encoding.UTF8.GetString(saved));

            HydrateOperation loaded = new HydrateOperation();
            loaded.Load(saved);
            HydrateOperationConfig copy = (HydrateOperationConfig)new BinaryFormatter().Deserialize(new MemoryStream(loaded.Save()));
            // The saved bytes deserialize as a HydrateOperationConfig, whose WindowsPassword gives
            // back the original password.
            Assert.Equal(config.WindowsPassword, copy.WindowsPassword);
        }
    }
}
