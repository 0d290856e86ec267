using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using FileExport.Helper;

namespace FileExport
{
    /// <summary>
    /// Export job representing an USB drive target.
    /// </summary>
    /// <seealso cref="FileExport.FileExport"/>
    public class USBDriveExport : FileExport, IDisposable
    {
        #region Properties

        /// <summary>
        /// Backend variable for USBDrives property.
        /// </summary>
        /// <seealso cref="USBDrives"/>
        protected ObservableCollection<DriveInformation> m_refUSBDrives;
        /// <summary>
        /// Backend variable for SelectedDrive property.
        /// </summary>
        /// <seealso cref="SelectedDrive"/>
        protected DriveInformation m_refSelectedDrive;

        /// <summary>
        /// List of available USB drives.
        /// </summary>
        public ObservableCollection<DriveInformation> USBDrives
        {
            get
            {
                return m_refUSBDrives;
            }

            set
            {
                // Captured before assignment so the validation and change hooks still receive the
                // previous collection.
                ObservableCollection<DriveInformation> refOldUSBDrives = m_refUSBDrives;

                if (ValidateUSBDrivesChange(refOldUSBDrives, value))
                {
                    m_refUSBDrives = value;

                    HandleUSBDrivesChanged(refOldUSBDrives, m_refUSBDrives);

                    NotifyPropertyChanged("USBDrives");
                }
            }
        }

        /// <summary>
        /// Validation of new value for USBDrives property.
        /// </summary>
        /// <param name="refOldValue">Old value for USBDrives property.</param>
        /// <param name="refRequestedValue">Requested new value for USBDrives property.</param>
        /// <returns>True if it is allowed to set the new value. False otherwise.</returns>
        /// <seealso cref="USBDrives"/>
        protected virtual bool ValidateUSBDrivesChange(ObservableCollection<DriveInformation> refOldValue, ObservableCollection<DriveInformation> refRequestedValue)
        {
            // Only reference identity counts: assigning the same instance is a no-op with no
            // notification, while a different collection with identical contents is still accepted
            // and notified.
            return !ReferenceEquals(refOldValue, refRequestedValue);
        }

        /// <summary>
        /// Management code for setting the new value for USBDrives property.
        /// </summary>
        /// <param name="refOldValue">Old value for USBDrives property.</param>
        /// <param name="refNewValue">New value for USBDrives property.</param>
        /// <seealso cref="USBDrives"/>
        protected virtual void HandleUSBDrivesChanged(ObservableCollection<DriveInformation> refOldValue, ObservableCollection<DriveInformation> refNewValue)
        {
            // Nothing to do with old value

            // Nothing to do with new value
        }

        /// <summary>
        /// Selected drive to export to.
        /// </summary>
        public DriveInformation SelectedDrive
        {
            get
            {
                return m_refSelectedDrive;
            }

            set
            {
                DriveInformation refOldSelectedDrive = m_refSelectedDrive;

                if (ValidateSelectedDriveChange(refOldSelectedDrive, value))
                {
                    m_refSelectedDrive = value;

                    HandleSelectedDriveChanged(refOldSelectedDrive, m_refSelectedDrive);

                    NotifyPropertyChanged("SelectedDrive");
                }
            }
        }

        /// <summary>
        /// Validation of new value for SelectedDrive property.
        /// </summary>
        /// <param name="refOldValue">Old value for SelectedDrive property.</param>
        /// <param name="refRequestedValue">Requested new value for SelectedDrive property.</param>
        /// <returns>True if it is allowed to set the new value. False otherwise.</returns>
        /// <seealso cref="SelectedDrive"/>
        protected virtual bool ValidateSelectedDriveChange(DriveInformation refOldValue, DriveInformation refRequestedValue)
        {
            // We do not change the export target when an export job is running.
            if (Interlocked.Read(ref m_nTotalFilesToCopy) > 0)
            {
                // A non-zero count of files to copy marks a running job, and the change is then
                // silently refused. This also blocks the automatic reselection in the plug and
                // unplug handlers, so the selection can stay on a drive that is no longer in the
                // list. Interlocked.Read gives an atomic 64-bit read of a counter that other
                // threads update.
                return false;
            }

            // Reselecting the current drive is a no-op, so no disk usage refresh or notification
            // follows.
            return !ReferenceEquals(refOldValue, refRequestedValue);
        }

