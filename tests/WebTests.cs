/*
 * Runs a local HTTP server that sets a session cookie on /form and answers cookieless requests to
 * other paths with 403. The test uses it to check that one request manager carries the cookie from
 * one call to the next. Each reply body echoes the request path, so the content read back shows
 * which request was served. A fresh manager has no cookie, so its upload is the refused case.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DORDETEC.Main.Helpers;
using Xunit;

public class WebTests
{
    // The web form upload relies on the cookie the form page sets coming back with the upload;
    // a refused request (error status) gives the null response PostLicense reads as failure.
    [Fact]
    public void RequestManagerKeepsCookiesAcrossCallsAndGivesNullOnError()
    {
        // Binding to port 0 lets the OS pick a free port, and the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = "http://localhost:" + port + "/";

        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                // Serves exactly three requests: the form, the upload and the refused upload.
                for (int i = 0; i < 3; i++)
                {
                    var ctx = listener.GetContext();
                    if (ctx.Request.Url.AbsolutePath == "/form")
                        ctx.Response.AppendHeader("Set-Cookie", "sid=42; path=/");
                    else if (ctx.Request.Cookies["sid"] == null)
                        ctx.Response.StatusCode = 403;
                    byte[] body = Encoding.ASCII.GetBytes(ctx.Request.Url.AbsolutePath);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });

            var rm = new RequestManager();
            using (var form = rm.SendPostRequest(url + "form", Encoding.ASCII.GetBytes("a=1"), false))
                Assert.Equal("/form", rm.GetResponseContent(form));
            using (var upload = rm.SendPOSTRequest(url + "upload", false))
                Assert.Equal("/upload", rm.GetResponseContent(upload));

            var other = new RequestManager();
            Assert.Null(other.SendPostRequest(url + "upload", false));
        }
    }
}
