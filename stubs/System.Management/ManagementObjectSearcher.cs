// Stand-in for WMI (System.Management) where there is none: it knows only the disk drives, and takes
// them from the setting WIN32_DISKDRIVE, a list of disk image files separated by ':'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObject[] Get()
        {
            if (!string.Equals(query.Trim(), "SELECT * FROM Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
                return new ManagementObject[0];

            string drives = Environment.GetEnvironmentVariable("WIN32_DISKDRIVE") ?? "";
            return drives.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(File.Exists)
                .Select(path => new ManagementObject(path, new FileInfo(path).Length))
                .ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string path, long size)
        {
            properties["DeviceID"] = path;
            properties["Size"] = (ulong)size;
            properties["BytesPerSector"] = (uint)512;
            properties["TotalSectors"] = (ulong)size / 512;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        // a disk image has no partitions with drive letters
        public ManagementObject[] GetRelated(string relatedClass)
        {
            return new ManagementObject[0];
        }
    }
}
