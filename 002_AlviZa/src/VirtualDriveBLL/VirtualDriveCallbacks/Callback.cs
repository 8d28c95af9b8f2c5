/*
 * Names the virtual drive's callback kinds, covering mounting, volume queries, file open, close,
 * I/O and directory enumeration; OperationExecuted receives one of these with each file path.
 */
namespace AlviZa.VirtualDriveBLL.VirtualDriveCallbacks
{
    public enum Callback
    {
        CBMount,
        CBUnmount,
        CBGetVolumeSize,
        CBGetVolumeLabel,
        CBSetVolumeLabel,
        CBGetVolumeId,
        CBCreateFile,
        CBOpenFile,
        CBCloseFile,
        CBGetFileInfo,
        CBEnumerateDirectory,
        CBCloseDirectoryEnumeration,
        CBSetAllocationSize,
        CBSetFileSize,
        CBSetFileAttributes,
        CBCanFileBeDeleted,
        CBDeleteFile,
        CBRenameOrMoveFile,
        CBReadFile,
        CBWriteFile,
        CBCleanupFile
    }
}
