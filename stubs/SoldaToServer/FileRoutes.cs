// Stand-in for the SoldaTo file server (not the real product): api/v1/file/* on the root folder
// (create, delete, info, locks, moves, copies, ranged reads, writes, share links).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SoldaTo.Stubs.Server
{
    public class FileRoutes
    {
        private readonly ServerState _state;
        /// <summary>WriteFile5/WriteFile6 uploads by file id.</summary>
        private readonly ConcurrentDictionary<string, Upload> _uploads = new ConcurrentDictionary<string, Upload>();

        public FileRoutes(ServerState state)
        {
            _state = state;
        }

        private string NewFile(Call c, string name = "path")
        {
            string local = _state.InShare(c, name);
            _state.RequireAllowedType(local);
            return local;
        }

        public object CreateFile(Call c)
        {
            string local = NewFile(c);
            if (File.Exists(local) || Directory.Exists(local))
            {
                return false;
            }
            File.WriteAllBytes(local, new byte[0]);
            return true;
        }

        /// <summary>Creates the file when missing; answers its entry.</summary>
        public object CreateFile2(Call c)
        {
            string local = NewFile(c);
            if (!File.Exists(local))
            {
                File.WriteAllBytes(local, new byte[0]);
            }
            return _state.Entry(local);
        }

        /// <summary>CreateOfficeFile(path = folder, ext): a new empty "New Document.ext" in the folder (a share's own folder too); answers its server path.</summary>
        public object CreateOfficeFile(Call c)
        {
            c.Caller();
            ServerState.RequireInShare(c.Text("path") + "/New Document");
            string folder = _state.Local(c["path"]);
            string ext = "." + c.Text("ext").TrimStart('.');
            _state.RequireAllowedType(ext);
            string local = Path.Combine(folder, "New Document" + ext);
            for (int i = 2; File.Exists(local); i++)
            {
                local = Path.Combine(folder, "New Document (" + i + ")" + ext);
            }
            File.WriteAllBytes(local, new byte[0]);
            return "dav/" + _state.ServerPath(local);
        }

        /// <summary>BlockFile(filePath): the file may no longer be read (its entry says DownloadDisabled).</summary>
        public object BlockFile(Call c)
        {
            string local = _state.InShare(c, "filePath");
            if (!File.Exists(local))
            {
                return false;
            }
            _state.Blocked[local] = true;
            return true;
        }

        public object DeleteFile(Call c)
        {
            string local = _state.InShare(c);
            if (!File.Exists(local))
            {
                return false;
            }
            _state.RequireNotLockedByOther(local, c.SessionId);
            File.Delete(local);
            _state.Locks.TryRemove(local, out _);
            _state.Attributes.TryRemove(local, out _);
            _state.Blocked.TryRemove(local, out _);
            return true;
        }

        public object GetFileInfo(Call c)
        {
            c.Caller();
            string local = _state.Local(c["path"]);
            return File.Exists(local) || Directory.Exists(local) ? _state.Entry(local) : null;
        }

        /// <summary>True when another session holds the lock.</summary>
        public object IsLocked(Call c)
        {
            string local = _state.InShare(c);
            return _state.Locks.TryGetValue(local, out var info) && info.SessionId != c.SessionId;
        }

        public object IsLocked2(Call c) => LockState(c, _state.InShare(c));

        public object LockFile(Call c)
        {
            string local = _state.InShare(c);
            var info = _state.Locks.GetOrAdd(local, _ => new FileLockInfo { SessionId = c.SessionId, UserName = c.Caller().UserName, Owner = "" });
            return info.SessionId == c.SessionId;
        }

        /// <summary>LockFile4(path, owner, coEdit): locks unless another session holds it; answers the lock state.</summary>
        public object LockFile4(Call c)
        {
            string local = _state.InShare(c);
            bool coEdit = c.Bool("coEdit");
            var info = _state.Locks.GetOrAdd(local, _ => new FileLockInfo { SessionId = c.SessionId, UserName = c.Caller().UserName, Owner = c.Text("owner"), CoEdit = coEdit });
            if (info.SessionId == c.SessionId)
            {
                info.CoEdit = coEdit;
            }
            return LockState(c, local);
        }

        public object UnlockFile(Call c)
        {
            string local = _state.InShare(c);
            return _state.Locks.TryGetValue(local, out var info) && info.SessionId == c.SessionId && _state.Locks.TryRemove(local, out _);
        }

        /// <summary>UnlockFile2(path, owner).</summary>
        public object UnlockFile2(Call c) => UnlockFile(c);

        private object LockState(Call c, string local)
        {
            bool locked = _state.Locks.TryGetValue(local, out var info);
            bool mine = locked && info.SessionId == c.SessionId;
            return new
            {
                LocksCount = locked ? 1 : 0,
                LockedByMySessionId = mine && !info.CoEdit,
                LockedByMySessionIdForCoEdit = mine && info.CoEdit,
                LockedByOtherSessionId = locked && !mine,
                OpenedDirectly = false,
            };
        }

        /// <summary>MoveFile(sourcePath, destPath): false when the source is missing or the target exists.</summary>
        public object MoveFile(Call c)
        {
            string source = _state.InShare(c, "sourcePath"), dest = NewFile(c, "destPath");
            if (!File.Exists(source) || File.Exists(dest) || Directory.Exists(dest))
            {
                return false;
            }
            _state.RequireNotLockedByOther(source, c.SessionId);
            File.Move(source, dest);
            _state.Moved(source, dest);
            return true;
        }

        /// <summary>Answers the moved file's entry (Exists false when nothing moved).</summary>
        public object MoveFile2(Call c)
        {
            MoveFile(c);
            return _state.Entry(_state.Local(c["destPath"]));
        }

        /// <summary>CopyFile(sourcePath, destPath): copies over the target.</summary>
        public object CopyFile(Call c)
        {
            string source = _state.InShare(c, "sourcePath"), dest = NewFile(c, "destPath");
            _state.RequireNotLockedByOther(dest, c.SessionId);
            File.Copy(source, dest, true);
            return true;
        }

        /// <summary>SaveCopy(path, destination): a copy of the file under the destination path.</summary>
        public object SaveCopy(Call c)
        {
            string source = _state.InShare(c), dest = NewFile(c, "destination");
            if (File.Exists(dest))
            {
                throw new ServerError("The file '" + c["destination"] + "' already exists.");
            }
            File.Copy(source, dest);
            return true;
        }

        /// <summary>ReadFile(path, startIndex, count): the bytes of that range (fewer at the end of the file).</summary>
        public object ReadFile(Call c)
        {
            string local = _state.InShare(c);
            if (_state.Blocked.ContainsKey(local))
            {
                throw new ServerError("UserIsNotAuthorizedToPerformTheOperationException: '" + c["path"] + "' is blocked.");
            }
            using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long start = Math.Min(c.Long("startIndex"), stream.Length);
                var bytes = new byte[Math.Min(c.Long("count"), stream.Length - start)];
                stream.Position = start;
                int read = 0;
                while (read < bytes.Length)
                {
                    read += stream.Read(bytes, read, bytes.Length - read);
                }
                return bytes;
            }
        }

        /// <summary>ReadFile2(path, startIndex, count, lockFile): with lockFile=True the file is locked for the session too.</summary>
        public object ReadFile2(Call c)
        {
            if (c.Bool("lockFile"))
            {
                LockFile(c);
            }
            return ReadFile(c);
        }

        /// <summary>SetFileAttributes(path, fileAttributes as a number).</summary>
        public object SetFileAttributes(Call c)
        {
            string local = _state.InShare(c);
            if (!File.Exists(local) && !Directory.Exists(local))
            {
                return false;
            }
            var attributes = (FileAttributes)int.Parse(c.Text("fileAttributes"), CultureInfo.InvariantCulture);
            _state.Attributes[local] = attributes;
            if (File.Exists(local))
            {
                File.SetAttributes(local, (attributes & FileAttributes.ReadOnly) != 0 ? FileAttributes.ReadOnly : FileAttributes.Normal);
            }
            return true;
        }

        public object SetFileDateTimeStamp(Call c)
        {
            string local = _state.InShare(c);
            if (!File.Exists(local))
            {
                return false;
            }
            DateTime time(string name) => DateTime.Parse(c.Text(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            File.SetCreationTimeUtc(local, time("creationTimeUtc"));
            File.SetLastAccessTimeUtc(local, time("lastAccessTimeUtc"));
            File.SetLastWriteTimeUtc(local, time("lastWriteTimeUtc"));
            return true;
        }

        /// <summary>SetLength(path, length); also SetFileLength(path, totalLength). A file not yet on
        /// the server is created with its folder, as WriteFile does (a new file's size is set before it is written).</summary>
        public object SetLength(Call c)
        {
            string local = NewFile(c);
            long length = c.Long("length", c.Long("totalLength"));
            _state.RequireNotLockedByOther(local, c.SessionId);
            _state.RequireSize(length);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (var stream = new FileStream(local, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.SetLength(length);
            }
            return true;
        }

        public object SetFileLength(Call c) => SetLength(c);

        /// <summary>WriteFile(path, startIndex, totalLength) with the bytes as the body; the file ends at totalLength.</summary>
        public object WriteFile(Call c)
        {
            string local = NewFile(c);
            _state.RequireNotLockedByOther(local, c.SessionId);
            long total = c.Long("totalLength", -1);
            _state.RequireSize(Math.Max(total, c.Long("startIndex") + c.Body.Length));
            WriteAt(local, c.Long("startIndex"), c.Body, total);
            if (c.Bool("unlockFileAfterWrite"))
            {
                _state.Locks.TryRemove(local, out _);
            }
            return true;
        }

        /// <summary>WriteFile2/WriteFile3: as WriteFile, answering the file's entry.</summary>
        public object WriteFile2(Call c)
        {
            WriteFile(c);
            return _state.Entry(_state.Local(c["path"]));
        }

        public object WriteFile3(Call c) => WriteFile2(c);

        /// <summary>A file written into a folder that is not there yet (a bulk upload of a folder tree) gets its folders.</summary>
        private static void WriteAt(string local, long position, byte[] bytes, long totalLength)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (var stream = new FileStream(local, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.Position = position;
                stream.Write(bytes, 0, bytes.Length);
                if (totalLength >= 0)
                {
                    stream.SetLength(totalLength);
                }
            }
        }

        /// <summary>WriteFile5Start(path, createTempFileFromOriginalFile): an upload into a temporary file; answers its file id.</summary>
        public object WriteFile5Start(Call c)
        {
            string local = NewFile(c);
            _state.RequireNotLockedByOther(local, c.SessionId);
            var upload = new Upload { Target = local, SessionId = c.SessionId, Temp = Path.GetTempFileName() };
            if (c.Bool("createTempFileFromOriginalFile") && File.Exists(local))
            {
                File.Copy(local, upload.Temp, true);
            }
            return Begin(upload);
        }

        /// <summary>WriteFile6Start(path, fileLength, overwriteExistingFile, lastWriteTimeUtc).</summary>
        public object WriteFile6Start(Call c)
        {
            string local = NewFile(c);
            _state.RequireNotLockedByOther(local, c.SessionId);
            if (File.Exists(local) && !c.Bool("overwriteExistingFile", true))
            {
                throw new ServerError("The file '" + c["path"] + "' already exists.");
            }
            long length = c.Long("fileLength", -1);
            _state.RequireSize(length);
            var upload = new Upload { Target = local, SessionId = c.SessionId, Temp = Path.GetTempFileName(), Length = length };
            if (!string.IsNullOrEmpty(c["lastWriteTimeUtc"]))
            {
                upload.LastWriteTimeUtc = DateTime.Parse(c["lastWriteTimeUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            return Begin(upload);
        }

        private string Begin(Upload upload)
        {
            string fileId = Guid.NewGuid().ToString("N");
            _uploads[fileId] = upload;
            return fileId;
        }

        private Upload Find(Call c)
        {
            c.Caller();
            if (!_uploads.TryGetValue(c.Text("fileId"), out var upload) || upload.SessionId != c.SessionId)
            {
                throw new ServerError("The upload '" + c["fileId"] + "' is not known.");
            }
            return upload;
        }

        /// <summary>WriteFile5/WriteFile6/WriteFile6Async(fileId, startIndex) with the bytes as the body: answers the count written.</summary>
        public object WriteFile5(Call c)
        {
            var upload = Find(c);
            if (upload.Status != null)
            {
                throw new ServerError("The upload '" + c["fileId"] + "' is closed.");
            }
            lock (upload)
            {
                _state.RequireSize(c.Long("startIndex") + c.Body.Length);
                WriteAt(upload.Temp, c.Long("startIndex"), c.Body, -1);
            }
            return c.Body.LongLength;
        }

        public object WriteFile6(Call c) => WriteFile5(c);

        public object WriteFile6Async(Call c) => WriteFile5(c);

        /// <summary>WriteFile5End(fileId, checksum, requiredFileLength, modifiedDataLength) / WriteFile6End(fileId, checksum[, fileLength]):
        /// checks the SHA-1 (when given) and puts the file in place; answers "true".</summary>
        public object WriteFile5End(Call c)
        {
            var upload = Find(c);
            lock (upload)
            {
                try
                {
                    long length = c.Long("requiredFileLength", c.Long("fileLength", upload.Length));
                    if (length >= 0)
                    {
                        using (var stream = new FileStream(upload.Temp, FileMode.Open, FileAccess.Write))
                        {
                            stream.SetLength(length);
                        }
                    }
                    string checksum = c.Text("checksum");
                    if (checksum.Length > 0)
                    {
                        using (var sha1 = SHA1.Create())
                        using (var stream = File.OpenRead(upload.Temp))
                        {
                            string actual = string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("x2")));
                            if (!string.Equals(actual, checksum, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new ServerError("Checksum mismatch: the uploaded file is not the one sent.");
                            }
                        }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(upload.Target));
                    using (var source = File.OpenRead(upload.Temp))
                    using (var target = new FileStream(upload.Target, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        source.CopyTo(target);
                    }
                    if (upload.LastWriteTimeUtc.HasValue)
                    {
                        File.SetLastWriteTimeUtc(upload.Target, upload.LastWriteTimeUtc.Value);
                    }
                    upload.Status = "Success";
                }
                catch (Exception e)
                {
                    upload.Status = e.Message;
                    throw;
                }
                finally
                {
                    File.Delete(upload.Temp);
                }
            }
            return "true";
        }

        public object WriteFile6End(Call c) => WriteFile5End(c);

        /// <summary>WriteFile6Status(fileId): "Success", "InProgress" before the end, or the error of the end.</summary>
        public object WriteFile6Status(Call c) => Find(c).Status ?? "InProgress";

        /// <summary>WriteFile6Cancel(fileId): drops the upload.</summary>
        public object WriteFile6Cancel(Call c)
        {
            var upload = Find(c);
            _uploads.TryRemove(c.Text("fileId"), out _);
            if (upload.Status == null)
            {
                File.Delete(upload.Temp);
            }
            return true;
        }

        /// <summary>GetFileUploadLink(path): a link the file's bytes are PUT to (with Content-Range), valid for an hour.</summary>
        public object GetFileUploadLink(Call c)
        {
            string local = NewFile(c);
            if (!_state.Settings.SupportsDirectUploads)
            {
                throw new ServerError("Direct uploads are not enabled.");
            }
            _state.RequireNotLockedByOther(local, c.SessionId);
            string token = Guid.NewGuid().ToString("N");
            var expires = DateTime.UtcNow.AddHours(1);
            _state.UploadLinks[token] = new Upload { Target = local, SessionId = c.SessionId, Temp = Path.GetTempFileName(), ExpiresOnUtc = expires };
            return new { Link = _state.Server.BaseUrl + "upload/" + token, ExpiresOnUtc = expires };
        }

        /// <summary>GetPublicShareLinkSettings(path): the public link of the file, if any.</summary>
        public object GetPublicShareLinkSettings(Call c)
        {
            string local = _state.InShare(c);
            var link = _state.ShareLinks.FirstOrDefault(l => l.Value.Target == local);
            return new
            {
                IsShared = link.Value != null,
                Link = link.Value == null ? "" : _state.Server.BaseUrl + "share/" + link.Key,
                ExpiresOnUtc = link.Value?.ExpiresOnUtc,
            };
        }

        /// <summary>SharePublicly(path, allowUpload, allowDownload, allowEdit, password, expiresAfterDays, maxDownloads): answers the link
        /// (served at /share/{token}?password=..., 0 days or downloads = no limit).</summary>
        public object SharePublicly(Call c)
        {
            string local = _state.InShare(c);
            if (!File.Exists(local))
            {
                throw new ServerError("Could not find file '" + c["path"] + "'.");
            }
            long days = c.Long("expiresAfterDays");
            var link = new ShareLink
            {
                Target = local,
                AllowDownload = c.Bool("allowDownload", true),
                Password = c.Text("password"),
                ExpiresOnUtc = days > 0 ? DateTime.UtcNow.AddDays(days) : (DateTime?)null,
                MaxDownloads = (int)c.Long("maxDownloads"),
            };
            foreach (var previous in _state.ShareLinks.Where(l => l.Value.Target == local).ToList())
            {
                _state.ShareLinks.TryRemove(previous.Key, out _);
            }
            string token = Guid.NewGuid().ToString("N");
            _state.ShareLinks[token] = link;
            return _state.Server.BaseUrl + "share/" + token;
        }
    }

    public class Upload
    {
        public string Target;
        public string Temp;
        public string SessionId;
        public long Length = -1;
        public DateTime? LastWriteTimeUtc;
        /// <summary>End of a direct upload's link, and the bytes it received.</summary>
        public DateTime ExpiresOnUtc;
        public long Received;
        /// <summary>null while open, then "Success" or the error of the end.</summary>
        public string Status;
    }

    public class ShareLink
    {
        public string Target;
        public bool AllowDownload;
        public string Password;
        public DateTime? ExpiresOnUtc;
        public int MaxDownloads;
        public int Downloads;
    }
}
