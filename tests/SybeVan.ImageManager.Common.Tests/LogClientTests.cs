/*
 * Tests check how LogClient and the LogUt extensions choose which lines to write from a client's
 * level and flags, and how exceptions are formatted. Each test opens app.log through
 * TestFolder.OpenLog, writes through several clients that share that one log, then closes it and
 * reads back the lines below the header.
 */
using System;
using System.Linq;
using SybeVan.ImageManager.Interface;
using Xunit;

namespace SybeVan.ImageManager.Common.Tests
{
    public class LogClientTests : TestFolder
    {
        string[] WrittenLines()
        {
            log.Close();
            // Skip(2) drops the header Log writes on opening: a blank line and the Version line.
            return ReadLines(PathOf("app.log")).Skip(2).ToArray();
        }

        [Fact]
        public void LevelAndFlagsDecideWhatIsWritten()
        {
            // Only the bits under OnlyLoggingLevelsMask are compared: the Statistics flag does not
            // lift Normal to Verbose, and a ChildProcessOutput flag on a Normal message does not
            // keep it out.
            Assert.False(LogUt.ShouldBeLogged(LoggingLevel.Normal | LoggingLevel.Statistics, LoggingLevel.Verbose));
            Assert.True(LogUt.ShouldBeLogged(LoggingLevel.Normal, LoggingLevel.Normal | LoggingLevel.ChildProcessOutput));

            OpenLog();
            // At Trace (2), the Normal, Verbose and Trace lines pass and Debug (3) is dropped;
            // WriteStats is dropped because the Statistics flag is not set.
            var trace = new LogClient(log, LoggingLevel.Trace);
            trace.Write(false, "normal");
            trace.WriteDetail(false, "verbose");
            trace.WriteTrace(false, "trace");
            trace.WriteDebug(false, "debug");
            // Both argument orders of WriteDetail log at Verbose.
            trace.WriteDetail("detail", false);
            trace.WriteStats("no statistics", false);
            var normal = new LogClient(log, LoggingLevel.Normal);
            normal.WriteDetail(false, "verbose at normal");
            normal.WriteDetail("detail at normal", false);
            // With the Statistics flag set, statistics lines are written even at Normal.
            new LogClient(log, LoggingLevel.Normal | LoggingLevel.Statistics).WriteStats("statistics", false);

            Assert.Equal(new[] { "normal", "verbose", "trace", "detail", "statistics" }, WrittenLines());
            // This reads only the ChildProcessOutput flag, so a Trace client without it gives
            // false.
            Assert.True(new LogClient(log, LoggingLevel.ChildProcessOutput).IsLoggingChildProcessOutput());
            Assert.False(trace.IsLoggingChildProcessOutput());
        }

        /// <summary>
        /// The exception is thrown before being returned so that it carries a stack trace.
        /// </summary>
        static Exception Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException(message);
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void ExceptionsAreLoggedByLevelAndCheckExceptionCatchesOnlyItsType()
        {
            OpenLog();
            var normal = new LogClient(log, LoggingLevel.Normal);
            // At Normal only one line is written, ending in the default "Exception" prefix and the
            // message; at Verbose the prefix is followed by the exception's full text, whose stack
            // lines start with "   at ".
            normal.LogException(Thrown("plain"));
            new LogClient(log, LoggingLevel.Verbose).LogException(Thrown("full"), "Failed");
            // The prefix is formatted with the arguments, so "Step {0}" with 2 becomes "Step 2".
            normal.LogExceptionFmt(Thrown("formatted"), "Step {0}", 2);
            normal.CheckException(() => { throw Thrown("checked"); }, "Checked");
            // The generic form catches only the named type, so the ArgumentException passes
            // through to the caller.
            Assert.Throws<ArgumentException>(() =>
                normal.CheckException<InvalidOperationException>(() => { throw new ArgumentException("other"); }, "Other"));

            string[] lines = WrittenLines();
            Assert.EndsWith(" Exception: plain", lines[0]);
            Assert.EndsWith(" Failed: System.InvalidOperationException: full", lines[1]);
            Assert.StartsWith("   at ", lines[2]);
            // These lines are indexed from the end because the Verbose entry takes a varying
            // number of stack trace lines.
            Assert.EndsWith(" Step 2: formatted", lines[^2]);
            Assert.EndsWith(" Checked: checked", lines[^1]);
        }
    }
}
