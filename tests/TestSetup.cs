using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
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
        static readonly List<Utilities.Configuration> _Saving = new List<Utilities.Configuration>();

        /// <summary>
        /// A configuration saves 5 s after its last write, into the directory current then. Dispose
        /// waits for the saves of the configurations given here, so they land in this directory and
        /// not in a later test's.
        /// </summary>
        public static T Saving<T>(T config) where T : Utilities.Configuration
        {
            _Saving.Add(config);
            return config;
        }

        public TempDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            foreach (var config in _Saving)
                ((Thread)typeof(Utilities.Configuration).GetField("_SaveXmlThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(config))?.Join();
            _Saving.Clear();
            Environment.CurrentDirectory = _Previous;
        }
    }
}
