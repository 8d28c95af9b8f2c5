using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SoldaTo.Tests.InstallerOffline
{
    /// <summary>
    /// One run of the offline installer in this process, as a user starts it: Program.Main with the
    /// user's arguments on its own thread, in a scratch machine: Program Files (x86) and the
    /// installer's folder with its Files\ (package, zip tool, WebView2 setup and uninstaller
    /// package from stubs/bin), the stand-ins' log, and Mono's machine registry in the scratch
    /// folder. WinForms needs an X display: without DISPLAY an Xvfb is started for the tests.
    /// </summary>
    public sealed class InstallerRun : IDisposable
    {
        public const string ClientImage = "MappedDrive.Client.Windows.Desktop.exe";

        private static readonly string Scratch = Repo.NewScratchFolder();
        private Thread _thread;
        private Exception _error;
        private Process _client;

        public string ProgramFilesX86 { get; }
        public string InstallerFolder { get; }
        public string FilesFolder => Path.Combine(InstallerFolder, "Files");
        public string StubsLog { get; }
        /// <summary>The client's folder, where its package installs it.</summary>
        public string ClientFolder => Path.Combine(ProgramFilesX86, "Dalradex", "SoldaTo-Client-Windows", "SoldaTo.Client.Windows.Desktop");

        static InstallerRun()
        {
            // Read once by Mono's registry, before its first use: HKLM lives in the scratch folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                StartXvfb();
            }
            // Present on every Windows machine; Mono's registry starts without it.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer").Dispose();
        }

        public InstallerRun()
        {
            string root = Repo.NewScratchFolder();
            ProgramFilesX86 = Path.Combine(root, "Program Files (x86)");
            InstallerFolder = Path.Combine(root, "installer");
            StubsLog = Path.Combine(root, "stubs.log");
            Directory.CreateDirectory(ProgramFilesX86);
            Directory.CreateDirectory(FilesFolder);
            File.WriteAllText(Path.Combine(FilesFolder, "SoldaTo.Installer.msi"), "client package");
            CopyStandIn("SoldaTo.Compress.exe", FilesFolder);
            CopyStandIn("MicrosoftEdgeWebview2Setup.exe", FilesFolder);
            // zip keeps the stand-in's execute bit, which the zip tool's unzip restores.
            Run("zip", $"-j -q \"{Path.Combine(FilesFolder, "DalraDex.Uninstall.zip")}\" \"{Path.Combine(Repo.StubsBin, "SoldaTo.Uninstall.exe")}\"");
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ProgramFilesX86);
            Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);
            Directory.SetCurrentDirectory(InstallerFolder);
        }

        /// <summary>Starts Program.Main with the arguments; Wait() waits for its end.</summary>
        public InstallerRun Start(params string[] args)
        {
            MethodInfo main = typeof(SoldaTo.Installer.Offline.Main).Assembly.GetType("SoldaTo.Installer.Offline.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            _thread = new Thread(() =>
            {
                try { main.Invoke(null, new object[] { args }); }
                catch (Exception e) { _error = e; }
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            return this;
        }

        public void Wait()
        {
            Assert(_thread.Join(TimeSpan.FromSeconds(60)), "Program.Main did not end");
            if (_error != null) throw new Exception("Program.Main failed", _error);
        }

        public bool Ended => !_thread.IsAlive;

        public string Log => File.Exists(StubsLog) ? File.ReadAllText(StubsLog) : "";

        /// <summary>The open form of that type (the wizard or a message box), once it is shown.</summary>
        public static Form WaitForForm(Func<Form, bool> match, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && f.Visible && match(f));
                    if (form != null) return form;
                }
                catch (InvalidOperationException) { } // the list changed while it was read
                Thread.Sleep(100);
            }
            throw new TimeoutException("no such form was shown");
        }

        /// <summary>Presses the button of the message box that reads that text.</summary>
        public static string AnswerMessageBox(string button)
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            Button answer = null;
            box.Invoke((Action)(() => answer = box.Controls.OfType<Button>().First(b => b.Text == button)));
            box.BeginInvoke((Action)answer.PerformClick);
            return text;
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Runs the action on the form's thread and waits for it.</summary>
        public static void OnForm(Form form, Action action) => form.Invoke(action);

        /// <summary>Clicks without waiting, as the click may open a modal message box.</summary>
        public static void Click(Form form, string button) => form.BeginInvoke((Action)(() => Control<Button>(form, button).PerformClick()));

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert(DateTime.Now < end, "timed out waiting for: " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>A process that tasklist lists as the running client (ended on Dispose).</summary>
        public Process StartClient()
        {
            var info = new ProcessStartInfo("bash", $"-c \"exec -a {ClientImage} sleep 600\"") { UseShellExecute = false };
            _client = Process.Start(info);
            Thread.Sleep(300);
            return _client;
        }

        public void Dispose()
        {
            if (_client != null && !_client.HasExited) _client.Kill();
            foreach (var listener in Trace.Listeners.OfType<TextWriterTraceListener>().Where(l => l.Name == "myListener").ToList())
            {
                Trace.Listeners.Remove(listener);
                listener.Close();
            }
        }

        private static void CopyStandIn(string name, string folder)
        {
            string target = Path.Combine(folder, name);
            File.Copy(Path.Combine(Repo.StubsBin, name), target);
            Run("chmod", $"+x \"{target}\"");
        }

        private static void Run(string program, string arguments)
        {
            Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>An Xvfb on a free display, ended by a watchdog once this process is gone.</summary>
        private static void StartXvfb()
        {
            int display = Enumerable.Range(70, 30).First(n => !File.Exists($"/tmp/.X{n}-lock"));
            int self = Process.GetCurrentProcess().Id;
            Run("bash", $"-c \"exec >/dev/null 2>&1; (Xvfb :{display} -screen 0 1024x768x24 -nolisten tcp & x=$!; while kill -0 {self}; do sleep 1; done; kill $x) &\"");
            WaitUntil(() => File.Exists($"/tmp/.X11-unix/X{display}"), "Xvfb", 10);
            Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }
    }
}
