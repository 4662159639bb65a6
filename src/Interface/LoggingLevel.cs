using System;

namespace SybeVan.ImageManager.Interface
{
    /// <summary>
    /// The levels rise from Normal, the least verbose, to Debug. ChildProcessOutput and Statistics
    /// are flags outside OnlyLoggingLevelsMask.
    /// </summary>
    [Flags]
    public enum LoggingLevel
    {
        Normal = 0,
        Verbose = 1,
        Trace = 2,
        Debug = 3,
        OnlyLoggingLevelsMask = 0xFF,
        ChildProcessOutput = 0x100,
        Statistics = 0x200
    }
}
