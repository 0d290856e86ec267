/*
 * Wraps a System.IO.DriveInfo for data binding and exposes its label, size, free space and usage
 * percentage with change notifications. Name and Capacity are read lazily and kept once they are
 * obtained. FreeSpace is queried again on every read of a ready drive. All three swallow
 * exceptions and fall back to the last cached value. The constructor reads every value once to
 * fill the caches and log them, and UpdateDiskUsage makes bound views read the changing values
 * again.
 */
using System;
using System.ComponentModel;
using System.IO;
using FileExport.Helper;

namespace FileExport
{
    public class DriveInformation : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stays null or blank until a ready drive yields a name; the getter tries again on each
        /// read until then.
        /// </summary>
        protected string m_refName;
        private DriveInfo _systemDriveInfo;

        public String Name
        {
            get 
            {
                if (String.IsNullOrWhiteSpace(m_refName) && _systemDriveInfo != null &&_systemDriveInfo.IsReady)
                {
                    // Retry get name
                    try
                    {
                        m_refName = _systemDriveInfo.VolumeLabel;
                        if (String.IsNullOrWhiteSpace(m_refName))
                        {
                            // A drive with a blank volume label is named by DriveInfo.Name
                            // instead.
                            m_refName = _systemDriveInfo.Name;
                        }
                    }
                    catch
                    {
                    }
                }
                return m_refName; 
            }
        }

        /// <summary>
        /// -1 means not read yet; once TotalSize succeeds the value is kept and never queried
        /// again.
        /// </summary>
        protected long m_refCapacity = -1;

        public long Capacity
        {
            get 
            {
                if (m_refCapacity == -1 && _systemDriveInfo != null && _systemDriveInfo.IsReady)
                {
                    // Retry get capacity
                    try
                    { 
                        m_refCapacity = _systemDriveInfo.TotalSize;
                    }
                    catch
                    {
                    }
                }
                return m_refCapacity; 
            }
        }

        /// <summary>
        /// Unlike capacity, this is refreshed on every FreeSpace read while the drive is ready;
        /// otherwise the last value, initially -1, is returned.
        /// </summary>
        protected long m_refFreeSpace = -1;

        public long FreeSpace
        {
            get 
            {
                if (_systemDriveInfo != null && _systemDriveInfo.IsReady)
                {
                    // Retry get free space
                    try
                    { 
                        m_refFreeSpace = _systemDriveInfo.AvailableFreeSpace;
                    }
                    catch
                    {
                    }
                }
                return m_refFreeSpace;
            }
        }

        public int DiskUsage
        {
            // Expressed as a percentage from 0 to 100
            get
            {
                // Example: Capacity 200 and FreeSpace 50 give (200-50)*100/200 = 75. When neither
                // value could be read both are -1, so the numerator is 0 and the result is 0.
                double result = (this.Capacity - this.FreeSpace) * 100d / Capacity;

                return (int)result;
            }
        }

        public Boolean IsReady
        {
            get
            {
                return (_systemDriveInfo !=null) && _systemDriveInfo.IsReady;
            }
        }

        public DirectoryInfo RootDirectory
        {
            get
            {
                return _systemDriveInfo != null ? _systemDriveInfo.RootDirectory : null;
            }
        }

        protected FileExport.StorageUnit m_refStorageUnit = FileExport.StorageUnit.megabytes;

        public FileExport.StorageUnit UsedStorageUnit
        {
            get { return m_refStorageUnit; }
            set
            {
                FileExport.StorageUnit tOldValue = m_refStorageUnit;
                // The setter runs the virtual validator (by default it passes only when the unit
                // actually changes), then the change hook, then notifications. The notifications
                // include the two converted sizes because they depend on the unit.
                if (ValidateStorageUnitChange(tOldValue, value))
                {
                    m_refStorageUnit = value;
                    HandleStorageUnitChanged(tOldValue, m_refStorageUnit);
                    NotifyPropertyChanged("UsedStorageUnit");
                    NotifyPropertyChanged("FreeSpaceInStorageUnit");
                    NotifyPropertyChanged("CapacityInStorageUnit");
                }
            }
        }
        protected virtual Boolean ValidateStorageUnitChange(FileExport.StorageUnit refOldValue, FileExport.StorageUnit refRequestedValue)
        {
            return (refOldValue != refRequestedValue);
        }
        protected virtual void HandleStorageUnitChanged(FileExport.StorageUnit refOldValue, FileExport.StorageUnit refNewValue)
        {
        }

        public double CapacityInStorageUnit
        {
            get
            {
                return this.ConvertSizeToStorageUnit(this.Capacity);
            }
        }

        public double FreeSpaceInStorageUnit
        {
            get
            {
                return this.ConvertSizeToStorageUnit(this.FreeSpace);
            }
        }

        public DriveInformation(DriveInfo info)
        {
            // Must be set before the reads below, which fill the name and capacity caches and log
            // the values.
            _systemDriveInfo = info;

            string tName = this.Name;
            long tCapacity = this.Capacity;
            long tFreeSpace = this.FreeSpace;
            int tDiskUsage = this.DiskUsage;

            Console.WriteLine("Drive information : Name='{0}', Capacity='{1}', Free space='{2}', Disk usage='{3}%'", tName, tCapacity, tFreeSpace, tDiskUsage);
        }

        /// <summary>
        /// Raises notifications only; bound views then read FreeSpace, whose getter queries the
        /// drive again.
        /// </summary>
        public void UpdateDiskUsage()
        {
            NotifyPropertyChanged("FreeSpace");
            NotifyPropertyChanged("DiskUsage");
            NotifyPropertyChanged("FreeSpaceInStorageUnit");
            NotifyPropertyChanged("CapacityInStorageUnit");
        }

        public String GetId()
        {
            // With no drive information there is no id; otherwise the id is whatever
            // DrivesManager.GetDriveId returns.
            return _systemDriveInfo == null ? null : DrivesManager.GetDriveId(_systemDriveInfo);
        }

        private double ConvertSizeToStorageUnit(long bytes)
        {
            // Multiplying by 100 before the integer division and dividing by 100d afterwards
            // truncates to two decimals. For example, 1,610,612,736 bytes in gigabytes gives
            // 161,061,273,600 / 1,073,741,824 = 150, then 1.50. The bytes unit returns the raw
            // count.
            if (this.UsedStorageUnit == FileExport.StorageUnit.gigabytes) return (bytes * 100 / (1024 * 1024 * 1024) / 100d);
            else if (UsedStorageUnit == FileExport.StorageUnit.megabytes) return (bytes * 100 / (1024 * 1024) / 100d);
            else if (UsedStorageUnit == FileExport.StorageUnit.kilobytes) return (bytes * 100 / 1024 / 100d);
            else return bytes;
        }

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