        /// <summary>
        /// Management code for setting the new value for SelectedDrive property.
        /// </summary>
        /// <param name="refOldValue">Old value for SelectedDrive property.</param>
        /// <param name="refNewValue">New value for SelectedDrive property.</param>
        /// <seealso cref="SelectedDrive"/>
        protected virtual void HandleSelectedDriveChanged(DriveInformation refOldValue, DriveInformation refNewValue)
        {
            // Nothing to with old value
            // Update disk usage
            if (refNewValue != null)
            {
                // A null selection is accepted here and leaves nothing to refresh, which is how
                // the job ends up with no target when no drive is left.
                refNewValue.UpdateDiskUsage();
            }
        }
        #endregion

        #region Events and triggers

        /// <summary>
        /// Informs about a new USB drive has been plugged.
        /// </summary>
        /// <seealso cref="USBDriveEventHandler"/>
        public event USBDriveEventHandler USBDrivePlugged;
        /// <summary>
        /// Raiser of USB drive plugged event.
        /// </summary>
        /// <param name="pluggedDrive">Drive that has been plugged.</param>
        /// <seealso cref="USBDrivePlugged"/>
        protected void RaiseUSBDrivePlugged(DriveInformation pluggedDrive)
        {
            if (USBDrivePlugged != null)
            {
                USBDrivePlugged(this, new USBDriveEventArgs(pluggedDrive));
            }
        }

        /// <summary>
        /// Informs about a USB drive has been unplugged.
        /// </summary>
        /// <seealso cref="USBDriveEventHandler"/>
        public event USBDriveEventHandler USBDriveUnplugged;
        /// <summary>
        /// Raiser for USB drive unplugged event.
        /// </summary>
        /// <param name="removedDrive">Drive that has been unplugged.</param>
        /// <seealso cref="USBDriveUnplugged"/>
        protected void RaiseUSBDriveUnplugged(DriveInformation removedDrive)
        {
            if (USBDriveUnplugged != null)
            {
                USBDriveUnplugged(this, new USBDriveEventArgs(removedDrive));
            }
        }

        /// <summary>
        /// Informs about there is no USB drive available.
        /// </summary>
        public event EventHandler NoUSBDriveDetected;
        /// <summary>
        /// Raiser for no USB drive detected event.
        /// </summary>
        protected void RaiseNoUSBDriveDetected()
        {
            if (NoUSBDriveDetected != null)
            {
                // Subscribers receive null arguments, not EventArgs.Empty, so they must not
                // dereference them.
                NoUSBDriveDetected(this, null);
            }
        }

        /// <summary>
        /// Informs about a USB drive that has been removed while it is the active target of an export job.
        /// This will fail the job.
        /// </summary>
        public event ExportFailedEventHandler USBDriveRemovedError;
        /// <summary>
        /// Raiser for USB drive removed error.
        /// </summary>
        protected void RaiseUSBDriveRemovedError(string message)
        {
            if (USBDriveRemovedError != null)
            {
                USBDriveRemovedError(this, new ExportFailedEventArgs{ Message = message });
            }
        }

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public USBDriveExport()
        {
            // Goes through the property setter, so this assignment passes validation against the
            // initial null and raises a property change notification.
            USBDrives = new ObservableCollection<DriveInformation>();

            // Get the list of Removable Drives (may be empty)
            var drives = DrivesManager.GetDrives(DriveType.Removable);
            // The collection is filled through Add on the already assigned instance, so collection
            // observers see each drive.
            foreach (var drive in drives)
            {
                USBDrives.Add(new DriveInformation(drive));
            }
            // Select default drive
            SelectedDrive = USBDrives.LastOrDefault();

            // Initialize drives watcher
            DrivesManager.Instance.AddUsbDriveWatcher(OnUSBDrivePluggedHandler, OnUSBDriveUnpluggedHandler);
        }

        /// <summary>
        /// Default destructor
        /// </summary>
        ~USBDriveExport()
        {
            // Stop watching changing on removable drives
            DrivesManager.Instance.RemoveUsbDriveWatcher(OnUSBDrivePluggedHandler, OnUSBDriveUnpluggedHandler);

            // Release already discovered removable drives
            USBDrives.Clear();
            USBDrives = null;
        }

