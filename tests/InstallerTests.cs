/*
 * Runs the installer class in two ways. Called directly from a working directory without the home
 * server's add-in folder, Install must refuse. Run through Mono's installutil, install extracts
 * the user's guide zip from the web root into a help folder, and uninstall removes that folder
 * again. Both tests change shared folders, so they join the Server collection.
 */
namespace ExternalDriveHandler.Tests
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using Ionic.Zip;
    using Xunit;

    [Collection("Server")]
    public class InstallerTests
    {
        /// <summary>
        /// The server's add-in folder, as the installer names it, below the folder it runs in.
        /// </summary>
        const string strServerFolder = "D:\\folders\\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0}";

        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a plain path for the folder arithmetic
        /// below.
        /// </summary>
        private static readonly string Assembly = new Uri(typeof(Installer1).Assembly.CodeBase).LocalPath;

        /// <summary>
        /// The web root: the folder above the one that holds the built assembly.
        /// </summary>
        private static readonly string WebRoot = Path.GetDirectoryName(Path.GetDirectoryName(Assembly));

        /// <summary>
        /// Runs Mono's installutil on the built assembly in the given folder, as the README does.
        /// </summary>
        private static void InstallUtil(string folder, string options)
        {
            // The trailing slash makes the folder a directory base, so the assembly path comes out
            // relative to the working directory that installutil is started in.
            string assembly = new Uri(folder + "/").MakeRelativeUri(new Uri(Assembly)).ToString();
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + options + " " + assembly);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            using (Process installUtil = Process.Start(start))
            {
                installUtil.WaitForExit();
                Assert.Equal(0, installUtil.ExitCode);
            }
        }

        [Fact]
        public void InstallRefusesWithoutTheServerFolder()
        {
            string current = Environment.CurrentDirectory;
            // The new working directory lacks the add-in folder, which the installer looks for
            // below the folder it runs in. The old directory is restored in finally so later tests
            // run from it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(ServerFixture.Root, "not-a-server")).FullName;
            try
            {
                InstallException refused = Assert.Throws<InstallException>(() => new Installer1().Install(new Hashtable()));
                Assert.StartsWith("This device does not appear to be a Windows Home Server.", refused.Message);
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void InstallExtractsTheHelpZipAndUninstallRemovesIt()
        {
            string help = Path.Combine(WebRoot, "help");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("index.htm", "guide");
                zip.AddEntry("images/a.txt", "a");
                zip.Save(Path.Combine(WebRoot, "HPMSS_EUT_UsersGuide.zip"));
            }
            string server = Path.Combine(ServerFixture.Root, "server");
            // The add-in folder is created under server, installutil's working directory, so the
            // install passes its server check.
            Directory.CreateDirectory(Path.Combine(server, strServerFolder));

            InstallUtil(server, "");
            Assert.Equal("guide", File.ReadAllText(Path.Combine(help, "index.htm")));
            Assert.True(File.Exists(Path.Combine(help, "images", "a.txt")));

            InstallUtil(server, "/u");
            Assert.False(Directory.Exists(help));
            File.Delete(Path.Combine(WebRoot, "HPMSS_EUT_UsersGuide.zip"));
        }
    }
}
