/*
 * Reads the service's HTTP and HTTPS ports from the FSDM table, then launches the built executable
 * with --server=localhost. It blocks until the /api route answers OK, so tests only start once the
 * service is ready. Dispose kills the whole process tree. Start is static so that other tests can
 * launch the executable with their own arguments.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace NexusAPIService.Tests
{
    /// <summary>
    /// Runs the built service as a user starts it (--server=localhost), against the SQL Server
    /// stand-in that stubs/run.sh starts around the test run.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string ConnectionString = "Data Source=localhost;Initial Catalog=NexusDB;User ID=YOUR_USER;Password=YOUR_PASSWORD";

        private readonly Process service;

        public ServiceFixture()
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT * FROM [Nexus].[dbo].[FSDM]", connection))
            {
                connection.Open();
                using var table = new DataTable();
                table.Load(command.ExecuteReader());
                // Only the first row is read, so an empty FSDM table throws here, and both casts
                // need int columns.
                PortHttp = (int)table.Rows[0]["PortHTTP"];
                PortHttps = (int)table.Rows[0]["PortHTTPS"];
            }

            service = Start("--server=localhost");
            Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    if (Client.GetStringAsync($"http://127.0.0.1:{PortHttp}/api").Result == "OK") break;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline && !service.HasExited)
                {
                    // Failures are retried every 250 ms. Once the 60 s deadline passes or the
                    // process has exited, the filter no longer matches and the exception escapes
                    // the constructor.
                    Thread.Sleep(250);
                }
            }
        }

        public int PortHttp { get; }
        public int PortHttps { get; }
        public HttpClient Client { get; }

        /// <summary>Starts the service's own executable from its build folder, which it works in.</summary>
        public static Process Start(string arguments)
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // From a base folder such as .../bin/Debug/net10.0 this takes Debug, so the service
            // runs from the same configuration as the tests.
            string configuration = folder.Parent.Name;
            while (!File.Exists(Path.Combine(folder.FullName, "src", "NexusAPIService.csproj"))) folder = folder.Parent;
            var start = new ProcessStartInfo(Path.Combine(folder.FullName, "src", "bin", configuration, "net10.0", "NexusAPIService"), arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var process = Process.Start(start);
            // Both streams are read asynchronously and discarded, so the child never blocks on a
            // full pipe.
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            Client.Dispose();
            service.Kill(entireProcessTree: true);
            service.WaitForExit();
            service.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
