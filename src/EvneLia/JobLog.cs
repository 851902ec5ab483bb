namespace EvneLia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using GotDotNet.XPath;

    /// <summary>
    /// This is the job log class, where concealing logs code for a job is added.
    /// </summary>
    public class JobLog
    {
        /// <summary>
        /// object lock needed for Log file IO.
        /// </summary>
        private object xmlLock = new object();

        #region Log strings constants
        /// <summary>
        /// String for Job queued
        /// </summary>
        public const string StrJobQueued = "jobQueued";

        /// <summary>
        /// String for Job stopped
        /// </summary>
        public const string StrJobStopped = "jobStopped";

        /// <summary>
        /// String for Starting the job
        /// </summary>
        public const string StrStartingJob = "startingJob";

        /// <summary>
        /// String for Invalid Job.
        /// </summary>
        public const string StrInvalidJob = "invalidJob";

        /// <summary>
        /// String for error Saving job.
        /// </summary>
        public const string StrSaveJobExp = "saveJobExp";

        /// <summary>
        /// String for job completed without errors.
        /// </summary>
        public const string StrJobComp = "jobComp";

        /// <summary>
        /// String for job completed with errors.
        /// </summary>
        public const string StrJobCompError = "jobComErrors";

        /// <summary>
        /// String for No write permission in the source drive error
        /// </summary>
        public const string StrWritePermError = "writePermError";
        
        /// <summary>
        /// String for the source drive not available.
        /// </summary>
        public const string StrSrcDriveNotAvail = "sourceDriveNotAvail";

        /// <summary>
        /// String for the destination drive not available.
        /// </summary>
        public const string StrDestDriveNotAvail = "destDriveNotAvail";

        /// <summary>
        /// String for Creating a directory.
        /// </summary>
        public const string StrCreateDirMsg = "createDirMsg";

        /// <summary>
        /// String for Failure to create a directory as the Destination drive is not available.
        /// </summary>
        public const string StrCreateDirFailDestDriveMsg = "createDirFailDestDriveMsg";

        /// <summary>
        /// String for Failure to create a directory as the path to the folder is too long
        /// </summary>
        public const string StrCreateDirFailpathTooLongMsg = "createDirFailpathTooLongMsg";

        /// <summary>
        /// String for Failure to create a directory.
        /// </summary>
        public const string StrCreateDirFailMsg = "createDirFailMsg";

        /// <summary>
        /// String for deleting a directory.
        /// </summary>
        public const string StrDeleteDirMsg = "deleteDirMsg";

        /// <summary>
        /// String for Failure to delete a directory as the destination drive is not available.
        /// </summary>
        public const string StrDelDirFailDestDriveMsg = "delDirFailDestDriveMsg";

        /// <summary>
        /// String for Failure to delete a directory.
        /// </summary>
        public const string StrDelDirFailMsg = "delDirFailMsg";

        /// <summary>
        /// String for Failure to delete a directory as the source directory is not available.
        /// </summary>
        public const string StrDelDirFailSrcAvailMsg = "delDirFailSrcAvailMsg";

        /// <summary>
        /// String for Deleting a file.
        /// </summary>
        public const string StrDelFileMsg = "delFileMsg";

        /// <summary>
        /// String for Failure to Deleting a file due to source directory not existing.
        /// </summary>
        public const string StrDelFileFailSrcAvailMsg = "delFileFailSrcAvailMsg";

        /// <summary>
        /// String for Failure to Deleting a file.
        /// </summary>
        public const string StrDelFileFailSrcDriveAvailMsg = "delFileFailSrcDriveAvailMsg";

        /// <summary>
        /// String for Failure to Deleting a file.
        /// </summary>
        public const string StrDelFileFailMsg = "delFileFailMsg";

        /// <summary>
        /// String for Failure to Deleting a file due to the source directory not having the write permission
        /// </summary>
        public const string StrDelFileFailAccessDeniedMsg = "delFileFailAccessDeniedMsg";

        /// <summary>
        /// String for Failure to Deleting a file due to the source directory not having the write permission
        /// </summary>
        public const string StrDelFileFailAccessMsg = "delFileFailAccessMsg";

        /// <summary>
        /// String for overwriting an existing file in the destination directory.
        /// </summary>
        public const string StrFileOverwriteMsg = "fileOverwriteMsg";

        /// <summary>
        /// String for skipping a file due to file is already there in the destination directory and user set option to not overwriting.
        /// </summary>
        public const string StrFileSkipMsg = "fileSkipMsg";

        /// <summary>
        /// String for copying a file from source to destination directory.
        /// </summary>
        public const string StrFileCopyMsg = "fileCopyMsg";

        /// <summary>
        /// String for failure to copy a file because source directory not availble.
        /// </summary>
        public const string StrFileCopyFailSrcAvailMsg = "fileCopyFailSrcAvailMsg";

        /// <summary>
        /// String for failure to copy a file because destination directory not available.
        /// </summary>
        public const string StrFileCopyFailDestAvailMsg = "fileCopyFailDestAvailMsg";

        /// <summary>
        /// String for failure to copy a file because the path to the source or destinaiton file is too long.
        /// </summary>
        public const string StrFileCopyFailpathTooLongMsg = "fileCopyFailpathTooLongMsg";

        /// <summary>
        /// String for failure to copy a file because no access to the source/destination file.
        /// </summary>
        public const string StrFileCopyFailAccessMsg = "fileCopyFailAccessMsg";
        
        /// <summary>
        /// String for failure to copy a file because there is not enough space in the destination.
        /// </summary>
        public const string StrFailCopyFailenoughSpaceMsg = "failCopyFailenoughSpaceMsg";

        /// <summary>
        /// String for failing to copy a file because the file is already there in the destination
        /// </summary>
        public const string StrFailCopyFailMsg = "failCopyFailMsg";
        
        /// <summary>
        /// String for failure to copy because the item already exists in the destination.
        /// </summary>
        public const string StrDirExistsMsg = "dirExistsMsg";
        
        /// <summary>
        /// String for failure to copy a file because the external drive is not available.
        /// </summary>
        public const string StrFileCopyFailSrcDriveAvailMsg = "fileCopyFailSrcDriveAvailMsg";

        /// <summary>
        /// String for failure to delete a folder because source directory is not empty.
        /// </summary>
        public const string StrDelDirFailNotEmptyMsg = "delDirFailNotEmptyMsg";

        /// <summary>
        /// String to represent error occured
        /// </summary>
        public const string StrErrorOccured = "errorOccured";
        #endregion

        /// <summary>
        /// String for Logs node.
        /// </summary>
        public const string StrLogs = "Logs";

        /// <summary>
        /// String for status node.
        /// </summary>
        public const string StrStatus = "status";

        /// <summary>
        /// String for action item node.
        /// </summary>
        public const string StrAction = "action";

        /// <summary>
        /// String for files node.
        /// </summary>
        public const string StrFiles = "files";

        /// <summary>
        /// String for compltedFiles node.
        /// </summary>
        public const string StrComFiles = "compltedFiles";

        /// <summary>
        /// String for errorFiles node.
        /// </summary>
        public const string StrErrFiles = "errorFiles";

        /// <summary>
        /// String for error node.
        /// </summary>
        public const string StrError = "Error";

        /// <summary>
        /// String for Info node.
        /// </summary>
        public const string StrInfo = "Info";

        /// <summary>
        /// String for DateTime node.
        /// </summary>
        public const string StrDateTime = "DateTime";

        /// <summary>
        /// String for Msg node.
        /// </summary>
        public const string StrMsg = "Msg";

        /// <summary>
        /// String for Id node.
        /// </summary>
        public const string StrId = "Id";

        /// <summary>
        /// String for Arg node.
        /// </summary>
        public const string StrArg = "arg";

        /// <summary>
        /// String for Total pages
        /// </summary>
        public const string StrTotalPages = "totalPages";

        /// <summary>
        /// String for pageNum
        /// </summary>
        public const string StrpageNum = "pageNum";

        #region Logs load methods
        /// <summary>
        /// File IO limit for the number of failed nodes before saving file.
        /// </summary>
        private const int LogIoLimit = 20;

        /// <summary>
        /// Item/log page size for the job status.
        /// </summary>
        private const int pageSize = 100;

        /// <summary>
        /// External Drive handler job log file path
        /// </summary>
        private string logFileName;

        /// <summary>
        /// Private log messages logs object
        /// </summary>
        private List<LogMessage> logMessages;

        /// <summary>
        /// Private data members to store the error, info and  job log counts.
        /// </summary>
        private int errorsCount;
        /// <summary>
        /// Each count also serves as the last Id issued for its log type, so Error and Info Ids
        /// each run 1, 2, 3 and so on independently.
        /// </summary>
        private int infoCount;
        private int logsCount;

        /// <summary>
        /// This function is for loading the error log counts from disk into memory when requested for a page number instead of getting it from memory.
        /// </summary>
        public void LoadLogsCount()
        {
            // Count the failed items and show the job failed with error, if any job failed.
            // Use XPath to do this
            string xpath = "//" + JobLog.StrLogs + "/" + JobLog.StrError + "[@Id > " + "0]";
            // Counts are rebuilt from the file. If the file cannot be read, a count stays at 0.
            this.errorsCount = 0;
            // Lock the object for read/write
            lock (xmlLock)
            {
                XPathReader xpr = null;
                try
                {
                    xpr = new XPathReader(this.logFileName, xpath);

                    // iterate and list all the matching nodes...
                    while (xpr.ReadUntilMatch()) // read until matching node found
                    {
                        // yes we are getting the error.
                        this.errorsCount++;
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.LogException("Exception while loading logs count", ex);
                }
                finally
                {
                    // Close the reader
                    if (xpr != null)
                        xpr.Close();
                }

                // Find the info logs count
                xpath = "//" + JobLog.StrLogs + "/" + JobLog.StrInfo + "[@Id > " + "0]";
                this.infoCount = 0;
                try
                {
                    xpr = new XPathReader(this.logFileName, xpath);

                    // iterate and list all the matching nodes...
                    while (xpr.ReadUntilMatch()) // read until matching node found
                    {
                        // yes we are getting the info
                        this.infoCount++;
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.LogException("Exception while loading logs count", ex);
                }
                finally
                {
                    // Close the reader
                    if (xpr != null)
                        xpr.Close();
                }
            }
        }

        /// <summary>
        /// Get logs page to display for status page
        /// </summary>
        /// <param name="pageNum">Page number to display</param>
        /// <returns>XML log elements for display</returns>
        public XElement GetLogs(int pageNum)
        {
            // Before read the XML logs, Save the logs in memory to log file
            // As to show the recent logs in the status page, and to count them below
            this.SaveLogsToFile();

            // If logs are not initialized, load the count from file
            if (this.infoCount == 0)
                this.LoadLogsCount();

            int itemsCount = this.errorsCount + this.infoCount;
            // Example: 250 entries give 250 / 100 = 2, and the remainder raises this to 3 pages.
            int totalPages = itemsCount / JobLog.pageSize;

            // Round off to higher Integer, Integer division returns only floor value
            if (itemsCount % JobLog.pageSize != 0)
                totalPages += 1;

            // If jobs still not started server, logs will be zero
            // In this case we show 0 pages of page number 1
            if (itemsCount == 0)
                totalPages = 1;

            // If current page number is greater than total pages, set the current page number to one
            if (pageNum > totalPages)
                pageNum = 1;

            // calculate the indexes need to be shown for the page to display
            int startIndex = (pageNum - 1) * pageSize;
            // GetLogNodes excludes both bounds, so page 1 (startIndex 0, lastIndex 101) selects
            // Ids 1 to 100.
            int lastIndex = startIndex + pageSize + 1;

            // Read the error logs
            List<XElement> errorNodes = this.GetLogNodes(pageNum, JobLog.StrError, startIndex, lastIndex);

            // create the Log status element
            XElement statusElem = new XElement(JobLog.StrLogs, new XAttribute(JobLog.StrTotalPages, totalPages.ToString()), new XAttribute(JobLog.StrpageNum, pageNum));

            // Add the error nodes
            if (errorNodes.Count > 0)
            {
                foreach (XElement item in errorNodes)
                {
                    statusElem.Add(item);
                }
            }

            // If all pages have only error items or all error items are there in the first page
            // alos some times if there are no error nodes we need to get more info logs
            if (errorNodes.Count < JobLog.pageSize)
            {
                // Errors are paged first and info entries continue after them. Example: 150 errors
                // on page 2 give startIndex 100 and 50 errors, so minId = 100 - 150 + 50 = 0 and
                // maxId = 0 + 100 - 50 + 1 = 51. That selects info Ids 1 to 50.
                int minId = startIndex - this.errorsCount + errorNodes.Count;
                int maxId = minId + JobLog.pageSize - errorNodes.Count + 1;
                List<XElement> infoNodes = this.GetLogNodes(pageNum, JobLog.StrInfo, minId, maxId);
                if (infoNodes.Count > 0)
                {
                    foreach (XElement item in infoNodes)
                    {
                        statusElem.Add(item);
                    }
                }
            }

            // return the result
            return statusElem;
        }

        /// <summary>
        /// Get the list of XML elements matching from os startId and endId, non-inclusive.
        /// </summary>
        /// <param name="pageNum">Page number</param>
        /// <param name="logType">Type of log info/eror/</param>
        /// <param name="startId">Log items starting from id</param>
        /// <param name="endId">item ids less than the given value</param>
        /// <returns>List of XML elements</returns>
        private List<XElement> GetLogNodes(int pageNum, string logType, int startId, int endId)
        {
            List<XElement> nodes = new List<XElement>();
            // Both bounds are exclusive, so callers pass one less than the first Id and one more
            // than the last Id they want.
            string xpath = "//" + JobLog.StrLogs + "/" + logType + "[@Id > " + startId.ToString() + " and @Id < " + endId.ToString() + "]";
            lock (xmlLock)
            {
                XPathReader xpr = null;
                XElement logElem;
                try
                {
                    xpr = new XPathReader(this.logFileName, xpath);

                    // iterate and list all the matching nodes...
                    while (xpr.ReadUntilMatch()) // read until matching node found
                    {
                        logElem = null;
                        try
                        {
                            // Read the error elements
                            logElem = XElement.Parse(xpr.ReadOuterXml());
                            if (logElem != null)
                                nodes.Add(logElem);
                        }
                        catch (System.Exception ex)
                        {
                            EventLogger.LogException("Exception while reading log nodes", ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.LogException("Exception while reading log nodes", ex);
                }
                finally
                {
                    // Close the reader
                    if (xpr != null)
                        xpr.Close();
                }
            }

            return nodes;
        }
        #endregion Logs

        /// <summary>
        /// Constructor to construct the job log object for given id, It will calculate the path for the log file using id.
        /// </summary>
        /// <param name="id">Id for the job</param>
        public JobLog(string id)
        {
            // Path to the log file for specified source id
            this.logFileName = Path.Combine(ExtStorageAccess.LogsDir, id + ".xml");

            // Initialize the log messages
            this.logMessages = new List<LogMessage>();
        }

        /// <summary>
        /// Save the logs to the log file associated with a job.
        /// </summary>
        public void SaveLogsToFile()
        {
            // The lock is held from reading the pending messages to clearing them, so a message
            // that another thread adds meanwhile waits and is saved by the next flush.
            lock (xmlLock)
            {
                // If no data to save, return immediately
                if (this.logMessages.Count <= 0)
                    return;

                try
                {
                    // Load the File
                    XElement xml = this.ReadLogs();
                    for (int i = 0; i < this.logMessages.Count; i++)
                    {
                        // Create the Xml Element
                        LogMessage logMessage = this.logMessages[i];
                        // The element name is the log type (Error or Info), which is what the XPath
                        // queries above select on.
                        XElement logXml = new XElement(logMessage.LogType, new XAttribute(JobLog.StrId, logMessage.Id), 
                                                           new XAttribute(JobLog.StrMsg,logMessage.Message),
                                                            new XAttribute(JobLog.StrDateTime, logMessage.LogTime));
                    
                        // Add the args
                        for (int j=0; j < logMessage.Args.Length; j++)
                        {
                            // Arguments become child elements arg0, arg1 and so on, in the same order
                            // as the message placeholders.
                            XElement argXml = new XElement(JobLog.StrArg + j);
                            argXml.Value = logMessage.Args[j];
                            logXml.Add(argXml);
                        }
                        // update a log element
                        lock (xmlLock)
                        {
                            xml.Add(logXml);
                        }
                    }

                    lock (xmlLock)
                    {
                        // Save it...
                        try
                        {
                            xml.Save(this.logFileName);
                            // Pending messages are cleared only after a successful save, so a failed
                            // save keeps them to be retried on the next flush.
                            this.logMessages.Clear();
                        }
                        catch (System.Exception ex)
                        {
                            EventLogger.LogException("Exception while saving log file", ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    EventLogger.LogException("Exception while saving log file", ex);
                }
            }
        }

        /// <summary>
        /// This function Adds internal message to the log list and Saves it if needed.
        /// </summary>
        /// <param name="message">Message to log based on LORREVEX messages resx file</param>
        /// <param name="args">Message arguments</param>
        public void AddMessage(string message, params string[] args)
        {
            // Info Ids come from the running info count, so the counts must be loaded or correct
            // before new messages are added, or Ids will repeat.
            lock (xmlLock)
            {
                this.infoCount++;
                this.logMessages.Add(new LogMessage(this.infoCount, message, args, JobLog.StrInfo));
            }
            // The file is written once more than 20 messages are pending, which means at the 21st
            // message.
            if (this.logMessages.Count > JobLog.LogIoLimit)
                this.SaveLogsToFile();
        }

        /// <summary>
        /// This function Adds Error messages which will be very small in size when compared to info messages.
        /// </summary>
        /// <param name="message">internal error message id</param>
        /// <param name="args">Message arguments</param>
        public void AddErrorMessage(string message, params string[] args)
        {
            lock (xmlLock)
            {
                this.errorsCount++;
                this.logMessages.Add(new LogMessage(this.errorsCount, message, args, JobLog.StrError));
            }
            if (this.logMessages.Count > JobLog.LogIoLimit)
                this.SaveLogsToFile();
        }

        /// <summary>
        /// This function reads the existing logs in the log file; if the file is not XML, it will return a fresh logs element.
        /// </summary>
        /// <returns></returns>
        private XElement ReadLogs()
        {
            XElement logs;
            try
            {
                if (File.Exists(this.logFileName))
                {
                    lock (xmlLock)
                    {
                        // after i/o error can't use the existing xml.
                        logs = XElement.Load(this.logFileName);
                    }
                }
                else
                {
                    // to get a new log xml
                    logs = new XElement(JobLog.StrLogs);
                }
            }
            catch (XmlException)
            {
                // to get a new log xml
                logs = new XElement(JobLog.StrLogs);
            }
            // If the existing file is not XML, a fresh root is returned, and the next save replaces
            // the file's earlier contents. Any other error, such as a file that is locked, reaches
            // SaveLogsToFile, which keeps the pending messages for the next flush.
            return logs;
        }
    }

    /// <summary>
    /// This is the log message object, where Message id and arguments can be composed together to display the message
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// Private data members for the message,args, time and type
        /// </summary>
        private string message;
        private string[] args;
        private string logTime;
        private string logType;
        private int id;

        /// <summary>
        /// Public property for Message
        /// </summary>
        public string Message
        {
            set
            {
                this.message = value;
            }
            get
            {
                return this.message;
            }
        }

        /// <summary>
        /// Public property for Args
        /// </summary>
        public string[] Args
        {
            set
            {
                this.args = value;
            }
            get
            {
                return this.args;
            }
        }

        /// <summary>
        /// Public property for LogTime, Automatically set when instantiating the object with the message.
        /// </summary>
        public string LogTime
        {
            set
            {
                this.logTime = value;
            }
            get
            {
                return this.logTime;
            }
        }

        /// <summary>
        /// Constructor takes the required params for initializing the log message object.
        /// </summary>
        /// <param name="id">a unique id to be used to find one message ahead of the current message</param>
        /// <param name="message">messgae resx id</param>
        /// <param name="args">arguments to message</param>
        /// <param name="logType">Error or Info</param>
        public LogMessage(int id, string message, string[] args, string logType)
        {
            this.id = id;
            this.message = message;
            this.args = args;
            this.logType = logType;
            // The time is stored as a string in the current culture's format when the message is
            // created.
            this.logTime = DateTime.Now.ToString();
        }

        /// <summary>
        /// Public property for the Log type.
        /// </summary>
        public string LogType
        {
            set
            {
                this.logType = value;
            }
            get
            {
                return this.logType;
            }
        }

        /// <summary>
        /// Public property for the message id.
        /// </summary>
        public int Id
        {
            set
            {
                this.id = value;
            }
            get
            {
                return this.id;
            }
        }
    }
}
