/*
 * Runs copy, move, delete and create-folder jobs on disk paths. It logs each step to an optional
 * JobLog and keeps running tallies of completed and failed items that the caller reads afterwards.
 * The job-level methods sit on top of CheckDir, CopyFile, FileCopy, DeleteFile and DeleteDir.
 * Those lower methods return false for failures they handle and log, and rethrow when a directory,
 * drive or disk space is gone, which ends the job. Setting the shared IsStop flag makes running
 * loops and later calls return early without counting errors. A counter of started items raises
 * SaveJobEventHandler every saveFileCount items so that progress can be saved.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;


namespace EvneLia
{
    /// <summary>
    /// One instance holds the state for a whole job. The operations only ever raise completedFiles
    /// and errorFiles and only ever set errorOccured to true, so nothing clears them between jobs
    /// except the constructor and the setters.
    /// </summary>
    public class ExtStorageIO
    {

        /// <summary>
        /// These HRESULT values are compared with Marshal.GetHRForException on caught exceptions in
        /// DeleteFile and CopyFile. The result picks the log message and, in CopyFile, whether to
        /// rethrow. The unchecked cast is needed because the literals are larger than int.MaxValue.
        /// </summary>
        private const int errAnotherProcess = unchecked((int)0x80070020);
        private const int errNotEnoughSpace = unchecked((int)0x80070070);
        private const int errAccessDenied = unchecked((int)0x80070005);
        private const int errWrongDisk = unchecked((int)0x80070022);
        private const int errFindPartFile = unchecked((int)0x80070003);
        private const int errResNotAvail = unchecked((int)0x80070037);

        /// <summary>
        /// FileCopy allocates this copy buffer at 1 MiB on its first use and reuses it for every
        /// later copy by this instance. Dispose drops it, and the next FileCopy allocates it again.
        /// </summary>
        private byte[] bytes;
        /// <summary>
        /// This is the threshold for SaveFileCounts. When fileCount reaches 20, the save event
        /// fires and fileCount starts again from 0.
        /// </summary>
        private int saveFileCount = 20;
        // log the errors and messages
        private JobLog log;

        // this variable keeps the file count copied/moved/deleted so far
        private int fileCount;

        // this is used to save the information once in a while
        public SaveJobEvent SaveJobEventHandler;

        // flag used to keep the status of copy/move/delete
        private bool errorOccured;
        /// <summary>
        /// Log may stay null. Every logging site checks it first, so operations still run without a
        /// log but record nothing.
        /// </summary>
        public JobLog Log
        {
            get
            {
                return log;
            }
            set
            {
                log = value;
            }
        }
        /// <summary>
        /// Failures set this flag to true, but no method in this class sets it back to false.
        /// </summary>
        public bool ErrorOccured
        {
            get
            {
                return errorOccured;
            }
            set
            {
                errorOccured = value;
            }
        }
        // number of files completed so far
        private long completedFiles;
        /// <summary>
        /// Only the job-level methods (DeleteDirWithContents, CopyDir, MoveFile, MoveDir, CreateDir
        /// and the two Task methods) raise this count. CopyFile, DeleteFile, CheckDir and DeleteDir
        /// never change it.
        /// </summary>
        public long CompletedFiles
        {
            get
            {
                return completedFiles;
            }
            set
            {
                completedFiles = value;
            }
        }
        // number of files come up with a error
        private long errorFiles;
        /// <summary>
        /// Every increment of this count is skipped while isStop is set. An item abandoned because
        /// of a stop is therefore not counted as an error.
        /// </summary>
        public long ErrorFiles
        {
            get
            {
                return errorFiles;
            }
            set
            {
                errorFiles = value;
            }
        }

        private bool isStop;
        /// <summary>
        /// Each public operation reads this flag on entry, and every loop in this class reads it
        /// between items. FileCopy also reads it between 1 MiB blocks and throws away the partial
        /// output when it is set.
        /// </summary>
        public bool IsStop
        {
            get
            {
                return isStop;
            }
            set
            {
                isStop = value;
            }
        }
        private Preferences userPreferences;
        public Preferences UserPreferences
        {
            get
            {
                return userPreferences;
            }
            set
            {
                userPreferences = value;
                // Assigning a non-null value calls Load at once, so OverwriteFile is current
                // before CopyFile, MoveFile and MoveDir read it. When the value is null, CopyFile
                // skips its existing-file check and overwrites, while MoveFile and MoveDir treat
                // overwriting as off.
                if (userPreferences != null)
                {
                    userPreferences.Load();
                }
            }
        }
        public ExtStorageIO()
        {
            // Only the counters and the flag get a starting value here. Log, UserPreferences and
            // SaveJobEventHandler stay null until the caller assigns them.
            errorOccured = false;
            completedFiles = 0;
            errorFiles = 0;
        }
        /// <summary>
        /// The callback takes no arguments, so a handler has to read progress such as
        /// CompletedFiles from this instance itself.
        /// </summary>
        public delegate void SaveJobEvent();
        /// <summary>
        /// Function to create a folder when it doesn't exist
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="notifyDirExists"></param>
        /// <returns></returns>
        public bool CheckDir(string dir, bool notifyDirExists)
        {
            // When stopped, the method returns before touching the disk. Callers check isStop
            // again before counting, so this false is not recorded as an error.
            if (isStop)
            {
                return false;
            }
            // Trailing backslashes are trimmed so that LastIndexOf finds the separator in front of
            // the last folder name. For example, "D:\Backup\Photos\" becomes "D:\Backup\Photos"
            // and splits into dirName "Photos" and parent "D:\Backup".
            dir = dir.TrimEnd(new char[] { '\\' });
            // in case of root, append a '\'
            if (dir.EndsWith(":"))
            {
                // A bare drive such as "E:" becomes "E:\" so that the root is checked and created.
                // For that root, lastslash is 2, dirName is empty, and the parent "E:" gets its
                // backslash back a few lines below.
                dir = dir + @"\";
            }
            // A string without any backslash gives lastslash -1. Substring(0, -1) then throws
            // ArgumentOutOfRangeException outside the try block, so callers have to pass a rooted
            // path.
            int lastslash = dir.LastIndexOf(Path.DirectorySeparatorChar);
            string dirName = dir.Substring(lastslash + 1, dir.Length - lastslash - 1);
            string destDir = dir.Substring(0, lastslash);
            // The parent path is used only as an argument to the log messages.
            if (destDir.EndsWith(":"))
            {
                destDir = destDir + @"\";
            }
            try
            {
                // The directory is created only when it is missing, and CreateDirectory also
                // creates any missing parent folders. An existing folder is logged only when
                // notifyDirExists is set, which CopyFile turns off so that the folder is not
                // reported once per file.
                if (!Directory.Exists(dir))
                {
                    if (log != null)
                    {
                        log.AddMessage(JobLog.StrCreateDirMsg, new string[] { dirName, destDir });
                    }
                    // safe to create the directory                        
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    // folder already present
                    if (notifyDirExists && (log != null))
                    {
                        log.AddMessage(JobLog.StrDirExistsMsg, new string[] { dirName, destDir });
                    }
                }
            }
            catch (DirectoryNotFoundException dnfEx)
            {
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrCreateDirFailDestDriveMsg, new string[] { dirName, destDir });
                }
                throw;
            }
            catch (PathTooLongException ex)
            {
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrCreateDirFailpathTooLongMsg, new string[] { dirName, destDir });
                }
                return false;
            }
            catch (IOException ioEx)
            {
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrCreateDirFailMsg, new string[] { dirName, destDir });
                }
                return false;
            }
            catch (Exception ex)
            {
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrCreateDirFailMsg, new string[] { dirName, destDir });
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Fucntion to Delete folder
        /// </summary>
        /// <param name="targetDir"></param>
        /// <returns></returns>
        public bool DeleteDir(string targetDir)
        {
            if (isStop)
            {
                return false;
            }
            // The path is split the same way as in CheckDir. Here the parent path is also compared
            // with the share roots below.
            targetDir = targetDir.TrimEnd(new char[] { '\\' });
            if (targetDir.EndsWith(":"))
            {
                targetDir = targetDir + @"\";
            }
            int lastslash = targetDir.LastIndexOf(Path.DirectorySeparatorChar);
            string dirName = targetDir.Substring(lastslash + 1, targetDir.Length - lastslash - 1);
            string destDir = targetDir.Substring(0, lastslash);
            if (destDir.EndsWith(":"))
            {
                destDir = destDir + @"\";
            }
            if (Directory.Exists(targetDir))
            {
                try
                {
                    // Only an empty directory is removed. A directory that still has content is
                    // logged and makes the method return false. That is why DeleteDirWithContents
                    // empties the folder first and MoveDir calls this only after every child has
                    // moved.
                    if (Directory.GetFiles(targetDir).Length == 0 && Directory.GetDirectories(targetDir).Length == 0)
                    {
                        // When the parent is SharesDirPath or its users folder, the target is a
                        // top-level share or a user's share. In that case nothing is deleted or
                        // logged, yet the method still returns true. The comparison ignores case
                        // but otherwise needs the same spelling as the trimmed parent path.
                        if (!destDir.Equals(ExtStorageAccess.SharesDirPath, StringComparison.InvariantCultureIgnoreCase) && !destDir.Equals(Path.Combine(ExtStorageAccess.SharesDirPath, ExtStorageAccess.UsersDirName), StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (log != null)
                            {
                                log.AddMessage(JobLog.StrDeleteDirMsg, new string[] { dirName, destDir });
                            }

                            DirectoryInfo tmpDir = new DirectoryInfo(targetDir);
                            // The attributes are cleared before Delete(false) so that a read-only
                            // flag cannot block removing the empty folder.
                            tmpDir.Attributes = FileAttributes.Normal;
                            tmpDir.Delete(false);
                        }
                    }
                    else
                    {
                        errorOccured = true;
                        if (log != null) { log.AddErrorMessage(JobLog.StrDelDirFailNotEmptyMsg, new string[] { dirName, destDir }); }
                        return false;
                    }
                }
                catch (DirectoryNotFoundException dnfEx)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrDelDirFailDestDriveMsg, new string[] { dirName, destDir });
                    }
                    // A vanished directory or drive is rethrown so the job stops. Any other
                    // exception counts as a single failed folder.
                    throw;
                }
                catch (Exception ex)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrDelDirFailMsg, new string[] { dirName, destDir });
                    }
                    return false;
                }
            }
            else
            {
                // A missing directory counts as a failure here, whereas CheckDir creates one that
                // is missing.
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrDelDirFailSrcAvailMsg, new string[] { dirName, destDir });
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Function to delete folder with its whole contents.
        /// </summary>
        /// <param name="targetDir"></param>
        /// <returns></returns>
        public bool DeleteDirWithContents(string targetDir)
        {
            if (isStop)
            {
                return false;
            }
            // Files are deleted first, then subfolders depth first, then the folder itself through
            // DeleteDir. If any file fails, the folder is not empty, so DeleteDir fails for it and
            // then for each ancestor, adding one error per level.
            bool deleted = false;
            if (Directory.Exists(targetDir))
            {
                // delete all files in this directory
                foreach (string filePath in Directory.GetFiles(targetDir))
                {
                    if (isStop)
                    {
                        return false;
                    }
                    // Each deleted file and each deleted folder adds one to completedFiles. For
                    // example, a folder holding 3 files and 1 empty subfolder adds 5 when
                    // everything succeeds.
                    if (this.DeleteFile(filePath))
                    {
                        completedFiles++;
                    }
                    else
                    {
                        if (!isStop)
                        {
                            errorFiles++;
                        }
                    }
                }
                // delete all dirs in this directory
                foreach (string subDir in Directory.GetDirectories(targetDir))
                {
                    if (isStop)
                    {
                        return false;
                    }
                    // The result of the recursive call is not used. A failure shows up through the
                    // counters and through the parent's emptiness check in DeleteDir.
                    this.DeleteDirWithContents(subDir);
                }
            }
            // This call also runs when the folder was missing from the start, so DeleteDir logs
            // that case and it counts as one error.
            deleted = this.DeleteDir(targetDir);
            if (deleted)
            {
                completedFiles++;
            }
            else
            {
                if (!isStop)
                {
                    errorFiles++;
                }
            }
            return deleted;
        }
        /// <summary>
        ///  func to save file counts onc in while
        /// </summary>
        private void SaveFileCounts()
        {
            // DeleteFile, CopyFile, CopyDir and MoveDir raise fileCount. With the threshold at 20,
            // the twentieth such call fires the handler and sets the count back to 0. The count is
            // reset even when no handler is attached.
            if (fileCount >= saveFileCount)
            {
                if (this.SaveJobEventHandler != null) { SaveJobEventHandler(); }
                fileCount = 0;
            }

        }
        /// <summary>
        /// Function to delete the Files
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool DeleteFile(string filePath)
        {
            // The item is counted before the stop check, so calls made after a stop still move the
            // save counter forward.
            fileCount++;
            SaveFileCounts();
            if (isStop)
            {
                return false;
            }
            string fileName = Path.GetFileName(filePath);
            string destDir = Path.GetDirectoryName(filePath);
            try
            {
                // check if source file is available
                if (File.Exists(filePath))
                {
                    if (log != null) { log.AddMessage(JobLog.StrDelFileMsg, new string[] { fileName, destDir }); }
                    // The attributes are cleared first because File.Delete refuses files marked
                    // read-only.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    // Each deletion is followed by a 100 ms pause. Deleting 1,000 files therefore
                    // takes at least 100 seconds.
                    System.Threading.Thread.Sleep(100);
                }
                else
                {
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrDelFileFailSrcAvailMsg, new string[] { fileName, destDir });
                    }
                    errorOccured = true;
                    return false;
                }
            }
            catch (DirectoryNotFoundException dnfEx)
            {
                // A missing folder or drive is rethrown so the job stops. The other catches return
                // false so the caller counts the file and continues.
                errorOccured = true;
                if (log != null)
                {
                    log.AddErrorMessage(JobLog.StrDelFileFailSrcDriveAvailMsg, new string[] { fileName, destDir });
                }
                throw;
            }
            catch (IOException ioEx)
            {
                errorOccured = true;
                if (log != null)
                {
                    // The HRESULT only chooses the log message, either "in use by another process"
                    // or a general failure. Both cases return false.
                    int errCode = Marshal.GetHRForException(ioEx);
                    if (errCode == errAnotherProcess)
                    {
                        log.AddErrorMessage(JobLog.StrDelFileFailAccessMsg, new string[] { fileName, destDir });
                    }
                    else
                    {
                        log.AddErrorMessage(JobLog.StrDelFileFailMsg, new string[] { fileName, destDir });
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                errorOccured = true;
                if (log != null)
                {
                    // An UnauthorizedAccessException is not an IOException, so it reaches this
                    // catch. Here errAccessDenied selects the access-denied message.
                    int errCode = Marshal.GetHRForException(ex);
                    if (errCode == errAccessDenied)
                    {
                        log.AddErrorMessage(JobLog.StrDelFileFailAccessDeniedMsg, new string[] { fileName, destDir });
                    }
                    else
                    {
                        log.AddErrorMessage(JobLog.StrDelFileFailMsg, new string[] { fileName, destDir });
                    }
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Func to Copy Directory.
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="destDir"></param>
        public void CopyDir(string sourceDir, string destDir)
        {
            // The folder itself counts toward the save threshold, and each of its files counts
            // again inside CopyFile.
            fileCount++;
            SaveFileCounts();
            if (isStop)
            {
                return;
            }
            // create the dir first
            string newDestDir = Path.Combine(destDir, Path.GetFileName(sourceDir));
            if (CheckDir(newDestDir, true))
            {
                // Timestamps and attributes are copied before the contents. If this fails, it is
                // written to the event log and does not stop the copy.
                this.SetDirAttributes(sourceDir, newDestDir);
                // The folder counts as one completed item. A folder with 2 files and no subfolders
                // therefore adds 3 when everything succeeds.
                completedFiles++;
                // get files from the source and copy to the dest
                foreach (string fPath in Directory.GetFiles(sourceDir))
                {
                    if (this.isStop)
                    {
                        return;
                    }
                    // CopyFile calls CheckDir on newDestDir again for every file, with
                    // notifyDirExists off so the folder is not logged each time.
                    bool successFlag = CopyFile(fPath, newDestDir);
                    if (!isStop)
                    {
                        if (successFlag)
                        {
                            completedFiles++;
                        }
                        else
                        {
                            if (!isStop)
                            {
                                errorFiles++;
                            }
                        }
                    }
                    // This 100 ms pause per file comes on top of the time spent copying.
                    System.Threading.Thread.Sleep(100);
                }
                // get directories from the source and copy there too
                foreach (string dPath in Directory.GetDirectories(sourceDir))
                {
                    if (isStop)
                    {
                        return;
                    }
                    // Subfolders are copied after all the files of this folder. Exceptions
                    // rethrown from deeper levels are not caught here and end the whole copy.
                    CopyDir(dPath, newDestDir); // go recursive
                }
            }
            else
            {
                // If the destination folder cannot be created, the whole subtree is skipped and
                // counted as a single error.
                if (!isStop)
                {
                    errorFiles++;
                }
            }
        }
        /// <summary>
        /// func to set directory attributes
        /// </summary>
        /// <param name="srcDirPath"></param>
        /// <param name="destDirPath"></param>
        private void SetDirAttributes(string srcDirPath, string destDirPath)
        {
            try
            {
                DirectoryInfo srcDir = new DirectoryInfo(srcDirPath);
                DirectoryInfo destDir = new DirectoryInfo(destDirPath);
                // Timestamps are set only when both folders exist. A failure while setting them
                // goes to the outer catch, which writes to EventLogger rather than the job log and
                // leaves errorOccured unchanged. Only a failure to set the attributes sets
                // errorOccured.
                if (srcDir.Exists && destDir.Exists)
                {
                    destDir.CreationTime = srcDir.CreationTime;
                    destDir.LastWriteTime = srcDir.LastWriteTime;
                    try
                    {
                        destDir.Attributes = srcDir.Attributes;
                    }
                    catch
                    {
                        errorOccured = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogException("Exception while settings attributes to directory " + destDirPath, ex);
            }
        }
        /// <summary>
        /// func to Copy the Files.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="destDir"></param>
        /// <returns></returns>
        public bool CopyFile(string filePath, string destDir)
        {
            // The file counts toward the save threshold before the stop check.
            fileCount++;
            SaveFileCounts();
            if (isStop)
            {
                return false;
            }
            // create the destination folder when needed
            if (CheckDir(destDir, false))
            {
                string fileName = Path.GetFileName(filePath);
                string dirName = Path.GetDirectoryName(filePath);
                string destFilePath = Path.Combine(destDir, fileName);
                try
                {
                    // check if dest file is present
                    if (userPreferences != null && File.Exists(destFilePath))
                    {
                        if (userPreferences.OverwriteFile)
                        {
                            if (log != null) { log.AddMessage(JobLog.StrFileOverwriteMsg, new string[] { fileName, destDir, dirName }); }
                        }
                        else
                        {
                            if (log != null) { log.AddMessage(JobLog.StrFileSkipMsg, new string[] { fileName, destDir }); }
                            return true;
                        }
                    }
                    else
                    {
                        if (log != null) { log.AddMessage(JobLog.StrFileCopyMsg, new string[] { fileName, dirName, destDir }); }
                    }
                    // check if source file is available
                    if (File.Exists(filePath))
                    {
                        // FileCopy throws on failure, and the catches below translate that into a
                        // log entry. If a stop interrupted the copy, FileCopy has already removed
                        // the partial output and this returns false.
                        this.FileCopy(filePath, destFilePath);
                        if (!IsStop)
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        if (log != null)
                        {
                            log.AddErrorMessage(JobLog.StrFileCopyFailSrcAvailMsg, new string[] { fileName, dirName, destDir });
                        }
                        errorOccured = true;
                        return false;
                    }
                }
                catch (DirectoryNotFoundException dnfEx)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrFileCopyFailDestAvailMsg, new string[] { fileName, dirName, destDir });
                    }
                    throw;
                }
                catch (PathTooLongException ptlEx)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrFileCopyFailpathTooLongMsg, new string[] { fileName, dirName, destDir });
                    }
                    return false;
                }
                catch (FileNotFoundException fnfEx)
                {
                    errorOccured = true;
                    if (!string.IsNullOrEmpty(fnfEx.FileName))
                    {
                        if (string.Equals(fnfEx.FileName, filePath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string[] pathParts = filePath.Split(":".ToCharArray());
                            if (pathParts.Length > 0)
                            {
                                if (Directory.Exists(pathParts[0] + @":\"))
                                {
                                    if (log != null) { log.AddErrorMessage(JobLog.StrFileCopyFailSrcAvailMsg, new string[] { fileName, dirName, destDir }); }
                                    return false;
                                }
                                else
                                {
                                    if (log != null) { log.AddErrorMessage(JobLog.StrFileCopyFailSrcDriveAvailMsg, new string[] { fileName, dirName, destDir }); }
                                    throw;
                                }
                            }
                        }
                        else if (string.Equals(fnfEx.FileName, destFilePath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (log != null) { log.AddErrorMessage(JobLog.StrFileCopyFailDestAvailMsg, new string[] { fileName, dirName, destDir }); }
                            throw;
                        }
                    }
                    else
                    {
                        if (log != null) { log.AddErrorMessage(JobLog.StrFileCopyFailDestAvailMsg, new string[] { fileName, dirName, destDir }); }
                        throw;
                    }
                    return false;
                }
                catch (IOException ioEx)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        // The errors are sorted only when a log is set. Without one, every
                        // IOException here returns false. With a log, a full disk and the three
                        // drive or path errors are rethrown and stop the job, while a file in use
                        // and other errors return false.
                        int errCode = Marshal.GetHRForException(ioEx);
                        if (errCode == errAnotherProcess)
                        {
                            log.AddErrorMessage(JobLog.StrFileCopyFailAccessMsg, new string[] { fileName, dirName, destDir });
                        }
                        else if (errCode == errNotEnoughSpace)
                        {
                            log.AddErrorMessage(JobLog.StrFailCopyFailenoughSpaceMsg, new string[] { fileName, dirName, destDir });
                            throw;
                        }
                        else if (errCode == errWrongDisk || errCode == errResNotAvail || errCode == errFindPartFile)
                        {
                            log.AddErrorMessage(JobLog.StrFileCopyFailSrcDriveAvailMsg, new string[] { fileName, dirName, destDir });
                            throw;
                        }
                        else
                        {
                            log.AddErrorMessage(JobLog.StrFailCopyFailMsg, new string[] { fileName, dirName, destDir });
                        }
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    errorOccured = true;
                    if (log != null)
                    {
                        log.AddErrorMessage(JobLog.StrFailCopyFailMsg, new string[] { fileName, dirName, destDir });
                    }
                    return false;
                }
            }
            else
            {
                // CheckDir has already logged this failure. The counting is left to the caller.
                errorOccured = true;
                return false;
            }
        }
        private string GetTempFilePath(string originalFile)
        {
            // The temporary file gets a random name in the destination's own folder. The later
            // File.Move therefore stays on the same volume and only renames the file.
            string name = Path.GetRandomFileName();
            string path = Path.GetDirectoryName(originalFile);
            string file = Path.Combine(path, name);
            return file;
        }

        public void Dispose()
        {
            // This only releases the copy buffer. The instance stays usable, and the next FileCopy
            // allocates the buffer again.
            if (bytes != null)
            {
                bytes = null;
            }
        }

        public void FileCopy(string filePath, string destFilePath)
        {
            // A new file is written straight to destFilePath. An existing destination stays
            // untouched while the copy goes to a temporary sibling, which replaces it only after
            // every block has been written.
            string tempFilepath = destFilePath;
            bool overwiteFile = File.Exists(destFilePath);
            if (overwiteFile)
            {
                tempFilepath = GetTempFilePath(destFilePath);
            }
            try
            {
                if (File.Exists(filePath))
                {

                    //If an error occurs in copy function on external source, the function throws a filenotfound
                    //error on the destination.
                    //FileStreamOptions class doesn't work here. It throws different exceptions and the the code get messy.
                    // Hence File.copy is not used and it has been designed it own to support the current requirements.
                    using (FileStream sourceStream = File.OpenRead(filePath))
                    {
                        using (FileStream destStream = File.OpenWrite(tempFilepath))
                        {
                            if (bytes == null)
                            {
                                bytes = new byte[1048576]; //Using 1Mbyte read\write sized block.
                            }
                            int blockSize = 0;
                            // Before each block, the loop checks that both the source and the file
                            // being written still exist. It throws FileNotFoundException naming
                            // the source or destFilePath, which never names the temporary path, so
                            // CopyFile's name comparison can match. A read of 0 or a stop ends the
                            // loop. A 2.5 MiB file takes at least three reads of up to 1 MiB each,
                            // plus a final read that returns 0.
                            do
                            {
                                if (File.Exists(filePath))
                                {
                                    blockSize = sourceStream.Read(bytes, 0, bytes.Length);
                                    if (File.Exists(tempFilepath))
                                    {
                                        destStream.Write(bytes, 0, blockSize);
                                    }
                                    else
                                    {
                                        throw new FileNotFoundException("FileNotFound", destFilePath);
                                    }
                                }
                                else
                                {
                                    throw new FileNotFoundException("FileNotFound", filePath);
                                }
                            } while (blockSize > 0 && !IsStop);
                        }
                    }

                    // On a stop, the partial output is removed and the method returns normally.
                    // CopyFile then sees IsStop and reports false.
                    if (isStop)
                    {
                        DeleteTempFile(overwiteFile, tempFilepath, destFilePath);
                    }
                    else
                    {
                        if (overwiteFile) //Move the temp file to orginal file if replacing any original file 
                        {
                            // The old file is deleted first, with its attributes cleared, because
                            // File.Move fails when the target already exists.
                            if (File.Exists(destFilePath))
                            {
                                File.SetAttributes(destFilePath, FileAttributes.Normal);
                                File.Delete(destFilePath);
                            }
                            File.Move(tempFilepath, destFilePath);
                        }
                        // The source's timestamps and attributes are applied after all writing is
                        // done, so a copied read-only flag cannot block the write.
                        SetFileAttributes(filePath, destFilePath);
                    }
                }
                else
                {
                    throw new FileNotFoundException("FileNotFound", filePath);
                }
            }
            catch (Exception ex)
            {
                // On any failure, the partial output is removed and the exception is rethrown for
                // CopyFile to sort.
                DeleteTempFile(overwiteFile, tempFilepath, destFilePath);
                throw;
            }
        }

        private void DeleteTempFile(bool overwiteFile, string tempFile, string destFilePath)
        {
            try
            {
                // When overwriting, only the temporary file is removed and the original
                // destination stays. Otherwise, the destination itself is the partial file and is
                // deleted. Errors during this cleanup are swallowed so that FileCopy rethrows the
                // original exception.
                if (overwiteFile)
                {
                    if (File.Exists(tempFile))
                    {
                        File.SetAttributes(tempFile, FileAttributes.Normal);
                        File.Delete(tempFile);
                    }
                }
                else
                {
                    if (File.Exists(destFilePath))
                    {
                        File.SetAttributes(destFilePath, FileAttributes.Normal);
                        File.Delete(destFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// func to set same attributes to destination files
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="destFilePath"></param>
        private void SetFileAttributes(string srcFilePath, string destFilePath)
        {
            FileInfo srcFile = new FileInfo(srcFilePath);
            FileInfo destFile = new FileInfo(destFilePath);
            // Only the attribute assignment is guarded. An exception from setting a timestamp
            // reaches FileCopy's catch.
            if (srcFile.Exists && destFile.Exists)
            {
                destFile.CreationTime = srcFile.CreationTime;
                destFile.LastWriteTime = srcFile.LastWriteTime;
                try
                {
                    destFile.Attributes = srcFile.Attributes;
                }
                catch
                {
                    errorOccured = true;
                }
            }
        }
        /// <summary>
        /// func to move files.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="destDir"></param>
        /// <returns></returns>
        public bool MoveFile(string filePath, string destDir)
        {
            if (isStop)
            { return false; }

            // This flag is computed before the copy. The source is deleted only when overwriting
            // is on or the destination file did not exist. When an existing file is skipped, the
            // source stays in place but the move still counts as completed.
            bool overwrite = (userPreferences != null && userPreferences.OverwriteFile) ||
                                !File.Exists(Path.Combine(destDir, Path.GetFileName(filePath)));

            // A successful move runs CopyFile (+1) and DeleteFile (+1), so with this decrement
            // first, the net effect is +1 toward the save threshold.
            fileCount--; // delete items dont count so we are decrementing here
            if (CopyFile(filePath, destDir))
            {
                if (overwrite)
                {
                    if (!DeleteFile(filePath))
                    {
                        if (!isStop)
                        {
                            errorFiles++;
                        }
                        return false;
                    }
                }
                // MoveFile counts its own completion and its own error, so callers such as MoveDir
                // use only its return value.
                completedFiles++;
                return true;
            }
            else
            {
                if (!isStop)
                {
                    errorFiles++;
                }
                return false;
            }
        }
        /// <summary>
        /// func to move direcory.
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="destDir"></param>
        /// <returns></returns>
        public bool MoveDir(string sourceDir, string destDir)
        {
            fileCount++;
            SaveFileCounts();
            if (isStop)
            {
                return false;
            }
            bool success = true;
            // create the dir first
            string newDestDir = Path.Combine(destDir, Path.GetFileName(sourceDir));
            // Subfolders are moved first, then files, and the source folder is removed only when
            // every child succeeded. Otherwise DeleteDir would fail on a folder that is not empty.
            if (CheckDir(newDestDir, true))
            {
                // get directories from the source and move there too
                foreach (string dPath in Directory.GetDirectories(sourceDir))
                {
                    if (isStop)
                    {
                        return false;
                    }
                    bool status = this.MoveDir(dPath, newDestDir); // go recursive
                    // The recursive call runs before the && test, so every subfolder is attempted
                    // even after an earlier failure.
                    success = success && status;
                }
                // get files from the source and move to the dest
                foreach (string fPath in Directory.GetFiles(sourceDir))
                {
                    if (isStop)
                    {
                        return false;
                    }
                    // An existing destination file with overwriting off marks this folder as not
                    // fully moved, because MoveFile will leave that source file behind.
                    success = success && ((userPreferences != null && userPreferences.OverwriteFile) ||
                                            !File.Exists(Path.Combine(newDestDir, Path.GetFileName(fPath))));
                    // MoveFile is evaluated first, so each file is still moved after an earlier
                    // failure.
                    success = MoveFile(fPath, newDestDir) && success;
                }
                // Even when success is false, the folder is still counted as completed below. The
                // source folder and any leftovers stay in place, and false is passed up to the
                // parent.
                if (success)
                {
                    // If the emptied source folder cannot be removed, that counts as one error,
                    // and the folder is not counted as completed.
                    if (!DeleteDir(sourceDir))
                    {
                        if (!isStop) { errorFiles++; }
                        return false;
                    }
                }
                if (!isStop)
                {
                    completedFiles++;
                }
            }
            else
            {
                if (!isStop)
                {
                    errorFiles++;
                }
            }
            return success;
        }

        /// <summary>
        /// func to create dir
        /// </summary>
        /// <param name="dir"></param>
        public void CreateDir(string dir)
        {
            // Existence is checked before CheckDir because CheckDir also returns true for a folder
            // that is already there. This method counts that case as an error, and only a newly
            // created folder counts as completed.
            bool destDirExists = Directory.Exists(dir);
            bool dirCreated = this.CheckDir(dir, true);
            if (destDirExists)
            {
                if (!isStop)
                {
                    errorOccured = true;
                    errorFiles++;
                }
            }
            else
            {
                if (dirCreated)
                {
                    completedFiles++;
                }
                else
                {
                    if (!isStop)
                    {
                        errorOccured = true;
                        errorFiles++;
                    }
                }
            }
        }

        /// <summary>
        /// Function to copy files.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        public void CopyFileTask(string source, string destination)
        {
            // This adds counting around CopyFile. A file skipped because it already exists counts
            // as completed, since CopyFile returns true for it. Exceptions that CopyFile rethrows
            // reach the caller.
            if (CopyFile(source, destination))
            {
                completedFiles++;
            }
            else
            {
                if (!isStop)
                {
                    errorOccured = true;
                    errorFiles++;
                }
            }
        }

        /// <summary>
        /// Function to delete files.
        /// </summary>
        /// <param name="filePath"></param>
        public void DeleteFileTask(string filePath)
        {
            // This adds counting around DeleteFile. Missing-folder exceptions that DeleteFile
            // rethrows reach the caller.
            if (DeleteFile(filePath))
            {
                completedFiles++;
            }
            else
            {
                if (!isStop)
                {
                    errorOccured = true;
                    errorFiles++;
                }
            }
        }

    }
}
