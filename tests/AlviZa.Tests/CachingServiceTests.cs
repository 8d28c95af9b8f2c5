/*
 * A single xUnit test checks the drive's folder-listing cache. It seeds the listing for \Docs
 * through CachingService.Add and looks an entry up through a path in different case. It then
 * renames a cached entry and replaces the listing through Update, with
 * PathService.IsWindowsSystemFile deciding which vanished entries survive. The PathService is
 * built over a fresh scratch folder, so no state carries over from other tests.
 */
using System.Collections.Generic;
using AlviZa.CachingServiceBLL;
using AlviZa.IOServiceBLL.Services;
using AlviZa.IOServiceBLL.Types;
using AlviZa.VirtualDriveBLL.Types;
using SoldaTo.Tests;
using Xunit;

namespace AlviZa.Tests
{
    /// <summary>The drive's folder-listing cache, keyed by drive folder paths.</summary>
    public class CachingServiceTests
    {
        /// <summary>
        /// Each entry is marked as existing, as a real folder listing would report it. Only the
        /// Name differs between entries.
        /// </summary>
        private static VirtualFileSystemInfo Entry(string name) => new VirtualFileSystemInfo { Name = name, Exists = true };

        [Fact]
        public void FindsRenamesAndRefreshesCachedEntries()
        {
            var paths = new PathService(new IOServiceConfiguration(Repo.NewScratchFolder()));
            var cache = new CachingService(paths, 15, 0.15);
            cache.Add(@"\Docs", new List<VirtualFileSystemInfo> { Entry("a.txt"), Entry("Thumbs.db"), Entry("old.txt") });

            // The listing was stored under \Docs with "a.txt", yet \DOCS\A.TXT finds it, so
            // lookups by drive path ignore case.
            Assert.True(cache.GetVirtualFileSystemInfo(@"\DOCS\A.TXT", out _));
            cache.MoveVirtualFileSystemInfo(@"\Docs\a.txt", @"\Docs\b.txt");
            // The entry is found under the new path and its own Name changed to "b.txt", so the
            // move renames the cached entry as well as its key.
            Assert.Equal("b.txt", cache.GetVirtualFileSystemInfo(@"\Docs\b.txt").Name);

            // A new listing drops vanished entries, except the Windows files kept only here.
            cache.Update(@"\Docs", new List<VirtualFileSystemInfo> { Entry("b.txt") }, false, false, paths.IsWindowsSystemFile);
            Assert.Null(cache.GetVirtualFileSystemInfo(@"\Docs\old.txt"));
            // Thumbs.db is missing from the new listing but is still cached, because the
            // IsWindowsSystemFile predicate passed to Update keeps it. old.txt, which the
            // predicate does not keep, is gone.
            Assert.NotNull(cache.GetVirtualFileSystemInfo(@"\Docs\Thumbs.db"));
        }
    }
}
