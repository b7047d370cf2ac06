using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace NexusAPIService.Tests
{
    public sealed class DpdTests
    {
        // The caller's database as the SQL Server stand-in holds it: the shipment header function
        // and the two procedures, which keep what they are given in tables of their own.
        private const string Database = @"
CREATE TABLE dbo.dpd_awb (al_logistica text, pl_logistica smallint, id_logistica numeric, awb text, awb_id numeric);
CREATE TABLE dbo.dpd_apel (json text);
CREATE FUNCTION dbo.udf_sync_dpd(al text, pl smallint, id numeric)
RETURNS TABLE (status text, referinta text, tip text, numar text, username text, password text,
  recipient_phone1 text, recipient_contactname text, recipient_county text, recipient_country text,
  recipient_email text, recipient_city text, recipient_address text, package_count int, weight numeric,
  content text, colet_id text, sender_city text, sender_county text, sender_address text,
  awb_cols_city text, awb_cols_county text)
LANGUAGE sql AS 'SELECT ''Nou'', al, ''CMD'', id::text, ''user'', ''secret'', ''0740000000'', ''Ana Pop'', ''Iasi'', ''RO'',
  ''ana@example.com'', ''Iasi'', ''Str. Lunga 2'', 1, 2.5, ''carti'', ''C-'' || id, ''Cluj-Napoca'', ''Cluj'', ''Str. Scurta 1'',
  ''Iasi'', ''Iasi''';
CREATE FUNCTION dbo.sp_contcomanda_expeditii_etransport(al_logistica text, pl_logistica smallint, id_logistica numeric, awb text, awb_id numeric)
RETURNS void LANGUAGE sql AS 'INSERT INTO dbo.dpd_awb VALUES (al_logistica, pl_logistica, id_logistica, awb, awb_id)';
CREATE FUNCTION dbo.sp_awb_inregistrareapel(json text) RETURNS void LANGUAGE sql AS 'INSERT INTO dbo.dpd_apel VALUES (json)';";

        [Fact]
        public async Task BooksTheWaybillForTheRecipientsSiteStoresItAndArchivesItsLabel()
        {
            // As --server=localhost sets it in the service.
            typeof(Sql).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ServiceFixture.ConnectionString);
            using var connection = new SqlConnection(ServiceFixture.ConnectionString);
            await connection.OpenAsync();
            using (var command = new SqlCommand(Database, connection))
            {
                await command.ExecuteNonQueryAsync();
            }
            // Disposed when the test ends, which restores the earlier default proxy and stops both
            // the proxy listener and the web server.
            await using var dpd = await FakeDpd.StartAsync();

            (string awb, decimal id) = await DpdWaybillService.GenerareAWBAsync(connection, "L1", 3, 17m, arhivare: true);

            // AWB-1 and 7001 are the id and the parcel number in FakeDpd's fixed route answer.
            Assert.Equal(("AWB-1", 7001m), (awb, id));
            // The header function gives Iasi as the recipient's city and Cluj-Napoca as the
            // sender's, so 2002 rather than 1001 shows that the site was looked up for the
            // recipient.
            Assert.Equal(FakeDpd.Sites["Iasi"], (int)dpd.Route["recipient"]["address"]["siteId"]);
            // 17 is the id passed to GenerareAWBAsync, so this finds the row the procedure wrote
            // for this call.
            using (var command = new SqlCommand("SELECT [awb], [awb_id] FROM [dbo].[dpd_awb] WHERE [id_logistica] = 17", connection))
            using (var stored = new DataTable())
            {
                stored.Load(await command.ExecuteReaderAsync());
                Assert.Equal(("AWB-1", 7001m), ((string)stored.Rows[0]["awb"], (decimal)stored.Rows[0]["awb_id"]));
            }
            using (var command = new SqlCommand("SELECT [json] FROM [dbo].[dpd_apel]", connection))
            {
                JObject archived = JObject.Parse((string)await command.ExecuteScalarAsync());
                Assert.Equal(("AWB-1", 7001m), ((string)archived["awb"], (decimal)archived["awb_id"]));
                // A byte[] cast of a JSON string token decodes it from Base64, so the label must
                // be archived as the Base64 of the bytes the print endpoint returned.
                Assert.Equal(FakeDpd.Pdf, (byte[])archived["pdf"]);
            }
        }
    }

    /// <summary>
    /// DPD's API on this machine: HTTPS with a certificate for api.dpd.ro from the CA that
    /// stubs/run.sh made, reached through a CONNECT proxy that every new HttpClient of the test
    /// process uses (loopback addresses bypass it). series answers the site of the city it is
    /// asked for; the route request is kept.
    /// </summary>
    internal sealed class FakeDpd : IAsyncDisposable
    {
        /// <summary>
        /// Every city the service asks series for must be a key here; any other city makes the
        /// handler throw and the request fail.
        /// </summary>
        public static readonly Dictionary<string, int> Sites = new() { ["Cluj-Napoca"] = 1001, ["Iasi"] = 2002 };
        public static readonly byte[] Pdf = "%PDF-1.4 label"u8.ToArray();

        /// <summary>
        /// Read when the object is constructed, before StartAsync replaces the default, so that
        /// DisposeAsync can restore it.
        /// </summary>
        private readonly IWebProxy previousProxy = HttpClient.DefaultProxy;
        private WebApplication app;
        private TcpListener proxy;

        public JObject Route { get; private set; }

        public static async Task<FakeDpd> StartAsync()
        {
            var dpd = new FakeDpd();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the system pick a free port, which is read back from app.Urls once the
            // server has started.
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate())));
            dpd.app = builder.Build();
            dpd.app.MapPost("/v1/shipment/series", async (HttpRequest request) =>
                Results.Text(new JObject { ["resultNumbers"] = new JArray(new JObject { ["id"] = Sites[(string)(await ReadAsync(request))["city"]] }) }.ToString(), "application/json"));
            dpd.app.MapPost("/v1/shipment/parcels/route", async (HttpRequest request) =>
            {
                // Only the latest route request body is kept, because each call replaces it.
                dpd.Route = await ReadAsync(request);
                return Results.Text("{\"id\":\"AWB-1\",\"results\":{\"parcelNumber\":7001},\"processedParcels\":[{\"id\":\"P-1\"}]}", "application/json");
            });
            dpd.app.MapPost("/v1/shipment/print", () => Results.Bytes(Pdf, "application/pdf"));
            await dpd.app.StartAsync();
            int port = new Uri(dpd.app.Urls.First()).Port;

            dpd.proxy = new TcpListener(IPAddress.Loopback, 0);
            dpd.proxy.Start();
            // Accepts clients without end and gives each one its own unawaited tunnel task, so
            // several connections are served at once.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    _ = TunnelAsync(await dpd.proxy.AcceptTcpClientAsync(), port);
                }
            });
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)dpd.proxy.LocalEndpoint).Port) { BypassProxyOnLocal = true };
            return dpd;
        }

        private static async Task<JObject> ReadAsync(HttpRequest request) => JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());

        /// <summary>Answers a CONNECT, whatever its host, with a tunnel to the HTTPS server.</summary>
        private static async Task TunnelAsync(TcpClient client, int port)
        {
            using (client)
            using (var server = new TcpClient())
            {
                NetworkStream stream = client.GetStream();
                var header = new List<int>();
                // Reads one byte at a time until the header's closing CRLF CRLF, so none of the
                // TLS bytes that follow are taken from the stream before the tunnel copies them.
                while (header.Count < 4 || header[^1] != '\n' || header[^3] != '\n')
                {
                    header.Add(stream.ReadByte());
                    // ReadByte gives -1 when the client closes before the header ends, and the
                    // tunnel is then abandoned.
                    if (header[^1] < 0) return;
                }
                await server.ConnectAsync(IPAddress.Loopback, port);
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                // Whichever direction ends first ends the tunnel, and disposing both clients then
                // closes the other direction as well.
                await Task.WhenAny(stream.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(stream));
            }
        }

        private static X509Certificate2 Certificate()
        {
            // SSL_CERT_FILE must name a file in the folder that holds ca.pem and its key, ca.key.
            string folder = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
            using var ca = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "ca.pem"), Path.Combine(folder, "ca.key"));
            using var key = RSA.Create(2048);
            // The host name also goes into the subject alternative name, which TLS clients check.
            // The validity copies the CA's, so the leaf never outlives it, and the serial is 8
            // random bytes.
            var request = new CertificateRequest("CN=api.dpd.ro", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("api.dpd.ro");
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 signed = request.Create(ca, ca.NotBefore, ca.NotAfter, RandomNumberGenerator.GetBytes(8));
            using X509Certificate2 withKey = signed.CopyWithPrivateKey(key);
            // The using declarations dispose key, signed and withKey on return, so a new
            // certificate with its own copy of the key is loaded from a PKCS#12 export and handed
            // to Kestrel.
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        }

        public async ValueTask DisposeAsync()
        {
            // The default proxy is restored first, so HttpClients made after this no longer point
            // at the stopped listener.
            HttpClient.DefaultProxy = previousProxy;
            proxy.Stop();
            await app.DisposeAsync();
        }
    }
}
