/*
 * Drives the reporter end to end against a local statistics service on a free loopback port,
 * through both the static calls and instances used via ISoftwareUsageReporter. Each test chooses
 * where posts go through the PRIVOZA_STATS_ENDPOINT variable: the service, a closed port, or a
 * wrong path, so that posts fail. Results are checked from two sides. One is the service's running
 * totals, which keep growing across tests. The other is the binary stats file, read back with
 * ReadStats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Privoza.SoftwareStatistics.Client;
using Xunit;

namespace Privoza.SoftwareStatistics.Tests
{
    /// <summary>
    /// The static calls share one reporter per process, so all tests stay in this class, which
    /// xunit runs one test at a time. Each test starts its software with a new stats file and
    /// uses a version of its own.
    /// </summary>
    public class SoftwareUsageReporterTests
    {
        /// <summary>
        /// A new GUID keeps this folder apart from earlier test runs and from other processes.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "privoza-tests-" + Guid.NewGuid());
        static readonly string DataFolder = Path.Combine(ConfigFolder, "Privoza", "Data");
        static readonly StatsService.StatsService Service;
        static readonly string Endpoint;
        /// <summary>
        /// Month is written without zero padding, the way the service and ReadStats build their
        /// keys, so March gives a key ending in "-3".
        /// </summary>
        static readonly string Month = DateTime.Today.Year + "-" + DateTime.Today.Month;

        static SoftwareUsageReporterTests()
        {
            // Set before any reporter runs, so that the user and stats files land below
            // ConfigFolder, where DataFolder expects them.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
            int port = FreePort();
            Service = new StatsService.StatsService(port);
            Service.Start();
            // This is the one path the service accepts; any other path gets 404.
            Endpoint = "http://127.0.0.1:" + port + "/softwarestats/softwareservice.svc/addstats";
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free port. It is released at once, so callers either bind
            // it themselves or use it as an address where nothing listens and connections are
            // refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void UseEndpoint(string endPoint)
        {
            // The tests change this between calls, and the change takes effect on the next run, as
            // FailedPosts relies on.
            Environment.SetEnvironmentVariable("PRIVOZA_STATS_ENDPOINT", endPoint);
        }

        static string StatsFile(string software)
        {
            // The software code names the file, so "DC" gives LindDC.lsf. The static reporter and
            // any instance initialized with the same code share it.
            return Path.Combine(DataFolder, "Lind" + software + ".lsf");
        }

        static int Total(string key)
        {
            int total;
            // A key the service never received yields 0, which tests use to assert that nothing
            // was posted.
            Service.Totals.TryGetValue(key + " " + Month, out total);
            return total;
        }

        /// <summary>
        /// Initializes the static reporter as a host does, for a software whose stats file is new.
        /// </summary>
        static void Start(SoftwareUsageReporter.SoftwareType softwareType, string software, string version, string market)
        {
            // Waiting first stops a run left over from the previous test from writing the file
            // after it is deleted.
            SoftwareUsageReporter.WaitForCompletion();
            // A deleted file makes the next run see a new file, and a new file is posted at once,
            // as the Send test shows.
            File.Delete(StatsFile(software));
            SoftwareUsageReporter.Initialize(softwareType, version, market);
            SoftwareUsageReporter.WaitForCompletion();
        }

        /// <summary>
        /// Reads a stats file as it is laid out: header, file version, last send time, then each
        /// version with its items; the counts are keyed "version feature year-month".
        /// </summary>
        static Dictionary<string, int> ReadStats(string software, out long lastSendTime)
        {
            var counts = new Dictionary<string, int>();
            using (var reader = new BinaryReader(File.OpenRead(StatsFile(software))))
            {
                Assert.Equal("LINDSR", reader.ReadString());
                // The file version is read past without being checked.
                reader.ReadInt32();
                // This is a UTC FILETIME, which the Send test turns back into a DateTime with
                // FromFileTimeUtc.
                lastSendTime = reader.ReadInt64();
                for (int versions = reader.ReadInt32(); versions > 0; --versions)
                {
                    var version = reader.ReadString();
                    for (int items = reader.ReadInt32(); items > 0; --items)
                    {
                        var key = version + " " + reader.ReadString() + " " + reader.ReadInt32() + "-" + reader.ReadInt32();
                        // Add throws on a repeated key, so the file must hold each version,
                        // feature and month only once.
                        counts.Add(key, reader.ReadInt32());
                    }
                }
            }
            return counts;
        }

        [Fact]
        public void Initialize_CreatesDataAndSendsCountsStoredEarlier()
        {
            // A closed port makes the earlier run's post fail, so its 2 Print counts stay in the
            // DC file.
            UseEndpoint("http://127.0.0.1:" + FreePort() + "/softwarestats/softwareservice.svc/addstats");
            File.Delete(StatsFile("DC"));
            ISoftwareUsageReporter earlierRun = new SoftwareUsageReporter();
            earlierRun.Initialize("DC", "init", "SE");
            earlierRun._WaitForCompletion();
            earlierRun._AddUsage("Print", 2);
            earlierRun._WaitForCompletion();
            Assert.Equal(0, Total("DC init Print"));

            UseEndpoint(Endpoint);
            // DIMcomfort uses the same DC file, so this run posts the 2 kept counts, and the user
            // carries the new market NO rather than SE.
            SoftwareUsageReporter.Initialize(SoftwareUsageReporter.SoftwareType.DIMcomfort, "init", "NO");
            SoftwareUsageReporter.WaitForCompletion();

            Assert.True(File.Exists(Path.Combine(DataFolder, "PrivozaUserData.xml")));
            Assert.Equal(2, Total("DC init Print"));
            Assert.Equal("NO", (string)Service.LastUser["Market"]);
        }

        [Fact]
        public void AddUsage_CountsPerMonthWithoutRegardToCaseTogetherWithOtherProcesses()
        {
            UseEndpoint("http://127.0.0.1:" + FreePort() + "/softwarestats/softwareservice.svc/addstats");
            Start(SoftwareUsageReporter.SoftwareType.DIMsilencer, "DS", "count", "SE");
            SoftwareUsageReporter.AddUsage("Save", 3);
            SoftwareUsageReporter.WaitForCompletion();
            SoftwareUsageReporter.AddUsage("Open");
            SoftwareUsageReporter.WaitForCompletion();

            ISoftwareUsageReporter otherProcess = new SoftwareUsageReporter();
            otherProcess._AddUsage("Save", 100); // before Initialize: not counted
            otherProcess.Initialize("DS", "count", "SE");
            otherProcess._WaitForCompletion();
            // This differs from "Save" only in case, so it joins the 3 Saves from the static
            // reporter: 3 + 2 = 5 in one item.
            otherProcess._AddUsage("SAVE", 2);
            otherProcess._WaitForCompletion();

            long lastSendTime;
            var counts = ReadStats("DS", out lastSendTime);
            // Two keys, not three, show that case is ignored and that the 100 added before
            // Initialize were dropped.
            Assert.Equal(2, counts.Count);
            Assert.Equal(5, counts["count Save " + Month]);
            Assert.Equal(1, counts["count Open " + Month]);
        }

        [Fact]
        public void Send_PostsAtOnceForANewFileThenOnceAnHour()
        {
            UseEndpoint(Endpoint);
            Start(SoftwareUsageReporter.SoftwareType.CADventPlugin, "CVP", "send", "SE");
            SoftwareUsageReporter.AddUsage("Draw", 2);
            SoftwareUsageReporter.WaitForCompletion();

            Assert.Equal(2, Total("CVP send Draw"));
            long lastSendTime;
            // After a successful post the file keeps no items and gets a send time within the last
            // minute.
            Assert.Empty(ReadStats("CVP", out lastSendTime));
            Assert.InRange(DateTime.UtcNow - DateTime.FromFileTimeUtc(lastSendTime), TimeSpan.Zero, TimeSpan.FromMinutes(1));

            // Less than an hour after that post, this count is only stored: the total stays 2 and
            // the file holds 1.
            SoftwareUsageReporter.AddUsage("Draw");
            SoftwareUsageReporter.WaitForCompletion();

            Assert.Equal(2, Total("CVP send Draw"));
            Assert.Equal(1, ReadStats("CVP", out lastSendTime)["send Draw " + Month]);
        }

        [Fact]
        public void WaitForCompletion_WaitsForTheRunningRun()
        {
            // A service that takes the request and never answers, so the run lasts until the
            // request times out.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener is started but nothing ever accepts from it, so the request connects
            // and no reply ever comes.
            UseEndpoint("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            Start(SoftwareUsageReporter.SoftwareType.DIMsilencer, "DS", "wait", "SE");
            var timer = Stopwatch.StartNew();
            SoftwareUsageReporter.AddUsage("Save");
            SoftwareUsageReporter.WaitForCompletion();
            // The listener is stopped only after the wait, so the post had to end through its own
            // timeout.
            silent.Stop();

            // The lower bound shows that WaitForCompletion blocked on the running post instead of
            // returning early. The failed post left its count in the file.
            Assert.InRange(timer.ElapsedMilliseconds, 9000, 16000);
            long lastSendTime;
            Assert.Equal(1, ReadStats("DS", out lastSendTime)["wait Save " + Month]);
        }

        [Fact]
        public void ComClient_CreatesTheClassAndCallsItThroughTheInterface()
        {
            UseEndpoint(Endpoint);
            ISoftwareUsageReporter reporter = new SoftwareUsageReporter();
            // The software is named by a string here, through the interface, instead of by the
            // SoftwareType enum.
            reporter.Initialize("Tool", "2.0", "DE");
            reporter._WaitForCompletion();
            reporter._AddUsage("Export", 4);
            reporter._WaitForCompletion();

            Assert.Equal(4, Total("Tool 2.0 Export"));
            Assert.Equal("DE", (string)Service.LastUser["Market"]);
        }

        [Fact]
        public void UserFile_KeepsOneUserGuidAcrossRunsAndItIsPosted()
        {
            UseEndpoint(Endpoint);
            Start(SoftwareUsageReporter.SoftwareType.CADventPlugin, "CVP", "user", "FI");
            SoftwareUsageReporter.AddUsage("Draw");
            SoftwareUsageReporter.WaitForCompletion();
            var userFile = new XmlDocument();
            userFile.Load(Path.Combine(DataFolder, "PrivozaUserData.xml"));
            // The user file stores UserGUID, while the post sends the same value as UserGuid.
            var userGuid = userFile.SelectSingleNode("/User/UserGUID").InnerText;

            Assert.Equal(userGuid, (string)Service.LastUser["UserGuid"]);
            Assert.Equal(userFile.SelectSingleNode("/User/Country").InnerText, (string)Service.LastUser["Country"]);
            Assert.Equal("FI", (string)Service.LastUser["Market"]);

            ISoftwareUsageReporter nextRun = new SoftwareUsageReporter();
            // A new instance with another software name reuses the same user file, so the same
            // GUID is posted.
            nextRun.Initialize("NextRun", "user", "FI");
            nextRun._WaitForCompletion();
            nextRun._AddUsage("Draw", 1);
            nextRun._WaitForCompletion();
            Assert.Equal(1, Total("NextRun user Draw"));
            Assert.Equal(userGuid, (string)Service.LastUser["UserGuid"]);
        }

        [Fact]
        public void FailedPosts_KeepCountsUntilALaterRunSendsThemWithNewOnes()
        {
            // Nothing listening, then the service answering 404.
            UseEndpoint("http://127.0.0.1:" + FreePort() + "/softwarestats/softwareservice.svc/addstats");
            Start(SoftwareUsageReporter.SoftwareType.DIMcomfort, "DC", "failed", "SE");
            SoftwareUsageReporter.AddUsage("Print", 2);
            SoftwareUsageReporter.WaitForCompletion();
            // The wrong path gets 404 from the service, a second kind of failure after the refused
            // connection.
            UseEndpoint(Endpoint.Replace("addstats", "missing"));
            SoftwareUsageReporter.AddUsage("Print");
            SoftwareUsageReporter.WaitForCompletion();
            Assert.Equal(0, Total("DC failed Print"));

            UseEndpoint(Endpoint);
            SoftwareUsageReporter.AddUsage("Scan");
            SoftwareUsageReporter.WaitForCompletion();

            // The Print counts from both failed runs, 2 + 1, reach the service in one later run
            // together with the new Scan.
            Assert.Equal(3, Total("DC failed Print"));
            Assert.Equal(1, Total("DC failed Scan"));
        }

        [Fact]
        public void StatsFile_CorruptOrWithAnotherHeader_DoesNotStopNewCounts()
        {
            UseEndpoint(Endpoint);
            Start(SoftwareUsageReporter.SoftwareType.DIMcomfort, "DC", "corrupt", "SE");
            // This file holds the expected header string but ends before the file version and send
            // time can be read.
            File.WriteAllBytes(StatsFile("DC"), new byte[] { 6, (byte)'L', (byte)'I', (byte)'N', (byte)'D', (byte)'S', (byte)'R', 0, 0, 0 });
            SoftwareUsageReporter.AddUsage("Print");
            SoftwareUsageReporter.WaitForCompletion();
            // The unreadable file does not stop the new count from being posted.
            Assert.Equal(1, Total("DC corrupt Print"));

            using (var writer = new BinaryWriter(File.Create(StatsFile("DC"))))
            {
                // This file is readable but has a different header.
                writer.Write("OTHER");
                writer.Write(0);
            }
            SoftwareUsageReporter.AddUsage("Print");
            SoftwareUsageReporter.WaitForCompletion();
            Assert.Equal(2, Total("DC corrupt Print"));
        }
    }
}
