/*
 * Runs the library end to end from the command line. It starts logging, then parses the launch
 * link among the arguments against the configured endpoints. It builds an automatically
 * authenticating client for the link's endpoint and signs in. It fetches and downloads the file
 * named by the link's id, saves the endpoint's alias as a user setting and logs out. All calls
 * after the link check share one client and so one session, which is why sign-in comes first and
 * logout last. A link that does not parse, or any caught failure, ends with exit code 1; success
 * ends with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Sap.Plc.Common.Utilities.Communication.Net;
using Sap.Plc.Common.Utilities.Extensions;
using Sap.Plc.Common.Utilities.FileAccess;
using Sap.Plc.Common.Utilities.Link;
using Sap.Plc.Common.Utilities.Logger;
using Sap.Plc.Common.Utilities.Settings;

namespace Example
{
    /// <summary>
    /// Uses the library as a desktop caller does: logging, the configured endpoints, a launch link,
    /// the automatic sign-in (from -user and -pass), a download, the user settings and logout.
    /// Run: mono Example.exe -user USER -pass PASSWORD "plc://localhost:8443/openVersion?id=FILE"
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            AppDomain.CurrentDomain.SetData("logConfigPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config"));
            LogManager.InitializeLogger(Assembly.GetEntryAssembly().Location);
            Console.WriteLine($"Logging to {DirectoryConstants.LoggingPath}");

            // The parser knows only the configured endpoints, so a link to any other server makes
            // TryParse fail below.
            var parser = new LaunchUriParser(new PlcAppConfigProvider().GetEndpoints());
            var argument = parser.GetFirstLinkArg(args);
            if (!parser.TryParse(argument, out var link))
            {
                Console.WriteLine($"No link to a configured endpoint: '{argument}'.");
                return 1;
            }

            var endpoint = link.Endpoint;
            var file = new Uri(link.GetParameterValues(QueryParameterName.Id).FirstOrDefault() ?? string.Empty, UriKind.Relative);
            Console.WriteLine($"Link: {link} -> endpoint '{endpoint.Alias}', action {link.Action}, file '{file}'.");

            // No proxy credential, and a null path, so the base address is https on the link
            // endpoint's address and port at the server root.
            var factory = new AuthenticatingClientFactory(new HttpClientFactory(new HttpClientHandlerFactory(null), new HttpEndpoint(endpoint.Address, endpoint.Port, null)));
            try
            {
                // Disposed only after logout; every request inside goes through this one client
                // and its session cookies.
                using (var client = factory.CreateAutoAuthenticatingHttpClient())
                {
                    await client.AuthenticateAsync();
                    Console.WriteLine("Signed in.");
                    Console.WriteLine($"Fetched: {await client.GetStringAsync(file)}");

                    var target = DirectoryConstants.GetTempFileName();
                    // The temp folder is created before the FileStream opens it, since
                    // FileMode.Create creates the file but not a missing folder.
                    FileUtilities.CreateDirectory(DirectoryConstants.TempPath);
                    using (var destination = new FileStream(target, FileMode.Create))
                    {
                        var progress = new Progress<DownloadProgressData>(p => Console.WriteLine($"Download: {p.ProgressPercentage}% ({p.BytesReceived} of {p.TotalBytesToReceive} bytes)"));
                        await client.DownloadAsync(file, destination, progress, CancellationToken.None);
                    }

                    // Progress is reported on the thread pool: the last report may print a moment later.
                    Thread.Sleep(200);
                    Console.WriteLine($"Downloaded to {target}.");

                    // The alias saved is that of the endpoint the link named, not the one of any
                    // earlier setting.
                    var saved = new UserSettingsProvider().Save(new UserSettings { SystemAlias = endpoint.Alias });
                    Console.WriteLine($"User settings saved: {saved} ({UserSettingsProvider.UserConfigFilePath}).");

                    await client.LogoutAsync();
                    // The same client is asked again after logout, so this prints whether logout
                    // really ended the session.
                    Console.WriteLine($"Logged out; still signed in: {await client.VerifyAuthentication()}.");
                }
            }
            catch (HttpCommunicationException ex)
            {
                Console.WriteLine($"Error: {ex.StatusCode}: {ex.Message}");
                return 1;
            }
            catch (ArgumentNullException ex)
            {
                // Creating the client without any credential throws ArgumentNullException, as
                // NoServerOrNoCredentialsFail shows for the parameterless factory call.
                Console.WriteLine($"Error: {ex.Message}");
                return 1;
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
                return 1;
            }
            finally
            {
                // Runs on the error returns as well, so logging is shut down on every path out of
                // the try.
                LogManager.Shutdown();
            }

            return 0;
        }
    }
}
