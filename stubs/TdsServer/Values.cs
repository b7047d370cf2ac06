// Stand-in for SQL Server (stubs/ only): reads the TYPE_INFO and values that SqlClient sends with
// RPC parameters and bulk-load rows.
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Text;

namespace TdsServer
{
    internal sealed class TypeInfo
    {
        public byte Type;
        public int Size;
        public byte Precision;
        public byte Scale;
        public bool Plp => Size == 0xFFFF && (Type == 0xA7 || Type == 0xAF || Type == 0xE7 || Type == 0xEF || Type == 0xA5 || Type == 0xAD);
    }

    internal sealed class PayloadReader
    {
        private readonly byte[] data;

        public PayloadReader(byte[] data, int position) { this.data = data; Position = position; }

        public int Position { get; set; }
        public bool AtEnd => Position >= data.Length;
        public byte Peek() => data[Position];

        public byte Byte() => data[Position++];

        public ushort UShort()
        {
            ushort value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position));
            Position += 2;
            return value;
        }

        public int Int()
        {
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position));
            Position += 4;
            return value;
        }

        public byte[] Bytes(int count)
        {
            byte[] value = data.AsSpan(Position, count).ToArray();
            Position += count;
            return value;
        }

        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public string BVarChar() => Unicode(Byte());

        public TypeInfo TypeInfo()
        {
            var info = new TypeInfo { Type = Byte() };
            switch (info.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    info.Size = Byte();
                    break;
                case 0x6A: case 0x6C:
                    info.Size = Byte();
                    info.Precision = Byte();
                    info.Scale = Byte();
                    break;
                case 0x29: case 0x2A: case 0x2B:
                    info.Scale = Byte();
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    info.Size = UShort();
                    // The five collation bytes are skipped unread, so 0xA7 and 0xAF text is always
                    // decoded as Latin-1, where SQL Server uses the code page of the sent
                    // collation.
                    Position += 5;
                    break;
                case 0xA5: case 0xAD:
                    info.Size = UShort();
                    break;
                case 0x28:
                    break;
                default:
                    // Any other type, fixed-length ones included, throws here, where SQL Server
                    // accepts it.
                    throw new NotSupportedException($"TDS type 0x{info.Type:X2} is not supported by this stand-in");
            }
            return info;
        }

        public object Value(TypeInfo info)
        {
            if (info.Plp)
            {
                if (BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Position)) == ulong.MaxValue)
                {
                    Position += 8;
                    return DBNull.Value;
                }
                Position += 8;
                var chunks = new MemoryStream();
                for (int length = Int(); length != 0; length = Int())
                {
                    chunks.Write(Bytes(length));
                }
                return Text(info, chunks.ToArray());
            }
            if (info.Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
            {
                ushort length = UShort();
                return length == 0xFFFF ? DBNull.Value : Text(info, Bytes(length));
            }
            int size = Byte();
            if (size == 0)
            {
                return DBNull.Value;
            }
            byte[] value = Bytes(size);
            switch (info.Type)
            {
                case 0x26:
                    return size switch { 1 => (object)value[0], 2 => BitConverter.ToInt16(value), 4 => BitConverter.ToInt32(value), _ => BitConverter.ToInt64(value) };
                case 0x68:
                    return value[0] != 0;
                case 0x6D:
                    return size == 4 ? BitConverter.ToSingle(value) : BitConverter.ToDouble(value);
                case 0x6E:
                    return size == 4 ? BitConverter.ToInt32(value) / 10000m : ((long)BitConverter.ToInt32(value) << 32 | BitConverter.ToUInt32(value, 4)) / 10000m;
                case 0x6F:
                    if (size == 4)
                    {
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(value)).AddMinutes(BitConverter.ToUInt16(value, 2));
                    }
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value)).AddTicks((long)Math.Round(BitConverter.ToUInt32(value, 4) * (double)TimeSpan.TicksPerSecond / 300));
                case 0x6A: case 0x6C:
                    int[] parts = new int[4];
                    Buffer.BlockCopy(value, 1, parts, 0, size - 1);
                    // Converting to decimal throws for values beyond decimal's range, which SQL
                    // Server's DECIMAL with precision up to 38 can hold.
                    return new SqlDecimal(info.Precision, info.Scale, value[0] == 1, parts).Value;
                case 0x24:
                    return new Guid(value);
                case 0x28:
                    return Date(value, 0);
                case 0x2A:
                    return Date(value, size - 3).Add(Time(value, size - 3, info.Scale));
                case 0x2B:
                    DateTime utc = Date(value, size - 5).Add(Time(value, size - 5, info.Scale));
                    return new DateTimeOffset(utc, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(BitConverter.ToInt16(value, size - 2)));
                default:
                    return Time(value, size, info.Scale);
            }
        }

        private static object Text(TypeInfo info, byte[] bytes) => info.Type switch
        {
            0xE7 or 0xEF => Encoding.Unicode.GetString(bytes),
            0xA7 or 0xAF => Encoding.Latin1.GetString(bytes),
            _ => bytes
        };

        private static DateTime Date(byte[] value, int offset) => DateOnly.FromDayNumber(value[offset] | value[offset + 1] << 8 | value[offset + 2] << 16).ToDateTime(TimeOnly.MinValue);

        private static TimeSpan Time(byte[] value, int length, byte scale)
        {
            byte[] padded = new byte[8];
            Array.Copy(value, padded, length);
            long units = BitConverter.ToInt64(padded);
            return TimeSpan.FromTicks(scale <= 7 ? units * (long)Math.Pow(10, 7 - scale) : units);
        }
    }
}
