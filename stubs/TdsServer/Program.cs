// Stand-in for SQL Server (stubs/ only): listens for TDS on loopback port 1433 and hands the
// SQL work on to a local PostgreSQL. Usage: TdsServer <PostgreSQL connection string> <pfx file>
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using TdsServer;

string postgres = args[0];
var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[1], null);

var listeners = new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }.Select(address => new TcpListener(address, 1433)).ToList();
listeners.ForEach(listener => listener.Start());
Console.WriteLine("TdsServer listening on 127.0.0.1:1433 and [::1]:1433");

await Task.WhenAll(listeners.Select(async listener =>
{
    while (true)
    {
        TcpClient client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                try
                {
                    await new Session(client.GetStream(), postgres, certificate).RunAsync();
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        });
    }
}));
