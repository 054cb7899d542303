/*
 * Each test drives one job of the filter service through the public methods of FilterServer, using
 * TestRequests to start a server, write backup files and list metadata files. The shared xUnit
 * collection keeps these tests from running in parallel with others that use the same folders.
 * Requests go out with Send, and WaitForEnd polls until a final status. The metadata file checks
 * show the file's life: it exists while an operation is active, is removed after Success or
 * Failure, and is kept after a cancel so that a new server can restart the operation.
 */
using System;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;
using static FilterService.Tests.TestRequests;

namespace FilterService.Tests {
    /// <summary>
    /// One test a job of the filter service, through FilterServer as the backup service calls it.
    /// </summary>
    [Collection(TestRequests.Collection)]
    public class FilterServerTests {
        /// <summary>
        /// Backup sizes in bytes. For example, MiB + 1000 makes a full backup just over one MiB.
        /// </summary>
        private const int MiB = 1024 * 1024;
        private readonly TestRequests requests = new TestRequests();
        private readonly FilterServer server;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own TestRequests and
        /// server.
        /// </summary>
        public FilterServerTests() {
            server = requests.StartServer();
        }

        [Fact]
        public void InstantRestoreOfFullAndLogReachesSuccess() {
            Guid guid = Send(server, Request(@"SRV\SQL01", "Sales", requests.Backup("full.bak", MiB + 1000), requests.Backup("log.trn", 5000)));
            // The metadata file is written as soon as the operation starts.
            Assert.Single(requests.MetadataFiles());

            string output;
            Assert.Equal(OperationStatusCode.Success, WaitForEnd(server, guid, out output));
            Assert.Contains("\"Sales\" on SRV\\SQL01 is mounted at \"X:\\", output);
            // A successful end removes the metadata file.
            Assert.Empty(requests.MetadataFiles());
        }

        [Fact]
        public void SavedOperationRestartsUnderItsGuid() {
            Guid guid = Send(server, Request("SRV", "Restarted", requests.Backup("full.bak", 2 * MiB)));
            // The cancel leaves the metadata file in place. The second server loads it at Start
            // and runs the operation to Success under the same GUID.
            server.CancelOperation(guid);

            FilterServer restarted = requests.StartServer();
            string output;
            Assert.Equal(OperationStatusCode.Success, WaitForEnd(restarted, guid, out output));
            Assert.Empty(requests.MetadataFiles());
        }

        [Fact]
        public void UnknownGuidHasFailureStatusAndNoText() {
            string output;
            OperationStatusCode status;
            // An unknown GUID gives a Failure status and empty text, not an exception.
            server.GetOperationStatus(Guid.NewGuid(), out output, out status);
            Assert.Equal(OperationStatusCode.Failure, status);
            Assert.Equal(string.Empty, output);
        }

        [Fact]
        public void CancelKeepsMetadata() {
            Guid guid = Send(server, Request("SRV", "Cancelled", requests.Backup("full.bak", 3 * MiB)));
            Assert.True(server.CancelOperation(guid));
            // Returns false because no active operation has this GUID.
            Assert.False(server.CancelOperation(Guid.NewGuid()));

            string output;
            OperationStatusCode status;
            server.GetOperationStatus(guid, out output, out status);
            Assert.Equal(OperationStatusCode.OperationCanceledByUser, status);
            // After a cancel the metadata file stays, so the operation can be restarted.
            Assert.Single(requests.MetadataFiles());
        }

        [Fact]
        public void SecondRequestForDatabaseCancelsFirst() {
            string file = requests.Backup("full.bak", 3 * MiB);
            Guid first = Send(server, Request("SRV", "Twice", file));
            // "srv" names the same instance as "SRV", so this request for the same database
            // cancels the first one.
            Guid second = Send(server, Request("srv", "Twice", file));

            string output;
            Assert.Equal(OperationStatusCode.OperationCanceledByUser, WaitForEnd(server, first, out output));
            Assert.Equal(OperationStatusCode.Success, WaitForEnd(server, second, out output));
        }

        [Fact]
        public void MissingBackupFileEndsAsFailureWithEngineError() {
            string missing = Path.Combine(requests.Folder, "missing.trn");
            Guid guid = Send(server, Request("SRV", "Missing", requests.Backup("full.bak", 1000), missing));

            string output;
            Assert.Equal(OperationStatusCode.Failure, WaitForEnd(server, guid, out output));
            // The engine's error reaches the output, and a failure also removes the metadata file.
            Assert.Contains("Failed to mount the backup files. Backup file \"" + missing + "\" does not exist.", output);
            Assert.Empty(requests.MetadataFiles());
        }

        [Fact]
        public void AlternateMetadataLocationHoldsFilesDirectly() {
            string alternate = Path.Combine(requests.Folder, "Alternate");
            Assert.True(server.SetMetadataLocation(@"SRV\ALT", alternate));
            Guid first = Send(server, Request(@"SRV\ALT", "Moved", requests.Backup("full.bak", 3 * MiB)));
            // At an alternate location, files sit directly in that folder, with no instance
            // subfolder.
            Assert.Single(Directory.GetFiles(alternate, "*_" + first + ".InstantRestore"));

            // Unsetting works with the instance name in other case, and an empty path returns the
            // instance to its default folder, named "SRV_ALT" after "\" is replaced.
            Assert.True(server.SetMetadataLocation(@"srv\alt", ""));
            Guid second = Send(server, Request(@"SRV\ALT", "Default", requests.Backup("other.bak", 3 * MiB)));
            Assert.Single(Directory.GetFiles(Path.Combine(requests.MetadataLocation, "SRV_ALT"), "*_" + second + ".InstantRestore"));
        }

        [Fact]
        public void UnloadedInstanceStopsAndOthersFinish() {
            Guid unloaded = Send(server, Request(@"SRV\UNLOAD", "Stopped", requests.Backup("a.bak", 2 * MiB)));
            Guid other = Send(server, Request(@"SRV\KEEP", "Finished", requests.Backup("b.bak", 2 * MiB)));
            // Only the operations of this instance are unloaded, and the name matches without
            // regard to case.
            server.UnloadOperations(@"srv\unload");

            string output;
            OperationStatusCode status;
            Assert.Equal(OperationStatusCode.Success, WaitForEnd(server, other, out output));
            // Enough time for a few polls. The unloaded operation never reaches a final status, so
            // it still reports InProgress.
            Thread.Sleep(1500);
            server.GetOperationStatus(unloaded, out output, out status);
            Assert.Equal(OperationStatusCode.InProgress, status);
        }
    }
}
