/**
 * FileUtils.cs
 * Utility methods for file system access.
 */
using System;
using System.IO;
using System.Web;
using System.Management;
using System.Xml.Linq;
using Microsoft.HomeServer.SDK.Interop.v1;


namespace EvneLia
{
    /// <summary>
    /// The UsbRequest flag chooses between two modes. USB listings use absolute paths without
    /// permission checks. Share listings resolve paths under the shares root and filter them by the
    /// user's share permission.
    /// </summary>
    public class FileUtils
    {
        /// <summary>
        /// The listing methods write these XML element and attribute names. strName, strModel and
        /// strSize also serve as WMI property names in ReturnExternalAccessDriveInfo.
        /// </summary>
        public const string FILE_ELEM = "Item";
        public const string FILE_PATH = "fullpath";
        public const string TYPE = "type";
        public const string NAME_ATTR = "name";
        public const string FOLDER_ATTR = "folder";
        public const string FILE_ATTR = "file";
        public const string PATH_ATTR = "path";
        public const string SIZE_ATTR = "size";
        public const string strDevices = "Devices";
        public const string strDevice = "Device";
        public const string strName = "Name";
        public const string strModel = "Model";
        public const string strVol = "Vol";
        public const string strFreeSpace = "FreeSpace";
        public const string strTotalSpace = "TotalSpace";
        public const string strSize = "Size";

        public const string strFile = "file";
        public const string strError = "error";

        public const string strFileTypeAttr = "fileType";
        public const string strDateCreatedAttr = "dateCreated";
        public const string strDateModifiedAttr = "dateModified";
        public const string strReadOnlyAttr = "ro";
        public const string strDateTakenAttr = "dateTaken";
        public const string strPhotoType = "photo";
        public const string strPreviewUrlAttr = "previewURL";
        public const string strPreviewPathUrl = "/preview?path=";
        private HttpContext context;
        private bool usbRequest;
        public HttpContext Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }
        public bool UsbRequest
        {
            get { return usbRequest; }
            set { usbRequest = value; }
        }

        /// <summary>
        /// The separator is appended so that FullName ends with one. GetFolderElement can then cut
        /// the root off by its length to get relative paths such as "Photos/".
        /// </summary>
        private readonly DirectoryInfo sharesDirInfo =
           new DirectoryInfo(ExtStorageAccess.SharesDirPath + Path.DirectorySeparatorChar);

