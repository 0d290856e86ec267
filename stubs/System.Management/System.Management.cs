// Stand-in for System.Management, Windows' WMI event service, on machines that lack it.
// It holds only the members that FileExport's DrivesManager uses. A ManagementEventWatcher
// notes the removable drives when started (DriveInfo, DriveType.Removable), then every
// WithinInterval of its query raises EventArrived for each removable drive that appeared
// (__InstanceCreationEvent) or went away (__InstanceDeletionEvent) since its last look,
// with a TargetInstance property holding a Win32_DiskDrive whose InterfaceType is "USB",
// until it is stopped or disposed.
// On Windows the real System.Management package is used instead.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Event query: the watcher looks at the drives every <see cref="WithinInterval"/>.
    /// </summary>
    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    /// <summary>
    /// Handler of <see cref="ManagementEventWatcher.EventArrived"/>.
    /// </summary>
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Data of <see cref="ManagementEventWatcher.EventArrived"/>.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Path of a management object; only its class name.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    /// <summary>
    /// A named property of a management object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// A management object: an event or an instance, with its class and properties.
    /// </summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className, params PropertyData[] properties)
        {
            ClassPath = new ManagementPath(className);
            Properties = properties.ToList();
        }

        public ManagementPath ClassPath { get; private set; }
        public List<PropertyData> Properties { get; private set; }
    }

    /// <summary>
    /// Raises an event for each removable drive plugged or unplugged, looking every WithinInterval.
    /// </summary>
    public class ManagementEventWatcher
    {
        #region Members

        private readonly WqlEventQuery m_refQuery;
        private List<string> m_lstDrives;
        private readonly ManualResetEventSlim m_refStopped = new ManualResetEventSlim();

        #endregion

        public ManagementEventWatcher(WqlEventQuery query)
        {
            m_refQuery = query;
        }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Notes the removable drives and starts watching them.
        /// </summary>
        public void Start()
        {
            m_lstDrives = GetRemovableDrives();
            new Thread(Watch) { IsBackground = true, Name = "WMI stand-in watcher" }.Start();
        }

        private static List<string> GetRemovableDrives()
        {
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable).Select(drive => drive.Name).ToList();
        }

        private void Watch()
        {
            // Only WithinInterval is read from the query. EventClassName and Condition are ignored
            // here, unlike WMI, which filters by them, and removable volumes are compared rather
            // than disk drives.
            while (!m_refStopped.Wait(m_refQuery.WithinInterval))
            {
                List<string> lstDrives = GetRemovableDrives();
                foreach (string refDrive in lstDrives.Except(m_lstDrives))
                {
                    Raise("__InstanceCreationEvent");
                }
                foreach (string refDrive in m_lstDrives.Except(lstDrives))
                {
                    Raise("__InstanceDeletionEvent");
                }
                m_lstDrives = lstDrives;
            }
        }

        /// <summary>
        /// Stops watching the drives.
        /// </summary>
        public void Stop()
        {
            m_refStopped.Set();
        }

        /// <summary>
        /// Releases the watcher: it stops watching the drives.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private void Raise(string eventClassName)
        {
            // InterfaceType is always "USB" here, whereas WMI reports each disk's own interface.
            ManagementBaseObject refDiskDrive = new ManagementBaseObject("Win32_DiskDrive", new PropertyData("InterfaceType", "USB"));
            if (EventArrived != null)
            {
                EventArrived(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClassName, new PropertyData("TargetInstance", refDiskDrive))));
            }
        }
    }
}
