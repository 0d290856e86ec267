/*
 * Holds the exporter's bindable settings and the events it raises. Every setting follows one
 * pattern: the setter asks a virtual Validate…Change method (by default true only when the value
 * differs), stores the value, calls a virtual Handle…Changed hook and then raises PropertyChanged.
 * Errors go through RaiseExportFailed. It always raises ExportFailed, then routes the message to a
 * narrower event by error type and marks the export as failed.
 */
using System;
using System.ComponentModel;
using FileExport.Helper;

namespace FileExport
{
    partial class FileExport : INotifyPropertyChanged
    {
        #region Properties & validators

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks for subscribers before invoking; with none, the notification is dropped.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        protected string m_refFolder;
        /// <summary>
        /// Destination path; CheckFolder validates it, and creates it if allowed, when an export or
        /// clean starts.
        /// </summary>
        public string Folder
        {
            get { return m_refFolder; }
            set
            {
                string tOldValue = m_refFolder;
                if (ValidateFolderChange(tOldValue, value))
                {
                    m_refFolder = value;
                    HandleFolderChanged(tOldValue, m_refFolder);
                    NotifyPropertyChanged("Folder");
                }
            }
        }
        protected virtual Boolean ValidateFolderChange(string refOldValue, string refRequestedValue)
        {
            return refOldValue != refRequestedValue;
        }
        protected virtual void HandleFolderChanged(string refOldValue, string refNewValue)
        {
        }

        /// <summary>
        /// Defaults to true, so a missing destination folder is created rather than reported as an
        /// error.
        /// </summary>
        protected bool m_refCreateDestinationFolder = true;
        public bool CreateDestinationFolder
        {
            get { return m_refCreateDestinationFolder; }
            set
            {
                bool tOldValue = m_refCreateDestinationFolder;
                if (ValidateCreateDestinationFolderChange(tOldValue, value))
                {
                    m_refCreateDestinationFolder = value;
                    HandleCreateDestinationFolderChanged(tOldValue, m_refCreateDestinationFolder);
                    NotifyPropertyChanged("CreateDestinationFolder");
                }
            }
        }
        protected virtual Boolean ValidateCreateDestinationFolderChange(bool refOldValue, bool refRequestedValue)
        {
            return (refOldValue != refRequestedValue);
        }
        protected virtual void HandleCreateDestinationFolderChanged(bool refOldValue, bool refNewValue)
        {
        }

        #region CopyProgression

        /// <summary>
        /// Raised with EventArgs.Empty after PropertyChanged, so listeners read CopyProgression
        /// itself for the new value.
        /// </summary>
        public event EventHandler CopyProgressionChanged;

        protected int m_refCopyProgression;
        /// <summary>
        /// Holds the integer average of the per-file percentages, set from the copier progress and
        /// completion handlers.
        /// </summary>
        public int CopyProgression
        {
            get { return m_refCopyProgression; }
            set
            {
                int tOldValue = m_refCopyProgression;
                if (ValidateCopyProgressionChange(tOldValue, value))
                {
                    m_refCopyProgression = value;
                    HandleCopyProgressionChanged(tOldValue, m_refCopyProgression);
                    NotifyPropertyChanged("CopyProgression");
                    RaiseCopyProgressionChanged(tOldValue, m_refCopyProgression);
                }
            }
        }
        protected void RaiseCopyProgressionChanged(int refOldValue, int refNewValue)
        {
            if (CopyProgressionChanged != null)
            {
                CopyProgressionChanged(this, EventArgs.Empty);
            }
        }
        protected virtual Boolean ValidateCopyProgressionChange(int refOldValue, int refRequestedValue)
        {
            return (refOldValue != refRequestedValue);
        }
        protected virtual void HandleCopyProgressionChanged(int refOldValue, int refNewValue)
        {
        }

        #endregion

        /// <summary>
        /// Passed to each file copier that Export creates.
        /// </summary>
        protected Boolean m_refCanOverwriteExistingFiles;
        public Boolean CanOverwriteExistingFiles
        {
            get { return m_refCanOverwriteExistingFiles; }
            set
            {
                Boolean tOldValue = m_refCanOverwriteExistingFiles;
                if (ValidateCanOverwriteExistingFilesChange(tOldValue, value))
                {
                    m_refCanOverwriteExistingFiles = value;
                    HandleCanOverwriteExistingFilesChanged(tOldValue, m_refCanOverwriteExistingFiles);
                    NotifyPropertyChanged("CanOverwriteExistingFiles");
                }
            }
        }
        protected virtual Boolean ValidateCanOverwriteExistingFilesChange(Boolean refOldValue, Boolean refRequestedValue)
        {
            return (refOldValue != refRequestedValue);
        }
        protected virtual void HandleCanOverwriteExistingFilesChanged(Boolean refOldValue, Boolean refNewValue)
        {
        }

