using System;
using System.IO;
using System.Reflection;

namespace SoldaTo.Tests
{
    /// <summary>
    /// Where the checkout is, and the stand-ins of the Windows programs (stubs/bin) on PATH, so that
    /// the code's Process.Start calls reach them.
    /// </summary>
    public static class Repo
    {
        public static readonly string Root = FindRoot();

        public static string StubsBin => Path.Combine(Root, "stubs", "bin");

        static Repo()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.StartsWith(StubsBin + Path.PathSeparator))
            {
                Environment.SetEnvironmentVariable("PATH", StubsBin + Path.PathSeparator + path);
            }
        }

        /// <summary>A new empty folder under the system's temp folder.</summary>
        public static string NewScratchFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "soldato-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The checkout the test project was built from (recorded by tests/Directory.Build.props).</summary>
        private static string FindRoot()
        {
            foreach (var meta in typeof(Repo).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                var attribute = (AssemblyMetadataAttribute)meta;
                if (attribute.Key == "RepoRoot")
                {
                    return attribute.Value;
                }
            }
            throw new InvalidOperationException("RepoRoot is not recorded in the test assembly");
        }
    }
}
