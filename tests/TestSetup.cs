using System;
using System.IO;
using Xunit;

// Configuration files are kept in the current directory, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a test in a fresh current directory, so config.ini and other files start empty.
    /// </summary>
    public class TempDirectory : IDisposable
    {
        readonly string _Previous = Environment.CurrentDirectory;

        public TempDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            Environment.CurrentDirectory = _Previous;
        }
    }
}
