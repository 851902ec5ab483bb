// Stand-in for the home server's SDK (Microsoft.HomeServer.SDK.Interop.v1), a host that can't be
// had here: the shares and each user's permission on them are read from the home server data file
// (HomeServerData), and notifications are written to standard output.
namespace Microsoft.HomeServer.SDK.Interop.v1
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using Stubs;

    public enum WHSSharePermissions
    {
        WHSSharePermissions_None,
        WHSSharePermissions_ReadOnly,
        WHSSharePermissions_ReadWrite
    }

    public enum WHS_Notification_Severity
    {
        WHS_INFO
    }

    /// <summary>
    /// One user's permission on a share.
    /// </summary>
    public class WHSUserPermission
    {
        public string userName;
        public WHSSharePermissions permission;
    }

    public interface IShareInfo2
    {
        string Name { get; }

        void GetPermissions(out Array permissions);
    }

    public interface WHSInfo
    {
        void Init(string applicationName);

        Array GetShareInfo2();

        void AddNotification(string uniqueId, WHS_Notification_Severity severity, string header, string description, string helpFile, string helpSection, string helpLinkText);

        void RemoveNotification(string uniqueId);
    }

    public class WHSInfoClass : WHSInfo
    {
        const string strShare = "Share";
        const string strUser = "User";
        const string strName = "name";
        const string strPermission = "permission";
        const string strPermissionPrefix = "WHSSharePermissions_";

        private string applicationName;

        public void Init(string applicationName)
        {
            this.applicationName = applicationName;
        }

        /// <summary>
        /// The shares of the data file, read anew on each call.
        /// </summary>
        public Array GetShareInfo2()
        {
            return HomeServerData.Load().Elements(strShare).Select(share => new ShareInfo(
                (string)share.Attribute(strName),
                share.Elements(strUser).Select(user => new WHSUserPermission
                {
                    userName = (string)user.Attribute(strName),
                    permission = (WHSSharePermissions)Enum.Parse(typeof(WHSSharePermissions), strPermissionPrefix + (string)user.Attribute(strPermission))
                }).ToArray())).ToArray();
        }

        public void AddNotification(string uniqueId, WHS_Notification_Severity severity, string header, string description, string helpFile, string helpSection, string helpLinkText)
        {
            Console.WriteLine("{0}: notification {1} ({2}) shown: {3}: {4}", this.applicationName, uniqueId, severity, header, description);
        }

        public void RemoveNotification(string uniqueId)
        {
            Console.WriteLine("{0}: notification {1} removed", this.applicationName, uniqueId);
        }

        /// <summary>
        /// One share of the data file with its users' permissions.
        /// </summary>
        private class ShareInfo : IShareInfo2
        {
            private readonly string name;
            private readonly WHSUserPermission[] permissions;

            public ShareInfo(string name, WHSUserPermission[] permissions)
            {
                this.name = name;
                this.permissions = permissions;
            }

            public string Name
            {
                get { return this.name; }
            }

            public void GetPermissions(out Array permissions)
            {
                permissions = this.permissions;
            }
        }
    }
}
