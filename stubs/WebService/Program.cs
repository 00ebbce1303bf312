/*
 * Stand-in for the HTTP servers the program talks to and that cannot be had here:
 * - the own web service: file upload (upload.messenger.example/upload.php, reply lines URL:/DEL:/FATAL:),
 *   download and delete of the stored files, crash reports (vendor.example/api/BugReport.php),
 *   user comments (vendor.example/api/usercomments.php), the version number
 *   (messenger.example:8080/sjversion.txt) and the licence calls (vendor.example/api/check.php),
 *   which always refuse;
 * - SendSpace: the REST call anonymous.uploadGetInfo (api.sendspace.com/rest/), the upload to the URL
 *   it hands out (fs1u.sendspace.com/upload) with the upload_done XML reply, the web upload form
 *   (www.sendspace.com) with its result page, and the file and delete links (www.sendspace.com/file/,
 *   /delete/).
 * Listens on ports 80 and 8080 for every host name; the hosts file points those names at this machine.
 * Usage: mono WebService.exe <version number> [data folder]
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;

namespace WebService
{
    public static class Program
    {
        const long OwnMaxFileSize = 26214400;
        const long SSMaxFileSize = 314572800;
        const string SSUploadHost = "http://fs1u.sendspace.com";
        const string SSWebHost = "http://www.sendspace.com";

        static string version;
        static string dataDir;
        static readonly object sync = new object();
        // upload identifier -> extra_info handed out by anonymous.uploadGetInfo
        static readonly Dictionary<string, string> apiUploads = new Dictionary<string, string>();
        // upload identifier -> signature and session cookie handed out with the web form
        static readonly Dictionary<string, string[]> formUploads = new Dictionary<string, string[]>();

        public static int Main(string[] args)
        {
            int number;
            if (args.Length < 1 || !int.TryParse(args[0], out number))
            {
                Console.Error.WriteLine("Usage: WebService.exe <version number> [data folder]");
                return 1;
            }
            version = args[0];
            dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "webservice-data");
            Directory.CreateDirectory(Path.Combine(dataDir, "files"));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Prefixes.Add("http://*:8080/");
            listener.Start();
            Console.WriteLine("Listening on ports 80 and 8080, version {0}, data in {1}", version, dataDir);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string path = req.Url.AbsolutePath;
                Console.WriteLine("{0} {1} {2}", DateTime.Now.ToString("HH:mm:ss"), req.HttpMethod, req.Url);

                if (path == "/upload.php")
                    OwnUpload(req, resp, body);
                else if (path.StartsWith("/files/"))
                    Download(resp, path.Substring(7).Split('/')[0]);
                else if (path == "/delete.php")
                    Delete(resp, req.QueryString["id"], req.QueryString["key"]);
                else if (path == "/api/BugReport.php")
                    Record(resp, "bugreports.log", "crash report", body);
                else if (path == "/api/usercomments.php")
                    Record(resp, "comments.log", "comment", body);
                else if (path == "/api/check.php")
                    LicenceCheck(req, resp, body);
                else if (path == "/sjversion.txt")
                    Reply(resp, 200, "text/plain", version);
                else if (path == "/rest/")
                    SSApi(req, resp);
                else if (path == "/")
                    SSForm(resp);
                else if (path == "/upload" || path == "/processupload.html")
                    SSUpload(req, resp, body);
                else if (path.StartsWith("/file/"))
                    Download(resp, path.Substring(6));
                else if (path.StartsWith("/delete/"))
                {
                    string[] parts = path.Substring(8).Split('/');
                    Delete(resp, parts[0], parts.Length > 1 ? parts[1] : null);
                }
                else
                    Reply(resp, 404, "text/plain", "Not found");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex);
                try { Reply(resp, 500, "text/plain", ex.Message); } catch { }
            }
        }

        static void Reply(HttpListenerResponse resp, int status, string contentType, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = contentType + "; charset=utf-8";
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            resp.Close();
        }

        static string Token(int bytes)
        {
            byte[] data = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(data);
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        // ---- stored files ----

        static string Store(byte[] content, string fileName, out string key)
        {
            string id = Token(6);
            key = Token(8);
            string dir = Path.Combine(dataDir, "files", id);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "content"), content);
            File.WriteAllText(Path.Combine(dir, "name"), Path.GetFileName(fileName));
            File.WriteAllText(Path.Combine(dir, "key"), key);
            Console.WriteLine("Stored {0} ({1} bytes) as {2}", fileName, content.Length, id);
            return id;
        }

        static string StoredDir(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Any(c => !Uri.IsHexDigit(c)))
                return null;
            string dir = Path.Combine(dataDir, "files", id);
            return Directory.Exists(dir) ? dir : null;
        }

        static void Download(HttpListenerResponse resp, string id)
        {
            string dir = StoredDir(id);
            if (dir == null)
            {
                Reply(resp, 404, "text/plain", "No such file");
                return;
            }
            byte[] data = File.ReadAllBytes(Path.Combine(dir, "content"));
            resp.ContentType = "application/octet-stream";
            resp.AddHeader("Content-Disposition", "attachment; filename=\"" + File.ReadAllText(Path.Combine(dir, "name")) + "\"");
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            resp.Close();
        }

        static void Delete(HttpListenerResponse resp, string id, string key)
        {
            string dir = StoredDir(id);
            if (dir == null || key != File.ReadAllText(Path.Combine(dir, "key")))
            {
                Reply(resp, 404, "text/plain", "No such file or wrong key");
                return;
            }
            Directory.Delete(dir, true);
            Console.WriteLine("Deleted " + id);
            Reply(resp, 200, "text/plain", "File deleted");
        }

        // Returns the content of the file part named field of a multipart/form-data body.
        static byte[] FilePart(string contentType, byte[] body, string field, out string fileName)
        {
            fileName = null;
            int b = contentType == null ? -1 : contentType.IndexOf("boundary=");
            if (b < 0)
                return null;
            byte[] delim = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(b + 9).Trim('"'));
            byte[] data = new byte[body.Length + 2];
            data[0] = (byte)'\r';
            data[1] = (byte)'\n';
            body.CopyTo(data, 2);
            int pos = IndexOf(data, delim, 0);
            while (pos >= 0)
            {
                int headStart = pos + delim.Length + 2;
                int headEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart);
                int next = headEnd < 0 ? -1 : IndexOf(data, delim, headEnd + 4);
                if (next < 0)
                    return null;
                string head = Encoding.UTF8.GetString(data, headStart, headEnd - headStart);
                if (head.Contains("name=\"" + field + "\""))
                {
                    int f = head.IndexOf("filename=\"");
                    fileName = f < 0 ? "file" : head.Substring(f + 10, head.IndexOf('"', f + 10) - f - 10);
                    byte[] part = new byte[next - headEnd - 4];
                    Array.Copy(data, headEnd + 4, part, 0, part.Length);
                    return part;
                }
                pos = next;
            }
            return null;
        }

        static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i <= data.Length - what.Length; i++)
            {
                int j = 0;
                while (j < what.Length && data[i + j] == what[j])
                    j++;
                if (j == what.Length)
                    return i;
            }
            return -1;
        }

        // ---- own web service ----

        static void OwnUpload(HttpListenerRequest req, HttpListenerResponse resp, byte[] body)
        {
            string fileName;
            byte[] content = FilePart(req.ContentType, body, "file", out fileName);
            if (content == null)
            {
                Reply(resp, 200, "text/plain", "FATAL:No file in field 'file'\n");
                return;
            }
            if (content.Length > OwnMaxFileSize)
            {
                Reply(resp, 200, "text/plain", "FATAL:File is larger than " + OwnMaxFileSize + " bytes\n");
                return;
            }
            string key;
            string id = Store(content, fileName, out key);
            string host = "http://" + req.Url.Authority;
            Reply(resp, 200, "text/plain", string.Format("URL:{0}/files/{1}/{2}\nDEL:{0}/delete.php?id={1}&key={3}\n",
                host, id, Uri.EscapeDataString(Path.GetFileName(fileName)), key));
        }

        static void Record(HttpListenerResponse resp, string logName, string what, byte[] body)
        {
            NameValueCollection values = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("=== {0} {1}\n", what, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (string name in values.AllKeys)
                foreach (string value in values.GetValues(name))
                    sb.AppendFormat("{0}: {1}\n", name, value);
            lock (sync)
                File.AppendAllText(Path.Combine(dataDir, logName), sb.ToString());
            Console.Write(sb);
            Reply(resp, 200, "text/plain", "OK");
        }

        // The licence server always refuses: an existence query is answered "does not exist", a
        // posted licence gets an error status (the caller reads no response as a refusal), and a
        // trial request gets no trial days (seed 0), signed as the caller checks it: crc is the
        // HMAC of seed + keycrc + rand, keyed as the program's empty Integrity setting keys it
        // (success=false or a wrong crc the caller reads as a corrupted licence and quits).
        static void LicenceCheck(HttpListenerRequest req, HttpListenerResponse resp, byte[] body)
        {
            Console.WriteLine("Licence call refused");
            if (req.QueryString["getlic"] != null)
                Reply(resp, 200, "application/json", "{\"success\":true,\"exists\":false}");
            else if (body.Length > 0)
                Reply(resp, 403, "application/json", "{\"success\":false,\"error\":\"licence refused\"}");
            else
            {
                string keycrc = Hmac(req.QueryString["fp"] ?? "");
                Reply(resp, 200, "application/json", string.Format("{{\"success\":true,\"seed\":0,\"keycrc\":\"{0}\",\"crc\":\"{1}\"}}",
                    keycrc, Hmac("0" + keycrc + req.QueryString["rand"])));
            }
        }

        static string Hmac(string data)
        {
            using (HMACSHA1 mac = new HMACSHA1(new byte[0]))
                return string.Concat(mac.ComputeHash(Encoding.UTF8.GetBytes(data)).Select(b => b.ToString("x2")));
        }

        // ---- SendSpace ----

        static void SSApi(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string method = req.QueryString["method"] ?? "";
            // Any non-empty api_key is accepted here, while the SendSpace REST service refuses
            // keys it has not issued.
            if (method != "anonymous.uploadGetInfo" || string.IsNullOrEmpty(req.QueryString["api_key"]))
            {
                Reply(resp, 200, "text/xml", string.Format(
                    "<result method=\"{0}\" status=\"fail\"><error code=\"{1}\" text=\"{2}\" /></result>",
                    SecurityElement.Escape(method), method == "anonymous.uploadGetInfo" ? 6 : 5,
                    method == "anonymous.uploadGetInfo" ? "API_ERROR_BAD_API_KEY" : "API_ERROR_UNKNOWN_METHOD"));
                return;
            }
            string id = Token(8), extraInfo = Token(8);
            lock (sync)
                apiUploads[id] = extraInfo;
            string url = SSUploadUrl(id);
            // The progress_url points at /progress, which Handle does not route, so it gets 404
            // here; SendSpace's upload server reports an upload's progress at that address.
            Reply(resp, 200, "text/xml", string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<result method=\"anonymous.uploadGetInfo\" status=\"ok\">\n" +
                "<upload url=\"{0}\" progress_url=\"{1}/progress?UPLOAD_IDENTIFIER={2}\" max_file_size=\"{3}\" upload_identifier=\"{2}\" extra_info=\"{4}\" />\n</result>",
                SecurityElement.Escape(url), SSUploadHost, id, SSMaxFileSize, extraInfo));
        }

        static string SSUploadUrl(string id)
        {
            return string.Format("{0}/upload?SPEED_LIMIT=0&MAX_FILE_SIZE={1}&UPLOAD_IDENTIFIER={2}&DESTINATION_DIR=1",
                SSUploadHost, SSMaxFileSize, id);
        }

        static void SSForm(HttpListenerResponse resp)
        {
            string id = Token(8), signature = Token(8), session = Token(8);
            lock (sync)
                formUploads[id] = new[] { signature, session };
            resp.AddHeader("Set-Cookie", "ssui=" + session + "; domain=.sendspace.com; path=/");
            string action = SSUploadUrl(id);
            Reply(resp, 200, "text/html", "<html><head><title>Upload</title></head><body>\n" +
                "<form method=\"post\" action=\"" + action + "\" enctype=\"multipart/form-data\" id=\"upload_form\">\n" +
                "<input type=\"hidden\" name=\"SPEED_LIMIT\" value=\"0\" />\n" +
                "<input type=\"hidden\" name=\"MAX_FILE_SIZE\" value=\"" + SSMaxFileSize + "\" />\n" +
                "<input type=\"hidden\" name=\"UPLOAD_IDENTIFIER\" value=\"" + id + "\" />\n" +
                "<input type=\"hidden\" name=\"DESTINATION_DIR\" value=\"1\" />\n" +
                "<input type=\"hidden\" name=\"js_enabled\" id=\"js_enabled\" value=\"0\" />\n" +
                "<input type=\"hidden\" name=\"signature\" value=\"" + signature + "\" />\n" +
                "<input type=\"file\" name=\"upload_file[]\" />\n<input type=\"checkbox\" name=\"terms\" value=\"1\" />\n" +
                "<input type=\"submit\" name=\"upload_files\" value=\"Upload\" />\n</form>\n</body></html>\n");
        }

        static void SSUpload(HttpListenerRequest req, HttpListenerResponse resp, byte[] body)
        {
            NameValueCollection q = req.QueryString;
            string id = q["UPLOAD_IDENTIFIER"] ?? "";
            bool api = q["extra_info"] != null;
            string error = null, fileName = null;
            byte[] content = null;
            lock (sync)
            {
                string extraInfo;
                string[] form;
                if (api ? !apiUploads.TryGetValue(id, out extraInfo) || extraInfo != q["extra_info"]
                        : !formUploads.TryGetValue(id, out form) || form[0] != q["signature"]
                          || req.Cookies["ssui"] == null || req.Cookies["ssui"].Value != form[1])
                    error = "Upload session expired or unknown";
                else if (!api && q["terms"] != "1")
                    error = "You must agree to the terms of service";
            }
            if (error == null)
            {
                content = FilePart(req.ContentType, body, api ? "userfile" : "upload_file[]", out fileName);
                if (content == null)
                    error = "No file was uploaded";
                else if (content.Length > SSMaxFileSize)
                    error = "File is larger than " + SSMaxFileSize + " bytes";
            }
            if (error != null)
            {
                if (api)
                    Reply(resp, 200, "text/xml", "<upload_done><status>fail</status><error code=\"1\" text=\"" +
                        SecurityElement.Escape(error) + "\" /></upload_done>");
                else
                    Reply(resp, 200, "text/html", "<html><body>\n<div class=\"msg_error\">Upload failed</div>\n" +
                        "<p><b>Important:</b> " + HttpUtility.HtmlEncode(error) + "</p>\n</body></html>\n");
                return;
            }
            lock (sync)
            {
                apiUploads.Remove(id);
                formUploads.Remove(id);
            }
            string key;
            string fileId = Store(content, fileName, out key);
            string fileUrl = SSWebHost + "/file/" + fileId, deleteUrl = SSWebHost + "/delete/" + fileId + "/" + key;
            if (api)
                Reply(resp, 200, "text/xml", string.Format(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<upload_done>\n<status>ok</status>\n<download_url>{0}</download_url>\n" +
                    "<delete_url>{1}</delete_url>\n<file_id>{2}</file_id>\n<file_name>{3}</file_name>\n</upload_done>",
                    fileUrl, deleteUrl, fileId, SecurityElement.Escape(Path.GetFileName(fileName))));
            else
                Reply(resp, 200, "text/html", "<html><body>\n<h2>Your file has been uploaded</h2>\n" +
                    "<p>Download link: <a href=\"" + fileUrl + "\" target=\"_blank\">" + fileUrl + "</a></p>\n" +
                    "<p>Delete link: <a href=\"" + deleteUrl + "\" target=\"_blank\">" + deleteUrl + "</a></p>\n</body></html>\n");
        }
    }
}
