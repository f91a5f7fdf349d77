/*
 * Prepares everything in an order the app depends on. Environment variables come first, so every
 * configuration read sees the test database and fake API. The fake API and SMTP server follow,
 * then the started app, then edits to its seeded data.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using netDumbster.smtp;

namespace CollectDiagnostic.Tests
{
    // The program over HTTP with a database file of its own, a fake SMTP server, and a local listener
    // that answers as the eTools API: two checks for SAMPLE, 404 for any other product.
    public class TestServices : IDisposable
    {
        internal readonly WebApplicationFactory<Program> Factory;
        public readonly SimpleSmtpServer Smtp;
        public int ApiRequests;
        private readonly HttpListener _api = new HttpListener();
        private readonly string _folder = Directory.CreateTempSubdirectory("collectdiagnostic").FullName;

        public TestServices()
        {
            int apiPort = FreePort();
            // The double underscore maps to ConnectionStrings:CollectDiagnostic, replacing the
            // JSON file's connection string for the app and for every context the tests open.
            Environment.SetEnvironmentVariable("ConnectionStrings__CollectDiagnostic", "Data Source=" + Path.Combine(_folder, "test.db"));
            // NetworkAnalysis appends the endpoint straight after this base.
            Environment.SetEnvironmentVariable("eToolsAPI", $"http://127.0.0.1:{apiPort}/");
            _api.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
            _api.Start();
            // The answer loop runs in the background for the fixture's lifetime; the task is not
            // awaited.
            _ = Task.Run(AnswerApi);
            Smtp = SimpleSmtpServer.Start(FreePort());

            Factory = new WebApplicationFactory<Program>();
            // Reading Server starts the app now, before the settings below are edited.
            _ = Factory.Server;
            using var context = new CollectDiagnosticContext();
            // The settings cache would keep an old value, so the port must be changed before the
            // app first reads it.
            context.AppSettings.Find("SMTPPort").ConfigValue = Smtp.Configuration.Port.ToString();
            // The fake API answers this product with 404.
            context.Product.Add(new Product { AppCode = "DOWN", ProductName = "Down Product", IsActive = true, MailId = "down@example.com" });
            context.SaveChanges();
        }

        private async Task AnswerApi()
        {
            while (_api.IsListening)
            {
                var call = await _api.GetContextAsync();
                // Incremented atomically because tests read the count from other threads.
                Interlocked.Increment(ref ApiRequests);
                // Both checks share one round-trip UTC timestamp.
                string now = DateTime.UtcNow.ToString("o");
                // Any other path, not just another product, also gets 404.
                if (call.Request.Url.AbsolutePath == "/api/NetworkAnalysis" && call.Request.QueryString["product"] == "SAMPLE")
                {
                    byte[] body = Encoding.UTF8.GetBytes($$"""
                        [{"Description":"Gateway check","Status":"Success","StartTime":"{{now}}","EndTime":"{{now}}","Duration":"0.1 sec","URL":"http://gateway.test/","ResponseMessage":"200 OK","GenericMessage":"reachable"},
                         {"Description":"Mail relay check","Status":"Fail","StartTime":"{{now}}","EndTime":"{{now}}","Duration":"0.2 sec","URL":"http://relay.test/","ResponseMessage":"refused","GenericMessage":"not reachable"}]
                        """);
                    await call.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    call.Response.StatusCode = 404;
                }
                call.Response.Close();
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free port, which is released so the caller can bind
        /// it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Factory.Dispose();
            Smtp.Stop();
            _api.Stop();
        }
    }
}
