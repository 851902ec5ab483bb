using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;



namespace EvneLia
{
    /// <summary>
    /// One transfer job: the items that it copies, moves, creates or deletes, its status and its
    /// log. It runs on a thread of its own through one ExtStorageIO and is saved in JobsDir's
    /// jobs.xml.
    /// </summary>
    public class ExtStorageAccessJob
    {
        const string strJob = "Job";
        const string strJobs = "Jobs";
        const string strJobsFile = "jobs.xml";
        const string strId = "id";
        const string strUser = "user";
        const string strSource = "source";
        const string strDest = "destination";
        const string strStartTime = "startTime";

        /// <summary>
        /// jobs.xml is loaded and saved under this one lock.
        /// </summary>
        private static readonly object jobsFileLock = new object();

        private List<XElement> items = new List<XElement>();
        private JobLog log;
        private ExtStorageIO storageIO;
        private long files;
        private long completedFiles;
        private long errorFiles;

        public string JobId { get; private set; }
        public string User { get; set; }
        public string Source { get; private set; }
        public string Destination { get; private set; }
        public JobAction Action { get; private set; }
        public DateTime StartTime { get; private set; }
        public JobStatus Status { get; set; }
        public bool Completed { get; private set; }

        /// <summary>
        /// A new job from the request's Job element. XML that can't be read, an unknown action or
        /// no items leave the job invalid, and Start then ends it as Error.
        /// </summary>
        public ExtStorageAccessJob(string xmlJob)
        {
            JobId = Guid.NewGuid().ToString();
            StartTime = DateTime.Now;
            Status = JobStatus.NotStarted;
            Action = JobAction.None;
            Source = "";
            Destination = "";
            try
            {
                ReadJob(XElement.Parse(xmlJob));
            }
            catch (Exception)
            {
                Action = JobAction.None;
            }
            log = new JobLog(JobId);
        }

        /// <summary>
        /// A job saved in jobs.xml.
        /// </summary>
        public ExtStorageAccessJob(XElement jobNode)
        {
            JobId = (string)jobNode.Attribute(strId);
            User = (string)jobNode.Attribute(strUser);
            StartTime = (DateTime)jobNode.Attribute(strStartTime);
            Status = (JobStatus)Enum.Parse(typeof(JobStatus), (string)jobNode.Attribute(JobLog.StrStatus));
            files = (long)jobNode.Attribute(JobLog.StrFiles);
            completedFiles = (long)jobNode.Attribute(JobLog.StrComFiles);
            errorFiles = (long)jobNode.Attribute(JobLog.StrErrFiles);
            ReadJob(jobNode);
            log = new JobLog(JobId);
        }

        private void ReadJob(XElement jobNode)
        {
            Source = (string)jobNode.Attribute(strSource) ?? "";
            Destination = (string)jobNode.Attribute(strDest) ?? "";
            items.AddRange(jobNode.Elements(FileUtils.FILE_ELEM));
            JobAction action = (JobAction)(int)jobNode.Attribute(JobLog.StrAction);
            Action = Enum.IsDefined(typeof(JobAction), action) ? action : JobAction.None;
        }

        /// <summary>
        /// Starts the job on a thread of its own; an invalid job ends at once as Error.
        /// </summary>
        public void Start()
        {
            if (Action == JobAction.None || items.Count == 0)
            {
                log.AddErrorMessage(JobLog.StrInvalidJob);
                EndJob(JobStatus.Error);
                return;
            }
            log.AddMessage(JobLog.StrStartingJob);
            storageIO = new ExtStorageIO();
            storageIO.Log = log;
            storageIO.UserPreferences = new Preferences(User);
            storageIO.SaveJobEventHandler = SaveJob;
            Status = JobStatus.InProgress;
            Thread jobThread = new Thread(new ThreadStart(RunJob));
            jobThread.Start();
        }

