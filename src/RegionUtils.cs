using System.Globalization;

namespace Privoza.SoftwareStatistics.Client
{
    public static class RegionUtils
    {
        /// <summary>
        /// The two-letter code of the machine's current region, e.g. "SE".
        /// </summary>
        public static string GetCountry()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}
