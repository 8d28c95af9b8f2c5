// The quota features import this namespace; no type of it is used.
namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveFileInfoFeature
{
}
