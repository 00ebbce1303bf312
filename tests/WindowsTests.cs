using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DORDETEC.Main.Helpers;
using Xunit;

namespace SJ.Tests
{
    public class WindowsTests
    {
        // The License dialog posts an accepted key to the licence server (PostLicense); the start
        // check asks it whether the key's fingerprint has a licence (LicenseExistsRequest). The
        // code's host name is reached through a proxy on this machine that refuses as the
        // licence server does: an error status for a post, "no licence" for the question. Under
        // Mono the question's reply can't be read (the JSON reader needs PresentationCore for
        // SJ.exe's attributes), so only the request it sends is checked.
        [Fact]
        public void LicenceCallsGiveNoLicenceWhenTheServerRefuses()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var requests = new List<string>();
            var serve = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    using (TcpClient client = server.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line = reader.ReadLine();
                        requests.Add(line);
                        int length = 0;
                        string header;
                        while ((header = reader.ReadLine()).Length > 0)
                        {
                            if (header.StartsWith("Content-Length:"))
                                length = int.Parse(header.Substring(15).Trim());
                        }
                        reader.Read(new char[length], 0, length);
                        string reply = line.StartsWith("POST")
                            ? "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                            : "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 31\r\nConnection: close\r\n\r\n{\"success\":true,\"exists\":false}";
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });
            serve.Start();

            IWebProxy saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port) { BypassProxyOnLocal = true };
            try
            {
                Assert.False(WebRequestTools.PostLicense(new Dictionary<string, string> { { "fp", "AB12" }, { "sign", "c2ln" } }));
                WebRequestTools.LicenseExistsRequest("AB12");
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
            }
            Assert.True(serve.Join(5000));
            server.Stop();
            Assert.StartsWith("POST http://vendor.example/api/check.php", requests[0]);
            Assert.StartsWith("GET http://vendor.example/api/check.php?getlic=AB12&crc=", requests[1]);
        }
    }
}
