// Stand-in for the SoldaTo file server (not the real product): a small HttpListener server that
// serves the shares of a root folder (one sub-folder per share) to the client code.
//
// Conventions (what the client code expects, see the route classes beside this file):
// - Route: {base}/api/{v1|v2}/{controller}/{action}?{query}; controller and action are matched
//   case-insensitively, v1 and v2 alike. An action ending in "Win" is the Windows-login variant of
//   the same action: without a live `sessionId` it takes `currentLogin` (DOMAIN\name), accepted
//   when the name is the WindowsLoginUser setting.
// - Query values are UTF-8 URL-encoded; booleans True/False; times in the "o" format.
// - Answer: JSON (Newtonsoft) of the result (bool, number, string, object, array); byte[] results
//   (file reads, logo, speed test) are the raw bytes as application/octet-stream.
// - Errors: HTTP 500 (404 for an unknown route) with the error text as the plain-text body, e.g.
//   "Session is expired!" for an unknown or ended session.
// - Server paths: "dav/Share/dir/file", "Share\dir\file", "//Share//\dir" and "" (the root, which
//   lists the shares) are all accepted; "dav"/"dav2" in front is dropped. Answers carry
//   FullName = "dav/Share/dir/file".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace SoldaTo.Stubs.Server
{
    /// <summary>The server: listens on 127.0.0.1:Port and answers the client's routes.</summary>
    public class FileServer : IDisposable
    {
        public const string SessionExpired = "Session is expired!";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<Call, object>> _routes = new Dictionary<string, Func<Call, object>>(StringComparer.OrdinalIgnoreCase);
        internal readonly ConcurrentDictionary<string, UserAccount> Sessions = new ConcurrentDictionary<string, UserAccount>();
        private readonly Pages _pages;

        public int Port { get; }
        public string RootFolder { get; }
        public ServerSettings Settings { get; set; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        public FileServer(ServerSettings settings, string rootFolder, int port)
        {
            Settings = settings;
            RootFolder = Path.GetFullPath(rootFolder);
            Port = port == 0 ? FreePort() : port;
            Directory.CreateDirectory(RootFolder);
            var state = new ServerState(this);
            _pages = new Pages(state);
            foreach (var routes in new object[] { new UserRoutes(state), new ServerRoutes(state), new FolderRoutes(state), new FileRoutes(state), new AdminUtilsRoutes(state) })
            {
                string controller = routes.GetType().Name.Replace("Routes", "");
                foreach (var method in routes.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    var target = routes;
                    var m = method;
                    _routes[controller + "/" + m.Name] = c => m.Invoke(target, new object[] { c });
                }
            }
            _listener.Prefixes.Add(BaseUrl);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "SoldaToServer" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var call = new Call(this, context.Request);
                string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                Func<Call, object> route = null;
                if (parts.Length == 4 && parts[0].Equals("api", StringComparison.OrdinalIgnoreCase))
                {
                    string action = parts[3];
                    if (action.EndsWith("Win", StringComparison.OrdinalIgnoreCase) && !_routes.ContainsKey(parts[2] + "/" + action))
                    {
                        action = action.Substring(0, action.Length - 3);
                        call.WindowsLogin = true;
                    }
                    _routes.TryGetValue(parts[2] + "/" + action, out route);
                }
                else
                {
                    route = _pages.Find(context.Request.Url.AbsolutePath);
                }
                if (route == null)
                {
                    throw new ServerError(404, "HTTP Error 404. The requested resource is not found.");
                }
                object result;
                try
                {
                    result = route(call);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                if (call.Redirect != null)
                {
                    response.AddHeader("Location", call.Redirect);
                }
                Write(response, call.Redirect != null ? 302 : 200, result);
            }
            catch (ServerError e)
            {
                Write(response, e.Status, new Page("text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.Message)));
            }
            catch (Exception e)
            {
                Write(response, 500, new Page("text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.Message)));
            }
        }

        private static void Write(HttpListenerResponse response, int status, object result)
        {
            try
            {
                byte[] body;
                if (result is byte[] bytes)
                {
                    response.ContentType = "application/octet-stream";
                    body = bytes;
                }
                else if (result is Page page)
                {
                    response.ContentType = page.ContentType;
                    body = page.Body;
                }
                else
                {
                    response.ContentType = "application/json; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                }
                response.StatusCode = status;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.OutputStream.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }
    }

    /// <summary>An error answered with its status and text.</summary>
    public class ServerError : Exception
    {
        public int Status { get; }
        public ServerError(int status, string message) : base(message) { Status = status; }
        public ServerError(string message) : this(500, message) { }
    }

    /// <summary>A raw answer (HTML page, image).</summary>
    public class Page
    {
        public string ContentType { get; }
        public byte[] Body { get; }
        public Page(string contentType, byte[] body) { ContentType = contentType; Body = body; }
    }

    /// <summary>One request: its query, body and the caller's session.</summary>
    public class Call
    {
        private readonly FileServer _server;
        private byte[] _body;
        public HttpListenerRequest Request { get; }
        public NameValueCollection Query { get; }
        public bool WindowsLogin { get; set; }
        /// <summary>Where a page sends the browser next.</summary>
        public string Redirect { get; set; }

        public Call(FileServer server, HttpListenerRequest request)
        {
            _server = server;
            Request = request;
            Query = HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8);
        }

        public string this[string name] => Query[name];

        public string Text(string name, string fallback = "") => Query[name] ?? fallback;

        public bool Bool(string name, bool fallback = false) => Query[name] == null ? fallback : bool.Parse(Query[name]);

        public long Long(string name, long fallback = 0) => string.IsNullOrEmpty(Query[name]) ? fallback : long.Parse(Query[name]);

        public byte[] Body
        {
            get
            {
                if (_body == null)
                {
                    using (var memory = new MemoryStream())
                    {
                        Request.InputStream.CopyTo(memory);
                        _body = memory.ToArray();
                    }
                }
                return _body;
            }
        }

        /// <summary>The session id of the call ("" under a Windows login without one).</summary>
        public string SessionId => Text("sessionId");

        /// <summary>The caller: a live session, else (Windows login) the user `currentLogin` maps to;
        /// throws "Session is expired!" for anyone else.</summary>
        public UserAccount Caller()
        {
            if (_server.Sessions.TryGetValue(SessionId, out var account))
            {
                return account;
            }
            if (WindowsLogin && Query["currentLogin"] != null)
            {
                string name = Text("currentLogin");
                name = name.Substring(name.LastIndexOf('\\') + 1);
                var settings = _server.Settings;
                var user = settings.Users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase));
                if (user != null && string.Equals(name, settings.WindowsLoginUser, StringComparison.OrdinalIgnoreCase))
                {
                    return user;
                }
            }
            throw new ServerError(FileServer.SessionExpired);
        }
    }
}
