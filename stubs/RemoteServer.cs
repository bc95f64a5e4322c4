// Stand-in for the remote HTTPS server that the library's sign-in clients talk to. It is not that
// server: a small HttpListener program that answers what AuthenticatingClient and
// AutomaticAuthenticatingClient send, with real sessions, for the tests and the example.
// Start: mono RemoteServer.exe PORT USER:PASSWORD[,USER:PASSWORD...] FOLDER form|basic
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class RemoteServer : IDisposable
    {
        public const string LoginPath = "/auth/login.html";
        public const string LoginFormPath = "/uaa/login";
        public const string AuthPath = "/sap/plc/xs/rest/dispatcher.xsjs/auth";
        public const string LogoutPath = "/logout";
        public const string LoggedOutPath = "/logged-out.html";
        public const string SessionCookie = "SESSIONID";
        public const string LoginCsrfCookie = "X-Uaa-Csrf";
        public const string CsrfHeader = "x-csrf-token";

        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> users;
        private readonly string folder;
        private readonly bool basic;

        // Session id to the session's CSRF token.
        private readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();

        /// <param name="users">User names and their passwords.</param>
        /// <param name="folder">The files served to signed-in sessions.</param>
        /// <param name="basic">Basic sign-in at the login path, instead of the login form.</param>
        public RemoteServer(int port, IDictionary<string, string> users, string folder, bool basic)
        {
            this.users = users;
            this.folder = Path.GetFullPath(folder);
            this.basic = basic;
            this.listener.Prefixes.Add($"https://localhost:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: RemoteServer.exe PORT USER:PASSWORD[,USER:PASSWORD...] FOLDER form|basic");
                Environment.Exit(2);
            }

            var users = args[1].Split(',').Select(u => u.Split(new[] { ':' }, 2)).ToDictionary(u => u[0], u => u[1]);
            var server = new RemoteServer(int.Parse(args[0]), users, args[2], args[3] == "basic");
            server.Start();
            Console.WriteLine($"Serving {args[2]} at https://localhost:{args[0]}/ with {args[3]} sign-in.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            Task.Run(this.AcceptAsync);
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath;
                var sessionId = request.Cookies[SessionCookie]?.Value;
                string token = null;
                var signedIn = sessionId != null && this.sessions.TryGetValue(sessionId, out token);

                if (path == LoginPath)
                {
                    if (!this.basic)
                    {
                        Redirect(response, LoginFormPath);
                    }
                    else if (this.IsUser(BasicCredentials(request)))
                    {
                        this.StartSession(response);
                    }
                    else
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"stand-in\"");
                    }
                }
                else if (!this.basic && path == LoginFormPath && request.HttpMethod == "GET")
                {
                    response.AppendCookie(new Cookie(LoginCsrfCookie, NewToken(), "/"));
                    Write(response, "<form method=\"post\" action=\"login.do\"><input name=\"username\"/><input name=\"password\" type=\"password\"/></form>");
                }
                else if (!this.basic && path == LoginFormPath + ".do" && request.HttpMethod == "POST")
                {
                    var form = ReadForm(request);
                    var csrf = request.Cookies[LoginCsrfCookie]?.Value;
                    form.TryGetValue(LoginCsrfCookie, out var postedCsrf);
                    form.TryGetValue("username", out var user);
                    form.TryGetValue("password", out var password);
                    if (csrf != null && csrf == postedCsrf && this.IsUser(Tuple.Create(user, password)))
                    {
                        this.StartSession(response);
                    }
                    else
                    {
                        response.StatusCode = 401;
                    }
                }
                else if (path == LogoutPath)
                {
                    if (sessionId != null)
                    {
                        this.sessions.TryRemove(sessionId, out _);
                    }

                    Redirect(response, LoggedOutPath);
                }
                else if (path == LoggedOutPath)
                {
                    Write(response, "Signed out.");
                }
                else if (!signedIn)
                {
                    Redirect(response, LoginPath);
                }
                else if (path == AuthPath)
                {
                    if (request.Headers[CsrfHeader] == "fetch")
                    {
                        response.AddHeader(CsrfHeader, token);
                    }
                }
                else if (request.HttpMethod == "POST" && request.Headers[CsrfHeader] != token)
                {
                    response.StatusCode = 403;
                }
                else
                {
                    this.ServeFile(response, path);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private void ServeFile(HttpListenerResponse response, string path)
        {
            var file = Path.GetFullPath(Path.Combine(this.folder, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(this.folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }

            var bytes = File.ReadAllBytes(file);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void StartSession(HttpListenerResponse response)
        {
            var sessionId = NewToken();
            this.sessions[sessionId] = NewToken();
            response.AppendCookie(new Cookie(SessionCookie, sessionId, "/"));
        }

        private bool IsUser(Tuple<string, string> credentials)
        {
            return credentials?.Item1 != null && this.users.TryGetValue(credentials.Item1, out var password) && password == credentials.Item2;
        }

        private static Tuple<string, string> BasicCredentials(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
                return pair.Length == 2 ? Tuple.Create(pair[0], pair[1]) : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(field => field.Split(new[] { '=' }, 2))
                    .ToDictionary(field => WebUtility.UrlDecode(field[0]), field => field.Length > 1 ? WebUtility.UrlDecode(field[1]) : string.Empty);
            }
        }

        /// <summary>
        /// The Location is relative, as a server may send it.
        /// </summary>
        private static void Redirect(HttpListenerResponse response, string path)
        {
            response.StatusCode = 302;
            response.AddHeader("Location", path);
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