        private void RunJob()
        {
            try
            {
                string folderError = CheckFolders();
                if (folderError != null)
                {
                    log.AddErrorMessage(folderError);
                    EndJob(JobStatus.Error);
                    return;
                }
                files = items.Sum(item => CountFiles(item));
                foreach (XElement item in items)
                {
                    if (storageIO.IsStop)
                    {
                        break;
                    }
                    RunItem((string)item.Attribute(FileUtils.FILE_PATH), (string)item.Attribute(FileUtils.TYPE) == FileUtils.FOLDER_ATTR);
                }

                if (storageIO.IsStop)
                {
                    log.AddMessage(JobLog.StrJobStopped);
                    EndJob(JobStatus.Stopped);
                }
                else if (storageIO.ErrorOccured || storageIO.ErrorFiles > 0)
                {
                    log.AddMessage(JobLog.StrJobCompError);
                    EndJob(JobStatus.CompletedWithErrors);
                }
                else
                {
                    log.AddMessage(JobLog.StrJobComp);
                    EndJob(JobStatus.Completed);
                }
            }
            catch (Exception exception)
            {
                // A drive that is gone or full: ExtStorageIO has logged the item and lets the
                // exception out to end the whole job.
                log.AddErrorMessage(JobLog.StrErrorOccured);
                EventLogger.LogException("Exception while running job " + JobId, exception);
                EndJob(JobStatus.Error);
            }
        }

        /// <summary>
        /// Returns the log entry that ends the job before its items, or null when its folders are
        /// there and the user may write to the shares that it writes to or deletes from.
        /// </summary>
        private string CheckFolders()
        {
            bool readsSource = Action != JobAction.Create;
            bool writesDest = Action != JobAction.Delete;
            bool deletesSource = Action == JobAction.Move || Action == JobAction.Delete;
            if (readsSource && !Directory.Exists(Source))
            {
                return JobLog.StrSrcDriveNotAvail;
            }
            if (writesDest && !Directory.Exists(Destination))
            {
                return JobLog.StrDestDriveNotAvail;
            }
            if ((deletesSource && !MayWrite(Source)) || (writesDest && !MayWrite(Destination)))
            {
                return JobLog.StrWritePermError;
            }
            return null;
        }

        private bool MayWrite(string folder)
        {
            return !folder.StartsWith(ExtStorageAccess.SharesDirPath, StringComparison.InvariantCultureIgnoreCase) ||
                FileUtils.HasReadWritePermision(folder, User);
        }

        /// <summary>
        /// A folder counts itself and everything below it, any other item one.
        /// </summary>
        private static long CountFiles(XElement item)
        {
            string fullPath = (string)item.Attribute(FileUtils.FILE_PATH);
            if ((string)item.Attribute(FileUtils.TYPE) == FileUtils.FOLDER_ATTR && Directory.Exists(fullPath))
            {
                return 1 + Directory.GetFileSystemEntries(fullPath, "*", SearchOption.AllDirectories).Length;
            }
            return 1;
        }

        private void RunItem(string fullPath, bool isFolder)
        {
            switch (Action)
            {
                case JobAction.Copy:
                    if (isFolder)
                    {
                        storageIO.CopyDir(fullPath, Destination);
                    }
                    else
                    {
                        storageIO.CopyFileTask(fullPath, Destination);
                    }
                    break;
                case JobAction.Move:
                    if (isFolder)
                    {
                        storageIO.MoveDir(fullPath, Destination);
                    }
                    else
                    {
                        storageIO.MoveFile(fullPath, Destination);
                    }
                    break;
                case JobAction.Create:
                    storageIO.CreateDir(fullPath);
                    break;
                case JobAction.Delete:
                    if (isFolder)
                    {
                        storageIO.DeleteDirWithContents(fullPath);
                    }
                    else
                    {
                        storageIO.DeleteFileTask(fullPath);
                    }
                    break;
            }
        }

        private void EndJob(JobStatus endStatus)
        {
            Status = endStatus;
            SaveJob();
            Completed = true;
        }

