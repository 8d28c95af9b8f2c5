/*
 * Pairs a SafeFileHandle with a pointer-sized Context value, which the constructor sets to
 * IntPtr.Zero.
 */
using SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive.EventArguments;
using SoldaTo.Client.Windows.Desktop.ElleVio;
using System;
using Microsoft.Win32.SafeHandles;

namespace SoldaTo.Client.Windows.Desktop.BLL.VirtualDrive
{
    public class AlternateDataStreamContext
    {
        public SafeFileHandle hFile;
        public IntPtr Context;

        public AlternateDataStreamContext(SafeFileHandle Value) { hFile = Value; Context = IntPtr.Zero; }
    }
}
