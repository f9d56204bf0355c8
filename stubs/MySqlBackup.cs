// Stand-in for MySqlBackup.NET, which no registry here serves: only the members that Program calls.
// ExportToFile writes a dump that the mysql client loads back into an empty database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MySql.Data.MySqlClient {
    public class MySqlBackup : IDisposable {
        private readonly MySqlCommand _command;

        public MySqlBackup(MySqlCommand command) {
            _command = command;
        }

        public void ExportToFile(string filePath) {
            List<string> tables = new List<string>();
            // Only base tables are listed here; MySqlBackup.NET by default also exports views,
            // stored routines, triggers and events.
            _command.CommandText = "SELECT TABLE_NAME FROM information_schema.TABLES"
                + " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME";
            using (MySqlDataReader reader = _command.ExecuteReader()) {
                while (reader.Read()) {
                    tables.Add(reader.GetString(0));
                }
            }

            using (StreamWriter writer = new StreamWriter(filePath, false, new UTF8Encoding(false))) {
                // Tables are written by name, so a foreign key may name a table that comes later.
                writer.WriteLine("SET NAMES utf8mb4;");
                writer.WriteLine("SET FOREIGN_KEY_CHECKS=0;");
                foreach (string table in tables) {
                    string name = "`" + table.Replace("`", "``") + "`";
                    _command.CommandText = "SHOW CREATE TABLE " + name;
                    using (MySqlDataReader reader = _command.ExecuteReader()) {
                        reader.Read();
                        writer.WriteLine($"DROP TABLE IF EXISTS {name};");
                        writer.WriteLine(reader.GetString(1) + ";");
                    }

                    _command.CommandText = "SELECT * FROM " + name;
                    using (MySqlDataReader reader = _command.ExecuteReader()) {
                        while (reader.Read()) {
                            string[] values = new string[reader.FieldCount];
                            for (int i = 0; i < values.Length; i++) {
                                values[i] = ToLiteral(reader.GetValue(i));
                            }
                            // This stub writes one INSERT per row, whereas MySqlBackup.NET groups
                            // many rows into each INSERT statement.
                            writer.WriteLine($"INSERT INTO {name} VALUES ({string.Join(",", values)});");
                        }
                    }
                }
                writer.WriteLine("SET FOREIGN_KEY_CHECKS=1;");
            }
        }

        private static string ToLiteral(object value) {
            switch (value) {
                case DBNull _:
                    return "NULL";
                case bool flag:
                    return flag ? "1" : "0";
                case byte[] bytes:
                    return bytes.Length == 0 ? "''" : "0x" + Convert.ToHexString(bytes);
                case DateTime date:
                    return date.ToString("\\'yyyy-MM-dd HH:mm:ss.ffffff\\'", CultureInfo.InvariantCulture);
                case TimeSpan time:
                    return $"'{(time < TimeSpan.Zero ? "-" : "")}{(int)Math.Abs(time.TotalHours)}:{time:mm\\:ss\\.ffffff}'";
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                case long _: case ulong _: case float _: case double _: case decimal _:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\0", "\\0")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\x1a", "\\Z") + "'";
        }

        public void Dispose() {
        }
    }
}
