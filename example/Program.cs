using System;
using System.IO;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Interface;

namespace SybeVan.ImageManager.Example
{
    /// <summary>
    /// A caller's short use of the library: logs into the folder given, then packages the logs.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <folder>");
                return 1;
            }
            string folder = Path.GetFullPath(args[0]);
            // Small parts, so the log rolls over into .gz parts while the example runs.
            Log.Initialize(new LoggingConfiguration { PartSize = 300, Parts = 5, Compress = true }, folder);
            Log.ExceptionHandler = (what, thread) => { Console.WriteLine(what); return true; };
            var log = new Log(new ThreadObject());
            log.Open("app.log");

            var client = new LogClient(log, LoggingLevel.Verbose | LoggingLevel.Statistics);
            client.Write("Example started");
            client.WriteDetail(true, "Logging into {0}", folder);
            client.WriteStats("Parts kept: 5", true);
            try
            {
                File.ReadAllText(Path.Combine(folder, "missing.txt"));
            }
            catch (Exception e)
            {
                client.LogException(e, "Reading missing.txt");
            }

            // The second pass repeats the first and is suppressed; the third changes a line.
            int block = -1;
            foreach (string state in new[] { "idle", "idle", "busy" })
            {
                using (log.StartDuplicateContext(ref block))
                {
                    client.Write("Worker 1: running");
                    client.Write("Worker 2: " + state);
                }
            }

            string package = Path.Combine(folder, "logs.zip");
            log.CreateLogsPackage(package);
            log.Close();
            foreach (string part in log.GetLogParts())
            {
                Console.WriteLine(part);
            }
            Console.WriteLine(package);
            return 0;
        }
    }
}
