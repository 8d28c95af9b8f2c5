// Stand-in for the SoldaTo file server (not the real product): api/v1/folder/* on the root folder.
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SoldaTo.Stubs.Server
{
    public class FolderRoutes
    {
        private readonly ServerState _state;

        public FolderRoutes(ServerState state)
        {
            _state = state;
        }

        /// <summary>The entries of a folder (path "" or "dav": the shares); hidden ones left out with skipHiddenFiles=True.
        /// A share whose provider asks the user to sign in answers with its address (the JSON error body).</summary>
        public object GetChildren(Call c)
        {
            c.Caller();
            string signIn = _state.ShareOf(c["path"])?.AuthenticationUrl;
            if (!string.IsNullOrEmpty(signIn))
            {
                throw new ServerError(JsonConvert.SerializeObject(new { Message = "The storage provider asks the user to sign in.", AuthenticationUrl = signIn }));
            }
            string local = _state.Local(c["path"]);
            if (!Directory.Exists(local))
            {
                throw new ServerError("Could not find a part of the path '" + c["path"] + "'.");
            }
            var entries = Directory.GetDirectories(local).OrderBy(d => d).Concat(local == _state.Server.RootFolder ? new string[0] : Directory.GetFiles(local).OrderBy(f => f))
                .Select(_state.Entry);
            if (c.Bool("skipHiddenFiles"))
            {
                entries = entries.Where(e => (e.Attributes & FileAttributes.Hidden) == 0);
            }
            return entries.ToList();
        }

        public object GetChildren2(Call c) => GetChildren(c);

        public object GetChildren4(Call c) => GetChildren(c);

        /// <summary>CreateDirectory(path, name): the new folder `name` inside `path`.</summary>
        public object CreateDirectory(Call c)
        {
            c.Caller();
            string path = c.Text("path") + "/" + c.Text("name");
            ServerState.RequireInShare(path);
            string local = _state.Local(path);
            if (Directory.Exists(local) || File.Exists(local))
            {
                return false;
            }
            Directory.CreateDirectory(local);
            return true;
        }

        public object DeleteDirectory(Call c)
        {
            string local = _state.InShare(c);
            if (!Directory.Exists(local))
            {
                return false;
            }
            foreach (var file in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
            {
                _state.RequireNotLockedByOther(file, c.SessionId);
            }
            Directory.Delete(local, true);
            return true;
        }

        public object GetDirectoryInfo(Call c)
        {
            c.Caller();
            string local = _state.Local(c["path"]);
            return Directory.Exists(local) ? _state.Entry(local) : null;
        }

        /// <summary>MoveDirectory(sourcePath, destPath): renames or moves a folder.</summary>
        public object MoveDirectory(Call c)
        {
            string source = _state.InShare(c, "sourcePath"), dest = _state.InShare(c, "destPath");
            if (!Directory.Exists(source) || Directory.Exists(dest) || File.Exists(dest))
            {
                return false;
            }
            Directory.Move(source, dest);
            _state.Moved(source, dest);
            return true;
        }

        /// <summary>IsDirectoryAccessible(folderPath).</summary>
        public object IsDirectoryAccessible(Call c)
        {
            c.Caller();
            return Directory.Exists(_state.Local(c["folderPath"] ?? c["path"]));
        }
    }
}
