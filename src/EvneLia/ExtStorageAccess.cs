/*
 * Keeps one process-wide list of jobs, each with a user, source, destination, action and status,
 * and runs at most three of them at once. GetInstance builds the single instance, whose
 * constructor starts a monitor thread and a thread that requests a local page while work is
 * pending. The monitor thread drops finished jobs from the running list and starts queued ones
 * every ten seconds. Requests add jobs through StartExtStorageAccessJob, which starts or queues
 * them, and read, stop or delete jobs by id. Job metadata is kept in jobs.xml under JobsDir and
 * per-job logs under LogsDir, and LoadJobs restores the list once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Threading;
using System.Web;



namespace EvneLia
{
	public class ExtStorageAccess
	{
		
        /// <summary>
        /// Upper bound on runningJobs; both StartExtStorageAccessJob and JobMonitor check it before
        /// starting a job.
        /// </summary>
        const int maxJobs = 3;
        /// <summary>
        /// Element and attribute names of the XML that GetAllJobsXML and GetJobLogs return to
        /// clients.
        /// </summary>
        const string strExtStorageAccess = "ExtStorageAccess";
        const string strJob = "Job";
        const string strId = "Id";
        const string strUser = "User";
		const string strSource = "Source";
        const string strDest = "Destination";
        const string strAction = "Action";
		const string strStartTime = "StartTime";
        const string strStatus = "Status";
		const string strLogs = "Logs";

		
		/// <summary>
		/// Each directory comes from the application settings key of the same name and falls back
		/// to a built-in path when that key is absent; LogsDir holds one JobId.xml log per job and
		/// JobsDir holds jobs.xml.
		/// </summary>
		public static readonly string JobsDir = ConfigurationManager.AppSettings["JobsDir"] ?? "D:\\folders\\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0}\\External Drive Access";
		public static readonly string LogsDir = ConfigurationManager.AppSettings["LogsDir"] ?? "D:\\folders\\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0}\\External Drive Access\\Logs";
		public static readonly string SharesDirPath = ConfigurationManager.AppSettings["SharesDirPath"] ?? "D:\\shares";
        public static readonly string UsersDirName = ExternalDriveHandler.Properties.Resources.users;

        private static ExtStorageAccess extStorageAccess = null;
        private static readonly object instanceLock = new object();


        /// <summary>
        /// All known jobs, newest first: new jobs are inserted at index 0 and LoadJobs reverses the
        /// loaded order.
        /// </summary>
        List<ExtStorageAccessJob> jobs;
        /// <summary>
        /// Jobs waiting for a free slot, in arrival order; JobMonitor dequeues them.
        /// </summary>
        Queue<ExtStorageAccessJob> queuedJobs;
        /// <summary>
        /// Jobs started and not yet seen as finished by JobMonitor; its count is compared with
        /// maxJobs.
        /// </summary>
        List<ExtStorageAccessJob> runningJobs;
        int jobsCount = 0;
		/// <summary>
		/// Set by the first LoadJobs call so later calls do nothing.
		/// </summary>
		bool jobsLoaded = false;

        /// <summary>
        /// Request threads and the monitor thread change the jobs, queued and running lists under
        /// this lock.
        /// </summary>
        private readonly object jobsLock = new object();

        /// <summary>
        /// Private so instances come only from GetInstance. Both threads run endless loops and are
        /// not marked as background threads, so once the first instance exists they keep running
        /// for the life of the process.
        /// </summary>
        private ExtStorageAccess ()
		{
            jobs = new List<ExtStorageAccessJob>();
            runningJobs = new List<ExtStorageAccessJob>();
            queuedJobs = new Queue<ExtStorageAccessJob>();
            ThreadStart monitorDelegate = new ThreadStart(JobMonitor);
            Thread monitorThread = new Thread(monitorDelegate);
            monitorThread.Start();
            ThreadStart pingDelegate = new ThreadStart(Ping);
            Thread pingThread = new Thread(pingDelegate);
            pingThread.Start();
		}

        /// <summary>
        /// The null check is made under a lock, so two first callers at once share one instance.
        /// </summary>
        public static ExtStorageAccess GetInstance()
        {
            lock (instanceLock)
            {
                if (extStorageAccess == null)
                {
                    extStorageAccess = new ExtStorageAccess();
                }
                return extStorageAccess;
            }
        }

        /// <summary>
        /// The locale only affects how StartTime is written; Action and Status are written as the
        /// numeric values of their enums.
        /// </summary>
        public XElement GetAllJobsXML(String clientLocale)
        {
            // Dates fall back to the server thread's UI culture when the client sends no locale, or
            // one that is unknown.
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

            XElement rootNode = new XElement(strExtStorageAccess);

            for (int i = 0; i < jobs.Count; ++i) 
            {
                // Each job is built inside its own try, so a job that throws is logged and left
                // out while the rest are still returned.
                try {
                    ExtStorageAccessJob job = jobs[i];
                    XElement jobNode =
                        new XElement(strJob,
                        new XAttribute(strId, job.JobId),
                        new XAttribute(strUser, job.User),
                        new XAttribute(strSource, job.Source),
                        new XAttribute(strDest, job.Destination),
                        new XAttribute(strAction, Convert.ToInt16(job.Action)),
                        new XAttribute(strStartTime, ExtStorageAccessJob.GetLocalizedDate(job.StartTime, locale)),
                        new XAttribute(strStatus, Convert.ToInt16(job.Status))                    
                    );
                    rootNode.Add(jobNode);

                } catch (Exception exception) 
                {
                    EventLogger.LogException("Exception while gettings all jobs status", exception);
				}
            }
            return rootNode;
        }

        /// <summary>
        /// The job is parsed from the client XML by ExtStorageAccessJob, then tagged with the
        /// calling user.
        /// </summary>
        public void StartExtStorageAccessJob(String xmlJob, String user)
        {
            ExtStorageAccessJob newJob = new ExtStorageAccessJob(xmlJob);
            newJob.User = user;
            lock (jobsLock)
            {
                jobs.Insert(0, newJob);
                // A job starts at once only if nothing is waiting and fewer than three are
                // running, so it cannot overtake queued jobs. For example, with three running it
                // is queued and its state saved, and JobMonitor starts it within about ten seconds
                // after a slot frees.
                if (queuedJobs.Count == 0 && runningJobs.Count < maxJobs)
                {
                    newJob.Start();
                    runningJobs.Add(newJob);
                }
                else
                {
                    newJob.AddLogMessage(JobLog.StrJobQueued);
                    newJob.SaveJob();
                    queuedJobs.Enqueue(newJob);
                }
            }
        }

        // just to prevent HSS from unloading web service from memory
        private void Ping()
        {
            // Requests are sent only while jobs are running or queued; redirects are not followed,
            // and any failure, including an error status, is swallowed so the loop keeps going.
            while (true)
            {
                if (runningJobs.Count > 0 || queuedJobs.Count > 0)
                {
                    try
                    {
                        System.Net.HttpWebRequest request =
                            (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://localhost/EasyUSBTransfer/sharecontents");
                        request.AllowAutoRedirect = false;

                        System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                        response.Close();
                    }
                    catch (Exception) { }
                }
                Thread.Sleep(1080000); // 18 miutes
            }
        }
         

        /// <summary>
        /// Each pass runs under jobsLock so it does not race with StartExtStorageAccessJob over the
        /// lists.
        /// </summary>
        private void JobMonitor ()
        {
            while (true)
            {
                lock (jobsLock)
                {
                    // A job counts as finished when Completed is set or its status has left
                    // InProgress and Stopping, for example Stopped or Error.
                    for (int i = 0; i < runningJobs.Count; ++i)
                    {
                        // Once the jobs are finished, remove from running jobs
                        if (runningJobs[i].Completed == true ||
                            (runningJobs[i].Status != JobStatus.InProgress && 
                             runningJobs[i].Status != JobStatus.Stopping))
                        {
                            runningJobs.RemoveAt(i);
                        }
                    }

                    // If there are any new jobs queued, start them
                    while (queuedJobs.Count > 0 && runningJobs.Count < maxJobs)
                    {
                        ExtStorageAccessJob job = queuedJobs.Dequeue();
                        // A queued job whose status has changed, such as one StopJob marked
                        // Stopped while waiting, is dequeued and dropped without being started.
                        if (job.Status == JobStatus.NotStarted)
                        {
                            job.Start();
                            runningJobs.Add(job);
                        }
                    }
                }
                Thread.Sleep(10000);
            }
        }

        public void DeleteAlljobs ()
        {
            // Finished means any status other than InProgress, Stopping and NotStarted, so running
            // and waiting jobs survive; the same test is applied to the list and to the persisted
            // nodes.
            IEnumerable<ExtStorageAccessJob> finishedJobs = from j in jobs where (j.Status != JobStatus.InProgress && j.Status != JobStatus.Stopping && j.Status != JobStatus.NotStarted) select j;
            if (finishedJobs.Count() > 0)
            {
                try
                {
                    foreach (ExtStorageAccessJob job in finishedJobs)
                    {
                        try
                        {
                            // Each log file is deleted inside its own catch, so a failure on one
                            // file is logged and the rest are still tried.
                            String filename = Path.Combine(LogsDir, job.JobId + ".xml");
                            if (File.Exists(filename))
                            {
                                File.Delete(filename);
                            }
                        }
                        catch (Exception exception)
                        {
                            EventLogger.LogException("Exception while deleting log file", exception);
                        }
                    }
                    // remove from jobs list
                    jobs.RemoveAll((j) => (j.Status != JobStatus.InProgress && j.Status != JobStatus.Stopping && j.Status != JobStatus.NotStarted));
                    // update jobs.xml
                    String filenameJobs = Path.Combine(JobsDir, "jobs.xml");
                    if (File.Exists(filenameJobs))
                    {
                        // metadata for these jobs is persisted.
                        // read up the persisted metadata.
                        XElement xmlJobs = ExtStorageAccessJob.LoadJobsFile(filenameJobs);
                        // Persisted entries are matched by comparing the text of their status
                        // attribute with the enum names.
                        IEnumerable<XElement> deletedJobs = from node in xmlJobs.Elements(strJob) where (node.Attribute("status").Value != JobStatus.InProgress.ToString() 
                            && node.Attribute("status").Value != JobStatus.Stopping.ToString() && node.Attribute("status").Value != JobStatus.NotStarted.ToString()) select node;
                        // remove from persisted file
                        if (deletedJobs.Count() > 0)
                        {
                            // Remove on the query detaches every matching node from xmlJobs before
                            // the file is written back.
                            deletedJobs.Remove();
                            // save the jobs back again
                            ExtStorageAccessJob.SaveJobsFile(xmlJobs, filenameJobs);
                        }
                    }
                }
                catch (Exception exception)
                {
                    EventLogger.LogException("Exception while deleting all jobs", exception);
                }
            }
        }

        /// <summary>
        /// The job leaves the in-memory list first, so it is gone from GetAllJobsXML even if
        /// updating jobs.xml or deleting the log file then fails; such failures are only logged.
        /// </summary>
        private void DeleteJob (ExtStorageAccessJob job)
        {
            jobs.Remove(job);

            try
            {
                String filename = Path.Combine(JobsDir, "jobs.xml");
                if (File.Exists(filename))
                {
                    // metadata for this job is persisted.
                    // read up the persisted metadata.
                    XElement xmlJobs = ExtStorageAccessJob.LoadJobsFile(filename);
                    // Only the first node whose id attribute equals JobId is removed.
                    IEnumerable<XElement> deletedJob = from node in xmlJobs.Elements(strJob) where (node.Attribute("id").Value == job.JobId) select node;
                    // delete from persisted file
                    if (deletedJob.Count() > 0)
                    {
                        deletedJob.First().Remove();
                        //save the jobs back again
                        ExtStorageAccessJob.SaveJobsFile(xmlJobs, filename);
                    }
                }
                // delete the log file
                String deleteFile = Path.Combine(LogsDir, job.JobId + ".xml");
                if (File.Exists(deleteFile))
                {
                    File.Delete(deleteFile);
                }
            }
            catch (Exception exception)
            {
                EventLogger.LogException("Exception while deleting job " + job.JobId, exception);
            }

        }

        public void DeleteJob(String jobId)
        {
            // Unknown ids are ignored; with duplicate ids only the first match in the newest-first
            // list is deleted.
            if (jobs.Count(j =>j.JobId == jobId) > 0) 
            {
                DeleteJob(jobs.First(j => j.JobId == jobId));
            }
        }

        public void StopJob(String jobId)
        {
            // A waiting job is stopped and persisted here, and JobMonitor later discards it from
            // the queue; a running job is asked to stop through its own StopJob; any other status
            // leaves the job unchanged.
            if (jobs.Count(j => j.JobId == jobId) > 0)
            {
                ExtStorageAccessJob job = jobs.First(j => j.JobId == jobId);
                if (job.Status == JobStatus.NotStarted)
                {
                    job.Status = JobStatus.Stopped;
                    job.AddLogMessage(JobLog.StrJobStopped);
                    job.SaveJob();
                }
                else if (job.Status == JobStatus.InProgress)
                {
                    job.StopJob();
                }
            }
        }

        public XElement GetJobLogs(String jobId, int pageNum, String clientLocale)
        {
            // An unknown id yields an empty Logs element rather than null.
            ExtStorageAccessJob job = jobs.FirstOrDefault(j => j.JobId == jobId);
            if (job != null)
            {
                return job.GetLogsXML(clientLocale, pageNum);
            }
            else
            {
                XElement rootNode = new XElement(strLogs);
                return rootNode;
            }
        }

		public void LoadJobs ()
		{
			if (!jobsLoaded)
			{
				// The flag is set before loading, so if loading throws, a later call will not
				// retry it.
				jobsLoaded = true;
				if (!Directory.Exists(LogsDir))
				{
					Directory.CreateDirectory(LogsDir);
				}
				// read up jobs, if any, from jobs.xml and add to jobs
				String filename = Path.Combine(JobsDir, "jobs.xml");
				// When JobsDir has just been created there is no jobs.xml to read, so the list
				// stays as it was.
				if (!Directory.Exists(JobsDir))
				{
					Directory.CreateDirectory(JobsDir);
				}
				else if (File.Exists(filename))
				{
					jobs = new List<ExtStorageAccessJob>();
					XElement xmlJobs = XElement.Load(filename);
					foreach (XElement node in xmlJobs.Elements(strJob))
					{
						// Unfinished jobs are not requeued; only their status changes, so they
						// appear as errors in the list.
						ExtStorageAccessJob job = new ExtStorageAccessJob(node);
						if (job.Status == JobStatus.InProgress || job.Status == JobStatus.NotStarted || job.Status == JobStatus.Stopping)
						{
							// mark as failed, since lorrevex was restarted
							job.Status = JobStatus.Error;
							job.SaveJob();
						}
						jobs.Add(job);
					}
				}
				// reverse the order of the list, to have latest job first
				if (jobs.Count > 0)
				{
					jobs.Reverse();
				}
			}
		}	
	}
}
