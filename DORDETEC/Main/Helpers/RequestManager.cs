/*
 * Every POST goes through one path: both overloads without data pass a null body to the
 * three-argument method, which writes the body and then hands the request to GetResponse, and
 * GetResponseContent then reads the text of a response that came back. Cookies set by one response
 * are sent with later requests because each request gets the same container.
 */
using System.IO;
using System.Net;

namespace DORDETEC.Main.Helpers
{
    /// <summary>
    /// Sends HTTP requests with one cookie container kept across calls. A request that fails
    /// (no answer, or an error status) gives a null response.
    /// </summary>
    public class RequestManager
    {
        /// <summary>
        /// Replacing this container drops the cookies gathered so far, and later requests use the
        /// new one.
        /// </summary>
        public CookieContainer CookieContainer { get; set; } = new CookieContainer();

        public HttpWebResponse SendPOSTRequest(string uri, bool allowAutoRedirect)
        {
            return SendPostRequest(uri, null, allowAutoRedirect);
        }

        public HttpWebResponse SendPostRequest(string uri, bool allowAutoRedirect)
        {
            return SendPostRequest(uri, null, allowAutoRedirect);
        }

        public HttpWebResponse SendPostRequest(string uri, byte[] data, bool allowAutoRedirect)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.AllowAutoRedirect = allowAutoRedirect;
            request.CookieContainer = CookieContainer;
            request.ContentType = "application/x-www-form-urlencoded";
            // A null body sends Content-Length 0, but the request stream is still opened and
            // closed.
            request.ContentLength = data == null ? 0 : data.Length;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    if (data != null)
                        stream.Write(data, 0, data.Length);
                }
            }
            catch (WebException)
            {
                return null;
            }
            // Only WebException is caught while writing, so other exceptions propagate to the
            // caller.
            return GetResponse(request);
        }

        public HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                // An error status such as 404 makes GetResponse throw WebException, so it also
                // yields null and its body is lost.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException)
            {
                return null;
            }
        }

        public string GetResponseContent(HttpWebResponse response)
        {
            // Passing the null that a failed request returns throws here, and the text is decoded
            // as UTF-8 unless a byte order mark says otherwise.
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
