/*
 * Signals that a file is already locked, with a message built from the file name. ToString goes
 * through the shared log formatter.
 */
using AlviZa.LogServiceBLL;
using System;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;

public class FileIsLockedException : Exception
{
    public override string ToString() => Log.ExceptionToString(this);

    private FileIsLockedException(string message) : base(message)
    {
    }

    public static FileIsLockedException Create(string fileName)
    {
        return new FileIsLockedException($"File {fileName} is already locked");
    }
}
