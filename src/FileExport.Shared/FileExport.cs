/*
 * Copies a selection of files given as URIs into the destination folder on a background thread,
 * using one CustomFileCopier per file. Export validates the folder, creates the copiers with ids 0
 * to n-1 and starts the thread. The thread attaches handlers, starts every copy and spins until
 * the shared counter m_nTotalFilesToCopy drops to zero. Copier callbacks remove finished copiers
 * from the shared list, update a per-file progress array and decrement the counter; a cancel
 * request or the error flag makes the thread cancel the remaining copiers. The thread finishes by
 * raising ExportCompleted or ExportCancelled, or nothing after a failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.ComponentModel;
using FileExport.Helper;

namespace FileExport
{
    public partial class FileExport : INotifyPropertyChanged
    {
        #region Public properties

        /// <summary>
        /// Shared by all instances and filled on first use inside GetErrorMessage, under a lock on
        /// the dictionary itself.
        /// </summary>
        protected static readonly Dictionary<ErrorType, string> ErrorMessages = new Dictionary<ErrorType, string>();

        public static string GetErrorMessage(ErrorType error, Dictionary<String, Object> arguments, Exception ex)
        {
            lock (ErrorMessages)
            {
                if (ErrorMessages.Count == 0)
                {
                    ErrorMessages[ErrorType.Error_000] = "An error occured.";
                    ErrorMessages[ErrorType.Error_001] = "Copying already in progress.";
                    ErrorMessages[ErrorType.Error_002] = "Destination folder is not specified.";
                    ErrorMessages[ErrorType.Error_003] = "Unable to create destination folder.";
                    ErrorMessages[ErrorType.Error_004] = "Destination folder does not exist.";
                    ErrorMessages[ErrorType.Error_005] = "USB drive removed during copy.";
                    ErrorMessages[ErrorType.Error_006] = "Insufficient access rights for destination folder.";
                    ErrorMessages[ErrorType.Error_007] = "Network connection lost.";
                    ErrorMessages[ErrorType.Error_008] = "Download failed.";
                    ErrorMessages[ErrorType.Error_009] = "Copy process failed.";
                    ErrorMessages[ErrorType.Error_010] = "Unable to delete file.";
                    ErrorMessages[ErrorType.Error_011] = "No USB drive is specified.";
                    ErrorMessages[ErrorType.Error_012] = "Selected USB drive is not ready.";
                    ErrorMessages[ErrorType.Error_013] = "Targeted USB drive is full.";
                }

                string tMessage;
                // A code with no entry falls back to the enum value's name.
                return ErrorMessages.TryGetValue(error, out tMessage) ? tMessage : error.ToString();
            }
        }

        #endregion

        #region Private variables & properties

        /// <summary>
        /// Copiers still running. Guarded by m_refLocker because Export adds to it, the export
        /// thread reads it and the copier callbacks remove from it.
        /// </summary>
        protected List<CustomFileCopier> m_lstCurrentFileCopiers = new List<CustomFileCopier>();

        protected object m_refLocker = new object();
        /// <summary>
        /// Also acts as the export-running marker: Export refuses to start while it is above zero,
        /// and the wait loop ends when the callbacks bring it back to zero.
        /// </summary>
        protected long m_nTotalFilesToCopy;
        protected Boolean m_bCancelRequired;
        protected Boolean m_bCancelling;
        protected Boolean m_bErrorOccurred;
        /// <summary>
        /// One slot per copier, indexed by the copier's Id; CopyProgression is the integer average
        /// of all slots.
        /// </summary>
        protected int[] m_arrCopiersProgress;

        #endregion

        public bool Export(List<Object> exportSelection)
        {
            // Rejected with Error_001, which leaves the error flag unset, so the running export is
            // not disturbed.
            if (Interlocked.Read(ref m_nTotalFilesToCopy) > 0)
            {
                RaiseExportFailed(ErrorType.Error_001, null);
                return false;
            }

            m_bErrorOccurred = false;
            m_bCancelRequired = false;

            // When CheckFolder returns null it has already raised the matching error.
            DirectoryInfo diOutput = CheckFolder();
            if (diOutput == null)
            {
                return false;
            }

            this.CopyProgression = 0;
            Interlocked.Exchange(ref m_nTotalFilesToCopy, 0);

            foreach (var item in exportSelection)
            {

                // Items that are not Uri instances are skipped and not counted.
                var fileToCopyUri = item as Uri;
                if (fileToCopyUri != null)
                {
                    var destinationFile = Path.Combine(diOutput.FullName, GetDefaultFileName(fileToCopyUri));
                    // The Id is the count before the increment, so the first copier gets 0 and
                    // each id matches a slot in m_arrCopiersProgress.
                    var fileCopier = new CustomFileCopier(fileToCopyUri, destinationFile, this.CanOverwriteExistingFiles)
                    {
                        Id = m_nTotalFilesToCopy
                    };
                    lock (m_refLocker)
                    {
                        m_lstCurrentFileCopiers.Add(fileCopier);
                    }
                    // The progress array is sized from this count once the loop ends. With no Uri
                    // items it has no slots, the thread finds the counter already at zero and
                    // raises ExportCompleted.
                    Interlocked.Increment(ref m_nTotalFilesToCopy);
                }
            }

            // initialize array of progress
            m_arrCopiersProgress = new int[m_nTotalFilesToCopy];

            // Start thread
            new Thread(new ThreadStart(ExportThreadDelegate))
            {
                Name = "FileExport thread"
            }.Start();

            // True only means the thread was started; completion, cancellation or failure is
            // reported through events.
            return true;
        }

        public void CancelExport()
        {
            // Read by the export thread's wait loop; the thread clears it after the loop and
            // Export clears it at the next start.
            m_bCancelRequired = true;
        }

        public void CleanFolder()
        {
            DirectoryInfo diOutput = CheckFolder();
            if (diOutput == null)
            {
                return;
            }

            // Only files directly in the folder are deleted; subfolders and their contents are
            // left.
            FileInfo[] arrFiles = diOutput.GetFiles();

            foreach (var tFile in arrFiles)
            {
                try
                {
                    tFile.Delete();
                }
                catch (Exception ex)
                {
                    // A failing file does not stop the loop. Error_010 sets the error flag, so
                    // during a running export it also makes the export thread cancel its copiers.
                    RaiseExportFailed(ErrorType.Error_010, ex);
                }
            }
        }

        /// <summary>
        /// Returns the folder to write to, or null after raising one error. Error_002 means a blank
        /// path, Error_003 means creation threw, and Error_004 means the folder is missing and
        /// creation is disabled.
        /// </summary>
        protected virtual DirectoryInfo CheckFolder()
        {
            if (string.IsNullOrWhiteSpace(this.Folder))
            {
                RaiseExportFailed(ErrorType.Error_002, null);
                return null;
            }

            DirectoryInfo diOutput = null;
            if (!Directory.Exists(this.Folder))
            {
                // The output folder does not exist
                if (this.CreateDestinationFolder == true)
                {
                    // Try to create the folder
                    try
                    {
                        diOutput = Directory.CreateDirectory(this.Folder);
                    }
                    catch (Exception ex)
                    {
                        RaiseExportFailed(ErrorType.Error_003, ex);
                    }
                }
                else
                {
                    RaiseExportFailed(ErrorType.Error_004, null);
                }
            }
            else
            {
                diOutput = new System.IO.DirectoryInfo(this.Folder);
            }
            return diOutput;
        }

        protected void ExportThreadDelegate()
        {
            List<CustomFileCopier> tFileList = null;

            lock (m_refLocker)
            {
                // Works on a snapshot because the callbacks remove copiers from the shared list
                // while this thread iterates.
                tFileList = m_lstCurrentFileCopiers.ToList();
            }

            foreach (var fileCopier in tFileList)
            {
                fileCopier.ProgressPercentageChanged += new ProgressPercentageChangedEventHandler(OnCopyProgressPercentageChanged);
                fileCopier.Completed += new EventHandler(OnCopyCompleted);
                fileCopier.Cancelled += new EventHandler(OnCopyCancelled);
                fileCopier.Failed += new FailedEventHandler(OnCopyFailed);

                fileCopier.InitializeCopy();
            }

            // Copy each file
            foreach (var fileCopier in tFileList)
            {
                fileCopier.Copy();
            }

            // Wait until all copies are completed
            while (Interlocked.Read(ref m_nTotalFilesToCopy) > 0)
            {
                // check if cancel required
                if (m_bCancelRequired || m_bErrorOccurred)
                {
                    // Once a flag is set, every pass of the loop calls CancelCopy on each copier
                    // still listed, until their callbacks bring the counter to zero.
                    m_bCancelling = true;

                    lock (m_refLocker)
                    {
                        tFileList = m_lstCurrentFileCopiers.ToList();

                        // cancel copy;
                        foreach (var fileCopier in tFileList)
                        {
                            fileCopier.CancelCopy();
                        }
                    }
                }
            }

            m_bCancelRequired = false;

            // On failure ExportFailed was already raised by the callback, so only a pure
            // cancellation raises ExportCancelled. m_bCancelling is cleared in both cases for the
            // next run.
            if (m_bCancelling || m_bErrorOccurred)
            {
                m_bCancelling = false;
                if (!m_bErrorOccurred)
                {
                    RaiseExportCancelled();
                }
                return;
            }

            // if not cancel required

            RaiseExportCompleted();
        }

        /// <summary>
        /// Reports the error before decrementing the counter. For any code but Error_001, the error
        /// flag is therefore set while the wait loop is still running, so the thread cancels the
        /// other copiers instead of raising ExportCompleted.
        /// </summary>
        protected virtual void OnCopyFailed(Object sender, FailedEventArgs args)
        {
            var fileCopier = sender as CustomFileCopier;
            if (fileCopier != null)
            {
                fileCopier.ProgressPercentageChanged -= new ProgressPercentageChangedEventHandler(OnCopyProgressPercentageChanged);
                fileCopier.Completed -= new EventHandler(OnCopyCompleted);
                fileCopier.Cancelled -= new EventHandler(OnCopyCancelled);
                fileCopier.Failed -= new FailedEventHandler(OnCopyFailed);

                lock (m_refLocker)
                {
                    m_lstCurrentFileCopiers.Remove(fileCopier);
                }

                RaiseExportFailed(args.ErrorType, args.Exception);

                Interlocked.Decrement(ref m_nTotalFilesToCopy);
            }
        }

        /// <summary>
        /// Counts the copier as done without touching its progress slot, so its last percentage
        /// stays in the average.
        /// </summary>
        protected virtual void OnCopyCancelled(Object sender, EventArgs eventArgs)
        {
            var fileCopier = sender as CustomFileCopier;
            if (fileCopier != null)
            {
                fileCopier.ProgressPercentageChanged -= new ProgressPercentageChangedEventHandler(OnCopyProgressPercentageChanged);
                fileCopier.Completed -= new EventHandler(OnCopyCompleted);
                fileCopier.Cancelled -= new EventHandler(OnCopyCancelled);

                lock (m_refLocker)
                {
                    m_lstCurrentFileCopiers.Remove(fileCopier);
                }

                Interlocked.Decrement(ref m_nTotalFilesToCopy);
            }
        }

        protected virtual void OnCopyCompleted(Object sender, EventArgs eventArgs)
        {
            var fileCopier = sender as CustomFileCopier;
            if (fileCopier != null)
            {
                fileCopier.ProgressPercentageChanged -= new ProgressPercentageChangedEventHandler(OnCopyProgressPercentageChanged);
                fileCopier.Completed -= new EventHandler(OnCopyCompleted);
                fileCopier.Cancelled -= new EventHandler(OnCopyCancelled);
                fileCopier.Failed -= new FailedEventHandler(OnCopyFailed);

                // Locks the progress array itself so updates from several copiers do not
                // interleave. Example with four files: slots 100, 50, 0, 0 average 37.5, and
                // CopyProgression becomes 37.
                lock (m_arrCopiersProgress)
                {
                    m_arrCopiersProgress[fileCopier.Id] = 100;
                    this.CopyProgression = (int)m_arrCopiersProgress.Average(i => i);
                }
                lock (m_refLocker)
                {
                    m_lstCurrentFileCopiers.Remove(fileCopier);
                }

                // Decremented last, so the final progress of 100 has been published before the
                // wait loop can exit.
                Interlocked.Decrement(ref m_nTotalFilesToCopy);
            }
        }

        protected virtual void OnCopyProgressPercentageChanged(Object sender, ProgressPercentageChangedEventArgs args)
        {
            var fileCopier = sender as CustomFileCopier;

            if (fileCopier != null)
            {
                lock (m_arrCopiersProgress)
                {
                    m_arrCopiersProgress[fileCopier.Id] = fileCopier.ProgressPercentage;
                    this.CopyProgression = (int)m_arrCopiersProgress.Average(i => i);
                }
            }
        }

        private string GetDefaultFileName(Uri fileUri)
        {
            string fileName;

            // files on a ISO images have non file scheme.
            if (fileUri.IsAbsoluteUri && fileUri.IsFile)
            {
                fileName = Path.GetFileName(fileUri.LocalPath);
            }
            else
            {
                fileName = fileUri.Segments.LastOrDefault();
            }

            // Decodes percent escapes, so "my%20file.txt" becomes "my file.txt"; a null segment
            // becomes an empty name.
            fileName = Uri.UnescapeDataString(fileName ?? String.Empty);

            // filter out invalid filename chars
            char[] tInvalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in tInvalidChars)
            {
                fileName = fileName.Replace(c, '_');
            }
            // These names pass the character filter but refer to directories, so they become "_"
            // and "__".
            if (fileName == "." || fileName == "..")
            {
                fileName = fileName.Replace('.', '_');
            }
            return fileName;
        }
    }
}
