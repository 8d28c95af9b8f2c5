// Stand-in for the SoldaTo file server (not the real product): the pages a browser or the client
// opens outside the API (sign-in page with its logo, logo image, viewer pages, public share links).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace SoldaTo.Stubs.Server
{
    public class Pages
    {
        private readonly ServerState _state;

        public Pages(ServerState state)
        {
            _state = state;
        }

        public Func<Call, object> Find(string path)
        {
            path = path.TrimEnd('/').ToLowerInvariant();
            if (path == "/account/login" || path == "/account/loginmappedsso")
            {
                return Login;
            }
            if (path == "/account/loginresponse.aspx")
            {
                return c => Html("<p>Signed in as " + HttpUtility.HtmlEncode(c["username"]) + ".</p>");
            }
            if (path == "/images/soldato-corplogo.png")
            {
                return c => new Page("image/png", ServerRoutes.Logo());
            }
            if (path == "/view.aspx")
            {
                return View;
            }
            if (path == "/office.aspx")
            {
                return Office;
            }
            if (path.StartsWith("/upload/"))
            {
                return c => Uploaded(c, path.Substring("/upload/".Length));
            }
            if (path.StartsWith("/share/"))
            {
                return c => SharedFile(c, path.Substring("/share/".Length));
            }
            return null;
        }

        /// <summary>The sign-in page (with the logo inline); a POST of username/password signs in and
        /// goes on to /Account/LoginResponse.aspx?username=...&amp;session=...</summary>
        private object Login(Call c)
        {
            string error = "";
            if (c.Request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(c.Body));
                string name = form["username"] ?? "";
                var account = _state.Settings.Users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase) && u.Password == form["password"]);
                if (account != null)
                {
                    string sessionId = Guid.NewGuid().ToString("N");
                    _state.Server.Sessions[sessionId] = account;
                    c.Redirect = "/Account/LoginResponse.aspx?username=" + HttpUtility.UrlEncode(account.UserName) + "&session=" + sessionId;
                    return Html("<p>Signed in.</p>");
                }
                error = "<p class=\"error\">Incorrect username or password!</p>";
            }
            return Html("<img id=\"LogoImage\" alt=\"logo\" src=\"data:image/png;base64," + Convert.ToBase64String(ServerRoutes.Logo()) + "\" />" + error
                + "<form method=\"post\"><input name=\"username\" /><input name=\"password\" type=\"password\" /><button type=\"submit\">Sign in</button></form>");
        }

        /// <summary>/share/{token}?password=...: the shared file while the link holds.</summary>
        private object SharedFile(Call c, string token)
        {
            if (!_state.ShareLinks.TryGetValue(token, out var link) || !File.Exists(link.Target)
                || (link.ExpiresOnUtc.HasValue && link.ExpiresOnUtc < DateTime.UtcNow)
                || (link.MaxDownloads > 0 && link.Downloads >= link.MaxDownloads) || !link.AllowDownload)
            {
                throw new ServerError(404, "The share link is not valid.");
            }
            if (!string.IsNullOrEmpty(link.Password) && c["password"] != link.Password)
            {
                throw new ServerError(403, "The share link needs its password.");
            }
            link.Downloads++;
            return File.ReadAllBytes(link.Target);
        }

        /// <summary>view.aspx?id=dav2/&lt;path&gt;&amp;sess=&lt;session&gt;&amp;shs=&lt;Base64 HMAC-SHA256 of the session&gt;: the file, shown inline.</summary>
        private object View(Call c)
        {
            string session = c.Text("sess");
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes("YOUR_HASH_KEY")))
            {
                if (!_state.Server.Sessions.ContainsKey(session) || Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(session))) != c.Text("shs"))
                {
                    throw new ServerError(403, FileServer.SessionExpired);
                }
            }
            return Shown(c.Text("id"));
        }

        /// <summary>Office.aspx?id=&lt;file id&gt;&amp;src=&lt;path&gt;&amp;m=0&amp;openToken=&lt;one-time password&gt;&amp;token=&lt;session&gt;: the file, once per password.</summary>
        private object Office(Call c)
        {
            if (!_state.OneTimePasswords.TryRemove(c.Text("openToken"), out string session) || session != c.Text("token") || !_state.Server.Sessions.ContainsKey(session))
            {
                throw new ServerError(403, "The one-time password is not valid.");
            }
            return Shown(c.Text("src"));
        }

        private Page Shown(string serverPath)
        {
            string local = _state.Local(serverPath);
            if (!File.Exists(local))
            {
                throw new ServerError(404, "Could not find file '" + serverPath + "'.");
            }
            return new Page(MimeMapping.GetMimeMapping(local), File.ReadAllBytes(local));
        }

        /// <summary>PUT /upload/{token} with "Content-Range: bytes first-last/total": writes the range; the
        /// range that completes the file puts it in place and answers its entry.</summary>
        private object Uploaded(Call c, string token)
        {
            if (!_state.UploadLinks.TryGetValue(token, out var upload) || upload.ExpiresOnUtc < DateTime.UtcNow)
            {
                throw new ServerError(404, "The upload link is not valid.");
            }
            var range = System.Text.RegularExpressions.Regex.Match(c.Request.Headers["Content-Range"] ?? "", @"bytes (\d+)-(\d+)/(\d+)");
            long first = range.Success ? long.Parse(range.Groups[1].Value) : 0;
            long total = range.Success ? long.Parse(range.Groups[3].Value) : c.Body.Length;
            _state.RequireSize(total);
            lock (upload)
            {
                using (var stream = new FileStream(upload.Temp, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    stream.Position = first;
                    stream.Write(c.Body, 0, c.Body.Length);
                }
                upload.Received += c.Body.Length;
                if (upload.Received < total)
                {
                    return new { upload.Received };
                }
                _state.UploadLinks.TryRemove(token, out _);
                using (var source = File.OpenRead(upload.Temp))
                using (var target = new FileStream(upload.Target, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    source.CopyTo(target);
                }
                File.Delete(upload.Temp);
            }
            return _state.Entry(upload.Target);
        }

        private static Page Html(string body)
        {
            return new Page("text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><title>SoldaTo</title></head><body>" + body + "</body></html>"));
        }
    }
}
