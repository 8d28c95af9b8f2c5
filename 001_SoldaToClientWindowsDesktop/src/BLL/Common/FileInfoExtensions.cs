/*
 * Calls the callback with the file's full path only if the file exists and its extension is ".msi"
 * in any letter case.
 */
using System;
using System.IO;

namespace SoldaTo.Client.Windows.Desktop.BLL.Common
{
    public static class FileInfoExtensions
    {
        public static void IfMsiFileExists( this FileInfo fileInfo, Action<string> onFileExists )
        {
            if( !fileInfo.Exists || fileInfo.Extension.ToLower() != ".msi" ) return;

            onFileExists.Invoke(fileInfo.FullName);
        }
    }
}
