using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The parts share one data folder (Mono's CommonApplicationData + melverex20), so every test
    /// starts from an empty one. Programs are started as the README starts them.
    /// </summary>
    static class Data
    {
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20");
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static string Settings => Path.Combine(Dir, "settings.db");
        public static string Files => Path.Combine(Dir, "files.db");

        public static void Reset(bool withSettings = true)
        {
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            if (withSettings)
                Exec(Settings, File.ReadAllText(Path.Combine(Root, "settings.sql")));
        }

        public static void Exec(string db, string sql, params object[] values) => Query(db, sql, values);

        /// <summary>Runs sql with values bound to @p0, @p1, ... and gives the first column of its first row.</summary>
        public static string Query(string db, string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + db))
            {
                connection.Open();
                var command = new SQLiteCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>A file that another program may be writing, "" when it is missing.</summary>
        public static string Read(string file)
        {
            if (!File.Exists(file))
                return "";
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>All of log.txt: Serilog's daily rolling puts the date into the file name.</summary>
        public static string Log()
        {
            string text = "";
            foreach (string file in Directory.GetFiles(Dir, "log*.txt"))
                text += Read(file);
            return text;
        }

        public static int Mono(string program, string arguments = "", int seconds = 120) => Run("mono", "\"" + program + "\" " + arguments, seconds);

        /// <summary>Runs a command from / with MONO_IOMAP=all, as the README does, and gives its exit code.</summary>
        public static int Run(string command, string arguments, int seconds = 120)
        {
            using (var process = Start(command, arguments))
            {
                if (!process.WaitForExit(seconds * 1000))
                {
                    process.Kill();
                    throw new TimeoutException(command + " " + arguments + " did not end");
                }
                return process.ExitCode;
            }
        }

        /// <summary>Starts a command from / with MONO_IOMAP=all and the NAME=value pairs of environment.</summary>
        public static Process Start(string command, string arguments, params string[] environment)
        {
            var info = new ProcessStartInfo(command, arguments) { WorkingDirectory = "/", UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string pair in environment)
                info.EnvironmentVariables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            return Process.Start(info);
        }

        public static string Built(string folder, string file) => Path.Combine(Root, folder, "bin", "Debug", "net48", file);
    }
}
