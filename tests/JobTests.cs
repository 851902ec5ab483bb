/*
 * Drives the job service end to end through ServerFixture. The tests start copy, move, delete and
 * create jobs over the fixture's USB and share folders, wait for them, and check the files, the
 * statuses, the saved jobs.xml and the paged logs. They also cover the queue of running jobs,
 * stopping and deleting jobs, the overwrite preference, jobs that end as Error before their items,
 * JobLog flushing, reloaded jobs and the event log entry of a failed save. Slow folders give stop
 * and queue requests time to arrive while a job still runs.
 */
namespace ExternalDriveHandler.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using EvneLia;
    using Xunit;

    [Collection("Server")]
    public class JobTests
    {
        private readonly ServerFixture server;

        public JobTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Deletes any folder left by an earlier run so each test starts from an empty one.
        /// </summary>
        private static string Folder(string parent, string name)
        {
            string folder = Path.Combine(parent, name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return ServerFixture.MakeFolder(folder);
        }

        /// <summary>
        /// The Msg attribute of each log entry in page order, or null where an entry has none.
        /// </summary>
        private static string[] Messages(XElement logs)
        {
            return logs.Elements().Select(entry => (string)entry.Attribute("Msg")).ToArray();
        }

        /// <summary>
        /// A folder of the given number of files, which CopyDir takes a tenth of a second each to copy.
        /// </summary>
        private static string SlowFolder(string name, int files)
        {
            return ServerFixture.MakeFolder(Path.Combine(Folder(ServerFixture.Usb, name), "slow"), Enumerable.Range(0, files).Select(i => i + ".txt").ToArray());
        }

        [Fact]
        public void CopyJobCopiesFilesAndAFolderAndShowsItsStatusAndLogs()
        {
            // Each file holds its own relative path as its text, which the folder copy check below
            // reads back.
            string source = ServerFixture.MakeFolder(Folder(ServerFixture.Usb, "copy"), "a.txt", "b.txt", "folder/c.txt");
            string destination = Folder(ServerFixture.Shares, "Photos/copy");

            string id = ServerFixture.StartJob(JobAction.Copy, source, destination, source + "/a.txt", source + "/b.txt", source + "/folder");

            Assert.Equal(JobStatus.Completed, ServerFixture.WaitForJob(id));
            Assert.Equal("folder/c.txt", File.ReadAllText(Path.Combine(destination, "folder", "c.txt")));
            Assert.True(File.Exists(Path.Combine(destination, "b.txt")));
            XElement job = ServerFixture.Request("alice", "jobStatus=1&lang=fr-FR").Elements("Job").Single(j => (string)j.Attribute("Id") == id);
            XElement saved = XElement.Load(ServerFixture.JobsFile).Elements("Job").Single(j => (string)j.Attribute("id") == id);
            // The lang parameter picks the culture of the StartTime in the jobStatus reply: the
            // saved start time formatted with f in fr-FR.
            Assert.Equal(((DateTime)saved.Attribute("startTime")).ToString("f", new CultureInfo("fr-FR")), (string)job.Attribute("StartTime"));
            Assert.Equal("alice", (string)job.Attribute("User"));
            Assert.Equal("Completed", (string)saved.Attribute("status"));

            XElement logs = ServerFixture.GetLogs(id, 1);
            // The log page gives the status as the enum's number, here Completed's.
            Assert.Equal("6", (string)logs.Attribute("status"));
            // The file count takes a.txt and b.txt as one each and the folder as itself plus
            // c.txt, 4 in all.
            Assert.Equal("4", (string)logs.Attribute("files"));
            Assert.Equal("4", (string)logs.Attribute("compltedFiles"));
            Assert.Equal("startingJob", Messages(logs).First());
            Assert.Equal("jobComp", Messages(logs).Last());
        }

        [Fact]
        public void MoveJobMovesAFileAndAFolder()
        {
            string source = ServerFixture.MakeFolder(Folder(ServerFixture.Usb, "move"), "a.txt", "folder/c.txt");
            string destination = Folder(ServerFixture.Shares, "Photos/move");

            string id = ServerFixture.StartJob(JobAction.Move, source, destination, source + "/a.txt", source + "/folder");

            Assert.Equal(JobStatus.Completed, ServerFixture.WaitForJob(id));
            Assert.True(File.Exists(Path.Combine(destination, "a.txt")));
            Assert.True(File.Exists(Path.Combine(destination, "folder", "c.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(source));
        }

        [Fact]
        public void DeleteJobDeletesAFileAndAFolderWithItsContents()
        {
            string source = ServerFixture.MakeFolder(Folder(ServerFixture.Shares, "Photos/delete"), "a.txt", "b.txt", "folder/sub/c.txt");

            // Delete writes nowhere, so the empty destination is never checked; the source share
            // must still be writable for alice.
            string id = ServerFixture.StartJob(JobAction.Delete, source, "", source + "/a.txt", source + "/folder");

            Assert.Equal(JobStatus.Completed, ServerFixture.WaitForJob(id));
            Assert.Equal(new[] { source + "/b.txt" }, Directory.GetFileSystemEntries(source));
        }

        [Fact]
        public void CreateJobCreatesAFolder()
        {
            string destination = Folder(ServerFixture.Shares, "Users/alice/create");

            // Create reads nothing, so the empty source is never checked.
            string id = ServerFixture.StartJob(JobAction.Create, "", destination, destination + "/new");

            Assert.Equal(JobStatus.Completed, ServerFixture.WaitForJob(id));
            Assert.True(Directory.Exists(Path.Combine(destination, "new")));
        }

        [Fact]
        public void JobsPastThreeRunningQueueAndAQueuedJobStops()
        {
            string destination = Folder(ServerFixture.Shares, "Photos/queue");
            // Five copy jobs of 15 slow files each take about 1.5 seconds apiece, so none ends
            // before the statuses are read.
            string[] ids = Enumerable.Range(0, 5).Select(i => SlowFolder("queue" + i, 15))
                .Select(source => ServerFixture.StartJob(JobAction.Copy, Path.GetDirectoryName(source), Folder(destination, Path.GetFileName(Path.GetDirectoryName(source))), source)).ToArray();

            JobStatus[] statuses = ids.Select(ServerFixture.GetStatus).ToArray();
            Assert.True(statuses.Count(status => status == JobStatus.InProgress) <= 3);
            // The fourth and fifth jobs wait, each with a single jobQueued entry, while at most
            // three run.
            Assert.Equal(JobStatus.NotStarted, statuses[3]);
            Assert.Equal(JobStatus.NotStarted, statuses[4]);
            Assert.Equal("jobQueued", Messages(ServerFixture.GetLogs(ids[3], 1)).Single());

            ServerFixture.Request("alice", "stopJob=" + ids[4]);
            // A queued job is Stopped at once, without waiting. It stays Stopped after the fourth
            // job completes and a running slot frees up, and its slow folder is never copied.
            Assert.Equal(JobStatus.Stopped, ServerFixture.GetStatus(ids[4]));
            Assert.Equal(JobStatus.Completed, ServerFixture.WaitForJob(ids[3]));
            Assert.Equal(JobStatus.Stopped, ServerFixture.GetStatus(ids[4]));
            Assert.False(Directory.Exists(Path.Combine(destination, "queue4", "slow")));
        }

        [Fact]
        public void StopJobStopsARunningJob()
        {
            // 100 files take about ten seconds, so the stop request reaches the job while it
            // copies.
            string source = SlowFolder("stop", 100);
            string id = ServerFixture.StartJob(JobAction.Copy, ServerFixture.Usb, Folder(ServerFixture.Shares, "Photos/stop"), source);

            ServerFixture.Request("alice", "stopJob=" + id);

            Assert.Equal(JobStatus.Stopped, ServerFixture.WaitForJob(id));
            Assert.Equal("jobStopped", Messages(ServerFixture.GetLogs(id, 1)).Last());
        }

        [Fact]
        public void DeleteJobAndDeleteAllJobsKeepUnfinishedJobs()
        {
            string destination = Folder(ServerFixture.Shares, "Photos/deletejobs");
            string finished = ServerFixture.StartJob(JobAction.Create, "", destination, destination + "/one");
            string other = ServerFixture.StartJob(JobAction.Create, "", destination, destination + "/two");
            ServerFixture.WaitForJob(finished);
            ServerFixture.WaitForJob(other);
            // This job runs for about five seconds, so it is still unfinished when the deletions
            // below are made.
            string running = ServerFixture.StartJob(JobAction.Copy, ServerFixture.Usb, destination, SlowFolder("deletejobs", 50));

            XElement jobs = ServerFixture.Request("alice", "deleteJob=" + finished);
            Assert.DoesNotContain(jobs.Elements("Job"), job => (string)job.Attribute("Id") == finished);
            // Deleting a job also deletes its log file under jobs/Logs.
            Assert.False(File.Exists(Path.Combine(ServerFixture.Root, "jobs", "Logs", finished + ".xml")));

            jobs = ServerFixture.Request("alice", "deleteAllJobs=1");
            // Delete-all removes only the finished jobs. The running one stays in the reply and,
            // once stopped and saved, is the only job left in jobs.xml.
            Assert.Equal(running, (string)jobs.Elements("Job").Single().Attribute("Id"));
            Assert.False(File.Exists(Path.Combine(ServerFixture.Root, "jobs", "Logs", other + ".xml")));
            ServerFixture.Request("alice", "stopJob=" + running);
            ServerFixture.WaitForJob(running);
            Assert.Equal(running, (string)XElement.Load(ServerFixture.JobsFile).Elements("Job").Single().Attribute("id"));
        }

        [Fact]
        public void OverwritePreferenceIsSavedAndCopyObeysIt()
        {
            string source = ServerFixture.MakeFolder(Folder(ServerFixture.Usb, "pref"), "a.txt");
            string destination = Folder(ServerFixture.Shares, "Photos/pref");
            File.WriteAllText(Path.Combine(destination, "a.txt"), "old");

            // With overwrite off, the copy skips the existing file and logs fileSkipMsg; with it
            // on, the file gets the source text. Bob's preference stays False, so preferences are
            // kept per user.
            ServerFixture.Request("alice", "savePref=1&overwrite=false");
            Assert.Equal("False", (string)ServerFixture.Request("alice", "getPref=1").Element("overwrite"));
            string skipped = ServerFixture.StartJob(JobAction.Copy, source, destination, source + "/a.txt");
            ServerFixture.WaitForJob(skipped);
            Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Contains("fileSkipMsg", Messages(ServerFixture.GetLogs(skipped, 1)));

            ServerFixture.Request("alice", "savePref=1&overwrite=true");
            Assert.Equal("True", (string)ServerFixture.Request("alice", "getPref=1").Element("overwrite"));
            Assert.Equal("False", (string)ServerFixture.Request("bob", "getPref=1").Element("overwrite"));
            string overwritten = ServerFixture.StartJob(JobAction.Copy, source, destination, source + "/a.txt");
            ServerFixture.WaitForJob(overwritten);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Contains("fileOverwriteMsg", Messages(ServerFixture.GetLogs(overwritten, 1)));
        }

        [Fact]
        public void JobsThatCannotRunEndAsErrorWithTheirReason()
        {
            string destination = Folder(ServerFixture.Shares, "Photos/errors");
            string music = Path.Combine(ServerFixture.Shares, "Music");

            // JobAction.None fails Start's check and ends the job before any folder check, with
            // invalidJob as its one error.
            Assert.Equal("invalidJob", Messages(ErrorLogs(ServerFixture.StartJob(JobAction.None, "", destination, destination + "/x"))).Single());
            // The plus is a space in the query, so the job body is not XML. The job built from it
            // can't parse it and becomes invalid the same way.
            string notXml = (string)ServerFixture.Request("alice", "job=not+xml").Element("Job").Attribute("Id");
            Assert.Equal("invalidJob", Messages(ErrorLogs(notXml)).Single());
            // A source folder that doesn't exist ends the job before its items run.
            Assert.Equal("sourceDriveNotAvail", Messages(ErrorLogs(ServerFixture.StartJob(JobAction.Copy, ServerFixture.Usb + "/gone", destination, ServerFixture.Usb + "/gone/a"))).Last());
            Assert.Equal("destDriveNotAvail", Messages(ErrorLogs(ServerFixture.StartJob(JobAction.Copy, ServerFixture.Usb, destination + "/gone", ServerFixture.Usb + "/a"))).Last());
            // Music is a share that alice may not write to, so CheckFolders refuses before the
            // item runs and the folder is never made.
            Assert.Equal("writePermError", Messages(ErrorLogs(ServerFixture.StartJob(JobAction.Create, "", music, music + "/new"))).Last());
            Assert.False(Directory.Exists(music + "/new"));
        }

        private static XElement ErrorLogs(string id)
        {
            // Waits for the job and asserts that it ended as Error, then gathers the Error entries
            // of the first page under one element.
            Assert.Equal(JobStatus.Error, ServerFixture.WaitForJob(id));
            return new XElement("Errors", ServerFixture.GetLogs(id, 1).Elements("Error"));
        }

        [Fact]
        public void LogPagesShowErrorsFirstThenInfos()
        {
            string source = ServerFixture.MakeFolder(Folder(ServerFixture.Usb, "paging"), Enumerable.Range(0, 110).Select(i => i + ".txt").ToArray());
            // Five of the 115 items name files that don't exist, which gives 5 errors and
            // CompletedWithErrors.
            string[] items = Enumerable.Range(0, 115).Select(i => source + "/" + i + ".txt").ToArray();
            string id = ServerFixture.StartJob(JobAction.Copy, source, Folder(ServerFixture.Shares, "Photos/paging"), items);
            Assert.Equal(JobStatus.CompletedWithErrors, ServerFixture.WaitForJob(id));

            XElement first = ServerFixture.GetLogs(id, 1);
            Assert.Equal("2", (string)first.Attribute("totalPages"));
            // A page holds 100 entries with errors first: 5 errors and Infos 1 to 95 on page 1,
            // and the 22 Infos from 96 to 117 on page 2.
            Assert.Equal(5, first.Elements("Error").Count());
            Assert.Equal(Enumerable.Range(1, 95), first.Elements("Info").Select(info => (int)info.Attribute("Id")));
            XElement second = ServerFixture.GetLogs(id, 2);
            Assert.Empty(second.Elements("Error"));
            Assert.Equal(Enumerable.Range(96, 22), second.Elements("Info").Select(info => (int)info.Attribute("Id")));
            Assert.Equal("jobComErrors", (string)second.Elements("Info").Last().Attribute("Msg"));
            // A page past the last comes back as page 1.
            Assert.Equal("1", (string)ServerFixture.GetLogs(id, 3).Attribute("pageNum"));
        }

        [Fact]
        public void FlushingALogKeepsEveryEntryAndItsId()
        {
            // errors alone, with a page read between them
            JobLog errors = new JobLog("errors-only");
            errors.AddErrorMessage("first");
            errors.GetLogs(1);
            errors.AddErrorMessage("second");
            // Reading a page in between neither drops the first error nor restarts the ids.
            Assert.Equal(new[] { 1, 2 }, errors.GetLogs(1).Elements("Error").Select(error => (int)error.Attribute("Id")));

            // a log file that can't be read while the flush runs, but can be written
            JobLog locked = new JobLog("locked");
            locked.AddMessage("first");
            locked.SaveLogsToFile();
            locked.AddMessage("second");
            // Read access with FileShare.Write lets the flush write the file but not open it for
            // reading; both entries must still come back in order.
            using (new FileStream(Path.Combine(ExtStorageAccess.LogsDir, "locked.xml"), FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                locked.SaveLogsToFile();
            }
            Assert.Equal(new[] { "first", "second" }, Messages(locked.GetLogs(1)));
        }

        [Fact]
        public void ApplicationStartMarksUnfinishedSavedJobsAsError()
        {
            // ReloadedJobs and ReloadedJobsFile come from the fixture's application start, which
            // finds two saved jobs in this order.
            Assert.Equal(new[] { "saved-done", "saved-running" }, server.ReloadedJobs.Elements("Job").Select(job => (string)job.Attribute("Id")));
            Assert.Equal(new[] { "6", "2" }, server.ReloadedJobs.Elements("Job").Select(job => (string)job.Attribute("Status")));
            Assert.Equal("Error", (string)server.ReloadedJobsFile.Elements("Job").First().Attribute("status"));
        }

        [Fact]
        public void AFailingJobIsLoggedToTheEventLog()
        {
            string destination = Folder(ServerFixture.Shares, "Photos/eventlog");
            string jobs = File.ReadAllText(ServerFixture.JobsFile);
            // A jobs.xml that can't be parsed makes SaveJob throw, so the job logs saveJobExp and
            // writes its exception to the event log.
            File.WriteAllText(ServerFixture.JobsFile, "not xml");
            // Mono's local event log keeps its files under the folder that follows the local:
            // prefix.
            string eventLogDir = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
            string id = ServerFixture.StartJob(JobAction.Create, "", destination, destination + "/new");
            ServerFixture.WaitForJob(id);
            Func<bool> logged = () => Directory.Exists(eventLogDir) && Directory.GetFiles(eventLogDir, "*.log", SearchOption.AllDirectories).Any(file => File.ReadAllText(file).Contains("Exception while saving job " + id));
            // The entry may appear late, so the folder is polled up to 100 times, 100 ms apart,
            // about ten seconds in all.
            for (int i = 0; i < 100 && !logged(); i++)
            {
                Thread.Sleep(100);
            }
            // The original jobs.xml is put back before any assert, so a failure here can't break
            // later tests.
            File.WriteAllText(ServerFixture.JobsFile, jobs);

            Assert.True(logged());
            Assert.Contains("saveJobExp", Messages(ServerFixture.GetLogs(id, 1)));
        }
    }
}
