/*
 * Watches for USB disk drives being attached or removed through a WMI event query, and offers
 * static helpers for looking up local drives. Callers register handler pairs with
 * AddUsbDriveWatcher, which counts registrations and starts a background thread on the first one.
 * That thread builds and starts a ManagementEventWatcher whose EventArrived callback classifies
 * each event and raises the plugged or unplugged event. RemoveUsbDriveWatcher decrements the count
 * and stops and disposes the watcher when it reaches zero, so each Add must be paired with one
 * Remove. The static GetDrives, GetDrive and GetDriveId methods use none of this state and catch
 * all exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace FileExport.Helper
{
	public class DrivesManager
    {
        //#############################################################
        // Members
        #region members

        private int m_nUsbDriveWatchers = 0;
        /// <summary>
        /// This thread only creates and starts the WMI watcher and then exits; events are delivered
        /// by the watcher afterwards.
        /// </summary>
        private Thread m_refUsbWatcherThread = null;
        /// <summary>
        /// Assigned on the setup thread but stopped and disposed by StopUsbDriveWatcherThread on
        /// the caller's thread.
        /// </summary>
        private ManagementEventWatcher m_refUsbWatcher = null;

        #endregion


        //#############################################################
        // Properties
        #region properties

        public static DrivesManager Instance
        {
            get
            {
                // The single instance is created lazily on first access.
                if (_instance == null)
                    _instance = new DrivesManager();
                return _instance;
            }
        }
        static DrivesManager _instance;

        #endregion


        //#############################################################
        // Events
        #region events

        protected event EventHandler UsbDrivePlugged;

        /// <summary>
        /// Handlers receive null instead of EventArgs.Empty, so they must not use the args
        /// parameter.
        /// </summary>
        protected void RaiseUsbDrivePlugged()
        {
            if (this.UsbDrivePlugged != null)
                this.UsbDrivePlugged(this, null);
        }

        protected event EventHandler UsbDriveUnplugged;

        protected void RaiseUsbDriveUnplugged()
        {
            if (this.UsbDriveUnplugged != null)
                this.UsbDriveUnplugged(this, null);
        }

        #endregion


        //#############################################################
        // Methods
        #region methods

        /// <summary>
        /// Adds the specified callback for the <see cref="DrivesManager.UsbDriveUnplugged"/> 
        /// and <see cref="DrivesManager.UsbDrivePlugged"/> events.
        /// </summary>
        /// <param name="refUsbDrivePluggedHandler">The callback to add to the <see cref="DrivesManager.UsbDrivePlugged"/> event.</param>
        /// <param name="refUsbDriveUnpluggedHandler">The callback to add to the <see cref="DrivesManager.UsbDriveUnplugged"/> event.</param>
        public void AddUsbDriveWatcher(EventHandler refUsbDrivePluggedHandler, EventHandler refUsbDriveUnpluggedHandler)
        {
            // The count rises on every call, even when both handlers are null, and each call
            // counts as one watcher.
            m_nUsbDriveWatchers++;
            if (refUsbDrivePluggedHandler != null)
                this.UsbDrivePlugged += refUsbDrivePluggedHandler;
            if (refUsbDriveUnpluggedHandler != null)
                this.UsbDriveUnplugged += refUsbDriveUnpluggedHandler;

            // Only the step from zero to one starts the watcher; later registrations just add
            // their handlers.
            if (m_nUsbDriveWatchers == 1)
                StartUsbDriveWatcherThread();
        }

        /// <summary>
        /// Removes the specified callback for the <see cref="DrivesManager.UsbDriveUnplugged"/> 
        /// and <see cref="DrivesManager.UsbDrivePlugged"/> events.
        /// </summary>
        /// <param name="refUsbDrivePluggedHandler">The callback to remove from the <see cref="DrivesManager.UsbDrivePlugged"/> event.</param>
        /// <param name="refUsbDriveUnpluggedHandler">The callback to remove from the <see cref="DrivesManager.UsbDriveUnplugged"/> event.</param>
        public void RemoveUsbDriveWatcher(EventHandler refUsbDrivePluggedHandler, EventHandler refUsbDriveUnpluggedHandler)
        {
            // The count is not clamped, so a Remove without a matching Add makes it negative and
            // the next Add will not reach one and start watching.
            m_nUsbDriveWatchers--;
            if (refUsbDrivePluggedHandler != null)
                this.UsbDrivePlugged -= refUsbDrivePluggedHandler;
            if (refUsbDriveUnpluggedHandler != null)
                this.UsbDriveUnplugged -= refUsbDriveUnpluggedHandler;

            if (m_nUsbDriveWatchers == 0)
                StopUsbDriveWatcherThread();
        }

        private void StartUsbDriveWatcherThread()
        {
            // Prevents a second setup thread while the previous one is still running.
            if (m_refUsbWatcherThread != null && m_refUsbWatcherThread.IsAlive == true)
                return;

            m_refUsbWatcherThread = new Thread(new ThreadStart(UsbWatcherThreadDelegate));
            m_refUsbWatcherThread.Start();
        }

        private void StopUsbDriveWatcherThread()
        {
            if (m_refUsbWatcherThread != null && m_refUsbWatcherThread.IsAlive == true)
            {
                // Waiting for the setup thread first means m_refUsbWatcher has been assigned, or
                // setup has failed, before it is checked and stopped below.
                m_refUsbWatcherThread.Join();
                m_refUsbWatcherThread = null;
            }
            if (m_refUsbWatcher != null)
            {
                m_refUsbWatcher.Stop();
                m_refUsbWatcher.Dispose();
                m_refUsbWatcher = null;
            }
        }

        private void UsbWatcherThreadDelegate()
        {
            try
            {
                // __InstanceOperationEvent covers creation, deletion and modification events;
                // WITHIN 3 seconds makes WMI poll for disk changes at that interval.
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceOperationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = "TargetInstance ISA 'Win32_DiskDrive'";

                // Any failure here is swallowed, leaving no watcher and no USB events, with no
                // error reported.
                m_refUsbWatcher = new ManagementEventWatcher(query);
                m_refUsbWatcher.EventArrived += new EventArrivedEventHandler(OnUsbWatcherEventArrived);
                m_refUsbWatcher.Start();
            }
            catch (Exception ) { }
        }

        private void OnUsbWatcherEventArrived(object sender, EventArrivedEventArgs args)
        {
            bool bIsUsb = false;
            bool? bIsUsbPlugged = null;
            // Embedded objects such as TargetInstance arrive as ManagementBaseObject property
            // values, and their properties describe the disk drive.
            foreach (PropertyData pData in args.NewEvent.Properties)
            {
                if (pData.Value != null && pData.Value is ManagementBaseObject)
                {
                    ManagementBaseObject managementBaseObject = (ManagementBaseObject)pData.Value;
                    foreach (PropertyData innerPData in managementBaseObject.Properties)
                    {
                        // An InterfaceType of "USB" marks the disk as USB; once set, the flag
                        // stays true for the rest of the event.
                        if (innerPData.Name == "InterfaceType" && innerPData.Value.ToString() == "USB")
                            bIsUsb = true;
                    }
                    if (bIsUsb)
                    {
                        // Modification events match neither class name, so bIsUsbPlugged stays
                        // null and nothing is raised for them.
                        if (args.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                            bIsUsbPlugged = true;
                        else if (args.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                            bIsUsbPlugged = false;
                    }
                }
            }

            // Null here means the disk was not USB or the event was neither a creation nor a
            // deletion.
            if (bIsUsbPlugged != null)
            {
                if (bIsUsbPlugged == true)
                    RaiseUsbDrivePlugged();
                else
                    RaiseUsbDriveUnplugged();
            }
        }

        /// <summary>
        /// Get drives
        /// </summary>
        /// <param name="driveType">drive type</param>
        /// <returns>list of DriveInfo objects</returns>
        public static List<DriveInfo> GetDrives(DriveType driveType)
        {
            try
            {
                // Drives that are not ready are excluded; any exception gives null, not an empty
                // list.
                return DriveInfo.GetDrives().
                    Where(drive => drive.DriveType == driveType && drive.IsReady == true).
                    ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get drive by root directory
        /// </summary>
        /// <param name="rootDirectory">drive root directory path</param>
        /// <returns>DriveInfo object</returns>
        /// <remarks>
        /// e.g. rootDirectory: C:\
        /// </remarks>
        public static DriveInfo GetDrive(string rootDirectory)
        {
            try
            {
                // The match is an exact, case-sensitive string comparison, so "C:\" matches drive
                // C while "C:" or "c:\" does not; CustomFileCopier passes Path.GetPathRoot of the
                // destination here.
                return DriveInfo.GetDrives().
                    FirstOrDefault(info => info.RootDirectory.FullName == rootDirectory);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get drive id
        /// </summary>
        /// <param name="info">DriveInfo object</param>
        /// <returns>drive id string</returns>
        /// <remarks>
        /// e.g. returns: VolumeLabel_TotalFreeSpace_TotalSize
        /// </remarks>
        public static string GetDriveId(DriveInfo info)
        {
            // A drive that is not ready yields an empty string.
            string strId = string.Empty;
            if (info.IsReady)
            {
                try
                {
                    // For label DATA, 1000 bytes free and 4000 total, the id is "DATA_1000_4000";
                    // because free space is part of it, the id changes whenever files are written
                    // to the drive, and an exception partway returns only the parts built so far.
                    strId += info.VolumeLabel + "_";
                    strId += info.TotalFreeSpace + "_";
                    strId += info.TotalSize;
                }
                catch (Exception) { }
            }
            return strId;
        }

        #endregion
    }
}
