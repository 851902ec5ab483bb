// Part of the stand-ins for the home server (its SDK and WMI's USB disk list): the one plain XML
// data file that they read, whose path the appSetting HomeServerDataFile gives.
namespace Stubs
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Xml.Linq;

    /// <summary>
    /// The home server data file: Share elements (name) with User elements (name, permission), and
    /// UsbDisk elements (folder, model). A relative folder is taken from the data file's folder.
    /// </summary>
    internal static class HomeServerData
    {
        const string strDataFileSetting = "HomeServerDataFile";

        public static string FileName
        {
            get { return Path.GetFullPath(ConfigurationManager.AppSettings[strDataFileSetting]); }
        }

        public static XElement Load()
        {
            return XElement.Load(FileName);
        }

        public static string GetFullPath(string folder)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FileName), folder));
        }
    }
}
