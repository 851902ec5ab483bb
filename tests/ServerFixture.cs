namespace ExternalDriveHandler.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Web;
    using System.Xml.Linq;
    using EvneLia;
    using Xunit;

    /// <summary>
    /// Makes the folder tree that the test assembly's .config points at, with the home server data
    /// file and a jobs.xml of saved jobs, then starts the application as the web server does.
    /// </summary>
    public class ServerFixture
    {
        public const string Root = "/tmp/ExternalDriveHandlerTests";
        public static readonly string Shares = Path.Combine(Root, "shares");
        public static readonly string Usb = Path.Combine(Root, "usb", "disk1");
        public static readonly string JobsFile = Path.Combine(Root, "jobs", "jobs.xml");

        /// <summary>
        /// The jobs list and jobs.xml right after the application started.
        /// </summary>
        public readonly XElement ReloadedJobs;
        public readonly XElement ReloadedJobsFile;

        public ServerFixture()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            foreach (string folder in new[] { "shares/Photos", "shares/Music", "shares/Private", "shares/Users/alice", "shares/Users/bob", "sharesX", "usb/disk1", "usb/disk2", "jobs/Logs" })
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
            }
            File.WriteAllText(Path.Combine(Root, "homeserver.xml"),
                "<HomeServer><Share name='Photos'><User name='alice' permission='ReadWrite'/><User name='bob' permission='ReadOnly'/></Share>" +
                "<Share name='Music'><User name='alice' permission='ReadOnly'/></Share><Share name='Private'><User name='bob' permission='ReadWrite'/></Share>" +
                "<Share name='alice'><User name='alice' permission='ReadWrite'/></Share><Share name='bob'><User name='bob' permission='ReadWrite'/></Share>" +
                "<UsbDisk folder='usb/disk1' model='Flash Disk'/><UsbDisk folder='usb/disk2' model='Portable Drive'/></HomeServer>");
            File.WriteAllText(JobsFile,
                "<Jobs><Job id='saved-running' user='alice' action='0' source='/a' destination='/b' startTime='2026-01-01T10:00:00' status='InProgress' files='2' compltedFiles='1' errorFiles='0'><Item fullpath='/a/x' type='file'/></Job>" +
                "<Job id='saved-done' user='alice' action='3' source='/a' destination='' startTime='2026-01-02T10:00:00' status='Completed' files='1' compltedFiles='1' errorFiles='0'><Item fullpath='/a/y' type='file'/></Job></Jobs>");

            new TestGlobal().Start();
            ReloadedJobs = Request("alice", "jobStatus=1");
            ReloadedJobsFile = XElement.Load(JobsFile);
        }

        /// <summary>
        /// Hands a request for sharecontents with the given query to the handler, signed in as the
        /// given user, and returns its XML answer, or null when it answers nothing.
        /// </summary>
        public static XElement Request(string user, string query)
        {
            StringWriter output = new StringWriter();
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/EasyUSBTransfer/sharecontents", query), new HttpResponse(output));
            context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            new ShareFolder().ProcessRequest(context);
            return output.ToString().Length > 0 ? XElement.Parse(output.ToString()) : null;
        }

        /// <summary>
        /// Starts a job for alice on the given items (folders where a folder exists) and returns its
        /// id.
        /// </summary>
        public static string StartJob(JobAction action, string source, string destination, params string[] items)
        {
            XElement job = new XElement("Job", new XAttribute("action", (int)action), new XAttribute("source", source), new XAttribute("destination", destination),
                items.Select(item => new XElement(FileUtils.FILE_ELEM, new XAttribute(FileUtils.FILE_PATH, item),
                    new XAttribute(FileUtils.TYPE, Directory.Exists(item) ? FileUtils.FOLDER_ATTR : FileUtils.FILE_ATTR))));
            return (string)Request("alice", "job=" + HttpUtility.UrlEncode(job.ToString())).Element("Job").Attribute("Id");
        }

        public static XElement GetJob(string id)
        {
            return Request("alice", "jobStatus=1").Elements("Job").Single(job => (string)job.Attribute("Id") == id);
        }

        public static JobStatus GetStatus(string id)
        {
            return (JobStatus)(int)GetJob(id).Attribute("Status");
        }

        /// <summary>
        /// Waits, for a minute at most, until the job has ended, then for its thread to save it, and
        /// returns its status. Only then may a test read jobs.xml: Mono refuses a write to a file
        /// that is open for reading.
        /// </summary>
        public static JobStatus WaitForJob(string id)
        {
            for (int i = 0; i < 600 && IsRunning(GetStatus(id)); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(500);
            return GetStatus(id);
        }

        private static bool IsRunning(JobStatus status)
        {
            return status == JobStatus.NotStarted || status == JobStatus.InProgress || status == JobStatus.Stopping;
        }

        public static XElement GetLogs(string id, int pageNum)
        {
            return Request("alice", "jobLogs=" + id + "&pgNo=" + pageNum);
        }

        /// <summary>
        /// Makes a folder with the given files, each holding its own name.
        /// </summary>
        public static string MakeFolder(string folder, params string[] files)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), file);
            }
            return folder;
        }

        private class TestGlobal : Global
        {
            public void Start()
            {
                Application_Start(this, EventArgs.Empty);
            }
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
