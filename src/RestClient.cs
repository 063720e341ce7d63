/*
 * Builds one HttpWebRequest from the public fields and returns the whole response body as a
 * string. The body is written as UTF-8 only for a POST with non-empty PostData. The fields are
 * read afresh on each call, so they must be set first.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Privoza.SoftwareStatistics.Client
{
    /// <summary>
    /// Sends one request to a web service; MakeRequest throws when the request fails or the
    /// service answers with an error status.
    /// </summary>
    public class RestClient
    {
        public string EndPoint;

        public HttpVerb Method = HttpVerb.GET;

        public string ContentType;

        public string PostData;

        /// <summary>
        /// Passed straight to HttpWebRequest.Timeout, so the default waits 100 seconds.
        /// </summary>
        public int Timeout = 100000; // in ms

        public string MakeRequest()
        {
            var request = (HttpWebRequest)WebRequest.Create(EndPoint);
            request.Method = Method.ToString();
            request.ContentType = ContentType;
            request.Timeout = Timeout;

            if (Method == HttpVerb.POST && !string.IsNullOrEmpty(PostData))
            {
                var bytes = Encoding.UTF8.GetBytes(PostData);
                request.ContentLength = bytes.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
            }

            // GetResponse throws a WebException on a refused connection, a timeout or an error
            // status such as 404.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
