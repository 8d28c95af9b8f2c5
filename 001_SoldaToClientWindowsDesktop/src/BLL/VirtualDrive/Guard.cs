using System;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    /// <summary>
    /// Argument checks of the old drive layer (FilesCache).
    /// </summary>
    public static class Guard
    {
        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
