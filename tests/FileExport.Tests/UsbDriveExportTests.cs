/*
 * Checks USBDriveExport against USB sticks that Stick mounts as small tmpfs volumes with the
 * source name "usbstick". The tests share an xUnit collection so that they never run in parallel
 * with each other, because a stick mounted by one test would show up in another test's drive list.
 * Each instance writes a 1 MiB source file of zeros into its own temporary folder and deletes that
 * folder in Dispose. The tests cover drive listing and selection, the refusal when no drive is
 * present, drive sizes and their units, plug and unplug events, and the shared DrivesManager
 * watcher after an export is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FileExport.Helper;
using Xunit;

namespace FileExport.Tests
{
    /// <summary>
    /// Jobs 7 to 9: export to a USB drive, drive information, plug and unplug, on USB stick stand-ins.
    /// </summary>
    [Collection("USB sticks")]
    public class UsbDriveExportTests : IDisposable
    {
        /// <summary>
        /// The stick sizes are given in whole MiB: writing one MiB onto a 4 MiB stick leaves 3 MiB
        /// free, which is 25% used.
        /// </summary>
        private const long MegaByte = 1024 * 1024;

        /// <summary>
        /// The field initializer creates the temporary folder; the constructor then writes the file
        /// into it.
        /// </summary>
        private readonly string m_refSource = Path.Combine(Directory.CreateTempSubdirectory("fileexport-").FullName, "data.bin");

        public UsbDriveExportTests()
        {
            File.WriteAllBytes(m_refSource, new byte[MegaByte]);
        }

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(m_refSource), true);
        }

        [Fact]
        public void ExportsToTheSelectedStick()
        {
            using (Stick refFirst = new Stick(4))
            using (Stick refSecond = new Stick(4))
            using (TestHttpServer refServer = TestHttpServer.StartSlow())
            using (USBDriveExport refExport = new USBDriveExport { Folder = "export" })
            {
                // The list follows mount order, and the selection starts on the stick mounted
                // last.
                Assert.Equal(new[] { refFirst.Path, refSecond.Path }, refExport.USBDrives.Select(drive => drive.Name));
                Assert.Equal(refSecond.Path, refExport.SelectedDrive.Name);

                // Folder is relative to the root of the selected drive, so the file lands at
                // "<stick>/export/data.bin".
                refExport.ChangeSelectedDrive(refFirst.Path);
                FolderExportTests.ExportAndWait(refExport, new Uri(m_refSource));
                Assert.Equal(File.ReadAllBytes(m_refSource), File.ReadAllBytes(Path.Combine(refFirst.Path, "export", "data.bin")));

                ManualResetEventSlim refCancelled = new ManualResetEventSlim();
                refExport.ExportCancelled += (sender, args) => refCancelled.Set();
                Assert.True(refExport.Export(new List<object> { new Uri(refServer.BaseUrl + "slow.bin") }));
                // A selection change during a running export is ignored, so the first stick stays
                // selected.
                refExport.ChangeSelectedDrive(refSecond.Path);
                Assert.Equal(refFirst.Path, refExport.SelectedDrive.Name);
                refExport.CancelExport();
                Assert.True(refCancelled.Wait(FolderExportTests.Timeout), "ExportCancelled was not raised");
            }
        }

        [Fact]
        public void ExportFailsWithNoStick()
        {
            // No stick is mounted here, so there is no selected drive, and the refusal carries the
            // same message on ExportFailed and then on DestinationFolderError.
            using (USBDriveExport refExport = new USBDriveExport { Folder = "export" })
            {
                List<string> lstErrors = new List<string>();
                refExport.ExportFailed += (sender, args) => lstErrors.Add(args.Message);
                refExport.DestinationFolderError += (sender, args) => lstErrors.Add(args.Message);

                Assert.False(refExport.Export(new List<object> { new Uri(m_refSource) }));

                Assert.Null(refExport.SelectedDrive);
                Assert.Equal(new[] { "No USB drive is specified.", "No USB drive is specified." }, lstErrors);
            }
        }

        [Fact]
        public void DriveInformationFollowsTheStick()
        {
            using (Stick refStick = new Stick(4))
            using (USBDriveExport refExport = new USBDriveExport { Folder = "export" })
            {
                DriveInformation refDrive = refExport.SelectedDrive;
                List<string> lstChanged = new List<string>();
                // The same DrivesInformation object is kept across the export, so its change
                // notifications show that it is updated in place.
                refDrive.PropertyChanged += (sender, args) => { lock (lstChanged) { lstChanged.Add(args.PropertyName); } };
                Assert.Equal(4 * MegaByte, refDrive.Capacity);
                // Capacity is counted in bytes, while the default unit reports the 4 MiB stick as
                // 4.0.
                Assert.Equal(4.0, refDrive.CapacityInStorageUnit);

                FolderExportTests.ExportAndWait(refExport, new Uri(m_refSource));

                // One MiB exported onto 4 MiB leaves 3 MiB free and 1 of 4 used, which gives 25.
                Assert.Equal(3 * MegaByte, refDrive.FreeSpace);
                Assert.Equal(25, refDrive.DiskUsage);
                Assert.Contains("FreeSpace", lstChanged);
                Assert.Contains("DiskUsage", lstChanged);
                // Changing the unit on the export rescales the existing DriveInformation: 3 MiB
                // becomes 3072 and 4 MiB becomes 4096.
                refExport.UsedStorageUnit = FileExport.StorageUnit.kilobytes;
                Assert.Equal(3072.0, refDrive.FreeSpaceInStorageUnit);
                Assert.Equal(4096.0, refDrive.CapacityInStorageUnit);

                DriveInfo refInfo = Assert.Single(DrivesManager.GetDrives(DriveType.Removable));
                Assert.Equal(refStick.Path, refInfo.Name);
                Assert.Equal(refStick.Path, DrivesManager.GetDrive(refStick.Path).Name);
                // The id joins the drive name, the free bytes and the total bytes with
                // underscores, for example "<path>_3145728_4194304".
                Assert.Equal(refStick.Path + "_" + 3 * MegaByte + "_" + 4 * MegaByte, DrivesManager.GetDriveId(refInfo));
                Assert.Equal(DrivesManager.GetDriveId(refInfo), refDrive.GetId());
            }
        }

        [Fact]
        public void PluggingAndUnpluggingSticksUpdatesTheDrives()
        {
            using (Stick refFirst = new Stick(4))
            using (USBDriveExport refExport = new USBDriveExport())
            {
                // A BlockingCollection lets ExpectEvents wait for events raised on the watcher's
                // thread.
                BlockingCollection<string> lstEvents = new BlockingCollection<string>();
                refExport.USBDrivePlugged += (sender, args) => lstEvents.Add("plugged " + args.USBDriveName + " " + args.USBDriveCapacity);
                refExport.USBDriveUnplugged += (sender, args) => lstEvents.Add("unplugged " + args.USBDriveName);
                refExport.NoUSBDriveDetected += (sender, args) => lstEvents.Add("no drive");
                refExport.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == "SelectedDrive")
                    {
                        lstEvents.Add("selected " + (refExport.SelectedDrive == null ? "none" : refExport.SelectedDrive.Name));
                    }
                };

                Thread.Sleep(500);   // the watcher starts on a thread of its own
                using (Stick refPlugged = new Stick(8))
                {
                    // Plugging an 8 MiB stick reports its capacity in bytes, and then the
                    // selection moves to the new stick.
                    ExpectEvents(lstEvents, "plugged " + refPlugged.Path + " " + 8 * MegaByte, "selected " + refPlugged.Path);
                    Assert.Equal(new[] { refFirst.Path, refPlugged.Path }, refExport.USBDrives.Select(drive => drive.Name));

                    refPlugged.Dispose();
                    // Unplugging the selected stick moves the selection back to the stick that
                    // remains.
                    ExpectEvents(lstEvents, "unplugged " + refPlugged.Path, "selected " + refFirst.Path);
                }

                refFirst.Dispose();
                // When the last stick goes, "no drive" is raised before the unplug event, and the
                // selection then becomes none.
                ExpectEvents(lstEvents, "no drive", "unplugged " + refFirst.Path, "selected none");
                Assert.Empty(refExport.USBDrives);
            }
        }

        [Fact]
        public void DisposedExportsStopWatchingAndTheWatcherStartsAnew()
        {
            USBDriveExport refDisposed = new USBDriveExport();
            bool bHeardByDisposed = false;
            refDisposed.USBDrivePlugged += (sender, args) => bHeardByDisposed = true;
            // The export is disposed before any stick appears, so its handler must never run.
            refDisposed.Dispose();
            int nPlugged = 0;
            EventHandler refHandler = (sender, args) => Interlocked.Increment(ref nPlugged);
            // This handler is registered directly on the shared DrivesManager, with null for the
            // unplug handler.
            DrivesManager.Instance.AddUsbDriveWatcher(refHandler, null);
            try
            {
                Thread.Sleep(500);
                using (new Stick(4))
                {
                    Assert.True(SpinWait.SpinUntil(() => nPlugged > 0, FolderExportTests.Timeout), "the plug was not seen");
                    Thread.Sleep(4000);   // longer than the 3 s within which a second watcher would see it
                }
            }
            finally
            {
                // Removing the handler in finally keeps it off the shared instance even when an
                // assertion fails, so it cannot affect other tests.
                DrivesManager.Instance.RemoveUsbDriveWatcher(refHandler, null);
            }

            // A count of exactly one shows that a single watcher reported the plug.
            Assert.Equal(1, nPlugged);
            Assert.False(bHeardByDisposed);
        }

        /// <summary>
        /// Takes the events in the given order, waiting up to Timeout for each one. Events beyond
        /// those expected are left unchecked.
        /// </summary>
        private static void ExpectEvents(BlockingCollection<string> events, params string[] expected)
        {
            foreach (string refExpected in expected)
            {
                string refActual;
                Assert.True(events.TryTake(out refActual, FolderExportTests.Timeout), "missing: " + refExpected);
                Assert.Equal(refExpected, refActual);
            }
        }
    }
}
