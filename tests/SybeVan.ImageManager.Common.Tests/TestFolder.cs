using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SybeVan.ImageManager.Common;
using Xunit;

// Log keeps its configuration and folder in static members, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeVan.ImageManager.Common.Tests
{
    /// <summary>
    /// A fresh folder for each test, handed to Log.Initialize, and removed afterwards.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected Log log;

        protected void OpenLog(int partSize = 0, int parts = 10, bool compress = false)
        {
            Log.Initialize(new LoggingConfiguration { PartSize = partSize, Parts = parts, Compress = compress }, folder);
            log = new Log();
            log.Open("app.log");
        }

        protected string PathOf(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// The lines of a log file or part, decompressed when it ends in .gz.
        /// </summary>
        protected static string[] ReadLines(string path)
        {
            Stream stream = File.OpenRead(path);
            if (path.EndsWith(".gz"))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd().Split('\n').SkipLast(1).ToArray();
            }
        }

        public void Dispose()
        {
            if (log != null)
            {
                log.Close();
            }
            Log.ExceptionHandler = null;
            Directory.Delete(folder, true);
        }
    }
}
