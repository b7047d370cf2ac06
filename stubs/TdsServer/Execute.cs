// Stand-in for SQL Server (stubs/ only): runs translated SQL on PostgreSQL and answers with
// result sets in the column types SqlClient expects, row counts, and errors.
using Npgsql;
using NpgsqlTypes;

namespace TdsServer
{
    internal sealed partial class Session
    {
        /// <summary>
        /// Runs SQL with its parameters and writes its response tokens: those of a procedure for
        /// an RPC, else those of a batch.
        /// </summary>
        private async Task ExecuteAsync(Tokens tokens, string sql, List<(string name, object value)> parameters, bool rpc)
        {
            byte final = rpc ? (byte)0xFE : (byte)0xFD;
            if (sql == null)
            {
                tokens.Done(final, 0, 0);
                return;
            }
            var results = new Tokens();
            try
            {
                using var command = new NpgsqlCommand(sql, connection);
                foreach ((string name, object value) in parameters ?? new List<(string, object)>())
                {
                    command.Parameters.Add(value is string ? new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value } : new NpgsqlParameter(name, value));
                }
                using NpgsqlDataReader reader = await command.ExecuteReaderAsync();
                do
                {
                    if (reader.FieldCount == 0 || reader.GetDataTypeName(0) == "void")
                    {
                        continue;
                    }
                    var rows = new List<object[]>();
                    while (await reader.ReadAsync())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    List<Column> columns = Columns(reader, rows);
                    results.ColumnMetadata(columns);
                    rows.ForEach(row => results.Row(columns, row));
                    results.Done(rpc ? (byte)0xFF : (byte)0xFD, Tokens.DoneMore | Tokens.DoneCount, rows.Count);
                } while (await reader.NextResultAsync());
                await reader.CloseAsync();

                tokens.Append(results);
                if (rpc)
                {
                    tokens.ReturnStatus(0);
                }
                tokens.Done(final, reader.RecordsAffected >= 0 ? Tokens.DoneCount : (ushort)0, Math.Max(0, reader.RecordsAffected));
            }
            catch (PostgresException ex)
            {
                tokens.Error(50000, 16, ex.MessageText);
                tokens.Done(final, Tokens.DoneError, 0);
            }
        }

        /// <summary>
        /// The rows of a BULK LOAD message (its column metadata, then one ROW token a row),
        /// inserted into the table that the preceding "insert bulk" named. As on SQL Server without
        /// KeepIdentity, the table's identity column numbers the rows itself.
        /// </summary>
        private async Task BulkLoadAsync(Tokens tokens, byte[] payload)
        {
            var reader = new PayloadReader(payload, 1);
            var names = new List<string>();
            var types = new List<TypeInfo>();
            for (int count = reader.UShort(); names.Count < count;)
            {
                reader.Int();
                reader.UShort();
                types.Add(reader.TypeInfo());
                names.Add("\"" + reader.BVarChar().Replace("\"", "\"\"") + "\"");
            }
            var rows = new List<string>();
            var parameters = new List<(string name, object value)>();
            while (!reader.AtEnd && reader.Peek() == 0xD1)
            {
                reader.Byte();
                rows.Add("(" + string.Join(", ", types.Select(type =>
                {
                    parameters.Add(("p" + parameters.Count, reader.Value(type)));
                    return "@p" + (parameters.Count - 1);
                })) + ")");
            }
            if (rows.Count == 0)
            {
                tokens.Done(0xFD, Tokens.DoneCount, 0);
                return;
            }
            await ExecuteAsync(tokens, $"INSERT INTO {bulkTable} ({string.Join(", ", names)}) OVERRIDING USER VALUE VALUES {string.Join(", ", rows)}", parameters, false);
        }

        /// <summary>
        /// The SQL Server type of each column. PostgreSQL reports a domain as its base type, and
        /// "char" carries a tinyint.
        /// </summary>
        private static List<Column> Columns(NpgsqlDataReader reader, List<object[]> rows)
        {
            // Only a decimal column needs the schema (its precision and scale), which costs Npgsql a
            // catalog query.
            System.Collections.ObjectModel.ReadOnlyCollection<Npgsql.Schema.NpgsqlDbColumn> schema = null;
            var columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var column = new Column { Name = reader.GetName(i) };
                Type type = reader.GetFieldType(i);
                if (type == typeof(char) || type == typeof(byte)) { column.Type = 0x26; column.Size = 1; }
                else if (type == typeof(short)) { column.Type = 0x26; column.Size = 2; }
                else if (type == typeof(int)) { column.Type = 0x26; column.Size = 4; }
                else if (type == typeof(long)) { column.Type = 0x26; column.Size = 8; }
                else if (type == typeof(bool)) { column.Type = 0x68; column.Size = 1; }
                else if (type == typeof(float)) { column.Type = 0x6D; column.Size = 4; }
                else if (type == typeof(double)) { column.Type = 0x6D; column.Size = 8; }
                else if (type == typeof(DateTime) && reader.GetDataTypeName(i) == "date") { column.Type = 0x28; }
                else if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) { column.Type = 0x6F; column.Size = 8; }
                else if (type == typeof(Guid)) { column.Type = 0x24; column.Size = 16; }
                else if (type == typeof(byte[])) { column.Type = 0xA5; }
                else if (type == typeof(decimal))
                {
                    column.Type = 0x6A;
                    int index = i;
                    schema ??= reader.GetColumnSchema();
                    int scale = schema[i].NumericScale ?? rows.Select(row => row[index] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max();
                    column.Precision = (byte)(schema[i].NumericPrecision ?? 38);
                    column.Scale = (byte)scale;
                }
                else { column.Type = 0xE7; }
                columns.Add(column);
            }
            return columns;
        }
    }
}
