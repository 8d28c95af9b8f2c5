using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry.Applications;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Tasks;
using Xunit;

namespace ElleVio.Tests
{
    public class RegistryAndProcessTests
    {
        /// <summary>
        /// Job 4: the browser emulation value of this program, in the user's registry (Mono keeps
        /// it in files).
        /// </summary>
        [Fact]
        public void BrowserEmulationIsWrittenReadAndRemoved()
        {
            try
            {
                Assert.True(InternetExplorer.SetBrowserEmulationVersion(BrowserEmulationVersion.Version11000));
                Assert.Equal(BrowserEmulationVersion.Version11000, InternetExplorer.GetBrowserEmulationVersion());
            }
            finally
            {
                Assert.True(InternetExplorer.SetBrowserEmulationVersion(BrowserEmulationVersion.Default));
            }
            Assert.Equal(BrowserEmulationVersion.Default, InternetExplorer.GetBrowserEmulationVersion());
        }

        /// <summary>
        /// Job 5, as the uninstaller does it: no process runs with the client's assembly GUID, so
        /// there is nothing to close. (Under Mono every managed process's main module is the mono
        /// program itself, so a running client is never found here.)
        /// </summary>
        [Fact]
        public void NoClientRunningMeansNothingToClose()
        {
            var instanceRunning = new InstanceRunning();
            const string guid = "02639d71-0935-35e8-9d1b-9dd1a2a34627";

            Assert.False(instanceRunning.IsProcessRunning(guid));
            Assert.True(instanceRunning.CloseRunningProcess(guid, 100));
        }
    }
}
