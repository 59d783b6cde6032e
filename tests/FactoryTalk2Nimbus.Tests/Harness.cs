using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using SqlServerStub;
using Xunit;

namespace FactoryTalk2Nimbus.Tests
{
    // The built FactoryTalk2Nimbus.exe run under Mono as a process, on its own copy of the output
    // folder with its own INI, service list and Nimbus DLL record.
    public sealed class ServiceRun : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("ft2n-").FullName;
        public Process Process;

        // settings: "Key=Value" replaces the key's line in the shipped INI, "Key" alone removes it
        public ServiceRun(params string[] settings)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "FactoryTalk2Nimbus.slnx"))) root = Path.GetDirectoryName(root);
#if DEBUG
            string output = Path.Combine(root, "src", "bin", "Debug", "net48");
#else
            string output = Path.Combine(root, "src", "bin", "Release", "net48");
#endif
            foreach (string file in Directory.GetFiles(output)) File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));

            string ini = Path.Combine(Dir, "FactoryTalk2Nimbus.INI");
            var lines = File.ReadAllLines(ini).ToList();
            foreach (string setting in settings)
            {
                int i = lines.FindIndex(l => l.StartsWith(setting.Split('=')[0] + "="));
                if (setting.Contains('=')) lines[i] = setting;
                else lines.RemoveAt(i);
            }
            File.WriteAllLines(ini, lines);
        }

        public string NimbusRecord => Path.Combine(Dir, "nimbus-record.txt");

        private ProcessStartInfo Info(string program, string args)
        {
            var info = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = Dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["SCM_STUB_FILE"] = Path.Combine(Dir, "services.txt");
            info.Environment["NIMBUS_STUB_RECORD"] = NimbusRecord;
            return info;
        }

        public Process Start(string program = "mono", string args = "FactoryTalk2Nimbus.exe")
        {
            Process = Process.Start(Info(program, args));
            Process.BeginOutputReadLine();
            return Process;
        }

        // Runs "mono FactoryTalk2Nimbus.exe option" to its end and gives what it printed.
        public string Command(string option)
        {
            using (var process = Process.Start(Info("mono", "FactoryTalk2Nimbus.exe " + option)))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public string Log()
        {
            string folder = Path.Combine(Dir, "Logfiles");
            if (!Directory.Exists(folder)) return "";
            return string.Concat(Directory.GetFiles(folder, "*.Log").OrderBy(f => f).Select(f =>
            {
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    return reader.ReadToEnd();
            }));
        }

        public int Count(string text)
        {
            string log = Log();
            int n = 0;
            for (int i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        public void WaitForLog(string text, int count = 1)
        {
            var watch = Stopwatch.StartNew();
            while (Count(text) < count)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), $"'{text}' not logged {count} times:\n{Log()}");
                Thread.Sleep(100);
            }
        }

        // Enter stops the service in console mode.
        public void StopConsole()
        {
            Process.StandardInput.WriteLine();
            Assert.True(Process.WaitForExit(30000), "still running:\n" + Log());
            WaitForLog("was stopped (was run as application in console mode)");
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited) Process.Kill(true);
            Process?.Dispose();
            Directory.Delete(Dir, true);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // The SQL Server stand-in, in this process, on its own database and port.
    public sealed class AlarmDatabase : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "ft2n-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly TdsServer server;

        public AlarmDatabase()
        {
            server = new TdsServer(0, file);
            server.Start();
        }

        public string ConnectionString => $"Data Source=127.0.0.1,{server.Port};Initial Catalog=FTAE;User ID=nimbus;Password=nimbus";

        public void Insert(string sourceName, int changeMask, bool active, bool acked, DateTime utc)
        {
            using (var db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = "INSERT INTO AllEvent (EventID, SourceName, ServerName, TicksTimeStamp, ChangeMask, Active, Acked, Severity, Priority, AlarmClass, Message)" +
                                  " VALUES (@id, @source, 'FTAE', @ticks, @mask, @active, @acked, 500, 2, 'Process', @source || ' message')";
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                cmd.Parameters.AddWithValue("@source", sourceName);
                cmd.Parameters.AddWithValue("@ticks", utc.ToFileTimeUtc());
                cmd.Parameters.AddWithValue("@mask", changeMask);
                cmd.Parameters.AddWithValue("@active", active);
                cmd.Parameters.AddWithValue("@acked", acked);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            server.Stop();
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }
}
