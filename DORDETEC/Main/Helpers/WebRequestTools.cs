/*
 * Calls a remote HTTP service for license checks, crash reports and user messages, and asks an NTP
 * server for the current time. License requests send their values together with a crc field from
 * GetRequestCrc, an HMAC over the values concatenated in order. GetLicenseTrial checks the reply
 * the same way, using the seed, keycrc and the rand value it sent. Values are percent-encoded by
 * Encode, which Decode reverses. JSON replies are parsed into the two private DataContract
 * classes, and error and message uploads run asynchronously through WebClient.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

using DORDETEC.Config;
using DORDETEC.Main.Helpers;

#endregion Using Directives

namespace DORDETEC.Main.Helpers
{
    public class WebRequestTools
    {
        /// <summary>
        /// JSON reply to a trial request. With no Name set on DataMember, the property names must
        /// equal the JSON keys exactly.
        /// </summary>
        [DataContract]
        private class LicenseStateResponse
        {
            [DataMember]
            public bool success { get; set; }

            [DataMember]
            public int seed { get; set; }

            [DataMember]
            public string keycrc { get; set; }

            [DataMember]
            public string error { get; set; }

            [DataMember]
            public string crc { get; set; }
        }

        [DataContract]
        private class LicenseExistsResponse
        {
            [DataMember]
            public bool success { get; set; }

            [DataMember]
            public bool exists { get; set; }
        }

        /// <summary>
        /// Joins postData into key=value pairs with '&amp;' in enumeration order and appends a crc
        /// over the raw, unencoded values in that same order. For example, a=1 and b=x y give
        /// "a=1&amp;b=x+y&amp;crc=" plus the HMAC of "1x y". Returns true whenever a response
        /// object comes back, because the body is read but not inspected.
        /// </summary>
        public static bool PostLicense(Dictionary<string, string> postData)
        {
            var postString = string.Empty;

            var first = true;
            var crcData = new ArrayList();
            foreach (var x in postData)
            {
                var prefix = string.Empty;
                // prefix is reset on every pass, so only the first pair goes without a leading
                // '&'.
                if (!first && prefix == string.Empty)
                    prefix = "&";

                postString += string.Format("{0}{1}={2}", prefix, x.Key, Encode(x.Value));

                crcData.Add(x.Value);
                first = false;
            }

            postString += string.Format("&crc={0}", GetRequestCrc(crcData));

            var encoding = new ASCIIEncoding();
            var data = encoding.GetBytes(postString);

            var requestManger = new RequestManager();

            var result = false;
            using (var response = requestManger.SendPostRequest("http://vendor.example/api/check.php", data, false))
            {
                if (response != null)
                {
                    requestManger.GetResponseContent(response);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the fingerprint as getlic with its crc and returns exists from a successful reply.
        /// Network, parse and unsuccessful-reply cases all yield false, because the bare catch
        /// swallows every exception.
        /// </summary>
        public static bool LicenseExistsRequest(string fp)
        {
            var result = false;

            var data = new ArrayList { fp };

            var dataToPost = string.Format("?getlic={0}&crc={1}", Uri.EscapeDataString(fp), GetRequestCrc(data));

            try
            {
                string responseStr;
                using (var wc = new WebClient())
                {
                    responseStr = wc.DownloadString("http://vendor.example/api/check.php" + dataToPost);
                }

                var resp = new LicenseExistsResponse();

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseStr)))
                {
                    var ser = new DataContractJsonSerializer(resp.GetType());
                    resp = ser.ReadObject(ms) as LicenseExistsResponse;
                    if (resp != null && resp.success)
                    {
                        result = resp.exists;
                    }
                }
            }
            catch
            {}

            return result;
        }

        /// <summary>
        /// Starts an asynchronous POST and returns at once. The handler is attached before the
        /// upload begins so it sees completion, and only a WebException raised while starting is
        /// swallowed.
        /// </summary>
        public static void PostError(NameValueCollection errorMessage, UploadValuesCompletedEventHandler handler = null)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    if (handler != null)
                    {
                        wc.UploadValuesCompleted += handler;
                    }
                    wc.UploadValuesAsync(new Uri("http://vendor.example/api/BugReport.php"), "POST", errorMessage);
                }
            }
            catch (WebException)
            {}
        }

        /// <summary>
        /// Nothing is sent for a null exception.
        /// </summary>
        public static void PostErrorBackground(Exception ex)
        {
            if (ex != null)
            {
                var errorMessage = new NameValueCollection
                {
                    {"build", SJGlobals.Build},
                    {"callstack", ex.StackTrace},
                    {
                        "comments", string.Format("Background message: Source=[{0}]", 
                        ex.Source)
                    },
                    { "ex_msg", string.Format("[DEBUG]: {0}", ex.Message)}
                };
                // Set replaces the value added under ex_msg above, so the report carries the bare
                // message.
                errorMessage.Set("ex_msg", ex.Message);
                PostError(errorMessage);
            }
        }

        /// <summary>
        /// Same upload pattern as PostError but to another endpoint, with no exception handling.
        /// </summary>
        public static void PostMessage(NameValueCollection message, UploadValuesCompletedEventHandler handler = null)
        {
            using (var wc = new WebClient())
            {
                if (handler != null)
                {
                    wc.UploadValuesCompleted += handler;
                }
                wc.UploadValuesAsync(new Uri("http://vendor.example/api/usercomments.php"), "POST", message);
            }
        }

        /// <summary>
        /// Sends paramsDict as a query string with a crc, then recomputes the HMAC over the seed as
        /// invariant-culture text, keycrc and rand, and compares it with the reply's crc. A match
        /// with a positive seed returns seed / 86400 in integer division, so 259200 gives 3 and
        /// 80000 gives 0. An unsuccessful reply or a crc mismatch shows the corrupted-license error
        /// and calls App.Kill. Any exception shows the init error and calls App.Kill.
        /// </summary>
        public static int GetLicenseTrial(Dictionary<string, string> paramsDict)
        {
            WaitWindow.Wait(Resources.TrialMessage);

            var result = 0;

            try
            {
                string rand;
                // If rand is absent it stays null, and the concatenation in GetRequestCrc treats
                // it as empty.
                paramsDict.TryGetValue("rand", out rand);

                var dataToPost = "?";
                var data = new ArrayList();
                foreach (var x in paramsDict)
                {
                    // Each pair ends with '&', so the crc pair appended next completes the string,
                    // as in ?k1=v1&k2=v2&crc=....
                    dataToPost += string.Format("{0}={1}&", x.Key, Encode(x.Value));

                    data.Add(x.Value);
                }

                dataToPost += string.Format("crc={0}", GetRequestCrc(data));

                var requestManger = new RequestManager();

                string responseStr;
                using (var response = requestManger.SendPostRequest("http://vendor.example/api/check.php" + dataToPost, false))
                {
                    responseStr = requestManger.GetResponseContent(response);
                }

                var resp = new LicenseStateResponse();

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseStr)))
                {
                    var ser = new DataContractJsonSerializer(resp.GetType());
                    resp = ser.ReadObject(ms) as LicenseStateResponse;
                    if (resp != null && resp.success)
                    {
                        var seed = new ArrayList { resp.seed.ToString(CultureInfo.InvariantCulture), resp.keycrc, rand };
                        var crc = GetRequestCrc(seed);
                        if (resp.crc == crc)
                        {
                            if (resp.seed > 0)
                            {
                                result = resp.seed/86400;
                            }
                        }
                        else
                        {
                            MainWindow.ShowLicenseCorruptedError();
                            App.Kill();
                        }
                    }
                    else
                    {
                        MainWindow.ShowLicenseCorruptedError();
                        App.Kill();
                    }
                }
            }
            catch (Exception)
            {
                MainWindow.ShowLicenseInitError();
                App.Kill();
            }

            WaitWindow.StopWait();

            return result;
        }

        /// <summary>
        /// Locales other than en get a path prefix, so de gives /de/buynow.php?fp=....
        /// Process.Start hands the URL to the shell's default handler, and launch failures are only
        /// written to the console.
        /// </summary>
        public static void ShowBuyNow(string locale, string fingerprint)
        {
            var path = string.Format("/buynow.php?fp={0}", fingerprint);
            if (locale != "en")
            {
                path = "/" + locale + path;
            }
            path = "http://vendor.example" + path;

            try
            {
                System.Diagnostics.Process.Start(path);
            }
            catch (System.ComponentModel.Win32Exception noBrowser)
            {
                if (noBrowser.ErrorCode == -2147467259)
                    Console.WriteLine("Error: " + noBrowser.Message);
            }
            catch (System.Exception other)
            {
                Console.WriteLine("Error: " + other.Message);
            }
        }

        /// <summary>
        /// Concatenates the values with no separator, so the order must match the order the other
        /// side uses. Every item must be a string, or Cast throws.
        /// </summary>
        public static string GetRequestCrc(ArrayList data)
        {
            var dataStr = data.Cast<string>().Aggregate(string.Empty, (current, val) => current + val);
            return CipherTools.GenerateHmac(dataStr);
        }

        /// <summary>
        /// Replaces every character outside letters, digits and -_.!~*'() with %XX taken from its
        /// UTF-16 code, and a space with '+'. For example, "a b&amp;c" becomes "a+b%26c".
        /// </summary>
        public static string Encode(string str)
        {
            const string reserved = "0-9a-zA-Z" + "-_.!~*'()";
            var regex = string.Format("[^{0}]", Regex.Escape(reserved));
            return Regex.Replace(str, regex, EncodeEvaluator);
        }

        public static string EncodeEvaluator(Match match)
        {
            return match.Value == " " ? "+" : string.Format("%{0:X2}", Convert.ToInt32(match.Value[0]));
        }

        public static string DecodeEvaluator(Match match)
        {
            return Convert.ToChar(int.Parse(match.Value.Substring(1), NumberStyles.HexNumber)).ToString(
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns '+' back into a space first, then each %XX into that character, so "a+b%26c" gives
        /// "a b&amp;c".
        /// </summary>
        public static string Decode(string str)
        {
            return Regex.Replace(str.Replace('+', ' '), "%[0-9a-fA-F][0-9a-fA-F]", DecodeEvaluator);
        }

        /// <summary>
        /// http://stackoverflow.com/questions/1193955/how-to-query-an-ntp-server-using-c
        /// </summary>
        /// <returns></returns>
        public static DateTime GetNetworkTime()
        {
            var ntpData = new byte[48];

            // Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; // LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

            // Only the first resolved address is used. DNS failures and a receive timeout after
            // 3000 ms surface as exceptions to the caller.
            var addresses = Dns.GetHostEntry("time.windows.com").AddressList;

            // The UDP port number assigned to NTP is 123
            var ipEndPoint = new IPEndPoint(addresses[0], 123);
            // NTP uses UDP

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(ipEndPoint);
                socket.ReceiveTimeout = 3000;

                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            // Bytes 40 to 47 of the reply form the transmit timestamp, 32-bit seconds then a
            // 32-bit fraction, both big-endian, hence the swap below.
            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

            //Obtaining the seconds of the transmit time 
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);
            // The fraction over 2^32 is scaled to milliseconds. For example, seconds 10 and
            // fraction 0x80000000 give 10000 + 500 = 10500.
            var milliseconds = (intPart*1000 + (fractPart*1000)/0x100000000L);

            // **UTC** time
            var networkDateTime =
                (new DateTime(1900, 1, 1)).AddMilliseconds((long) milliseconds);

            return networkDateTime;
        }

        /// <summary>
        /// Reverses the byte order of the low 32 bits, so 0x11223344 becomes 0x44332211, and drops
        /// any higher bits.
        /// </summary>
        private static uint SwapEndianness(ulong x)
        {
            return (uint) (((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }
    }
}
