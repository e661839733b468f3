using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share MyUtils' settings and NLog's configuration, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jaltavex.Tests
{
    internal static class TestFolders
    {
        /// <summary>
        /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a new temporary folder, so that
        /// settings and logs stay out of the real user folders.
        /// </summary>
        [ModuleInitializer]
        internal static void UseNewDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "jaltavex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }
    }
}
