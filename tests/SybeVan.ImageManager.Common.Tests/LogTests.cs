/*
 * Tests drive Log directly: opening, writing and reopening a file, rolling over into numbered
 * parts with or without gzip, leaving out repeated blocks, packing the logs into a zip, listing
 * and deleting parts, and reporting open and write failures through Log.ExceptionHandler.
 * Log.Initialize sets the static configuration and folder before each new Log is opened, and
 * TestFolder closes the log, clears the handler and deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SybeVan.ImageManager.Interface;
using Xunit;

namespace SybeVan.ImageManager.Common.Tests
{
    public class LogTests : TestFolder
    {
        /// <summary>
        /// Every opening writes these two lines first, so a reopened file holds the header twice.
        /// </summary>
        static readonly string[] Header = { "", "Version " + AssemblyInfo.AssemblyVersion };

        [Fact]
        public void WritesTimedAndFormattedLinesAndAppendsOnReopen()
        {
            Log.Initialize(new LoggingConfiguration(), folder);
            log = new Log();
            // A write before Open is not kept: the file ends up with seven lines, being header,
            // "timed", "a-1", header, "again".
            log.Write("before open");
            log.Open("app.log");
            log.Write("timed");
            log.Write(false, "{0}-{1}", "a", 1);
            log.Close();
            log.Open("app.log");
            log.Write(false, "again");
            log.Close();

            string[] lines = ReadLines(PathOf("app.log"));
            Assert.Equal(7, lines.Length);
            Assert.Equal(Header, lines.Take(2));
            // With the time included, the line starts with day, month, year and a 24-hour time.
            Assert.Matches(@"^\d\d-\S+-\d{4} \d\d:\d\d:\d\d timed$", lines[2]);
            Assert.Equal("a-1", lines[3]);
            Assert.Equal(Header.Append("again"), lines.Skip(4));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RolloverShiftsPartsAndDropsTheOldest(bool compress)
        {
            // The header takes 17 bytes, so each part holds three 7-byte lines under 40 bytes.
            OpenLog(40, 3, compress);
            for (int i = 1; i <= 12; i++)
            {
                log.Write(false, "line {0:00}", i);
            }
            log.Close();

            // CurrentParts counts the parts besides the live file.
            Assert.Equal(2, log.CurrentParts);
            // Index 0 is the live file and 1 and 2 are the shifted parts, so only three files
            // remain.
            Assert.Equal(new[] { log.GetLogPartPath(0), log.GetLogPartPath(1), log.GetLogPartPath(2) },
                Directory.GetFiles(folder).OrderBy(n => n));
            Assert.Equal(Header.Concat(new[] { "line 04", "line 05", "line 06" }), ReadLines(log.GetLogPartPath(2)));
            Assert.Equal(Header.Concat(new[] { "line 07", "line 08", "line 09" }), ReadLines(log.GetLogPartPath(1)));
            Assert.Equal(Header.Concat(new[] { "line 10", "line 11", "line 12" }), ReadLines(log.GetLogPartPath(0)));
        }

        [Fact]
        public void DuplicateBlockIsWrittenOnlyWhenAPassChanges()
        {
            OpenLog();
            int n = -1;
            // The last pass is shorter than the earlier ones, so it differs from them.
            foreach (string[] pass in new[] { new[] { "first", "second" }, new[] { "first", "second" },
                new[] { "first", "changed" }, new[] { "first" } })
            {
                // A pass's block is written only when it differs from the pass before it, and then
                // in full: the second pass matches and is left out, while the third writes its
                // unchanged "first" line as well.
                using (log.StartDuplicateContext(ref n))
                {
                    foreach (string line in pass)
                    {
                        log.Write(line, false);
                    }
                }
                Assert.Equal(0, n);
            }
            log.Write("after", false);
            log.Close();

            Assert.Equal(Header.Concat(new[] { "first", "second", "first", "changed", "first", "after" }),
                ReadLines(PathOf("app.log")));
        }

        [Fact]
        public void LogsPackageHoldsTheLiveLogAndItsParts()
        {
            OpenLog(40, 3, true);
            for (int i = 1; i <= 8; i++)
            {
                log.Write(false, "line {0:00}", i);
            }
            string package = PathOf("logs.zip");
            // The package is made while the log is still open; eight lines rolled over twice, so
            // it holds the live file and both compressed parts.
            log.CreateLogsPackage(package);

            using (var zip = Ionic.Zip.ZipFile.Read(package))
            using (var live = new StreamReader(zip["app.log"].OpenReader()))
            {
                Assert.Equal(new[] { "app.log", "app.log.1.gz", "app.log.2.gz" }, zip.EntryFileNames.OrderBy(e => e));
                Assert.Equal(File.ReadAllText(PathOf("app.log")), live.ReadToEnd());
            }
        }

        [Fact]
        public void LogPartsStopAtTheFirstGapAndDeleteAllRemovesThem()
        {
            // GetLogPartPath builds the name for an index whether or not the file exists: index 0
            // is the bare name, and higher indexes add the number and .gz when compressing.
            OpenLog(0, 10, true);
            Assert.Equal(PathOf("app.log"), log.GetLogPartPath(0));
            Assert.Equal(PathOf("app.log.3.gz"), log.GetLogPartPath(3));
            File.WriteAllText(PathOf("app.log.1.gz"), "");
            File.WriteAllText(PathOf("app.log.3.gz"), "");
            // With part 2 absent, the listing stops at the gap and leaves out part 3.
            Assert.Equal(new[] { PathOf("app.log"), PathOf("app.log.1.gz") }, log.GetLogParts());

            // DeleteAll refuses while the log is open; after Close it removes just the listed
            // files, so part 3 past the gap remains.
            Assert.Throws<InvalidOperationException>(() => log.DeleteAll());
            log.Close();
            log.DeleteAll();
            Assert.Equal(new[] { PathOf("app.log.3.gz") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void OpenFailureIsReported()
        {
            var reports = new List<string>();
            Log.ExceptionHandler = (what, thread) => { reports.Add(what); return true; };
            Log.Initialize(new LoggingConfiguration(), folder);
            log = new Log();
            // The "missing" subfolder does not exist, so Open fails, the handler gets one report
            // and the log stays closed.
            log.Open(Path.Combine("missing", "app.log"));

            Assert.False(log.IsOpen());
            Assert.Contains("Log open exception:", Assert.Single(reports));
        }

        [Fact]
        public void WriteFailureIsReportedUntilTheHandlerDeclines()
        {
            var reports = new List<ThreadObject>();
            Log.ExceptionHandler = (what, thread) =>
            {
                Assert.Contains("Log write exception:", what);
                reports.Add(thread);
                // Returning false on the second report declines further reports, so three failing
                // writes give exactly two.
                return reports.Count < 2;
            };
            // A folder where the first compressed part goes makes every rollover fail.
            OpenLog(40, 3, true);
            Directory.CreateDirectory(PathOf("app.log.1.gz"));
            log.Write(new string('x', 50), false);
            // The test expects no report from this Log, made without a ThreadObject.
            Assert.Empty(reports);
            log.Close();

            var owner = new ThreadObject();
            // A Log made with a ThreadObject passes that same object with each report it makes.
            log = new Log(owner);
            log.Open("app.log");
            for (int i = 0; i < 3; i++)
            {
                log.Write(new string('x', 50), false);
            }
            Assert.Equal(new[] { owner, owner }, reports);

            // The log stays open through the failed rollovers and rolls over once it can.
            Directory.Delete(PathOf("app.log.1.gz"));
            log.Write("after", false);
            log.Close();
            // After the successful rollover the live file holds only the header and "after".
            Assert.Equal(Header.Append("after"), ReadLines(PathOf("app.log")));
        }
    }
}
