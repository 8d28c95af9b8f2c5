using System.Diagnostics;
using System.IO;
using AlviZa.LogServiceBLL;
using SoldaTo.Tests;
using Xunit;

// Mono now and then crashes (SIGSEGV) when it compiles test methods that start at the same time;
// the tests here run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviZa.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogWritesItsFile()
        {
            string file = Path.Combine(Repo.NewScratchFolder(), "client.log");

            Log.Init(4, file);
            Log.LogInformation("the drive is mounted");
            Log.LogError("a write failed");

            string text = File.ReadAllText(file);
            Assert.Contains("the drive is mounted", text);
            Assert.Contains("Error a write failed", text);
        }
    }
}
