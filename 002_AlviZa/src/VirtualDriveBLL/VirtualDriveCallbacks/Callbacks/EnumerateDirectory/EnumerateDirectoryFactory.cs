/*
 * Picks the folder-listing strategy for a directory-enumeration handler from configuration flags,
 * and hands back the handler's CbEnumerateDirectory method as a delegate for the
 * enumerate-directory event. Every branch pairs the chosen folder strategy with
 * EnumerateFileDefault and gives all three objects the same configuration and service. Only the
 * folder strategy changes, between EnumerateFolderDefault and EnumerateFolderCombined.
 */
using System;
using System.Linq;
using AlviZa.VirtualDriveBLL.Types;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;

namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    public class EnumerateDirectoryFactory
    {
        /// <summary>
        /// The checks run in a fixed order and the first match returns. A null configuration throws
        /// at the first property read.
        /// </summary>
        public static Action<object, callback.CBFSConnect.CBFSEnumerateDirectoryEventArgs> Create(
            VirtualDriveConfiguration virtualDriveConfiguration,
            VirtualDriveService virtualDriveService)
        {
            // Single-drive mode is decided only by StackedShares, so the DLP flag and
            // AllowedSharesList are never read here.
            if (virtualDriveConfiguration.SingleDrive)
            {
                if (virtualDriveConfiguration.StackedShares == null)
                {
                    return new EnumerateDirectoryCallback(
                        virtualDriveConfiguration,
                        virtualDriveService,
                        new EnumerateFolderDefault(virtualDriveConfiguration, virtualDriveService),
                        new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
                }

                // For example, two stacked shares with one DownloadEnabled false give the combined
                // folder listing. An empty list makes Any return false and falls through to the
                // default listing.
                if (virtualDriveConfiguration.StackedShares.Any(s => s.DownloadEnabled == false))
                {
                    return new EnumerateDirectoryCallback(
                        virtualDriveConfiguration,
                        virtualDriveService,
                        new EnumerateFolderCombined(virtualDriveConfiguration, virtualDriveService),
                        new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
                }
                else
                {
                    // Reached when StackedShares is non-null and every share has DownloadEnabled
                    // true.
                    return new EnumerateDirectoryCallback(
                        virtualDriveConfiguration,
                        virtualDriveService,
                        new EnumerateFolderDefault(virtualDriveConfiguration, virtualDriveService),
                        new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
                }
            }

            // DLP takes precedence over the allowed share list; the DLP filter works on the
            // default listing.
            if (virtualDriveConfiguration.DlpNamespaceExtensionEnabled)
            {
                return new EnumerateDirectoryCallback(
                    virtualDriveConfiguration,
                    virtualDriveService,
                    new EnumerateFolderCombined(virtualDriveConfiguration, virtualDriveService),
                    new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
            }

            // Only null counts as "no list". A non-null empty list still takes the combined branch
            // below.
            if (virtualDriveConfiguration.AllowedSharesList == null)
            {
                return new EnumerateDirectoryCallback(
                    virtualDriveConfiguration,
                    virtualDriveService,
                    new EnumerateFolderDefault(virtualDriveConfiguration, virtualDriveService),
                    new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
            }
            else
            {
                // Any non-null AllowedSharesList, even one with no entries, selects the combined
                // folder listing.
                return new EnumerateDirectoryCallback(
                    virtualDriveConfiguration,
                    virtualDriveService,
                    new EnumerateFolderCombined(virtualDriveConfiguration, virtualDriveService),
                    new EnumerateFileDefault(virtualDriveConfiguration, virtualDriveService)).CbEnumerateDirectory;
            }
        }
    }
}
