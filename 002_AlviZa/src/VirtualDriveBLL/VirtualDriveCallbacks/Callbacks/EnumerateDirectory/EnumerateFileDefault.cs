/*
 * Fills one directory-enumeration entry for the CBFS Connect callback from a
 * VirtualFileSystemInfo. Directories are reported with zero size and may be flagged as DLP shares.
 * Files pass through a chain of checks (blocked or not-allowed extension, size limit by length,
 * size limit by name, offline type), and the first match decides how the entry is reported. In the
 * first three checks, the cached entry for the same path is updated alongside the event args, so
 * the cache matches what is reported. Timestamps are converted from UTC to local time, and the
 * allocation size mirrors the reported size.
 */
using callback.CBFSConnect;
using AlviZa.VirtualDriveBLL.Common;
using AlviZa.VirtualDriveBLL.Contexts;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
using System;
using System.IO;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public class EnumerateFileDefault : BaseAction, IEnumerateFile
    {
        public EnumerateFileDefault(VirtualDriveConfiguration virtualDriveConfiguration, VirtualDriveService virtualDriveService) :
            base(virtualDriveConfiguration, virtualDriveService)
        {
        }

        public void EnumerateFile(DirectoryEnumerationContext context, VirtualFileSystemInfo virtualFileSystemInfo, CBFSEnumerateDirectoryEventArgs e)
        {
            // This runs before the directory test below, so any attribute change it makes decides
            // whether the entry is reported as a directory.
            if (VirtualDriveConfiguration.DisplayShortcuts) virtualFileSystemInfo.MarkShortcutAsDirectory();
            
            e.CreationTime = virtualFileSystemInfo.CreationTimeUtc.ToLocalTime();
            e.LastAccessTime = virtualFileSystemInfo.LastWriteTimeUtc.ToLocalTime();
            e.LastWriteTime = virtualFileSystemInfo.LastWriteTimeUtc.ToLocalTime();

            if ((virtualFileSystemInfo.Attributes & FileAttributes.Directory) != 0)
            {
                e.FileName = virtualFileSystemInfo.Name;
                e.Size = 0;
                e.Attributes = (long)Convert.ToUInt32(virtualFileSystemInfo.Attributes);

                // e.Attributes was already copied above, so any attribute change made by this mark
                // is not reflected in this entry.
                if (VirtualDriveConfiguration.IsDlpShare(virtualFileSystemInfo.Name))
                {
                    virtualFileSystemInfo.MarkFolderAsDLP();
                }
            }
            else
            {
                var extension = VirtualDriveService.Services.IoService.PathService.GetExtension(virtualFileSystemInfo.Name);

                // A blocked extension, or one outside the allowed list, takes precedence over
                // every size check below.
                if (VirtualDriveService.Features.BlockedFileExtensions.IsBlockedExtension(extension) ||
                    VirtualDriveService.Features.AllowedFileExtensions.IsNotAllowedExtension(extension))
                {
                    // The cache is keyed by the full path built from the enumerated directory and
                    // the entry name; if no cached entry exists, nothing in this branch is
                    // applied.
                    if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(
                            VirtualDriveService.Services.IoService.PathService.Combine(e.DirectoryName, virtualFileSystemInfo.Name),
                            out VirtualFileSystemInfo existingVirtualFileSystemInfo))
                    {
                        // Names that already carry this prefix are passed through with their real
                        // size instead of being marked as blocked again.
                        if (!virtualFileSystemInfo.Name.StartsWith("[exceeded max download size]"))
                        {
                            e.MarkFileAsBlocked(virtualFileSystemInfo.Name);
                            existingVirtualFileSystemInfo.MarkFileAsBlocked();
                        }
                        else
                        {
                            e.FileName = virtualFileSystemInfo.Name;
                            e.Size = virtualFileSystemInfo.Length;
                        }
                    }
                }
                else if (VirtualDriveService.Features.MaximumAllowedFileSize.FileExceedsMaximumFileSizeAllowed(virtualFileSystemInfo.Length))
                {
                    if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(
                           VirtualDriveService.Services.IoService.PathService.Combine(e.DirectoryName, virtualFileSystemInfo.Name),
                           out VirtualFileSystemInfo existingVirtualFileSystemInfo))
                    {
                        e.MarkFileAsExceedFileSizeLimit(virtualFileSystemInfo.Name);
                        existingVirtualFileSystemInfo.MarkFileAsExceedFileSizeLimit();
                    }
                }
                else if (VirtualDriveService.Features.MaximumAllowedFileSize.FileExceedsMaximumFileSizeAllowedBasedOnFileName(virtualFileSystemInfo.Name))
                {
                    // Here the size limit is detected from the name rather than the length, so the
                    // entry is reported and cached as zero bytes and flagged as remapped.
                    if (VirtualDriveService.Services.CachingService.GetVirtualFileSystemInfo(
                           VirtualDriveService.Services.IoService.PathService.Combine(e.DirectoryName, virtualFileSystemInfo.Name),
                           out VirtualFileSystemInfo existingVirtualFileSystemInfo))
                    {
                        e.FileName = virtualFileSystemInfo.Name;
                        e.Size = 0;

                        existingVirtualFileSystemInfo.Length = 0;
                        existingVirtualFileSystemInfo.Remapped = true;
                        existingVirtualFileSystemInfo.ExceedsFileSize = true;
                    }
                }
                else
                {
                    e.FileName = virtualFileSystemInfo.Name;
                    e.Size = virtualFileSystemInfo.Length;

                    if (VirtualDriveService.Features.OfflineFileTypesController.FileTypeShouldBeMarkedAsOffline(virtualFileSystemInfo))
                        virtualFileSystemInfo.MarkFileAsOffline();
                }

                // This is read only after the branch, so it sees the info object's attributes as
                // left by any mark applied above.
                e.Attributes = (long)Convert.ToUInt32(virtualFileSystemInfo.Attributes);
            }

            // For directories this is 0; for files it is whatever size the branch above set, for
            // example 0 after a name-based size-limit match.
            e.AllocationSize = e.Size;
            e.FileId = 0;
        }
    }
}
