// Stand-in for the SoldaTo file server (not the real product): api/v1/AdminUtils/* (free space of
// a share's disk, the admin log).
using System;
using System.IO;

namespace SoldaTo.Stubs.Server
{
    public class AdminUtilsRoutes
    {
        private readonly ServerState _state;

        public AdminUtilsRoutes(ServerState state)
        {
            _state = state;
        }

        /// <summary>GetFreeSpace(rootPath = "Provider&lt;mwdsep&gt;Share"): the disk holding the share.</summary>
        public object GetFreeSpace(Call c)
        {
            c.Caller();
            string share = c.Text("rootPath");
            int separator = share.IndexOf("<mwdsep>", StringComparison.Ordinal);
            share = separator < 0 ? share : share.Substring(separator + "<mwdsep>".Length);
            var drive = new DriveInfo(Path.GetPathRoot(_state.Local(share)));
            return new { TotalNumberOfBytes = drive.TotalSize, TotalNumberOfFreeBytes = drive.TotalFreeSpace, FreeBytesAvailable = drive.AvailableFreeSpace };
        }

        /// <summary>AdminLog(message): a line in the server's log (its console).</summary>
        public object AdminLog(Call c)
        {
            string line = DateTime.UtcNow.ToString("o") + " " + c.Caller().UserName + ": " + c.Text("message");
            Console.WriteLine(line);
            return line;
        }
    }
}
