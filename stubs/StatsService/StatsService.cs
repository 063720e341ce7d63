// Stand-in for the statistics web service that SoftwareUsageReporter posts to, which can't be had
// here. It adds up the posted usage counts and prints each new total.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Privoza.SoftwareStatistics.StatsService
{
    public class StatsService
    {
        const string AddStatsPath = "/softwarestats/softwareservice.svc/addstats";

        /// <summary>
        /// Running totals, keyed by "software version feature year-month".
        /// </summary>
        public readonly Dictionary<string, int> Totals = new Dictionary<string, int>();

        /// <summary>
        /// The User object of the last item that was added.
        /// </summary>
        public JToken LastUser;

        HttpListener listener = new HttpListener();

        public StatsService(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            var service = new StatsService(int.Parse(args[0]));
            service.Start();
            Console.WriteLine("Statistics service stand-in listening on http://127.0.0.1:" + args[0] + AddStatsPath);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        void Serve()
        {
            while (true)
            {
                var context = listener.GetContext();
                context.Response.StatusCode = Handle(context.Request);
                context.Response.Close();
            }
        }

        int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.Equals(AddStatsPath, StringComparison.OrdinalIgnoreCase))
                return 404;

            // Every item is read before any is added, so a body that can't be read adds nothing.
            var items = new List<Tuple<string, int, JToken>>();
            try
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    foreach (var post in JArray.Parse(reader.ReadToEnd()))
                    {
                        var user = (JObject)post["User"];
                        if (user == null)
                            return 400;
                        foreach (var stat in (JArray)post["Stats"])
                        {
                            var key = (string)stat["Software"] + " " + (string)stat["Version"] + " " + (string)stat["Feature"]
                                + " " + (int)stat["Year"] + "-" + (int)stat["Month"];
                            items.Add(Tuple.Create(key, (int)stat["UsageCount"], (JToken)user));
                        }
                    }
                }
            }
            catch (Exception)
            {
                return 400;
            }

            foreach (var item in items)
            {
                int total;
                Totals.TryGetValue(item.Item1, out total);
                Totals[item.Item1] = total + item.Item2;
                LastUser = item.Item3;
                Console.WriteLine(item.Item1 + ": " + Totals[item.Item1] + " (user " + item.Item3["UserGuid"] + ", market " + item.Item3["Market"] + ")");
            }
            return 200;
        }
    }
}
