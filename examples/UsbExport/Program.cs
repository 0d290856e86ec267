/*
 * Runs a console export of local files and http downloads into a folder on a USB drive. It lists
 * the detected USB drives and the selected one, then subscribes to the progress, plug and unplug
 * events and the three events that end an export. It turns each argument after the folder into a
 * Uri and starts the export. Since the outcome arrives only through those events, it blocks until
 * one of them fires. The exit code is 1 on bad usage, a refused export or a failure, and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileExport;

namespace UsbExport
{
    /// <summary>
    /// Exports files and http downloads into a folder of the selected USB drive:
    /// UsbExport &lt;folder&gt; &lt;file path or http URL&gt;...
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A folder plus at least one item is required.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: UsbExport <folder> <file path or http URL>...");
                return 1;
            }

            USBDriveExport refExport = new USBDriveExport();
            foreach (DriveInformation refDrive in refExport.USBDrives)
            {
                Console.WriteLine("USB drive {0}: {1} MB, {2} MB free, {3}% used", refDrive.Name, refDrive.CapacityInStorageUnit, refDrive.FreeSpaceInStorageUnit, refDrive.DiskUsage);
            }
            Console.WriteLine("Selected drive: {0}", refExport.SelectedDrive == null ? "none" : refExport.SelectedDrive.Name);

            string refResult = null;
            // Whichever of the failed, completed or cancelled handlers runs first records the
            // outcome and releases the Wait below.
            ManualResetEventSlim refDone = new ManualResetEventSlim();
            refExport.CopyProgressionChanged += (sender, e) => Console.WriteLine("Progress: {0}%", refExport.CopyProgression);
            refExport.USBDrivePlugged += (sender, e) => Console.WriteLine("USB drive plugged: {0}", e.USBDriveName);
            refExport.USBDriveUnplugged += (sender, e) => Console.WriteLine("USB drive unplugged: {0}", e.USBDriveName);
            refExport.ExportFailed += (sender, e) => { Console.WriteLine("Error: {0}", e.Message); refResult = "failed"; refDone.Set(); };
            refExport.ExportCompleted += (sender, e) => { refResult = "completed"; refDone.Set(); };
            refExport.ExportCancelled += (sender, e) => { refResult = "cancelled"; refDone.Set(); };

            refExport.Folder = args[0];
            List<object> lstItems = new List<object>();
            for (int nIndex = 1; nIndex < args.Length; nIndex++)
            {
                Uri refUri;
                // Arguments that parse as absolute URIs are kept; any other argument becomes a
                // file Uri of its full path, so "notes.txt" resolves against the current
                // directory.
                lstItems.Add(Uri.TryCreate(args[nIndex], UriKind.Absolute, out refUri) ? refUri : new Uri(Path.GetFullPath(args[nIndex])));
            }

            // False means the export was refused at once, so there is nothing to wait for.
            if (!refExport.Export(lstItems))
            {
                return 1;
            }
            refDone.Wait();
            Console.WriteLine("Export {0} into {1}", refResult, Path.Combine(refExport.SelectedDrive.RootDirectory.FullName, refExport.Folder));
            // A cancelled export still exits with 0.
            return refResult == "failed" ? 1 : 0;
        }
    }
}
