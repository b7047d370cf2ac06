// Stand-in for SQL Server (stubs/ only): one client connection. PRELOGIN with TLS, LOGIN7 checked
// as a PostgreSQL login, then SQL batches and RPCs run on that PostgreSQL connection.
using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Npgsql;

namespace TdsServer
{
    internal sealed partial class Session
    {
        private readonly Stream network;
        private readonly string postgres;
        private readonly X509Certificate2 certificate;
        private Stream stream;
        private NpgsqlConnection connection;
        private string bulkTable;

        public Session(Stream network, string postgres, X509Certificate2 certificate)
        {
            this.network = network;
            this.postgres = postgres;
            this.certificate = certificate;
            stream = network;
        }

        public async Task RunAsync()
        {
            try
            {
                await PreloginAsync();
                if (!await LoginAsync())
                {
                    return;
                }
                while (true)
                {
                    (byte type, byte[] payload) = await Packets.ReadAsync(stream);
                    var tokens = new Tokens();
                    try
                    {
                        await AnswerAsync(tokens, type, payload);
                    }
                    catch (Exception ex)
                    {
                        tokens = new Tokens();
                        tokens.Error(50000, 16, ex.Message);
                        tokens.Done(0xFD, Tokens.DoneError, 0);
                    }
                    await Packets.WriteAsync(stream, 0x04, tokens.ToArray());
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>Answers one client message: a SQL batch, an RPC, a bulk load or an attention.</summary>
        private async Task AnswerAsync(Tokens tokens, byte type, byte[] payload)
        {
            switch (type)
            {
                case 0x01:
                    int headers = BinaryPrimitives.ReadInt32LittleEndian(payload);
                    string batch = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
                    if (batch.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase))
                    {
                        // SqlBulkCopy names its table here; the rows follow in a BULK LOAD message.
                        bulkTable = Translator.Names(batch.Substring(12, batch.IndexOf(" (") - 12));
                        tokens.Done(0xFD, 0, 0);
                        return;
                    }
                    await ExecuteAsync(tokens, Translator.Batch(batch), null, false);
                    break;
                case 0x07:
                    await BulkLoadAsync(tokens, payload);
                    break;
                case 0x03:
                    await RpcAsync(tokens, payload);
                    break;
                case 0x06:
                    // An attention is only acknowledged here. SQL Server cancels the running
                    // request first, but in this stub requests run one at a time, so none is
                    // running when an attention is read.
                    tokens.Done(0xFD, Tokens.DoneAttention, 0);
                    break;
                default:
                    tokens.Done(0xFD, 0, 0);
                    break;
            }
        }

        private async Task PreloginAsync()
        {
            (_, byte[] request) = await Packets.ReadAsync(network);
            byte encryption = 2;
            for (int i = 0; request[i] != 0xFF; i += 5)
            {
                if (request[i] == 0x01)
                {
                    encryption = request[BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(i + 1))];
                }
            }
            bool tls = encryption == 1 || encryption == 3;
            byte[] options = { 0x00, 6, 0x01, 1, 0x02, 1, 0x03, 0, 0x04, 1 };
            byte[][] values = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { (byte)(tls ? 1 : 2) }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var response = new MemoryStream();
            int offset = options.Length / 2 * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                response.WriteByte(options[i * 2]);
                response.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, options[i * 2 + 1] });
                offset += values[i].Length;
            }
            response.WriteByte(0xFF);
            foreach (byte[] value in values)
            {
                response.Write(value);
            }
            await Packets.WriteAsync(network, 0x04, response.ToArray());
            if (tls)
            {
                var framing = new PreloginFraming(network);
                var ssl = new SslStream(framing);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 });
                framing.Passthrough = true;
                stream = ssl;
            }
        }

        private async Task<bool> LoginAsync()
        {
            (_, byte[] login) = await Packets.ReadAsync(stream);
            string Field(int at) => Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)) * 2);
            byte[] password = login.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44)), BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray().Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            string user = Field(40);
            string database = Field(68);

            var tokens = new Tokens();
            try
            {
                // Only user and password are replaced in the PostgreSQL connection string. The
                // database asked for at login is echoed back below but never opened. SQL Server,
                // unlike this stub, switches to that database and fails the login when it cannot.
                connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(postgres) { Username = user, Password = Encoding.Unicode.GetString(password) }.ConnectionString);
                await connection.OpenAsync();
            }
            catch (Exception ex) when (ex is NpgsqlException)
            {
                tokens.Error(18456, 14, $"Login failed for user '{user}'. {ex.Message}");
                tokens.Done(0xFD, Tokens.DoneError, 0);
                await Packets.WriteAsync(stream, 0x04, tokens.ToArray());
                return false;
            }
            tokens.EnvChange(1, database.Length > 0 ? database : "master", "");
            tokens.EnvChangeCollation();
            tokens.EnvChange(4, Packets.Size.ToString(), Packets.Size.ToString());
            tokens.LoginAck();
            if ((login[27] & 0x10) != 0)
            {
                tokens.FeatureExtAck();
            }
            tokens.Done(0xFD, 0, 0);
            await Packets.WriteAsync(stream, 0x04, tokens.ToArray());
            return true;
        }

        /// <summary>An RPC: sp_executesql (procedure id 10) or a named stored procedure.</summary>
        private async Task RpcAsync(Tokens tokens, byte[] payload)
        {
            var reader = new PayloadReader(payload, BinaryPrimitives.ReadInt32LittleEndian(payload));
            ushort nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? null : reader.Unicode(nameLength);
            ushort procedureId = nameLength == 0xFFFF ? reader.UShort() : (ushort)0;
            reader.UShort();

            var parameters = new List<(string name, object value)>();
            while (!reader.AtEnd && reader.Peek() is not (0x80 or 0xFF or 0xFE))
            {
                string name = reader.BVarChar().TrimStart('@');
                reader.Byte();
                parameters.Add((name, reader.Value(reader.TypeInfo())));
            }

            string sql;
            // Of the numbered system procedures, only sp_executesql is served in this stub. SQL
            // Server also accepts others by id, such as sp_prepare and sp_execute, which here end
            // in NotSupportedException.
            if (procedure == null && procedureId == 10)
            {
                sql = Translator.Batch((string)parameters[0].value);
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            }
            else if (procedure != null)
            {
                sql = Translator.Procedure(procedure, parameters.Select(p => p.name));
            }
            else
            {
                throw new NotSupportedException($"RPC procedure id {procedureId} is not supported by this stand-in");
            }
            await ExecuteAsync(tokens, sql, parameters, true);
        }
    }
}
