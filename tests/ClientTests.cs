using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sap.Plc.Common.Utilities.Communication.Net;
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.Services;
using Sap.Plc.Common.Utilities.Settings.HanaConfiguration;
using Stubs;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    /// <summary>
    /// Hosts the stand-in server twice, with the form sign-in and with Basic, both serving a folder
    /// of files; the certificates come from stubs/make-cert.sh.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const int FormPort = 8443;
        public const int BasicPort = 8444;
        public const string Hello = "Hello from the stand-in.";

        private readonly RemoteServer[] servers;

        public ServerFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "remote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(this.Folder, "files"));
            File.WriteAllText(Path.Combine(this.Folder, "files", "hello.txt"), Hello);
            // Random(1) fixes the seed, so the file holds the same bytes on each run, and
            // DownloadsWithProgress compares them byte for byte.
            this.Data = new byte[300000];
            new Random(1).NextBytes(this.Data);
            File.WriteAllBytes(Path.Combine(this.Folder, "files", "data.bin"), this.Data);
            var users = new Dictionary<string, string> { ["alice"] = "secret" };
            // Both servers share the user table and the folder; only the sign-in differs, with
            // false giving the login form and true giving Basic.
            this.servers = new[] { new RemoteServer(FormPort, users, this.Folder, false), new RemoteServer(BasicPort, users, this.Folder, true) };
            foreach (var server in this.servers)
            {
                server.Start();
            }
        }

        public string Folder { get; }

        public byte[] Data { get; }

        public void Dispose()
        {
            foreach (var server in this.servers)
            {
                server.Dispose();
            }

            // Recursive, so the files subfolder and both files go with it.
            Directory.Delete(this.Folder, true);
        }
    }

    public class ClientTests : IClassFixture<ServerFixture>
    {
        private static readonly Uri HelloUri = new Uri("files/hello.txt", UriKind.Relative);
        private readonly ServerFixture server;

        public ClientTests(ServerFixture server)
        {
            this.server = server;
        }

        private static AuthenticatingClientFactory Factory(int port)
        {
            return new AuthenticatingClientFactory(new HttpClientFactory(new HttpClientHandlerFactory(null), new HttpEndpoint("localhost", port, null)));
        }

        [Theory]
        [InlineData(ServerFixture.FormPort)]
        [InlineData(ServerFixture.BasicPort)]
        public async Task SignsInAutomaticallyFetchesAndPostsWithTheCsrfToken(int port)
        {
            using (var client = Factory(port).CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret")))
            {
                await client.AuthenticateAsync();

                Assert.True(await client.VerifyAuthentication());
                Assert.Contains(client.Session.GetAllCookies(), c => c.Name == RemoteServer.SessionCookie);
                Assert.Equal(ServerFixture.Hello, await client.GetStringAsync(HelloUri));
                using (var request = new HttpRequestMessage(HttpMethod.Post, HelloUri) { Content = new StringContent("x") })
                using (var response = await client.SendAsync(request))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Checked for both sign-in kinds: a rejected password must throw UnauthorizedError and
        /// leave the session with no cookie and no default header.
        /// </summary>
        [Theory]
        [InlineData(ServerFixture.FormPort)]
        [InlineData(ServerFixture.BasicPort)]
        public async Task AWrongPasswordIsUnauthorizedAndLeavesAnEmptySession(int port)
        {
            using (var client = Factory(port).CreateAutoAuthenticatingHttpClient(new Credential("alice", "wrong")))
            {
                var error = await Assert.ThrowsAsync<HttpCommunicationException>(client.AuthenticateAsync);

                Assert.Equal(CommunicationStatusCode.UnauthorizedError, error.StatusCode);
                Assert.Empty(client.Session.GetAllCookies());
                Assert.Empty(client.Session.Header);
            }
        }

        [Fact]
        public async Task NoServerOrNoCredentialsFail()
        {
            // Nothing listens on port 8449, and that surfaces as GeneralCommunicationError instead
            // of a raw HttpRequestException.
            var error = await Assert.ThrowsAsync<HttpCommunicationException>(() => Factory(8449).CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret")).AuthenticateAsync());
            Assert.Equal(CommunicationStatusCode.GeneralCommunicationError, error.StatusCode);

            // Without a credential the factory throws at creation, before any request is sent.
            Assert.Throws<ArgumentNullException>(() => Factory(ServerFixture.FormPort).CreateAutoAuthenticatingHttpClient());
        }

        [Fact]
        public async Task DownloadsWithProgress()
        {
            // Progress callbacks arrive on thread-pool threads, hence a concurrent queue.
            var reports = new ConcurrentQueue<DownloadProgressData>();
            var file = Path.GetTempFileName();
            using (var client = Factory(ServerFixture.BasicPort).CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret")))
            {
                await client.AuthenticateAsync();
                using (var destination = new FileStream(file, FileMode.Create))
                {
                    await client.DownloadAsync(new Uri("files/data.bin", UriKind.Relative), destination, new Progress<DownloadProgressData>(reports.Enqueue), CancellationToken.None);
                }
            }

            // Progress<T> posts its reports asynchronously, so the test waits up to 5000 ms for
            // the 100% report instead of checking right after the download.
            Assert.True(SpinWait.SpinUntil(() => reports.Any(r => r.ProgressPercentage == 100), 5000));
            Assert.Equal(this.server.Data, File.ReadAllBytes(file));
            // Every report carries the full size of 300000 bytes and the address exactly as it was
            // passed, relative.
            Assert.All(reports, r => Assert.Equal((this.server.Data.Length, "files/data.bin"), (r.TotalBytesToReceive, r.DownloadAddress)));
            File.Delete(file);
        }

        [Fact]
        public async Task LogoutEndsTheSession()
        {
            var factory = Factory(ServerFixture.FormPort);
            using (var client = factory.CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret")))
            {
                await client.AuthenticateAsync();
                // Kept so a second client can be built on the session object from before logout.
                var session = client.Session;

                await client.LogoutAsync();

                Assert.Empty(client.Session.GetAllCookies());
                Assert.False(await client.VerifyAuthentication());
                // A fresh client reusing that earlier session object must not count as signed in
                // either.
                Assert.False(await factory.CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret"), session).VerifyAuthentication());
            }
        }

        [Fact]
        public async Task SettingTheTimeoutKeepsTheSession()
        {
            using (var client = Factory(ServerFixture.BasicPort).CreateAutoAuthenticatingHttpClient(new Credential("alice", "secret")))
            {
                await client.AuthenticateAsync();

                // Set after sign-in. Fetching afterwards without signing in again shows the change
                // kept the session cookies.
                client.Timeout = TimeSpan.FromSeconds(30);

                Assert.Equal(TimeSpan.FromSeconds(30), client.Timeout);
                Assert.Equal(ServerFixture.Hello, await client.GetStringAsync(HelloUri));
            }
        }

        [Fact]
        public async Task SignsInAndOutThroughTheCallersBrowser()
        {
            var browser = new Browser(abort: false);
            // A HanaEndpoint on the Basic port; the client from CreateClient signs in through the
            // given browser, not a credential.
            var provider = new AuthenticationClientFactoryProvider(new HanaEndpoint("Local", "localhost", ServerFixture.BasicPort), null);
            using (var client = provider.CreateClient(browser))
            {
                await client.AuthenticateAsync();
                Assert.Equal(ServerFixture.Hello, await client.GetStringAsync(HelloUri));

                await client.LogoutAsync();
                Assert.Equal(RemoteServer.LoggedOutPath, browser.Page.AbsolutePath);
            }

            var aborting = provider.CreateClient(new Browser(abort: true));
            var error = await Assert.ThrowsAsync<HttpCommunicationException>(aborting.AuthenticateAsync);
            Assert.Equal(CommunicationStatusCode.UnauthorizedError, error.StatusCode);
            var logout = aborting.LogoutAsync();
            // After an aborted sign-in, logout must finish, here by failing, within 10 seconds
            // instead of hanging.
            Assert.Same(logout, await Task.WhenAny(logout, Task.Delay(10000)));
            await Assert.ThrowsAsync<HttpCommunicationException>(() => logout);
        }

        /// <summary>
        /// Plays the caller's browser: signs in with Basic at the address it is sent to, and
        /// reports its cookies, or aborts.
        /// </summary>
        private class Browser : IAuthenticationProxy
        {
            /// <summary>
            /// Its own cookie jar, apart from the client's session; its cookies reach the client
            /// only through Navigated.
            /// </summary>
            private readonly CookieContainer cookies = new CookieContainer();
            private readonly bool abort;

            public Browser(bool abort)
            {
                this.abort = abort;
            }

            public event EventHandler<IEnumerable<Cookie>> Navigated;

            public event EventHandler Aborted;

            public Uri Page { get; private set; }

            public void Navigate(string url)
            {
                // Navigation runs on the thread pool, so Navigated or Aborted is raised after
                // Navigate has returned.
                Task.Run(async () =>
                {
                    try
                    {
                        if (this.abort)
                        {
                            // Thrown into the catch below, so an abort raises Aborted the same way
                            // a failed request does.
                            throw new OperationCanceledException();
                        }

                        using (var http = new HttpClient(new HttpClientHandler { CookieContainer = this.cookies }))
                        {
                            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret")));
                            using (var response = await http.GetAsync(url))
                            {
                                // The request message of the final response holds the address
                                // after redirects, so Page shows where navigation ended.
                                this.Page = response.RequestMessage.RequestUri;
                            }
                        }

                        this.Navigated?.Invoke(this, this.cookies.GetCookies(new Uri(url)).Cast<Cookie>().ToList());
                    }
                    catch (Exception)
                    {
                        this.Aborted?.Invoke(this, EventArgs.Empty);
                    }
                });
            }
        }
    }
}
