/*
 * Loads assemblies the runtime cannot find from the folder of the executing assembly, and reports
 * unhandled exceptions in a message box. AssemblyResolve chooses an "exe" or "dll" extension from
 * the requested name, and AssemblyResolveImpl uses it to build the candidate path.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace SoldaTo.NamespaceExtension
{
    public static class AppDomainEvents
    {
        internal static Assembly AssemblyResolveImpl(ResolveEventArgs args, string extension)
        {
            var processInfo = Environment.Is64BitProcess ? "x64" : "x86";
            Trace.WriteLine("Assembly resolve: " + args.Name + " " + extension + " " +
                            processInfo);
            var assemblyNameShort = GetAssemblyNameWithoutVersion(args.Name);
            // Satellite resource assemblies are not searched for; returning null lets the
            // runtime's normal failure handling apply.
            if (assemblyNameShort.EndsWith(".resources"))
                return null;

            Trace.WriteLine("0: " + assemblyNameShort);
            var location = Assembly.GetExecutingAssembly().Location;
            Trace.WriteLine("1: " + location);
            // Swaps the executing assembly's file name for the requested short name plus
            // extension, e.g. C:\X\Ext.dll with a request for "Lib, Version=…" and "dll" becomes
            // C:\X\Lib.dll.
            location = location.Replace(GetAssemblyNameWithoutVersion(Assembly.GetExecutingAssembly().FullName) + ".dll", string.Format("{0}.{1}", assemblyNameShort, extension));
            Trace.WriteLine("Search in: " + location);
            try
            {
                return Assembly.LoadFrom(location);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                // A failed load returns null, so the resolve fails as if no handler were attached.
                return null;
            }
        }

        internal static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Trace.WriteLine("Assembly resolve start: '" + args.Name + "'");
            return AssemblyResolveImpl(args, args.Name.Contains("MappedDrive.Client.Windows.Desktop") ? "exe" : "dll");
        }

        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            MessageBox.Show("Unexpected error\r\n" + ex.Message, "SoldaTo [restricted]", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        private static string GetAssemblyNameWithoutVersion(string fullName)
        {
            // Keeps the text before the first comma, dropping version, culture and key; a name
            // with no comma is returned whole.
            return fullName.Split(',')[0];
        }
    }
}