        /// <summary>
        /// Asks the running job to stop after the file that it is on.
        /// </summary>
        public void StopJob()
        {
            Status = JobStatus.Stopping;
            storageIO.IsStop = true;
        }

        public void AddLogMessage(string message)
        {
            log.AddMessage(message);
        }

        /// <summary>
        /// Adds or replaces, by id, the job's element in jobs.xml, and flushes the log.
        /// </summary>
        public void SaveJob()
        {
            try
            {
                string filename = Path.Combine(ExtStorageAccess.JobsDir, strJobsFile);
                lock (jobsFileLock)
                {
                    XElement xmlJobs = File.Exists(filename) ? LoadJobsFile(filename) : new XElement(strJobs);
                    XElement savedJob = xmlJobs.Elements(strJob).FirstOrDefault(node => (string)node.Attribute(strId) == JobId);
                    if (savedJob != null)
                    {
                        savedJob.ReplaceWith(GetJobElement());
                    }
                    else
                    {
                        xmlJobs.Add(GetJobElement());
                    }
                    SaveJobsFile(xmlJobs, filename);
                }
                log.SaveLogsToFile();
            }
            catch (Exception exception)
            {
                log.AddErrorMessage(JobLog.StrSaveJobExp);
                EventLogger.LogException("Exception while saving job " + JobId, exception);
            }
        }

        private XElement GetJobElement()
        {
            if (storageIO != null)
            {
                completedFiles = storageIO.CompletedFiles;
                errorFiles = storageIO.ErrorFiles;
            }
            return new XElement(strJob,
                new XAttribute(strId, JobId),
                new XAttribute(strUser, User),
                new XAttribute(JobLog.StrAction, Convert.ToInt16(Action)),
                new XAttribute(strSource, Source),
                new XAttribute(strDest, Destination),
                new XAttribute(strStartTime, StartTime),
                new XAttribute(JobLog.StrStatus, Status.ToString()),
                new XAttribute(JobLog.StrFiles, files),
                new XAttribute(JobLog.StrComFiles, completedFiles),
                new XAttribute(JobLog.StrErrFiles, errorFiles),
                items);
        }

        /// <summary>
        /// A page of the job's log, with its status, action and counts, each entry's date in the
        /// client's culture, or the server thread's UI culture when the client sends none or an
        /// unknown one.
        /// </summary>
        public XElement GetLogsXML(string clientLocale, int pageNum)
        {
            CultureInfo locale = Thread.CurrentThread.CurrentUICulture;
            if (!String.IsNullOrEmpty(clientLocale))
            {
                try
                {
                    locale = new CultureInfo(clientLocale);
                }
                catch (CultureNotFoundException)
                {
                }
            }

            XElement logs = log.GetLogs(pageNum);
            XElement job = GetJobElement();
            logs.SetAttributeValue(JobLog.StrStatus, Convert.ToInt16(Status));
            logs.SetAttributeValue(JobLog.StrAction, Convert.ToInt16(Action));
            logs.Add(job.Attribute(JobLog.StrFiles), job.Attribute(JobLog.StrComFiles), job.Attribute(JobLog.StrErrFiles));
            foreach (XAttribute logTime in logs.Elements().Attributes(JobLog.StrDateTime))
            {
                DateTime dateTime;
                if (DateTime.TryParse(logTime.Value, out dateTime))
                {
                    logTime.Value = GetLocalizedDate(dateTime, locale);
                }
            }
            return logs;
        }

        /// <summary>
        /// Formats a date as EventLogger.GetFormatedDate does, in the given culture.
        /// </summary>
        public static string GetLocalizedDate(DateTime dateTime, CultureInfo locale)
        {
            return dateTime.ToString("f", locale);
        }

        public static XElement LoadJobsFile(string filename)
        {
            lock (jobsFileLock)
            {
                return XElement.Load(filename);
            }
        }

        public static void SaveJobsFile(XElement xmlJobs, string filename)
        {
            lock (jobsFileLock)
            {
                xmlJobs.Save(filename);
            }
        }
    }
}
