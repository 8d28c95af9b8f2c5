/*
 * Holds a fixed install folder and three paths built from it: the archive to unpack, the
 * registration tool, and the library that tool registers. All three resolve inside that folder.
 */
using System.IO;

namespace NamespaceExtensionInstaller
{
    public static class AppGlobals
    {
        public const string DlpClientFolderPath = @"C:\Program Files (x86)\Wanpath\SoldaTo-Client-Windows\SoldaTo.Client.Windows.Desktop\DLP Client";
        public static readonly string DlpClientZipFile = Path.Combine(DlpClientFolderPath, "DLP Client.zip");
        public static readonly string DlpNamespaceExtensionRegisterApplication = Path.Combine(DlpClientFolderPath, "RegisterExtensionDotNet40.exe");
        public static readonly string DlpNamespaceExtensionLibrary = Path.Combine(DlpClientFolderPath, "SoldaTo.NamespaceExtension.dll");
    }
}
