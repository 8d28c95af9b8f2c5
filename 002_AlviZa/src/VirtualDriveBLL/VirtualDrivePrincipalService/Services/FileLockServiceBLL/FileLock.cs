/*
 * Holds whether a file is locked and with which LockType.
 */
namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;

public class FileLock
{
    public bool IsLocked;

    public LockType LockType;
}