        /// <summary>
        /// Stops watching changes on removable drives, which keeps this instance alive until then.
        /// </summary>
        public void Dispose()
        {
            // The watcher holds delegates bound to this instance. Removing them here lets it be
            // collected, and suppressing finalization stops the finalizer from removing them again
            // and clearing the list.
            DrivesManager.Instance.RemoveUsbDriveWatcher(OnUSBDrivePluggedHandler, OnUSBDriveUnpluggedHandler);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Redefinition of error raiser for export job.
        /// </summary>
        /// <param name="error">Error code.</param>
        /// <param name="message">Optional message for the error.</param>
        protected override void RaiseErrorTrigger(ErrorType error, string message)
        {
            // The USB-specific event is raised before the common failure event, so its subscribers
            // run first.
            if (error == ErrorType.Error_005)
            {   // USB Drive removed - Raise the more specific event first
                RaiseUSBDriveRemovedError(message);
            }
            // Raise the common failure event, whatever the error
            base.RaiseErrorTrigger(error, message);
        }

        /// <summary>
        /// Management code for setting the new value for UsedStorageUnit property.
        /// </summary>
        /// <param name="refOldValue">Old value for UsedStorageUnit property.</param>
        /// <param name="refNewValue">New value for UsedStorageUnit property.</param>
        /// <seealso cref="FileExport.UsedStorageUnit"/>
        protected override void HandleStorageUnitChanged(StorageUnit refOldValue, StorageUnit refNewValue)
        {
            // USBDrives is null before the constructor assigns it and after finalization, so the
            // storage unit is only pushed to drives already known at the time of the change.
            if (USBDrives != null)
            {
                foreach (DriveInformation aDrive in USBDrives)
                {
                    aDrive.UsedStorageUnit = refNewValue;
                }
            }
        }
        /// <summary>
        /// Change USB drive by its name (ID)
        /// </summary>
        /// <param name="name">Name (ID) of the drive to export to.</param>
        public void ChangeSelectedDrive(string name)
        {
            // Matches the first drive with that exact name. An unknown name, or a refusal while a
            // job runs, leaves the selection unchanged without any error.
            DriveInformation drive = USBDrives.FirstOrDefault(information => information.Name == name);
            if (drive != null)
            {
                SelectedDrive = drive;
            }
        }

        /// <summary>
        /// Folder management for USB export.
        /// </summary>
        /// <returns>Directory info for the export target.</returns>
        protected override DirectoryInfo CheckFolder()
        {
            if (SelectedDrive == null)
            {   // Check whether there is a drive selected
                RaiseExportFailed(ErrorType.Error_011, null);
                // A null return tells the caller the failure has already been raised and the job
                // must not go on.
                return null;
            }

            // Check whether this drive is ready
            if (!SelectedDrive.IsReady)
            {
                RaiseExportFailed(ErrorType.Error_012, null);
                return null;
            }

            // Get root directory
            DirectoryInfo root = SelectedDrive.RootDirectory;
            // A blank Folder setting is treated like a missing root, since there is no sub-folder
            // to export into.
            if ((root == null) || string.IsNullOrWhiteSpace(Folder))
            {   // Export job cannot start (wrong parameters)
                RaiseExportFailed(ErrorType.Error_002, null);
                return null;
            }
            
            // Check destination folder
            string destination = Path.Combine(root.FullName, Folder);
            DirectoryInfo created = null;
            // Path.Combine returns Folder unchanged when it is rooted, so a full path overrides
            // the drive root.
            if (!Directory.Exists(destination))
            {   // Create folder
                if (CreateDestinationFolder)
                {
                    try
                    {   // Create export folder (takes into account the case where the destination would be a full path, not only a name)
                        created = Directory.CreateDirectory(destination);
                    }
                    catch (Exception e)
                    {   // Folder cannot be created but it is required by the export job
                        // Created stays null, so the method still returns null after raising
                        // Error_003.
                        RaiseExportFailed(ErrorType.Error_003, e);
                    }
                }
                else
                {   // Folder does not exist but it is not expected to be created
                    // Falls through to return null, as in the creation failure case.
                    RaiseExportFailed(ErrorType.Error_004, null);
                }
            }
            else
            {
                created = new DirectoryInfo(destination);
            }
            
            return created;
        }

        /// <summary>
        /// Handler for copy progression.
        /// </summary>
        /// <param name="refOldValue">Old value for CopyProgression property.</param>
        /// <param name="refNewValue">New value for CopyProgression property.</param>
        /// <seealso cref="FileExport.FileExport.CopyProgression"/>
        protected override void HandleCopyProgressionChanged(int refOldValue, int refNewValue)
        {
            // Normal handling of copy progression
            base.HandleCopyProgressionChanged(refOldValue, refNewValue);
            // Specific update
            if (SelectedDrive != null)
            {   // Retrieve drive usage
                // The base handling runs first, then free space is re-read on every progress
                // change, so drive usage follows the copy as it goes.
                SelectedDrive.UpdateDiskUsage();
            }
        }

        /// <summary>
        /// Handler for unplugging USB drives.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="eventArgs">Event args.</param>
        private void OnUSBDriveUnpluggedHandler(object sender, EventArgs eventArgs)
        {
            // Look for any USB drive removed
            var list = DrivesManager.GetDrives(DriveType.Removable);
            // This only raises the event. Processing continues, and with an empty list every known
            // drive counts as unplugged.
            if ((list == null) || (list.Count == 0))
            {   // No drive available - Raise an appropriate event, which is not linked to a specific drive
                RaiseNoUSBDriveDetected();
            }
            DriveInformation unplugged = null;
            // Only the first known drive whose id is no longer reported is removed per
            // notification. Drives are matched by id, not by name or reference.
            foreach (DriveInformation information in USBDrives)
            {
                bool found4Real = false;
                foreach (var drive in list)
                {
                    string id = DrivesManager.GetDriveId(drive);
                    if (id == information.GetId())
                    {
                        found4Real = true;
                        break;
                    }
                }
                if (!found4Real)
                {
                    unplugged = information;
                    break;
                }
            }

            if (unplugged != null)
            {   // Remove drive from list
                // The drive is removed before the event is raised, so handlers already see the
                // updated list.
                USBDrives.Remove(unplugged);
                RaiseUSBDriveUnplugged(unplugged);

                // The last remaining drive is chosen, or null if none is left. The change is
                // refused while a job is running.
                if (ReferenceEquals(SelectedDrive, unplugged))
                {   // Ensure not to be "stuck" with a removed drive - Select another, if any
                    SelectedDrive = USBDrives.LastOrDefault();
                }
            }
        }

        /// <summary>
        /// Handler for plugging USB drives.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="eventArgs">Event args.</param>
        private void OnUSBDrivePluggedHandler(object sender, EventArgs eventArgs)
        {
            // Refresh list of available USB drives
            var list = DrivesManager.GetDrives(DriveType.Removable);
            DriveInformation plugged = null;
            // Only the first reported drive with an unknown id is added per notification. A second
            // drive plugged before the handler runs waits for the next notification.
            foreach (var drive in list)
            {
                string id = DrivesManager.GetDriveId(drive);
                bool found = false;
                foreach (DriveInformation information in USBDrives)
                {
                    if (id == information.GetId())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    plugged = new DriveInformation(drive);
                    break;
                }
            }

            if (plugged != null)
            {   // Add the new one to the list
                // Events and selection happen only after the drive is in the list, so handlers and
                // ChangeSelectedDrive can find it.
                USBDrives.Add(plugged);

                RaiseUSBDrivePlugged(plugged);

                // Select new drive
                SelectedDrive = plugged;
            }
        }
    }

