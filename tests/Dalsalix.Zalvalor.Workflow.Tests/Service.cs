/*
 * Hosts the workflow web service for tests through WebApplicationFactory and lets them post
 * commands and check the answers. A module initializer writes an App.config under Root and points
 * the AppDomain at it before any test runs. As a result, every Service in the run reads the same
 * database, assembly folders and base URL. Post serializes a command, Send posts it to
 * WorkflowCommand/route with a bearer token and parses the JSON answer, and Accepted and Refused
 * assert on the result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.Repository;
using Dalsalix.Zalvalor.Workflow.WebService;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    /// <summary>
    /// The running Program, on a temporary database and temporary assembly folders that every
    /// service in this test run shares; ConfigurationManager reads them from a test App.config.
    /// </summary>
    internal sealed class Service : IDisposable
    {
        /// <summary>
        /// One folder per test run, fixed when the class is first used.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "workflow-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is picked once, so the base URL in App.config and Listen agree on it.
        /// </summary>
        public static readonly int Port = FreePort();
        private static readonly string ConnectionString = $"Data Source={Path.Combine(Root, "workflow.db")}";
        private readonly WebApplicationFactory<Program> factory = new WebApplicationFactory<Program>();
        /// <summary>
        /// The client is created on the first Send and reused afterwards.
        /// </summary>
        private HttpClient client;

        [ModuleInitializer]
        internal static void WriteConfiguration()
        {
            Directory.CreateDirectory(Root);
            var configurationFile = Path.Combine(Root, "App.config");
            File.WriteAllText(configurationFile, $@"<configuration>
  <appSettings>
    <add key=""AssemblyRootDirectory"" value=""{Path.Combine(Root, "assemblies")}"" />
    <add key=""TemporaryAssemblyRootDirectory"" value=""{Path.Combine(Root, "temporary-assemblies")}"" />
    <add key=""WorkflowWebServiceBaseUrl"" value=""http://127.0.0.1:{Port}/"" />
  </appSettings>
  <connectionStrings>
    <add name=""Workflow"" connectionString=""{ConnectionString}"" />
  </connectionStrings>
</configuration>");
            // This must happen before configuration is first read, which the module initializer
            // ensures by running when the test assembly loads.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configurationFile);
        }

        /// <summary>
        /// A repository on the services' database, to look at what they stored.
        /// </summary>
        public static WorkflowRepository Repository => new WorkflowRepository(ConnectionString);

        /// <summary>
        /// Serves on 127.0.0.1 at Port instead of in memory.
        /// </summary>
        public void Listen()
        {
            // The base URL written to App.config names this port, so anything calling that URL
            // reaches this server only after Listen.
            factory.UseKestrel(options => options.Listen(IPAddress.Loopback, Port));
            factory.StartServer();
        }

        public Task<(HttpStatusCode Status, JObject Body)> Post(string route, object command, string bearerToken = "u-ada")
        {
            return Send(route, new StringContent(JsonConvert.SerializeObject(command), Encoding.UTF8, "application/json"), bearerToken);
        }

        public async Task<(HttpStatusCode Status, JObject Body)> Send(string route, HttpContent content, string bearerToken = "u-ada")
        {
            client ??= factory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, "WorkflowCommand/" + route) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            var response = await client.SendAsync(request);
            // Every answer is parsed as a JSON object, so a route that answers with an empty or
            // non-object body makes Send throw.
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        public static void Accepted((HttpStatusCode Status, JObject Body) answer)
        {
            // On failure, the assertion message shows the answer body.
            Assert.True(answer.Status == HttpStatusCode.OK, answer.Body.ToString());
        }

        public static void Refused((HttpStatusCode Status, JObject Body) answer, string message)
        {
            Assert.Equal(HttpStatusCode.BadRequest, answer.Status);
            // This is a substring match on the whole body, so the message may sit in any property.
            Assert.Contains(message, answer.Body.ToString());
        }

        public void Dispose()
        {
            factory.Dispose();
        }

        /// <summary>
        /// Port 0 lets the OS choose a free loopback port, and the listener is stopped at once so
        /// the service can bind that port later.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
