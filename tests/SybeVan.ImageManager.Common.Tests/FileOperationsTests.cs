/*
 * Tests exercise the static FileOperations helpers on real files in a fresh temporary folder:
 * creating, copying, moving, opening and deleting files, probing access, appending text, and
 * reading and setting lengths and times. Each assertion checks what a helper is expected to return
 * or leave on disk.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SybeVan.ImageManager.Common.Tests
{
    public class FileOperationsTests : TestFolder
    {
        public FileOperationsTests()
        {
            // TestFolder only chooses the path, so the folder is created here; without it the file
            // calls would fail and Dispose could not delete the folder.
            Directory.CreateDirectory(folder);
        }

        [Fact]
        public void FilesAreCreatedCopiedMovedAndDeleted()
        {
            string a = PathOf("a.bin"), b = PathOf("b.bin"), c = PathOf("c.bin");
            // The third argument sets the file length, as the next line asserts 1000 bytes; the
            // returned handle is disposed at once so the file is not held open while it is copied
            // and moved.
            FileOperations.CreateFile(a, 4096, 1000).Dispose();
            Assert.Equal(1000, new FileInfo(a).Length);
            FileOperations.CopyFile(a, b);
            // Without the overwrite flag, copying onto the existing b is expected to throw
            // IOException; the next call passes true and succeeds.
            Assert.Throws<IOException>(() => FileOperations.CopyFile(a, b));
            FileOperations.CopyFile(a, b, true);
            FileOperations.MoveFile(b, c);
            Assert.False(FileOperations.Exists(b));
            Assert.True(FileOperations.Exists(c));
            FileStream stream = FileOperations.OpenFile(c);
            // OpenFile is expected to give a stream that cannot write.
            Assert.False(stream.CanWrite);
            FileOperations.CloseFile(stream);
            FileOperations.DeleteFile(c);
            Assert.False(FileOperations.Exists(c));
            Assert.True(FileOperations.DirectoryExists(folder));
            Assert.False(FileOperations.DirectoryExists(a));

            // The access probe must leave no file behind at the path it checks.
            FileOperations.CheckAccessToPath(PathOf("probe"));
            Assert.False(File.Exists(PathOf("probe")));

            // Each call is expected to add the text plus "\n" in UTF-8 without a byte-order mark;
            // the accented letters make the byte comparison check the encoding.
            FileOperations.AppendStringLocked(PathOf("text"), "één");
            FileOperations.AppendStringLocked(PathOf("text"), "twee");
            Assert.Equal(Encoding.UTF8.GetBytes("één\ntwee\n"), File.ReadAllBytes(PathOf("text")));
        }

        [Fact]
        public void PropertiesAndTimesAreReadAndSet()
        {
            // For a missing file the length comes back as -1 and the write time as
            // DateTime.MinValue, not as an exception.
            Assert.Equal(-1, FileOperations.FileLength(PathOf("missing")));
            Assert.Equal(DateTime.MinValue, FileOperations.LastWriteTime(PathOf("missing")));

            string file = PathOf("file");
            File.WriteAllText(file, "12345");
            Assert.Equal(5, FileOperations.FileLength(file));
            long? length = null;
            DateTime? lastWrite = DateTime.MinValue;
            // The test expects length to come back null while lastWrite is set to the file's last
            // write time.
            FileOperations.GetFileProperties(file, ref length, ref lastWrite);
            Assert.Null(length);
            Assert.Equal(File.GetLastWriteTime(file), lastWrite);

            var write = new DateTime(2020, 1, 2, 3, 4, 5);
            var access = new DateTime(2021, 6, 7, 8, 9, 10);
            // DateTime.MinValue marks a time to leave as it is: the second call changes only the
            // access time, and the write time from the first call is still read back.
            FileOperations.SetFileTimes(file, DateTime.MinValue, write, access);
            FileOperations.SetFileTimes(file, DateTime.MinValue, DateTime.MinValue, access.AddDays(1));
            DateTime creation, gotWrite, gotAccess;
            FileOperations.GetFileTimes(file, out creation, out gotWrite, out gotAccess);
            Assert.Equal(write, gotWrite);
            Assert.Equal(access.AddDays(1), gotAccess);
            Assert.Equal(write, FileOperations.LastWriteTime(file));
        }
    }
}
