namespace Privoza.SoftwareStatistics.Client
{
    /// <summary>
    /// The user that the counts are reported for; stored as XML in the user file and sent with
    /// every post.
    /// </summary>
    public class User
    {
        public string UserGUID = "";

        public string Country = "";

        public string Email = "";

        public string Market = "";
    }
}
