using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

[assembly: AssemblyTitle("MappedDrive.Client.Windows.Desktop")]
[assembly: AssemblyProduct("SoldaTo")]
[assembly: ComVisible(false)]
// The uninstaller and the installer find a running client by this Guid (InstanceRunning.IsProcessRunning).
[assembly: Guid("02639d71-0935-35e8-9d1b-9dd1a2a34627")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
