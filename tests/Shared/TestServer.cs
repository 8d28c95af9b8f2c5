// Starts the stand-in for the SoldaTo file server (stubs/SoldaToServer) in-process for a test.
using System;
using System.Collections.Generic;
using System.IO;
using SoldaTo.Stubs.Server;

namespace SoldaTo.Tests
{
    /// <summary>
    /// The server replacement on a free 127.0.0.1 port, serving a fresh scratch folder that holds one
    /// share ("Share", drive letter S) and knowing one user (UserName/Password). Settings may be changed
    /// before the requests. Dispose stops it and removes the scratch folder.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly FileServer _server;

        public const string ShareName = "Share";

        public string UserName => "tester";
        public string Password => "secret";
        public int Port => _server.Port;
        public string BaseUrl => _server.BaseUrl;
        public string Host => "127.0.0.1:" + Port;
        /// <summary>The folder holding one sub-folder per share.</summary>
        public string RootFolder => _server.RootFolder;
        public ServerSettings Settings => _server.Settings;

        private TestServer()
        {
            var settings = new ServerSettings
            {
                Users = new List<UserAccount> { new UserAccount { UserName = UserName, Password = Password, Fqdn = UserName + "@soldato.test" } },
                Shares = new List<ShareSettings> { new ShareSettings { SharePath = ShareName, DriveLetter = "S:" } },
            };
            string root = Repo.NewScratchFolder();
            Directory.CreateDirectory(Path.Combine(root, ShareName));
            _server = new FileServer(settings, root, 0);
            _server.Start();
        }

        public static TestServer Start()
        {
            return new TestServer();
        }

        public void Dispose()
        {
            _server.Dispose();
            try
            {
                Directory.Delete(RootFolder, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A file the test still holds open: the scratch folder stays.
            }
        }
    }
}
