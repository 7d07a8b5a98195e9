using System;
using System.IO;
using Xunit;

// The programs share the process's working directory and registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A temporary install folder; the working directory is its bin, as for the programs.
    /// </summary>
    public static class TestHost
    {
        public static string UseTempInstall()
        {
            string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "conf"));
            Environment.CurrentDirectory = Path.Combine(root, "bin");
            return root;
        }
    }
}
