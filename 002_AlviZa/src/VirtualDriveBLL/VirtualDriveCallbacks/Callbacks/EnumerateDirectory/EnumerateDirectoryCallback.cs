/*
 * Answers a CBFS directory-enumeration event one entry per call. On the first call, or on a
 * restart, it gets an enumerator from the folder strategy, wraps it in a
 * DirectoryEnumerationContext and stores a GCHandle pointer to it in e.EnumerationContext, so
 * later calls resume where the last one stopped. Each call advances to the next entry that matches
 * the mask, exists or may be shown as a shortcut, and is not "." or "..". It hands that entry to
 * the file strategy and returns. When entries run out the handle is freed and the pointer cleared,
 * and exceptions become a result code.
 */
namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks.Callbacks.EnumerateDirectory
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using AlviZa.HttpClientBLL.Exceptions;
    using AlviZa.VirtualDriveBLL.Contexts;
    using AlviZa.VirtualDriveBLL.Types;
    using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService;
    using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features;
    using VirtualDriveEventDispatcherFeature = AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;

    public class EnumerateDirectoryCallback : BaseCallback, ICbEnumerateDirectory
    {
        /// <summary>
        /// Produces the enumerator of entries for a directory; EnumerateDirectoryFactory picks the
        /// implementation.
        /// </summary>
        private readonly IEnumerateFolder _enumerateFolder;
        private readonly IEnumerateFile _enumerateFile;

        public EnumerateDirectoryCallback(
            VirtualDriveConfiguration virtualDriveConfiguration,
            VirtualDriveService virtualDriveService,
            IEnumerateFolder enumerateFolder,
            IEnumerateFile enumerateFile) : base(virtualDriveConfiguration, virtualDriveService)
        {
            _enumerateFolder = enumerateFolder;
            _enumerateFile = enumerateFile;
        }

        public void CbEnumerateDirectory(object sender, callback.CBFSConnect.CBFSEnumerateDirectoryEventArgs e)
        {
            callback.CBFSConnect.CBFS virtDrive = null;
            DirectoryEnumerationContext enumerationContext = null;

            try
            {
                virtDrive = sender as callback.CBFSConnect.CBFS;

                // A restart with a live context frees the old handle and zeroes the pointer, so
                // the next block starts a fresh enumeration from the first entry.
                if ((e.Restart == true) && (e.EnumerationContext != (IntPtr)0))
                {
                    if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated)
                    {
                        GCHandle.FromIntPtr(e.EnumerationContext).Free();
                    }
                    e.EnumerationContext = (IntPtr)0;
                }

                if (e.EnumerationContext.Equals(IntPtr.Zero))
                {
                    var virtualFileSystemInfos = new List<VirtualFileSystemInfo>();
                    // The folder strategy receives the empty list and the event args and returns
                    // the enumerator that this and later calls draw from.
                    var getFilteredEnumerator = _enumerateFolder.EnumerateDirectoryContent(virtualFileSystemInfos, e);

                    enumerationContext = new DirectoryEnumerationContext(getFilteredEnumerator, e.DirectoryName, e.Mask, virtDrive);
                    // The handle keeps the context reachable through the native pointer between
                    // callbacks; it stays allocated until the entries run out or a restart frees
                    // it.
                    var pinnedEnumerator = GCHandle.Alloc(enumerationContext);
                    e.EnumerationContext = GCHandle.ToIntPtr(pinnedEnumerator);
                }
                else
                {
                    // A follow-up call for the same enumeration recovers the context built on the
                    // first call.
                    enumerationContext = DirectoryEnumerationContext.DirectoryEnumerationContextFromPointer(e.EnumerationContext);
                }

                // Starts as false so that a call which finds no qualifying entry reports the end
                // of enumeration.
                e.FileFound = false;
                VirtualFileSystemInfo fsi = null;

                // Entries failing any filter are skipped within this same call; the loop ends only
                // on a returned entry or an exhausted enumerator.
                while (enumerationContext.GetNextFileInfo(out fsi))
                {
                    if ((fsi != null) && (virtDrive.FileMatchesMask(e.Mask, fsi.Name, false)))
                    {
                        // display only existing files or pinned files
                        if (fsi.Exists || VirtualDriveConfiguration.DisplayShortcuts)
                        {
                            // ignore system dir-pointers
                            if ((fsi.Name != ".") && (fsi.Name != ".."))
                            {
                                e.FileFound = true;
                                _enumerateFile.EnumerateFile(enumerationContext, fsi, e);                                
                                // Returning here leaves the handle allocated, so the next call
                                // continues with the following entry.
                                return;
                            }
                        }
                    }
                }

                // Reaching this point means no entries remain, so the context is logged with its
                // final index and released.
                if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated)
                {
                    if (enumerationContext != null)
                    {
                        VirtualDriveService.Services.LogService.TraceInformation($@"CbCloseDirectoryEnumeration, FileName: {VirtualDriveConfiguration.DriveLetter}{e.DirectoryName}, count: {enumerationContext.GetIndex()}");
                    }
                    GCHandle.FromIntPtr(e.EnumerationContext).Free();
                }

                // A zero pointer tells the next call to start over rather than dereference a freed
                // handle.
                e.EnumerationContext = IntPtr.Zero;
            }
            catch (RaltezaHttpClientException ex) 
            {
                VirtualDriveService.Features.VirtualDriveEventDispatcher.Invoke(
                    this,
                    VirtualDriveEventDispatcherFeature.VirtualDriveEventArgs.Create(
                        $"Server Error: Can not get directory {e.DirectoryName} contents", 
                        VirtualDriveEventDispatcherFeature.VirtualDriveEventType.Error,
                        VirtualDriveEventDispatcherFeature.VirtualDriveEventMessageWindowKind.TaskBar));

                // HTTP client failures also notify the user on the taskbar before the result code
                // is set like any other exception.
                e.ResultCode = ExceptionToErrorCode(Callback.CBEnumerateDirectory, e.DirectoryName, ex);
            }
            catch (Exception ex)
            {
                e.ResultCode = ExceptionToErrorCode(Callback.CBEnumerateDirectory, e.DirectoryName, ex);
            }
        }
    }
}
