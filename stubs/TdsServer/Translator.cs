// Stand-in for SQL Server (stubs/ only): turns the T-SQL that the service sends into PostgreSQL.
// Only what the service and its log sink send is translated: bracketed and three-part names,
// TOP(n), SET, stored-procedure calls, the sink's IF ... BEGIN ... END table checks and
// SqlBulkCopy's metadata query; @parameters are left for Npgsql.
using System.Text;
using System.Text.RegularExpressions;

namespace TdsServer
{
    internal static class Translator
    {
        private static readonly Regex Top = new Regex(@"\bTOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", RegexOptions.IgnoreCase);
        private static readonly Regex Set = new Regex(@"^\s*SET\s+[^;]*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex BulkCopyQuery = new Regex(@"EXEC \.\.sp_tablecollations_100 N'((?:[^']|'')*)'");
        private static readonly Regex Control = new Regex(@"^\s*IF\b", RegexOptions.IgnoreCase);
        private static readonly (Regex pattern, string replacement)[] Types =
        {
            (new Regex(@"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase), "GENERATED ALWAYS AS IDENTITY"),
            (new Regex(@"\bNVARCHAR\s*\(\s*MAX\s*\)", RegexOptions.IgnoreCase), "text"),
            (new Regex(@"\bNVARCHAR\b", RegexOptions.IgnoreCase), "varchar"),
            (new Regex(@"\bDATETIME\b", RegexOptions.IgnoreCase), "timestamp"),
            (new Regex(@"\b(?:NON)?CLUSTERED\b", RegexOptions.IgnoreCase), ""),
        };

        /// <summary>The PostgreSQL text of a batch, or null where there is nothing to do.</summary>
        public static string Batch(string sql)
        {
            if (Set.IsMatch(sql))
            {
                return null;
            }
            Match bulk = BulkCopyQuery.Match(sql);
            if (bulk.Success)
            {
                return BulkCopyMetadata(Names(bulk.Groups[1].Value.Replace("''", "'")));
            }
            if (Control.IsMatch(sql))
            {
                return Block(Names(sql));
            }
            string text = Names(sql);
            Match top = Top.Match(text);
            if (top.Success)
            {
                text = text.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + (top.Groups[1].Success ? top.Groups[1].Value : top.Groups[2].Value);
            }
            return text;
        }

        /// <summary>
        /// T-SQL IF ... BEGIN ... END batches (the log sink's schema and table checks) as one
        /// PL/pgSQL block, with CREATE TABLE's column types in PostgreSQL's terms.
        /// </summary>
        private static string Block(string sql)
        {
            var lines = new List<string>();
            foreach (string line in sql.Split('\n').Select(l => l.Trim()))
            {
                if (line.StartsWith("IF", StringComparison.OrdinalIgnoreCase)) lines.Add(line + " THEN");
                else if (line.Equals("BEGIN", StringComparison.OrdinalIgnoreCase)) continue;
                else if (line.Equals("END", StringComparison.OrdinalIgnoreCase)) lines.Add("END IF;");
                else if (line.StartsWith("EXEC('", StringComparison.OrdinalIgnoreCase)) lines.Add("EXECUTE '" + Names(line[6..^2].Replace("''", "'")).Replace("'", "''") + "';");
                else if (line.StartsWith("CONSTRAINT", StringComparison.OrdinalIgnoreCase)) lines.Add(", " + line);
                else lines.Add(line);
            }
            string block = string.Join("\n", lines);
            foreach ((Regex pattern, string replacement) in Types)
            {
                block = pattern.Replace(block, replacement);
            }
            return "DO $$ BEGIN\n" + block + "\nEND $$";
        }

        /// <summary>
        /// SqlBulkCopy's first query, answered with the four result sets it reads: @@TRANCOUNT,
        /// the table's columns, one collation row per column, and the column aliases (none).
        /// </summary>
        private static string BulkCopyMetadata(string table)
        {
            string literal = table.Replace("'", "''");
            return "SELECT 0 AS trancount; SELECT * FROM " + table + " LIMIT 0; "
                + "SELECT attnum::int AS colid, attname::text AS name, NULL::bytea AS tds_collation, "
                + "CASE WHEN atttypid IN ('text'::regtype, 'varchar'::regtype, 'bpchar'::regtype) THEN 'Latin1_General_CI_AS' END AS collation_name "
                + "FROM pg_attribute WHERE attrelid = '" + literal + "'::regclass AND attnum > 0 AND NOT attisdropped ORDER BY attnum; "
                + "SELECT NULL::text AS canonical_column_name, NULL::text AS aliased_column_name WHERE false";
        }

        /// <summary>A stored-procedure call as a call of the function of that name with named arguments.</summary>
        public static string Procedure(string name, IEnumerable<string> parameters)
        {
            return "SELECT * FROM " + Names(name) + "(" + string.Join(", ", parameters.Select(p => p + " => @" + p)) + ")";
        }

        /// <summary>
        /// Rewrites every name outside string literals: a bracketed part becomes a quoted one that
        /// keeps its case (a bare one folds to lower case in PostgreSQL), and a three- or four-part name loses its catalog (every catalog is the
        /// one PostgreSQL database).
        /// </summary>
        public static string Names(string sql)
        {
            var output = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 == sql.Length || sql[end + 1] != '\'')))
                    {
                        end += sql[end] == '\'' ? 2 : 1;
                    }
                    output.Append(sql, i, Math.Min(end + 1, sql.Length) - i);
                    i = end + 1;
                }
                else if (c == '@' || char.IsDigit(c))
                {
                    int end = i + 1;
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_' || sql[end] == '@' || sql[end] == '.'))
                    {
                        end++;
                    }
                    output.Append(sql, i, end - i);
                    i = end;
                }
                else if (c == '[' || c == '.' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    var parts = new List<string>();
                    while (true)
                    {
                        string part = "";
                        if (i < sql.Length && sql[i] == '[')
                        {
                            int end = sql.IndexOf(']', i);
                            while (end + 1 < sql.Length && sql[end + 1] == ']')
                            {
                                end = sql.IndexOf(']', end + 2);
                            }
                            part = "\"" + sql.Substring(i + 1, end - i - 1).Replace("]]", "]").Replace("\"", "\"\"") + "\"";
                            i = end + 1;
                        }
                        else
                        {
                            int start = i;
                            while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$'))
                            {
                                i++;
                            }
                            part = sql.Substring(start, i - start);
                        }
                        parts.Add(part);
                        if (i < sql.Length && sql[i] == '.')
                        {
                            i++;
                            continue;
                        }
                        break;
                    }
                    if (parts.Count > 2)
                    {
                        parts.RemoveRange(0, parts.Count - 2);
                    }
                    if (parts[0] == "" && parts.Count == 2)
                    {
                        parts.RemoveAt(0);
                    }
                    output.Append(string.Join(".", parts));
                }
                else
                {
                    output.Append(c);
                    i++;
                }
            }
            return output.ToString();
        }
    }
}
