/*
 * Writes a log file that rolls over into numbered, optionally gzip-compressed parts once a line
 * would push it past a configured size, and can hold back repeated blocks of lines so that they
 * reach the file only when their content changes. Initialize must run before an instance is
 * opened, because Open, Write and the part paths read the static Configuration and LogsPath. A
 * Write goes either into the active duplicate block or, under a per-instance lock, to the file;
 * rollover shifts the existing numbered parts up by one, moves or compresses the live file into
 * part 1 and reopens it empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using Ionic.Zip;
using ZipFile = Ionic.Zip.ZipFile;
using SybeVan.ImageManager.Interface;

namespace SybeVan.ImageManager.Common
{
    public class LoggingConfiguration
    {
        /// <summary>
        /// Defaults: rollover at 10 * 1024 * 1024 = 10,485,760 bytes, keeping the live file plus
        /// parts 1 to 9, since part numbers stay below Parts. A PartSize of 0 or less, or Parts of
        /// 1 or less, turns rollover off.
        /// </summary>
        public int PartSize = 10 * 1024 * 1024;
        public int Parts = 10;
        public bool Compress = true;
        public LoggingConfiguration()
        {
        }
    }
    public class Log : ILog
    {
        /// <summary>
        /// Receives the failure text and the instance's thread; after a Write failure, a false
        /// return stops that log from reporting later write failures.
        /// </summary>
        public delegate bool OnLogException(string what, ThreadObject thread);
        public static LoggingConfiguration Configuration { get; private set; }
        public static string LogsPath { get; private set; }
        public static OnLogException ExceptionHandler { private get; set; }
        public int CurrentParts { get; private set; }
        public long CurrentLength
        {
            get
            {
                return logWriter == null ? 0 : logWriter.BaseStream.Length;
            }
        }
        readonly object writeLock = new object();
        FileInfo logInfo;
        StreamWriter logWriter;
        /// <summary>
        /// True only for logs built with a thread; the exception handler's return value can turn it
        /// off.
        /// </summary>
        bool writeLogException;
        private string logName;
        private ThreadObject thread;
        private List<DuplicateBlock> dupBlocks;
        private DuplicateBlock activeBlock;
        public Log()
        {
            writeLogException = false;
            thread = null;
            CurrentParts = 0;
        }
        public Log(ThreadObject thread)
        {
            writeLogException = true;
            this.thread = thread;
            CurrentParts = 0;
        }
        public static void Initialize(LoggingConfiguration cfg, string basePath)
        {
            Configuration = cfg;
            LogsPath = basePath;
            if (!Directory.Exists(LogsPath))
            {
                Directory.CreateDirectory(LogsPath);
            }
        }
        public bool IsOpen()
        {
            return logWriter != null;
        }

        public void Write(bool includeTime, string fmt, params object[] fmtargs)
        {
            Write(string.Format(fmt, fmtargs), includeTime);
        }

        public void Write(string str, bool includeTime = true)
        {
            if (!IsOpen())
            {
                return;
            }
            string sTime = includeTime ? DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") : string.Empty;

            // While a duplicate block is active, lines are captured with their time text instead
            // of written; the open check above is the only one applied to them.
            if (activeBlock != null)
            {
                activeBlock.Add(sTime, str);
                return;
            }

            string output = string.IsNullOrEmpty(sTime) ? str : sTime + " " + str;
            if (string.IsNullOrEmpty(output))
            {
                return;
            }
            try
            {
                lock (writeLock)
                {
                    // Rollover runs inside the same lock as the write, so no other thread writes
                    // to the writer while it is closed and reopened; Open, called during rollover,
                    // takes writeLock again, which a C# lock allows on the same thread.
                    if (Configuration.Parts > 1 && CheckFileSizeGreaterThanLimit(output))
                    {
                        RenameLeftOverFileChainAndCompressTheCurrent();
                    }
                    logWriter.WriteLine(output);
                }
            }
            catch (Exception e)
            {
                if (writeLogException)
                {
                    OnLogException exceptionHandler = ExceptionHandler;
                    if (exceptionHandler != null)
                    {
                        var builder = new StringBuilder();
                        builder.AppendLine(logName);
                        builder.AppendLine();
                        builder.AppendLine("Log write exception:");
                        builder.AppendLine(e.Message);
                        writeLogException = exceptionHandler(builder.ToString(), thread);
                    }
                }
            }
        }

        public void Open(string fileName)
        {
            Open(fileName, true);
        }

        public void Open(string fileName, bool append)
        {
            try
            {
                // The name is always resolved under LogsPath; the rollover reopens with
                // logInfo.Name, which resolves to the same path.
                logName = Path.Combine(LogsPath, fileName);
                lock (writeLock)
                {
                    lock (FileOperations.FileLock)
                    {
                        // With append false, an existing file is emptied before the writer is
                        // attached; with true, new lines follow the old content.
                        if (!append)
                            using (var f = new FileStream(logName, FileMode.OpenOrCreate))
                                f.SetLength(0); //truncate;
                        logInfo = new FileInfo(logName);
                        logWriter = logInfo.AppendText();
                        // AutoFlush pushes each line to the stream at once, so BaseStream.Length,
                        // read by CurrentLength for the rollover check, counts every line written.
                        logWriter.AutoFlush = true;
                    }
                    // Every open, including each reopen after rollover, starts with a blank line
                    // and a version line.
                    logWriter.WriteLine();                    
                    logWriter.WriteLine(string.Format("Version {0}", SybeVan.ImageManager.Interface.AssemblyInfo.AssemblyVersion));
                }
            }
            catch (Exception e)
            {
                // Open failures are reported whenever a handler is set, whatever writeLogException
                // holds, and the handler's return value is ignored.
                var handler = ExceptionHandler;
                if (handler != null)
                {
                    var builder = new StringBuilder();
                    builder.AppendLine(fileName);
                    builder.AppendLine();
                    builder.AppendLine("Log open exception:");
                    builder.AppendLine(e.Message);
                    handler(builder.ToString(), thread);
                }
            }
        }

        public string GetLogFullName()
        {
            return logInfo.FullName;
        }

        public void Close()
        {
            if (IsOpen())
            {
                lock (FileOperations.FileLock)
                {
                    logWriter.Close();
                }
                logWriter.Dispose();
                // IsOpen tests for a null writer, so later writes are dropped until Open runs
                // again.
                logWriter = null;
            }
        }
        /// <summary>
        /// Holds the lines of one repeated pass and compares each new pass with the previous one
        /// line by line. Example: a pass A,B is written; a second A,B writes nothing; a pass A,C
        /// marks the block changed at its second line and writes both A and C.
        /// </summary>
        public class DuplicateBlock
        {
            int currentLoc;
            public List<SybeVan.ImageManager.Interface.Tuple<string, string>> Contents { get; private set; }
            public bool Changed { get; private set; }
            public DuplicateBlock()
            {
                Contents = new List<SybeVan.ImageManager.Interface.Tuple<string, string>>();
                Changed = false;
            }
            public bool Add(string time, string str)
            {
                if (currentLoc >= Contents.Count)
                {
                    Contents.Add(new SybeVan.ImageManager.Interface.Tuple<string, string>(time, str));
                    Changed = true;
                }
                else
                {
                    var tuple = Contents[currentLoc];
                    tuple.Item1 = time;
                    // Once one line differs, every later line of the pass is replaced without
                    // comparing; the time is updated on every pass, but a changed time alone does
                    // not mark the block.
                    if (Changed || Contents[currentLoc].Item2 != str)
                    {
                        Changed = true;
                        tuple.Item2 = str;
                    }
                }
                currentLoc++;
                return Changed;
            }
            public void Flush(Log log)
            {
                // A shorter pass differs from the last one: its stale trailing lines are dropped.
                if (currentLoc < Contents.Count)
                {
                    Contents.RemoveRange(currentLoc, Contents.Count - currentLoc);
                    Changed = true;
                }
                // Resets the position for the next pass; the contents are kept for comparison.
                currentLoc = 0;
                if (Changed)
                {
                    Changed = false;
                    // Times are already part of the stored lines, so includeTime is false; these
                    // writes reach the file because Log.Flush clears activeBlock before calling
                    // here.
                    Contents.ForEach((el) => { log.Write(string.IsNullOrEmpty(el.Item1) ? el.Item2 : el.Item1 + " " + el.Item2, false); });
                }
            }
        }
        /// <summary>
        /// Ends a duplicate pass on disposal by flushing its block; IsDisposed makes a second
        /// Dispose do nothing.
        /// </summary>
        public class DuplicateContext : IDisposable
        {
            public int Id { get; private set; }
            private DuplicateBlock block;
            private Log log;
            public DuplicateContext(int i, DuplicateBlock b, Log l)
            {
                Id = i;
                block = b;
                log = l;
            }
            private bool IsDisposed { get; set; }
            protected void Dispose(bool isDisposing)
            {
                try
                {
                    if (IsDisposed == false)
                    {
                        if (isDisposing == true)
                        {
                            log.Flush(block);
                        }
                    }
                }
                finally
                {
                    IsDisposed = true;
                }
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// With n = -1, a new block is created and its index written back through n, so the caller
        /// can pass that index on later passes to compare against the same block; with two blocks
        /// already, n becomes 2. A log has one active block, so starting another replaces it.
        /// </summary>
        public DuplicateContext StartDuplicateContext(ref int n)
        {
            DuplicateBlock block = null;
            if (dupBlocks == null)
            {
                dupBlocks = new List<DuplicateBlock>();
            }
            if (n == -1)
            {
                n = dupBlocks.Count;
                block = new DuplicateBlock();
                dupBlocks.Add(block);
            }
            else
            {
                block = dupBlocks[n];
            }
            activeBlock = block;
            return new DuplicateContext(n, block, this);
        }
        private void Flush(DuplicateBlock block)
        {
            // activeBlock must be cleared first, or the block's own Flush would feed its lines
            // back into itself through Write.
            activeBlock = null;
            block.Flush(this);
        }

        private bool CheckFileSizeGreaterThanLimit(string output)
        {
            return (Configuration.PartSize > 0 &&
                (this.CurrentLength + logWriter.Encoding.GetByteCount(output)) > Configuration.PartSize);
        }

        private void DeleteMaxNumberedFile()
        {
            string highestNumberedFile = GetLogPartPath(Configuration.Parts - 1);
            FileOperations.DeleteFile(highestNumberedFile);
        }

        /// <summary>
        /// Part 0 is the live file itself; a part n above 0 appends the number and, when
        /// compressing, .gz: App.log with n = 3 gives App.log.3.gz.
        /// </summary>
        public string GetLogPartPath(int n)
        {
            return Path.Combine(logInfo.DirectoryName,
                (n > 0 ? string.Format("{0}.{1}{2}", logInfo.Name, n, (Configuration.Compress ? ".gz" : string.Empty)) : logInfo.Name));
        }

        private void RenameLeftOverFileChainAndCompressTheCurrent()
        {
            // Finds the first missing part among 1 to Parts-1. With Parts = 10 and parts 1 to 3
            // present, n = 4 and the moves are 3 to 4, 2 to 3 and 1 to 2, freeing part 1; with
            // parts 1 to 9 all present, part 9 is deleted, n becomes 9 and the chain shifts up
            // over it.
            int n= 1;
            for (; n < Configuration.Parts; ++n)
            {
                if (!System.IO.File.Exists(GetLogPartPath(n)))
                    break;
            }

            if (n == Configuration.Parts)
            {
                DeleteMaxNumberedFile();
                n--;
            }

            for (int i = n; i >= 2; i--)
            {
                System.IO.File.Move(GetLogPartPath(i - 1), GetLogPartPath(i));
            }

            CurrentParts = n;
            GenerateNewLogFile();
        }

        private void GenerateNewLogFile()
        {
            // The writer must be closed so that the file can be read for compression or moved
            // away.
            Close();
            // When compressing or moving fails, the live log is reopened as it is and the failure
            // goes on to the caller.
            bool append = true;
            try
            {
                if (Configuration.Compress)
                {
                    Compress(logInfo);
                }
                else
                {
                    FileOperations.MoveFile(GetLogPartPath(0), GetLogPartPath(1));
                }
                // Reached only once the old content is in part 1, so the reopen without append
                // starts the live file empty.
                append = false;
            }
            finally
            {
                Open(logInfo.Name, append);
            }
        }

        /// <summary>
        /// Writes the file's content gzip-compressed to its full name plus .1.gz, the name
        /// GetLogPartPath(1) gives when compressing. Both files are opened under the shared lock,
        /// but the copy runs outside it; the using blocks dispose the GZipStream first, so its
        /// trailer is written before the file closes.
        /// </summary>
        public static void Compress(FileInfo fileInfo)
        {
            FileStream sourceFile = null;
            FileStream destFile = null;
            lock (FileOperations.FileLock)
            {
                sourceFile = fileInfo.OpenRead();
                try
                {
                    destFile = System.IO.File.Create(fileInfo.FullName + ".1" + ".gz");
                }
                catch
                {
                    sourceFile.Dispose();
                    throw;
                }
            }
            using (sourceFile)
            using (destFile)
            using (GZipStream dstStream = new GZipStream(destFile, CompressionMode.Compress))
            {
                LogUt.CopyTo(sourceFile, dstStream);
            }
        }

        public IEnumerable<string> GetCommonLogParts()
        {
            yield return Path.Combine(logInfo.DirectoryName, "Database.log");
            yield return Path.Combine(logInfo.DirectoryName, "ImageManager.log");
        }

        /// <summary>
        /// Yields the live file, then the numbered parts in order, stopping at the first missing
        /// one, so parts after a gap are not listed.
        /// </summary>
        public IEnumerable<string> GetLogParts()
        {
            yield return GetLogPartPath(0);
            for (int n = 1; n < Configuration.Parts; n++)
            {
                string nextPart = GetLogPartPath(n);
                if (!System.IO.File.Exists(nextPart))
                    yield break;
                yield return nextPart;
            }
        }

        public void CreateLogsPackage(string packagePath)
        {
            using (ZipFile zip = new ZipFile())
            {

                // Listing and saving the parts under the writer lock keeps a rollover from renaming
                // them before they are read.
                lock (writeLock)
                {
                    // An empty archive directory puts every part at the root of the zip.
                    zip.AddFiles(GetLogParts(), string.Empty);
                    lock (FileOperations.FileLock)
                    {
                        zip.Save(packagePath);
                    }
                }
            }
        }
        public void DeleteAll()
        {
            //delete log and all parts
            if (this.IsOpen())
            {
                // Parts can be deleted only while no writer holds the live file.
                throw new InvalidOperationException("Logging is open");
            }
            foreach (var logPart in GetLogParts())
            {
                // A part that fails to delete is skipped, and the remaining parts are still tried.
                try
                {
                    FileOperations.DeleteFile(logPart);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
