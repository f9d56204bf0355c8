/*
 * Tests run the MySqlExport entry point in-process with a connection string, an SQL path and a zip
 * password or "nozippass". They then check the exit code, the log, which files remain, and the
 * zip, using the 7z and mariadb command-line clients. The exit codes tested are 0 for success (the
 * SQL file is removed), 1 for too few arguments, 2 for a failed database login and 3 for a zip
 * failure. xunit builds a new instance for each test, so every test gets its own temp folder and a
 * reset SEVENZIP_PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using MySql.Data.MySqlClient;
using Xunit;

namespace MySqlExport.Tests {
    // The tests share the database that test.sh makes and SEVENZIP_PATH, so they stay in this one class,
    // whose tests xunit runs one at a time.
    public class ProgramTests {
        private const string ConnectionString = "Server=localhost;Database=mysqlexport_test;User ID=mysqlexport;Password=secret";
        /// <summary>
        /// HEX turns the photo bytes into text, so the mariadb output can be compared as a string
        /// before and after the reload.
        /// </summary>
        private const string Rows = "SELECT id, name, born, HEX(photo) FROM parent; SELECT * FROM child";
        /// <summary>
        /// ZipPath swaps only the extension, so ".../db.sql" gives ".../db.zip" in the same fresh
        /// folder.
        /// </summary>
        private readonly string _sqlPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "db.sql");

        public ProgramTests() {
            // This constructor runs before every test, which restores "7z" after
            // ZipErrorReturnsThreeAndKeepsSqlFile points the variable at a missing file.
            Environment.SetEnvironmentVariable("SEVENZIP_PATH", "7z");
        }

        private string ZipPath => Path.ChangeExtension(_sqlPath, "zip");

        private static int RunMain(params string[] args) {
            // Invoking the loaded assembly's Main keeps it in this process, so the environment
            // variable set here reaches it; the args array is passed as the one parameter.
            return (int)Assembly.Load("MySqlExport").EntryPoint.Invoke(null, new object[] { args });
        }

        private static (int ExitCode, string Output) Run(string program, string input, params string[] args) {
            ProcessStartInfo info = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            process.StandardInput.Write(input);
            // Closing stdin gives the child end of input, so mariadb stops reading the script and
            // 7z never waits for input.
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child
            // while this waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static void Execute(string sql, params object[] values) {
            using MySqlConnection conn = new MySqlConnection(ConnectionString);
            conn.Open();
            using MySqlCommand cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++) {
                // Values bind in order to @p0, @p1 and so on in the SQL.
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            cmd.ExecuteNonQuery();
        }

        private static (int ExitCode, string Output) RunMariadb(string sql) {
            return Run("mariadb", sql, "-umysqlexport", "-psecret", "mysqlexport_test");
        }

        [Fact]
        public void TooFewArgumentsReturnsOneAndLogsIt() {
            Assert.Equal(1, RunMain(ConnectionString, _sqlPath));
            // The program writes its log beside the test binaries; the last two lines hold the
            // error and the exit code.
            string[] lastLines = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "MySqlExport.log")).TakeLast(2).ToArray();
            Assert.EndsWith("Not enough arguments (only 2)", lastLines[0]);
            Assert.EndsWith("Exit code: NotEnoughCommandArguments = 1", lastLines[1]);
        }

        [Fact]
        public void WrongDatabasePasswordReturnsTwoAndLeavesNoFile() {
            Assert.Equal(2, RunMain(ConnectionString.Replace("secret", "wrong"), _sqlPath, "nozippass"));
            Assert.False(File.Exists(_sqlPath));
            Assert.False(File.Exists(ZipPath));
        }

        [Fact]
        public void BackupMakesZipWithPasswordThatLoadsBack() {
            // The values hold a quote, a backslash, a double quote, a newline, a leap day and the
            // bytes NUL, quote, backslash and 0xFF, so the dump's escaping must round-trip them
            // all.
            Execute("DROP TABLE IF EXISTS child, parent;"
                + " CREATE TABLE parent (id INT PRIMARY KEY, name VARCHAR(50), born DATE, photo BLOB);"
                + " CREATE TABLE child (id INT PRIMARY KEY, parent_id INT REFERENCES parent (id));"
                + " INSERT INTO parent VALUES (1, @p0, @p1, @p2), (2, NULL, NULL, NULL);"
                + " INSERT INTO child VALUES (1, 1)",
                "it's \\ \"x\"\n", new DateTime(2024, 2, 29), new byte[] { 0, 39, 92, 255 });
            string rows = RunMariadb(Rows).Output;
            // A password with a space, a double quote and a backslash checks that it reaches 7z as
            // one argument.
            const string password = "p w\"d\\";

            Assert.Equal(0, RunMain(ConnectionString, _sqlPath, password));
            Assert.False(File.Exists(_sqlPath));
            // A failed test with a wrong password shows that the archive is encrypted.
            Assert.NotEqual(0, Run("7z", "", "t", "-pwrong", ZipPath).ExitCode);
            (int exitCode, string sql) = Run("7z", "", "e", "-so", "-p" + password, ZipPath);
            Assert.Equal(0, exitCode);
            Assert.Contains("CREATE TABLE `parent`", sql);

            // The rows are emptied so that only loading the dump can bring them back.
            Execute("DELETE FROM child; DELETE FROM parent");
            Assert.Equal(0, RunMariadb(sql).ExitCode);
            Assert.Equal(rows, RunMariadb(Rows).Output);
        }

        [Fact]
        public void NoZipPassMakesZipWithoutPassword() {
            Assert.Equal(0, RunMain(ConnectionString, _sqlPath, "nozippass"));
            Assert.False(File.Exists(_sqlPath));
            // With -slt, 7z prints each entry's properties; "Encrypted = -" means the entry is not
            // encrypted.
            Assert.Contains("Encrypted = -", Run("7z", "", "l", "-slt", ZipPath).Output);
        }

        [Fact]
        public void ZipErrorReturnsThreeAndKeepsSqlFile() {
            // 7-Zip starts but fails: a file that is not an archive stands at the zip path.
            File.WriteAllText(ZipPath, "not a zip");
            Assert.Equal(3, RunMain(ConnectionString, _sqlPath, "nozippass"));
            Assert.True(File.Exists(_sqlPath));

            // A path to a missing executable makes starting 7-Zip fail, which must also give 3.
            Environment.SetEnvironmentVariable("SEVENZIP_PATH", "/nonexistent/7z");
            Assert.Equal(3, RunMain(ConnectionString, _sqlPath, "nozippass"));
            Assert.True(File.Exists(_sqlPath));
        }
    }
}
