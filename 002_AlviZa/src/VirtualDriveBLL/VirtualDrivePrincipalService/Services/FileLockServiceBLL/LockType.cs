namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Services.FileLockServiceBLL;

/// <summary>
/// Exclusive: the file is edited through the drive alone. CoEdit: shared with other editors of the
/// same document (opened in a desktop application).
/// </summary>
public enum LockType
{
    Exclusive,
    CoEdit
}
