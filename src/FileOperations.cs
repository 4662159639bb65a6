/*
 * Wraps System.IO file and directory calls so that each runs while holding one process-wide lock
 * object, which keeps creations, opens, copies, moves and deletes from interleaving across
 * threads. The same lock is exposed through FileLock so that other code can hold it around its own
 * multi-step file work. Property and timestamp readers catch failures and leave caller-chosen
 * defaults in place, while create, copy, move and delete let exceptions reach the caller.
 */
using System;
using System.IO;

namespace SybeVan.ImageManager.Common
{
    public class FileOperations
    {
        // Serializes all file operations related to new file creation
        // that is, those which could collide with each other
        private static readonly object fileLock = new Object();

        /// <summary>
        /// Lets other code take the same lock; Log holds it while opening, closing, compressing and
        /// packaging log files.
        /// </summary>
        public static object FileLock 
        {
            get { return fileLock; }
        }

        /// <summary>
        /// Tests write access by creating the file and deleting it again; a failure surfaces as the
        /// exception from Create or Delete, and nothing is returned.
        /// </summary>
        public static void CheckAccessToPath(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            using (FileStream fileStream = fileInfo.Create()) { }
            fileInfo.Delete();
        }

        public static FileStream CreateFile(string filePath)
        {
            FileStream fs;
            lock (fileLock)
            {
                fs = File.Create(filePath);
            }
            return fs;
        }

        /// <summary>
        /// The stream is sized to fileSize right away; if SetLength fails, the stream is disposed
        /// before the exception is rethrown, so the caller never receives a half-prepared handle.
        /// </summary>
        public static FileStream CreateFile(string filePath, int bufSize, long fileSize)
        {
            FileStream fs;
            lock (fileLock)
            {
                fs = File.Create(filePath, bufSize);
                try
                {
                    fs.SetLength(fileSize);
                }
                catch
                {
                    fs.Dispose();
                    throw;
                }
            }
            return fs;
        }

        public static FileStream OpenFile(string filePath)
        {
            FileStream fs;
            lock (fileLock)
            {
                // FileShare.Read lets other readers open the file meanwhile, but opening it for
                // writing elsewhere fails until this stream is closed.
                fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            return fs;
        }

        public static void CloseFile(FileStream fs)
        {
            lock (fileLock)
            {
                fs.Close();
            }
        }

        public static long FileLength(string filePath)
        {
            // Passing -1 (a value, not null) asks GetFileProperties for the length; if the file is
            // missing or unreadable, the -1 comes back unchanged.
            DateTime? fileLastWriteTime = null;
            long? fileSize = -1;
            GetFileProperties(filePath, ref fileSize, ref fileLastWriteTime);
            return fileSize.Value;
        }

        public static System.DateTime LastWriteTime(string filePath)
        {
            // A non-null MinValue requests the time and is returned as it is when the file is
            // missing or unreadable; the null size skips the length lookup.
            DateTime? lastWriteTime = DateTime.MinValue;
            long? fileSize = null;
            GetFileProperties(filePath, ref fileSize, ref lastWriteTime);
            return lastWriteTime.Value;
        }

        /// <summary>
        /// Each ref argument is both request and result: a value with HasValue true asks for that
        /// property and is overwritten only when the file exists, while null is left untouched.
        /// Exceptions are swallowed, so the caller's default stays as the answer.
        /// </summary>
        public static void GetFileProperties(string filePath, 
            ref long? fileLength, ref DateTime? lastWriteTime)
        {
            try
            {
                FileInfo fileInfo;
                lock (fileLock)
                {
                    fileInfo = new FileInfo(filePath);
                    if (fileInfo.Exists)
                    {
                        if (lastWriteTime.HasValue)
                        {
                            lastWriteTime = fileInfo.LastWriteTime;
                        }
                        if (fileLength.HasValue)
                        {
                            fileLength = fileInfo.Length;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // File not readable
            }
        }

        public static bool Exists(string path)
        {
            bool exists;
            lock (fileLock)
            {
                exists = File.Exists(path);
            }
            return exists;
        }

        public static bool DirectoryExists(string path)
        {
            bool exists;
            lock (fileLock)
            {
                exists = Directory.Exists(path);
            }
            return exists;
        }

        public static void CopyFile(string srcPath, string dstPath, bool overWrite = false)
        {
            lock (fileLock)
            {
                File.Copy(srcPath, dstPath, overWrite);
            }
        }

        public static void MoveFile(string srcPath, string dstPath)
        {
            lock (fileLock)
            {
                File.Move(srcPath, dstPath);
            }
        }

        public static void DeleteFile(string filePath)
        {
            lock (fileLock)
            {
                File.Delete(filePath);
            }
        }

        public static void GetFileTimes(string path, out DateTime creation, out DateTime lastWrite, out DateTime lastAccess)
        {
            // Defaults are set before the lock so that a failure leaves MinValue in any time not
            // yet read, while times read before the failing call keep their values.
            creation = DateTime.MinValue;
            lastWrite = DateTime.MinValue;
            lastAccess = DateTime.MinValue;
            lock (fileLock)
            {
                try
                {
                    creation = File.GetCreationTime(path);
                    lastWrite = File.GetLastWriteTime(path);
                    lastAccess = File.GetLastAccessTime(path);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue in any argument means that time is left as it is, which matches what
        /// GetFileTimes leaves for unreadable times, so copying times read from a missing file sets
        /// nothing. Errors are swallowed, and a failing setter skips the ones after it.
        /// </summary>
        public static void SetFileTimes(string path, DateTime creation, DateTime lastWrite, DateTime lastAccess)
        {
            lock (fileLock)
            {
                try
                {
                    if (creation != DateTime.MinValue)
                    {
                        File.SetCreationTime(path, creation);
                    }
                    if (lastWrite != DateTime.MinValue)
                    {
                        File.SetLastWriteTime(path, lastWrite);
                    }
                    if (lastAccess != DateTime.MinValue)
                    {
                        File.SetLastAccessTime(path, lastAccess);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static void AppendStringLocked(string path, string str)
        {
            // UTF-8 with no byte-order mark, so a file created by the first append does not start
            // with a BOM.
            System.Text.Encoding utf8WithoutBom = new System.Text.UTF8Encoding(false, false);
            // The lock covers the whole using block: opening, writing, flushing and closing all
            // happen while it is held, so concurrent appends land as whole lines.
            lock(fileLock)
            using (StreamWriter sw = new StreamWriter(path, true, utf8WithoutBom))
            {
                sw.WriteLine(str);
                sw.Flush();
            }
        }
    }
}
