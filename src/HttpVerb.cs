/*
 * Lists the HTTP methods that a REST request can be sent with.
 */
namespace Privoza.SoftwareStatistics.Client
{
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
