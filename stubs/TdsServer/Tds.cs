// Stand-in for SQL Server (stubs/ only): TDS packets, the TLS framing inside PRELOGIN and the
// response tokens that the service's SqlClient reads.
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Text;

namespace TdsServer
{
    internal static class Packets
    {
        /// <summary>
        /// Messages are always cut into packets of at most this fixed size, where SQL Server uses
        /// the packet size agreed at login.
        /// </summary>
        public const int Size = 4096;

        /// <summary>Reads one whole message (all its packets) and answers its type and payload.</summary>
        public static async Task<(byte type, byte[] payload)> ReadAsync(Stream stream)
        {
            var payload = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                await stream.ReadExactlyAsync(body);
                payload.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    return (header[0], payload.ToArray());
                }
            }
        }

        public static async Task WriteAsync(Stream stream, byte type, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(Size - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                // Bytes 4 and 5, the SPID, stay zero here, where SQL Server puts the session's
                // process id.
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, length);
                await stream.WriteAsync(packet);
                offset += length;
            } while (offset < data.Length);
            await stream.FlushAsync();
        }
    }

    /// <summary>
    /// Carries the TLS handshake inside PRELOGIN packets, as TDS 7 does; once the handshake is
    /// over it passes the bytes through unchanged.
    /// </summary>
    internal sealed class PreloginFraming : Stream
    {
        private readonly Stream inner;
        private byte[] pending = Array.Empty<byte>();
        private int position;

        public PreloginFraming(Stream inner) { this.inner = inner; }

        public bool Passthrough { get; set; }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Passthrough)
            {
                return await inner.ReadAsync(buffer, cancellationToken);
            }
            if (position == pending.Length)
            {
                (_, pending) = await Packets.ReadAsync(inner);
                position = 0;
            }
            int count = Math.Min(buffer.Length, pending.Length - position);
            pending.AsMemory(position, count).CopyTo(buffer);
            position += count;
            return count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Passthrough)
            {
                await inner.WriteAsync(buffer, cancellationToken);
            }
            else
            {
                await Packets.WriteAsync(inner, 0x12, buffer.ToArray());
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>A result column: its name and the SQL Server type it is sent as.</summary>
    internal sealed class Column
    {
        public string Name;
        public byte Type;      // TDS type: 0x26 INTN, 0x68 BITN, 0x6A DECIMALN, 0x6D FLTN, 0x6F DATETIMN, 0x28 DATEN, 0x24 GUID, 0xE7 NVARCHAR(max), 0xA5 VARBINARY(max)
        public byte Size;
        public byte Precision;
        public byte Scale;
    }

    /// <summary>Builds the tokens of one response message.</summary>
    internal sealed class Tokens
    {
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        public Tokens() { writer = new BinaryWriter(buffer, Encoding.Unicode); }

        public byte[] ToArray() => buffer.ToArray();

        public void Append(Tokens other) => writer.Write(other.ToArray());

        private static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>Writes a token whose body starts with its 2-byte length.</summary>
        private void Sized(byte token, Action<BinaryWriter> body)
        {
            var part = new MemoryStream();
            body(new BinaryWriter(part, Encoding.Unicode));
            writer.Write(token);
            writer.Write((ushort)part.Length);
            writer.Write(part.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, w =>
        {
            w.Write(type);
            BVarChar(w, newValue);
            BVarChar(w, oldValue);
        });

        public void EnvChangeCollation() => Sized(0xE3, w =>
        {
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        });

        public void LoginAck() => Sized(0xAD, w =>
        {
            // The program name and version sent below are fixed, where SQL Server reports its own
            // name and version.
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, "TdsServer");
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        });

        public void FeatureExtAck()
        {
            // Only the terminator is sent, so no feature is acknowledged, while SQL Server
            // acknowledges the requested features it supports.
            writer.Write((byte)0xAE);
            writer.Write((byte)0xFF);
        }

        public void Error(int number, byte severity, string message) => Sized(0xAA, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        });

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            // The current-command field is always 0xC1 here, where SQL Server reports the kind of
            // statement that finished.
            writer.Write((ushort)0xC1);
            writer.Write(rows);
        }

        public void ReturnStatus(int value)
        {
            writer.Write((byte)0x79);
            writer.Write(value);
        }

        public void ColumnMetadata(IReadOnlyList<Column> columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                writer.Write(column.Type);
                switch (column.Type)
                {
                    case 0xE7:
                        writer.Write((ushort)0xFFFF);
                        writer.Write(Collation);
                        break;
                    case 0xA5:
                        writer.Write((ushort)0xFFFF);
                        break;
                    case 0x6A:
                        writer.Write((byte)17);
                        writer.Write(column.Precision);
                        writer.Write(column.Scale);
                        break;
                    case 0x28:
                        break;
                    default:
                        writer.Write(column.Size);
                        break;
                }
                BVarChar(writer, column.Name);
            }
        }

        public void Row(IReadOnlyList<Column> columns, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                Value(columns[i], values[i]);
            }
        }

        private void Value(Column column, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (column.Type)
            {
                case 0xE7:
                case 0xA5:
                    if (isNull)
                    {
                        writer.Write(ulong.MaxValue);
                        return;
                    }
                    byte[] bytes = value is byte[] raw ? raw : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    writer.Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    writer.Write(0);
                    return;
            }
            if (isNull)
            {
                writer.Write((byte)0);
                return;
            }
            switch (column.Type)
            {
                case 0x26:
                    writer.Write(column.Size);
                    long number = Convert.ToInt64(value);
                    writer.Write(BitConverter.GetBytes(number), 0, column.Size);
                    break;
                case 0x68:
                    writer.Write((byte)1);
                    writer.Write(Convert.ToBoolean(value));
                    break;
                case 0x6D:
                    writer.Write(column.Size);
                    if (column.Size == 4) writer.Write(Convert.ToSingle(value)); else writer.Write(Convert.ToDouble(value));
                    break;
                case 0x6A:
                    SqlDecimal scaled = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value)), column.Precision, column.Scale);
                    writer.Write((byte)17);
                    writer.Write((byte)(scaled.IsPositive ? 1 : 0));
                    foreach (int part in scaled.Data) writer.Write(part);
                    break;
                case 0x6F:
                    DateTime time = value is DateTimeOffset offset ? offset.LocalDateTime : Convert.ToDateTime(value);
                    writer.Write((byte)8);
                    writer.Write((int)(time.Date - Epoch).TotalDays);
                    writer.Write((uint)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case 0x28:
                    int days = (value is DateOnly date ? date.DayNumber : DateOnly.FromDateTime(Convert.ToDateTime(value)).DayNumber);
                    writer.Write((byte)3);
                    writer.Write(BitConverter.GetBytes(days), 0, 3);
                    break;
                case 0x24:
                    writer.Write((byte)16);
                    writer.Write(((Guid)value).ToByteArray());
                    break;
            }
        }
    }
}
