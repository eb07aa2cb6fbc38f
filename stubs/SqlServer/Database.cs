// Part of the SQL Server stand-in: runs each batch in SQLite, with the database file attached as
// schema xdb_collection, and answers with TDS tokens. Only the T-SQL that the tool sends is
// translated: TOP n, TOP (n), TOP n WITH TIES ... ORDER BY k, and 0x... binary literals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class Database
    {
        private const ushort DoneMore = 0x01;

        private const ushort DoneError = 0x02;

        private const ushort DoneCount = 0x10;

        private const ushort SelectCommand = 0xC1;

        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?(\s+WITH\s+TIES)?\s", RegexOptions.IgnoreCase);

        private static readonly Regex From = new Regex(@"\bFROM\b", RegexOptions.IgnoreCase);

        private static readonly Regex OrderBy = new Regex(@"\bORDER\s+BY\s+(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex BinaryLiteral = new Regex(@"\b0x([0-9A-Fa-f]*)");

        /// <summary>
        /// Latin1_General_CI_AS; a collation of zeros breaks the client.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqliteConnection _connection;

        public Database(string file)
        {
            _connection = new SqliteConnection("Data Source=:memory:");
            _connection.Open();
            using var attach = _connection.CreateCommand();
            attach.CommandText = "ATTACH DATABASE $file AS xdb_collection";
            attach.Parameters.AddWithValue("$file", file);
            attach.ExecuteNonQuery();
        }

        private enum ColumnType { Guid, TinyInt, Int, BigInt, Float, Binary, NVarChar }

        /// <summary>
        /// Runs every statement of the batch in one transaction under one lock, as several
        /// consumers write at once; a failing statement ends the batch with an ERROR token.
        /// </summary>
        public byte[] Execute(string batch)
        {
            var writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            lock (_connection)
            {
                using var transaction = _connection.BeginTransaction();
                try
                {
                    foreach (var statement in Split(batch))
                    {
                        this.ExecuteStatement(writer, statement, transaction);
                    }

                    WriteDone(writer, 0, 0, 0);
                }
                catch (Exception ex)
                {
                    var message = Encoding.Unicode.GetBytes(ex.Message);
                    var server = Encoding.Unicode.GetBytes("SqlServerStandIn");
                    writer.Write((byte)0xAA);
                    writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
                    // The error number is SQLite's result code, such as 1 for a missing table, or
                    // 50000 for any other exception, where SQL Server would give its own message
                    // number; the class is always 16 here, unlike SQL Server, which varies it by
                    // error.
                    writer.Write(ex is SqliteException sqlite ? sqlite.SqliteErrorCode : 50000);
                    writer.Write((byte)1);
                    writer.Write((byte)16);
                    writer.Write((ushort)(message.Length / 2));
                    writer.Write(message);
                    writer.Write((byte)(server.Length / 2));
                    writer.Write(server);
                    writer.Write((byte)0);
                    writer.Write(0);
                    WriteDone(writer, DoneError, 0, 0);
                }

                transaction.Commit();
            }

            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        public static void WriteDone(BinaryWriter writer, ushort status, ushort command, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }

        /// <summary>
        /// Splits at semicolons outside quoted strings and bracketed names.
        /// </summary>
        private static IEnumerable<string> Split(string batch)
        {
            var start = 0;
            var closing = '\0';
            for (var index = 0; index <= batch.Length; index++)
            {
                var current = index < batch.Length ? batch[index] : ';';
                if (closing != '\0')
                {
                    closing = current == closing ? '\0' : closing;
                }
                else if (current == '\'' || current == '[')
                {
                    closing = current == '[' ? ']' : '\'';
                }
                else if (current == ';')
                {
                    var statement = batch.Substring(start, index - start);
                    start = index + 1;
                    if (!string.IsNullOrWhiteSpace(statement))
                    {
                        yield return statement;
                    }
                }
            }
        }

        /// <summary>
        /// TOP n becomes a LIMIT. For WITH TIES the ORDER BY key is selected as a hidden last
        /// column, and rows go on past the n-th while they tie with it on that key.
        /// </summary>
        private void ExecuteStatement(BinaryWriter writer, string statement, SqliteTransaction transaction)
        {
            statement = BinaryLiteral.Replace(statement, "X'$1'");
            var limit = long.MaxValue;
            var withTies = false;
            var top = Top.Match(statement);
            if (top.Success)
            {
                var rest = statement.Substring(top.Length);
                withTies = top.Groups[2].Success;
                if (withTies)
                {
                    limit = long.Parse(top.Groups[1].Value);
                    var from = From.Match(rest);
                    rest = rest.Substring(0, from.Index) + ", " + OrderBy.Match(rest).Groups[1].Value + " " + rest.Substring(from.Index);
                }
                else
                {
                    rest += " LIMIT " + top.Groups[1].Value;
                }

                statement = "SELECT " + rest;
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = statement;
            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                WriteDone(writer, DoneMore | DoneCount, 0, reader.RecordsAffected);
                return;
            }

            var count = reader.FieldCount - (withTies ? 1 : 0);
            var types = new ColumnType[count];
            writer.Write((byte)0x81);
            writer.Write((ushort)count);
            for (var index = 0; index < count; index++)
            {
                types[index] = TypeOf(reader.GetDataTypeName(index));
                writer.Write(0);
                writer.Write((ushort)0x0001);
                WriteTypeInfo(writer, types[index]);
                writer.Write((byte)reader.GetName(index).Length);
                writer.Write(Encoding.Unicode.GetBytes(reader.GetName(index)));
            }

            long rows = 0;
            object tiedKey = null;
            while (reader.Read())
            {
                if (withTies)
                {
                    var key = reader.GetValue(count);
                    if (rows >= limit && !key.Equals(tiedKey))
                    {
                        break;
                    }

                    tiedKey = key;
                }

                writer.Write((byte)0xD1);
                for (var index = 0; index < count; index++)
                {
                    WriteValue(writer, types[index], reader.GetValue(index));
                }

                rows++;
            }

            WriteDone(writer, DoneMore | DoneCount, SelectCommand, rows);
        }

        private static ColumnType TypeOf(string declared)
        {
            declared = declared.ToUpperInvariant();
            // The type reported to the client is chosen from the declared column type name alone,
            // so a declared type not matched here, such as TEXT or DATETIME, is sent as nvarchar,
            // whereas SQL Server reports the column's own type.
            return declared.Contains("UNIQUEIDENTIFIER") ? ColumnType.Guid
                : declared.Contains("TINYINT") ? ColumnType.TinyInt
                : declared.Contains("BIGINT") || declared == "INTEGER" ? ColumnType.BigInt
                : declared.Contains("INT") ? ColumnType.Int
                : declared.Contains("FLOAT") || declared.Contains("REAL") ? ColumnType.Float
                : declared.Contains("BINARY") || declared.Contains("BLOB") ? ColumnType.Binary
                : ColumnType.NVarChar;
        }

        private static void WriteTypeInfo(BinaryWriter writer, ColumnType type)
        {
            switch (type)
            {
                case ColumnType.Guid:
                    writer.Write(new byte[] { 0x24, 16 });
                    break;
                case ColumnType.Float:
                    writer.Write(new byte[] { 0x6D, 8 });
                    break;
                case ColumnType.Binary:
                    writer.Write((byte)0xA5);
                    writer.Write((ushort)8000);
                    break;
                case ColumnType.NVarChar:
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    writer.Write(Collation);
                    break;
                default:
                    writer.Write(new byte[] { 0x26, IntegerLength(type) });
                    break;
            }
        }

        private static byte IntegerLength(ColumnType type) => type switch
        {
            ColumnType.TinyInt => 1,
            ColumnType.Int => 4,
            _ => 8
        };

        private static void WriteValue(BinaryWriter writer, ColumnType type, object value)
        {
            if (value is DBNull)
            {
                var variableLength = type == ColumnType.Binary || type == ColumnType.NVarChar;
                writer.Write(variableLength ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                return;
            }

            switch (type)
            {
                case ColumnType.Guid:
                    writer.Write((byte)16);
                    writer.Write(Guid.Parse(Convert.ToString(value)).ToByteArray());
                    break;
                case ColumnType.Float:
                    writer.Write((byte)8);
                    writer.Write(Convert.ToDouble(value));
                    break;
                case ColumnType.Binary:
                case ColumnType.NVarChar:
                    var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value));
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                    break;
                default:
                    var length = IntegerLength(type);
                    writer.Write(length);
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, length);
                    break;
            }
        }
    }
}
