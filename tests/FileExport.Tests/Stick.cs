using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FileExport.Tests
{
    /// <summary>
    /// Plugs a USB stick stand-in: a tmpfs mounted with the source name "usbstick" (see stubs/usbdrive).
    /// </summary>
    internal sealed class Stick : IDisposable
    {
        /// <summary>
        /// Mount point of the stick, which .NET reports as the drive's name and root.
        /// </summary>
        public string Path { get; private set; }

        public Stick(int megabytes)
        {
            Path = Directory.CreateTempSubdirectory("usbstick-").FullName;
            // Mounting needs root. The tmpfs is capped at the given size, so capacity and free
            // space are exact, and Run fails the test if the mount fails.
            Run("mount", "-t tmpfs -o size=" + megabytes + "m usbstick " + Path);
        }

        private static void Run(string command, string arguments)
        {
            using (Process refProcess = Process.Start(command, arguments))
            {
                refProcess.WaitForExit();
                Assert.Equal(0, refProcess.ExitCode);
            }
        }

        /// <summary>
        /// Unplugs the stick, if it is still plugged.
        /// </summary>
        public void Dispose()
        {
            // Tests unplug a stick before its using block ends, so Dispose runs twice. The
            // directory is gone after the first call, which makes the second a no-op.
            if (Directory.Exists(Path))
            {
                // The mount point can only be removed once it is unmounted.
                Run("umount", Path);
                Directory.Delete(Path);
            }
        }
    }
}
