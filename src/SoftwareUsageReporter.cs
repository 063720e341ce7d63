/*
 * Collects per-feature usage counts in memory, merges them into a hidden per-software binary file
 * under the user's application data folder, and periodically posts them as JSON to a statistics
 * web service. Callers reach a lazily created singleton through static methods, or COM clients
 * reach an object through the interface. Initialize must come first, because usages are dropped
 * while the software name is empty. Each usage goes into an in-memory cache and starts a single
 * background worker, which locks the stats file, folds the cache into it, sends everything once
 * the send interval has passed, and rewrites the file. The user identity is kept in a separate XML
 * file and reused across runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Json;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Privoza.SoftwareStatistics.Client
{
    /// <summary>
    /// Dual COM interface, so COM clients can call these members through either vtable binding or
    /// late-bound dispatch.
    /// </summary>
    [ComVisible(true), Guid("3536175A-0F1F-4976-82F9-CA0AE2BBA82D"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISoftwareUsageReporter
    {
        /// <summary>
        /// Must be called before _AddUsage; it sets the software name that enables recording and
        /// names the stats file.
        /// </summary>
        void Initialize(String softwareName, String version, string market);
        void _AddUsage(String feature, int usageCount);
        void _WaitForCompletion();
    }
    /// <summary>
    /// With ClassInterfaceType.None and this default interface, COM clients see only the members of
    /// ISoftwareUsageReporter; the ProgId lets them create the object by name.
    /// </summary>
    [ComVisible(true), Guid("1E764151-4292-4D0C-B6DA-A2F598E29BEF"),
    ProgId("Privoza.SoftwareStatistics.Client.SoftwareUsageReporter"),
    ComDefaultInterface(typeof(ISoftwareUsageReporter)),
    ClassInterface(ClassInterfaceType.None)]
    public class SoftwareUsageReporter : ISoftwareUsageReporter
    {
        /// <summary>
        /// Backing field for Instance, created on first use by any static entry point.
        /// </summary>
        private static SoftwareUsageReporter __instance;
        /// <summary>
        /// Runs bw_DoWork off the calling thread; CheckReportAsync allows at most one run at a
        /// time.
        /// </summary>
        BackgroundWorker bw = new BackgroundWorker();
        public enum SoftwareType
        {
            CADventPlugin,
            DIMsilencer,
            DIMcomfort
        }
        /// <summary>
        /// Maps each SoftwareType to the short name used as the software name; for example,
        /// DIMsilencer gives "DS" and therefore the stats file LindDS.lsf.
        /// </summary>
        Dictionary<SoftwareType, string> softwareTypeNames;
        enum SendInterval
        {
            Minute,
            Hour,
            Day,
            Week,
            Month
        }
        /// <summary>
        /// Drives IsTimeToSend; with Hour, a send needs more than 60 whole minutes since the last
        /// one.
        /// </summary>
        SendInterval sendInterval = SendInterval.Hour;
        class SoftwareInfo
        {
            /// <summary>
            /// Empty until Initialize; while it is empty, SoftwareOK rejects every usage.
            /// </summary>
            public string Name = "";

        }

        /// <summary>
        /// Identifies one counter: a feature within a calendar month, so counts from different
        /// months stay separate.
        /// </summary>
        class FeatureKey
        {
            public string Name = "";

            public int Year;

            public int Month;
        }
        class FeatureKeyComparer : IComparer<FeatureKey>
        {
            /// <summary>
            /// Orders by name ignoring case, then by year, then by month. The sorted dictionary
            /// also uses this ordering as its equality, so "Print" and "PRINT" in the same month
            /// share one counter.
            /// </summary>
            int IComparer<FeatureKey>.Compare(FeatureKey item1, FeatureKey item2)
            {
                var v = item1.Name.ToUpperInvariant().CompareTo(item2.Name.ToUpperInvariant());
                if (v == 0) v = item1.Year.CompareTo(item2.Year);
                if (v == 0) v = item1.Month.CompareTo(item2.Month);
                return v;
            }
        }

        class VersionStats
        {
            public string Version = "";
            public SortedDictionary<FeatureKey, int> items = new SortedDictionary<FeatureKey, int>(new FeatureKeyComparer());

            public VersionStats()
            {
            }

            /// <summary>
            /// Copies into a fresh dictionary that reuses the key objects, so clearing the source's
            /// items afterwards leaves this copy intact; MoveFromCache depends on that.
            /// </summary>
            public VersionStats(VersionStats other)
            {
                Version = other.Version;
                Add(other);
            }

            public void Add(string feature, int year, int month, int usageCount)
            {
                var key = new FeatureKey();
                key.Name = feature;
                key.Year = year;
                key.Month = month;
                Add(key, usageCount);
            }

            /// <summary>
            /// Adds to an existing counter or creates a new one; for example, adding 2 and then 3
            /// for the same key leaves 5.
            /// </summary>
            public void Add(FeatureKey key, int usageCount)
            {
                int c = 0;
                if (items.TryGetValue(key, out c))
                    items[key] = c + usageCount;
                else
                    items.Add(key, usageCount);
            }

            /// <summary>
            /// Merges every counter of other into this instance; the Version of other is ignored.
            /// </summary>
            public void Add(VersionStats other)
            {
                foreach (var kvp in other.items)
                    Add(kvp.Key, kvp.Value);
            }

        }

        class SoftwareStats
        {
            /// <summary>
            /// Written first in every file and checked by Read; a mismatch makes Read return
            /// without loading anything.
            /// </summary>
            const string HEADER = "LINDSR";
            /// <summary>
            /// UTC file time of the last successful send. A value of 0 means never sent, which
            /// makes IsTimeToSend true at once.
            /// </summary>
            public long LastSendTime = 0;

            public enum FileVersion
            {
                R1 = 0,
                Current = R1
            }

            /// <summary>
            /// Opens the stats file with no sharing, loads its contents into Items and returns a
            /// writer over the same stream, truncated to zero length. The file therefore stays
            /// locked from the read until the caller closes the writer. A missing file is created
            /// empty. Opening is retried for up to 10 seconds while it throws IOException. If the
            /// lock cannot be taken in time, or another failure persists, it returns null and the
            /// caller must skip this run.
            /// </summary>
            public BinaryWriter GetExclusiveWrite(string fileName)
            {
                long maxWait = 10000; // ms
                try
                {
                    if (!File.Exists(fileName))
                    {
                        return new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None));
                    }

                    BinaryReader readFile = null;
                    try
                    {
                        IOException ioException = null;
                        var timer = new Stopwatch();
                        timer.Start();
                        do
                        {
                            ioException = null;
                            try
                            {
                                if (timer.ElapsedMilliseconds > maxWait)
                                    break;
                                // ReadWrite is needed because the same stream is later truncated
                                // and rewritten.
                                readFile = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                            }
                            catch (IOException exc)
                            {
                                ioException = exc;
                            }
                        } while (ioException != null);

                        if (readFile != null)
                        {
                            try
                            {
                                // Corrupt or newer-format content is discarded so that it does not
                                // block the rewrite.
                                Read(readFile);
                            }
                            catch (Exception)
                            {
                                Items.Clear();
                            }
                            var writeFile = new BinaryWriter(readFile.BaseStream);
                            // Truncates the file so that the data written next replaces what was
                            // just read.
                            writeFile.BaseStream.SetLength(0);
                            return writeFile;
                        }

                    }
                    catch (Exception)
                    {
                        // Reached when opening fails with a non-IO exception or building the
                        // writer fails. It closes any open handle and falls back to recreating the
                        // file empty, with the same 10-second retry.
                        if (readFile != null)
                            readFile.Close();
                        IOException ioException = null;
                        var timer = new Stopwatch();
                        timer.Start();
                        do
                        {
                            ioException = null;
                            try
                            {
                                if (timer.ElapsedMilliseconds > maxWait)
                                    break;
                                return new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None));
                            }
                            catch (IOException exc)
                            {
                                ioException = exc;
                            }
                        } while (ioException != null);
                    }
                }
                catch (Exception)
                {
                }
                // Also reached when the file exists but stayed locked past the wait in the first
                // loop.
                return null;
            }
            
            /// <summary>
            /// Read-only load that swallows parse errors, leaving in Items whatever was read before
            /// the failure.
            /// </summary>
            public void Read(string fileName)
            {
                Items.Clear();
                using (var rs = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read)))
                {
                    try
                    {
                        Read(rs);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Reads the layout written by Write, field by field in the same order, so a change to
            /// one must be mirrored in the other. Duplicate feature keys within a version keep the
            /// first count, while a duplicate version name makes Items.Add throw.
            /// </summary>
            public void Read(BinaryReader bs)
            {
                var header = bs.ReadString();
                if (header != HEADER)
                {
                    return;
                }
                var version = (FileVersion)bs.ReadInt32();
                // Rejects files written in a newer format; callers catch this exception.
                if (version > FileVersion.Current)
                {
                    throw new Exception("Failed to read. Unknown version");
                }

                LastSendTime = bs.ReadInt64();
                Items.Clear();
                int versions = bs.ReadInt32();

                for (int i = 0; i < versions; ++i)
                {
                    var vs = new VersionStats();
                    vs.Version = bs.ReadString();

                    int versionItems = bs.ReadInt32();

                    for (int j = 0; j < versionItems; ++j)
                    {
                        var key = new FeatureKey();
                        key.Name = bs.ReadString();
                        key.Year = bs.ReadInt32();
                        key.Month = bs.ReadInt32();
                        int usageCount = bs.ReadInt32();
                        if (!vs.items.ContainsKey(key))
                            vs.items.Add(key, usageCount);
                    }

                    Items.Add(vs.Version, vs);
                }
            }

            public void Write(string fileName)
            {
                using (var ws = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    Write(ws);
                }
            }

            /// <summary>
            /// Layout: header string, format version, last send time and number of versions. Then,
            /// for each version, its name and item count, followed by each item's name, year, month
            /// and count. BinaryWriter length-prefixes the strings.
            /// </summary>
            public void Write(BinaryWriter bs)
            {
                bs.Write(HEADER);
                bs.Write((int)FileVersion.Current);
                bs.Write(LastSendTime);

                bs.Write(Items.Count);

                foreach (var vs in Items)
                {
                    bs.Write(vs.Key);
                    bs.Write(vs.Value.items.Count);

                    foreach (var item in vs.Value.items)
                    {
                        bs.Write(item.Key.Name);
                        bs.Write(item.Key.Year);
                        bs.Write(item.Key.Month);
                        bs.Write(item.Value);
                    }
                }
            }

            /// <summary>
            /// Merges into the stored version if one exists, matched ignoring case; otherwise
            /// stores a copy, so later changes to vs do not leak in.
            /// </summary>
            public void Add(string version, VersionStats vs)
            {
                VersionStats existingVs;
                if (Items.TryGetValue(version, out existingVs))
                    existingVs.Add(vs);
                else Items.Add(version, new VersionStats(vs));
            }

            /// <summary>
            /// Per-version statistics keyed by version string, ignoring case, so "1.0a" and "1.0A"
            /// merge.
            /// </summary>
            public Dictionary<String, VersionStats> Items = new Dictionary<string, VersionStats>(StringComparer.OrdinalIgnoreCase);
        }

        SoftwareInfo software = new SoftwareInfo();
        /// <summary>
        /// Holds usages recorded since the last background run, all under the version given to
        /// Initialize. Access is guarded by locking on this object because the worker drains it
        /// concurrently.
        /// </summary>
        SoftwareUsageReporter.VersionStats versionStatsCache = new VersionStats();

        /// <summary>
        /// True from CheckReportAsync until RunWorkerCompleted; _WaitForCompletion polls it.
        /// </summary>
        bool isChecking = false;

        User user = new User();

        /// <summary>
        /// Order matters. The data folder must exist before the user file is written. A fresh
        /// identity is created first so that a missing or unreadable user file still leaves a
        /// usable GUID, which WriteUser then saves for later runs.
        /// </summary>
        public SoftwareUsageReporter()
        {
            softwareTypeNames = new Dictionary<SoftwareType, string>();
            softwareTypeNames.Add(SoftwareType.CADventPlugin, "CVP");
            softwareTypeNames.Add(SoftwareType.DIMsilencer, "DS");
            softwareTypeNames.Add(SoftwareType.DIMcomfort, "DC");

            CheckDir();
            CreateUser();
            ReadUser();
            WriteUser();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted  += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }

        void CreateUser()
        {
            user = new User();
            user.UserGUID = Guid.NewGuid().ToString();
            user.Country = RegionUtils.GetCountry();
        }

        /// <summary>
        /// Restores only the stored GUID, replacing the new one, so country and the other fields
        /// keep their current values. A missing or unreadable file, or an empty stored GUID, leaves
        /// the freshly created identity in place.
        /// </summary>
        void ReadUser()
        {
            try
            {
                var userData = (User)Utilities.DeserializeFromXML(UserFileName, user.GetType());
                if (userData.UserGUID != "")
                {
                    user.UserGUID = userData.UserGUID;
                }
            }
            catch (Exception)
            {
            }
        }

        void WriteUser()
        {
            var userFile = UserFileName;
            try
            {
                Utilities.SerializeToXML(userFile, user);
                System.IO.File.SetAttributes(userFile, System.IO.FileAttributes.Hidden);
            }
            catch (Exception) { }
        }

        void CheckDir()
        {
            try
            {
                if (!System.IO.Directory.Exists(DataFolder))
                {
                    System.IO.Directory.CreateDirectory(DataFolder);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lazily creates the single reporter used by all static entry points; COM clients that
        /// create their own object get a separate instance.
        /// </summary>
        private static SoftwareUsageReporter Instance
        {
            get
            {
                if (__instance == null)
                {
                    __instance = new SoftwareUsageReporter();
                }
                return __instance;
            }
        }

        string DataFolder
        {
            get
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return appDataPath + "\\Privoza\\Data";
            }
        }

        string StatsFileName
        {
            get
            {
                // One file per software name; for example, the name "DS" gives LindDS.lsf inside
                // DataFolder.
                return DataFolder + "\\Lind" + software.Name + ".lsf";
            }
        }

        string UserFileName
        {
            get
            {
                return DataFolder + "\\PrivozaUserData.xml";
            }
        }

        bool SoftwareOK()
        {
            if (software.Name == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stamps the count with today's year and month, adds it to the cache, then requests a
        /// background run.
        /// </summary>
        public void _AddUsage(string feature, int usageCount)
        {
            if (!SoftwareOK())
            {
                return;
            }

            var now = DateTime.Today;
            lock (versionStatsCache)
            {
                versionStatsCache.Add(feature, now.Year, now.Month, usageCount);
            }
            CheckReportAsync();
        }

        /// <summary>
        /// Starts the worker unless a run is pending or in progress, with the lock making the check
        /// and the start atomic. Calls that arrive during a run are not queued, so their usages
        /// wait in the cache until a later call starts the worker.
        /// </summary>
        void CheckReportAsync()
        {
            lock (bw)
            {
                if (bw.IsBusy || isChecking)
                    return;
                isChecking = true;
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs after bw_DoWork finishes, including when it returned early, which re-enables
        /// CheckReportAsync.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            isChecking = false;
        }

        /// <summary>
        /// Moves cached usages into ss under the current version. Because ss.Add stores a copy,
        /// clearing the cache afterwards loses nothing. The lock keeps _AddUsage from adding
        /// between the copy and the clear.
        /// </summary>
        void MoveFromCache(SoftwareStats ss)
        {
            lock (versionStatsCache)
            {
                if (versionStatsCache.items.Count > 0)
                {
                    ss.Add(versionStatsCache.Version, versionStatsCache);
                    versionStatsCache.items.Clear();
                }
            }
        }

        /// <summary>
        /// File times count 100-nanosecond ticks, 10,000,000 per second; these helpers truncate to
        /// whole units.
        /// </summary>
        static long ToSeconds(long fileTime)
        {
            return fileTime / 10000000;
        }

        static long ToMinutes(long fileTime)
        {
            return fileTime / 10000000 / 60;
        }

        static long ToHours(long fileTime)
        {
            return fileTime / 10000000 / 3600;
        }

        static long ToDays(long fileTime)
        {
            return fileTime / 10000000 / (3600 * 24);
        }

        long CurrentTime()
        {
            return DateTime.Now.ToFileTimeUtc();
        }

        /// <summary>
        /// Compares truncated units, so the gap must exceed the interval by at least one whole
        /// unit. With Hour, a last send at minute 1000 allows the next send only at minute 1061 or
        /// later. A LastSendTime of 0 always counts as long enough ago.
        /// </summary>
        bool IsTimeToSend(long lastSendTime, long currentTime)
        {
            switch (sendInterval)
            {
                case SendInterval.Minute:
                    if (ToSeconds(currentTime) > ToSeconds(lastSendTime) + 60)
                        return true;
                    break;
                case SendInterval.Hour:
                    if (ToMinutes(currentTime) > ToMinutes(lastSendTime) + 60)
                        return true;
                    break;
                case SendInterval.Week:
                    if (ToDays(currentTime) > ToDays(lastSendTime) + 7)
                        return true;
                    break;
                case SendInterval.Month:
                    if (ToDays(currentTime) > ToDays(lastSendTime) + 30)
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Runs on the worker thread and holds the stats file lock from GetExclusiveWrite until
        /// bs.Close. If the file cannot be locked, the cache is left untouched for the next run.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var fileName = StatsFileName;
            var ss = new SoftwareStats();
            var bs = ss.GetExclusiveWrite(fileName);

            if (bs == null)
            {
                return;
            }

            MoveFromCache(ss);

            long now = CurrentTime();
            // A failed send keeps the items and the old LastSendTime, so the next run tries again.
            if (IsTimeToSend(ss.LastSendTime, now))
            {
                if (Send(ss))
                {
                    ss.Items.Clear();
                    ss.LastSendTime = now;
                }
                // Picks up usages added while Send was running so they are written to the file
                // too.
                MoveFromCache(ss);
            }

            try
            {
                ss.Write(bs);
            }
            finally
            {
                bs.Close();
            }
            System.IO.File.SetAttributes(fileName, System.IO.FileAttributes.Hidden);
        }

        /// <summary>
        /// Blocks while a background run is in progress, polling every 500 ms and giving up after
        /// about 15 seconds; returns at once if no run is active.
        /// </summary>
        public void _WaitForCompletion()
        {
            long maxWait = 15000; // ms
            var timer = new Stopwatch();
            timer.Start();

            while (isChecking)
            {
                Thread.Sleep(500);
                if (timer.ElapsedMilliseconds > maxWait)
                    break;
            }
        }

        /// <summary>
        /// Market is kept only in memory and sent with each report. The check started here lets
        /// stats left in the file by earlier sessions be sent even if no new usage is added.
        /// </summary>
        public void Initialize(String softwareName, String version, string market)
        {
            user.Market = market;
            software.Name = softwareName;
            versionStatsCache.Version = version;

            CheckReportAsync();

        }

        /// <summary>
        /// Unknown software types are ignored, which leaves the reporter uninitialized.
        /// </summary>
        public static void Initialize(SoftwareType softwareType, String version, string market)
        {
            string softwareName;
            if(Instance.softwareTypeNames.TryGetValue(softwareType, out softwareName))
                Instance.Initialize(softwareName, version, market);
        }

        public static void AddUsage(String feature, int usageCount)
        {
            Instance._AddUsage(feature, usageCount);
        }

        public static void AddUsage(String feature)
        {
            Instance._AddUsage(feature, 1);
        }

        static void Flush()
        {
        }

        public static void WaitForCompletion()
        {
            Instance._WaitForCompletion();
        }

        /// <summary>
        /// Builds a JSON array holding one report object, which contains a Stats array and the User
        /// object; Stats has one entry per counter across all versions. The array is then POSTed.
        /// Returns false without a request when there is nothing to send, and false on any
        /// exception from the request; true means MakeRequest returned normally.
        /// </summary>
        bool Send(SoftwareStats ss)
        {
            JsonObjectCollection userObject = new JsonObjectCollection("User");
            userObject.Add(new JsonStringValue("Country", user.Country));
            userObject.Add(new JsonStringValue("Email", user.Email));
            userObject.Add(new JsonStringValue("Market", user.Market));
            userObject.Add(new JsonStringValue("UserGuid", user.UserGUID));

            bool empty = true;

            var statsArray = new JsonArrayCollection("Stats");
            foreach (var vs in ss.Items.Values)
            {
                foreach (var item in vs.items)
                {

                    var statObject = new JsonObjectCollection();
                    // Counters are kept per month, so Day is always 0.
                    statObject.Add(new JsonNumericValue("Day", 0));
                    statObject.Add(new JsonStringValue("Feature", item.Key.Name));
                    statObject.Add(new JsonNumericValue("Month", item.Key.Month));
                    // Every entry carries the current software name, since each stats file belongs
                    // to one software name.
                    statObject.Add(new JsonStringValue("Software", software.Name));
                    statObject.Add(new JsonNumericValue("UsageCount", item.Value));
                    statObject.Add(new JsonStringValue("Version", vs.Version));
                    statObject.Add(new JsonNumericValue("Year", item.Key.Year));

                    statsArray.Add(statObject);
                    empty = false;
                }

            }
            if (empty)
            {
                return false;
            }

            JsonObjectCollection reportObject = new JsonObjectCollection();
            reportObject.Add(statsArray);
            reportObject.Add(userObject);

            JsonArrayCollection reportArray = new JsonArrayCollection();
            reportArray.Add(reportObject);

            // This is a static setting of the JSON library, so it affects all later JSON text
            // generation in the process.
            JsonUtility.GenerateIndentedJsonText = false;

            string jsonString = reportArray.ToString();
            {
                try
                {
                    RestClient ws = new RestClient();
                    ws.ContentType = "application/json";
                    ws.Timeout = 10000;// in ms
                    // The PRIVOZA_STATS_ENDPOINT environment variable overrides the endpoint when
                    // it is set.
                    ws.EndPoint = Environment.GetEnvironmentVariable("PRIVOZA_STATS_ENDPOINT") ?? "https://stats.example/softwarestats/softwareservice.svc/addstats?apikey=YOUR_API_KEY";
                    ws.Method = HttpVerb.POST;
                    ws.PostData = jsonString;
                    ws.MakeRequest();
                }                
                catch (Exception)                
                {
                    return false;                
                }
            }
            return true;
        }

    }
}
