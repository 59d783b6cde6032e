using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FactoryTalk2Nimbus.Tests
{
    // Polling the alarm table through the SQL Server stand-in and the export methods.
    public class ExportTests
    {
        /// <summary>
        /// Builds the line the service is expected to export for one event: status, UTC date and
        /// time, tag, and message. These are followed by the severity 500, priority 2, class
        /// Process and server FTAE that AlarmDatabase.Insert always writes, and then the system
        /// type.
        /// </summary>
        private static string Line(int status, string tag, DateTime utc, int systemType) =>
            $"{status}|{utc:yyyy-MM-dd}|{utc:HH:mm:ss}|{tag}|{tag} message|500|2|Process|FTAE|{systemType}";

        [Fact]
        public void GenericFileGetsEachNewEventOnceInTimeOrder()
        {
            using (var db = new AlarmDatabase())
            using (var service = new ServiceRun("ExportMethod=1", "SystemType=7", "PreStartPollTime=10", "SQLScanRate=1000", "SQLConnectionString=" + db.ConnectionString))
            {
                // t lies five minutes back, so the six rows around it fall inside
                // PreStartPollTime=10, while TooOld, fifteen minutes back, is expected to be left
                // out. The rows go in newest first, yet the file must list them oldest first.
                DateTime t = DateTime.UtcNow.AddMinutes(-5);
                db.Insert("NoChange", 0, true, true, t.AddSeconds(6));
                db.Insert("AckedFalse", 2, true, false, t.AddSeconds(5));
                db.Insert("Both", 3, true, true, t.AddSeconds(4));
                db.Insert("Acked", 2, false, true, t.AddSeconds(3));
                db.Insert("Inactive", 1, false, false, t.AddSeconds(2));
                db.Insert("Active", 1, true, false, t.AddSeconds(1));
                db.Insert("TooOld", 1, true, false, t.AddMinutes(-10));
                service.Start();
                // Four writes are expected from the rows inserted before start. NoChange (mask 0)
                // and AckedFalse (mask 2, not acked) give no line, Both (mask 3) is written with
                // status 1, and Acked with status 2.
                service.WaitForLog("Wrote message to Nimbus using Generic File", 4);
                DateTime later = DateTime.UtcNow;
                db.Insert("Later", 1, true, false, later);
                // Later and Latest are each inserted only after the previous write is logged, so
                // each must come through a later scan.
                service.WaitForLog("Wrote message to Nimbus using Generic File", 5);
                db.Insert("Latest", 1, false, false, later.AddSeconds(1));
                service.WaitForLog("Wrote message to Nimbus using Generic File", 6);
                service.StopConsole();

                Assert.Equal(new[]
                {
                    Line(1, "Active", t.AddSeconds(1), 7),
                    Line(0, "Inactive", t.AddSeconds(2), 7),
                    Line(2, "Acked", t.AddSeconds(3), 7),
                    Line(1, "Both", t.AddSeconds(4), 7),
                    Line(1, "Later", later, 7),
                    Line(0, "Latest", later.AddSeconds(1), 7),
                }, File.ReadAllLines(Path.Combine(service.Dir, "NimbusAlarms.txt")));
            }
        }

        [Fact]
        public void TcpClientGetsEachNewEventAndAnAckForEachLine()
        {
            int port = ServiceRun.FreePort();
            using (var db = new AlarmDatabase())
            using (var service = new ServiceRun("ExportMethod=0", "NimbusPort=" + port, "SQLScanRate=1000", "SQLConnectionString=" + db.ConnectionString))
            {
                service.Start();
                service.WaitForLog("Listening for Nimbus connection attempts at port " + port);
                int n = 0;
                foreach (string tag in new[] { "First", "Second" })
                {
                    n++;
                    TcpClient client = null;
                    // Connecting is retried every 100 ms; after fifty caught failures the next
                    // SocketException is no longer caught and fails the test.
                    for (int i = 0; client == null; i++)
                    {
                        try { client = new TcpClient("127.0.0.1", port); }
                        catch (SocketException) when (i < 50) { Thread.Sleep(100); }
                    }
                    using (client)
                    {
                        client.ReceiveTimeout = 30000;
                        NetworkStream stream = client.GetStream();
                        // The row is inserted only after the n-th connection is logged, so the
                        // event is polled while this client is connected.
                        service.WaitForLog("connected using TCP", n);
                        DateTime utc = DateTime.UtcNow;
                        db.Insert(tag, 1, true, false, utc);
                        // This run sets no SystemType, and the line is expected to end in 0. The
                        // client then answers "ack" and a newline and expects a lone newline back.
                        Assert.Equal(Line(1, tag, utc, 0), new StreamReader(stream).ReadLine());
                        stream.Write(Encoding.ASCII.GetBytes("ack\n"));
                        Assert.Equal('\n', stream.ReadByte());
                    }
                    service.WaitForLog("Nimbus disconnected", n);
                }
                service.StopConsole();
            }
        }

        [Theory]
        [InlineData(false, "AllEvent", "SQL Export can't open connection")]
        [InlineData(true, "NoSuchTable", "SQL Database update cannot execute query 'SELECT * FROM NoSuchTable")]
        public void AFailingScanIsLoggedOnceNotEachScan(bool serverRuns, string table, string message)
        {
            using (var db = new AlarmDatabase())
            {
                // With serverRuns false, nothing listens on the free port, and Connect Timeout=1
                // keeps each failed attempt short. With it true, the server answers but the table
                // does not exist.
                string connection = serverRuns ? db.ConnectionString : $"Data Source=127.0.0.1,{ServiceRun.FreePort()};User ID=nimbus;Password=nimbus;Connect Timeout=1";
                using (var service = new ServiceRun("SQLTable=" + table, "SQLScanRate=1000", "SQLConnectionString=" + connection))
                {
                    service.Start();
                    service.WaitForLog(message);
                    // Four seconds at a one-second scan rate allow several more failing scans, and
                    // the message must still appear just once.
                    Thread.Sleep(4000);
                    service.StopConsole();
                    Assert.Equal(1, service.Count(message));
                }
            }
        }

        [Theory]
        [InlineData(null, "Nimbus2.DLL\t0\tTA:1|")]
        [InlineData("3", "Nimbus3.DLL\t0\tSA:1þþþþþþþ1|")]
        public void NimbusDllGetsTheCommandWithItsPrefix(string exportMethod, string command)
        {
            using (var db = new AlarmDatabase())
            using (var service = new ServiceRun(exportMethod == null ? "ExportMethod" : "ExportMethod=" + exportMethod, "PreStartPollTime=1", "SQLScanRate=1000", "SQLConnectionString=" + db.ConnectionString))
            {
                service.Start();
                service.WaitForLog("FactoryTalk2Nimbus is starting, using");
                DateTime utc = DateTime.UtcNow;
                db.Insert("Tank1", 1, true, false, utc);
                service.WaitForLog("using DLL call, Tag: Tank1, Status: 1");
                service.StopConsole();
                // Substring(2) drops the leading "1|" status of the line, which the expected
                // command already ends with.
                Assert.Equal(new[] { command + Line(1, "Tank1", utc, 0).Substring(2) }, File.ReadAllLines(service.NimbusRecord));
            }
        }
    }
}
