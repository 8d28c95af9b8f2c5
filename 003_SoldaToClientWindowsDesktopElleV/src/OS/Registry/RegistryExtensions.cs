/*
 * Extension methods on RegistryPermission that test registry access. Each builds a new permission
 * for the key and access level and calls Demand. A SecurityException becomes false, success
 * becomes true, and any other exception reaches the caller. CanWriteKey and CanReadKey are the
 * same check with the access fixed to Write or Read.
 */
using System.Security;
using System.Security.Permissions;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry
{
    public static class RegistryExtensions
    {
        public static bool HavePermissionsOnKey(this RegistryPermission reg, RegistryPermissionAccess accessLevel, string key)
        {
            try
            {
                RegistryPermission registryPermission = new(accessLevel, key);
                registryPermission.Demand();

                return true;
            }
            catch (SecurityException)
            {

                return false;
            }
        }
        public static bool CanWriteKey(this RegistryPermission reg, string key)
        {
            try
            {
                RegistryPermission registryPermission = new(RegistryPermissionAccess.Write, key);
                registryPermission.Demand();
                return true;
            }
            catch (SecurityException)
            {

                return false;
            }
        }
        public static bool CanReadKey(this RegistryPermission reg, string key)
        {
            try
            {
                RegistryPermission registryPermission = new(RegistryPermissionAccess.Read, key);
                registryPermission.Demand();
                return true;
            }
            catch (SecurityException)
            {

                return false;
            }
        }
    }
}
