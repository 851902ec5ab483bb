// Stand-in for the WMI classes of System.Management that FileUtils calls (Mono's throw
// NotImplementedException): the USB disk drives are the folders that the home server data file
// (HomeServerData) lists, each with one partition and one logical disk, whose Name is the folder and
// whose Size is the total size of the file system that holds it.
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Stubs;

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return this.properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string relatedClass;
        private readonly ManagementObject[] related;

        internal ManagementObject(Dictionary<string, object> properties, string relatedClass, params ManagementObject[] related)
            : base(properties)
        {
            this.relatedClass = relatedClass;
            this.related = related;
        }

        /// <summary>
        /// The objects of the given WMI class that are joined to this one.
        /// </summary>
        public ManagementObject[] GetRelated(string relatedClass)
        {
            return relatedClass == this.relatedClass ? this.related : new ManagementObject[0];
        }
    }

    /// <summary>
    /// Answers the query for the USB disk drives (Win32_DiskDrive), the only one that is asked.
    /// </summary>
    public class ManagementObjectSearcher
    {
        const string strUsbDisk = "UsbDisk";
        const string strFolder = "folder";
        const string strModel = "model";
        const string strDiskDrive = "Win32_DiskDrive";

        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObject[] Get()
        {
            if (!this.queryString.Contains(strDiskDrive))
            {
                return new ManagementObject[0];
            }
            return HomeServerData.Load().Elements(strUsbDisk).Select(disk => GetDiskDrive(
                HomeServerData.GetFullPath((string)disk.Attribute(strFolder)), (string)disk.Attribute(strModel))).ToArray();
        }

        private static ManagementObject GetDiskDrive(string folder, string model)
        {
            ManagementObject logicalDisk = new ManagementObject(new Dictionary<string, object>
            {
                { "Name", folder },
                { "Size", (ulong)new DriveInfo(folder).TotalSize }
            }, null);
            ManagementObject partition = new ManagementObject(new Dictionary<string, object>(), "Win32_LogicalDisk", logicalDisk);
            return new ManagementObject(new Dictionary<string, object> { { "Model", model } }, "Win32_DiskPartition", partition);
        }
    }
}