        public XElement ListFolderData(string user, string path)
        {
            DirectoryInfo dirInfo;
            bool readOnly = false;
            // A USB request uses the path as given, with no permission or containment check, and
            // readOnly stays false.
            if (usbRequest)
            {
                dirInfo = new DirectoryInfo(path);
            }
            else
            {
                // "/" and "/" + UsersDirName + "/" (compared without case) are virtual roots. They
                // are answered by GetShares and GetUsersShares instead of by a plain listing.
                if (path.Equals("/"))
                {
                    return GetShares(user);
                }
                if (path.Equals("/" + ExtStorageAccess.UsersDirName + "/", StringComparison.InvariantCultureIgnoreCase))
                {
                    return GetUsersShares(user);
                }

                dirInfo = new DirectoryInfo(sharesDirInfo.FullName + path);
                string sharesRoot = sharesDirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // DirectoryInfo resolves ".." segments, so a path such as "/../Other/" ends up
                // beside the shares folder and gets an error element. The separator appended to
                // both sides stops a sibling folder whose name merely begins with the root's name
                // from passing the prefix test.
                if (!(dirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(sharesRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return new XElement(strError);
                }
                if (dirInfo.Exists)
                {
                    // a share that the user has no permission on is not listed
                    WHSSharePermissions permission = FileUtils.GetUserPermision(dirInfo.FullName, user);
                    if (permission == WHSSharePermissions.WHSSharePermissions_None)
                    {
                        return new XElement(strError);
                    }
                    readOnly = permission == WHSSharePermissions.WHSSharePermissions_ReadOnly;
                }
            }
            XElement folderNode;
            // The element holds the folder, then its immediate subfolders, then its files. A file
            // that fails is skipped, and a failure while listing files leaves only the subfolders.
            // A failure from GetDirectories is not caught.
            if (dirInfo.Exists)
            {
                folderNode = GetFolderElement(dirInfo, readOnly);
                // fill children if necessary
                foreach (DirectoryInfo childDir in dirInfo.GetDirectories())
                {
                    folderNode.Add(GetFolderElement(childDir, readOnly));
                }
                try
                {
                    foreach (FileInfo file in dirInfo.GetFiles())
                    {
                        try
                        {
                            folderNode.Add(GetFileElement(file, readOnly));
                        }
                        catch
                        { }
                    }
                }
                catch (Exception ex)
                {
                }

            }
            else
            {
                folderNode = new XElement(strError);
            }
            return folderNode;
        }

        public XElement GetFileElement(FileInfo file, bool readOnly)
        {
            XElement fileNode;
            if (file.Exists)
            {
                // The size is the byte count as a decimal string. The dates use the current
                // culture's default format, and readOnly becomes "True" or "False".
                fileNode = new XElement(FILE_ELEM,
                    new XAttribute(NAME_ATTR, file.Name),
                    new XAttribute(SIZE_ATTR, file.Length.ToString()),
                    new XAttribute(TYPE, FILE_ATTR),
                    new XAttribute(strFileTypeAttr, strFile),
                    new XAttribute(FILE_PATH, file.FullName),
                    new XAttribute(strReadOnlyAttr, readOnly.ToString()),
                    new XAttribute(strDateCreatedAttr, file.CreationTime.ToString()),
                    new XAttribute(strDateModifiedAttr, file.LastWriteTime.ToString())
                );
            }
            else
            {
                fileNode = new XElement(strError);
            }
            return fileNode;
        }

        /// <summary>
        /// func to return the shares from server.
        /// </summary>
        /// <returns></returns>
        public XElement GetShares(string user)
        {
            // The root element stands for the shares folder, so its relative path is "/". The
            // users folder is always listed read-only without any permission lookup. Other shares
            // are listed only with ReadOnly or ReadWrite permission, so None and any other value
            // hide them.
            XElement folderNode = GetFolderElement(sharesDirInfo, false);
            WHSSharePermissions permType;
            foreach (DirectoryInfo childDir in sharesDirInfo.GetDirectories())
            {
                if (childDir.Name.Equals(ExtStorageAccess.UsersDirName, StringComparison.InvariantCultureIgnoreCase))
                {
                    //ADD User Share as Read only
                    folderNode.Add(this.GetFolderElement(childDir, true));
                }
                else
                {
                    permType = GetUserPermision(childDir.FullName, user);
                    if (permType == WHSSharePermissions.WHSSharePermissions_ReadOnly)
                    {
                        folderNode.Add(this.GetFolderElement(childDir, true));
                    }
                    else if (permType == WHSSharePermissions.WHSSharePermissions_ReadWrite)
                    {
                        folderNode.Add(this.GetFolderElement(childDir, false));
                    }
                }
            }
            return folderNode;
        }

        /// <summary>
        /// func to return the user shares
        /// </summary>
        /// <returns></returns>
        public XElement GetUsersShares(string user)
        {
            DirectoryInfo usersShare = new DirectoryInfo(Path.Combine(ExtStorageAccess.SharesDirPath, ExtStorageAccess.UsersDirName));
            // The same filtering is applied to each user share, and the users folder itself is
            // always marked read-only.
            XElement folderNode = GetFolderElement(usersShare, true);
            WHSSharePermissions permType;
            foreach (DirectoryInfo childDir in usersShare.GetDirectories())
            {
                permType = GetUserPermision(childDir.FullName, user);
                if (permType == WHSSharePermissions.WHSSharePermissions_ReadOnly)
                {
                    folderNode.Add(this.GetFolderElement(childDir, true));
                }
                else if (permType == WHSSharePermissions.WHSSharePermissions_ReadWrite)
                {
                    folderNode.Add(this.GetFolderElement(childDir, false));
                }
            }
            return folderNode;
        }

        private static string GetShareName(string sharePath)
        {
            string shareName = "";
            if (sharePath.StartsWith(ExtStorageAccess.SharesDirPath))
            {
                string[] pathArray = sharePath.Split(Path.DirectorySeparatorChar);
                // the share is the first folder below SharesDirPath, or the second below its users folder
                int shareIndex = ExtStorageAccess.SharesDirPath.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar).Length;
                if (pathArray.Length > shareIndex)
                {
                    if (pathArray[shareIndex].Equals(ExtStorageAccess.UsersDirName, StringComparison.InvariantCultureIgnoreCase) && pathArray.Length > shareIndex + 1)
                    {
                        shareName = pathArray[shareIndex + 1];
                    }
                    else
                    {
                        shareName = pathArray[shareIndex];
                    }
                }
            }
            return shareName;
        }
        /// <summary>
        /// func get user permission.
        /// </summary>
        /// <param name="sharePath"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static WHSSharePermissions GetUserPermision(string sharePath, string user)
        {
            // The share list is fetched from the server on every call, so GetShares makes one
            // query per share it lists. Share names match without regard to case, but the user
            // name must match exactly. Only the first matching share is checked, and no match
            // returns None.
            WHSInfoClass whsInfo = new WHSInfoClass();
            Array shares = whsInfo.GetShareInfo2();
            string shareName = GetShareName(sharePath);
            foreach (IShareInfo2 share in shares)
            {
                if (shareName.Equals(share.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    Array permissions;
                    share.GetPermissions(out permissions);

                    foreach (WHSUserPermission userPermission in permissions)
                    {
                        if (userPermission.userName.Equals(user))
                        {
                            return userPermission.permission;
                        }
                    }
                    break;
                }
            }
            return WHSSharePermissions.WHSSharePermissions_None;
        }

        /// <summary>
        /// func to set whether user has permission
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="user"></param>
        public static bool HasReadWritePermision(string filePath, string user)
        {
            // A read-only permission and no permission both give false.
            return GetUserPermision(filePath, user) == WHSSharePermissions.WHSSharePermissions_ReadWrite;
        }
        public XElement GetFolderElement(DirectoryInfo dir, bool readOnly)
        {
            XElement folderNode;
            if (dir.Exists)
            {
                // USB paths stay absolute, while share paths become relative to the shares root.
                // Both use forward slashes and end with "/". For example, "...\shares\Photos\Trip"
                // becomes "Photos/Trip/". The folder name also gets a trailing "/".
                string xmldir = dir.FullName.Replace("\\", "/") + "/";
                if (!usbRequest)
                {
                    xmldir = dir.FullName.Substring(sharesDirInfo.FullName.Length).Replace("\\", "/") + "/";
                }
                folderNode = new XElement(FILE_ELEM,
                    new XAttribute(NAME_ATTR, dir.Name + "/"),
                    new XAttribute(TYPE, FOLDER_ATTR),
                    new XAttribute(PATH_ATTR, xmldir),
                    new XAttribute(FILE_PATH, dir.FullName),
                    new XAttribute(strReadOnlyAttr, readOnly.ToString()),
                    new XAttribute(strDateCreatedAttr, dir.CreationTime.ToString()),
                    new XAttribute(strDateModifiedAttr, dir.LastWriteTime.ToString())
                );
            }
            else
            {
                folderNode = new XElement(strError);
            }
            return folderNode;
        }


        /// <summary>
        /// func to return external access drive info
        /// </summary>
        /// <returns></returns>
        public XElement ReturnExternalAccessDriveInfo()
        {
            string[] volInfo = null;
            XElement devicesNodes = new XElement(strDevices);
            try
            {
                // The WMI query walks from USB disk drives to their partitions and then to their
                // logical disks, producing one Device per named volume. A USB disk with two
                // lettered partitions yields two elements that share one model. The name gets a
                // trailing separator, so "E:" becomes "E:\".
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive WHERE InterfaceType = 'USB'");

                foreach (ManagementObject drive in searcher.Get())
                {
                    foreach (ManagementObject partition in drive.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementBaseObject logicalDiskClassObj in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            if (!string.IsNullOrEmpty(logicalDiskClassObj[strName].ToString()))
                            {
                                XElement xmlNode = new XElement(strDevice,
                                                                new XAttribute(strName, logicalDiskClassObj[strName].ToString() + Path.DirectorySeparatorChar),
                                                                new XAttribute(strTotalSpace, logicalDiskClassObj[strSize].ToString()),
                                                                new XAttribute(strModel, drive[strModel].ToString()));
                                // The volume label and free space are added only when
                                // ReturnDriveInfo succeeds. Otherwise the device keeps just its
                                // name, total size and model.
                                volInfo = this.ReturnDriveInfo(logicalDiskClassObj[strName].ToString());
                                if (volInfo != null)
                                {
                                    xmlNode.SetAttributeValue(strVol, volInfo[0]);
                                    xmlNode.SetAttributeValue(strFreeSpace, volInfo[1]);
                                }
                                devicesNodes.Add(xmlNode);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including ToString on a missing property, replaces the whole result
                // with an error element and drops the devices already found.
                EventLogger.LogException("Exception while listing the external drives", ex);
                devicesNodes = new XElement(strError);
            }
            return devicesNodes;
        }

        /// <summary>
        /// func to return drive info.
        /// </summary>
        /// <param name="driveName"></param>
        /// <returns></returns>
        private string[] ReturnDriveInfo(string driveName)
        {
            string[] volFreeSpace = new string[2];
            // The DriveInfo constructor sits outside the try, so an invalid name throws to the
            // caller's catch. The free space is AvailableFreeSpace as a byte count string. Any
            // later exception returns null.
            DriveInfo driveInfo = new DriveInfo(driveName);
            try
            {
                if (driveInfo != null)
                {
                    volFreeSpace[0] = driveInfo.VolumeLabel.ToString();
                    volFreeSpace[1] = driveInfo.AvailableFreeSpace.ToString();
                }
                return volFreeSpace;
            }
            catch
            {
                return null;
            }
        }
    }
}