    /// <summary>
    /// Event handler for events triggered by export job failures.
    /// </summary>
    /// <param name="sender">Sender, should be an export job instance.</param>
    /// <param name="args">Event arguments, containing failure message.</param>
    public delegate void ExportFailedEventHandler(object sender, ExportFailedEventArgs args);

    /// <summary>
    /// Event handler for event triggered by USB drives class.
    /// </summary>
    /// <param name="sender">Sender, should be an USBDriveExport instance.</param>
    /// <param name="args">Event arguments, containing various USB drive related data.</param>
    /// <seealso cref="USBDriveExport"/>
    public delegate void USBDriveEventHandler(object sender, USBDriveEventArgs args);
    /// <summary>
    /// Event args for USB drive event handler.
    /// </summary>
    /// <seealso cref="USBDriveEventHandler"/>
    public class USBDriveEventArgs : EventArgs
    {
        #region Members
        /// <summary>
        /// The USB drive.
        /// </summary>
        private readonly DriveInformation _drive;
        #endregion

        /// <summary>
        /// Name of USB drive.
        /// </summary>
        public string USBDriveName
        {
            get
            {
                // A null drive yields null here and 0 for the numeric properties, so subscribers
                // cannot tell "no drive" from an empty or zero-size drive.
                return _drive != null ? _drive.Name : null;
            }
        }

        /// <summary>
        /// Disk total size in bytes.
        /// </summary>
        public long USBDriveCapacity
        {
            get
            {
                return _drive != null ? _drive.Capacity : 0;
            }
        }

        /// <summary>
        /// Free space on disk in bytes.
        /// </summary>
        public long USBDriveFreeSpace
        {
            get
            {
                return _drive != null ? _drive.FreeSpace : 0;
            }
        }

        /// <summary>
        /// Rounded representation of the percentage of used space on disk with respect to the disk capacity.
        /// </summary>
        public int USBDriveDiskUsage
        {
            get
            {
                return _drive != null ? _drive.DiskUsage : 0;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="drive">USB drive concerned.</param>
        public USBDriveEventArgs(DriveInformation drive)
        {
            _drive = drive;
        }
    }
}