        /// <summary>
        /// Nested in the class, so other types refer to it as FileExport.StorageUnit, as
        /// DriveInformation does.
        /// </summary>
        public enum StorageUnit
        {
            bytes,
            kilobytes,
            megabytes,
            gigabytes
        }

        protected StorageUnit m_refStorageUnit = StorageUnit.megabytes;

        public StorageUnit UsedStorageUnit
        {
            get { return m_refStorageUnit; }
            set
            {
                StorageUnit tOldValue = m_refStorageUnit;
                if (ValidateStorageUnitChange(tOldValue, value))
                {
                    m_refStorageUnit = value;
                    HandleStorageUnitChanged(tOldValue, m_refStorageUnit);
                    NotifyPropertyChanged("UsedStorageUnit");
                }
            }
        }
        protected virtual Boolean ValidateStorageUnitChange(StorageUnit refOldValue, StorageUnit refRequestedValue)
        {
            return (refOldValue != refRequestedValue);
        }
        protected virtual void HandleStorageUnitChanged(StorageUnit refOldValue, StorageUnit refNewValue)
        {
        }

        #endregion

        #region Events

        public event EventHandler ExportCompleted;
        protected void RaiseExportCompleted()
        {
            if (ExportCompleted != null)
            {
                // Handlers receive null event arguments rather than EventArgs.Empty.
                ExportCompleted(this, null);
            }
        }

        public event EventHandler ExportCancelled;
        protected void RaiseExportCancelled()
        {
            if (ExportCancelled != null)
            {
                ExportCancelled(this, null);
            }
        }

        public event ExportFailedEventHandler ExportFailed;

        /// <summary>
        /// Callers include Export, CheckFolder, CleanFolder and the copier failure handler.
        /// </summary>
        protected void RaiseExportFailed(ErrorType error, Exception ex)
        {
            // The message is looked up without arguments; a code missing from the message table
            // yields its enum name.
            string tMessage = GetErrorMessage(error, null, ex);
            if (ExportFailed != null)
            {
                ExportFailed(this, new ExportFailedEventArgs() { Message = tMessage });
            }
            RaiseErrorTrigger(error, tMessage);
            // Error_001 means a second Export was rejected while one is running. Setting the flag
            // would make the running export's wait loop cancel all its copiers, so only other
            // codes set it.
            if (error != ErrorType.Error_001)
            {
                m_bErrorOccurred = true;
            }
        }
        /// <summary>
        /// Maps an error code to a narrower event. Error_001 goes to CopyInProgressError, and
        /// destination folder and drive problems go to DestinationFolderError. The remaining codes,
        /// and any code not listed, raise nothing beyond ExportFailed.
        /// </summary>
        protected virtual void RaiseErrorTrigger(ErrorType error, string message)
        {
            switch (error)
            {
                case ErrorType.Error_000:
                case ErrorType.Error_005:
                case ErrorType.Error_007:
                case ErrorType.Error_008:
                case ErrorType.Error_009:
                case ErrorType.Error_010:
                    // do nothing
                    break;
                case ErrorType.Error_001:
                    RaiseCopyInProgressError(message);
                    break;
                case ErrorType.Error_002:
                case ErrorType.Error_003:
                case ErrorType.Error_004:
                case ErrorType.Error_006:
                case ErrorType.Error_011:
                case ErrorType.Error_012:
                case ErrorType.Error_013:
                    RaiseDestinationFolderError(message);
                    break;
            }
        }

        /// <summary>
        /// Raised only for Error_001, after ExportFailed has already carried the same message.
        /// </summary>
        public event ExportFailedEventHandler CopyInProgressError;
        protected void RaiseCopyInProgressError(String message)
        {
            if (CopyInProgressError != null)
            {
                CopyInProgressError(this, new ExportFailedEventArgs() {Message = message });
            }
        }

        /// <summary>
        /// Raised after ExportFailed for errors about the destination folder or drive.
        /// </summary>
        public event ExportFailedEventHandler DestinationFolderError;
        protected void RaiseDestinationFolderError(String message)
        {
            if (DestinationFolderError != null)
            {
                DestinationFolderError(this, new ExportFailedEventArgs() { Message = message });
            }
        }

        #endregion
    }
}
