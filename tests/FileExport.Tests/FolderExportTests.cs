/*
 * Checks FileExport copying local files and http downloads into a folder. xUnit makes a new
 * instance for each test, so every test gets its own temporary root, writes its sources there and
 * exports into "out" below it, and Dispose deletes the whole root. ExportAndWait starts an export
 * and blocks on ExportCompleted. RecordErrors gathers the messages of the error events with their
 * event names. Expected builds the list such a recorder should hold for one error code. Downloads
 * come from a TestHttpServer on the loopback address, and a slow one keeps an export running long
 * enough to cancel it or start a second export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FileExport.Helper;
using Xunit;

namespace FileExport.Tests
{
    /// <summary>
    /// Jobs 1 to 6: FileExport exporting local files and http downloads to a folder.
    /// </summary>
    public class FolderExportTests : IDisposable
    {
        #region Helpers

        /// <summary>
        /// This bound applies to every wait here and in the USB drive tests, so a missing event
        /// fails the test instead of hanging it.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly string m_refRoot = Directory.CreateTempSubdirectory("fileexport-").FullName;

        /// <summary>
        /// The folder is not created here: the export creates it, and the refusal test checks that
        /// it stays absent.
        /// </summary>
        private string Output
        {
            get { return Path.Combine(m_refRoot, "out"); }
        }

        /// <summary>
        /// Fills the file with random bytes seeded by its length, so a given length always gives
        /// the same content, and returns the file's full path.
        /// </summary>
        private string WriteSource(string name, int length)
        {
            byte[] arrData = new byte[length];
            new Random(length).NextBytes(arrData);
            string refPath = Path.Combine(m_refRoot, name);
            File.WriteAllBytes(refPath, arrData);
            return refPath;
        }

        /// <summary>
        /// Runs an export and waits for ExportCompleted.
        /// </summary>
        internal static void ExportAndWait(FileExport export, params object[] items)
        {
            // The handler is attached before Export so that a completion raised quickly is not
            // missed. It is detached afterwards so that a later call on the same export does not
            // set this event.
            ManualResetEventSlim refCompleted = new ManualResetEventSlim();
            EventHandler refHandler = (sender, args) => refCompleted.Set();
            export.ExportCompleted += refHandler;
            Assert.True(export.Export(items.ToList()));
            Assert.True(refCompleted.Wait(Timeout), "ExportCompleted was not raised");
            export.ExportCompleted -= refHandler;
        }

        /// <summary>
        /// Collects the messages of ExportFailed and of the more specific error events.
        /// </summary>
        private static List<string> RecordErrors(FileExport export)
        {
            List<string> lstErrors = new List<string>();
            // Each add is locked so that handlers running concurrently cannot corrupt the list
            // while the test reads it.
            export.ExportFailed += (sender, args) => { lock (lstErrors) { lstErrors.Add("ExportFailed: " + args.Message); } };
            export.DestinationFolderError += (sender, args) => { lock (lstErrors) { lstErrors.Add("DestinationFolderError: " + args.Message); } };
            export.CopyInProgressError += (sender, args) => { lock (lstErrors) { lstErrors.Add("CopyInProgressError: " + args.Message); } };
            return lstErrors;
        }

        /// <summary>
        /// With a null event name only the ExportFailed entry is expected. Otherwise ExportFailed
        /// comes first and the specific event second, both with the message that GetErrorMessage
        /// gives for null arguments. For example, Expected("DestinationFolderError",
        /// ErrorType.Error_002) holds two entries with the same message.
        /// </summary>
        private static string[] Expected(string eventName, ErrorType error)
        {
            string refMessage = FileExport.GetErrorMessage(error, null, null);
            return eventName == null
                ? new[] { "ExportFailed: " + refMessage }
                : new[] { "ExportFailed: " + refMessage, eventName + ": " + refMessage };
        }

        public void Dispose()
        {
            Directory.Delete(m_refRoot, true);
        }

        #endregion

        [Fact]
        public void ExportsLocalFilesIntoANewFolder()
        {
            string refFirst = WriteSource("first file.txt", 100000);
            string refSecond = WriteSource("second.bin", 5000);
            FileExport refExport = new FileExport { Folder = Output };
            int nProgressChanges = 0;
            refExport.CopyProgressionChanged += (sender, args) => Interlocked.Increment(ref nProgressChanges);

            // The plain string among the Uris produces no file and no failure: only the two Uri
            // items end up in the folder.
            ExportAndWait(refExport, new Uri(refFirst), "not a Uri", new Uri(refSecond));

            // Names are sorted because GetFiles returns them in no fixed order; the space in
            // "first file.txt" is kept.
            Assert.Equal(new[] { "first file.txt", "second.bin" }, Directory.GetFiles(Output).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal(File.ReadAllBytes(refFirst), File.ReadAllBytes(Path.Combine(Output, "first file.txt")));
            Assert.Equal(File.ReadAllBytes(refSecond), File.ReadAllBytes(Path.Combine(Output, "second.bin")));
            // Progress must end at exactly 100, with at least one change event raised along the
            // way.
            Assert.Equal(100, refExport.CopyProgression);
            Assert.True(nProgressChanges > 0);
        }

        [Fact]
        public void ExportsHttpDownloadsUnderTheirUnescapedNames()
        {
            byte[] arrFirst = File.ReadAllBytes(WriteSource("a", 70000));
            byte[] arrSecond = File.ReadAllBytes(WriteSource("b", 3000));
            // The keys are the raw escaped request paths, and a chunk delay of 0 sends each file
            // at once.
            using (TestHttpServer refServer = new TestHttpServer(new Dictionary<string, byte[]> { { "/dir/my%20file.bin", arrFirst }, { "/a%2Fb.txt", arrSecond } }, 0))
            {
                FileExport refExport = new FileExport { Folder = Output };
                // A CancelExport with no export running must not cancel the next one, or the
                // ExportAndWait below would time out.
                refExport.CancelExport();   // while no export runs: it does not cancel the next one

                ExportAndWait(refExport, new Uri(refServer.BaseUrl + "dir/my%20file.bin"), new Uri(refServer.BaseUrl + "a%2Fb.txt"));

                // The escaped name is decoded for the file name: "%20" becomes a space, while
                // "%2F" becomes an underscore rather than a subfolder, so "a%2Fb.txt" is saved as
                // "a_b.txt".
                Assert.Equal(arrFirst, File.ReadAllBytes(Path.Combine(Output, "my file.bin")));
                Assert.Equal(arrSecond, File.ReadAllBytes(Path.Combine(Output, "a_b.txt")));
                Assert.Equal(100, refExport.CopyProgression);
            }
        }

        [Fact]
        public void ExistingFilesAreNumberedOrOverwritten()
        {
            string refSource = WriteSource("name.ext", 2000);
            FileExport refExport = new FileExport { Folder = Output };

            ExportAndWait(refExport, new Uri(refSource));
            // With overwriting off, the second copy of the same name is numbered "name (1).ext".
            ExportAndWait(refExport, new Uri(refSource));
            Assert.True(File.Exists(Path.Combine(Output, "name (1).ext")));

            File.WriteAllText(refSource, "replaced");
            // With overwriting on, the third export replaces "name.ext" with the new content and
            // adds no "name (2).ext", so two files remain.
            refExport.CanOverwriteExistingFiles = true;
            ExportAndWait(refExport, new Uri(refSource));

            Assert.Equal(new[] { "name (1).ext", "name.ext" }, Directory.GetFiles(Output).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("replaced", File.ReadAllText(Path.Combine(Output, "name.ext")));
        }

        [Fact]
        public void CancelDuringADownloadLeavesNoFile()
        {
            // The slow server needs about four seconds for its 200 KiB, so the cancel lands in the
            // middle of the download.
            using (TestHttpServer refServer = TestHttpServer.StartSlow())
            {
                FileExport refExport = new FileExport { Folder = Output };
                ManualResetEventSlim refStarted = new ManualResetEventSlim();
                ManualResetEventSlim refCancelled = new ManualResetEventSlim();
                bool bCompleted = false;
                // The first progress change shows that the download has begun.
                refExport.CopyProgressionChanged += (sender, args) => refStarted.Set();
                refExport.ExportCancelled += (sender, args) => refCancelled.Set();
                refExport.ExportCompleted += (sender, args) => bCompleted = true;

                Assert.True(refExport.Export(new List<object> { new Uri(refServer.BaseUrl + "slow.bin") }));
                Assert.True(refStarted.Wait(Timeout), "the download did not start");
                refExport.CancelExport();

                Assert.True(refCancelled.Wait(Timeout), "ExportCancelled was not raised");
                Assert.False(bCompleted);
                // After the cancel, no partial file may remain in the folder.
                Assert.Empty(Directory.GetFiles(Output));
            }
        }

        [Fact]
        public void DestinationFolderErrorsRefuseTheExport()
        {
            // This covers three refusals: no Folder (Error_002), a folder beneath a regular file
            // (Error_003) and a missing folder with CreateDestinationFolder off (Error_004).
            string refFile = WriteSource("file", 10);
            FileExport refNoFolder = new FileExport();
            FileExport refUnderAFile = new FileExport { Folder = Path.Combine(refFile, "sub") };
            FileExport refNotCreated = new FileExport { Folder = Output, CreateDestinationFolder = false };
            List<string> lstNoFolder = RecordErrors(refNoFolder);
            List<string> lstUnderAFile = RecordErrors(refUnderAFile);
            List<string> lstNotCreated = RecordErrors(refNotCreated);
            // This export has only a DestinationFolderError handler and no ExportFailed
            // subscriber, yet the refusal must still reach that handler.
            FileExport refUnheard = new FileExport();
            string refUnheardError = null;
            refUnheard.DestinationFolderError += (sender, args) => refUnheardError = args.Message;

            Assert.False(refNoFolder.Export(new List<object> { new Uri(refFile) }));
            Assert.False(refUnderAFile.Export(new List<object> { new Uri(refFile) }));
            Assert.False(refNotCreated.Export(new List<object> { new Uri(refFile) }));
            Assert.False(refUnheard.Export(new List<object> { new Uri(refFile) }));

            Assert.Equal(Expected("DestinationFolderError", ErrorType.Error_002), lstNoFolder);
            Assert.Equal(Expected("DestinationFolderError", ErrorType.Error_003), lstUnderAFile);
            Assert.Equal(Expected("DestinationFolderError", ErrorType.Error_004), lstNotCreated);
            Assert.Equal(FileExport.GetErrorMessage(ErrorType.Error_002, null, null), refUnheardError);
            // None of the refused exports may have created the output folder.
            Assert.False(Directory.Exists(Output));
        }

        [Fact]
        public void SecondExportIsRefusedWhileOneRuns()
        {
            using (TestHttpServer refServer = TestHttpServer.StartSlow())
            {
                FileExport refExport = new FileExport { Folder = Output };
                ManualResetEventSlim refCancelled = new ManualResetEventSlim();
                refExport.ExportCancelled += (sender, args) => refCancelled.Set();
                Assert.True(refExport.Export(new List<object> { new Uri(refServer.BaseUrl + "slow.bin") }));
                // The recorder is attached after the first export starts, so it sees only the
                // errors of the second call.
                List<string> lstErrors = RecordErrors(refExport);

                Assert.False(refExport.Export(new List<object> { new Uri(refServer.BaseUrl + "slow.bin") }));

                Assert.Equal(Expected("CopyInProgressError", ErrorType.Error_001), lstErrors);
                // The running download is cancelled so that it ends before the server is disposed.
                refExport.CancelExport();
                Assert.True(refCancelled.Wait(Timeout), "ExportCancelled was not raised");
            }
        }

        [Fact]
        public void FailedCopiesAreReportedAndNotCompleted()
        {
            TestHttpServer refServer = new TestHttpServer(new Dictionary<string, byte[]>(), 0);
            // The URL stays well formed, but nothing listens on its port any more.
            refServer.Dispose();   // nothing answers: the download fails
            Uri refMissing = new Uri(Path.Combine(m_refRoot, "missing.txt"));
            FileExport refFile = new FileExport { Folder = Output };
            FileExport refDownload = new FileExport { Folder = Output };
            // This export has no error handlers. Its failure must still not turn into a
            // completion.
            FileExport refUnheard = new FileExport { Folder = Output };
            List<string> lstFile = RecordErrors(refFile);
            List<string> lstDownload = RecordErrors(refDownload);
            int nCompleted = 0;
            foreach (FileExport refExport in new[] { refFile, refDownload, refUnheard })
            {
                refExport.ExportCompleted += (sender, args) => Interlocked.Increment(ref nCompleted);
            }

            // A failing copy is still accepted: Export returns true, and the error arrives later
            // through ExportFailed.
            Assert.True(refFile.Export(new List<object> { refMissing }));
            Assert.True(refDownload.Export(new List<object> { new Uri(refServer.BaseUrl + "missing.bin") }));
            Assert.True(refUnheard.Export(new List<object> { refMissing }));

            Assert.True(SpinWait.SpinUntil(() => lstFile.Count > 0 && lstDownload.Count > 0, Timeout), "ExportFailed was not raised");
            // The sleep gives a late ExportCompleted time to arrive before the count is checked.
            Thread.Sleep(500);
            Assert.Equal(0, nCompleted);
            // A missing local file reports Error_000, and a download that gets no answer reports
            // Error_008.
            Assert.Equal(Expected(null, ErrorType.Error_000), lstFile);
            Assert.Equal(Expected(null, ErrorType.Error_008), lstDownload);
            Assert.Empty(Directory.GetFiles(Output));
        }

        [Fact]
        public void CopierCopiesAStreamGivenAfterCopy()
        {
            string refDestination = Path.Combine(m_refRoot, "copy.bin");
            CustomFileCopier refCopier = new CustomFileCopier(new Uri(refDestination), refDestination, false);
            List<string> lstEvents = new List<string>();
            refCopier.Completed += (sender, args) => lstEvents.Add("completed");
            refCopier.Failed += (sender, args) => lstEvents.Add("failed " + args.ErrorType);

            // Copy is called before any InputStream exists, and assigning the stream performs the
            // copy. The asserts follow with no wait, so Completed has already been raised by the
            // time the setter returns.
            refCopier.Copy();
            refCopier.InputStream = new MemoryStream(new byte[] { 1, 2, 3 });

            Assert.Equal(new[] { "completed" }, lstEvents);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(refDestination));
        }

        [Fact]
        public void CleanFolderDeletesTheFiles()
        {
            FileExport refExport = new FileExport { Folder = Output };
            ExportAndWait(refExport, new Uri(WriteSource("one.txt", 10)), new Uri(WriteSource("two.txt", 20)));
            Assert.Equal(2, Directory.GetFiles(Output).Length);

            refExport.CleanFolder();

            // The files are removed but the folder remains, since GetFiles on it does not throw.
            Assert.Empty(Directory.GetFiles(Output));
        }
    }
}
