// Stand-in for RegisterExtensionDotNet40.exe, the Windows tool that registers (-i) or unregisters
// (-u) a .NET Explorer namespace extension library. As the tool does, it loads the library and
// calls, for each of its types, the static methods marked [ComRegisterFunction] (-i) or
// [ComUnregisterFunction] (-u) with that type. Each call is recorded in $STUBS_LOG; a library that
// is missing or can't be loaded ends it with 1.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SoldaTo.Stubs.RegisterExtension
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            File.AppendAllText(Environment.GetEnvironmentVariable("STUBS_LOG") ?? "/tmp/soldato-stubs.log",
                "RegisterExtensionDotNet40.exe " + string.Join(" ", args) + Environment.NewLine);
            if (args.Length != 2 || (args[0] != "-i" && args[0] != "-u"))
            {
                Console.Error.WriteLine("usage: RegisterExtensionDotNet40.exe -i|-u LIBRARY");
                return 2;
            }
            var function = args[0] == "-i" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            try
            {
                foreach (var type in Assembly.LoadFrom(args[1]).GetTypes())
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.IsDefined(function, false)))
                    {
                        method.Invoke(null, new object[] { type });
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[1] + ": " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
