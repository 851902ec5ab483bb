using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Ionic.Zip;

namespace ExternalDriveHandler
{
    [RunInstaller(true)]
    public partial class Installer1 : Installer
    {
        /// <summary>
        /// Initialize Component
        /// </summary>
        public Installer1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Override the Install method to check for valid installation.
        /// Windows Home Server does not allow to install the policies on any device excpect for Windows Home Server.
        /// If any attempt is made to install the policies on any other device throw an install failure.
        /// </summary>
        /// <param name="stateSaver">Saver object that can be used to exchange state information</param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // The host check relies only on this directory existing; the installer never creates
            // it.
            string digiCannesAddinDirectory = "D:\\folders\\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0}";
            System.IO.DirectoryInfo digiCannesAddinDirInfo = new DirectoryInfo(digiCannesAddinDirectory);

            // Work around:
            // Issue 18679: Add-in fails to install on non-IXVEVO test Servers
            // Checking whether the installation should happen or not, 
            // The installation of the add-in depends on the installation of the digicanees add-in,
            // but it is not enough to check the installation of add-in, because the service that provides the directory
            // D:\folders\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0} needs to be registered and start and we create the folder.
            // so checking the creation of the directory, if it exists, server is windows home server continue with the installation
            // throw an exception if the directory is not found and tell the user that the installation is supported only with windows home server.
            if(digiCannesAddinDirInfo.Exists == false)
                    throw new InstallException(ExternalDriveHandler.Properties.Resources.errorRunsOnlyOnHPServer);
        }

        /// <summary>
        /// Commit shows a notification on the server that the add-in has been installed
        /// and removes it again after a short wait.
        /// </summary>
        /// <param name="savedState">Saver object that can be used to exchange state information</param>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

            try
            {
                Microsoft.HomeServer.SDK.Interop.v1.WHSInfo whsInfo = new Microsoft.HomeServer.SDK.Interop.v1.WHSInfoClass();
                whsInfo.Init("Easy USB Transfer");

                whsInfo.AddNotification("EasyUSBTransfer-Add-in",
                    Microsoft.HomeServer.SDK.Interop.v1.WHS_Notification_Severity.WHS_INFO,
                    "Easy USB Transfer",
                    ExternalDriveHandler.Properties.Resources.infoInstallComplete,
                    null,
                    null,
                    null);
                
                // Commit blocks for 20 seconds so the notification stays visible before it is
                // removed.
                System.Threading.Thread.Sleep(20000);
                whsInfo.RemoveNotification("EasyUSBTransfer-Add-in");
            }
            catch (Exception ex)
            {
                // Errors from the notification step are only shown in a message box, so the
                // install still completes.
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Override this method to extract help file and copy the extracted files to help folder under web app
        /// </summary>
        /// <param name="savedState"></param>
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            this.ExtractAndCopyHelpFiles();
        }

        /// <summary>
        /// WebApp path
        /// </summary>
        private string WebAppPath
        {
            get
            {
                // get current calling assembly path and find web app path
                string asmPath = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                // The web application root is taken to be the parent of the assembly's folder.
                return System.IO.Path.Combine(asmPath, "..");
            }
        }

        /// <summary>
        /// Path to the Zip file contianing the help content
        /// </summary>
        private string HelpZipFilePath
        {
            get
            {
                return System.IO.Path.Combine(this.WebAppPath, "HPMSS_EUT_UsersGuide.zip");
            }
        }

        /// <summary>
        /// Path to the Help files
        /// </summary>
        private string HelpFilesPath
        {
            get
            {
                return System.IO.Path.Combine(this.WebAppPath, @"help");
            }
        }

        /// <summary>
        /// This function will extract the help zip file and copy the files to appropriate loactions, so that
        /// we can use them in access manager
        /// </summary>
        private void ExtractAndCopyHelpFiles()
        {
            string helpZipFilePath = this.HelpZipFilePath;
            // if we can't find the file then return immediately, if add-in requires it we can have one more handling to display error
            if (!File.Exists(helpZipFilePath))
                return;

            // unzip the file in help directory
            string helpRootPath = this.HelpFilesPath;
            using (ZipFile zip = ZipFile.Read(helpZipFilePath))
            {
                foreach (ZipEntry e in zip)
                {
                    // Overwriting silently lets a reinstall replace help files left by an earlier
                    // install.
                    e.Extract(helpRootPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
            this.RemoveHelpFiles();
        }

        private void RemoveHelpFiles()
        {
            // Removes the whole help folder recursively. The zip file beside it is left in place.
            if (Directory.Exists(this.HelpFilesPath))
                Directory.Delete(this.HelpFilesPath, true);
        }

    }
}
