/*
 * Runs a MySQL backup from the command line: it dumps a database to a SQL file, packs that file
 * into a zip archive with the external 7-Zip program, and then deletes the SQL file. Main reads
 * the connection string, the SQL file path and a zip password from the arguments, then calls the
 * backup, zip and delete steps in that order. Each step logs what happened and returns false on
 * failure. Main stops at the first false and returns the matching exit code.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace MySqlExport {
    class Program {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string NO_ZIP_PASSWORD = "nozippass";

        /// <summary>
        /// Positions of the command-line arguments. ArgumentCount comes last, so its value (3) is
        /// the number of arguments required.
        /// </summary>
        private enum ArgumentIndex {
            ConnectionString,
            BackupFilePath,
            ZipPassword,
            ArgumentCount
        }

        /// <summary>
        /// The process exit codes come from declaration order (Success is 0, DeleteSqlFileError is
        /// 4), so reordering or inserting members changes the values callers see.
        /// </summary>
        private enum ExitCode {
            Success,
            NotEnoughCommandArguments,
            BackupError,
            ZipError,
            DeleteSqlFileError
        }

        static int Main(string[] args) {
            // The three empty lines set each run apart in the log before the start banner.
            _logger.Info("");
            _logger.Info("");
            _logger.Info("");
            _logger.Info($"*** MySqlExport started ({Assembly.GetExecutingAssembly().GetName().Version}) ***");

            // Arguments beyond the third are ignored.
            if (args.Length < (int)ArgumentIndex.ArgumentCount) {
                _logger.Error($"Not enough arguments (only {args.Length})");
                return ExitCodeToInt(ExitCode.NotEnoughCommandArguments);
            }

            string connectionString = args[(int)ArgumentIndex.ConnectionString];
            string sqlPath = args[(int)ArgumentIndex.BackupFilePath];
            string zipPassword = args[(int)ArgumentIndex.ZipPassword];

            if (!BackupDatabase(connectionString, sqlPath)) {
                return ExitCodeToInt(ExitCode.BackupError);
            }

            // Zipping runs only after the dump succeeds, and the SQL file is deleted only after
            // zipping succeeds. A failure at any step leaves the SQL file in place.
            if (!ZipDatabase(sqlPath, zipPassword)) {
                return ExitCodeToInt(ExitCode.ZipError);
            }

            if (!DeleteFile(sqlPath)) {
                return ExitCodeToInt(ExitCode.DeleteSqlFileError);
            }

            _logger.Info("Backup completed successfully");
            return ExitCodeToInt(ExitCode.Success);
        }

        private static int ExitCodeToInt(ExitCode exitCode) {
            _logger.Info($"Exit code: {exitCode} = {(int)exitCode}");
            return (int)exitCode;
        }

        private static bool BackupDatabase(string connectionString, string backupFilePath) {
            _logger.Info($"Creating SQL file (path={backupFilePath})...");
            try {
                // MySqlBackup reads through cmd, so cmd must get the connection and the connection
                // must be open before ExportToFile runs.
                using (MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString))
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand())
                using (MySql.Data.MySqlClient.MySqlBackup mb = new MySql.Data.MySqlClient.MySqlBackup(cmd)) {
                    cmd.Connection = conn;
                    conn.Open();
                    mb.ExportToFile(backupFilePath);
                    conn.Close();
                }
            }
            catch (Exception e) {
                _logger.Error(e, "Error creating SQL file!");
                return false;
            }
            _logger.Info("SQL file created");
            return true;
        }

        private static bool ZipDatabase(string sourcePath, string password) {
            try {
                // The archive sits beside the SQL file, e.g. C:\bak\db.sql becomes C:\bak\db.zip.
                string zipPath = Path.ChangeExtension(sourcePath, "zip");

                _logger.Info($"Zipping sql file (path={zipPath})...");

                ProcessStartInfo info = new ProcessStartInfo();
                // The SEVENZIP_PATH environment variable overrides the default 7-Zip install
                // location.
                info.FileName = Environment.GetEnvironmentVariable("SEVENZIP_PATH") ?? @"C:\Program Files\7-Zip\7z.exe";
                // The 7-Zip "a" command adds the source file to the archive.
                info.Arguments = $"a \"{zipPath}\" \"{sourcePath}\"";
                info.WindowStyle = ProcessWindowStyle.Hidden;

                // An empty password or the NO_ZIP_PASSWORD sentinel leaves the archive without a
                // password.
                if (!string.IsNullOrEmpty(password) && password != NO_ZIP_PASSWORD ) {
                    info.Arguments += " " + QuoteArgument($"-p{password}");
                }

                using (Process process = Process.Start(info)) {
                    process.WaitForExit();
                    // A nonzero 7-Zip exit code counts as failure even though no exception was
                    // thrown.
                    if (process.ExitCode != 0) {
                        _logger.Error($"Error zipping SQL file! (7-Zip exit code {process.ExitCode})");
                        return false;
                    }
                }
            }
            catch (Exception e) {
                _logger.Error(e, "Error zipping SQL file!");
                return false;
            }
            _logger.Info("Zipped SQL file");
            return true;
        }

        /// <summary>
        /// Wraps a value in double quotes so the standard Windows argument parser reads it back
        /// unchanged. Backslashes are counted and written out only once the next character is
        /// known.
        /// </summary>
        private static string QuoteArgument(string value) {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value) {
                if (ch == '\\') {
                    backslashes++;
                    continue;
                }
                if (ch == '"') {
                    // Backslashes before a quote are doubled, and one more escapes the quote
                    // itself. For example, a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote. For
            // example, x\ becomes "x\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static bool DeleteFile(string path) {
            _logger.Info("Deleting SQL file...");
            try {
                File.Delete(path);
            }
            catch (Exception e) {
                _logger.Error(e, "Error deleting SQL file!");
                return false;
            }
            _logger.Info("Deleted SQL file");
            return true;
        }
    }
}
