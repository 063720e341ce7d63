using System;
using Privoza.SoftwareStatistics.Client;

namespace Privoza.SoftwareStatistics.Example
{
    /// <summary>
    /// Reports usage as a host program does: Example SOFTWARETYPE VERSION MARKET FEATURE[=COUNT]...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var softwareType = (SoftwareUsageReporter.SoftwareType)Enum.Parse(typeof(SoftwareUsageReporter.SoftwareType), args[0]);
            SoftwareUsageReporter.Initialize(softwareType, args[1], args[2]);
            // Usage added while a run is busy waits in memory for the next run, so each run is
            // awaited before the next count.
            SoftwareUsageReporter.WaitForCompletion();
            for (int i = 3; i < args.Length; ++i)
            {
                var feature = args[i].Split('=');
                if (feature.Length > 1)
                    SoftwareUsageReporter.AddUsage(feature[0], int.Parse(feature[1]));
                else
                    SoftwareUsageReporter.AddUsage(feature[0]);
                SoftwareUsageReporter.WaitForCompletion();
            }
        }
    }
}
